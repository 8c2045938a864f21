/*
 * Converts local channel settings and server live-start notifications into the data the live
 * pusher and preview use, and forwards capture requests. Local camera settings become a desktop
 * Main channel plus an optional camera channel. A start-live notification becomes RTC or RTMP
 * extended data, whose per-device user infos the start handler passes on to the pusher manager.
 * The IsDifferent overloads compare a fresh list with a stored list position by position. The
 * brand, model and capture members forward to managers built in the constructor.
 */
namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Alsaren.FIS.TRTCClient.Common.Enum;
    using Alsaren.IUS.Common.Log;
    using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
    using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
    using WingInterfaceLibrary.Enum;
    using WingInterfaceLibrary.Notifications.Live;

    internal partial class LiveVideoV2
    {
        #region Method

        /// <summary>
        /// Returns an empty list when live video is disabled, even if the camera is enabled,
        /// because the camera entry is only added inside the live branch. Example: (true, true,
        /// "cam0") yields Main sized _usScreenWidth by _usScreenHeight, with the unique id as both
        /// device id and server id, followed by Camera1 for "cam0" at a fixed 640x480.
        /// </summary>
        private List<CPVideoDeviceOutputInfo> GetVideoDeviceInfos(bool liveVideoEnabled, bool cameraEnabled, string cameraId)
        {
            List<CPVideoDeviceOutputInfo> lstNew = new List<CPVideoDeviceOutputInfo>();
            if (liveVideoEnabled)
            {
                CPVideoDeviceOutputInfo mainInfo = new CPVideoDeviceOutputInfo()
                {
                    Category = EnumLiveChannelCategory.Main,
                    VideoDeviceId = _uniqueId,
                    IdForServer = _uniqueId,
                    VideoDeviceSourceType = EnumVideoDeviceSourceType.Desktop,
                    OutputHeight = _usScreenHeight,
                    OutputWidth = _usScreenWidth
                };
                lstNew.Add(mainInfo);
                if (cameraEnabled)
                {
                    CPVideoDeviceOutputInfo cameraInfo = new CPVideoDeviceOutputInfo()
                    {
                        Category = EnumLiveChannelCategory.Camera1,
                        IdForServer = "Camera1",
                        VideoDeviceId = cameraId,
                        VideoDeviceSourceType = EnumVideoDeviceSourceType.Peripheral,
                        OutputHeight = 480,
                        OutputWidth = 640
                    };
                    lstNew.Add(cameraInfo);
                }
            }
            return lstNew;
        }

        /// <summary>
        /// Returns RtcExtendedData or RtmpExtendedData depending on protocol, and null for any
        /// other protocol value. Both branches derive the merge type the same way and map the
        /// notification's device list into user infos in list order.
        /// </summary>
        private IExtendedData CreateExtendedData(EnumLiveProtocol protocol, StartLiveToDeviceNotification notification, string micId,bool isMute)
        {
            if (protocol == EnumLiveProtocol.Rtc)
            {
                RtcExtendedData extendedData = new RtcExtendedData(null, micId, isMute);
                extendedData.AppId = notification.AppId;
                extendedData.RoomId = notification.RoomNo;

                // Merge type rule: merged at exactly 1280x720 gives OneDirectional, merged at any
                // other size (for example 1920x1080) gives TwoDirectional, and not merged gives
                // Separate. IsMergeChannel always mirrors notification.MergedChannel.
                if (notification.MergedChannel)
                {
                    if (notification.MergedVideoOutputHeight == 720 && notification.MergedVideoOutputWidth == 1280)
                    {
                        extendedData.IsMergeChannel = notification.MergedChannel;
                        extendedData.MergeType = EnumMergeType.OneDirectional;
                    }
                    else
                    {
                        extendedData.IsMergeChannel = notification.MergedChannel;
                        extendedData.MergeType = EnumMergeType.TwoDirectional;
                    }
                }
                else
                {
                    extendedData.IsMergeChannel = notification.MergedChannel;
                    extendedData.MergeType = EnumMergeType.Separate;
                }
                // Counts the non-desktop entries seen so far, so peripherals get Camera1, Camera2
                // and Camera3 in list order. Desktop entries do not advance it, and every desktop
                // entry maps to Main.
                int index = 0;

                if ((notification.VideoDeviceOutputList is not null) && (notification.VideoDeviceOutputList.Count > 0))
                {
                    for (int i = 0; i < notification.VideoDeviceOutputList.Count(); i++)
                    {
                        EnumLiveChannelCategory category;
                        string deviceId = notification.VideoDeviceOutputList[i].VideoDeviceId;
                        string sign = notification.VideoDeviceOutputList[i].VideoDeviceSign;
                        if (notification.VideoDeviceOutputList[i].VideoDeviceSourceType == VideoDeviceSourceTypeEnum.Desktop)
                        {
                            category = EnumLiveChannelCategory.Main;
                        }
                        else
                        {
                            switch (index)
                            {
                                case 0:
                                    category = EnumLiveChannelCategory.Camera1;
                                    index += 1;
                                    break;
                                case 1:
                                    category = EnumLiveChannelCategory.Camera2;
                                    index += 1;
                                    break;
                                case 2:
                                    category = EnumLiveChannelCategory.Camera3;
                                    index += 1;
                                    break;
                                // From the fourth peripheral on, continue applies to the for loop,
                                // so that entry is dropped without a user info. Example: [camera,
                                // desktop, camera, camera, camera] gives Camera1, Main, Camera2,
                                // Camera3 and skips the last.
                                default:
                                    continue;
                            }
                        }
                        int outputWidth = notification.VideoDeviceOutputList[i].OutputWidth;
                        int outputHeight = notification.VideoDeviceOutputList[i].OutputHeight;
                        int fps = notification.VideoDeviceOutputList[i].VideoFps;
                        int videoBitRate = notification.VideoDeviceOutputList[i].VideoBitrate;
                        int minBitRate = notification.VideoDeviceOutputList[i].MinVideoBitrate;
                        extendedData.UserInfos.Add(new RtcUserInfo(category, deviceId, sign, outputWidth, outputHeight, fps, videoBitRate, minBitRate));
                    }
                }
                return extendedData;
            }
            else if (protocol == EnumLiveProtocol.Rtmp)
            {
                RtmpExtendedData extendedData = new RtmpExtendedData(null, micId, isMute);

                if (notification.MergedChannel)
                {
                    if (notification.MergedVideoOutputHeight == 720 && notification.MergedVideoOutputWidth == 1280)
                    {
                        extendedData.IsMergeChannel = notification.MergedChannel;
                        extendedData.MergeType = EnumMergeType.OneDirectional;
                    }
                    else
                    {
                        extendedData.IsMergeChannel = notification.MergedChannel;
                        extendedData.MergeType = EnumMergeType.TwoDirectional;
                    }
                }
                else
                {
                    extendedData.IsMergeChannel = notification.MergedChannel;
                    extendedData.MergeType = EnumMergeType.Separate;
                }
                int index = 0;

                if (notification.VideoDeviceOutputList is not null && notification.VideoDeviceOutputList.Count > 0)
                {
                    for (int i = 0; i < notification.VideoDeviceOutputList.Count(); i++)
                    {
                        // A missing LiveData is only logged; the ?. below then yields a null push
                        // URL and the entry is still added.
                        if (notification.VideoDeviceOutputList[i].LiveData is null)
                        {
                            Logger.WriteLineError(notification.VideoDeviceOutputList[i].VideoDeviceId + "'s RtmpPushUrl is null");
                        }
                        EnumLiveChannelCategory category;
                        string rtmpUrl = notification.VideoDeviceOutputList[i].LiveData?.RtmpPushUrl;
                        if (notification.VideoDeviceOutputList[i].VideoDeviceSourceType == VideoDeviceSourceTypeEnum.Desktop)
                        {
                            category = EnumLiveChannelCategory.Main;
                        }
                        else
                        {
                            switch (index)
                            {
                                case 0:
                                    category = EnumLiveChannelCategory.Camera1;
                                    index += 1;
                                    break;
                                case 1:
                                    category = EnumLiveChannelCategory.Camera2;
                                    index += 1;
                                    break;
                                case 2:
                                    category = EnumLiveChannelCategory.Camera3;
                                    index += 1;
                                    break;
                                default:
                                    continue;
                            }
                        }
                        int width = notification.VideoDeviceOutputList[i].OutputWidth;
                        int height = notification.VideoDeviceOutputList[i].OutputHeight;
                        // RTMP user infos carry only category, URL and size, with no frame rate or
                        // bitrate values.
                        extendedData.UserInfos.Add(new RtmpUserInfo(category, rtmpUrl, width, height));
                    }
                }
                return extendedData;
            }
            return null;
        }

        /// <summary>
        /// These are pass-throughs to the pusher manager, and each returns null only if
        /// _pusherManager is null.
        /// </summary>
        public List<string> GetBrandList()
        {
            return _pusherManager?.GetBrandList();
        }

        public List<string> GetModelList(string brand)
        {
            return _pusherManager?.GetModelList(brand);
        }

        public DeviceRecommandResolution GetRecommandResolution(string brand, string model)
        {
            return _pusherManager?.GetRecommandResolution(brand, model);
        }

        /// <summary>
        /// Compares entry by entry through ToString against the stored local list. Only positions
        /// in the new list are checked, so callers reach this after confirming both lists have
        /// equal counts; otherwise indexing the stored list could fail.
        /// </summary>
        private bool IsDifferent(List<CPVideoDeviceOutputInfo> newVideoDeviceInfos)
        {
            for (int i = 0; i < newVideoDeviceInfos.Count(); i++)
            {
                if (newVideoDeviceInfos[i].ToString() != _currentVideoDeviceInfoList[i].ToString())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same positional ToString comparison, made against the outputs stored by the last
        /// accepted start-live notification. The resize handler calls it only after the counts
        /// match.
        /// </summary>
        private bool IsDifferent(List<VideoDeviceOutputInfoDTO> newVideoDeviceInfos)
        {
            for (int i = 0; i < newVideoDeviceInfos.Count(); i++)
            {
                if (newVideoDeviceInfos[i].ToString() != _currentOutputVideoInfoList[i].ToString())
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region RealTimeCapture
        /// <summary>
        /// Records the state in the shared status checker and forwards it to the preview manager.
        /// </summary>
        public void ChangeRealTimeCaptureSetting(bool isStart)
        {
            LiveVideoStatusChecker.Instance.IsRealTimeCapturing = isStart;
            _previewManager.ChangeRealTimeCaptureSetting(isStart);
        }

        /// <summary>
        /// These capture calls do nothing when no RealTimeCaptureManager exists. That is the case
        /// unless CommonParameter.Instance.IsSonopost was true at construction.
        /// </summary>
        public void CaptureCurrentImage()
        {
            _realtimeCaptureManager?.CaptureCurrentImage();
        }

        public void StartRecordVideo()
        {
            _realtimeCaptureManager?.StartRecordVideo();
        }

        public void StopRecordVideo(bool isTimeOut)
        {
            _realtimeCaptureManager?.StopRecordVideo(isTimeOut);
        }

        public CPBase64ImageData GetCurrentCaptureFrame()
        {

            // With the Main channel disabled, returns an empty 0x0 frame tagged
            // ChannelDoesNotExist instead of asking the capture manager. Otherwise the result is
            // null when there is no capture manager.
            if (_isMainLiveVideoDisabled)
            {
                return new CPBase64ImageData(0, 0, "", EnumFailReasonForNullBase64Data.ChannelDoesNotExist);
            }

            return _realtimeCaptureManager?.GetCurrentCaptureFrame();
        }

        #endregion
    }
}
