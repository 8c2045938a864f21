/*
 * Runs the video side of one consultation: on start it reads the protocol from the consultation
 * info, keeps one video provider per member in a shared list, enters an RTC room or starts an RTMP
 * pusher for the local account, and plays the terminal's RTMP streams when the terminal streams
 * over RTMP. Frames from the room, the pusher, member players and terminal players are routed by
 * user id and terminal settings, cropped or split into terminal and camera images when one stream
 * carries both, and re-raised through this class's events. Member changes add or dispose
 * providers; removing members down to one provider, or hanging up, leaves the room, disposes
 * providers and stops the terminal players. StartConsultationVideo, RemoveVideoProvider and Hangup
 * serialize on one lock around the consulting flag, so Hangup must run before a second start can
 * take effect, and SwitchCamera and Mute act only while the flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.FIS.TRTCClient.Common.Models;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation.Interface;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// 会诊视频服务
    /// </summary>
    internal class ConsultationLiveVideoProvider : IDisposable
    {
        /// <summary>
        /// 图片处理接口
        /// </summary>
        private readonly IImageHelper _imageHelper;
        /// <summary>
        /// 视频提供者
        /// </summary>
        private readonly List<VideoProvider> _videoProviders;    
        /// <summary>
        /// rt room
        /// </summary>
        private IRtcRoom _rtcRoom;
        /// <summary>
        ///  终端视频合屏时视频播放器
        /// </summary>
        private IRtmpPlayer _terminalMergePlayer;
        /// <summary>
        /// 终端视频未合屏时视频播放器
        /// </summary>
        private IRtmpPlayer _terminalVideoPlayer;
        /// <summary>
        /// 终端摄像头未合屏时视频播放器
        /// </summary>
        private IRtmpPlayer _terminalCameraPlayer;
        /// <summary>
        /// 终端视频是否播放
        /// </summary>
        private bool _isConsulting;
        /// <summary>
        /// 直播协议类型。
        /// </summary>
        private LiveProtocol _liveProtocol;
        /// <summary>
        /// 账号id
        /// </summary>
        private string _accountId;
        /// <summary>
        /// 会诊信息
        /// </summary>
        private ConsultationInfo _consultationInfo;
        /// <summary>
        /// Serializes StartConsultationVideo, RemoveVideoProvider and Hangup, the three methods
        /// that build or tear down the room, the providers and the terminal players; SwitchCamera
        /// and Mute take _lock instead, and ConsultationMemberChange takes neither.
        /// </summary>
        private readonly object _startConsultationLocker = new object();
        /// <summary>
        /// 终端数据缓存
        /// </summary>
        private int _videoBufferSize = 300;
        /// <summary>
        /// TRTC进入房间异常回调
        /// </summary>
        public event EventHandler<EnumTRTCRoomError> OnTRTCRoomEnterError;
        /// <summary>
        /// 本地视频帧回调
        /// </summary>
        public event EventHandler<ConsultationVideoFrameData> ConsultationLocalVideoFrameArrived;
        /// <summary>
        /// 远程视频帧回调
        /// </summary>
        public event EventHandler<ConsultationVideoFrameData> ConsultationRemoteVideoFrameArrived;
        /// <summary>
        /// 终端视频帧回调
        /// </summary>
        public event EventHandler<CPVideoFrameData> TerminalImageFrameArrived;
        /// <summary>
        /// 终端摄像头视频帧回调
        /// </summary>
        public event EventHandler<CPVideoFrameData> TerminalCameraFrameArrived;
        /// <summary>
        /// 终端下线回调
        /// </summary>
        public event EventHandler<RefreshStatus> TerminalRefreshCaseHappened;
        /// <summary>
        /// 终端摄像头视频状态变更回调
        /// </summary>
        public event EventHandler<CPLiveStatusData> CameraLiveStatusChanged;
        /// <summary>
        /// 终端视频状态变更回调
        /// </summary>
        public event EventHandler<CPLiveStatusData> TerminalLiveStatusChanged;
        /// <summary>
        /// 远程用户离开回调
        /// </summary>
        public event EventHandler<RemoteUserLeaveRoomArgs> RemoteUserLeaveRoomArrived;
        /// <summary>
        /// 关闭会诊回调
        /// </summary>
        public event EventHandler CloseConsultation;
        /// <summary>
        /// 某个入会者握手失败通知
        /// </summary>
        public event EventHandler TryToReconnect;

        #region data
        /// <summary>
        /// lock
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// 分离合屏视频状态下的视频，图像数据
        /// </summary>
        private LiveDataBytes _liveDataBytes = new LiveDataBytes();

        /// <summary>
        /// 分离显示终端视频流的图像
        /// </summary>
        private TerminalLiveDataBytes _terminalLiveDataBytes = new TerminalLiveDataBytes();

        /// <summary>
        /// cp视频数据
        /// </summary>
        private CPVideoFrameData _terminalVideoFrameData;

        /// <summary>
        /// cp视频数据
        /// </summary>
        private CPVideoFrameData _cameraVideoFrameData;

        /// <summary>
        /// cp视频数据
        /// </summary>
        private CPVideoFrameData _rtcTerminalVideoFrameData;

        /// <summary>
        /// cp视频数据
        /// </summary>
        private CPVideoFrameData _completeVideoFrameData;
        
        /// <summary>
        /// Shared by both frame handlers to limit error logging: each failure post-increments it
        /// and logs only when it was 0, so a run of bad frames logs once; it is reset to 0 only
        /// when a frame reaches the end of a handler's try block, so frames that return early leave
        /// it unchanged.
        /// </summary>
        private int _imagePreviewErrorLogCount;
        /// <summary>
        /// 存储终端直播数据
        /// </summary>
        byte[] _rtcTerminalLiveDataBuffer;
        #endregion
        /// <summary>
        /// 构造函数
        /// </summary>
        public ConsultationLiveVideoProvider()
        {
            // Holds at most one provider per member Id in practice, because every add path first
            // looks up ConsultationMemberInfo.Id and only updates the existing entry's member info
            // when one is found.
            _videoProviders = new List<VideoProvider>();
            // The helper's OSType picks the row-copy strategy for RTC terminal frames and is
            // passed to the terminal data splitter, and its SplitImageData splits merged RTMP
            // frames.
            _imageHelper = CrossPlatformHelper.Instance.ImageHelperCreator.CreateImageHelper();
        }

        /// <summary>
        /// 开始会诊视频
        /// </summary>
        /// <param name="consultationInfo">会诊信息</param>
        /// <param name="accountId">账号id</param>
        /// <param name="accountName">账户名字</param>
        /// <param name="videoDeviceId">视频设备id</param>
        /// <param name="micDeviceId">mic设备id</param>
        /// <param name="speakerDeviceId">扬声器id</param>
        /// <param name="leaf">leaf对象</param>
        public void StartConsultationVideo(ConsultationInfo consultationInfo, 
            string accountId, 
            string accountName,
            string videoDeviceId,
            string micDeviceId,
            string speakerDeviceId, 
            ClientLeaf leaf)
        {
            // A second start while a consultation runs is ignored entirely, including its new
            // consultation info; Hangup must clear the flag first.
            if (_isConsulting)
            {
                return;
            }

            // The flag is set first inside the lock; the RTMP pusher setup catches its own
            // exceptions, but an exception from the room or terminal player setup leaves the flag
            // set, so Hangup is still needed before a retry.
            lock (_startConsultationLocker)
            {
                _isConsulting = true;
                _liveProtocol = consultationInfo.LiveProtocol;
                _accountId = accountId;
                _consultationInfo = consultationInfo;
                var terminal = consultationInfo.TerminalInfo;
                var consultationMemberInfos = consultationInfo.ConsultationMemberInfos;
                // In single-channel talking mode the video device id is blanked before it is
                // copied into the RTC room info or handed to the RTMP pusher, so neither receives
                // the caller's camera id.
                if (consultationInfo.LiveTalkingMode == Protocol.Messages.Client.LiveTalking.LiveTalkingMode.SingleChannel)
                {
                    videoDeviceId = string.Empty;
                }
                // Only RTC and RTMP build anything; for any other protocol no member providers are
                // created and the method goes straight to the terminal section.
                if (_liveProtocol == LiveProtocol.Rtc)
                {
                    // RTC providers and the room are only set up when the consultation itself is
                    // streaming; in any other state no room is entered and the provider list stays
                    // unchanged.
                    if (consultationInfo.State == LiveStates.Stream)
                    {
                        foreach (var member in consultationMemberInfos)
                        {
                            // The member whose Id equals the account id is the local user; only
                            // that iteration creates and enters the RTC room, while every member,
                            // local or remote, gets an RtcVideoProvider entry.
                            if (member.Id == _accountId)
                            {
                                var videoProvider =
                                    _videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == member.Id);
                                if (videoProvider == null)
                                {
                                    Logger.WriteLineInfo("Start To Create RTC Video Provider, Name:" +
                                                         member.Name + ",Id:" + member.Id);
                                    // RtcVideoProvider gets no event hooks here: RTC frames arrive
                                    // through the room and are matched to a provider by user id in
                                    // OnRtcRemoteVideoFrameArrived.
                                    _videoProviders.Add(new RtcVideoProvider(member));
                                }
                                else
                                {
                                    Logger.WriteLineInfo("RTC Video Provider Already exist, Name:" + member.Name +
                                                         ",Id:" + member.Id);
                                    // An existing provider keeps its instance and only takes the
                                    // fresh member info, so later frame lookups and callbacks use
                                    // the latest name and settings.
                                    videoProvider.ConsultationMemberInfo = member;
                                }

                                var userSign = member.UserSign;
                                var roomId = consultationInfo.IntegerRoomId;
                                var appId = consultationInfo.AppId;
                                // A new room is created on every start and all five room events
                                // are wired before Enter, so frames and errors raised during entry
                                // already reach this class.
                                _rtcRoom = CrossPlatformHelper.Instance.RtcRoomCreator.CreateRtcRoom();
                                _rtcRoom.LocalVideoFrameArrived += OnRtcLocalVideoFrameArrived;
                                _rtcRoom.RemoteVideoFrameArrived += OnRtcRemoteVideoFrameArrived;
                                _rtcRoom.OnTRTCRoomEnterError += OnTRTCRoomEnterErrorHappened;
                                _rtcRoom.RemoteUserLeaveRoomArrived += OnRemoteUserLeaveRoomArrived;
                                _rtcRoom.TryToReconnect += OnTryToReconnect;
                                // Terminal fields fall back when no terminal is set:
                                // TerminalIsPushing and IsMultiChannel become false, TerminalId
                                // and CameraId null, and TerminalRoomId 0 through the ?? fallback.
                                var roomInfo = new TRTCRoomInfo
                                {
                                    AppId = (uint)appId,
                                    UserSig = userSign,
                                    UserId = accountId,
                                    RoomId = (uint)roomId,
                                    VideoDeviceId = videoDeviceId,
                                    MicDeviceId = micDeviceId,
                                    SpeakerDeviceId = speakerDeviceId,
                                    TerminalIsPushing = _consultationInfo.TerminalInfo?.State == LiveStates.Stream,
                                    TerminalId = _consultationInfo.TerminalInfo?.Id,
                                    CameraId = _consultationInfo.TerminalInfo?.CameraId,
                                    IsMultiChannel = _consultationInfo.TerminalInfo != null &&
                                                     _consultationInfo.TerminalInfo.IsMultiChannels,
                                    TerminalRoomId = (uint)(_consultationInfo.TerminalInfo?.TerminalIntegerRoomId ?? 0),
                                    IsLiveMode = false,
                                    IsOldServerMode = true,
                                    Category = EnumLiveChannelCategory.UltraVision
                                };
                                // Entry failures are reported asynchronously through
                                // OnTRTCRoomEnterError rather than thrown here, as far as this
                                // method handles them.
                                _rtcRoom.Enter(roomInfo);
                                Logger.WriteLineInfo($"{accountName} enterred room {roomId}");
                            }
                            else
                            {
                                var videoProvider =
                                    _videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == member.Id);
                                if (videoProvider == null)
                                {
                                    Logger.WriteLineInfo("Start To Create RTC Video Provider, Name:" +
                                                         member.Name + ",Id:" + member.Id);
                                    _videoProviders.Add(new RtcVideoProvider(member));
                                }
                                else
                                {
                                    Logger.WriteLineInfo("RTC Video Provider Already exist, Name:" + member.Name +
                                                         ",Id:" + member.Id);
                                    videoProvider.ConsultationMemberInfo = member;
                                }
                            }
                        }
                    }
                }
                //RTMP推流
                else if (_liveProtocol == LiveProtocol.Rtmp)
                {
                    // RTMP setup does not depend on the consultation state: the local member gets
                    // a pusher and every other member a player, whatever State says.
                    foreach (var member in consultationMemberInfos)
                    {
                        if (member.Id == _accountId)
                        {
                            // Declared outside the try so the catch covers pusher construction,
                            // event wiring and connection-keeper start; any exception there is
                            // logged and the loop continues with the next member.
                            RtmpVideoPusher rtmpVideoPusher = null;
                            try
                            {
                                var pushUrl = member.PushUrl;
                                // Without a push URL the local member gets no provider at all, so
                                // SwitchCamera and Mute later find no RtmpVideoPusher and do
                                // nothing.
                                if (!string.IsNullOrEmpty(pushUrl))
                                {
                                    Logger.WriteLineInfo("Start push with rtmp address " + pushUrl);
                                    var videoProvider =
                                        this._videoProviders.FirstOrDefault(f =>
                                            f.ConsultationMemberInfo.Id == member.Id);
                                    if (videoProvider == null)
                                    {
                                        Logger.WriteLineInfo("Start To Create Rtmp Video Pusher, Name:" + member.Name +
                                                             ",Id:" + member.Id);
                                        // The pusher is added to the provider list before the
                                        // connection keeper starts, so Hangup and
                                        // RemoveVideoProvider dispose it even if only this part of
                                        // setup succeeded.
                                        rtmpVideoPusher = new RtmpVideoPusher(member, videoDeviceId, micDeviceId);
                                        rtmpVideoPusher.VideoFrameArrived += OnLocalVideoFrameArrived;
                                        this._videoProviders.Add(rtmpVideoPusher);
                                        // The connection keeper and the Offlined hook are only set
                                        // up when the local member is already streaming; Offlined
                                        // then raises CloseConsultation through OnOfflined.
                                        if (member.State == LiveStates.Stream)
                                        {
                                            rtmpVideoPusher.StartConnectionKeeper(consultationInfo.RoomId, accountId, leaf, true);
                                            rtmpVideoPusher.Offlined += OnOfflined;
                                        }
                                    }
                                    else
                                    {
                                        Logger.WriteLineInfo("Rtmp video Pusher already exists,Name:" + member.Name +
                                                             ",Id:" + member.Id);
                                        videoProvider.ConsultationMemberInfo = member;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.WriteLineError($"Exception happened while play rtmp{e}");
                            }
                        }
                        else
                        {
                            // Remote RTMP members get a player through CreateRtmpPlayer, which
                            // wires its frames to ConsultationRemoteVideoFrameArrived.
                            var videoProvider =
                                _videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == member.Id);
                            if (videoProvider == null)
                            {
                                Logger.WriteLineInfo("Start To Create Rtmp Player,Name:" + member.Name + ",Id:" +
                                                     member.Id);
                                this.CreateRtmpPlayer(member);
                            }
                            else
                            {
                                Logger.WriteLineInfo("Rtmp Player already exists,Name:" + member.Name + ",Id:" +
                                                     member.Id);
                                videoProvider.ConsultationMemberInfo = member;
                            }
                        }
                    }
                }

                #region 开始播放终端视频

                // For an RTC terminal no terminal player is created here: the terminal is only
                // flagged as RTC-capable and the method returns, releasing the lock.
                if (terminal.TerminalLiveProtocol == LiveProtocol.Rtc)
                {
                    Logger.WriteLineInfo("Wait for terminal state arriving, then start cross-room communication");
                    terminal.IsSupportRtc = true;
                    return;
                }

                //开始播放终端视频
                if (terminal.TerminalLiveProtocol == LiveProtocol.Rtmp && terminal.State == LiveStates.Stream)
                {
                    // Both the merged and the dual-channel paths require a non-empty URL; an empty
                    // terminal URL creates no player and still logs the final success line.
                    var terminalUrl = terminal.TerminalUrl;
                    Logger.WriteLineInfo("Start to create ultrasouind player,Name" + terminal?.Name + ",TerminalUrl:" +
                                         terminalUrl);
                    // A merged channel carries terminal and camera images in one stream, so a
                    // single player is created and its frames are split later in
                    // OnRtmpUltrasoundMergeImageFrameReceived.
                    if (terminal.IsMergeChannel)
                    {
                        if (!string.IsNullOrEmpty(terminalUrl))
                        {
                            _terminalMergePlayer = CrossPlatformHelper.Instance.RtmpPlayerCreator.CreateLivePlayer(terminalUrl);
                            // All three terminal players take the same buffer value from
                            // _videoBufferSize, 300 unless changed.
                            _terminalMergePlayer.Buffer = _videoBufferSize;
                            _terminalMergePlayer.VideoFrameReceived += this.OnRtmpUltrasoundMergeImageFrameReceived;
                            _terminalMergePlayer.StatusChanged += this.OnRtmpUltrasoundMergeVideoStatusChanged;
                            _terminalMergePlayer.Play();
                            Logger.WriteLineInfo(terminal?.Name + ": play single merge channel success,terminalUrl:" +
                                                 terminalUrl);
                        }
                    }
                    else
                    {
                        // Dual-channel mode plays the terminal image and the camera as two
                        // independent players; either URL may be empty, in which case only the
                        // other player starts.
                        var terminalCameraUrl = terminal.CameraUrl;
                        if (!string.IsNullOrEmpty(terminalUrl))
                        {
                            //播放终端图像
                            this._terminalVideoPlayer = CrossPlatformHelper.Instance.RtmpPlayerCreator.CreateLivePlayer(terminalUrl);
                            this._terminalVideoPlayer.Buffer = this._videoBufferSize;
                            this._terminalVideoPlayer.VideoFrameReceived += this.OnTerminalVideoFrameArrived;
                            this._terminalVideoPlayer.StatusChanged += this.OnTerminalVideoStatusChanged;
                            this._terminalVideoPlayer.Play();
                        }

                        if (!string.IsNullOrEmpty(terminalCameraUrl))
                        {
                            //播放摄像头
                            this._terminalCameraPlayer = CrossPlatformHelper.Instance.RtmpPlayerCreator.CreateLivePlayer(terminalCameraUrl);
                            this._terminalCameraPlayer.Buffer = this._videoBufferSize;
                            this._terminalCameraPlayer.VideoFrameReceived += this.OnTerminalCameraFrameArrived;
                            this._terminalCameraPlayer.StatusChanged += this.OnTerminalCameraVideoStatusChanged;
                            this._terminalCameraPlayer.Play();
                        }

                        // Logs regardless of which players actually started, so an empty URL
                        // appears in the line rather than as a failure.
                        Logger.WriteLineInfo(terminal?.Name + ": play dual channel success,terminal url " + terminalUrl +
                                             ",camara url " + terminalCameraUrl);
                    }
                }

                #endregion
            }
        }
        /// <summary>
        /// 终端视频帧回调函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTerminalVideoFrameArrived(object sender, CPVideoFrameData e)
        {
            // Re-raises with this provider as sender, so subscribers never see the underlying
            // player, room or merge handler that produced the frame.
            this.TerminalImageFrameArrived?.Invoke(this, e);
        }

        /// <summary>
        /// 终端摄像头视频帧回调函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTerminalCameraFrameArrived(object sender, CPVideoFrameData e)
        {
            this.TerminalCameraFrameArrived?.Invoke(this, e);
        }

        /// <summary>
        /// RTC本地视频帧回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRtcLocalVideoFrameArrived(object sender, CPVideoFrameData e)
        {
            // The local member is looked up on every frame from the current consultation info; if
            // the account is not among the members the frame is dropped.
            var member = this._consultationInfo.ConsultationMemberInfos.FirstOrDefault(x => x.Id == _accountId);
            if (member != null)
            {
                // Wraps the raw frame with the local member info and reuses the RTMP local path,
                // so RTC and RTMP local frames reach subscribers through the same
                // ConsultationLocalVideoFrameArrived event.
                this.OnLocalVideoFrameArrived(this, new ConsultationVideoFrameData(e, member));
            }
        }

        /// <summary>
        /// Rtmp本地视频帧回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLocalVideoFrameArrived(object sender, ConsultationVideoFrameData e)
        {
            this.ConsultationLocalVideoFrameArrived?.Invoke(this, e);
        }

        /// <summary>
        /// RTC远程视频帧回调。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRtcRemoteVideoFrameArrived(object sender, CPRemoteVideoFrameData e)
        {
            try
            {
                // Frames arriving before any consultation info is set, or for a consultation
                // without a terminal, are dropped without resetting the error counter.
                if (_consultationInfo != null)
                {
                    // Routing has three cases: a multi-channel terminal in stream-puller mode
                    // sends terminal, camera and member videos under separate user ids; otherwise
                    // a frame from the terminal id is one composite image to crop or split; any
                    // other user id is a member video.
                    var terminal = _consultationInfo.TerminalInfo;
                    if (terminal == null)
                    {
                        return;
                    }
                    var terminalUserId = terminal?.Id;
                    var cameraUserId = terminal?.CameraId;
                    // 判断是否为拉流模式。
                    if (terminal.IsMultiChannels &&
                        terminal.PullDataMode == LiveDataMode.RtcStreamPuller)
                    {
                        // In puller mode the terminal and camera arrive as separate streams, so
                        // the frames are forwarded as they are with no cropping.
                        if (e.UserId == terminalUserId)
                        {
							this.OnTerminalVideoFrameArrived(sender, e.Data);
                        }
                        else if (!string.IsNullOrEmpty(cameraUserId) && e.UserId == cameraUserId)
                        {
                            this.OnTerminalCameraFrameArrived(sender, e.Data);
                        }
                        else
                        {
                            // Frames from user ids with no provider, for example a member already
                            // removed, are dropped.
                            var videoProvider = this._videoProviders.FirstOrDefault(f => f.ConsultationMemberInfo.Id == e.UserId);
                            //远端有用户视频过来
                            if (videoProvider != null)
                            {
                                OnVideoFrameArrived(videoProvider, e.Data);
                            }
                        }
                    }
                    // 是直接推流
                    else if (terminalUserId == e.UserId)
                    {
                        // The terminal pushes one composite frame; the configured terminal and
                        // camera sizes tell how to cut it.
                        var data = e.Data;
                        var terminalWidth = terminal.TerminalWidth;
                        var terminalHeight = terminal.TerminalHeight;
                        var cameraWidth = terminal.CameraWidth;
                        var cameraHeight = terminal.CameraHeight;
                        // Sizes are in bytes at 4 bytes per pixel, for example a 1280x720 terminal
                        // image gives 1280*720*4 = 3,686,400 and a 640x480 camera gives 1,228,800.
                        var terminalArraySize = terminalWidth * terminalHeight * 4;
                        var cameraArraySize = cameraWidth * cameraHeight * 4;

                        // With both images enabled the composite is split by the shared terminal
                        // data helper, and execution falls through to read its TerminalData and
                        // CameraData below.
                        if (terminal.CameraLiveEnabled && terminal.TerminalLiveEnabled)
                        {
                            // The frame's own width is passed besides the configured sizes, since
                            // the composite is wider than the terminal image and rows must be
                            // stepped by the source width.
                            _terminalLiveDataBytes.Update(data.Data, terminalArraySize, cameraArraySize, terminal.TerminalWidth, terminal.TerminalHeight, data.Width, this._imageHelper.OSType);
                        }
                        else
                        {
                            // Camera only: the whole frame is forwarded unchanged as the camera
                            // image.
                            if (terminal.CameraLiveEnabled)
                            {
                                this.OnTerminalCameraFrameArrived(sender, e.Data);
                                return;
                            }
                            else if (terminal.TerminalLiveEnabled)
                            {
                                // 获取要分离图像的宽度、高度
                                int terminalWith = terminal.TerminalWidth;
                                int terminalHeitht = terminal.TerminalHeight;
                                // Byte length of the cropped terminal image; the buffer is grown
                                // or shrunk to exactly this size when the configured terminal size
                                // changes.
                                int terminalArrayLen = terminalWith * terminalHeitht * 4;

                                // The buffer is allocated once and reused across frames;
                                // Array.Resize keeps existing bytes up to the new length and
                                // zero-fills the rest.
                                if (this._rtcTerminalLiveDataBuffer == null)
                                {
                                    this._rtcTerminalLiveDataBuffer = new byte[terminalArrayLen];
                                }
                                else if (terminalArrayLen != this._rtcTerminalLiveDataBuffer.Length)
                                {
                                    Array.Resize<byte>(ref this._rtcTerminalLiveDataBuffer, terminalArrayLen);
                                }
                                
                                // Copying only runs when the incoming frame has at least as many
                                // bytes as the cropped image; otherwise the error is logged once
                                // and the buffer keeps its previous contents.
                                if (this._rtcTerminalLiveDataBuffer.Length <= e.Data.Data.Length)
                                {
                                    // Each row copies terminalWith*4 bytes from the left of the
                                    // source row; for a 1280-wide source and a 640-wide terminal,
                                    // row 2 reads from byte 2*1280*4 = 10240 and writes to byte
                                    // 2*640*4 = 5120, copying 2560 bytes. For an OSType other than
                                    // Windows or Mac nothing is copied.
                                    if (this._imageHelper?.OSType == EnumClientOSType.Windows)
                                    {
                                        for (int row = 0; row < terminalHeitht; row++)
                                        {
                                            // 复制左侧静图数据。
                                            Array.Copy(e.Data.Data, row * e.Data.Width * 4, this._rtcTerminalLiveDataBuffer, row * terminalWith * 4, terminalWith * 4);
                                        }
                                    }
                                    else if (this._imageHelper?.OSType == EnumClientOSType.Mac)
                                    {
                                        // On Mac rows are copied in parallel, with at most 10 at
                                        // once; each row writes a separate destination range, so
                                        // the rows do not overlap.
                                        var options = new ParallelOptions { MaxDegreeOfParallelism = 10 };
                                        Parallel.For(0, terminalHeitht, options, row =>
                                        {
                                            Array.Copy(e.Data.Data, row * e.Data.Width * 4, this._rtcTerminalLiveDataBuffer, row * terminalWith * 4, terminalWith * 4);
                                        });
                                    }
                                }
                                else if (this._imagePreviewErrorLogCount++ < 1)
                                {
                                    // Logged only when the counter was 0, to avoid one log line
                                    // per frame while the sizes disagree.
                                    Logger.WriteLineError("rtcTerminalLiveDataBuffer is small than terminal data size, " +
                                                          $"terminal width:{terminal.TerminalWidth}, terminal height:{terminal.TerminalHeight}" +
                                                          $",terminal array length:{terminalArrayLen} " +
                                                          $"destination array length: {this._rtcTerminalLiveDataBuffer.Length}, data size: {e.Data.Width}*{e.Data.Height}");
                                }
                                // The same frame object and buffer are reused for every frame, so
                                // a subscriber that keeps the object sees its width, height and
                                // data change with later frames; the frame is raised even when the
                                // copy was skipped.
                                this.ResizeVideoFrameData(ref this._terminalVideoFrameData, terminalWith, terminalHeitht, this._rtcTerminalLiveDataBuffer);
                                this.OnTerminalVideoFrameArrived(sender, this._terminalVideoFrameData);
                                return;
                            }
                        }

                        // 实时流TB及TC拉流。
                        var terminalData = this._terminalLiveDataBytes.TerminalData;
                        // When neither image is enabled the branch above matches nothing, and
                        // execution also reaches this point, republishing whatever TerminalData
                        // the helper holds from an earlier split.
                        var cameraData = this._terminalLiveDataBytes.CameraData;
                        var cameraEnabled = terminal.CameraLiveEnabled;
                        // Null TerminalData means nothing has been split yet, so no terminal frame
                        // is raised.
                        if (terminalData != null)
                        {
                            this.ResizeVideoFrameData(ref this._terminalVideoFrameData, terminalWidth, terminalHeight, terminalData, data.ImageData);
                            this.OnTerminalVideoFrameArrived(sender, this._terminalVideoFrameData);
                        }

                        // The camera image is wrapped in a new frame object each time, unlike the
                        // reused terminal frame above.
                        if (cameraEnabled)
                        {
                            this.OnTerminalCameraFrameArrived(sender, new CPVideoFrameData(cameraWidth, cameraHeight, cameraData));
                        }
                    }
                    else
                    {
                        // A frame from any user other than the terminal is treated as a member
                        // video and matched to its provider by Id.
                        var videoProvider =
                            this._videoProviders.FirstOrDefault(f =>
                                f.ConsultationMemberInfo.Id == e.UserId);
                        //远端有用户视频过来
						if (videoProvider != null)
						{
							OnVideoFrameArrived(videoProvider, e.Data);
						}
                    }
                }

                // Reached only by frames that did not return early; it re-arms the one-shot error
                // log after a good frame.
                _imagePreviewErrorLogCount = 0;
            }
            catch (Exception ex)
            {
                // Any exception during routing or copying is swallowed, so a bad frame never stops
                // the room's callbacks; the first failure logs the buffer length and frame size.
                if (this._imagePreviewErrorLogCount++ < 1)
                {
                    var destLength = this._rtcTerminalLiveDataBuffer?.Length;
                    var dataWidth = e?.Data?.Width;
                    var dataHeight = e?.Data?.Height;

                    Logger.WriteLineError($"destination array length: {destLength}, data size: {dataWidth}*{dataHeight}");
                    Logger.WriteLineError($"OnRtcRemoteVideoFrameArrived ex：{ex}");
                }
            }
        }

        /// <summary>
        /// 视频帧回调
        /// </summary>
        /// <param name="videoProvider">视频提供者</param>
        /// <param name="e">视频数据</param>
        private void OnVideoFrameArrived(VideoProvider videoProvider, CPVideoFrameData e)
        {
            // Attaches the provider's current member info, so subscribers can tell which member a
            // remote frame belongs to.
            this.OnRemoteVideoFrameArrived(this,
                new ConsultationVideoFrameData(e, videoProvider.ConsultationMemberInfo));
        }

        /// <summary>
        /// TRTC进入房间异常
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTRTCRoomEnterErrorHappened(object sender, EnumTRTCRoomError e)
        {
            // Unlike the other forwarders, this keeps the room as sender instead of this provider.
            this.OnTRTCRoomEnterError?.Invoke(sender, e); 
        }

        /// <summary>
        /// 将视频还原为本来大小
        /// </summary>
        /// <param name="videoFrameData"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="data"></param>
        /// <param name="imageData"></param>
        private void ResizeVideoFrameData(ref CPVideoFrameData videoFrameData, int width, int height, byte[] data, object imageData = null)
        {
            // Because the parameter is ref, the first call stores the new object in the caller's
            // field and later calls update that same object in place.
            if (videoFrameData == null)
            {
                videoFrameData = new CPVideoFrameData(width, height, data){ImageData = imageData};
            }
            else
            {
                // ImageData is always overwritten; callers that omit it reset it to null rather
                // than keep an earlier value.
                videoFrameData.Width = width;
                videoFrameData.Height = height;
                videoFrameData.Data = data;
                videoFrameData.ImageData = imageData;
            }
        }
        /// <summary>
        /// 某个入会者握手失败通知
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTryToReconnect(object sender, EventArgs e)
        {
            // The room's event arguments are dropped and subscribers always receive
            // EventArgs.Empty with this provider as sender.
            this.TryToReconnect?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// 下线回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOfflined(object sender, EventArgs e)
        {
            // An RTMP pusher going offline ends the consultation through CloseConsultation; the
            // pusher is passed on as sender.
            this.CloseConsultation?.Invoke(sender, e);
        }
        /// <summary>
        /// 创建rtmp播放
        /// </summary>
        /// <param name="consultationMember">会诊成员</param>
        private void CreateRtmpPlayer(ConsultationMemberInfo consultationMember)
        {
            // Remote RTMP members get only their frame handler here; Offlined is left unwired,
            // although UnregisterReference later detaches both.
            var rtmpVideoProvider = new RtmpVideoProvider(consultationMember);
            rtmpVideoProvider.VideoFrameArrived += this.OnRemoteVideoFrameArrived; ;
            _videoProviders.Add(rtmpVideoProvider);
        }

        /// <summary>
        /// Rtmp播放远程视频帧回调函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRemoteVideoFrameArrived(object sender, ConsultationVideoFrameData e)
        {
            this.ConsultationRemoteVideoFrameArrived?.Invoke(this, e);
        }

        /// <summary>
        /// 远程用户离开房间回调。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRemoteUserLeaveRoomArrived(object sender, RemoteUserLeaveRoomArgs e)
        {
            this.RemoteUserLeaveRoomArrived?.Invoke(this, e);
        }

        #region 终端合屏画面回调
        /// <summary>
        /// 终端合屏画面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRtmpUltrasoundMergeImageFrameReceived(object sender, CPVideoFrameData e)
        {
            try
            {
                // The terminal info is read again on every frame, so changes to its enabled flags
                // or sizes take effect on the next frame.
                var terminal = _consultationInfo.TerminalInfo;
                var cameraEnable = terminal.CameraLiveEnabled;
                var liveProtocol = terminal.TerminalLiveProtocol;
                if (terminal != null)
                {
                    #region 合屏的视频数据分配给视频

                    // 输入TB + TC，则需要进行分离图像
                    if (terminal.TerminalLiveEnabled
                        && terminal.CameraLiveEnabled)
                    {
                        // 获取要分离图像的宽度、高度
                        int terminalWidth = terminal.TerminalWidth;
                        int terminalHeight = terminal.TerminalHeight;
                        int cameraWidth = terminal.CameraWidth;
                        int cameraHeight = terminal.CameraHeight;
                        // RTMP composites are split by the image helper into _liveDataBytes, and
                        // both images are copied into the reused terminal and camera frame
                        // holders.
                        if (liveProtocol == LiveProtocol.Rtmp)
                        {
                            _imageHelper.SplitImageData(ref _liveDataBytes,  e, terminalWidth, terminalHeight, cameraWidth, cameraHeight, cameraEnable);
                            this.ResizeVideoFrameData(ref this._terminalVideoFrameData, terminalWidth, terminalHeight, this._liveDataBytes.TerminalData, e.ImageData);
                            this.ResizeVideoFrameData(ref this._cameraVideoFrameData, cameraWidth, cameraHeight, this._liveDataBytes.CameraData);
                        }
                        else if (liveProtocol == LiveProtocol.Rtc)
                        {
                            // Sizes in bytes at 4 bytes per pixel, for example a 1024x768 terminal
                            // gives 3,145,728; they let the RTC splitter cut a merged frame the
                            // same way as in OnRtcRemoteVideoFrameArrived.
                            int terminalArraySize = terminalWidth * terminalHeight * 4;
                            int cameraArraySize = cameraWidth * cameraHeight * 4;
                            _terminalLiveDataBytes.Update(e.Data, terminalArraySize, cameraArraySize, terminalWidth, terminalHeight, e.Width, this._imageHelper.OSType);
                            var terminalData = this._terminalLiveDataBytes.TerminalData;
                            var cameraData = this._terminalLiveDataBytes.CameraData;
                            this.ResizeVideoFrameData(ref this._terminalVideoFrameData, terminalWidth, terminalHeight, terminalData, e.ImageData);
                            this.ResizeVideoFrameData(ref this._cameraVideoFrameData, cameraWidth, cameraHeight, cameraData);
                        }
                        // If the terminal protocol is neither RTMP nor RTC and no frame was split
                        // earlier, the holders are still null and nothing is raised.
                        if (this._terminalVideoFrameData != null)
                        {
                            // 分离的左侧静图数据回调。
                            this.OnTerminalVideoFrameArrived(sender, this._terminalVideoFrameData);
                        }

                        // The camera image is only raised when it is enabled and a camera holder
                        // has been filled at least once.
                        if (cameraEnable && this._cameraVideoFrameData != null)
                        {
                            // 分离的右侧动态画面数据回调。
                            this.OnTerminalCameraFrameArrived(sender, this._cameraVideoFrameData);
                        }
                    }
                    // 接受到终端容屏流，不需要分离图片
                    else if (terminal.TerminalLiveEnabled
                             && !terminal.CameraLiveEnabled)
                    {
                        // 获取要分离图像的宽度、高度
                        int terminalWidth = terminal.TerminalWidth;
                        int terminalHeight = terminal.TerminalHeight;
                        // Cropping only applies to RTC terminals with a positive configured size;
                        // otherwise the merged frame is forwarded unchanged as the terminal image.
                        if ( liveProtocol == LiveProtocol.Rtc && terminalWidth > 0 && terminalHeight > 0)
                        {
                            // For example 800x600 gives 800*600*4 = 1,920,000 bytes, the exact
                            // buffer length after the allocation or resize below.
                            int terminalSize = terminalWidth * terminalHeight * 4;

                            // 初始化存储数据的缓存区间。
                            if (this._rtcTerminalLiveDataBuffer == null)
                            {
                                this._rtcTerminalLiveDataBuffer = new byte[terminalSize];
                            }
                            else if(terminalSize != this._rtcTerminalLiveDataBuffer.Length)
							{
								Array.Resize<byte>(ref this._rtcTerminalLiveDataBuffer, terminalSize);
                            }

                            // Each row takes terminalWidth*4 bytes from the start of the matching
                            // source row, stepping the source by the frame's own width, which
                            // removes any image to the right of the terminal area.
                            if (this._rtcTerminalLiveDataBuffer.Length >= terminalSize)
                            {
                                for (int row = 0; row < terminalHeight; row++)
                                {
                                    // 复制左侧静图数据。
                                    Array.Copy(e.Data, row * e.Width * 4, this._rtcTerminalLiveDataBuffer, row * terminalWidth * 4, terminalWidth * 4);
                                }
                            }
                            else
                            {
                                if (this._imagePreviewErrorLogCount++ < 1)
                                {
                                    var width = e.Width;
                                    var height = e.Height;
                                    Logger.WriteLineError($"rtcTerminalLiveDataBuffer is small than terminal data size, " +
                                                          $"terminal width:{terminal.TerminalWidth}, " +
                                                          $"terminal height:{terminal.TerminalHeight}," +
                                                          $"terminalArrayLength:{terminalSize} " +
                                                          $"destArrayLength: {_rtcTerminalLiveDataBuffer.Length} " +
                                                          $"dataWidth: {width}, dataHeight {height}");
                                }
                            }
                            // Uses a separate reused holder from the terminal holder used by the
                            // split path, but the same shared byte buffer as the RTC crop in
                            // OnRtcRemoteVideoFrameArrived.
                            this.ResizeVideoFrameData(ref this._rtcTerminalVideoFrameData, terminalWidth, terminalHeight, this._rtcTerminalLiveDataBuffer);
                            this.OnTerminalVideoFrameArrived(sender, this._rtcTerminalVideoFrameData);
                        }
                        else
                        { 
                            // Without a usable RTC size, the whole frame is the terminal image.
                            this.OnTerminalVideoFrameArrived(sender, e);
                        }
                    }
                    // 接受到终端摄像头容屏流，不需要分离图片
                    else if (terminal.CameraLiveEnabled
                             && !terminal.TerminalLiveEnabled)
                    {
                        // Camera only: the whole merged frame is forwarded unchanged as the camera
                        // image.
                        this.OnTerminalCameraFrameArrived(sender, e);
                    }
                    #endregion

                    // A frame that finished without error re-arms the one-shot error log; frames
                    // with neither image enabled also reset it.
                    this._imagePreviewErrorLogCount = 0;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed so the player keeps delivering frames; only the first
                // failure since the last good frame is logged.
                if (this._imagePreviewErrorLogCount++ < 1)
                {
                    var destLength = this._rtcTerminalLiveDataBuffer?.Length;
                    var dataWidth = e?.Width;
                    var dataHeight = e?.Height;

                    Logger.WriteLineError($"destLength: {destLength}, dataWidth: {dataWidth}, dataHeight: {dataHeight}");
                    Logger.WriteLineError($"OnPreviewImageReceived ex：{ex}");
                }
                
            }
        }
        #endregion
        /// <summary>
        /// 会诊成员发生了改变。
        /// </summary>
        /// <param name="meetingChangeMember">会诊成员改变通知消息体。</param>
        public void ConsultationMemberChange(MeetingMemberNotification meetingChangeMember)
        {
            var consultationMem = meetingChangeMember.Members;
            // The branch follows the protocol stored at start; for any other protocol the
            // notification is ignored.
            if (_liveProtocol == LiveProtocol.Rtc)
            {

                foreach (var member in consultationMem)
                {
                    // Lookups compare the message's Id, while a new provider is built from the
                    // converted member info.
                    var memberInfo = member.ConvertMeetingMemberInfoMessageToMeetingMemberInfo();
                    // Add creates a provider or refreshes the member info of an existing one, and
                    // Delete disposes and removes one; other operation types and Deletes for
                    // unknown Ids do nothing.
                    if (member.OperationType == ClientMessageOperationType.Add)
                    {
                        var videoProvider =
                            _videoProviders.FirstOrDefault(f =>
                                f.ConsultationMemberInfo.Id == member.Id);
                        if (videoProvider == null)
                        {
                            // No event wiring is needed, because RTC member frames are routed
                            // through the room by user id.
                            _videoProviders.Add(new RtcVideoProvider(memberInfo));
                        }
                        else
                        {
                            videoProvider.ConsultationMemberInfo = memberInfo;
                        }
                    }
                    else if (member.OperationType == ClientMessageOperationType.Delete)
                    {
                        var videoProvider =
                            _videoProviders.FirstOrDefault(f =>
                                f.ConsultationMemberInfo.Id == member.Id);
                        if (videoProvider != null)
                        {
                            // Disposed before removal, so the provider's resources are released
                            // even though the list no longer holds it.
                            videoProvider.Dispose();
                            _videoProviders.Remove(videoProvider);
                        }
                    }
                }
            }
            else if (_liveProtocol == LiveProtocol.Rtmp)
            {
                foreach (var member in consultationMem)
                {
                    var memberInfo = member.ConvertMeetingMemberInfoMessageToMeetingMemberInfo();
                    if (member.OperationType == ClientMessageOperationType.Add)
                    {
                        var videoProvider =
                            this._videoProviders.FirstOrDefault(f =>
                                f.ConsultationMemberInfo.Id == member.Id);
                        if (videoProvider == null)
                        {
                            // New RTMP members get a player whose frames are raised as remote
                            // frames.
                            this.CreateRtmpPlayer(memberInfo);
                        }
                        else
                        {
                            videoProvider.ConsultationMemberInfo = memberInfo;
                        }
                    }
                    else if (member.OperationType == ClientMessageOperationType.Delete)
                    {
                        var videoProvider =
                            this._videoProviders.FirstOrDefault(f =>
                                f.ConsultationMemberInfo.Id == member.Id);
                        if (videoProvider != null)
                        {
                            // The RTMP player is disposed without calling UnregisterReference, so
                            // its handler is only removed by the player's own Dispose, if at all.
                            videoProvider.Dispose();
                            this._videoProviders.Remove(videoProvider);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Remove固定的一个会诊人
        /// </summary>
        /// <param name="userId">用户id</param>
        public void RemoveVideoProvider(string userId)
        {
            lock (_startConsultationLocker)
            {
                // With an empty list there is nothing to remove and nothing to tear down, so the
                // terminal players are left running.
                if (_videoProviders.Count > 0)
                {
                    // An unknown user id removes nothing, but the count checks below still run and
                    // can end the whole session.
                    var removedProvider = _videoProviders.FirstOrDefault(v => v.ConsultationMemberInfo.Id == userId);
                    if (removedProvider != null)
                    {
                        removedProvider.Dispose();
                        _videoProviders.Remove(removedProvider);
                    }

                    // One provider or fewer left counts as the end of the call; for example, with
                    // the local member and two remote members, removing one leaves 2 and keeps the
                    // room, and removing the second leaves 1 and tears everything down.
                    if (_liveProtocol == LiveProtocol.Rtc)
                    {
                        //判断会诊视频是否大于1个，并不包含【自己】
                        //会诊两方：左侧容器将会被回收
                        //会诊三方：左侧容器不回收
                        if (_videoProviders.Count <= 1)
                        {
                            // The frame handlers are detached before Exit so no frame reaches this
                            // class while the room shuts down.
                            _rtcRoom.LocalVideoFrameArrived -= OnRtcLocalVideoFrameArrived;
                            _rtcRoom.RemoteVideoFrameArrived -= OnRtcRemoteVideoFrameArrived;
                            _rtcRoom.TryToReconnect -= OnTryToReconnect;
                            _rtcRoom.RemoteUserLeaveRoomArrived -= OnRemoteUserLeaveRoomArrived;
                            _rtcRoom.Exit();
                            // Iterates backwards over the remaining providers, including the local
                            // one, then clears the list, which drives the count to 0 for the
                            // terminal cleanup below.
                            for (int i = _videoProviders.Count - 1; i >= 0; i--)
                            {
                                _videoProviders[i].Dispose();
                            }
                            _videoProviders.Clear();
                        }
                    }
                    else if (_liveProtocol == LiveProtocol.Rtmp)
                    {
                        // RTMP follows the same threshold; the remaining providers, normally the
                        // local pusher, are unhooked and disposed.
                        if (_videoProviders.Count <= 1)
                        {
                            for (int i = _videoProviders.Count - 1; i >= 0; i--)
                            {
                                // Detaches this class's handlers first, so a provider raising
                                // events during Dispose no longer reaches subscribers.
                                this.UnregisterReference(_videoProviders[i]);
                                _videoProviders[i].Dispose();
                            }

                            _videoProviders.Clear();
                        }
                    }

                    //Remove掉容器后，关闭终端视频播放。
                    if (_videoProviders.Count == 0)
                    {
                        // Reached only once the list is empty; each player is unhooked, stopped
                        // and nulled, so a later start creates fresh players.
                        if (_terminalMergePlayer != null)
                        {
                            this._terminalMergePlayer.VideoFrameReceived -= OnRtmpUltrasoundMergeImageFrameReceived;
                            this._terminalMergePlayer.StatusChanged -= OnRtmpUltrasoundMergeVideoStatusChanged;
                            this._terminalMergePlayer.Stop();
                            _terminalMergePlayer = null;
                        }

                        if (this._terminalVideoPlayer != null)
                        {
                            this._terminalVideoPlayer.VideoFrameReceived -= this.OnTerminalVideoFrameArrived;
                            this._terminalVideoPlayer.StatusChanged -= this.OnTerminalVideoStatusChanged;
                            this._terminalVideoPlayer.Stop();
                            this._terminalVideoPlayer = null;
                        }

                        if (this._terminalCameraPlayer != null)
                        {
                            this._terminalCameraPlayer.VideoFrameReceived -= this.OnTerminalCameraFrameArrived;
                            this._terminalCameraPlayer.StatusChanged -= this.OnTerminalCameraVideoStatusChanged;
                            this._terminalCameraPlayer.Stop();
                            this._terminalCameraPlayer = null;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 合屏状态下回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRtmpUltrasoundMergeVideoStatusChanged(object sender, CPLiveStatusData e)
        {
            // Status events from the merged player have no separate terminal and camera parts, so
            // the one status is forwarded to each enabled image; with both enabled both events
            // fire with the same data.
            var terminalInfo = this._consultationInfo?.TerminalInfo;

            if (terminalInfo.TerminalLiveEnabled)
            {
                // 分离的左侧静图数据回调。
                this.OnTerminalVideoStatusChanged(this, e);
            }           
            if (terminalInfo.CameraLiveEnabled)
            {
                // 分离的右侧动态画面数据回调。
                this.OnTerminalCameraVideoStatusChanged(this, e);
            }
        }
        /// <summary>
        /// 终端摄像头视频状态变更回调函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTerminalCameraVideoStatusChanged(object sender, CPLiveStatusData e)
        {
            this.CameraLiveStatusChanged?.Invoke(this, e);
        }
        /// <summary>
        /// 终端视频播放器视频状态改变回调函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTerminalVideoStatusChanged(object sender, CPLiveStatusData e)
        {
            this.TerminalLiveStatusChanged?.Invoke(this, e);
        }
        /// <summary>
        /// 挂断
        /// </summary>
        public void Hangup()
        {
            // A quick exit without locking when no consultation runs; this makes repeated Hangup
            // and Dispose calls no-ops.
            if (!_isConsulting)
            {
                return;
            }
            // The flag is checked again inside the lock, so if two callers pass the first check,
            // only one does the teardown.
            lock (_startConsultationLocker)
            {
                try
                {
                    if (_isConsulting)
                    {
                        if (_videoProviders.Count > 0)
                        {
                            // Teardown of the room and providers is skipped when the list is
                            // already empty, for example after RemoveVideoProvider cleared it.
                            if (_liveProtocol == LiveProtocol.Rtc)
                            {
                                _rtcRoom.LocalVideoFrameArrived -= OnRtcLocalVideoFrameArrived;
                                _rtcRoom.RemoteVideoFrameArrived -= OnRtcRemoteVideoFrameArrived;
                                _rtcRoom.TryToReconnect -= OnTryToReconnect;
                                _rtcRoom.RemoteUserLeaveRoomArrived -= OnRemoteUserLeaveRoomArrived;
                                // Exit follows the handler removal, matching RemoveVideoProvider,
                                // so no frame arrives mid-shutdown.
                                _rtcRoom.Exit();
                                for (int i = _videoProviders.Count - 1; i >= 0; i--)
                                {
                                    _videoProviders[i].Dispose();
                                }
                                _videoProviders.Clear();
                            }
                            else if (_liveProtocol == LiveProtocol.Rtmp)
                            {
                                // In RTMP mode each provider, local pusher or remote player, is
                                // unhooked through UnregisterReference before it is disposed.
                                for (int i = _videoProviders.Count - 1; i >= 0; i--)
                                {
                                    var videoProvider = _videoProviders[i];
                                    UnregisterReference(videoProvider);
                                    videoProvider.Dispose();
                                }

                                _videoProviders.Clear();
                            }
                        }

                        // Terminal players are stopped whether or not any providers were left, so
                        // hanging up always ends terminal playback.
                        if (_terminalMergePlayer != null)
                        {
                            this._terminalMergePlayer.VideoFrameReceived -= OnRtmpUltrasoundMergeImageFrameReceived;
                            this._terminalMergePlayer.Stop();
                            _terminalMergePlayer = null;
                        }
                        if (this._terminalVideoPlayer != null)
                        {
                            this._terminalVideoPlayer.VideoFrameReceived -= this.OnTerminalVideoFrameArrived;
                            this._terminalVideoPlayer.Stop();
                            this._terminalVideoPlayer = null;
                        }
                        if (this._terminalCameraPlayer != null)
                        {
                            this._terminalCameraPlayer.VideoFrameReceived -= this.OnTerminalCameraFrameArrived;                            
                            this._terminalCameraPlayer.Stop();
                            this._terminalCameraPlayer = null;
                        }
                    }


                }
                catch (Exception e)
                {
                    Logger.WriteLineInfo($"Hangup failed ex: {e}");
                }
                finally
                {
                    // Cleared in finally, so even a failed teardown, which is only logged, lets a
                    // later StartConsultationVideo run again.
                    _isConsulting = false;
                }
            }

        }

        /// <summary>
        /// 注销监控
        /// </summary>
        /// <param name="videoProvider"></param>
        private void UnregisterReference(VideoProvider videoProvider)
        {
            // The handler to detach depends on how the provider was wired: the local pusher
            // forwards to the local frame event, the others to the remote event.
            if (videoProvider.ConsultationMemberInfo.Id == _accountId)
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
        /// 切换监控
        /// </summary>
        public void SwitchCamera()
        {
            // Acts only while a consultation runs; in RTC mode the room switches the camera,
            // otherwise the first RtmpVideoPusher in the list does, and without one the call does
            // nothing.
            lock (this._lock)
            {
                if (this._isConsulting && this._consultationInfo != null)
                {
                    if (_liveProtocol == LiveProtocol.Rtc)
                    {
                        // Rtc。
                        _rtcRoom?.SwitchCamera();
                    }
                    else
                    {
                        // Rtmp。
                        var rtmpVideoPusher = this._videoProviders.FirstOrDefault(x => x is RtmpVideoPusher) as RtmpVideoPusher;
                        rtmpVideoPusher?.SwitchCamera();
                    }
                }
            }
        }
        /// <summary>
        /// 静音操作
        /// </summary>
        /// <param name="isMute"></param>
        public void Mute(bool isMute)
        {
            // Same rules as SwitchCamera: a no-op outside a consultation, the room in RTC mode,
            // otherwise the first RtmpVideoPusher found, if any.
            lock (this._lock)
            {
                if (this._isConsulting && this._consultationInfo != null)
                {
                    if (_liveProtocol == LiveProtocol.Rtc)
                    {
                        // Rtc
                        _rtcRoom?.Mute(isMute);
                    }
                    else
                    {
                        // Rtmp。
                        var rtmpVideoPusher = this._videoProviders.FirstOrDefault(x => x is RtmpVideoPusher) as RtmpVideoPusher;
                        rtmpVideoPusher?.SetMute(isMute);
                    }
                }
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Disposing is the same as hanging up; later calls do nothing because Hangup returns
            // once the flag is cleared.
            this.Hangup();
        }
    }
}
