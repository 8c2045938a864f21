namespace Alsaren.vCloud.Common.FIS.DeviceLogs
{
    /// <summary>
    /// Values run from TurnOn = 0 to Other = 5. New kinds go at the end to keep the existing
    /// values.
    /// </summary>
    public enum DeviceLogType
    {
        /// <summary>
        /// 超声设备开机
        /// </summary>
        TurnOn,
        /// <summary>
        /// 超声设备关机
        /// </summary>
        TurnOff,
        /// <summary>
        /// 超声设备故障
        /// </summary>
        Malfunction,
        /// <summary>
        /// 超声设备开始使用
        /// </summary>
        ExamStarted,
        /// <summary>
        /// 超声设备结束使用
        /// </summary>
        ExamEnd,
        /// <summary>
        /// 其它日志
        /// </summary>
        Other
    }

    public interface IDeviceLogInfo
    {
        /// <summary>
        /// Settable, so the log text can be filled in after creation.
        /// </summary>
        string LogContent { get; set; }
    }
}
