/*
 * Disposable preview source like IPreviewManager. It takes CPVideoDeviceOutputInfo device lists
 * and adds ChangeRealTimeCaptureSetting to switch real-time capture during a preview.
 */
using System;
using System.Collections.Generic;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    internal interface IPreviewManagerV2 : IDisposable
    {
        bool IsPreviewing { get; }
        event EventHandler<ImageFrameData> PreviewImageReceived;

        void StartPreview(string deviceId, int width, int height, int frameRate, EnumLiveChannelCategory category);

        void StopPreview(bool setPreviewCacheFalse);

        void UpdateCurrentVideoDeviceInfoList(List<CPVideoDeviceOutputInfo> infos);
        void SetIsPaused(bool isPaused);
        void ChangeRealTimeCaptureSetting(bool isStart);
    }
}
