/*
 * Holds the state of one live consultation, turns server notifications and video-provider events
 * into events for subscribers, and sends exit, destroy-room, interactive-board, expert-list and
 * user-name requests. Update must attach a ClientLeaf and the local user before any server message
 * is handled, and OnMessageArrived ignores everything while ConsultationInfo is null. The ways a
 * consultation ends all lead to OnDisconnected, which stops video, raises
 * ConsultationDisconnected, clears ConsultationInfo and sets the status to Closed. Hangup follows
 * a similar path but ends in Left. The count field is shared by the ConsultationInfo setter, which
 * resets it, and OnTryToReconnect, which advances it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.FIS.FLYINSONOLogin;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Account;
using Alsaren.vCloud.Protocol.Messages.Client.Chat;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// Derived classes supply the video provider and build on the protected helpers
    /// (StartConsultation, StopConsultation, GetEmergencyConsultationExpertsInfo,
    /// GetAccoutNameByAccountId and the event raisers), while the public members serve the UI side.
    /// </summary>
    internal abstract class ConsultationClient : IDisposable
    {
        /// <summary>
        ///     Current Meeting Information
        /// </summary>
        private ConsultationInfo _consultationInfo;

        private EmergencyConsultationInfo _emergencyConsultationInfo;

        /// <summary>
        /// OnDisconnected and Hangup take this lock when they set ConsultationInfo to null; the
        /// getter and the other writes in this class do not take it.
        /// </summary>
        protected readonly object ConsultationInfoLocker = new object();
        protected readonly object EmergencyConsultationLocker = new object();

        /// <summary>
        /// Counts the TryToReconnect events seen for the current consultation; the ConsultationInfo
        /// setter puts it back to 0 whenever a different value is assigned.
        /// </summary>
        protected int count;
        /// <summary>
        /// Current Consultation Status
        /// </summary>
        // ReSharper disable once InconsistentNaming
        public LiveStates CurrentLiveStatus { get; set; }

        public event EventHandler<ConsultationDisconnectedType> ConsultationDisconnected;
        public event EventHandler<ConsultationMemberNotificaiton> ConsultationMemberChangedNotificationArrived;
        public event EventHandler<ConsultationSubscriberInfo> RejectConsultationNotifyArrived;
        public event EventHandler<InteractiveBoardInfo> InteractiveBoardInfoArrived;
        public event EventHandler<string> ClearInteractiveBoardArrived;
        public event EventHandler<ConsultationInfo> JoinConsultationNotifyArrived;
        public event EventHandler<List<string>> MuteVideoUserListNotifyArrived;
        /// <summary>
        /// Current Meeting
        /// </summary>
        public ConsultationInfo ConsultationInfo
        {
            get { return _consultationInfo; }
            // Assigning the value already held leaves count alone, while any different value, null
            // included, resets count to 0, so clearing the consultation on disconnect also
            // restarts the reconnect budget.
            set
            {
                //Only reset the reconnect count if the conference number is changed.
                if (_consultationInfo != value)
                {
                    _consultationInfo = value;
                    count = 0;
                }
            }
        }

        /// <summary>
        /// 紧急会诊信息
        /// </summary>
        public EmergencyConsultationInfo EmergencyConsultationInfo 
        {
            get => _emergencyConsultationInfo;
            set
            {
                if (_emergencyConsultationInfo != value)
                {
                    _emergencyConsultationInfo = value;
                }
            }
        }

        /// <summary>
        /// Set once by the constructor, which subscribes to three of its events; Dispose removes
        /// those subscriptions.
        /// </summary>
        protected ConsultationLiveVideoProvider VideoProvider { get; }
        /// <summary>
        /// Set by Update; its AccountId is how every handler below tells the local user apart from
        /// the other members.
        /// </summary>
        protected FLYINSONOUser FLYINSONOUser { get; set; }
        protected ClientLeaf ClientLeaf { get; set; }

        /// <summary>
        /// The status starts as Idle, and the provider's leave, close and reconnect events stay
        /// wired to this instance until Dispose.
        /// </summary>
        protected ConsultationClient(ConsultationLiveVideoProvider videoProvider)
        {
            CurrentLiveStatus = LiveStates.Idle;

            VideoProvider = videoProvider;
            VideoProvider.RemoteUserLeaveRoomArrived += OnRemoteUserLeaveRoomArrived;
            VideoProvider.CloseConsultation += OnCloseMeeting;
            VideoProvider.TryToReconnect += OnTryToReconnect;
        }

        /// <summary>
        /// The first two reconnect events only advance count (0 to 1, then 1 to 2); from the third
        /// on, count is 2 &gt; 1, so the consultation ends as SelfClientOffline, but only while the
        /// local account is still in the member list. If it is not, nothing happens and count stays
        /// at 2.
        /// </summary>
        protected void OnTryToReconnect(object sender, EventArgs e)
        {
            if (count > 1)
            {
                var local = ConsultationInfo?.ConsultationMemberInfos?.FirstOrDefault(f => f.Id == FLYINSONOUser?.AccountId);
                if (local != null)
                {
                    OnDisconnected(ConsultationDisconnectedType.SelfClientOffline);
                }
            }
            else
            {
                count++;
            }
        }

        /// <summary>
        /// Ignores users who are not in the member list. If the leaving member is the Initiator or
        /// the Recipient, the room is destroyed and the consultation ends, as SelfClientOffline
        /// when that member is the local user and as HangupByOther otherwise. Any other member only
        /// has their video removed and is dropped from the list.
        /// </summary>
        private void OnRemoteUserLeaveRoomArrived(object sender, Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation.RemoteUserLeaveRoomArgs e)
        {
            Logger.WriteLineInfo($"OnRemoteUserLeaveRoomArrived Arrived,UserId:{e.UserId},Reason:{e.Reason}");

            if (ConsultationInfo != null)
            {
                var member =ConsultationInfo?.ConsultationMemberInfos?.FirstOrDefault(f => f.Id == e.UserId);
                if (member != null)
                {
                    if (member.Id == FLYINSONOUser?.AccountId)
                    {
                        if (member.RoleType == ConsultationRoleType.Initiator || member.RoleType == ConsultationRoleType.Recipient)
                        {
                            DestroyMeeting();
                            OnDisconnected(ConsultationDisconnectedType.SelfClientOffline);

                            return;
                        }
                    }

                    if (member.Id != FLYINSONOUser?.AccountId)
                    {
                        if (member.RoleType == ConsultationRoleType.Initiator || member.RoleType == ConsultationRoleType.Recipient)
                        {
                            DestroyMeeting();
                            OnDisconnected(ConsultationDisconnectedType.HangupByOther);
                            return;
                        }
                    }

                    VideoProvider.RemoveVideoProvider(member.Id);
                    ConsultationInfo.ConsultationMemberInfos.Remove(member);
                }
            }
        }

        /// <summary>
        /// The provider closing the consultation is handled the same way as the local client going
        /// offline.
        /// </summary>
        private void OnCloseMeeting(object sender, EventArgs e)
        {
            OnDisconnected(ConsultationDisconnectedType.SelfClientOffline);
        }

        /// <summary>
        /// Lets derived classes report a join with the ConsultationInfo as it is at the moment of
        /// the call.
        /// </summary>
        protected void OnJoinConsultationNotifyArrived()
        {
            JoinConsultationNotifyArrived?.Invoke(this, this.ConsultationInfo);
        }

        /// <summary>
        /// Update the client leaf
        /// </summary>
        /// <param name="clientLeaf"></param>
        /// <param name="flyinsonoUser"></param>
        public void Update(ClientLeaf clientLeaf, FLYINSONOUser flyinsonoUser)
        {
            // The user is replaced even when clientLeaf is null.
            FLYINSONOUser = flyinsonoUser;

            // The handler comes off the old leaf first, so a replaced connection can no longer
            // feed OnMessageArrived; passing null for clientLeaf only detaches.
            if (ClientLeaf != null)
            {
                ClientLeaf.MessageArrived -= OnMessageArrived;
                ClientLeaf = null;
            }

            ClientLeaf = clientLeaf;

            if (ClientLeaf != null)
            {
                ClientLeaf.MessageArrived += OnMessageArrived;
            }
        }

        /// <summary>
        /// 获取紧急会诊专家列表
        /// </summary>
        /// <returns></returns>
        protected EmergencyConsultationInfo GetEmergencyConsultationExpertsInfo()
        {
            // Sends the sorted-expert request with a 10000 timeout and maps each expert, ordering
            // them by Sort ascending; CurrentSort becomes the smallest Sort, so Sort values 3, 1,
            // 2 give the order 1, 2, 3 and a CurrentSort of 1. With no leaf, no reply or a reply
            // that cannot be converted, it returns an empty list with CurrentSort 0 and no
            // NoExpertCause.
            using (var findSortedExpertRequest = MessagePool.GetMessage<FindSortedExpertsRequest2>())
            {
                var result = ClientLeaf?.Send(findSortedExpertRequest, 10000);
                if (result != null)
                {
                    var findSortedExpertResult = FindSortedExpertsResult2.Convert(result);
                    if (findSortedExpertResult != null)
                    {
                        var experts = findSortedExpertResult.SortedExperts.Select(f =>
                             new EmergencyConsultationExpertInfo()
                             {
                                 UserId = f.UserId,
                                 HospitalId = f.HospitalId,
                                 Sort = f.Sort,
                                 UserName = f.UserName,
                                 ShowName = f.ShowName
                             }).OrderBy(x => x.Sort).ToList();

                        return new EmergencyConsultationInfo()
                        {
                            CurrentSort = experts.FirstOrDefault() != null ? experts.FirstOrDefault().Sort : 0,
                            SortExperts = experts,
                            NoExpertCause = findSortedExpertResult.NoExpertCause
                        };
                    }
                }
            }

            return new EmergencyConsultationInfo()
            {
                CurrentSort = 0,
                SortExperts = new List<EmergencyConsultationExpertInfo>()
            }; ;
        }

        /// <summary>
        ///     Handle incoming message
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnMessageArrived(object sender, Message e)
        {
            // Each notification type below is tried in turn with its Convert, and its handler runs
            // only when the conversion gives a non-null result; the checks are independent and not
            // chained with else.
            if (ConsultationInfo == null) return;

            var muteVideoUserChangeNotification = MuteVideoUserChangeNotification.Convert(e);
            if (muteVideoUserChangeNotification != null)
            {
                HandleMuteVideoUserChangeNotification(muteVideoUserChangeNotification);
            }

            var meetingHangupNotification = MeetingHangupNotification.Convert(e);
            if (meetingHangupNotification != null)
            {
                HandleMeetingHangupNotification(meetingHangupNotification);
            }

            var chatPendingMemberTimeoutNotification = ChatPendingMemberTimeoutNotification.Convert(e);
            if (chatPendingMemberTimeoutNotification != null)
            {
                HandleChatPendingMemberTimeoutNotification(chatPendingMemberTimeoutNotification);
            }

            var meetingChangeMemberNotification = MeetingMemberNotification.Convert(e);
            if (meetingChangeMemberNotification != null)
            {
                Logger.WriteLineInfo($"LiveMeeting MeetingMemberNotification Arrived");
                HandleConsultationMemberNotificationArrived(meetingChangeMemberNotification);
            }

            var chatMemberHeartBeatStatusNotification = ChatMemberHeartbeatStatusNotification.Convert(e);
            if (chatMemberHeartBeatStatusNotification != null)
            {
                HandleConsultationMemberHeartbeatStatusNotificationArrived(chatMemberHeartBeatStatusNotification);
            }

            var rejectMeetingNotification = RejectMeetingNotification.Convert(e);
            if (rejectMeetingNotification != null)
            {
                HandleRejectConsultationNotification(rejectMeetingNotification);
            }

            var interactiveBoardNotification = InteractiveBoardNotification.Convert(e);
            if (interactiveBoardNotification != null)
            {
                HandleInteractiveBoardNotification(interactiveBoardNotification);
            }

            var clearInteractiveBoardNotification = ClearInteractiveBoardNotification.Convert(e);
            if (clearInteractiveBoardNotification != null)
            {
                HandleClearInteractiveBoardNotification(clearInteractiveBoardNotification);
            }
        }

        /// <summary>
        /// A notification for a room other than the current one is logged and dropped; otherwise
        /// subscribers get the muted user ids, or an empty list when the notification carries none.
        /// </summary>
        private void HandleMuteVideoUserChangeNotification(MuteVideoUserChangeNotification muteVideoUserChangeNotification)
        {
            Logger.WriteLineInfo("HandleMuteVideoUserChangeNotification Arrived");
            if (muteVideoUserChangeNotification.RoomId != ConsultationInfo?.RoomId)
            {
                Logger.WriteLineInfo($"Consultation Client HandleMuteVideoUserChangeNotification,RoomId:{ConsultationInfo?.RoomId},NotificationRoomId:{muteVideoUserChangeNotification.RoomId}");

                return;
            }

            MuteVideoUserListNotifyArrived?.Invoke(this, muteVideoUserChangeNotification.MuteVideoUsers?.ToList() ?? new List<string>());
        }
        /// <summary>
        /// Maps the server's reason to a disconnect type: SelfClientOffline becomes
        /// ExceptionHappend, Hangup and any unlisted reason become HangupByOther, and
        /// CancelledByInitiator keeps its name. The room id is not compared here.
        /// </summary>
        private void HandleMeetingHangupNotification(MeetingHangupNotification hangupNotification)
        {
            Logger.WriteLineInfo($"HandleMeetingHangupNotification Arrived");
            switch (hangupNotification.HangupReason)
            {
                case LiveStates.SelfClientOffline:
                    OnDisconnected(ConsultationDisconnectedType.ExceptionHappend);
                    break;
                case LiveStates.Hangup:
                    OnDisconnected(ConsultationDisconnectedType.HangupByOther);
                    break;
                case LiveStates.CancelledByInitiator:
                    OnDisconnected(ConsultationDisconnectedType.CancelledByInitiator);
                    break;
                default:
                    OnDisconnected(ConsultationDisconnectedType.HangupByOther);
                    break;
            }

            Logger.WriteLineInfo($"EndMeetingNotification handled");
        }

        private void HandleChatPendingMemberTimeoutNotification(ChatPendingMemberTimeoutNotification chatPendingMemberTimeoutNotification)
        {
            Logger.WriteLineInfo($"HandleChatPendingMemberTimeoutNotification Arrived");
            // Timeouts for another room are only logged.
            if (chatPendingMemberTimeoutNotification.RoomId != ConsultationInfo?.RoomId)
            {
                Logger.WriteLineInfo($"Consultation Client OnChatPendingMemberTimeoutNotificationArrived,RoomId:{ConsultationInfo?.RoomId},NotificationRoomId:{chatPendingMemberTimeoutNotification.RoomId}");

                return;
            }

            Logger.WriteLineInfo($"Consultation Client OnChatPendingMemberTimeoutNotificationArrived");

            // For each timed-out id that is a member: if it is the local account, the consultation
            // ends with Timeout; anyone else loses their video, is marked Waiting with a Hangup
            // operation, is announced to subscribers and is removed from the list.
            foreach (var userId in chatPendingMemberTimeoutNotification.UserIds)
            {
                // Once a Timeout disconnect has cleared ConsultationInfo, these null-conditional
                // lookups give null, so any ids that follow are skipped.
                var invalid = ConsultationInfo?.ConsultationMemberInfos?.FirstOrDefault(f => f.Id == userId);
                if (invalid != null)
                {
                    if (invalid.Id == FLYINSONOUser.AccountId)
                    {
                        OnDisconnected(ConsultationDisconnectedType.Timeout);
                    }
                    else
                    {
                        VideoProvider.RemoveVideoProvider(invalid.Id);
                        invalid.State = LiveStates.Waiting;
                        invalid.OperationType = ClientMessageOperationType.Hangup;
                        // The event is raised before the removal, so subscribers receive the
                        // member with its updated State and OperationType.
                        OnConsultationMemberChangedNotificationArrived(new ConsultationMemberNotificaiton()
                        {
                            RoomId = chatPendingMemberTimeoutNotification.RoomId,
                            Members = new List<ConsultationMemberInfo>() { invalid },
                            LiveTerminals = new List<TerminalInfo>()
                        });

                        ConsultationInfo.ConsultationMemberInfos.Remove(invalid);
                    }
                }
            }
        }

        private void HandleClearInteractiveBoardNotification(ClearInteractiveBoardNotification clearInteractiveBoardNotification)
        {
            Logger.WriteLineInfo($"HandleClearInteractiveBoardNotification Arrived,Current Id:{FLYINSONOUser?.AccountId},RecipientId:{clearInteractiveBoardNotification.RecipientId}");

            // Board clears addressed to other accounts are ignored; the event carries the
            // ChatSubscriberId of the notification.
            if (clearInteractiveBoardNotification.RecipientId == FLYINSONOUser.AccountId)
            {
                ClearInteractiveBoardArrived?.Invoke(this, clearInteractiveBoardNotification.ChatSubscriberId);
            }
        }

        private void HandleInteractiveBoardNotification(InteractiveBoardNotification interactiveBoardNotification)
        {
            Logger.WriteLineInfo($"InteractiveBoardNotification Arrived,Current Id:{FLYINSONOUser?.AccountId},RecipientId:{interactiveBoardNotification.RecipientId}");

            // Only board data addressed to the local account is raised, packed with its sender,
            // recipient, chat subscriber and JSON payload.
            if (interactiveBoardNotification.RecipientId == FLYINSONOUser.AccountId)
            {
                InteractiveBoardInfoArrived?.Invoke(this, new InteractiveBoardInfo(interactiveBoardNotification.SubscriberId, interactiveBoardNotification.RecipientId, interactiveBoardNotification.ChatSubscriberId, interactiveBoardNotification.JsonData));
            }
        }

        /// <summary>
        ///     Handle reject consultatin request
        /// </summary>
        /// <param name="rejectMeetingNotification"></param>
        private void HandleRejectConsultationNotification(RejectMeetingNotification rejectMeetingNotification)
        {
            Logger.WriteLineInfo($"RejectConsultationNotification Arrived");

            // The rejecting user and room become a ConsultationSubscriberInfo, which is what the
            // initiator's subscribers receive.
            var rejectConsultationSubscriber = new ConsultationSubscriberInfo()
            {
                Id = rejectMeetingNotification.UserId,
                RoomId = rejectMeetingNotification.RoomId,
            };

            var member = ConsultationInfo.ConsultationMemberInfos.FirstOrDefault(f => f.Id == rejectConsultationSubscriber.Id);
            // A rejection from someone who is not in the member list only produces the log lines.
            if (member != null)
            {
                VideoProvider.RemoveVideoProvider(member.Id);
                member.State = LiveStates.Waiting;
                member.OperationType = ClientMessageOperationType.Hangup;

                // On the initiator's side the rejection goes out through
                // RejectConsultationNotifyArrived; any other role sees it as a member change. The
                // count is taken before the rejecting member is removed, so an initiator plus one
                // invitee gives 2, and the status drops to Waiting.
                if (ConsultationInfo.ChatRole == ChatRole.Initiator)
                {
                    if (this.ConsultationInfo.ConsultationMemberInfos.Count() <= 2)
                    {
                        CurrentLiveStatus = LiveStates.Waiting;
                    }
                    OnRejectConsultationNotifyArrived(rejectConsultationSubscriber);
                }
                else
                {
                    OnConsultationMemberChangedNotificationArrived(new ConsultationMemberNotificaiton()
                    {
                        RoomId = rejectMeetingNotification.RoomId,
                        Members = new List<ConsultationMemberInfo>() { member },
                        LiveTerminals = new List<TerminalInfo>()
                    });
                }

                // The member is removed only after subscribers have been told, so the event still
                // sees the member marked Waiting and Hangup.
                ConsultationInfo.ConsultationMemberInfos.Remove(member);
            }

            Logger.WriteLineInfo($"RejectConsultationNotification handled  Id:{rejectConsultationSubscriber.Id},RoomId:{rejectConsultationSubscriber.RoomId}");
        }

        /// <summary>
        /// Lets derived classes raise the rejection event themselves.
        /// </summary>
        protected void OnRejectConsultationNotifyArrived(ConsultationSubscriberInfo e)
        {
            RejectConsultationNotifyArrived?.Invoke(this, e);
        }

        /// <summary>
        ///     Hanle meeting user heart beat status notification
        /// </summary>
        /// <param name="chatMemberHeartBeatStatusNotification"></param>
        private void HandleConsultationMemberHeartbeatStatusNotificationArrived(
            ChatMemberHeartbeatStatusNotification
                chatMemberHeartBeatStatusNotification)
        {
            Logger.WriteLineInfo(
                $"LiveMeeting ChatMemberHeartbeatStatusNotification Arrived, Current Id:{FLYINSONOUser?.AccountId}, Heart Beat Member Id:{chatMemberHeartBeatStatusNotification.HeartBeatMemberId}");

            // A heartbeat status about the local account itself means the server has dropped this
            // client, so the consultation ends as ByServer.
            if (FLYINSONOUser?.AccountId == chatMemberHeartBeatStatusNotification.HeartBeatMemberId)
            {
                OnDisconnected(ConsultationDisconnectedType.ByServer);
                return;
            }
            var member =
                ConsultationInfo?.ConsultationMemberInfos?.FirstOrDefault(
                    f => f.Id == chatMemberHeartBeatStatusNotification.HeartBeatMemberId);
            if (member != null)
            {
                // Only Administrator and Expert members are dropped on a heartbeat status. They
                // take the live state carried by the notification, are announced to subscribers
                // and are removed; members in any other role are left untouched.
                if (member.RoleType == ConsultationRoleType.Administrator ||
                    member.RoleType == ConsultationRoleType.Expert)
                {
                    VideoProvider.RemoveVideoProvider(chatMemberHeartBeatStatusNotification.HeartBeatMemberId);
                    member.State = chatMemberHeartBeatStatusNotification.LiveStates;
                    member.OperationType = ClientMessageOperationType.Hangup;
                    OnConsultationMemberChangedNotificationArrived(new ConsultationMemberNotificaiton()
                    {
                        RoomId = chatMemberHeartBeatStatusNotification.RoomId,
                        Members = new List<ConsultationMemberInfo>() { member },
                        LiveTerminals = new List<TerminalInfo>()
                    });
                    ConsultationInfo.ConsultationMemberInfos.Remove(member);
                }
            }
        }

        /// <summary>
        ///     Handle meeting member notification
        /// </summary>
        /// <param name="meetingMemberNotification"></param>
        protected virtual void HandleConsultationMemberNotificationArrived(MeetingMemberNotification meetingMemberNotification)
        {
            // The default converts the server message through DTOConverter and raises it
            // unchanged; overrides can add handling, for example by passing it to
            // ConsultationMemberChange.
            var consultationMemberNotificaiton = DTOConverter.ConvertMeetingMemberNotificationToConsultationMemberNotificaiton(meetingMemberNotification);
            OnConsultationMemberChangedNotificationArrived(consultationMemberNotificaiton);
        }

        private void OnConsultationMemberChangedNotificationArrived(ConsultationMemberNotificaiton consultationMemberNotificaiton)
        {
            ConsultationMemberChangedNotificationArrived?.Invoke(this, consultationMemberNotificaiton);
        }

        /// <summary>
        ///     Get user name
        /// </summary>
        /// <param name="accountId"></param>
        /// <returns></returns>
        protected string GetAccoutNameByAccountId(string accountId)
        {
            // Looks the account up with a 10000 timeout and prefers FullName, then NickName, then
            // Name, where Name is returned as it is, even when blank. It gives null when no reply
            // arrives or the reply cannot be converted.
            using (var request = MessagePool.GetMessage<FindUserInfoByIdRequest>())
            {
                request.AccountId = accountId;

                var result = ClientLeaf.Send(request, 10000);
                if (result != null)
                {
                    var userInfo = FindUserInfoByIdResult.Convert(result);
                    if (userInfo != null)
                    {
                        if (!string.IsNullOrWhiteSpace(userInfo.FullName))
                        {
                            return userInfo.FullName;
                        }
                        if (!string.IsNullOrWhiteSpace(userInfo.NickName))
                        {
                            return userInfo.NickName;
                        }
                        return userInfo.Name;
                    }
                }
            }

            return null;
        }

        protected void OnDisconnected(ConsultationDisconnectedType e)
        {
            // An error while stopping the video is logged and swallowed, so the steps in finally
            // still run.
            try
            {
                StopConsultation();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Consultationclient- error happended while disconnectting: {ex}");
            }
            finally
            {

                // Subscribers are called before ConsultationInfo is cleared, so they can still
                // read the ending consultation; clearing it afterwards also resets count to 0
                // through the setter.
                ConsultationDisconnected?.Invoke(this, e);

                lock (ConsultationInfoLocker)
                {
                    Logger.WriteLineInfo($"Current consultation info is set to null on reson: {e}");
                    ConsultationInfo = null;
                }
                // Closed is set last and so overrides the Idle that StopConsultation may have set.
                CurrentLiveStatus = LiveStates.Closed;
            }
        }

        protected void StopConsultation()
        {
            // The provider is hung up only while the status is Consultation or Broadcasting, after
            // which the status becomes Idle; in any other status the call only logs and leaves the
            // status as it is.
            if (CurrentLiveStatus == LiveStates.Consultation || CurrentLiveStatus == LiveStates.Broadcasting)
            {
                VideoProvider.Hangup();
                CurrentLiveStatus = LiveStates.Idle;
            }
            else
            {
                Logger.WriteLineInfo($"Don't do stop consultation video since no rtc consultation is not started");
            }
        }

        protected void StartConsultation(string cameraHardwareId, string micHardwareId, string speakerHardwareId)
        {
            try
            {
                // Passes the current consultation, the local account id and name, the chosen
                // device ids and the leaf to the provider. Exceptions are logged and swallowed, so
                // callers cannot tell that a start failed, and CurrentLiveStatus is not changed
                // here.
                VideoProvider.StartConsultationVideo(ConsultationInfo, FLYINSONOUser.AccountId, FLYINSONOUser.Name, cameraHardwareId, micHardwareId, speakerHardwareId, ClientLeaf);

            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Error happened while start meeting {ex}");
            }
        }

        public bool SendInteractiveBoardData(string jsonData)
        {
            try
            {
                // Returns false without sending when there is no consultation.
                if (ConsultationInfo == null)
                {
                    return false;
                }
                // Sends only with non-null data and at least two members. Every member except the
                // local account becomes a recipient, so members A (local), B and C give B and C.
                // The result is true only when the reply converts to a ResultMessage with
                // ResultCode 0; any exception gives false.
                if (jsonData != null && ConsultationInfo.ConsultationMemberInfos?.Count() > 1)
                {
                    var members = ConsultationInfo.ConsultationMemberInfos.ToList().FindAll(x => x.Id != FLYINSONOUser.AccountId).Select(x => x.Id).ToList();
                    using (var interactiveBoardRequest = MessagePool.GetMessage<InteractiveBoardRequest>())
                    {
                        interactiveBoardRequest.SubscriberId = FLYINSONOUser.AccountId;
                        interactiveBoardRequest.RecipientIds = members;
                        interactiveBoardRequest.ChatSubscriberId = ConsultationInfo.TerminalInfo?.Id;
                        interactiveBoardRequest.JsonData = jsonData;

                        var interactiveResult = ClientLeaf.Send(interactiveBoardRequest, 10000);

                        if (interactiveResult != null)
                        {
                            var result = ResultMessage.Convert(interactiveResult);

                            if (result != null && result.ResultCode == 0)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Send InteractiveBoard Data error {ex}");
                return false;
            }
        }

        public bool ClearInteractiveBoardData()
        {
            try
            {
                if (ConsultationInfo == null)
                {
                    return false;
                }

                // Same rules as SendInteractiveBoardData, minus the data check: at least two
                // members, every member but the local account as recipients, and true only for
                // ResultCode 0.
                if (ConsultationInfo.ConsultationMemberInfos?.Count() > 1)
                {
                    var members = ConsultationInfo.ConsultationMemberInfos.ToList().FindAll(x => x.Id != FLYINSONOUser.AccountId).Select(x => x.Id).ToList();
                    using (var interactiveBoardRequest = MessagePool.GetMessage<ClearInteractiveBoardRequest>())
                    {
                        interactiveBoardRequest.SubscriberId = FLYINSONOUser.AccountId;
                        interactiveBoardRequest.RecipientIds = members;
                        interactiveBoardRequest.ChatSubscriberId = ConsultationInfo.TerminalInfo?.Id;

                        var interactiveResult = ClientLeaf.Send(interactiveBoardRequest, 10000);

                        if (interactiveResult != null)
                        {
                            var result = ResultMessage.Convert(interactiveResult);

                            if (result != null && result.ResultCode == 0)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Clear InteractiveBoard Data error {ex}");
                return false;
            }
        }

        /// <summary>
        /// Hangup
        /// </summary>
        /// <param name="forceClosed"></param>
        /// <returns></returns>
        public LiveStates Hangup(bool forceClosed)
        {
            // Unknown is returned when there is no consultation, when the server gives no usable
            // reply, or when teardown throws; otherwise the result is the State from the exit
            // reply.
            var result = LiveStates.Unknown;
            if (ConsultationInfo == null)
            {
                Logger.WriteLineWarn("ConsultationHangup: Consultation is null");
                return result;
            }

            try
            {
                // A failure while sending the exit request is only logged, so the local teardown
                // below still runs.
                try
                {
                    using (var exitMeetingRequest = new ExitMeetingRequest())
                    {
                        exitMeetingRequest.UserId = FLYINSONOUser.AccountId;
                        exitMeetingRequest.RoomId = ConsultationInfo?.RoomId;
                        // The only recipient is the local account; the request also carries the
                        // login source, the force flag and the client language taken from
                        // GetCurrentLanguage.
                        exitMeetingRequest.RecipientIds = new List<string>() { FLYINSONOUser.AccountId };
                        exitMeetingRequest.LoginSource = FLYINSONOUser.LoginSource;
                        exitMeetingRequest.ForceClosed = forceClosed;
                        exitMeetingRequest.ClientLanguage = GetCurrentLanguage();
                        var rResult = ClientLeaf.Send(exitMeetingRequest, 10000);
                        if (rResult != null)
                        {
                            var exitResult = ExitMeetingResult.Convert(rResult);
                            if (exitResult != null)
                            {
                                result = exitResult.State;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineWarn($"ConsultationHangup send exit request error: {ex}");
                }

                // ConsultationInfo is cleared before the video stops, which also resets count to
                // 0.
                lock (ConsultationInfoLocker)
                {
                    ConsultationInfo = null;
                }

                StopConsultation();
                // Left replaces the Idle that StopConsultation sets, or whatever status
                // StopConsultation left in place.
                CurrentLiveStatus = LiveStates.Left;
                Logger.WriteLineInfo($"ConsultationLive-- {FLYINSONOUser.Name} hangup end with result {result}");
                return result;
            }
            catch (Exception e)
            {
                Logger.WriteLineWarn($"ConsultationHangup error: {e}");
            }

            return result;
        }

        /// <summary>
        /// Asks the server to destroy the current room and reads the reply as an ExitMeetingResult.
        /// It returns Unknown when there is no room id, no reply, no convertible reply or an
        /// exception. Local state is not touched here; OnRemoteUserLeaveRoomArrived follows it with
        /// OnDisconnected.
        /// </summary>
        public LiveStates DestroyMeeting()
        {
            try
            {
                var result = LiveStates.Unknown;
                if (string.IsNullOrEmpty(ConsultationInfo?.RoomId))
                {
                    Logger.WriteLineError($"MeetingClient chat room id is null while sending destroyed request to server");
                    return LiveStates.Unknown;
                }

                using (var request = new DestroyMeetingRoomRequest())
                {
                    request.RoomId = ConsultationInfo?.RoomId;
                    request.UserId = FLYINSONOUser?.AccountId;

                    var rResult = ClientLeaf.Send(request, 10000);
                    if (rResult != null)
                    {
                        var exitResult = ExitMeetingResult.Convert(rResult);
                        if (exitResult != null)
                        {
                            result = exitResult.State;
                        }
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"Error happened while sending destroyed room request with room id {ConsultationInfo?.RoomId} {e}");
                return LiveStates.Unknown;
            }
        }

        protected LanguageType GetCurrentLanguage()
        {
            // The string must match one of the four names exactly, since a string switch compares
            // case-sensitively; any other value, null included, maps to Unknown.
            switch (TranslateHelper.CurrentLanguage)
            {
                case "Chinese":
                    return LanguageType.ZhCn;
                case "English":
                    return LanguageType.EnUs;
                case "Portuguese":
                    return LanguageType.PtBr;
                case "Romanian":
                    return LanguageType.RoRo;
                default:
                    return LanguageType.Unknown;
            }
        }

        /// <summary>
        /// Passes member changes straight to the video provider so it can update its video streams.
        /// </summary>
        protected void ConsultationMemberChange(MeetingMemberNotification meetingChangeMember)
        {
            this.VideoProvider.ConsultationMemberChange(meetingChangeMember);
        }

        /// <summary>
        /// Undoes only the subscriptions made in the constructor and in Update; it does not hang up
        /// or clear the consultation, so callers that need that must call Hangup first.
        /// </summary>
        public virtual void Dispose()
        {
            VideoProvider.RemoteUserLeaveRoomArrived -= OnRemoteUserLeaveRoomArrived;
            VideoProvider.CloseConsultation -= OnCloseMeeting;
            VideoProvider.TryToReconnect -= OnTryToReconnect;
            if (ClientLeaf != null)
            {
                ClientLeaf.MessageArrived -= OnMessageArrived;
            }
        }
    }
}
