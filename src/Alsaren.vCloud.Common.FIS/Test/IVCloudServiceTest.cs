/*
 * Guided connectivity test for the cloud services. Execute runs the items in Items and raises
 * TestStatusChanged. Retry or Skip take a new cancellation source. TestFinished marks the end, and
 * Close releases the test. The file also defines the status enums for items, sub-items and device
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Alsaren.vCloud.Common.FIS.Test
{
    public interface IVCloudServiceTest
    {
        event EventHandler<VCloudServiceTestResult> TestStatusChanged;
        event EventHandler TestFinished;

        IList<VCloudTestItem> Items { get; }
        /// <summary>
        /// The two flags choose whether the remote-medical and live ultrasound checks run.
        /// terminalName is optional and defaults to null.
        /// </summary>
        void Execute(CancellationTokenSource cancelTokenSource, bool enableRemedicalService, bool enableLiveUsService,string terminalName=null);
        void Retry(CancellationTokenSource cancelTokenSource);
        /// <summary>
        /// Each of Execute, Retry and Skip takes its own CancellationTokenSource, so cancelling one
        /// run does not cancel a later one.
        /// </summary>
        void Skip(CancellationTokenSource cancelTokenSource);
        void Close();
    }

    /// <summary>
    /// Failed is 0, so an unset sub-item result reads as a failure.
    /// </summary>
    public enum VCloudSubItemTestStatus
    {
        Failed,
        Successful,
        Timeout,
    }
    /// <summary>
    /// CanSkipped is a separate state from Skipped, so the item shows it may be skipped before Skip
    /// is called.
    /// </summary>
    public enum VCloudTestItemStatus
    {
        /// <summary>
        /// 空
        /// </summary>
        None,
        /// <summary>
        /// 测试已经启动
        /// </summary>
        TestBeginned,
        /// <summary>
        /// 测试已经完成
        /// </summary>
        TestDone,
        /// <summary>
        /// 测试失败
        /// </summary>
        TestFailed,
        /// <summary>
        /// 可以被跳过
        /// </summary>
        CanSkipped,
        /// <summary>
        /// 测试被跳过
        /// </summary>
        Skipped,
        /// <summary>
        /// 测试超时
        /// </summary>
        TestTimeout,
    }
    /// <summary>
    /// Success is 0, so an unset device result reads as success.
    /// </summary>
    public enum DeviceTestResult
    {
        Success,
        CanNotConnect,
        ErrorAccountOrPassword,
    }
}
