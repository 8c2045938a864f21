/*
 * Log feature contract. It reads the current upload rule and raises UploadLogRuleChanged when the
 * rule changes. It sends batches of terminal device logs tagged with their LogChannel.
 */
using System;
using System.Collections.Generic;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialLog;

namespace Alsaren.vCloud.Common.FIS.Log
{
    public interface ILog : IFeature
    {
        event EventHandler<UploadLogRule> UploadLogRuleChanged;

        UploadLogRule GetUploadLogRule();

        /// <summary>
        /// 上传日志
        /// </summary>
        /// <param name="deviceLogPlatform">日志属于什么平台 日志平台</param>
        /// <param name="deviceLogs">设备日志</param>
        bool UploadDeviceLogs(LogChannel deviceLogPlatform, IEnumerable<TerminalDeviceLogMessage> deviceLogs);
    }
}
