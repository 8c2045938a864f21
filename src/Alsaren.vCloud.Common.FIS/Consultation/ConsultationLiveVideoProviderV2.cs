/*
 * Runs the video side of a live consultation and turns frames from an RTC room or RTMP providers
 * into this class's public events. StartConsultationVideo sets the consulting flag and fills
 * _videoProviders with VideoProviderV2 entries, matched by member Id. For the local account it
 * either hands the room info to LiveVideoStatusChecker or enters its own IRtcRoom, and it starts a
 * connection keeper when that member is Living. Private handlers wrap each frame with member info
 * before raising events. ConsultationMemberChange and RemoveVideoProvider change the list later,
 * and Hangup, which Dispose calls, disposes providers, unhooks handlers and clears the flags.
 */
namespace Alsaren.vCloud.Common.FIS.Consultation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Alsaren.vCloud.FIS.CrossPlatform.Common;
    using Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation;
    using Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation.Interface;
    using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
    using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;

    internal class ConsultationLiveVideoProviderV2 : IDisposable
    {
        /// <summary>
        /// Providers are found with FirstOrDefault on ConsultationMemberInfo.Id, and every add path
        /// looks up that Id first, so each member Id has at most one entry.
        /// </summary>
        private readonly List<VideoProviderV2> _videoProviders;

        /// <summary>
        /// Created only on the RTC path for the local Living member, and only when
        /// LiveVideoStatusChecker is not already in live video; otherwise it stays null, which is
        /// why SwitchCamera, Mute and UpdateTerminalInfo reach it through the null-conditional
        /// operator.
        /// </summary>
        private IRtcRoom _rtcRoom;

        /// <summary>
        /// Set at the start of StartConsultationVideo and cleared in Hangup's finally block. It
        /// stops a second start, lets Hangup run, and gates forwarding of scan-camera frames.
        /// </summary>
        private bool _isConsulting;

        /// <summary>
        /// On the RTMP path a true value means no players for remote members, no forwarding of
        /// local pusher frames, and no handling of member changes.
        /// </summary>
        private bool _isOnlyRtmpPushing;

        /// <summary>
        /// Picks the RTC or RTMP branch in the start, member-change, switch-camera, mute and
        /// terminal-update methods. Hangup does not reset it.
        /// </summary>
        private Protocol.Infrastructures.LiveProtocol _liveProtocol;

        /// <summary>
        /// Guards only SwitchCamera and Mute.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Serializes StartConsultationVideo, RemoveVideoProvider and Hangup, which change
        /// _videoProviders and the consulting flags.
        /// </summary>
        private readonly object _startConsultationLocker = new object();

        /// <summary>
        /// Tells the local member apart from remote ones when building providers, resolving local
        /// frames and unregistering handlers.
        /// </summary>
        private string _accountId;

        /// <summary>
        /// Kept after start so that frame handlers can resolve members and UpdateTerminalInfo can
        /// replace its TerminalInfo in place.
        /// </summary>
        private ConsultationInfo _consultationInfo;

        /// <summary>
        /// Limits error logging for remote frames: only the first exception after a success is
        /// logged, and a successful frame sets it back to zero.
        /// </summary>
        private int _imagePreviewErrorLogCount;

        private WingInterfaceLibrary.LiveConsultation.ILiveConsultationService _liveConsultationService;

        private WingInterfaceLibrary.Interface.IOrganizationService _organizationService;

        /// <summary>
        /// 进入TRTC房间出错
        /// </summary>
        public event EventHandler<EnumTRTCRoomError> OnTRTCRoomEnterError;

        /// <summary>
        /// 会诊本机摄像头数据流到达事件（已经推流出去准备发送给其它人的摄像头数据）
        /// </summary>
        public event EventHandler<ConsultationVideoFrameData> ConsultationLocalVideoFrameArrived;

        /// <summary>
        /// 会诊远端摄像头数据流到达事件
        /// </summary>
        public event EventHandler<ConsultationVideoFrameData> ConsultationRemoteVideoFrameArrived;

        /// <summary>
        /// 会诊端原始的(本机)摄像头数据流到达事件
        /// </summary>
        public event EventHandler<CPVideoFrameData> DeviceCameraFrameArrived;

        /// <summary>
        /// 远端会诊代表离开房间了
        /// </summary>
        public event EventHandler<RemoteUserLeaveRoomArgs> RemoteUserLeaveRoomArrived;

        /// <summary>
        /// 触发关闭会诊事情
        /// </summary>
        public event EventHandler CloseConsultation;

        /// <summary>
        /// 尝试重新连接
        /// </summary>
        public event EventHandler TryToReconnect;

        /// <summary>
        /// Subscribes to the scan-camera singleton at construction, so frames can arrive before any
        /// consultation starts; OnTerminalCameraFrameArrived drops them until the consulting flag
        /// and info are set. Dispose removes this subscription.
        /// </summary>
        public ConsultationLiveVideoProviderV2(
            WingInterfaceLibrary.LiveConsultation.ILiveConsultationService liveConsultationService,
            WingInterfaceLibrary.Interface.IOrganizationService organizationService)
        {
            this._liveConsultationService = liveConsultationService;
            this._organizationService = organizationService;
            this._videoProviders = new List<VideoProviderV2>();
            ScanCameraCacheHelper.Instance.ScanCameraVideoFrameDataArrived += this.OnTerminalCameraFrameArrived;
        }

        /// <summary>
        /// Only the local account's provider gets the new code. A null or empty code, or no
        /// provider yet for _accountId, leaves everything unchanged.
        /// </summary>
        public void ChangeConsultationCodeForConsultationConnectionKeeper(string consultationCode)
        {
            if (string.IsNullOrEmpty(consultationCode))
            {
                return;
            }

            var videoProvider = this._videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == this._accountId);
            videoProvider?.ChangeConsultationCode(consultationCode);
        }

        /// <summary>
        /// Builds or updates providers for every member of consultationInfo under the start lock.
        /// The branch depends on LiveProtocol, and the keeper is started only for a local member
        /// whose State is Living. Existing providers get the new member info, not a rebuild, and
        /// already-attached handlers stay as they are.
        /// </summary>
        public void StartConsultationVideo(ConsultationInfo consultationInfo, string accountId, string accountName, string accountToken, string videoDeviceId, string micDeviceId, string speakerDeviceId, bool isOnlyRtmpPushing)
        {
            // Checked before taking the lock, so a repeat call during a consultation returns at
            // once without waiting.
            if (this._isConsulting)
            {
                return;
            }

            lock (this._startConsultationLocker)
            {
                // The flag is set even when no provider is created later, for example when an RTC
                // consultation is not yet Living. Hangup therefore still runs its cleanup.
                this._isConsulting = true;
                this._isOnlyRtmpPushing = isOnlyRtmpPushing;

                this._liveProtocol = consultationInfo.LiveProtocol;
                this._accountId = accountId;
                this._consultationInfo = consultationInfo;

                var consultationMembers = consultationInfo.ConsultationMemberInfos;

                // In TwoWay mode the video device id is blanked, so both the RTC room info and the
                // RTMP pusher below get an empty video device.
                if (consultationInfo.LiveTalkingMode == Protocol.Messages.Client.LiveTalking.LiveTalkingMode.TwoWay)
                {
                    videoDeviceId = string.Empty;
                }

                // The RTC path does nothing unless the consultation State is Living. A later call
                // cannot rebuild it, because the consulting flag is already set until Hangup.
                if (this._liveProtocol == Protocol.Infrastructures.LiveProtocol.Rtc)
                {
                    if (consultationInfo.State == Protocol.Infrastructures.LiveStates.Living)
                    {
                        foreach (var member in consultationMembers)
                        {
                            // Only the entry matching the logged-in account gets the room, the
                            // device ids and the connection keeper.
                            if (member.Id == this._accountId)
                            {
                                var videoProvider = this._videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == member.Id);
                                if (videoProvider == null)
                                {
                                    videoProvider = new RtcVideoProviderV2(member);
                                    Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Start To Create RTC Video Provider, Name:" + member.Name + ",Id:" + member.Id);
                                    this._videoProviders.Add(videoProvider);
                                }
                                else
                                {
                                    Alsaren.IUS.Common.Log.Logger.WriteLineInfo("RTC Video Provider Already exist, Name:" + member.Name + ",Id:" + member.Id);
                                    videoProvider.ConsultationMemberInfo = member;
                                }

                                var userSig = member.UserSign;
                                var intRoomId = consultationInfo.IntegerRoomId;
                                var intAppId = consultationInfo.AppId;

                                // Read once here. A true value means another part of this machine
                                // already holds the live video, so the room info is handed over
                                // rather than entering a second room.
                                var isMeOtherThanTerminal = Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.LiveVideoStatusChecker.Instance.IsConsultationInLiveVideo;

                                // The integer room and app ids are cast to uint. In the default
                                // unchecked context a negative value wraps, for example -1 becomes
                                // 4294967295.
                                var trtcRoomInfo = new Alsaren.FIS.TRTCClient.Common.Models.TRTCRoomInfo
                                {
                                    AppId = (uint)intAppId,
                                    UserSig = userSig,
                                    UserId = accountId,
                                    RoomId = (uint)intRoomId,
                                    VideoDeviceId = videoDeviceId,
                                    MicDeviceId = micDeviceId,
                                    SpeakerDeviceId = speakerDeviceId,
                                    TerminalIsPushing = this._consultationInfo.TerminalInfo?.State == Protocol.Infrastructures.LiveStates.Living
                                };

                                trtcRoomInfo.TerminalId = this._consultationInfo.TerminalInfo?.Id;
                                trtcRoomInfo.CameraId = this._consultationInfo.TerminalInfo?.CameraId;
                                // With no TerminalInfo the terminal fields fall back to null ids,
                                // false for multi-channel and room 0.
                                trtcRoomInfo.IsMultiChannel = this._consultationInfo.TerminalInfo != null && this._consultationInfo.TerminalInfo.IsMultiChannels;
                                trtcRoomInfo.TerminalRoomId = (uint)(this._consultationInfo.TerminalInfo?.TerminalIntegerRoomId ?? 0);
                                trtcRoomInfo.IsLiveMode = false;
                                trtcRoomInfo.IsOldServerMode = false;
                                trtcRoomInfo.Category = Alsaren.FIS.TRTCClient.Common.Enum.EnumLiveChannelCategory.camera;

                                // In this shared-checker branch only remote frames come back,
                                // through the checker's event. Local frames, enter errors,
                                // user-leave events and reconnect requests are not raised by this
                                // class, because no IRtcRoom is created.
                                if (isMeOtherThanTerminal)
                                {
                                    LiveVideoStatusChecker.Instance.TRTCRoomInfo = trtcRoomInfo;
                                    LiveVideoStatusChecker.Instance.RemoteVideoFrameDataEvent += this.OnRtcRemoteVideoFrameArrived;
                                    LiveVideoStatusChecker.Instance.IsConsultationLivingInCurrentMachine = true;
                                }
                                else
                                {
                                    // Handlers are attached before Enter, so events the room
                                    // raises while entering already reach this instance.
                                    this._rtcRoom = CrossPlatformHelper.Instance.RtcRoomCreator.CreateRtcRoom();

                                    this._rtcRoom.LocalVideoFrameArrived += this.OnRtcLocalVideoFrameArrived;
                                    this._rtcRoom.RemoteVideoFrameArrived += this.OnRtcRemoteVideoFrameArrived;
                                    this._rtcRoom.OnTRTCRoomEnterError += this.OnTRTCRoomEnterErrorHappened;
                                    this._rtcRoom.RemoteUserLeaveRoomArrived += this.OnRemoteUserLeaveRoomArrived;
                                    this._rtcRoom.TryToReconnect += this.OnTryToReconnect;

                                    this._rtcRoom.Enter(trtcRoomInfo);
                                    Alsaren.IUS.Common.Log.Logger.WriteLineInfo($"{accountName} enterred room {intRoomId}");
                                }

                                // The keeper polls at changeRate seconds, which defaults to 10. If
                                // GetServerSetting returns null the default stays; if it returns
                                // LiveConsultationRateSeconds = 30, the keeper gets 30.
                                if (member.State == Protocol.Infrastructures.LiveStates.Living)
                                {
                                    var serverSettingRequest = new WingInterfaceLibrary.Request.TokenRequest { Token = accountToken };
                                    var changeRate = 10;
                                    var serverSettingResult = Alsaren.vCloud.Common.FIS.Helper.JsonRpcHelper.GetServerSetting(this._organizationService, serverSettingRequest);
                                    if (serverSettingResult == null)
                                    {
                                        Alsaren.IUS.Common.Log.Logger.WriteLineError("GetServerSetting Error:result is null");
                                    }
                                    else
                                    {
                                        changeRate = serverSettingResult.LiveConsultationRateSeconds;
                                    }

                                    videoProvider.StartConsultationConnectionKeeper(accountToken, consultationInfo.ConsultationId, changeRate, this._liveConsultationService);
                                    // A provider that reports Offlined makes this class raise
                                    // CloseConsultation, with that provider as sender.
                                    videoProvider.Offlined += this.OnOfflined;
                                }
                            }
                            else
                            {
                                // Remote RTC members get a provider with no room of their own.
                                // Their frames come through OnRtcRemoteVideoFrameArrived, which
                                // matches the frame's UserId to this entry's member Id.
                                var videoProvider = this._videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == member.Id);
                                if (videoProvider == null)
                                {
                                    Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Start To Create RTC Video Provider, Name:" + member.Name + ",Id:" + member.Id);
                                    this._videoProviders.Add(new RtcVideoProviderV2(member));
                                }
                                else
                                {
                                    Alsaren.IUS.Common.Log.Logger.WriteLineInfo("RTC Video Provider Already exist, Name:" + member.Name + ",Id:" + member.Id);
                                    videoProvider.ConsultationMemberInfo = member;
                                }
                            }
                        }
                    }
                }
                else if (this._liveProtocol == Protocol.Infrastructures.LiveProtocol.Rtmp)
                {
                    // Unlike RTC, the RTMP path does not require the consultation to be Living.
                    // Only the local member's keeper still depends on the member's own State.
                    foreach (var member in consultationMembers)
                    {
                        if (member.Id == this._accountId)
                        {
                            // Exceptions while setting up the local pusher are logged and
                            // swallowed, so the loop goes on to build players for the remaining
                            // members.
                            try
                            {
                                var pushUrl = member.PushUrl;
                                // An empty PushUrl skips the local member entirely: no pusher, no
                                // keeper and no Offlined subscription.
                                if (!string.IsNullOrEmpty(pushUrl))
                                {
                                    Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Start push with rtmp address " + pushUrl);
                                    var videoProvider = this._videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == member.Id);
                                    if (videoProvider == null)
                                    {
                                        Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Start To Create Rtmp Video Pusher, Name:" + member.Name + ",Id:" + member.Id);

                                        // When the checker already holds live video, the local
                                        // member gets an RtmpVideoProviderV2 without device ids,
                                        // and no frame handler is attached. Otherwise a pusher
                                        // opens the given devices.
                                        if (LiveVideoStatusChecker.Instance.IsConsultationInLiveVideo)
                                        {
                                            LiveVideoStatusChecker.Instance.IsConsultationLivingInCurrentMachine = true;
                                            videoProvider = new RtmpVideoProviderV2(member);
                                        }
                                        else
                                        {
                                            videoProvider = new RtmpVideoPusherV2(member, videoDeviceId, micDeviceId, this._isOnlyRtmpPushing);
                                            // In push-only mode the pusher's frames are not turned
                                            // into ConsultationLocalVideoFrameArrived events.
                                            if (!this._isOnlyRtmpPushing)
                                            {
                                                videoProvider.VideoFrameArrived += this.OnLocalVideoFrameArrived;
                                            }
                                        }

                                        this._videoProviders.Add(videoProvider);
                                    }
                                    else
                                    {
                                        // A reused provider keeps its earlier frame subscription;
                                        // only its member info is replaced.
                                        Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Rtmp video Pusher already exists,Name:" + member.Name + ",Id:" + member.Id);
                                        videoProvider.ConsultationMemberInfo = member;
                                    }

                                    // Same keeper setup as the RTC branch: a 10-second default,
                                    // replaced by the server's LiveConsultationRateSeconds when
                                    // the call returns a result.
                                    if (member.State == Protocol.Infrastructures.LiveStates.Living)
                                    {
                                        var serverSettingRequest = new WingInterfaceLibrary.Request.TokenRequest { Token = accountToken };
                                        var changeRate = 10;
                                        var serverSettingResult = Alsaren.vCloud.Common.FIS.Helper.JsonRpcHelper.GetServerSetting(this._organizationService, serverSettingRequest);
                                        if (serverSettingResult == null)
                                        {
                                            Alsaren.IUS.Common.Log.Logger.WriteLineError("GetServerSetting Error:result is null");
                                        }
                                        else
                                        {
                                            changeRate = serverSettingResult.LiveConsultationRateSeconds;
                                        }

                                        videoProvider.StartConsultationConnectionKeeper(accountToken, consultationInfo.ConsultationId, changeRate, this._liveConsultationService);
                                        videoProvider.Offlined += this.OnOfflined;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Alsaren.IUS.Common.Log.Logger.WriteLineError(string.Format("Exception happened while play rtmp{0}", ex));
                            }
                        }
                        else
                        {
                            // In push-only mode no players are created or updated for other
                            // members.
                            if (!this._isOnlyRtmpPushing)
                            {
                                var videoProvider = this._videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == member.Id);
                                if (videoProvider == null)
                                {
                                    Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Start To Create Rtmp Player,Name:" + member.Name + ",Id:" + member.Id);
                                    this.CreateRtmpPlayer(member);
                                }
                                else
                                {
                                    Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Rtmp Player already exists,Name:" + member.Name + ",Id:" + member.Id);
                                    videoProvider.ConsultationMemberInfo = member;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards raw scan-camera frames unchanged, but only between a start and the next Hangup.
        /// </summary>
        private void OnTerminalCameraFrameArrived(object sender, CPVideoFrameData e)
        {
            if (this._isConsulting && this._consultationInfo != null)
            {
                this.DeviceCameraFrameArrived?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Looks up the local member in the current member list for every frame. Frames are dropped
        /// when the account is not in that list.
        /// </summary>
        private void OnRtcLocalVideoFrameArrived(object sender, CPVideoFrameData e)
        {
            var consultationMember = this._consultationInfo.ConsultationMemberInfos.FirstOrDefault(x => x.Id == this._accountId);
            if (consultationMember != null)
            {
                this.OnLocalVideoFrameArrived(this, new ConsultationVideoFrameData(e, consultationMember));
            }
        }

        private void OnLocalVideoFrameArrived(object sender, ConsultationVideoFrameData e)
        {
            this.ConsultationLocalVideoFrameArrived?.Invoke(this, e);
        }

        /// <summary>
        /// Shared by the IRtcRoom and LiveVideoStatusChecker paths. A frame reaches subscribers
        /// only if a provider exists for its UserId. Each frame that runs without an exception
        /// resets the error counter, even when it is dropped.
        /// </summary>
        private void OnRtcRemoteVideoFrameArrived(object sender, CPRemoteVideoFrameData e)
        {
            try
            {
                if (this._consultationInfo != null)
                {
                    var videoProvider = this._videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == e.UserId);
                    if (videoProvider != null)
                    {
                        this.OnVideoFrameArrived(videoProvider, e.Data);
                    }

                    this._imagePreviewErrorLogCount = 0;
                }
            }
            catch (Exception ex)
            {
                // Post-increment means only a count of 0 logs. After three failures in a row the
                // counter is 3, but only the first failure was written to the log.
                if (this._imagePreviewErrorLogCount++ < 1)
                {
                    Alsaren.IUS.Common.Log.Logger.WriteLineError(string.Format("OnRtcRemoteVideoFrameArrived ex：{0}", ex));
                }
            }
        }

        /// <summary>
        /// Uses the provider's current ConsultationMemberInfo, so member updates made by start or
        /// member-change calls show up in the next frame's event data.
        /// </summary>
        private void OnVideoFrameArrived(VideoProviderV2 videoProvider, CPVideoFrameData e)
        {
            this.OnRemoteVideoFrameArrived(this, new ConsultationVideoFrameData(e, videoProvider.ConsultationMemberInfo));
        }

        /// <summary>
        /// Passes the room's own sender through, unlike the other forwarders, which pass this
        /// instance.
        /// </summary>
        private void OnTRTCRoomEnterErrorHappened(object sender, EnumTRTCRoomError e)
        {
            this.OnTRTCRoomEnterError?.Invoke(sender, e);
        }

        /// <summary>
        /// Replaces the room's arguments with EventArgs.Empty and this instance as sender.
        /// </summary>
        private void OnTryToReconnect(object sender, EventArgs e)
        {
            this.TryToReconnect?.Invoke(this, EventArgs.Empty);
        }

        private void OnOfflined(object sender, EventArgs e)
        {
            this.CloseConsultation?.Invoke(sender, e);
        }

        /// <summary>
        /// Player frames are raised as remote frames. UnregisterReference detaches this handler for
        /// non-local members during Hangup.
        /// </summary>
        private void CreateRtmpPlayer(ConsultationMemberInfo consultationMember)
        {
            var videoProvider = new RtmpVideoPlayerV2(consultationMember);
            videoProvider.VideoFrameArrived += this.OnRemoteVideoFrameArrived;
            this._videoProviders.Add(videoProvider);
        }

        private void OnRemoteVideoFrameArrived(object sender, ConsultationVideoFrameData e)
        {
            this.ConsultationRemoteVideoFrameArrived?.Invoke(this, e);
        }

        private void OnRemoteUserLeaveRoomArrived(object sender, RemoteUserLeaveRoomArgs e)
        {
            this.RemoteUserLeaveRoomArrived?.Invoke(this, e);
        }

        /// <summary>
        /// Applies one add or delete from a member-change message. Add either creates a provider
        /// with no keeper and no Offlined handler, or updates an existing one's info. Delete
        /// disposes the provider and removes it from the list. Other operation types, and RTMP in
        /// push-only mode, are ignored.
        /// </summary>
        public void ConsultationMemberChange(ConsultationMemberChangeDTO meetingChangeMember)
        {
            if (this._liveProtocol == Protocol.Infrastructures.LiveProtocol.Rtc)
            {
                var consultationMember = meetingChangeMember.MemberInfo;
                if (consultationMember.OperationType == Protocol.Infrastructures.ClientMessageOperationType.Add)
                {
                    var videoProvider = this._videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == consultationMember.Id);
                    if (videoProvider == null)
                    {
                        // A member added later on RTC needs no room setup of its own; its frames
                        // are matched by UserId in OnRtcRemoteVideoFrameArrived.
                        this._videoProviders.Add(new RtcVideoProviderV2(consultationMember));
                    }
                    else
                    {
                        videoProvider.ConsultationMemberInfo = consultationMember;
                    }
                }
                else if (consultationMember.OperationType == Protocol.Infrastructures.ClientMessageOperationType.Delete)
                {
                    var videoProvider = this._videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == consultationMember.Id);
                    if (videoProvider != null)
                    {
                        // Offlined is detached before Dispose, so the removed provider cannot
                        // trigger CloseConsultation afterwards.
                        videoProvider.Offlined -= this.OnOfflined;
                        videoProvider.Dispose();
                        this._videoProviders.Remove(videoProvider);
                    }
                }
            }
            else if (this._liveProtocol == Protocol.Infrastructures.LiveProtocol.Rtmp && !this._isOnlyRtmpPushing)
            {
                var consultationMember = meetingChangeMember.MemberInfo;
                if (consultationMember.OperationType == Protocol.Infrastructures.ClientMessageOperationType.Add)
                {
                    var videoProvider = this._videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == consultationMember.Id);
                    if (videoProvider == null)
                    {
                        this.CreateRtmpPlayer(consultationMember);
                    }
                    else
                    {
                        videoProvider.ConsultationMemberInfo = consultationMember;
                    }
                }
                else if (consultationMember.OperationType == Protocol.Infrastructures.ClientMessageOperationType.Delete)
                {
                    var videoProvider = this._videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == consultationMember.Id);
                    if (videoProvider != null)
                    {
                        videoProvider.Dispose();
                        this._videoProviders.Remove(videoProvider);
                    }
                }
            }
        }

        /// <summary>
        /// Disposes and removes the provider for userId under the start lock. An unknown id or an
        /// empty list does nothing.
        /// </summary>
        public void RemoveVideoProvider(string userId)
        {
            lock (this._startConsultationLocker)
            {
                if (this._videoProviders.Count > 0)
                {
                    var videoProvider = this._videoProviders.FirstOrDefault(v => v.ConsultationMemberInfo.Id == userId);
                    if (videoProvider != null)
                    {
                        videoProvider.Dispose();
                        this._videoProviders.Remove(videoProvider);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the consultation down: detaches and disposes every provider, leaves the shared
        /// checker, and exits the room on RTC. The finally block clears both flags even if cleanup
        /// throws, so a new StartConsultationVideo can run. _liveProtocol, _accountId and
        /// _consultationInfo keep their last values.
        /// </summary>
        public void Hangup()
        {
            if (!this._isConsulting)
            {
                return;
            }

            lock (this._startConsultationLocker)
            {
                try
                {
                    // With an empty provider list, the checker unsubscription and room exit below
                    // are also skipped; only the flags are reset.
                    if (this._isConsulting && this._videoProviders.Count > 0)
                    {
                        // Handlers are detached before each Dispose, so a provider being disposed
                        // no longer calls back into this instance.
                        for (var i = this._videoProviders.Count - 1; i >= 0; i--)
                        {
                            var videoProvider = this._videoProviders[i];

                            this.UnregisterReference(videoProvider);
                            videoProvider.Dispose();
                        }

                        this._videoProviders.Clear();
                        LiveVideoStatusChecker.Instance.RemoteVideoFrameDataEvent -= this.OnRtcRemoteVideoFrameArrived;
                        // Clearing this tells the shared checker that the consultation no longer
                        // lives on this machine, matching the true value set on start.
                        LiveVideoStatusChecker.Instance.IsConsultationLivingInCurrentMachine = false;

                        if (this._liveProtocol == Protocol.Infrastructures.LiveProtocol.Rtc && this._rtcRoom != null)
                        {
                            this._rtcRoom.LocalVideoFrameArrived -= this.OnRtcLocalVideoFrameArrived;
                            this._rtcRoom.RemoteVideoFrameArrived -= this.OnRtcRemoteVideoFrameArrived;
                            this._rtcRoom.TryToReconnect -= this.OnTryToReconnect;
                            this._rtcRoom.RemoteUserLeaveRoomArrived -= this.OnRemoteUserLeaveRoomArrived;
                            // Handlers are detached before Exit, so frames or reconnect requests
                            // raised during exit are not forwarded.
                            this._rtcRoom.Exit();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures are written with the info-level logger, and the finally block still
                    // runs.
                    Alsaren.IUS.Common.Log.Logger.WriteLineInfo(string.Format("Hangup failed ex: {0}", e));
                }
                finally
                {
                    this._isConsulting = false;
                    this._isOnlyRtmpPushing = false;
                }
            }
        }

        /// <summary>
        /// The local member's provider was hooked to the local-frame forwarder, and remote players
        /// to the remote one. Both branches also drop Offlined.
        /// </summary>
        private void UnregisterReference(VideoProviderV2 videoProvider)
        {
            if (videoProvider.ConsultationMemberInfo.Id == this._accountId)
            {
                videoProvider.VideoFrameArrived -= this.OnLocalVideoFrameArrived;
                videoProvider.Offlined -= this.OnOfflined;
            }
            else
            {
                videoProvider.VideoFrameArrived -= this.OnRemoteVideoFrameArrived;
                videoProvider.Offlined -= this.OnOfflined;
            }
        }

        /// <summary>
        /// RTC goes through the room. RTMP uses the first RtmpVideoPusherV2 in the list. It is
        /// absent in the shared-checker case or with an empty PushUrl, and then the call does
        /// nothing.
        /// </summary>
        public void SwitchCamera()
        {
            lock (this._lock)
            {
                if (this._isConsulting && this._consultationInfo != null)
                {
                    if (this._liveProtocol == Protocol.Infrastructures.LiveProtocol.Rtc)
                    {
                        this._rtcRoom?.SwitchCamera();
                    }
                    else
                    {
                        // The type filter guarantees the cast sees either null or a pusher, so it
                        // cannot throw.
                        var rtmpVideoPusher = (RtmpVideoPusherV2)this._videoProviders.FirstOrDefault(x => x is RtmpVideoPusherV2);
                        rtmpVideoPusher?.SwitchCamera();
                    }
                }
            }
        }

        /// <summary>
        /// Same routing as SwitchCamera. Outside a consultation, or without a room or pusher, the
        /// mute request is dropped.
        /// </summary>
        public void Mute(bool isMute)
        {
            lock (this._lock)
            {
                if (this._isConsulting && this._consultationInfo != null)
                {
                    if (this._liveProtocol == Protocol.Infrastructures.LiveProtocol.Rtc)
                    {
                        this._rtcRoom?.Mute(isMute);
                    }
                    else
                    {
                        var rtmpVideoPusher = (RtmpVideoPusherV2)this._videoProviders.FirstOrDefault(x => x is RtmpVideoPusherV2);
                        rtmpVideoPusher?.SetMute(isMute);
                    }
                }
            }
        }

        /// <summary>
        /// The scan-camera handler is removed first, so no raw frames are forwarded while Hangup
        /// tears the rest down.
        /// </summary>
        public void Dispose()
        {
            ScanCameraCacheHelper.Instance.ScanCameraVideoFrameDataArrived -= this.OnTerminalCameraFrameArrived;
            this.Hangup();
        }

        /// <summary>
        /// The stored TerminalInfo changes only during a consultation. The camera id goes to the
        /// room whenever the protocol is RTC and a room exists, even after Hangup.
        /// </summary>
        internal void UpdateTerminalInfo(TerminalInfo terminalInfo)
        {
            if (this._consultationInfo != null && this._isConsulting)
            {
                this._consultationInfo.TerminalInfo = terminalInfo;
            }

            if (this._liveProtocol == Protocol.Infrastructures.LiveProtocol.Rtc)
            {
                // When _rtcRoom is null, the null-conditional call skips evaluating its argument,
                // so terminalInfo.CameraId is read only when a room exists.
                this._rtcRoom?.UpdateCameraId(terminalInfo.CameraId);
            }
        }
    }
}
