/*
 * Public contract for the live-video feature. Callers set the camera and microphone through
 * ChangeCameraSettings, or pass a set of devices through ChangeCameraSettingsForSonopost. They
 * subscribe to events for protocol changes, notifications, raw preview frames and preview size
 * changes. The brand and model string lookups feed GetRecommandResolution.
 */
using System;
using System.Collections.Generic;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    public interface ILiveVideo : IFeature
    {
        event EventHandler<LiveProtocol> LiveProtocolChanged;
        event EventHandler<LiveNotificationArgs> LiveNotification;
        event EventHandler<byte[]> PreviewCameraCaptured;
        event EventHandler<ImageSize> CameraPreviewImageSizeChanged;

        void ChangeCameraSettings(bool enableCameraLive, string cameraId, string micId, bool showPreviewImage, bool enableLiveVideo, bool isMute);

        /// <summary>
        /// Here rainbowImageDetectConfig comes before micId and isMute, while ILiveVideoV2 puts it
        /// last, so check argument order when moving calls between the two interfaces.
        /// </summary>
        void ChangeCameraSettingsForSonopost(bool showPreviewImage, Alsaren.FIS.TRTCClient.Common.Enum.EnumLiveChannelCategory previewLiveChannel,
            IEnumerable<CPVideoDeviceInfo> infos, RainbowImageDetectConfig rainbowImageDetectConfig, string micId, bool isMute);
        bool StartSpeedTest();

        List<string> GetBrandList();

        List<string> GetModelList(string brand);

        DeviceRecommandResolution GetRecommandResolution(string brand,string model);
    }
}
