/*
 * Connects server push notifications and local device settings to the live pusher and the camera
 * preview. The constructor builds RPC proxies from the JSON-RPC client, a pusher manager, a
 * preview manager sharing that pusher manager and, on Sonopost only, a real-time capture manager.
 * It subscribes to their events and to the websocket and the rainbow-image detector. Start, close
 * and resize notifications run under _operateLocker and end, when they act, in LiveStateChanged on
 * the pusher manager, while heart-rate notifications track a single current room code. Settings
 * calls run under _locker, rebuild the local channel list and preview, then update rainbow-image
 * detection. Dispose detaches the subscriptions and stops the managers.
 */
namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    using JsonRpcLite.Rpc;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Alsaren.FIS.TRTCClient.Common.Enum;
    using Alsaren.IUS.Common.Log;
    using Alsaren.vCloud.Common.FIS.Helper;
    using Alsaren.vCloud.Common.FIS.Notification;
    using Alsaren.vCloud.FIS.CrossPlatform.Common;
    using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
    using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
    using WingInterfaceLibrary.Enum;
    using static WingInterfaceLibrary.Enum.NotificationEnum;
    using WingInterfaceLibrary.Interface;
    using WingInterfaceLibrary.LiveConsultation;
    using WingInterfaceLibrary.Notifications;
    using WingInterfaceLibrary.Notifications.Consultation;
    using WingInterfaceLibrary.Notifications.Education;
    using WingInterfaceLibrary.Notifications.Live;

    internal partial class LiveVideoV2 : ILiveVideoV2
    {
        #region Fields

        private readonly string _token;
        private readonly JsonRpcClient _client;
        private readonly IDeviceService _deviceService;
        private readonly ILiveConsultationService _liveConsultationService;
        private readonly IEducationService _educationService;
        private readonly string _uniqueId;
        private readonly ILiveVideoPusherManagerV2 _pusherManager;
        private readonly IPreviewManagerV2 _previewManager;
        private readonly RealTimeCaptureManager _realtimeCaptureManager;
        private readonly FISWebSocket _websocket;
        /// <summary>
        /// Local channel layout last committed by a settings call. It holds Clone() results of the
        /// entries passed to the preview manager and is what the first IsDifferent overload
        /// compares against.
        /// </summary>
        private readonly List<CPVideoDeviceOutputInfo> _currentVideoDeviceInfoList;
        /// <summary>
        /// Server-requested outputs from the last accepted start-live notification. The resize
        /// handler compares against it to decide whether live must stop.
        /// </summary>
        private readonly List<VideoDeviceOutputInfoDTO> _currentOutputVideoInfoList;
        private readonly int _usScreenWidth;
        private readonly int _usScreenHeight;
        /// <summary>
        /// _operateLocker serializes live start, close, resize and pause changes, and _locker
        /// serializes the two settings methods. Because the locks are separate, a settings call can
        /// run while a notification is being handled.
        /// </summary>
        private readonly object _operateLocker = new object();
        private readonly object _locker = new object();

        private bool _isMainLiveVideoDisabled = false;
        /// <summary>
        /// Room code of the running heart-rate keeper. It is emptied whenever live is closed or the
        /// keeper stops, and close and change notifications are compared against it.
        /// </summary>
        private string _currentHeartRateCode;
        private bool _disposed;
        private bool _liveVideoEnabled;
        /// <summary>
        /// True until the first settings call, which then always rebuilds the channel list even if
        /// nothing differs from the field defaults.
        /// </summary>
        private bool _firstCommit;
        private string _oldPreviewCameraId = null;
        private RainbowImageDetectConfig _rainbowImageDetectConfig;
        /// <summary>
        /// Follows the rainbow-image detector's pause event; while it is true, start-live and
        /// close-live notifications are ignored.
        /// </summary>
        private bool _isPaused = false;
        #endregion

        private bool _cameraLiveEnabled;
        private int _cameraPreviewWidth;
        private int _cameraPreviewHeight;
        /// <summary>
        /// Frame buffer reused for every preview frame and resized only when the preview dimensions
        /// change.
        /// </summary>
        private byte[] _previewBuffer;
        #region Constructors

        /// <summary>
        /// A null websocket means no notifications are handled at all. A null client leaves all
        /// three service proxies null, but the pusher manager is still created with them.
        /// </summary>
        public LiveVideoV2(string token, string uniqueId, int usScreenWidth, int usScreenHeight, FISWebSocket websocket, JsonRpcClient client, string deviceModel, string deviceType, string softwareVersion)
        {
            _token = token;
            _uniqueId = uniqueId;
            if (websocket != null)
            {
                this._websocket = websocket;
                _websocket.NotificationReceived += OnNotificationReceived;
            }

            _client = client;

            _deviceService = _client?.CreateProxy<IDeviceService>(-1, null);
            _liveConsultationService = _client?.CreateProxy<ILiveConsultationService>(-1, null);
            _educationService = _client?.CreateProxy<IEducationService>(-1, null);

            _usScreenWidth = usScreenWidth;
            _usScreenHeight = usScreenHeight;

            _previewBuffer = new byte[0];
            _firstCommit = true;
            _currentOutputVideoInfoList = new List<VideoDeviceOutputInfoDTO>();
            _currentVideoDeviceInfoList = new List<CPVideoDeviceOutputInfo>();

            _pusherManager = new LiveVideoPusherManagerV2(_token, _liveConsultationService, _deviceService, _educationService, _uniqueId, deviceModel, deviceType, softwareVersion);
            // Pusher notifications are re-raised as LiveNotification with this object as sender.
            _pusherManager.LiveVideoNotification += OnLiveVideoNotification;

            // The preview manager receives the same pusher manager instance that live streaming
            // uses.
            _previewManager = new PreviewManagerV2(_pusherManager, _uniqueId);
            _previewManager.PreviewImageReceived += OnPreviewImageReceived;
            // The detector is a shared singleton; its pause event drives _isPaused and is detached
            // in DoDispose.
            RainbowImageDetector.Instance.IsPaused += OnIsPaused;

            // The capture manager exists only on Sonopost, which is why every capture call
            // elsewhere uses ?. or a null check.
            if (CommonParameter.Instance.IsSonopost)
            {
                _realtimeCaptureManager = new RealTimeCaptureManager();
                _realtimeCaptureManager.CaptureImageGenerated += OnCaptureImageGenerated;
                _realtimeCaptureManager.RecordVideoGenerated += OnRecordVideoGenerated;
            }
        }

        public void ReUploadRestVid()
        {
            _realtimeCaptureManager?.ReUploadRestVid();
        }

        private void OnRecordVideoGenerated(object sender, string e)
        {
            RecordVideoGenerated?.Invoke(this, e);
        }

        private void OnCaptureImageGenerated(object sender, string e)
        {
            CaptureImageGenerated?.Invoke(this, e);
        }

        /// <summary>
        /// Copies each native frame into _previewBuffer. When the width or height changes, the
        /// buffer is resized to data.Size and CameraPreviewImageSizeChanged fires before the frame,
        /// so listeners learn the new size first. The same array is passed on every
        /// PreviewCameraCaptured call and is overwritten by the next frame.
        /// </summary>
        private void OnPreviewImageReceived(object sender, ImageFrameData data)
        {
            if (data is null)
            {
                return;
            }

            if (_cameraPreviewHeight != data.Height || _cameraPreviewWidth != data.Width)
            {
                _cameraPreviewHeight = data.Height;
                _cameraPreviewWidth = data.Width;
                Array.Resize(ref _previewBuffer, data.Size);
                CameraPreviewImageSizeChanged?.Invoke(this, new ImageSize(_cameraPreviewWidth, _cameraPreviewHeight));
            }

            Marshal.Copy(data.Data, _previewBuffer, 0, data.Size);
            PreviewCameraCaptured?.Invoke(this, _previewBuffer);
        }


        #endregion

        #region Methods

        /// <summary>
        /// Returns false without a pusher manager, otherwise the pusher manager's result.
        /// </summary>
        public bool StartSpeedTest()
        {
            bool result = false;
            if (_pusherManager != null)
            {
                result = _pusherManager.StartSpeedTest();
            }
            return result;
        }

        /// <summary>
        /// Each case checks the payload type and silently ignores a mismatched payload. It catches
        /// and logs any exception so a failing handler does not propagate into the websocket's
        /// event raise. Unlisted notification types are ignored.
        /// </summary>
        private void OnNotificationReceived(object sender, NotificationArgs e)
        {
            switch (e.NotificationType)
            {
                case NotificationTypeEnum.RpcStartLiveToDevice:
                    {
                        try
                        {
                            Logger.WriteLineInfo($"LiveVideoV2 StartLiveToDeviceNotification Receive");
                            if (e.Params is StartLiveToDeviceNotification startLiveToDeviceNotification)
                            {
                                HandleStartLiveToDeviceNotification(startLiveToDeviceNotification);
                            }
                        }
                        catch (Exception err)
                        {
                            Logger.WriteLineError($"LiveVideoV2 Handle StartLiveToDeviceNotification Error:{err}");
                        }
                    }
                    break;
                case NotificationTypeEnum.RpcCloseLiveToDevice:
                    {
                        try
                        {
                            Logger.WriteLineInfo($"LiveVideoV2 CloseLiveToDeviceNotification Receive");
                            // Close carries no payload that the handler uses, so it is called
                            // unconditionally.
                            HandleCloseLiveToDeviceNotification();
                        }
                        catch (Exception err)
                        {
                            Logger.WriteLineError($"LiveVideoV2 Handle CloseLiveToDeviceNotification Error:{err}");
                        }
                    }
                    break;
                case NotificationTypeEnum.RpcModifyDeviceMergedVideoSize:
                    {
                        try
                        {
                            Logger.WriteLineInfo($"LiveVideoV2 ModifyDeviceMergedVideoSizeNotification Receive");
                            if (e.Params is ModifyDeviceMergedVideoSizeNotification modifyDeviceMergedVideoSizeNotification)
                            {
                                HandleModifyDeviceMergedVideoSizeNotification(modifyDeviceMergedVideoSizeNotification);
                            }
                        }
                        catch (Exception err)
                        {
                            Logger.WriteLineError($"LiveVideoV2 Handle ModifyDeviceMergedVideoSizeNotification Error:{err}");
                        }
                    }
                    break;
                case NotificationTypeEnum.RpcStartConsolutionHeartRateToDevice:
                    {
                        try
                        {
                            Logger.WriteLineInfo($"LiveVideoV2 StartConsolutionHeartRateToDeviceNotification Receive");
                            if (e.Params is StartConsolutionHeartRateToDeviceNotification startConsolutionHeartRateToDeviceNotification)
                            {
                                HandleStartConsolutionHeartRateToDeviceNotification(startConsolutionHeartRateToDeviceNotification);
                            }
                        }
                        catch (Exception err)
                        {
                            Logger.WriteLineError($"LiveVideoV2 Handle StartConsolutionHeartRateToDeviceNotification Error:{err}");
                        }
                    }
                    break;
                case NotificationTypeEnum.RpcCloseConsolutionHeartRateToDevice:
                    {
                        try
                        {
                            Logger.WriteLineInfo($"LiveVideoV2 CloseConsolutionHeartRateToDeviceNotification Receive");
                            if (e.Params is CloseConsolutionHeartRateToDeviceNotification closeConsolutionHeartRateToDeviceNotification)
                            {
                                HandleCloseConsolutionHeartRateToDeviceNotification(closeConsolutionHeartRateToDeviceNotification);
                            }
                        }
                        catch (Exception err)
                        {
                            Logger.WriteLineError($"LiveVideoV2 Handle CloseConsolutionHeartRateToDeviceNotification Error:{err}");
                        }
                    }
                    break;
                case NotificationTypeEnum.RpcChangeConsultation:
                    {
                        try
                        {
                            Logger.WriteLineInfo($"LiveVideoV2 ChangeConsultationToDeviceNotification Receive");
                            if (e.Params is WingInterfaceLibrary.LiveConsultation.ChangeConsultationToDeviceNotification changeConsultationToDeviceNotification)
                            {
                                HandleChangeConsultationToDeviceNotification(changeConsultationToDeviceNotification);
                            }
                        }
                        catch (Exception err)
                        {
                            Logger.WriteLineError($"LiveVideoV2 Handle ChangeConsultationToDeviceNotification Error:{err}");
                        }
                    }
                    break;
                case NotificationTypeEnum.RpcStartEducationHeartRateToDevice:
                    {
                        try
                        {
                            Logger.WriteLineInfo($"LiveVideoV2 StartEducationHeartRateToDeviceNotification Receive");
                            if (e.Params is StartEducationHeartRateToDeviceNotification startEducationHeartRateToDeviceNotification)
                            {
                                HandleStartEducationHeartRateToDeviceNotification(startEducationHeartRateToDeviceNotification);
                            }
                        }
                        catch (Exception err)
                        {
                            Logger.WriteLineError($"LiveVideoV2 Handle StartEducationHeartRateToDeviceNotification Error:{err}");
                        }
                    }
                    break;
                case NotificationTypeEnum.RpcCloseCourseHeartRateToDevice:
                    {
                        try
                        {
                            Logger.WriteLineInfo($"LiveVideoV2 CloseCourseHeartRateToDeviceNotification Receive");
                            if (e.Params is CloseCourseHeartRateToDeviceNotification closeCourseHeartRateToDeviceNotification)
                            {
                                HandleCloseCourseHeartRateToDeviceNotification(closeCourseHeartRateToDeviceNotification);
                            }
                        }
                        catch (Exception err)
                        {
                            Logger.WriteLineError($"LiveVideoV2 Handle CloseCourseHeartRateToDeviceNotification Error:{err}");
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Ignored while paused. Otherwise clears the heart-rate code and sends a stop with fixed
        /// Rtmp and MergedChannel values and no extended data, whatever protocol was started.
        /// </summary>
        private void HandleCloseLiveToDeviceNotification()
        {
            lock (_operateLocker)
            {
                if (_isPaused)
                {
                    Logger.WriteLineInfo("Receive CloseLiveToDeviceNotification,but it is paused,so skipped it.");
                    return;
                }

                _currentHeartRateCode = string.Empty;
                _pusherManager.LiveStateChanged(new LiveEventArgs(false, EnumLiveProtocol.Rtmp, EnumLiveDataMode.MergedChannel, null));
            }
        }

        /// <summary>
        /// Only ever stops live and never restarts it, and it neither updates
        /// _currentOutputVideoInfoList nor checks _isPaused. Stop triggers, checked in order: the
        /// merged flag differs from the global config (which is then updated), the device list is
        /// null while outputs were stored, the count differs, or any entry's ToString differs by
        /// position. Example: two stored outputs and a notification listing three stop live at the
        /// count check.
        /// </summary>
        private void HandleModifyDeviceMergedVideoSizeNotification(ModifyDeviceMergedVideoSizeNotification modifyDeviceMergedVideoSizeNotification)
        {
            lock (_operateLocker)
            {
                if (vCloudServerConfig.Instance.MergedChannel != modifyDeviceMergedVideoSizeNotification.MergedChannel)
                {
                    vCloudServerConfig.Instance.MergedChannel = modifyDeviceMergedVideoSizeNotification.MergedChannel;
                    _currentHeartRateCode = string.Empty;
                    _pusherManager.LiveStateChanged(new LiveEventArgs(false, EnumLiveProtocol.Rtmp, EnumLiveDataMode.MergedChannel, null));
                }
                else if (modifyDeviceMergedVideoSizeNotification.VideoDeviceInfos is null)
                {
                    if (_currentOutputVideoInfoList.Count > 0)
                    {
                        _currentHeartRateCode = string.Empty;
                        _pusherManager.LiveStateChanged(new LiveEventArgs(false, EnumLiveProtocol.Rtmp, EnumLiveDataMode.MergedChannel, null));
                    }
                }
                else if (modifyDeviceMergedVideoSizeNotification.VideoDeviceInfos.Count != _currentOutputVideoInfoList.Count)
                {
                    _currentHeartRateCode = string.Empty;
                    _pusherManager.LiveStateChanged(new LiveEventArgs(false, EnumLiveProtocol.Rtmp, EnumLiveDataMode.MergedChannel, null));
                }
                else
                {
                    // Converts to the stored DTO type so IsDifferent compares ToString values of
                    // the same type.
                    List<VideoDeviceOutputInfoDTO> lstNew = new List<VideoDeviceOutputInfoDTO>();
                    foreach (WingInterfaceLibrary.DTO.Device.VideoDeviceDTO item in modifyDeviceMergedVideoSizeNotification.VideoDeviceInfos)
                    {
                        lstNew.Add(DTOConverter.ConvertVideoDeviceDTOToVideoDeviceOutputInfoDTO(item));
                    }
                    if (IsDifferent(lstNew))
                    {
                        _currentHeartRateCode = string.Empty;
                        _pusherManager.LiveStateChanged(new LiveEventArgs(false, EnumLiveProtocol.Rtmp, EnumLiveDataMode.MergedChannel, null));
                    }
                }
            }
        }

        /// <summary>
        /// Heart-rate starts run outside _operateLocker and replace any current code. The keeper
        /// interval comes from the notification.
        /// </summary>
        private void HandleStartConsolutionHeartRateToDeviceNotification(StartConsolutionHeartRateToDeviceNotification startConsolutionHeartRateToDeviceNotification)
        {
            _currentHeartRateCode = startConsolutionHeartRateToDeviceNotification.LiveRoomCode;
            _pusherManager.StartHeartRateKeeper(startConsolutionHeartRateToDeviceNotification.LiveRoomCode, startConsolutionHeartRateToDeviceNotification.IntervalSeconds, EnumHeartRateType.Consultation);
        }

        private void HandleStartEducationHeartRateToDeviceNotification(StartEducationHeartRateToDeviceNotification startEducationHeartRateToDeviceNotification)
        {
            _currentHeartRateCode = startEducationHeartRateToDeviceNotification.LiveRoomCode;
            _pusherManager.StartHeartRateKeeper(startEducationHeartRateToDeviceNotification.LiveRoomCode, startEducationHeartRateToDeviceNotification.IntervalSeconds, EnumHeartRateType.Education);
        }

        /// <summary>
        /// A close for a room other than the current one is only logged, so a late close for an
        /// earlier room cannot stop the keeper of the current room.
        /// </summary>
        private void HandleCloseConsolutionHeartRateToDeviceNotification(CloseConsolutionHeartRateToDeviceNotification closeConsolutionHeartRateToDeviceNotification)
        {
            if (_currentHeartRateCode != closeConsolutionHeartRateToDeviceNotification.LiveRoomCode)
            {
                Logger.WriteLineInfo("Current HeartRate Code:" + _currentHeartRateCode + ",not " + closeConsolutionHeartRateToDeviceNotification.LiveRoomCode);
            }
            else
            {
                _currentHeartRateCode = string.Empty;
                _pusherManager.StopHeartRateKeeper();
            }
        }

        /// <summary>
        /// Same room-code guard as the consultation close, applied to course heart-rate.
        /// </summary>
        private void HandleCloseCourseHeartRateToDeviceNotification(CloseCourseHeartRateToDeviceNotification closeCourseHeartRateToDeviceNotification)
        {
            if (_currentHeartRateCode != closeCourseHeartRateToDeviceNotification.LiveRoomCode)
            {
                Logger.WriteLineInfo("Current HeartRate Code:" + _currentHeartRateCode + ",not " + closeCourseHeartRateToDeviceNotification.LiveRoomCode);
            }
            else
            {
                _currentHeartRateCode = string.Empty;
                _pusherManager.StopHeartRateKeeper();
            }
        }

        /// <summary>
        /// Switches the keeper to the new code only when it differs; an equal code is a no-op
        /// without logging.
        /// </summary>
        private void HandleChangeConsultationToDeviceNotification(ChangeConsultationToDeviceNotification changeConsultationToDeviceNotification)
        {
            if (_currentHeartRateCode != changeConsultationToDeviceNotification.ConsultationCode)
            {
                Logger.WriteLineInfo("Current HeartRate Code Change From " + _currentHeartRateCode + " to " + changeConsultationToDeviceNotification.ConsultationCode);
                _currentHeartRateCode = changeConsultationToDeviceNotification.ConsultationCode;
                _pusherManager.ChangeHeartRateCode(changeConsultationToDeviceNotification.ConsultationCode);
            }
        }

        /// <summary>
        /// Ignored while paused. Rejects an empty output list, then replaces
        /// _currentOutputVideoInfoList before choosing the protocol, so the HPVC early return still
        /// leaves the new list stored.
        /// </summary>
        private void HandleStartLiveToDeviceNotification(StartLiveToDeviceNotification startLiveToDeviceNotification)
        {
            lock (_operateLocker)
            {
                if (_isPaused)
                {
                    Logger.WriteLineInfo("Receive StartLiveToDeviceNotification,but it is paused,so skipped it.");
                    return;
                }

                if (startLiveToDeviceNotification.VideoDeviceOutputList?.Count == 0)
                {
                    Logger.WriteLineError($"LiveVideoV2 Receive StartLiveToDeviceNotification,But the VideoDeviceOutputInfo Count is 0");
                    return;
                }

                _currentOutputVideoInfoList.Clear();
                foreach (VideoDeviceOutputInfo item in startLiveToDeviceNotification.VideoDeviceOutputList)
                {
                    _currentOutputVideoInfoList.Add(DTOConverter.ConvertVideoDeviceOutputInfoToVideoDeviceOutputInfoDTO(item));
                }

                IExtendedData extendedData;
                // VRTCMode maps to RTC, HPVCMode is refused, and RTMPMode and any unlisted value
                // fall through to RTMP. The mic id and mute state come from the last settings
                // call.
                switch (vCloudServerConfig.Instance.LiveProtocolType)
                {
                    case TransactionStatusEnum.VRTCMode:
                        {
                            extendedData = CreateExtendedData(EnumLiveProtocol.Rtc, startLiveToDeviceNotification, _micDeviceId, _isMute);
                        }
                        break;
                    case TransactionStatusEnum.HPVCMode:
                        Logger.WriteLineError("LiveVideoV2 Current doesn't support VRTC Mode");
                        return;
                    case TransactionStatusEnum.RTMPMode:
                    default:
                        {
                            extendedData = CreateExtendedData(EnumLiveProtocol.Rtmp, startLiveToDeviceNotification, _micDeviceId, _isMute);
                        }
                        break;
                }
                Logger.WriteLineInfo($"ExtendedData:{extendedData}");
                if (!(extendedData is null))
                {
                    // Data mode follows the notification's merged flag. The protocol is read back
                    // from the extended-data type, so it always agrees with what
                    // CreateExtendedData built.
                    EnumLiveDataMode dataMode = startLiveToDeviceNotification.MergedChannel ? EnumLiveDataMode.MergedChannel : EnumLiveDataMode.MultiChannel;
                    EnumLiveProtocol protocol = (extendedData is RtcExtendedData) ? EnumLiveProtocol.Rtc : EnumLiveProtocol.Rtmp;

                    LiveEventArgs e = new LiveEventArgs(true, protocol, dataMode, extendedData);
                    _pusherManager.LiveStateChanged(e);
                }
            }
        }

        /// <summary>
        /// The body runs once; later calls see _disposed and return. It stops rainbow detection on
        /// the shared detector and disposes the pusher manager before detaching from its event. It
        /// takes neither lock.
        /// </summary>
        private void DoDispose()
        {
            if (!_disposed)
            {
                RainbowImageDetector.Instance.IsPaused -= OnIsPaused;
                RainbowImageDetector.Instance.StopDetect();
                if (_websocket != null)
                {
                    _websocket.NotificationReceived -= OnNotificationReceived;
                }
                _currentHeartRateCode = string.Empty;
                _pusherManager.Dispose();
                _pusherManager.LiveVideoNotification -= OnLiveVideoNotification;

                _previewManager.PreviewImageReceived -= OnPreviewImageReceived;
                _previewManager.Dispose();

                if (_realtimeCaptureManager != null)
                {
                    _realtimeCaptureManager.CaptureImageGenerated -= OnCaptureImageGenerated;
                    _realtimeCaptureManager.RecordVideoGenerated -= OnRecordVideoGenerated;
                    // Ends any recording as not timed out and clears cached images.
                    _realtimeCaptureManager.StopRecordVideo(false);
                    _realtimeCaptureManager.ClearImageCache();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Runs under _operateLocker so a pause change cannot interleave with a start or close.
        /// Pausing sets the flag before propagating, and resuming clears it afterwards, so
        /// _isPaused is true for the whole time both managers are being switched.
        /// </summary>
        private void OnIsPaused(object sender, bool e)
        {
            lock (_operateLocker)
            {
                Logger.WriteLineInfo($"LiveVideoV2 Set IsPaused:{e}");
                if (e)
                {
                    _isPaused = true;
                    _pusherManager.SetIsPaused(e);
                    _previewManager.SetIsPaused(e);
                }
                else
                {
                    _pusherManager.SetIsPaused(e);
                    _previewManager.SetIsPaused(e);
                    _isPaused = false;
                }
            }
        }

        private void OnLiveVideoNotification(object sender, LiveNotificationArgs e)
        {
            LiveNotification?.Invoke(this, e);
        }

        #endregion

        #region Properties

        public event EventHandler<byte[]> PreviewCameraCaptured;
        public event EventHandler<ImageSize> CameraPreviewImageSizeChanged;
        public event EventHandler<LiveNotificationArgs> LiveNotification;
        public event EventHandler<string> CaptureImageGenerated;
        public event EventHandler<string> RecordVideoGenerated;

        private string _cameraId;
        private string _micDeviceId;
        private bool _isMute;
        /// <summary>
        /// If camera live is disabled, the camera id becomes null and preview is forced off. The
        /// channel list is rebuilt only on the first call or when the camera id, the live-video
        /// enable or the camera-live enable changes. Example: a first call with enableCameraLive
        /// false and enableLiveVideo true stores only the Main channel and stops preview.
        /// </summary>
        public void ChangeCameraSettings(bool enableCameraLive, string cameraId, string micId, bool showPreviewImage, bool enableLiveVideo, bool isMute)
        {
            lock (_locker)
            {
                bool needReconfigureLive = false;

                if (!enableCameraLive)
                {
                    cameraId = null;
                    showPreviewImage = false;
                }

                if (_firstCommit)
                {
                    _firstCommit = false;
                    needReconfigureLive = true;
                }
                if (_cameraId != cameraId)
                {
                    _cameraId = cameraId;
                    needReconfigureLive = true;
                }
                // Set on every call, unlike the guarded fields below, so GetCurrentCaptureFrame
                // always reflects the latest enableLiveVideo.
                _isMainLiveVideoDisabled = !enableLiveVideo;
                if (_liveVideoEnabled != enableLiveVideo)
                {
                    _liveVideoEnabled = enableLiveVideo;
                    needReconfigureLive = true;
                }
                if (_cameraLiveEnabled != enableCameraLive)
                {
                    _cameraLiveEnabled = enableCameraLive;
                    needReconfigureLive = true;
                }

                if (needReconfigureLive)
                {
                    List<CPVideoDeviceOutputInfo> videoDeviceInfoLst = GetVideoDeviceInfos(enableLiveVideo, enableCameraLive, cameraId);
                    _currentVideoDeviceInfoList.Clear();
                    foreach (CPVideoDeviceOutputInfo item in videoDeviceInfoLst)
                    {
                        // The stored list gets Clone() results while the preview manager receives
                        // the list built by GetVideoDeviceInfos.
                        CPVideoDeviceOutputInfo info = item.Clone() as CPVideoDeviceOutputInfo;
                        _currentVideoDeviceInfoList.Add(info);
                    }
                    _previewManager.UpdateCurrentVideoDeviceInfoList(videoDeviceInfoLst);
                }
                // Mic and mute are forwarded only on change. _micDeviceId starts null and _isMute
                // false, so a first call with a null mic id or isMute false sends nothing for that
                // setting.
                if (_micDeviceId != micId)
                {
                    _micDeviceId = micId;
                    _pusherManager.SwitchMic(micId);
                }
                if (_isMute != isMute)
                {
                    _isMute = isMute;
                    _pusherManager.SetMute(isMute);
                }
                // Preview uses a fixed 640x480 at 20 frames per second on Camera1. A running
                // preview of a different camera is stopped first with StopPreview(true); a
                // repeated call with the same camera calls StartPreview again without stopping.
                if (showPreviewImage && cameraId is not null)
                {
                    if (cameraId != _oldPreviewCameraId && _previewManager.IsPreviewing)
                    {
                        _previewManager.StopPreview(true);
                    }
                    _oldPreviewCameraId = cameraId;
                    _previewManager.StartPreview(cameraId, 640, 480, 20, EnumLiveChannelCategory.Camera1);
                }
                else
                {
                    _previewManager.StopPreview(false);
                }
            }
        }


        /// <summary>
        /// In this variant the caller supplies every channel with its own size and frame rate,
        /// instead of a fixed Main plus camera. Device handling runs under _locker, and the
        /// rainbow-image detection update afterwards runs outside it.
        /// </summary>
        public void ChangeCameraSettingsForSonopost(bool showPreviewImage, EnumLiveChannelCategory previewLiveChannel, IEnumerable<CPVideoDeviceInfo> infos, string micId, bool isMute, RainbowImageDetectConfig rainbowImageDetectConfig)
        {
            lock (_locker)
            {
                bool needReconfigureLive = false;

                if (_firstCommit)
                {
                    _firstCommit = false;
                    needReconfigureLive = true;
                }

                // A null list clears the layout only when something was stored or on the first
                // call. _isMainLiveVideoDisabled keeps its previous value in this case.
                if (infos is null)
                {
                    if (_currentVideoDeviceInfoList.Count != 0 || needReconfigureLive)
                    {
                        _currentVideoDeviceInfoList.Clear();
                        _previewManager.UpdateCurrentVideoDeviceInfoList(new List<CPVideoDeviceOutputInfo>());
                    }
                }

                else
                {
                    // Without a Main channel, cached capture images are dropped and frame requests
                    // report ChannelDoesNotExist.
                    if (infos.FirstOrDefault(x => x.Category == EnumLiveChannelCategory.Main) is null)
                    {
                        _realtimeCaptureManager?.ClearImageCache();
                        _isMainLiveVideoDisabled = true;
                    }
                    else
                    {
                        _isMainLiveVideoDisabled = false;
                    }

                    List<CPVideoDeviceOutputInfo> lstNew = new List<CPVideoDeviceOutputInfo>();

                    foreach (CPVideoDeviceInfo item in infos)
                    {
                        string category = null;

                        // Server ids: Main uses the unique id, Camera1 to Camera3 use their own
                        // names, and any other category gets a null IdForServer.
                        switch (item.Category)
                        {
                            case EnumLiveChannelCategory.Main:
                                category = _uniqueId;
                                break;
                            case EnumLiveChannelCategory.Camera1:
                                category = "Camera1";
                                break;
                            case EnumLiveChannelCategory.Camera2:
                                category = "Camera2";
                                break;
                            case EnumLiveChannelCategory.Camera3:
                                category = "Camera3";
                                break;
                            default:
                                break;
                        }

                        CPVideoDeviceOutputInfo newDeviceInfo = new CPVideoDeviceOutputInfo()
                        {
                            VideoDeviceId = item.Id,
                            IdForServer = category,
                            VideoDeviceSourceType = item.Category == EnumLiveChannelCategory.Main ? EnumVideoDeviceSourceType.Desktop : EnumVideoDeviceSourceType.Peripheral,
                            Category = item.Category,
                            OutputWidth = item.Width,
                            OutputHeight = item.Height
                        };
                        lstNew.Add(newDeviceInfo);
                    }

                    // Replaces the stored layout when the count changes or on the first call; with
                    // equal counts it compares entries by ToString instead. Both branches store
                    // clones and pass a fresh copy of lstNew to the preview manager.
                    if (lstNew.Count() != _currentVideoDeviceInfoList.Count() || needReconfigureLive)
                    {
                        _currentVideoDeviceInfoList.Clear();
                        foreach (CPVideoDeviceOutputInfo item in lstNew)
                        {
                            CPVideoDeviceOutputInfo info = item.Clone() as CPVideoDeviceOutputInfo;
                            _currentVideoDeviceInfoList.Add(info);
                        }
                        _previewManager.UpdateCurrentVideoDeviceInfoList(lstNew.ToList());
                    }
                    else if (IsDifferent(lstNew.ToList()) || needReconfigureLive)
                    {
                        _currentVideoDeviceInfoList.Clear();
                        foreach (CPVideoDeviceOutputInfo item in lstNew)
                        {
                            CPVideoDeviceOutputInfo info = item.Clone() as CPVideoDeviceOutputInfo;
                            _currentVideoDeviceInfoList.Add(info);
                        }
                        _previewManager.UpdateCurrentVideoDeviceInfoList(lstNew.ToList());
                    }
                }

                if (_micDeviceId != micId)
                {
                    _micDeviceId = micId;
                    _pusherManager.SwitchMic(micId);
                }
                if (_isMute != isMute)
                {
                    _isMute = isMute;
                    _pusherManager.SetMute(isMute);
                }

                // The preview channel is the first entry whose category matches
                // previewLiveChannel. If none matches, or infos is null, preview stops.
                CPVideoDeviceInfo previewInfo = infos?.FirstOrDefault(x => x.Category == previewLiveChannel);
                if (showPreviewImage && previewInfo is not null)
                {
                    if (previewInfo.Id != _oldPreviewCameraId && _previewManager.IsPreviewing)
                    {
                        _previewManager.StopPreview(true);
                    }
                    _oldPreviewCameraId = previewInfo.Id;
                    _previewManager.StartPreview(previewInfo.Id, previewInfo.Width, previewInfo.Height, previewInfo.FrameRate, previewInfo.Category);
                }
                else
                {
                    _previewManager.StopPreview(false);
                }
            }

            // On the first call the passed config object itself is kept and every part is applied,
            // including capture-card initialization. Later calls copy only changed fields into the
            // kept object, so CaptureCardList changes after the first call are not applied.
            bool needReconfigureRainbowImageDetect = false;
            bool intervalTimeChanged = false;
            bool init = false;
            if (_rainbowImageDetectConfig is null)
            {
                needReconfigureRainbowImageDetect = true;
                intervalTimeChanged = true;
                init = true;
                _rainbowImageDetectConfig = rainbowImageDetectConfig;
            }
            else
            {
                if (_rainbowImageDetectConfig.IsDetectRainbowImage != rainbowImageDetectConfig.IsDetectRainbowImage)
                {
                    _rainbowImageDetectConfig.IsDetectRainbowImage = rainbowImageDetectConfig.IsDetectRainbowImage;
                    needReconfigureRainbowImageDetect = true;
                }

                if (_rainbowImageDetectConfig.BeforeDisableIntervalTime != rainbowImageDetectConfig.BeforeDisableIntervalTime)
                {
                    _rainbowImageDetectConfig.BeforeDisableIntervalTime = rainbowImageDetectConfig.BeforeDisableIntervalTime;
                    intervalTimeChanged = true;
                }
                if (_rainbowImageDetectConfig.BeforeEnableIntervalTime != rainbowImageDetectConfig.BeforeEnableIntervalTime)
                {
                    _rainbowImageDetectConfig.BeforeEnableIntervalTime = rainbowImageDetectConfig.BeforeEnableIntervalTime;
                    intervalTimeChanged = true;
                }
                if (_rainbowImageDetectConfig.AfterEnableIntervalTime != rainbowImageDetectConfig.AfterEnableIntervalTime)
                {
                    _rainbowImageDetectConfig.AfterEnableIntervalTime = rainbowImageDetectConfig.AfterEnableIntervalTime;
                    intervalTimeChanged = true;
                }
                if (_rainbowImageDetectConfig.ScanIntervalTime != rainbowImageDetectConfig.ScanIntervalTime)
                {
                    _rainbowImageDetectConfig.ScanIntervalTime = rainbowImageDetectConfig.ScanIntervalTime;
                    intervalTimeChanged = true;
                }
            }

            UpdateRainbowImageDetectConfig(needReconfigureRainbowImageDetect, init, intervalTimeChanged);
        }

        /// <summary>
        /// Applies in a fixed order: capture cards first (first call only), then interval times,
        /// then start or stop of detection. Detection is toggled only on the first call or when
        /// IsDetectRainbowImage changed.
        /// </summary>
        private void UpdateRainbowImageDetectConfig(bool updateEnable, bool init, bool updateIntervalTime)
        {
            if (init)
            {
                CrossPlatformHelper.Instance.DriverHelper.InitializeCaptureCard(_rainbowImageDetectConfig.CaptureCardList);
            }
            if (updateIntervalTime)
            {
                RainbowImageDetector.Instance.SetIntervalTime(_rainbowImageDetectConfig.BeforeDisableIntervalTime, _rainbowImageDetectConfig.BeforeEnableIntervalTime, _rainbowImageDetectConfig.AfterEnableIntervalTime, _rainbowImageDetectConfig.ScanIntervalTime);
            }

            if (updateEnable)
            {
                if (_rainbowImageDetectConfig.IsDetectRainbowImage)
                {
                    RainbowImageDetector.Instance.StartDetect();
                }
                else
                {
                    RainbowImageDetector.Instance.StopDetect();
                }
            }
        }

        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
