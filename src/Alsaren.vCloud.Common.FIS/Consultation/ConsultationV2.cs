/*
 * Wraps one device's live consultation session behind a single object. The constructor creates
 * service proxies on the JSON-RPC client and builds the video provider, the manager and the
 * recipient from them, handing the provider and manager to the recipient. It then subscribes to
 * their events and re-raises each one with this object as sender, so callers only need to
 * subscribe here. The Flutter-facing methods check their arguments and delegate to the recipient
 * or the manager, returning a ResultInfoDTO. Dispose first hangs up an active session, then
 * detaches every handler and disposes the provider, recipient and manager in that order.
 */
using System;
using System.Threading;
using JsonRpcLite.Rpc;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using WingInterfaceLibrary.DTO.Device;
using System.Collections.Generic;
using Timer = System.Timers.Timer;
using Alsaren.vCloud.Report;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.Interface;
using Alsaren.vCloud.Protocol.Infrastructures;
using Newtonsoft.Json;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    internal class ConsultationV2 : IConsultationV2
    {
        /// <summary>
        /// Device code taken from the cached device info. It is null when no device info is given
        /// and is passed as-is to the recipient.
        /// </summary>
        private readonly string _deviceId;
        private readonly JsonRpcClient _client;
        private readonly string _deviceToken;
        private bool _disposed;

        /// <summary>
        /// Holds the session state read by GetCurrentConsultationLiveStates and
        /// CheckLiveConsultationState, and receives most of the Flutter calls.
        /// </summary>
        public ConsultationRecipientV2 ConsultationRecipient { get; }

        public ConsultationLiveVideoProviderV2 ConsultationLiveVideoProvider { get; }

        public ConsultationManagerV2 ConsultationManager { get; }

        /// <summary>
        /// Login page address built from the configured web URL. Only the constructor sets it, so
        /// it stays null when that setting is empty.
        /// </summary>
        public string ConsultationUrl { get; private set; }

        public event EventHandler<CPVideoFrameData> UltrasoundImageFrameArrived;

        public event EventHandler<CPVideoFrameData> UltrasoundCameraFrameArrived;

        public event EventHandler<ConsultationVideoFrameData> ConsultationLocalVideoFrameArrived;

        public event EventHandler<ConsultationVideoFrameData> ConsultationRemoteVideoFrameArrived;

        public event EventHandler<ConsultationInfo> ConsultationRequestArrived;

        public event EventHandler<ConsultationDisconnectedType> ConsultationDisconnected;
        public event EventHandler<ConsultationMemberNotificaiton> ConsultationMemberChangedNotificationArrived;
        public event EventHandler<InteractiveBoardInfo> InteractiveBoardInfoArrived;
        public event EventHandler<string> ClearInteractiveBoardArrived;
        public event EventHandler<List<string>> MuteVideoUserListNotifyArrived;
        public event EventHandler<vCloudExamInfo> SwitchToLocalPatientEvent;
        public event EventHandler<string> StartWebConsultationEvent;

        public event EventHandler<ChangeLiveConsultationrResult> ChangeLiveConsultationEvent;

        public event EventHandler<TerminalInfo> TerminalInfoChangedEvent;

        public ConsultationV2(JsonRpcClient client, string token, CacheDeviceDTO deviceInfo)
        {
            // A null or empty FISWebUrl leaves ConsultationUrl null instead of producing a bare
            // "#/login/" path.
            if (!string.IsNullOrEmpty(vCloudServerConfig.Instance.FISWebUrl))
            {
                ConsultationUrl = $"{vCloudServerConfig.Instance.FISWebUrl}#/login/";
            }
            _deviceId = deviceInfo?.DeviceCode;
            _client = client;
            _deviceToken = token;

            // With a null client every proxy is null, and the sub-components are still constructed
            // with those null services.
            var liveConsultationService = _client?.CreateProxy<ILiveConsultationService>();
            var userService = _client?.CreateProxy<IUserService>();
            var deviceService = _client?.CreateProxy<IDeviceService>();
            var organizationService = _client?.CreateProxy<IOrganizationService>();
            // The provider and the manager must exist before the recipient, which takes both as
            // constructor arguments.
            ConsultationLiveVideoProvider = new ConsultationLiveVideoProviderV2(liveConsultationService, organizationService);
            ConsultationLiveVideoProvider.OnTRTCRoomEnterError += OnTRTCRoomEnterErrorHappened;
            ConsultationLiveVideoProvider.ConsultationLocalVideoFrameArrived += OnConsultationLocalVideoFrameArrived;
            ConsultationLiveVideoProvider.ConsultationRemoteVideoFrameArrived += OnConsultationRemoteVideoFrameArrived;
            ConsultationLiveVideoProvider.DeviceCameraFrameArrived += OnUltrasoundCameraFrameArrived;

            ConsultationManager = new ConsultationManagerV2(liveConsultationService);
            ConsultationManager.SwitchToLocalPatientEvent += OnSwitchToLocalPatientEvent;

            // Each recipient event is routed through a private handler below, and DoDispose
            // removes exactly the same set of handlers.
            ConsultationRecipient = new ConsultationRecipientV2(ConsultationLiveVideoProvider, ConsultationManager,
                _deviceId, liveConsultationService, userService, deviceService);
            ConsultationRecipient.ConsultationDisconnected += OnConsultationDisconnected;
            ConsultationRecipient.ConsultationRequestArrived += OnConsultationRequestArrived;
            ConsultationRecipient.ConsultationMemberChangedNotificationArrived += OnConsultationMemberChangedNotificationArrived;
            ConsultationRecipient.InteractiveBoardInfoArrived += OnInteractiveBoardInfoArrived;
            ConsultationRecipient.ClearInteractiveBoardArrived += OnClearInteractiveBoardArrived;
            ConsultationRecipient.MuteVideoUserListNotifyArrived += OnMuteVideoUserListNotifyArrived;
            ConsultationRecipient.StartWebConsultationEvent += OnStartWebConsultationEvent;
            ConsultationRecipient.ChangeLiveConsultationEvent += OnChangeLiveConsultationEvent;
            ConsultationRecipient.TerminalInfoChangedEvent += OnTerminalInfoChangedEvent;
        }

        /// <summary>
        /// Each forwarding handler like this one only swaps the sender for this object. The
        /// null-conditional invoke skips the call when nothing is subscribed.
        /// </summary>
        private void OnTerminalInfoChangedEvent(object sender, TerminalInfo e)
        {
            TerminalInfoChangedEvent?.Invoke(this,e);
        }

        private void OnStartWebConsultationEvent(object sender, string e)
        {
            StartWebConsultationEvent?.Invoke(this,e);
        }

        private void OnSwitchToLocalPatientEvent(object sender, vCloudExamInfo e)
        {
            SwitchToLocalPatientEvent?.Invoke(this, e);
        }

        private void OnMuteVideoUserListNotifyArrived(object sender, List<String> muteVideoUserList)
        {
            MuteVideoUserListNotifyArrived?.Invoke(this, muteVideoUserList);
        }

        private void OnInteractiveBoardInfoArrived(object sender, InteractiveBoardInfo e)
        {
            InteractiveBoardInfoArrived?.Invoke(this, e);
        }

        private void OnClearInteractiveBoardArrived(object sender, string e)
        {
            ClearInteractiveBoardArrived?.Invoke(this, e);
        }

        /// <summary>
        /// Reads the recipient's status directly. This class caches no state of its own.
        /// </summary>
        public LiveStates GetCurrentConsultationLiveStates()
        {
            return ConsultationRecipient.CurrentLiveStatus;
        }

        /// <summary>
        /// Repeat calls do nothing because DoDispose checks the _disposed flag.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

        private void DoDispose()
        {
            if (!_disposed)
            {
                // A session in any of these four states is hung up first, which raises
                // ConsultationDisconnected with HangUpBySelf to the current subscribers. In any
                // other state the hangup is skipped.
                var currentStates = GetCurrentConsultationLiveStates();
                if (currentStates == LiveStates.AcceptConsultationRequest ||
                    currentStates == LiveStates.Inviting ||
                    currentStates == LiveStates.ListeningConsultation ||
                    currentStates == LiveStates.SpeakingConsultation)
                {
                    // Runs while the recipient handlers are still attached, so events raised
                    // during the hangup are still forwarded.
                    HangupLiveConsultationFromFlutter(true);
                }

                ConsultationLiveVideoProvider.OnTRTCRoomEnterError -= OnTRTCRoomEnterErrorHappened;
                ConsultationLiveVideoProvider.ConsultationLocalVideoFrameArrived -= OnConsultationLocalVideoFrameArrived;
                ConsultationLiveVideoProvider.ConsultationRemoteVideoFrameArrived -= OnConsultationRemoteVideoFrameArrived;
                ConsultationLiveVideoProvider.DeviceCameraFrameArrived -= OnUltrasoundCameraFrameArrived;
                // Each component's handlers are removed before it is disposed, so nothing it
                // raises while shutting down reaches this object.
                ConsultationLiveVideoProvider.Dispose();
                ConsultationRecipient.ConsultationDisconnected -= OnConsultationDisconnected;
                ConsultationRecipient.ConsultationRequestArrived -= OnConsultationRequestArrived;
                ConsultationRecipient.ConsultationMemberChangedNotificationArrived -= OnConsultationMemberChangedNotificationArrived;
                ConsultationRecipient.InteractiveBoardInfoArrived -= OnInteractiveBoardInfoArrived;
                ConsultationRecipient.ClearInteractiveBoardArrived -= OnClearInteractiveBoardArrived;
                ConsultationRecipient.MuteVideoUserListNotifyArrived -= OnMuteVideoUserListNotifyArrived;
                ConsultationRecipient.StartWebConsultationEvent -= OnStartWebConsultationEvent;
                ConsultationRecipient.ChangeLiveConsultationEvent -= OnChangeLiveConsultationEvent;
                ConsultationRecipient.TerminalInfoChangedEvent -= OnTerminalInfoChangedEvent;
                ConsultationRecipient.Dispose();
                ConsultationManager.SwitchToLocalPatientEvent -= OnSwitchToLocalPatientEvent;
                ConsultationManager.Dispose();
                // Set only after every cleanup step has finished. If a step throws, the flag stays
                // false and a later Dispose runs the whole sequence again.
                _disposed = true;
            }
        }

        private void OnChangeLiveConsultationEvent(object sender, ChangeLiveConsultationrResult e)
        {
            ChangeLiveConsultationEvent?.Invoke(this, e);
        }

        private void OnConsultationRequestArrived(object sender, ConsultationInfo e)
        {
            // The local camera preview is stopped before subscribers see the incoming request, so
            // their handlers run with the preview already off.
            CrossPlatformHelper.Instance.HardwareDetector.StopCameraPreview();
            ConsultationRequestArrived?.Invoke(this, e);
        }

        private void OnConsultationMemberChangedNotificationArrived(object sender, ConsultationMemberNotificaiton e)
        {
            ConsultationMemberChangedNotificationArrived?.Invoke(this, e);
        }

        private void OnTRTCRoomEnterErrorHappened(object sender, EnumTRTCRoomError e)
        {
            // Room-entry errors are only logged; no event is raised for them.
            Logger.WriteLineError($"Consultation TRTCRoomEnterErrorHappened:{e}");
        }

        private void OnUltrasoundCameraFrameArrived(object sender, CPVideoFrameData e)
        {
            UltrasoundCameraFrameArrived?.Invoke(this, e);
        }

        private void OnConsultationRemoteVideoFrameArrived(object sender, ConsultationVideoFrameData e)
        {
            ConsultationRemoteVideoFrameArrived?.Invoke(this, e);
        }

        private void OnConsultationLocalVideoFrameArrived(object sender, ConsultationVideoFrameData e)
        {
            ConsultationLocalVideoFrameArrived?.Invoke(this, e);
        }

        private void OnConsultationDisconnected(object sender,
            ConsultationDisconnectedType e)
        {
            ConsultationDisconnected?.Invoke(this, e);
        }

        /// <summary>
        /// 发起会诊
        /// </summary>
        /// <param name="liveConsultationRequestDTO">会诊请求实体类</param>
        /// <param name="cameraId">摄像头标识</param>
        /// <param name="micId">麦克风标识</param>
        /// <param name="speakerId">扬声器标识</param>
        /// <returns></returns>
        public ResultInfoDTO StartLiveConsultationFromFlutter(LiveConsultationRequestDTO liveConsultationRequestDTO, string cameraId, string micId, string speakerId)
        {
            // A null request returns a failure whose ErrorCode keeps the ResultInfoDTO default of
            // -1.
            if (liveConsultationRequestDTO == null)
            {
                return new ResultInfoDTO() { IsSuccess = false, FailMessage = "ConsultationV2 StartLiveConsultationFromFlutter Fail:Args is null" };
            }
            return ConsultationRecipient.StartLiveConsultation(liveConsultationRequestDTO,cameraId,micId,speakerId);
        }
        /// <summary>
        /// 发起会诊
        /// </summary>
        /// <param name="startOnlyForRtmpPushingDTO">会诊请求实体类</param>
        /// <param name="cameraId">摄像头标识</param>
        /// <param name="micId">麦克风标识</param>
        /// <returns></returns>
        public ResultInfoDTO StartLiveConsultationFromFlutter(StartOnlyForRtmpPushingDTO startOnlyForRtmpPushingDTO, string cameraId, string micId)
        {
            // Uses the same null guard as the other overload. This path takes no speaker
            // identifier and hands the RTMP push request to the recipient.
            if (startOnlyForRtmpPushingDTO == null)
            {
                return new ResultInfoDTO() { IsSuccess = false, FailMessage = "ConsultationV2 StartLiveConsultationFromFlutter Fail:Args is null" };
            }
            return ConsultationRecipient.StartLiveConsultation(startOnlyForRtmpPushingDTO, cameraId, micId);
        }

        public string GetUserInfo(string token)
        {
            return ConsultationRecipient.GetUserInfo(token);
        }

        /// <summary>
        /// 退出会诊
        /// </summary>
        /// <param name="isInteractiveExit">是否正常退出</param>
        /// <returns></returns>
        public ResultInfoDTO HangupLiveConsultationFromFlutter(bool isInteractiveExit)
        {
            // The hangup always runs first and its result is returned unchanged. The flag only
            // decides which disconnect type is raised afterwards, and the event is raised even
            // when the hangup result reports failure.
            var resultInfo = ConsultationRecipient.Hangup(false);
            if (isInteractiveExit)
            {
                // An exit the user chose is reported as HangUpBySelf; any other exit is reported
                // as HangupByOther below.
                OnConsultationDisconnected(this, ConsultationDisconnectedType.HangUpBySelf);
                return resultInfo;
            }

            OnConsultationDisconnected(this, ConsultationDisconnectedType.HangupByOther);
            return resultInfo;
        }

        public ResultInfoDTO ChangeLiveConsultationFromFlutter(ChangeLiveConsultationRequestDTO changeLiveConsultation0RequestDTO)
        {
            return ConsultationRecipient.ChangeLiveConsultation(changeLiveConsultation0RequestDTO);
        }

        public ResultInfoDTO SwitchToLocalPatientFromFlutter(SwitchToLocalPatientRequestDTO switchToLocalPatientRequestDTO)
        {
            return ConsultationManager.SwitchToLocalPatientFromFlutter(switchToLocalPatientRequestDTO);
        }

        public bool UpdatePatientPairInfo(PatientPairInfo patientPairInfo)
        {
            return ConsultationManager.UpdatePatientPairInfo(patientPairInfo);
        }

        public ResultInfoDTO LiveConsultationMemberChangedFromFlutter(ConsultationMemberChangeDTO consultationMemberChangeDTO)
        {
            return ConsultationRecipient.LiveConsultationMemberChanged(consultationMemberChangeDTO);
        }

        public ResultInfoDTO ReceiveWhiteBoardDataFromFlutter(WhiteBoardDataDTO whiteBoardDataDTO)
        {
            return ConsultationRecipient.ReceiveWhiteBoardData(whiteBoardDataDTO);
        }

        /// <summary>
        /// Either ends the current session or starts a web consultation, depending on
        /// IsStartLiveConsultation.
        /// </summary>
        public ResultInfoDTO SendFlutterLiveConsultationInfo(FlutterLiveConsultationInfo flutterLiveConsultationInfo)
        {
            if (flutterLiveConsultationInfo == null)
            {
                Logger.WriteLineError("SendFlutterLiveConsultationInfo Error:Args is null");
                return new ResultInfoDTO() { IsSuccess = false, FailMessage = "Args is null" };
            }

            // A stop request is handled before the URL and ID checks, so ending a session needs
            // neither. It hangs up with true, whereas HangupLiveConsultationFromFlutter passes
            // false, and it always reports success.
            if (!flutterLiveConsultationInfo.IsStartLiveConsultation)
            {
                ConsultationRecipient.Hangup(true);
                OnConsultationDisconnected(this, ConsultationDisconnectedType.HangUpBySelf);
                return new ResultInfoDTO() { IsSuccess = true };
            }
            // Starting requires both a non-empty URL and a non-empty consultation ID. Each missing
            // value is logged and returned with its own failure message.
            if (string.IsNullOrEmpty(flutterLiveConsultationInfo.LiveConsultationFlutterUrl))
            {
                Logger.WriteLineError("SendFlutterLiveConsultationInfo Error:url is null");
                return new ResultInfoDTO() { IsSuccess = false, FailMessage = "Url is null" };
            }

            if (string.IsNullOrEmpty(flutterLiveConsultationInfo.ConsulationId))
            {
                Logger.WriteLineError("SendFlutterLiveConsultationInfo Error:consultationId is null");
                return new ResultInfoDTO() { IsSuccess = false, FailMessage = "consultationId is null" };
            }

            return ConsultationRecipient.StartWebConsultation(flutterLiveConsultationInfo);
        }
        /// <summary>
        /// 会诊界面开启/关闭视频播放
        /// </summary>
        /// <param name="userId">会诊成员的userid</param>
        /// <param name="isVideoOpen">开启或者关闭视频播放</param>
        /// <returns></returns>
        public ResultInfoDTO SwitchVideoPlayFromFlutter(string userId, bool isVideoOpen)
        {
            // Null or empty user IDs are rejected before they reach the recipient.
            if (string.IsNullOrEmpty(userId))
            {
                return new ResultInfoDTO() { IsSuccess = false, FailMessage = "UserId is null" };
            }
            return ConsultationRecipient.SwitchVideoPlay(userId, isVideoOpen);
        }


        /// <summary>
        /// Returns true in second-view mode, while speaking, or after accepting a request. Inviting
        /// and ListeningConsultation, which DoDispose treats as active, return false here.
        /// </summary>
        public bool CheckLiveConsultationState()
        {
            return ConsultationRecipient.IsSecondViewMode || ConsultationRecipient.CurrentLiveStatus == LiveStates.SpeakingConsultation ||
                   ConsultationRecipient.CurrentLiveStatus == LiveStates.AcceptConsultationRequest;
        }
    }
}
