using System;
using System.Collections.Generic;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Common.Storage.Upload;

namespace Alsaren.vCloud.Common.FIS.Teaching
{
    /// <summary>
    /// StudentState is publicly settable, and changes are also reported through
    /// StudentAccountStateChanged.
    /// </summary>
    public interface ITeaching : IFeature
    {
        string StudentId { get; }

        string StudentName { get; }

        StudentAccountState StudentState { get; set; }

        event EventHandler<StudentAccountState> StudentAccountStateChanged;
        event EventHandler<CaptureDataChangedArgs> CaptureDataChanged;

        /// <summary>
        /// 学生端登录
        /// </summary>
        StudentAccountState StudentLogin(string accountName, string password);
        /// <summary>
        /// 学生端下线
        /// </summary>
        void StudentLogOff();
        /// <summary>
        /// 获取证书识别码
        /// </summary>
        string GetUniqueCode();
        /// <summary>
        /// 获取本地所有文件封装类
        /// </summary>
        IEnumerable<ITeachingCaptureData> GetCaptureDatas();
        /// <summary>
        /// Creates the local file wrapper with a given upload status. Uploading is a separate step
        /// through UploadCaptureData.
        /// </summary>
        ITeachingCaptureData CreateCaptureData(string filePath, UploadStatus status);
        void UploadCaptureData(ITeachingCaptureData data);
    }

    /// <summary>
    /// No values are assigned, so the order fixes them: Connected is 0 and Unknown is 6. Inserting
    /// a member renumbers everything after it.
    /// </summary>
    public enum StudentAccountState
    {
        /// <summary>
        /// 连接成功
        /// </summary>
        Connected,
        /// <summary>
        /// 连接失败--账户错误
        /// </summary>
        WrongAccount,
        /// <summary>
        /// 连接失败--密码错误
        /// </summary>
        WrongPassword,
        /// <summary>
        /// 连接失败--相同用户名角色错误
        /// </summary>
        WrongRoleType,
        /// <summary>
        /// 连接失败--相同用户名被顶替
        /// </summary>
        Replaced,
        /// <summary>
        /// 学生端断开连接
        /// </summary>
        DisConnected,
        /// <summary>
        /// 服务器无响应
        /// </summary>
        Unknown,
    }
}
