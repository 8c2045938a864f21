using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// One pull channel in TerminalInfo.Channels: three protocol addresses, the frame size, a
    /// display name, an enable flag and the owning user id. Nothing here checks that the three
    /// addresses point at the same stream.
    /// </summary>
    public class PullChannnelUrl
    {
        /// <summary>
        /// 拉流地址rtmp
        /// </summary>
        public string RtmpUrl { get; set; }
        /// <summary>
        /// 拉流地址flv
        /// </summary>
        public string FlvUrl { get; set; }
        /// <summary>
        /// 拉流地址hls
        /// </summary>
        public string HlsUrl { get; set; }
        /// <summary>
        /// 宽度
        /// </summary>
        public int Width { get; set; }
        /// <summary>
        /// 高度
        /// </summary>
        public int Height { get; set; }
        /// <summary>
        /// 通道名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 是否启用
        /// </summary>
        public bool Enable { get; set; }
        /// <summary>
        /// 用户Id（专家Id）
        /// </summary>
        public string UserId { get; set; }
    }
}
