/*
 * Holds a camera's frame rate, height and width as read-only values set once in the constructor,
 * and renders them as one semicolon-separated string.
 */
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    /// <summary>
    /// 硬件分辨率信息
    /// </summary>
    public class HardwareResolution
    {
        /// <summary>
        /// 硬件帧率
        /// </summary>
        public int AverageFrameRate { get; }
        /// <summary>
        /// 硬件高度
        /// </summary>
        public int FrameHeight { get; }
        /// <summary>
        /// 硬件宽度
        /// </summary>
        public int FrameWidth { get; }

        public HardwareResolution(int averageFrameRate, int frameHeight, int frameWidth)
        {
            AverageFrameRate = averageFrameRate;
            FrameHeight = frameHeight;
            FrameWidth = frameWidth;
        }

        public override string ToString()
        {
            // The order is rate, height, width, so 30 fps at 1920x1080 gives "30;1080;1920".
            return $"{AverageFrameRate};{FrameHeight};{FrameWidth}";
        }
    }
}
