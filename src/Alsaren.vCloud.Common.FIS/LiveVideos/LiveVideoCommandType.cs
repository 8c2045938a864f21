/*
 * Holds the start and stop commands for live video and the numbered status codes a live-video
 * request can report.
 */
namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    public enum LiveVideoCommandType
    {
        Start,
        Stop,
    }

    public enum LiveVideoStatus
    {
        /// <summary>
        /// -1 sits below Success so that an unclassified result stays separate from any real
        /// outcome.
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Because Success is 0, default(LiveVideoStatus) and any status field never set both read
        /// as Success.
        /// </summary>
        Success = 0,

        // 无效的终端ID
        InvalidTerminalId = 1,

        // 没有视频输入设备
        NoVideoInputDevice = 2,

        // 视频输入设备异常
        VideoInputDeviceIoError = 3,

        // 推流失败
        PushFailed = 4,

        // 设备正在设置中
        DeviceIsInSetting = 5,
    }
}
