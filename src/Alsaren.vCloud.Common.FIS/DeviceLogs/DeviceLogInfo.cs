/*
 * Defines two device log data holders: a read-only snapshot of a device's latest log, power-on and
 * power-off times, and a settable log entry of type, time and content that implements
 * IDeviceLogInfo.
 */
using System;
namespace Alsaren.vCloud.Common.FIS.DeviceLogs
{
    /// <summary>
    ///     查詢設備log首末log時間和開關機時間使用的實體類
    /// </summary>
    public class DeviceLastLogTimeInfo
    {
        /// <summary>
        ///     設備最後輸出log時間
        /// </summary>
        public DateTime LastLogTime { get; }

        /// <summary>
        ///     設備最近開機時間
        /// </summary>
        public DateTime LastTurnOnTime { get; }

        /// <summary>
        ///     設備最近關機時間
        /// </summary>
        public DateTime LastTurnOffTime { get; }

        /// <param name="lastLogTime">設備最近log時間</param>
        /// <param name="lastTurnOnTime">設備最近開機時間</param>
        /// <param name="lastTurnOffTime">設備最近關機時間</param>
        public DeviceLastLogTimeInfo(DateTime lastLogTime, DateTime lastTurnOnTime, DateTime lastTurnOffTime)
        {
            // Values are stored unchecked, so a caller passing default DateTime values leaves the
            // properties at DateTime.MinValue.
            LastLogTime = lastLogTime;
            LastTurnOnTime = lastTurnOnTime;
            LastTurnOffTime = lastTurnOffTime;
        }
    }

    /// <summary>
    /// Mutable counterpart used for single log entries; all three properties can be set freely.
    /// </summary>
    public class DeviceLogInfo : IDeviceLogInfo
    {
        public DeviceLogType DeviceLogType { get; set; }

        public DateTime LogTime { get; set; }

        public string LogContent { get; set; }
    }
}
