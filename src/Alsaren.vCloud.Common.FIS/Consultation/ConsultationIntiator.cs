/*
 * Drives the initiating side of a consultation: it sends invitations to the server, cancels them,
 * and answers emergency requests that experts push to this terminal. Both invitation paths meet in
 * one private RequestConsultation, which refuses while an invitation is pending or a meeting runs,
 * and on an Initialized reply stores ConsultationInfo and the chosen devices, then waits. The
 * video starts only later, when a member notification adds someone other than this account.
 * Emergency requests arrive through OnMessageArrived, are held in one field and are consumed by
 * the next Accept or Reject call. ConsultationInfo and CurrentLiveStatus are inherited state
 * shared with the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.RemoteDiagnosis;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// 会诊发起方: 邀请医生或专家会诊终端, 取消邀请, 接受或拒绝专家的紧急会诊请求
    /// </summary>
    internal class ConsultationIntiator : ConsultationClient
    {
        #region Fields

        /// <summary>
        /// Id of this terminal: compared with the terminal of a request to set IsCurrentTerminal,
        /// and used as the target when an emergency request is accepted.
        /// </summary>
        private readonly string _terminalId;
        /// <summary>
        /// Latest emergency request from an expert; a newer notification replaces it, and Accept or
        /// Reject clears it before checking it, so each request is used at most once.
        /// </summary>
        private EmergencyConsultationRequestNotification _emergencyRequest;
        /// <summary>
        /// Devices of the last successful invitation; the video is started with them only when the
        /// first invitee joins.
        /// </summary>
        private string _cameraId;
        private string _micId;
        private string _speakerId;

        #endregion

        #region Events

        /// <summary>
        /// Raised from OnMessageArrived with the expert's id, name and full name, after the request
        /// has been stored.
        /// </summary>
        public event EventHandler<DoctorInfo> EmergencyConsultationRequestArrived;

        #endregion

        #region Constructor

        public ConsultationIntiator(ConsultationLiveVideoProvider videoProvider, string terminalId) : base(videoProvider)
        {
            _terminalId = terminalId;
        }

        #endregion

        #region Methods

        /// <summary>
        /// 邀请会诊: 会诊视频在第一位受邀者加入时开始
        /// </summary>
        /// <returns>null if no recipient or terminal is given</returns>
        public ConsultationRequestResult RequestConsultation(List<RecipientInfo> recipients, string cameraHardwareId, string micHardwareId, string speakerHardwareId, string terminalId)
        {
            if (recipients == null || recipients.Count == 0 || string.IsNullOrEmpty(terminalId))
            {
                return null;
            }
            // Only the recipient ids go to the server, with no consultation id, unlike
            // AcceptEmergencyConsultation, which reuses the id from the expert's request.
            return RequestConsultation(recipients.Select(x => x.Id).ToList(), cameraHardwareId, micHardwareId, speakerHardwareId, terminalId, null);
        }

        /// <summary>
        /// Shared by both invitation paths: sends a StartMeetingRequest and, when the server
        /// answers Initialized, records the consultation and waits for an invitee to join. It never
        /// returns null.
        /// </summary>
        private ConsultationRequestResult RequestConsultation(List<string> recipientIds, string cameraHardwareId, string micHardwareId, string speakerHardwareId, string terminalId, string consultationId)
        {
            // A pending invitation or a running meeting turns a new request away with Busy, and
            // nothing is sent.
            if (CurrentLiveStatus == LiveStates.WaitForDoctorConsultationRequestResponse || CurrentLiveStatus == LiveStates.Meeting)
            {
                Logger.WriteLineInfo($"Consultation Live-- {FLYINSONOUser.Name} request Consultation failed due to CurrentLiveStatus is {CurrentLiveStatus}");
                return new ConsultationRequestResult(LiveStates.Busy);
            }
            // Stays Error when the reply is missing or does not convert, or when an exception is
            // thrown before the result is built.
            var requestResult = new ConsultationRequestResult(LiveStates.Error);
            try
            {
                Logger.WriteLineInfo($"Consultation Live-- {FLYINSONOUser.Name} request Consultation of {string.Join(",", recipientIds)} begin");
                using (var request = new StartMeetingRequest())
                {
                    request.InitiatorId = FLYINSONOUser.AccountId;
                    request.RecipientIds = recipientIds;
                    request.TerminalId = terminalId;
                    request.ConsultationId = consultationId;
                    request.FeatureSource = FeatureSource.Consultation;
                    request.Source = FLYINSONOUser.LoginSource;
                    request.ClientLanguage = GetCurrentLanguage();
                    var result = StartMeetingResult.Convert(ClientLeaf.Send(request, 10000));
                    if (result != null)
                    {
                        // Wraps the reply's room, members and terminals in a notification, so the
                        // shared converter can turn them into consultation member and terminal
                        // lists.
                        var room = DTOConverter.ConvertMeetingMemberNotificationToConsultationMemberNotificaiton(new MeetingMemberNotification
                        {
                            RoomId = result.RoomId,
                            Members = result.Members,
                            LiveTerminals = result.LiveTerminals
                        });
                        // Any state other than Initialized reaches the caller unchanged, together
                        // with the room details from the reply.
                        requestResult = new ConsultationRequestResult(result.State)
                        {
                            ConsultationId = result.ConsultationId,
                            RoomId = result.RoomId,
                            LiveProtocol = result.LiveProtocol,
                            IntegerRoomId = result.IntegerRoomId,
                            AppId = result.AppId,
                            TerminalInfos = room.LiveTerminals,
                            ConsultationMemberInfos = room.Members
                        };
                        if (result.State == LiveStates.Initialized)
                        {
                            lock (ConsultationInfoLocker)
                            {
                                // TerminalInfo takes only the first live terminal;
                                // IsCurrentTerminal is true when the invited terminal is this one.
                                // CancelConsultationRequest clears this object under the same
                                // lock.
                                ConsultationInfo = new ConsultationInfo(ChatRole.Initiator)
                                {
                                    ConsultationId = result.ConsultationId,
                                    AppId = result.AppId,
                                    RoomId = result.RoomId,
                                    LiveTalkingMode = result.Mode,
                                    IntegerRoomId = result.IntegerRoomId,
                                    LiveProtocol = result.LiveProtocol,
                                    State = result.State,
                                    ConsultationMemberInfos = room.Members,
                                    TerminalInfo = room.LiveTerminals.FirstOrDefault(),
                                    IsCurrentTerminal = terminalId == _terminalId
                                };
                            }
                            // Kept for the deferred start in
                            // HandleConsultationMemberNotificationArrived.
                            _cameraId = cameraHardwareId;
                            _micId = micHardwareId;
                            _speakerId = speakerHardwareId;
                            // The caller sees WaitForDoctorConsultationRequestResponse rather than
                            // Initialized, and further requests get Busy until the state changes.
                            CurrentLiveStatus = LiveStates.WaitForDoctorConsultationRequestResponse;
                            requestResult.State = CurrentLiveStatus;
                        }
                    }
                }
                Logger.WriteLineInfo($"Consultation Live-- {FLYINSONOUser.Name} request Consultation end with {requestResult.State}");
            }
            catch (Exception ex)
            {
                // Logged and not rethrown; the caller gets whatever requestResult held when the
                // exception was thrown.
                Logger.WriteLineError($"Exception happened when request Consultation{ex}");
            }
            return requestResult;
        }

        /// <summary>
        /// 取消会诊邀请
        /// </summary>
        public LiveStates CancelConsultationRequest(bool forceClosed)
        {
            // Without a ConsultationInfo there is no room to cancel, so the method returns Unknown
            // and sends nothing.
            var roomId = ConsultationInfo?.RoomId;
            if (roomId == null)
            {
                Logger.WriteLineWarn("Cancel Consultation request: Consultation is null");
                return LiveStates.Unknown;
            }
            Logger.WriteLineInfo($"Consultation Live-- {FLYINSONOUser.Name} cancel Consultation request of room {roomId}");
            // Local state is cleared and set to Idle before the server is told, so the terminal is
            // Idle even when the cancel gets no reply and Error is returned.
            lock (ConsultationInfoLocker)
                ConsultationInfo = null;
            StopConsultation();
            CurrentLiveStatus = LiveStates.Idle;
            using (var request = new CancelStartMeetingRequest())
            {
                request.RoomId = roomId;
                request.InitiatorId = FLYINSONOUser.AccountId;
                request.ForceClosed = forceClosed;
                request.LoginSource = FLYINSONOUser.LoginSource;
                request.ClientLanguage = GetCurrentLanguage();
                var result = MeetingResult.Convert(ClientLeaf.Send(request, 10000));
                if (result != null)
                {
                    return result.State;
                }
            }
            return LiveStates.Error;
        }

        /// <summary>
        /// 接受专家的紧急会诊请求: 邀请该专家会诊本终端
        /// </summary>
        public LiveStates AcceptEmergencyConsultation(string cameraHardwareId, string micHardwareId, string speakerHardwareId)
        {
            // The pending request is taken and cleared first, so a second Accept or Reject returns
            // Unknown, even if this invitation ends Busy or Error.
            var emergencyRequest = _emergencyRequest;
            _emergencyRequest = null;
            if (emergencyRequest == null)
            {
                Logger.WriteLineWarn("Accept Emergency Consultation: no request");
                return LiveStates.Unknown;
            }
            // Invites the expert to this terminal under the expert's own consultation id, with the
            // same Busy check and server request as a normal invitation.
            return RequestConsultation(new List<string> { emergencyRequest.ExpertId }, cameraHardwareId, micHardwareId, speakerHardwareId, _terminalId, emergencyRequest.ConsultationId).State;
        }

        /// <summary>
        /// 拒绝专家的紧急会诊请求
        /// </summary>
        public LiveStates RejectEmergencyConsultation()
        {
            var emergencyRequest = _emergencyRequest;
            _emergencyRequest = null;
            if (emergencyRequest == null)
            {
                Logger.WriteLineWarn("Reject Emergency Consultation: no request");
                return LiveStates.Unknown;
            }
            // Tells the server which consultation and expert are rejected; returns the server's
            // state, or Error when no reply converts.
            using (var request = new RejectEmergencyConsultationRequest())
            {
                request.ConsultationId = emergencyRequest.ConsultationId;
                request.ExpertId = emergencyRequest.ExpertId;
                request.ClientLanguage = GetCurrentLanguage();
                var result = MeetingResult.Convert(ClientLeaf.Send(request, 10000));
                if (result != null)
                {
                    return result.State;
                }
            }
            return LiveStates.Error;
        }

        protected override void OnMessageArrived(object sender, Message e)
        {
            try
            {
                // The base handling runs first for every message; only messages that convert to an
                // emergency notification go further.
                base.OnMessageArrived(sender, e);
                var emergencyRequest = EmergencyConsultationRequestNotification.Convert(e);
                if (emergencyRequest != null)
                {
                    Logger.WriteLineInfo($"Consultation Intiator EmergencyConsultationRequestNotification Arrived, ExpertId:{emergencyRequest.ExpertId}");
                    // Overwrites any request not yet answered, so only the latest expert can be
                    // accepted or rejected.
                    _emergencyRequest = emergencyRequest;
                    EmergencyConsultationRequestArrived?.Invoke(this, new DoctorInfo
                    {
                        Id = emergencyRequest.ExpertId,
                        Name = emergencyRequest.ExpertName,
                        FullName = emergencyRequest.ExpertFullName
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors from the base handler, the conversion or event subscribers are logged
                // here and do not reach the caller.
                Logger.WriteLineError($"Consultation Intiator OnMessageArrived Error:{ex}");
            }
        }

        /// <summary>
        /// 受邀者加入(第一位加入时开始会诊视频)或离开
        /// </summary>
        protected override void HandleConsultationMemberNotificationArrived(MeetingMemberNotification meetingMemberNotification)
        {
            // Set when someone other than this account is added; outside a meeting, this is what
            // starts the video.
            var joined = false;
            foreach (var member in meetingMemberNotification.Members)
            {
                var memberInfo = member.ConvertMeetingMemberInfoMessageToMeetingMemberInfo();
                // Members are matched by Id, so an Add for a known member replaces its entry in
                // place and never duplicates it.
                var cm = ConsultationInfo.ConsultationMemberInfos.FirstOrDefault(f => f.Id == member.Id);
                if (member.OperationType == ClientMessageOperationType.Add)
                {
                    if (cm == null)
                    {
                        ConsultationInfo.ConsultationMemberInfos.Add(memberInfo);
                    }
                    else
                    {
                        ConsultationInfo.ConsultationMemberInfos[ConsultationInfo.ConsultationMemberInfos.IndexOf(cm)] = memberInfo;
                    }
                    // Example: an Add for this account plus an Add for doctor D gives true; an Add
                    // for this account alone leaves it false.
                    joined |= member.Id != FLYINSONOUser.AccountId;
                }
                else if (member.OperationType == ClientMessageOperationType.Remove && cm != null)
                {
                    // A Remove for a member not in the list is ignored.
                    ConsultationInfo.ConsultationMemberInfos.Remove(cm);
                }
            }
            // In a meeting, membership changes are passed on; otherwise the first Add of another
            // member starts the video with the saved devices, switches to Meeting and reports the
            // join.
            if (CurrentLiveStatus == LiveStates.Meeting)
            {
                ConsultationMemberChange(meetingMemberNotification);
            }
            else if (joined)
            {
                StartConsultation(_cameraId, _micId, _speakerId);
                CurrentLiveStatus = LiveStates.Meeting;
                OnJoinConsultationNotifyArrived();
            }
            // The base handler runs after the member list and the state have been updated.
            base.HandleConsultationMemberNotificationArrived(meetingMemberNotification);
        }

        #endregion
    }
}
