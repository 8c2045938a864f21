/*
 * Internal, disposable preview source. StartPreview opens a device at a given width, height, frame
 * rate and channel category. Frames then flow out through PreviewImageReceived until StopPreview
 * or Dispose.
 */
using System;
using System.Collections.Generic;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    internal interface IPreviewManager:IDisposable
    {
        bool IsPreviewing { get; }
        event EventHandler<ImageFrameData> PreviewImageReceived;

        void SetIsPaused(bool isPaused);
        /// <summary>
        /// 通过摄像头id改变预览摄像头
        /// </summary>
        void StartPreview(string deviceId, int width, int height, int frameRate, EnumLiveChannelCategory category);

        /// <summary>
        /// The flag name shows that the caller chooses whether the preview cache flag is also
        /// cleared.
        /// </summary>
        void StopPreview(bool setPreviewCacheFalse);

        void UpdateCurrentVideoDeviceInfoList(List<CPVideoDeviceInfo> cPVideoDeviceInfos);
    }
}
