/*
 * Manages a single LiveVideoPusherV2, forwarding its state and notification events with this
 * manager as sender and passing heart-rate, pause, mute, restart and speed-test calls through to
 * it. Brand, model and recommended-resolution lookups go to the device service through
 * JsonRpcHelper using the stored token. On any failure they log the error and return an empty list
 * or null. Updating the current video device list keeps cloned copies, hands the list to the
 * pusher, reports the devices to the device service, then stops the pusher. Preview frames are
 * forwarded only between StartPreview and StopPreview, and Dispose unhooks everything once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.Request.Device;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    /// <summary>
    /// 该类支持双流(视频流和文档流)
    /// </summary>
    internal class LiveVideoPusherManagerV2 : ILiveVideoPusherManagerV2
    {
        #region Fields
        /// <summary>
        /// Sent as Token in every device-service request this class builds.
        /// </summary>
        private readonly string _token;
        private readonly IDeviceService _deviceService;
        private readonly LiveVideoPusherV2 _liveVideoPusher;
        /// <summary>
        /// Snapshot of the latest device list, made of clones so later changes to the caller's
        /// objects do not affect it; it is cleared and refilled on each update.
        /// </summary>
        private readonly List<CPVideoDeviceOutputInfo> _currentVideoDeviceInfoList;
        /// <summary>
        /// Sent as ShortCode only in the recommended-resolution request.
        /// </summary>
        private readonly string _uniqueId;

        /// <summary>
        /// Set after a successful DoDispose so repeated Dispose calls do nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Reports false rather than throwing when there is no pusher.
        /// </summary>
        public bool IsPushing => _liveVideoPusher?.IsPushing ?? false;
        #endregion Fields

        #region Events
        /// <summary>
        /// Raised only while subscribed through StartPreview; the sender passed on is the inner
        /// pusher, not this manager.
        /// </summary>
        public event EventHandler<ImageFrameData> PreviewImageReceived;

        public event EventHandler<PusherState> PusherStateChanged;

        public event EventHandler<LiveNotificationArgs> LiveVideoNotification;
        #endregion Events

        #region Construct
        /// <summary>
        /// The consultation and education services and the device description are used only to
        /// build the inner pusher; event subscriptions are made before the pusher factories are
        /// registered.
        /// </summary>
        public LiveVideoPusherManagerV2(string token, WingInterfaceLibrary.LiveConsultation.ILiveConsultationService liveConsultationService,
            IDeviceService deviceService, IEducationService educationService,
            string uniqueId, string deviceModel, string deviceType, string softwareVersion)
        {
            _uniqueId = uniqueId;
            _token = token;
            _deviceService = deviceService;
            _currentVideoDeviceInfoList = new List<CPVideoDeviceOutputInfo>();

            _liveVideoPusher = new LiveVideoPusherV2(token, liveConsultationService, deviceService, educationService, deviceModel, deviceType, softwareVersion);
            _liveVideoPusher.PusherStateChanged += OnPusherStateChanged;
            _liveVideoPusher.LiveNotification += OnLiveNotification;
            RegisterPusherCreations();
        }

        #endregion Construct

        #region Interface Methods

        /// <summary>
        /// Any exception yields an empty list, so callers cannot tell a failed request from a
        /// server with no brands.
        /// </summary>
        public List<string> GetBrandList()
        {
            try
            {
                var requestModel = new GetBrandsRequest()
                {
                    Token = _token
                };
                return JsonRpcHelper.GetBrands(_deviceService, requestModel);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"{nameof(LiveVideoPusherManagerV2)} {nameof(GetBrandList)} Error:{ex}");
                return new List<string>();
            }
        }

        public List<string> GetModelList(string brand)
        {
            try
            {
                // Whitespace-only brands are rejected the same way as null or empty ones, without
                // calling the service.
                if(string.IsNullOrWhiteSpace(brand))
                {
                    Logger.WriteLineError($"{nameof(LiveVideoPusherManagerV2)} {nameof(GetModelList)} Error:brand is null");
                    return new List<string>();
                }

                var requestModel = new GetModelsRequest()
                {
                    Token = _token,
                    Brand = brand
                };
                return JsonRpcHelper.GetModels(_deviceService, requestModel);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"{nameof(LiveVideoPusherManagerV2)} {nameof(GetModelList)} Error:{ex}");
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns null for a blank brand or model and for any service failure, so callers must
        /// null-check the result.
        /// </summary>
        public DeviceRecommandResolution GetRecommandResolution(string brand, string model)
        {
            try
            {
                if(string.IsNullOrWhiteSpace(brand))
                {
                    Logger.WriteLineError($"{nameof(LiveVideoPusherManagerV2)} {nameof(GetRecommandResolution)} Error:brand is null");
                    return null;
                }
                if(string.IsNullOrWhiteSpace(model))
                {
                    Logger.WriteLineError($"{nameof(LiveVideoPusherManagerV2)} {nameof(GetRecommandResolution)} Error:model is null");
                    return null;
                }

                var requestModel = new SyncBrandModelOutputConfigRequest()
                {
                    Token = _token,
                    Brand = brand,
                    Model = model,
                    ShortCode = _uniqueId
                };
                var results = JsonRpcHelper.SyncBrandModelOutputConfig(_deviceService, requestModel);
                // Throwing here sends a null or empty result to the catch below, which logs it and
                // returns null.
                if (results == null || results.Count == 0)
                {
                    throw new InvalidDataException("JsonRPCHelper SyncBrandModelOutputConfig Result is null");
                }

                // Prefers the entry flagged IsSelect and otherwise takes the first one; e.g. for
                // [1280x720 unselected, 1920x1080 selected] the result is 1920x1080, and with no
                // entry selected it is 1280x720. The second constructor argument is always null
                // here.
                var currentResult = results.FirstOrDefault(x => x.IsSelect);
                return currentResult != null ?
                    new DeviceRecommandResolution(brand, null, model, currentResult.VideoWidth, currentResult.VideoHeight) :
                    new DeviceRecommandResolution(brand, null, model, results[0].VideoWidth, results[0].VideoHeight);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"{nameof(LiveVideoPusherManagerV2)} {nameof(GetRecommandResolution)} Error:{ex}");
                return null;
            }
        }

        private void OnLiveNotification(object sender, LiveNotificationArgs e)
        {
            LiveVideoNotification?.Invoke(this, e);
        }

        public void StartHeartRateKeeper(string heartRateCode, int interval, EnumHeartRateType heartRateType)
        {
            _liveVideoPusher?.StartHeartRateKeeper(heartRateCode, interval, heartRateType);
        }

        public void StopHeartRateKeeper()
        {
            _liveVideoPusher?.StopHeartRateKeeper();
        }

        /// <summary>
        /// Each lambda defers creation through CrossPlatformHelper until the pusher asks for that
        /// type, so nothing is built at registration time; eight pusher types are registered.
        /// </summary>
        private void RegisterPusherCreations()
        {
            if (_liveVideoPusher != null)
            {
                _liveVideoPusher.RegisterPusher(EnumPusherType.RTCMerge,
                     () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateRTCMergePusherV2());

                _liveVideoPusher.RegisterPusher(EnumPusherType.RTCMulti,
                     () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateRTCMultiPusherV2());

                _liveVideoPusher.RegisterPusher(EnumPusherType.RTCSingle,
                     () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateRTCSinglePusherV2());

                _liveVideoPusher.RegisterPusher(EnumPusherType.RTCMergeFrontUS,
                     () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateUSRTCMergePusherV2());

                _liveVideoPusher.RegisterPusher(EnumPusherType.RTMPMerge,
                     () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateRTMPMergePusherV2());

                _liveVideoPusher.RegisterPusher(EnumPusherType.RTMPMulti,
                     () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateRTMPMultiPusherV2());

                _liveVideoPusher.RegisterPusher(EnumPusherType.RTMPSingle,
                     () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateRTMPSinglePusherV2());

                _liveVideoPusher.RegisterPusher(EnumPusherType.RTMPMergeFrontUS,
                     () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateUSRTMPMergePusherV2());
            }
        }

        public void LiveStateChanged(LiveEventArgs liveEventArgs)
        {
            _liveVideoPusher?.LiveStateChanged(liveEventArgs);
        }

        public void SetIsPaused(bool isPaused)
        {
            _liveVideoPusher?.SetIsPaused(isPaused);
        }

        public void RestartPusher()
        {
            _liveVideoPusher?.ReStartPusher();
        }

        private void OnPusherStateChanged(object sender, PusherState e)
        {
            PusherStateChanged?.Invoke(this, e);
        }


        public void SetMute(bool isMute)
        {
            _liveVideoPusher?.SetMute(isMute);
        }

        /// <summary>
        /// Under the WebRTC protocol the microphone is switched in place; under any other protocol
        /// micId is not used, and a running pusher is stopped with the same arguments used after a
        /// resolution update.
        /// </summary>
        public void SwitchMic(string micId)
        {
            if (vCloudServerConfig.Instance.LiveProtocolType == WingInterfaceLibrary.Enum.TransactionStatusEnum.WebRTC)
            {
                _liveVideoPusher?.SwitchMic(micId);
            }
            else if (_liveVideoPusher != null)
            {
                if (_liveVideoPusher.IsPushing)
                {
                    _liveVideoPusher.StopPusher(false, true);
                }
            }

        }

        /// <summary>
        /// 更新设备分辨率
        /// </summary>
        /// <param name="videoDeviceInfos"></param>
        private void UpdateDeviceResolution(List<CPVideoDeviceOutputInfo> videoDeviceInfos)
        {
            // Errors from cloning or reporting are only logged, so callers never see them.
            try
            {
                Logger.WriteLineInfo($"UpdateDeviceResoution");
                var requestList = new List<CPVideoDeviceOutputInfo>();
                if (videoDeviceInfos != null)
                {
                    foreach (var item in videoDeviceInfos)
                    {
                        // Each device entry is cloned before it is reported, keeping the report
                        // independent of the stored list.
                        var request = item.Clone() as CPVideoDeviceOutputInfo;
                        requestList.Add(request);
                    }
                }
                UpdateLiveChannelInfos(requestList);
                // Runs whether or not the report succeeded, because UpdateLiveChannelInfos catches
                // and logs its own errors.
                _liveVideoPusher?.StopPusher(false, true);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"UpdateDeviceResoution Error:{ex}");
            }
        }


        private void UpdateLiveChannelInfos(IEnumerable<CPVideoDeviceOutputInfo> infos)
        {
            try
            {
                // LiveOpened is true only when at least one device is given; a null or empty list
                // reports LiveOpened false with an empty device list.
                var opened = true;
                var videoDeviceInfos = new List<VideoDeviceInfo>();

                if (infos != null && infos.Count() > 0)
                {
                    foreach (var info in infos)
                    {
                        // Only the server-side id, the output size and the source type are
                        // reported, not the capture size.
                        videoDeviceInfos.Add(new VideoDeviceInfo
                        {
                            VideoDeviceId = info.IdForServer,
                            Height = info.OutputHeight,
                            Width = info.OutputWidth,
                            VideoDeviceSourceType = info.VideoDeviceSourceType
                        });
                    }
                }
                else
                {
                    opened = false;
                }
                var request = new ReportVideoDeviceInfoRequest()
                {
                    Token = _token,
                    VideoDeviceInfos = videoDeviceInfos,
                    LiveOpened = opened
                };
                var result = JsonRpcHelper.ReportVideoDeviceInfo(_deviceService, request);

                // A null reply is thrown and caught below, and the logged message lists the
                // submitted devices.
                if (result == null)
                {
                    var msgCurrent = string.Empty;
                    if (infos != null)
                    {
                        foreach (var item in infos)
                        {
                            msgCurrent += item.ToString();
                        }
                    }
                    throw new InvalidDataException($"JsonRPCHelper ReportVideoDeviceInfoAsync Result is null: {msgCurrent}");
                }
                else
                {
                    // Success logs the output settings returned by the server for each device, and
                    // failure logs what was submitted; nothing is returned to the caller in either
                    // case.
                    if (result.Success)
                    {
                        var msgCurrent = string.Empty;
                        if (result.VideoDeviceOutputInfos != null)
                        {
                            foreach (var item in result.VideoDeviceOutputInfos)
                            {
                                msgCurrent += $"VideoDeviceId:{item.VideoDeviceId},SourceType:{item.VideoDeviceSourceType},Width:{item.Width},Height:{item.Height},OutputWidth:{item.OutputWidth},OutputHeight:{item.OutputHeight},VideoFps:{item.VideoFps},VideoBitrate:{item.VideoBitrate},MinVideoBitrate:{item.MinVideoBitrate}";
                            }
                        }
                        Logger.WriteLineInfo($"{nameof(LiveVideoPusherManagerV2)} {nameof(UpdateLiveChannelInfos)} Sucess: {msgCurrent}");
                    }
                    else
                    {
                        var msgCurrent = string.Empty;
                        if (infos != null)
                        {
                            foreach (var item in infos)
                            {
                                msgCurrent += item.ToString();
                            }
                        }
                        Logger.WriteLineError($"{nameof(LiveVideoPusherManagerV2)} {nameof(UpdateLiveChannelInfos)} Fail: {msgCurrent}");
                    }

                }

            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"{nameof(LiveVideoPusherManagerV2)} ReportVideoDeviceInfoAsync Error:{ex} ");
            }
        }

        /// <summary>
        /// 开启预览
        /// </summary>
        public void StartPreview(EnumLiveChannelCategory category)
        {
            // Nothing happens unless the inner pusher's current LiveVideoPusher is a PusherBase.
            // Each call adds the handler again, so two calls without a StopPreview forward every
            // frame twice.
            if (_liveVideoPusher?.LiveVideoPusher is PusherBase pusher)
            {
                pusher.PreviewImageReceived += OnPreviewImageReceived;
                pusher.StartPreview(category);
            }
        }

        /// <summary>
        /// 只具有预览doSomething
        /// </summary>
        public void StartOnlyPreview(EnumLiveChannelCategory category)
        {
            // Starts the preview without subscribing, so no frames reach PreviewImageReceived.
            if (_liveVideoPusher?.LiveVideoPusher is PusherBase pusher)
            {
                pusher.StartPreview(category);
            }
        }

        /// <summary>
        /// 停止预览
        /// </summary>
        public void StopPreview()
        {
            // Removing a handler that was never added has no effect, so this is fine to call after
            // StartOnlyPreview or with no preview running.
            if (_liveVideoPusher?.LiveVideoPusher is PusherBase pusher)
            {
                pusher.PreviewImageReceived -= OnPreviewImageReceived;
                pusher.StopPreview();
            }
        }

        private void OnPreviewImageReceived(object sender, ImageFrameData e)
        {
            PreviewImageReceived?.Invoke(sender, e);
        }

        /// <summary>
        /// Calls Dispose, which stops the preview and disposes the pusher.
        /// </summary>
        ~LiveVideoPusherManagerV2()
        {
            Dispose();
        }

        /// <summary>
        /// If DoDispose throws, _disposed stays false and finalization is not suppressed, so a
        /// later Dispose or the finalizer runs DoDispose again.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                DoDispose();
                GC.SuppressFinalize(this);
                _disposed = true;
            }
        }

        /// <summary>
        /// Public and not guarded by _disposed, so calling it directly can dispose the pusher more
        /// than once. The preview is stopped before the pusher is disposed, and the pusher events
        /// are unhooked afterwards.
        /// </summary>
        public void DoDispose()
        {
            StopPreview();
            _liveVideoPusher.Dispose();
            _liveVideoPusher.LiveNotification -= OnLiveNotification;
            _liveVideoPusher.PusherStateChanged -= OnPusherStateChanged;
        }

        /// <summary>
        /// A null list clears the stored copies. The pusher receives the caller's own list, not the
        /// clones. The clones then drive the resolution report and the pusher stop.
        /// </summary>
        public void UpdateCurrentVideoDeviceInfoList(List<CPVideoDeviceOutputInfo> infos)
        {
            _currentVideoDeviceInfoList.Clear();
            if (infos != null)
            {
                foreach (var info in infos)
                {
                    var newInfo = info.Clone() as CPVideoDeviceOutputInfo;
                    _currentVideoDeviceInfoList.Add(newInfo);
                }
            }
            // Passes the list as given, which may be null.
            _liveVideoPusher.UpdateCurrentVideoDeviceInfoList(infos);
            UpdateDeviceResolution(_currentVideoDeviceInfoList);
        }

        public void ChangeHeartRateCode(string consultationCode)
        {
            _liveVideoPusher?.ChangeConsultationCode(consultationCode);
        }

        /// <summary>
        /// Returns false when there is no pusher to run the test.
        /// </summary>
        public bool StartSpeedTest()
        {
            return _liveVideoPusher != null && _liveVideoPusher.StartSpeedTest();
        }

        #endregion Interface Methods

    }
}
