using System;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    /// <summary>
    /// 推流端的预览
    /// </summary>
    internal interface IPreview : IDisposable
    {
        /// <summary>
        /// 预览的图像帧数据
        /// </summary>
        event EventHandler<ImageFrameData> PreviewImageReceived;

        /// <summary>
        /// 开始预览指定通道
        /// </summary>
        void StartPreview(EnumLiveChannelCategory category);

        /// <summary>
        /// 停止预览
        /// </summary>
        void StopPreview();
    }
}
