/*
 * Maps a terminal login status onto the device status enum, with several terminal states grouped
 * into each device state.
 */
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;

namespace Alsaren.vCloud.Common.FIS
{
    internal static class TerminalStatusExtension
    {
        /// <summary>
        /// 终端状态对应的设备状态(CommonParameter.DeviceStatus, ConnectionCheckerV2 据此判断登录状态)
        /// </summary>
        internal static EnumDeviceStatus ToDeviceStatus(this TerminalStatus status)
        {
            switch (status)
            {
                // All login states still in progress count as Connecting.
                case TerminalStatus.Logoning:
                case TerminalStatus.ReLogin:
                case TerminalStatus.Reconnecting:
                    return EnumDeviceStatus.Connecting;
                case TerminalStatus.Logon:
                    return EnumDeviceStatus.Connected;
                // Every failed-login cause gives FaildStop.
                case TerminalStatus.LoginFailed:
                case TerminalStatus.OrganizationMissing:
                case TerminalStatus.WrongAccount:
                case TerminalStatus.WrongPassword:
                    return EnumDeviceStatus.FaildStop;
                // ReplacedNotification gives LogOut, the same as Logoff.
                case TerminalStatus.ReplacedNotification:
                case TerminalStatus.Logoff:
                    return EnumDeviceStatus.LogOut;
                // Any status not listed above gives WaitForStart.
                default:
                    return EnumDeviceStatus.WaitForStart;
            }
        }
    }
}
