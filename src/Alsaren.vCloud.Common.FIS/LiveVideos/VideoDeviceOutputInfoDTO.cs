/*
 * Output parameters the server asks of one video device; the ToString text is the form compared to
 * tell whether they have changed.
 */
using WingInterfaceLibrary.Enum;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    /// <summary>
    /// 服务器要求的视频设备输出参数（来自开始直播或修改合流尺寸的通知）
    /// </summary>
    public class VideoDeviceOutputInfoDTO
    {
        public string VideoDeviceId { get; set; }

        public VideoDeviceSourceTypeEnum VideoDeviceSourceType { get; set; }

        public int OutputWidth { get; set; }

        public int OutputHeight { get; set; }

        public int VideoFps { get; set; }

        public int VideoBitrate { get; set; }

        public int MinVideoBitrate { get; set; }

        /// <summary>
        /// 比较参数是否变化时使用
        /// </summary>
        public override string ToString()
        {
            // All seven values go into the text, so a change in any of them changes it; e.g. 1280
            // by 720 at 15 fps appears as "1280*720,15".
            return $"{VideoDeviceId},{VideoDeviceSourceType},{OutputWidth}*{OutputHeight},{VideoFps},{VideoBitrate},{MinVideoBitrate}";
        }
    }
}
