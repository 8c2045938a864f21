/*
 * Second public live-video contract on IFeatureV2. Besides the camera settings and preview events,
 * it covers snapshot capture, video recording, real-time capture switching and resolution lookup.
 * Results of a capture or recording come back as string payloads on CaptureImageGenerated and
 * RecordVideoGenerated, not as return values.
 */
using System;
using System.Collections.Generic;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    public interface ILiveVideoV2 : IFeatureV2
    {
        event EventHandler<byte[]> PreviewCameraCaptured;
        event EventHandler<ImageSize> CameraPreviewImageSizeChanged;
        event EventHandler<LiveNotificationArgs> LiveNotification;

        event EventHandler<string> CaptureImageGenerated;

        event EventHandler<string> RecordVideoGenerated;

        void ChangeCameraSettings(bool enableCameraLive, string cameraId, string micId, bool showPreviewImage, bool enableLiveVideo, bool isMute);

        void ChangeCameraSettingsForSonopost(bool showPreviewImage, Alsaren.FIS.TRTCClient.Common.Enum.EnumLiveChannelCategory previewLiveChannel,
            IEnumerable<CPVideoDeviceInfo> infos, string micId, bool isMute, RainbowImageDetectConfig rainbowImageDetectConfig);
        /// <summary>
        /// The boolean starts real-time capture when true and stops it when false.
        /// </summary>
        void ChangeRealTimeCaptureSetting(bool isStart);

        /// <summary>
        /// Returns nothing. The result arrives through CaptureImageGenerated.
        /// </summary>
        void CaptureCurrentImage();

        void StartRecordVideo();

        /// <summary>
        /// isTimeOut lets the implementation tell a stop caused by a time limit from a stop the
        /// caller asked for.
        /// </summary>
        void StopRecordVideo(bool isTimeOut);
        bool StartSpeedTest();

        List<string> GetBrandList();

        List<string> GetModelList(string brand);

        DeviceRecommandResolution GetRecommandResolution(string brand, string model);

        void ReUploadRestVid();
        /// <summary>
        /// Returns a frame synchronously as CPBase64ImageData, while PreviewCameraCaptured pushes
        /// frames as raw byte arrays.
        /// </summary>
        CPBase64ImageData GetCurrentCaptureFrame();
    }
}
