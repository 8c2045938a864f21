/*
 * Handles the receiving side of a live consultation: it turns server notifications into a
 * ConsultationInfo, lets the user accept or reject an invitation, and runs an emergency request
 * that calls ranked experts one after another. Incoming messages enter through OnMessageArrived,
 * which dispatches start, cancel and emergency-reject notifications to private handlers, while
 * member changes come through an override of the base member handler. Emergency calls share
 * EmergencyConsultationInfo, the _isEmergencyRequesting flag and a ManualResetEvent: each expert
 * call starts a 20-second timer task, which ends early when another path sets the event. When an
 * expert answers, the resulting start notification is accepted automatically with the device ids
 * saved by RequestEmergencyConsultation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.RemoteDiagnosis;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// Recipient-side client built on ConsultationClient; CurrentLiveStatus, ConsultationInfo and
    /// EmergencyConsultationInfo belong to the base class, and this class replaces the two info
    /// objects inside the base lockers.
    /// </summary>
    internal class ConsultationRecipient : ConsultationClient
    {
        #region Fields

        /// <summary>
        /// Id of this terminal; HandleStartMeetingNotification compares it with the notified
        /// terminal's Id to set IsCurrentTerminal.
        /// </summary>
        private readonly string _terminalId;
        /// <summary>
        /// Sent as EquCode in every CreateAndStartEmergencyConsultationRequest.
        /// </summary>
        private readonly string _uniqueId;
        /// <summary>
        /// Id of the Initiator member, captured when a start notification builds ConsultationInfo
        /// and sent back in AcceptMeetingRequest; RejectConsultation does not clear it.
        /// </summary>
        private string _initiatorId;

        /// <summary>
        /// Signalled to end the current 20-second emergency timer early; StartTimingTask resets it
        /// before each wait, and paths that stop or replace an expert call set it so the waiting
        /// task does not treat that as a time-out.
        /// </summary>
        private readonly ManualResetEvent _timingManualResetEvent = new ManualResetEvent(false);
        /// <summary>
        /// True while an emergency call to an expert is outstanding; while set,
        /// RequestEmergencyConsultation refuses a second request and HandleStartMeetingNotification
        /// accepts the incoming meeting instead of raising ConsultationRequestArrived.
        /// </summary>
        private bool _isEmergencyRequesting;
        /// <summary>
        /// Device ids saved by RequestEmergencyConsultation and reused for the automatic
        /// AcceptConsultation when an expert answers.
        /// </summary>
        private string _cameraId;
        private string _micId;
        private string _speakerId;
        #endregion

        #region Events

        /// <summary>
        /// Raised with the new ConsultationInfo when a start notification arrives outside an
        /// emergency request, so subscribers can offer accept or reject.
        /// </summary>
        public event EventHandler<ConsultationInfo> ConsultationRequestArrived;

        #endregion

        #region Constructor

        /// <summary>
        /// Passes the video provider to the base client; the two ids are kept for terminal matching
        /// and emergency requests.
        /// </summary>
        public ConsultationRecipient(ConsultationLiveVideoProvider videoProvider, string terminalId, string uniqueId) : base(videoProvider)
        {
            _terminalId = terminalId;
            _uniqueId = uniqueId;
        }

        #endregion


        #region Methods

        /// <summary>
        /// Accepts the invitation held in ConsultationInfo: returns Busy at once if already
        /// Accepting or Meeting, otherwise marks Accepting and sends AcceptMeetingRequest. Only a
        /// server result of Initialized starts the consultation and yields Meeting; any other
        /// state, a missing reply or an exception falls through to Hangup and returns the server's
        /// state or Error.
        /// </summary>
        public LiveStates AcceptConsultation(string cameraHardwareId, string micHardwareId, string speakerHardwareId)
        {
            // Stays Error unless a reply converts, so no reply and exceptions both report Error.
            var acceptResult = LiveStates.Error;
            try
            {
                // Guard against accepting twice; returning here skips the Hangup below, so an
                // ongoing meeting is left intact.
                if (CurrentLiveStatus == LiveStates.Accepting || CurrentLiveStatus == LiveStates.Meeting)
                {
                    Logger.WriteLineInfo($"Consultation Live-- {FLYINSONOUser.Name} accept Consultation failed due to CurrentLiveStatus is {CurrentLiveStatus}");
                    return LiveStates.Busy;
                }
                // Set before the network call so a second accept arriving meanwhile hits the Busy
                // guard.
                CurrentLiveStatus = LiveStates.Accepting;
                Logger.WriteLineInfo($"Consultation Live-- {FLYINSONOUser.Name} accept Consultation request begin");
                using (var acceptMeetingRequest = new AcceptMeetingRequest())
                {
                    // ConsultationInfo must already be set by a start notification; if it is null
                    // this throws and is caught below, ending in Hangup and Error.
                    acceptMeetingRequest.RoomId = ConsultationInfo.RoomId;
                    acceptMeetingRequest.InitiatorId = _initiatorId;
                    acceptMeetingRequest.RecipientId = FLYINSONOUser.AccountId;
                    acceptMeetingRequest.FeatureSource = FeatureSource.Consultation;
                    acceptMeetingRequest.Source = FLYINSONOUser.LoginSource;
                    acceptMeetingRequest.PushLiveState = ConsultationInfo.State;
                    acceptMeetingRequest.ClientLanguage = GetCurrentLanguage();
                    var resultMsg = ClientLeaf.Send(acceptMeetingRequest, 10000);
                    Logger.WriteLineInfo( "Send AcceptMeetingRequest To Server");
                    if (resultMsg != null)
                    {
                        var result = AcceptMeetingResult.Convert(resultMsg);
                        if (result != null)
                        {
                            acceptResult = result.State;
                            if (result != null && result.State == LiveStates.Initialized)
                            {
                                // The state is written under the base locker, as every replacement
                                // of ConsultationInfo in this class is.
                                lock (ConsultationInfoLocker)
                                    ConsultationInfo.State = result.State;
                                StartConsultation(cameraHardwareId, micHardwareId, speakerHardwareId);
                                // Meeting is set only after StartConsultation returns; an
                                // exception from it skips this line and ends in Hangup.
                                CurrentLiveStatus = LiveStates.Meeting;
                                return CurrentLiveStatus;
                            }
                            else
                            {
                                Logger.WriteLineInfo($"Consultation Live-- {FLYINSONOUser.Name} accept meeConsultationting request end");
                            }
                        }
                    }
                }
            }
            catch (ConnectionTimeoutException te)
            {
                // Timeouts and other failures are only logged; control continues to the Hangup
                // step.
                Logger.WriteLineError($"ConnectionTimeoutException happened when accept Consultation{te}");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Exception happened when accept Consultation{ex}");
            }

            // Hangup gets true when the signed-in account is the Recipient member of this
            // consultation, and false otherwise, for example when ConsultationInfo is null or
            // another account is listed as recipient.
            if (ConsultationInfo?.ConsultationMemberInfos?.FirstOrDefault(x => x.RoleType == ConsultationRoleType.Recipient)?.Id == FLYINSONOUser.AccountId)
            {
                Hangup(true);
            }
            else
            {
                Hangup(false);
            }
            return acceptResult;
        }

        /// <summary>
        /// Declines the pending invitation: local state is reset first, so the client is Idle even
        /// if the server call fails, and the server's reply state is returned, or Error when there
        /// is no reply or the send throws.
        /// </summary>
        public LiveStates RejectConsultation()
        {
            Logger.WriteLineInfo($"Consultation Live-- {FLYINSONOUser.Name} reject meet request begin");
            CurrentLiveStatus = LiveStates.Idle;
            StopConsultation();
            // Room and initiator ids are read before ConsultationInfo is cleared, because the
            // request below needs them afterwards; the null-conditionals keep a missing invitation
            // from throwing here.
            var roomId = ConsultationInfo?.RoomId;
            var initiatorId = ConsultationInfo?.ConsultationMemberInfos?.FirstOrDefault(x => x.RoleType == ConsultationRoleType.Initiator)?.Id;
            lock (ConsultationInfoLocker)
                ConsultationInfo = null;
            Logger.WriteLineInfo($"Consultation Live-- {FLYINSONOUser.Name} reject Consultation request end");
            try
            {
                using (var rejectMeetingRequest = new RejectMeetingRequest())
                {
                    rejectMeetingRequest.RoomId = roomId;
                    rejectMeetingRequest.RecipientId = FLYINSONOUser.AccountId;
                    rejectMeetingRequest.InitiatorId = initiatorId;
                    rejectMeetingRequest.LoginSource = FLYINSONOUser.LoginSource;
                    rejectMeetingRequest.ClientLanguage = GetCurrentLanguage();
                    var resultMsg = ClientLeaf.Send(rejectMeetingRequest, 10000);
                    Logger.WriteLineInfo( "Send RejectMeetingRequest To Server");
                    if (resultMsg != null)
                    {
                        var result = MeetingResult.Convert(resultMsg);
                        if (result != null)
                        {
                            return result.State;
                        }
                    }
                }
            }
            catch (ConnectionTimeoutException te)
            {
                Logger.WriteLineError($"ConnectionTimeoutException happened when reject Consultation{te}");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Exception happened when reject Consultation{ex}");
            }
            return LiveStates.Error;
        }

        #region 与会者相关

        /// <summary>
        /// Applies a member add/remove notification to ConsultationInfo.ConsultationMemberInfos; it
        /// is ignored when no consultation is held, and the base handler runs only after the local
        /// list is updated.
        /// </summary>
        protected override void HandleConsultationMemberNotificationArrived(MeetingMemberNotification meetingMemberNotification)
        {
            if (ConsultationInfo != null)
            {
                // If any removed member has the Recipient role, the consultation is treated as
                // hung up by the other side, and the notification is neither applied nor passed to
                // the base.
                if (meetingMemberNotification.Members.FirstOrDefault(f => f.RoleType == MeetingRoleType.Recipient && f.OperationType == ClientMessageOperationType.Remove) != null)
                {
                    OnDisconnected(ConsultationDisconnectedType.HangupByOther);
                    return;
                }
                ConsultationMemberChange(meetingMemberNotification);
                foreach (var member in meetingMemberNotification.Members)
                {
                    // Existing entry matched by Id: an Add for a known Id replaces that entry in
                    // place, so repeated adds never create duplicates, while a Remove for an
                    // unknown Id does nothing.
                    var cm = ConsultationInfo?.ConsultationMemberInfos?.FirstOrDefault(f => f.Id == member.Id);
                    if (member.OperationType == ClientMessageOperationType.Add)
                    {
                        // Meeting roles with no matching case keep this Initiator default.
                        var roletype = ConsultationRoleType.Initiator;
                        switch (member.RoleType)
                        {
                            case MeetingRoleType.Initiator:
                                roletype = ConsultationRoleType.Initiator;
                                break;
                            case MeetingRoleType.Recipient:
                                roletype = ConsultationRoleType.Recipient;
                                break;
                            case MeetingRoleType.Expert:
                                roletype = ConsultationRoleType.Expert;
                                break;
                            case MeetingRoleType.Administrator:
                                roletype = ConsultationRoleType.Administrator;
                                break;
                            default:
                                break;
                        }
                        var consultationMemberInfo = new ConsultationMemberInfo
                        {
                            OperationType = member.OperationType,
                            RoleType = roletype,
                            RoomId = member.RoomId,
                            LoginSource = member.LoginSource,
                            State = member.State,
                            Id = member.Id,
                            Name = member.Name,
                            DisplayName = member.DisplayName,
                            Avatar = member.Avatar,
                            UserSign = member.UserSign,
                            PushUrl = member.PushUrl,
                            PullRtmpUrl = member.PullRtmpUrl,
                            PullFlvUrl = member.PullFlvUrl,
                            PullHlsUrl = member.PullHlsUrl,
                            PushLiveState = member.PushLiveState
                        };
                        if (cm == null)
                        {
                            ConsultationInfo.ConsultationMemberInfos.Add(consultationMemberInfo);
                        }
                        else
                        {
                            // The index is found by reference; the check skips the write when cm
                            // is no longer in the list.
                            var index = ConsultationInfo.ConsultationMemberInfos.IndexOf(cm);
                            if (index >= 0)
                                ConsultationInfo.ConsultationMemberInfos[index] = consultationMemberInfo;
                        }
                    }
                    else if (member.OperationType == ClientMessageOperationType.Remove && cm != null)
                    {
                        ConsultationInfo?.ConsultationMemberInfos?.Remove(cm);
                    }
                }
                base.HandleConsultationMemberNotificationArrived(meetingMemberNotification);
            }
        }

        #endregion


        /// <summary>
        /// Gives the base class the message first, then tries each notification type in turn;
        /// because is returns false for null, a handler runs only when its Convert returns an
        /// object. Any exception is logged and not rethrown.
        /// </summary>
        protected override void OnMessageArrived(object sender, Message e)
        {
            try
            {
                base.OnMessageArrived(sender, e);
                var startMeetingNotification = StartMeetingNotification.Convert(e);
                if (startMeetingNotification is StartMeetingNotification)
                {
                    HandleStartMeetingNotification(startMeetingNotification);
                }
                var cancelStartMeetingNotification = CancelStartMeetingNotification.Convert(e);
                if (cancelStartMeetingNotification is CancelStartMeetingNotification)
                {
                    HandleCancelStartMeetingNotification();
                }
                var rejectEmergencyConsultationNotification = RejectEmergencyConsultationNotification.Convert(e);
                if (rejectEmergencyConsultationNotification is RejectEmergencyConsultationNotification)
                {
                    HandleRejectEmergencyConsultationNotification(rejectEmergencyConsultationNotification);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Consultation Recipient OnMessageArrived Error:{ex}");
            }
        }

        /// <summary>
        /// Moves an emergency request to the next ranked expert after one declines. It acts only
        /// when the notification's ConsultationId matches the request in progress, stops the
        /// running timer, and looks up the expert whose Sort is one above the rejecting expert's.
        /// Example: experts ranked 1, 2, 3 and expert 2 rejects, so expert 3 is called; if expert 3
        /// then rejects, no Sort 4 exists and the request ends.
        /// </summary>
        private void HandleRejectEmergencyConsultationNotification(RejectEmergencyConsultationNotification rejectEmergencyConsultationNotification)
        {
            Logger.WriteLineInfo($"MeetingRecipient OnRejectEmergencyConsultationNotificationArrived,reason:{rejectEmergencyConsultationNotification.Reason}");
            if (EmergencyConsultationInfo != null && EmergencyConsultationInfo.SortExperts != null && EmergencyConsultationInfo.ConsultationId == rejectEmergencyConsultationNotification.ConsultationId)
            {
                // Stops the declined call's timer before a new call starts its own.
                _timingManualResetEvent.Set();
                var prevSortExpert = EmergencyConsultationInfo.SortExperts.FirstOrDefault(f => f.UserId == rejectEmergencyConsultationNotification.ExpertId);
                if (prevSortExpert != null)
                {
                    var nextSortExpert = EmergencyConsultationInfo.SortExperts.FirstOrDefault(f => f.Sort == prevSortExpert.Sort + 1);
                    if (nextSortExpert != null)
                    {
                        // A failed call to the next expert ends the emergency request the same way
                        // as running out of experts.
                        if (!CreateAndStartEmergencyConsultation(nextSortExpert))
                        {
                            _timingManualResetEvent.Set();
                            _isEmergencyRequesting = false;
                            CurrentLiveStatus = LiveStates.Idle;
                            OnRejectConsultationNotifyArrived(new ConsultationSubscriberInfo { RoomId = null, Id = rejectEmergencyConsultationNotification.ExpertId });
                            lock (EmergencyConsultationLocker)
                                EmergencyConsultationInfo = null;
                        }
                    }
                    else
                    {
                        // No next-ranked expert: the request ends, CurrentLiveStatus returns to
                        // Idle and listeners get a reject notice carrying the declining expert's
                        // id.
                        _isEmergencyRequesting = false;
                        CurrentLiveStatus = LiveStates.Idle;
                        OnRejectConsultationNotifyArrived(new ConsultationSubscriberInfo { RoomId = null, Id = rejectEmergencyConsultationNotification.ExpertId });
                        lock (EmergencyConsultationLocker)
                            EmergencyConsultationInfo = null;
                    }
                }
            }
        }

        /// <summary>
        /// Treats the initiator cancelling before an answer as a disconnect, but only while an
        /// invitation is held.
        /// </summary>
        private void HandleCancelStartMeetingNotification()
        {
            if (ConsultationInfo != null)
            {
                OnDisconnected(ConsultationDisconnectedType.CancelledByInitiator);
                Logger.WriteLineInfo($"CancelStartMeetingNotification handled");
            }
        }

        /// <summary>
        /// Builds a fresh ConsultationInfo from a start notification: members are mapped to
        /// ConsultationMemberInfo, the first live terminal becomes TerminalInfo, and then
        /// subscribers are told of the invitation, or, during an emergency request, it is accepted
        /// straight away.
        /// </summary>
        private void HandleStartMeetingNotification(StartMeetingNotification startMeetingNotification)
        {
            Logger.WriteLineInfo($"LiveMeeting StartMeetingNotification Arrived");
            CurrentLiveStatus = LiveStates.Receiving;
            var talkMode = startMeetingNotification.Mode;
            var roomId = startMeetingNotification.RoomId;
            var liveProtocol = startMeetingNotification.LiveProtocol;
            var members = new System.Collections.Generic.List<ConsultationMemberInfo>();
            foreach (var member in startMeetingNotification.Members)
            {
                var roletype = ConsultationRoleType.Initiator;
                switch (member.RoleType)
                {
                    case MeetingRoleType.Initiator:
                        roletype = ConsultationRoleType.Initiator;
                        break;
                    case MeetingRoleType.Recipient:
                        roletype = ConsultationRoleType.Recipient;
                        break;
                    case MeetingRoleType.Expert:
                        roletype = ConsultationRoleType.Expert;
                        break;
                    case MeetingRoleType.Administrator:
                        roletype = ConsultationRoleType.Administrator;
                        break;
                    default:
                        break;
                }
                var consultationMemberInfo = new ConsultationMemberInfo
                {
                    OperationType = member.OperationType,
                    RoleType = roletype,
                    RoomId = member.RoomId,
                    LoginSource = member.LoginSource,
                    State = member.State,
                    Id = member.Id,
                    Name = member.Name,
                    DisplayName = member.DisplayName,
                    Avatar = member.Avatar,
                    UserSign = member.UserSign,
                    PushUrl = member.PushUrl,
                    PullRtmpUrl = member.PullRtmpUrl,
                    PullFlvUrl = member.PullFlvUrl,
                    PullHlsUrl = member.PullHlsUrl,
                    PushLiveState = member.PushLiveState
                };
                members.Add(consultationMemberInfo);
            }

            TerminalInfo terminalinfo = new TerminalInfo();
            // Only the first live terminal is used; its Channels are copied into PullChannnelUrl
            // items for both layouts below.
            var liveTerminal = startMeetingNotification.LiveTerminals.FirstOrDefault();
            List<PullChannnelUrl> channels = new List<PullChannnelUrl>();
            if (liveTerminal.Channels != null)
            {
                foreach (Protocol.Messages.Live.PullChannelUrlMessage pcl in liveTerminal.Channels)
                {
                    PullChannnelUrl pcu = new PullChannnelUrl()
                    {
                        Enable = pcl.Enable,
                        FlvUrl = pcl.FlvUrl,
                        Height = pcl.Height,
                        HlsUrl = pcl.HlsUrl,
                        Name = pcl.Name,
                        RtmpUrl = pcl.RtmpUrl,
                        UserId = pcl.UserId,
                        Width = pcl.Width
                    };
                    channels.Add(pcu);
                }
            }

            // For multi-channel terminals the channel named Main is the terminal stream, falling
            // back to the first channel, and the camera is the first channel not named Main when
            // there is more than one channel. Example: channels Main and Cam give terminal Main
            // and camera Cam; a single channel gives no camera, so camera fields become false, 0
            // and null.
            if (liveTerminal.IsMultiChannels)
            {
                var terminal = liveTerminal.Channels.Select(f => f.Name).Contains("Main") ? liveTerminal.Channels.FirstOrDefault(f => f.Name == "Main") : liveTerminal.Channels.FirstOrDefault();
                var camera = liveTerminal.Channels.Count > 1 ? liveTerminal.Channels.FirstOrDefault(x => x.Name != "Main") : null;
                terminalinfo = new TerminalInfo
                {
                    OperationType = liveTerminal.OperationType,
                    TerminalLiveEnabled = terminal.Enable,
                    CameraLiveEnabled = camera?.Enable ?? false,
                    IsMergeChannel = liveTerminal.IsMergeChannel,
                    TerminalWidth = terminal.Width,
                    TerminalHeight = terminal.Height,
                    TerminalUrl = terminal.RtmpUrl,
                    CameraWidth = camera?.Width ?? 0,
                    CameraHeight = camera?.Height ?? 0,
                    CameraUrl = camera?.RtmpUrl,
                    TerminalLiveProtocol = liveTerminal.LiveProtocol,
                    IntegerRoomId = liveTerminal.IntegerRoomId,
                    TerminalIntegerRoomId = liveTerminal.TerminalIntegerRoomId,
                    State = liveTerminal.State,
                    Id = string.IsNullOrEmpty(terminal.UserId) ? liveTerminal.Id : terminal.UserId,
                    CameraId = camera?.UserId,
                    IsMultiChannels = liveTerminal.IsMultiChannels,
                    PullDataMode = liveTerminal.PullDataMode,
                    TerminalRoomId = liveTerminal.RoomId,
                    Channels = channels
                };
            }
            else
            {
                // Single-channel terminals carry their stream fields directly, so they are copied
                // across without any channel selection.
                terminalinfo = new TerminalInfo
                {
                    OperationType = liveTerminal.OperationType,
                    TerminalLiveEnabled = liveTerminal.TerminalLiveEnabled,
                    CameraLiveEnabled = liveTerminal.CameraLiveEnabled,
                    IsMergeChannel = liveTerminal.IsMergeChannel,
                    TerminalWidth = liveTerminal.TerminalWidth,
                    TerminalHeight = liveTerminal.TerminalHeight,
                    TerminalUrl = liveTerminal.TerminalUrl,
                    CameraWidth = liveTerminal.CameraWidth,
                    CameraHeight = liveTerminal.CameraHeight,
                    CameraUrl = liveTerminal.CameraUrl,
                    TerminalLiveProtocol = liveTerminal.LiveProtocol,
                    IntegerRoomId = liveTerminal.IntegerRoomId,
                    TerminalIntegerRoomId = liveTerminal.TerminalIntegerRoomId,
                    State = liveTerminal.State,
                    Id = liveTerminal.Id,
                    IsMultiChannels = liveTerminal.IsMultiChannels,
                    PullDataMode = liveTerminal.PullDataMode,
                    TerminalRoomId = liveTerminal.RoomId,
                    Channels = channels
                };
            }

            // The new ConsultationInfo and _initiatorId are set together inside the base locker.
            lock (ConsultationInfoLocker)
            {
                ConsultationInfo = new ConsultationInfo(ChatRole.Recipient)
                {
                    AppId = startMeetingNotification.AppId,
                    RoomId = startMeetingNotification.RoomId,
                    LiveTalkingMode = talkMode,
                    IntegerRoomId = startMeetingNotification.IntegerRoomId,
                    LiveProtocol = startMeetingNotification.LiveProtocol,
                    ConsultationMemberInfos = members,
                    TerminalInfo = terminalinfo,
                    IsCurrentTerminal = terminalinfo?.Id == _terminalId
                };
                _initiatorId = ConsultationInfo?.ConsultationMemberInfos?.FirstOrDefault(x => x.RoleType == ConsultationRoleType.Initiator)?.Id;
            }
            GetAccoutNameByAccountId(startMeetingNotification.InitiatorId);
            Logger.WriteLineInfo($"StartMeetingNotification handled RoomId:{ConsultationInfo.RoomId}");
            // Outside an emergency request the invitation goes to subscribers; inside one, the
            // expert has answered, so the timer is stopped, the flag cleared and the call accepted
            // with the saved devices, and join listeners are notified only if that accept reached
            // Meeting.
            if (!_isEmergencyRequesting)
            {
                ConsultationRequestArrived?.Invoke(this, ConsultationInfo);
            }
            else
            {
                _timingManualResetEvent.Set();
                // Cleared before accepting, so later start notifications go to subscribers again
                // whatever the accept returns.
                _isEmergencyRequesting = false;
                AcceptConsultation(_cameraId, _micId, _speakerId);
                if (CurrentLiveStatus == LiveStates.Meeting)
                {
                    OnJoinConsultationNotifyArrived();
                }
            }
        }

        #region 紧急会诊相关
        /// <summary>
        /// Starts an emergency consultation by fetching ranked experts and calling the first; the
        /// result reports busy state, why no expert is available, or whether that first call was
        /// placed. Later experts are tried by the reject handler and the timer task, not here.
        /// </summary>
        public EnumEmergencyConsultationResult RequestEmergencyConsultation(string cameraId, string micId, string speakerId)
        {
            var result = EnumEmergencyConsultationResult.UnknowException;
            try
            {
                // Busy when already accepting or in a meeting, or when an emergency request is
                // still outstanding.
                if (CurrentLiveStatus == LiveStates.Accepting || CurrentLiveStatus == LiveStates.Meeting)
                {
                    Logger.WriteLineInfo($"Consultation Live-- {FLYINSONOUser.Name} Request Emergency Consultation failed due to CurrentLiveStatus is {CurrentLiveStatus}");
                    return EnumEmergencyConsultationResult.IsBusy;
                }
                if (_isEmergencyRequesting)
                {
                    Logger.WriteLineInfo($"Consultation Live-- {FLYINSONOUser.Name} Request Emergency Consultation failed due to is Requesting Emergency Consultation");
                    return EnumEmergencyConsultationResult.IsBusy;
                }
                // Saved before the checks below so a later automatic accept uses these devices.
                _cameraId = cameraId;
                _micId = micId;
                _speakerId = speakerId;
                var emergencyConsultationInfo = GetEmergencyConsultationExpertsInfo();
                lock (EmergencyConsultationLocker)
                {
                    EmergencyConsultationInfo = emergencyConsultationInfo;
                }
                // A known NoExpertCause ends the request before any call is placed and leaves
                // CurrentLiveStatus unchanged; only Unknow or another value goes on to check the
                // expert list.
                switch (EmergencyConsultationInfo.NoExpertCause)
                {
                    case NoExpertCause.OnlineExpertDoctorIsNull:
                        return EnumEmergencyConsultationResult.ExpertsOfflineAll;
                    case NoExpertCause.ExpertDoctorDeficiencyOfTime:
                        return EnumEmergencyConsultationResult.ExpertsDeficiencyOfTimeAll;
                    case NoExpertCause.ExpertOfflineOrDeficiencyOfTime:
                        return EnumEmergencyConsultationResult.ExpertsOfflineOrDeficiencyOfTime;
                    case NoExpertCause.Unknow:
                    default:
                        if (EmergencyConsultationInfo.SortExperts == null || EmergencyConsultationInfo.SortExperts.Count == 0)
                        {
                            return EnumEmergencyConsultationResult.ExpertsIsNotExist;
                        }
                        CurrentLiveStatus = LiveStates.Connecting;
                        Logger.WriteLineInfo($"Consultation Live-- {FLYINSONOUser.Name} request Emergency Consultation request begin");
                        // The first list entry is called whatever its Sort;
                        // CreateAndStartEmergencyConsultation records that Sort as CurrentSort,
                        // which next-expert lookups then step from.
                        if (CreateAndStartEmergencyConsultation(EmergencyConsultationInfo.SortExperts.FirstOrDefault()))
                        {
                            // Set only once the call is placed; while true, start notifications
                            // are accepted automatically.
                            _isEmergencyRequesting = true;
                            return EnumEmergencyConsultationResult.OK;
                        }
                        _isEmergencyRequesting = false;
                        // Stops the timer already started for the failed call, so it does not
                        // later cancel and move on by itself.
                        _timingManualResetEvent.Set();
                        return EnumEmergencyConsultationResult.Failed;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Exception happened when RequestEmergencyConsultation Consultation{ex}");
            }
            // Reached only after an exception, so the result is UnknowException.
            _isEmergencyRequesting = false;
            return result;
        }

        /// <summary>
        /// Starts a 20-second watch over the current expert call on a thread-pool task. The event
        /// is reset first; WaitOne returning true means some path set it, and the task only logs.
        /// On time-out it cancels the call, refetches the expert list and calls the expert at the
        /// captured Sort plus one, or ends the request as Idle with a reject notice when none
        /// exists or the call fails. Example: CurrentSort 1 unanswered for 20 s leads to a call to
        /// Sort 2.
        /// </summary>
        private void StartTimingTask()
        {
            _timingManualResetEvent.Reset();
            Task.Run(() =>
            {
                try
                {
                    // Sort is captured when the task starts, so the next expert is chosen relative
                    // to the call being watched.
                    var currentSort = EmergencyConsultationInfo.CurrentSort;
                    var expert = EmergencyConsultationInfo.SortExperts.FirstOrDefault(f => f.Sort == currentSort);
                    Logger.WriteLineInfo($"Consultation Recipient Timing Task Start,Current Sort is {currentSort},ExpertName:{expert?.UserName},ExpertId:{expert?.UserId}");
                    if (!_timingManualResetEvent.WaitOne(20000))
                    {
                        Logger.WriteLineError($"Consultation Emergency Consultation Call Time out,Will Cancel and Request Next Automatic");
                        if (EmergencyConsultationInfo != null)
                        {
                            CancelEmergencyConsultation();
                            // The list is fetched again after the cancel because
                            // CancelEmergencyConsultation clears EmergencyConsultationInfo.
                            var info = GetEmergencyConsultationExpertsInfo();
                            lock (EmergencyConsultationLocker)
                                EmergencyConsultationInfo = info;
                            var nextExpert = EmergencyConsultationInfo.SortExperts.FirstOrDefault(f => f.Sort == currentSort + 1);
                            if (nextExpert != null)
                            {
                                if (CreateAndStartEmergencyConsultation(nextExpert))
                                {
                                    _isEmergencyRequesting = true;
                                }
                                else
                                {
                                    _timingManualResetEvent.Set();
                                    _isEmergencyRequesting = false;
                                    CurrentLiveStatus = LiveStates.Idle;
                                    // The notice carries the id of the expert who did not answer
                                    // in time.
                                    OnRejectConsultationNotifyArrived(new ConsultationSubscriberInfo { RoomId = null, Id = expert?.UserId });
                                    lock (EmergencyConsultationLocker)
                                        EmergencyConsultationInfo = null;
                                }
                            }
                            else
                            {
                                _timingManualResetEvent.Set();
                                _isEmergencyRequesting = false;
                                CurrentLiveStatus = LiveStates.Idle;
                                OnRejectConsultationNotifyArrived(new ConsultationSubscriberInfo { RoomId = null, Id = expert?.UserId });
                                lock (EmergencyConsultationLocker)
                                    EmergencyConsultationInfo = null;
                            }
                        }
                    }
                    else
                    {
                        Logger.WriteLineInfo($"Consultation Recipient Timing Task Ended");
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"ConsultationRecipient Timing Task Error:{ex}");
                }
            });
        }

        /// <summary>
        /// Calls one expert: records the expert's Sort as CurrentSort, starts the timer, sends the
        /// request and stores the returned ConsultationId, which reject notifications and cancels
        /// are matched against. Returns the server's IsSuccess, or false for a null expert (before
        /// any timer starts), no reply or an exception; on those later failures the timer keeps
        /// running unless the caller sets the event.
        /// </summary>
        private bool CreateAndStartEmergencyConsultation(EmergencyConsultationExpertInfo expertDoctor)
        {
            try
            {
                if (expertDoctor == null)
                {
                    Logger.WriteLineError($"Consultation Recipient CreateAndStartEmergencyConsultation Failed，ExpertDoctor is null");
                    return false;
                }
                // Set before the timer starts because StartTimingTask reads CurrentSort to pick
                // the next expert.
                EmergencyConsultationInfo.CurrentSort = expertDoctor.Sort;
                StartTimingTask();
                using (var request = new CreateAndStartEmergencyConsultationRequest())
                {
                    request.EquCode = _uniqueId;
                    request.ApplyDoctor = FLYINSONOUser.Name;
                    request.ExpertDoctor = expertDoctor.UserName;
                    var msg = ClientLeaf?.Send(request, 10000);
                    if (msg != null)
                    {
                        var result = CreateAndStartEmergencyConsultationResult.Convert(msg);
                        if (result != null)
                        {
                            EmergencyConsultationInfo.ConsultationId = result.Id;
                            return result.IsSuccess;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"CreateAndStartEmergencyConsultation Error:{ex}");
            }
            return false;
        }

        /// <summary>
        /// Withdraws the current expert call, addressed by ConsultationId and the expert at
        /// CurrentSort. CurrentLiveStatus becomes Eject only on a successful reply, but the request
        /// is cleared, the timer stopped and the flag reset either way, and Cancelled is returned
        /// unless an exception occurs, which returns Error.
        /// </summary>
        public LiveStates CancelEmergencyConsultation()
        {
            var cancelResult = LiveStates.Cancelled;
            try
            {
                var info = $"Consultation Recipient-- {FLYINSONOUser.Name} CancelEmergencyConsultation";
                Logger.WriteLineInfo($"{info} begin");
                using (var cancelEmergencyConsultationRequest = new CancelEmergencyConsultationRequest())
                {
                    cancelEmergencyConsultationRequest.ConsultationId = EmergencyConsultationInfo.ConsultationId;
                    cancelEmergencyConsultationRequest.ExpertId = EmergencyConsultationInfo.SortExperts.FirstOrDefault(x => x.Sort == EmergencyConsultationInfo.CurrentSort)?.UserId;
                    var msg = ClientLeaf.Send(cancelEmergencyConsultationRequest, 10000);
                    if (msg != null)
                    {
                        var result = CancelEmergencyConsultationResult.Convert(msg);
                        if (result != null && result.IsSuccess)
                        {
                            CurrentLiveStatus = LiveStates.Eject;
                        }
                    }
                }
                // Cleared only after the send because the request fields above read
                // EmergencyConsultationInfo.
                lock (EmergencyConsultationLocker)
                    EmergencyConsultationInfo = null;
                _timingManualResetEvent.Set();
                _isEmergencyRequesting = false;
                Logger.WriteLineInfo($"{info} end");
                return cancelResult;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Consultation Recipient-- {FLYINSONOUser.Name} CancelEmergencyConsultation error:{ex}");
                return LiveStates.Error;
            }
        }

        #endregion

        /// <summary>
        /// Sets the event so a pending timer task finishes at once without acting, and clears the
        /// emergency flag before the base cleanup runs.
        /// </summary>
        public override void Dispose()
        {
            Logger.WriteLineInfo($"Consultation Recipient is dispose begin");
            _timingManualResetEvent?.Set();
            _isEmergencyRequesting = false;
            base.Dispose();
            Logger.WriteLineInfo($"Consultation Recipient is dispose end");
        }
        #endregion
    }
}
