/*
 * Older generation of consultation video providers. An abstract base republishes frames as
 * VideoFrameArrived and runs a ConsultationConnectionKeeper against a live service address that it
 * fetches over a ClientLeaf. RTC, RTMP pull and RTMP push subclasses build on that base. Callers
 * construct a subclass, may call StartConnectionKeeper with a room, user and leaf, and listen for
 * Offlined, which fires when the keeper reports offline or its leaf closes. Frames flow from a
 * player or publisher callback into UpdateFrame, which overwrites one shared event argument.
 * Dispose releases the media object and the keeper once.
 */
using System;
using System.Threading.Tasks;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation.Interface;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// 视频帧提供者
    /// </summary>
    public abstract class VideoProvider : IDisposable
    {
        /// <summary>
        /// Bound to the member info given to the constructor, so assigning ConsultationMemberInfo
        /// later does not change the member carried by frame events.
        /// </summary>
        private readonly ConsultationVideoFrameData _consultationVideoFrameData;
        private ConsultationConnectionKeeper _connectionKeeper;
        /// <summary>
        /// Guards _connectionKeeper in StartConnectionKeeper and OnConnectionKeeperLeafClose.
        /// </summary>
        private readonly object _connectionKeeperLock = new object();

        /// <summary>
        /// Filled by the first successful lookup and reused by later StartConnectionKeeper calls
        /// without sending another request.
        /// </summary>
        private string _liveServiceUrl;
        protected ConsultationMemberInfo _consultationMemberInfo;
        protected bool _disposed;

        public ConsultationMemberInfo ConsultationMemberInfo
        {
            get { return _consultationMemberInfo; }
            set { _consultationMemberInfo = value; }
        }
        public VideoProvider(ConsultationMemberInfo consultationMemberInfo)
        {
            _consultationMemberInfo = consultationMemberInfo;
            _consultationVideoFrameData = new ConsultationVideoFrameData(null, _consultationMemberInfo);
        }

        /// <summary>
        /// Replaces the shared argument's frame and raises VideoFrameArrived synchronously on the
        /// caller's thread. With no subscribers the frame is only stored.
        /// </summary>
        protected void UpdateFrame(CPVideoFrameData data)
        {
            _consultationVideoFrameData.VideoFrameData = data;
            VideoFrameArrived?.Invoke(this, _consultationVideoFrameData);
        }

        /// <summary>
        /// 启动Connection Keeper
        /// </summary>
        public void StartConnectionKeeper(string roomId, string userId, ClientLeaf leaf, bool isDelayStart = true)
        {
            lock (_connectionKeeperLock)
            {
                // A null leaf, or a lookup that yields no address, only logs an error and leaves
                // any existing keeper as it was.
                if (leaf == null)
                {
                    Logger.WriteLineError("Start video provider Chat Connection Keeper failed,the leaf is null");
                    return;
                }
                //获取服务端地址
                var liveServiceUrl = GetLiveServiceUrl(leaf);
                if (string.IsNullOrEmpty(liveServiceUrl))
                {
                    Logger.WriteLineError("Start video provider Chat Connection Keeper failed,the live Service Url is null!");
                    return;
                }

                // The offline and leaf-closed handlers are attached before Start, so notifications
                // the keeper raises once it is running reach this provider. isDelayStart is passed
                // through unchanged.
                _connectionKeeper = new ConsultationConnectionKeeper(roomId, userId, liveServiceUrl);
                _connectionKeeper.Offlined += OnOfflined;
                _connectionKeeper.ClientLeafClosed += OnConnectionKeeperLeafClose;
                _connectionKeeper.Start(isDelayStart);
            }
        }

        /// <summary>
        /// Returns the cached address when there is one. Otherwise it sends a
        /// GetLiveServiceUrlRequest over the leaf and caches the Url of a reply that converts. A
        /// null reply or a failed conversion returns the still-empty cache, and an exception is
        /// logged and yields null, so the caller treats both as failure.
        /// </summary>
        private string GetLiveServiceUrl(ClientLeaf leaf)
        {
            try
            {
                if (string.IsNullOrEmpty(_liveServiceUrl))
                {
                    using (var request = MessagePool.GetMessage<GetLiveServiceUrlRequest>())
                    {
                        var message = leaf.Send(request, 10000);
                        if (message != null)
                        {
                            var getLiveServiceUrlResult = GetLiveServiceUrlResult.Convert(message);
                            if (getLiveServiceUrlResult != null)
                            {
                                _liveServiceUrl = getLiveServiceUrlResult.Url;
                            }
                        }
                    }
                }

                return _liveServiceUrl;
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"Get live service url error: {e}");
            }

            return null;
        }

        /// <summary>
        /// Runs when the keeper's leaf closes: under the lock it detaches both handlers, stops the
        /// keeper and raises Offlined with the keeper's EventArgs. The field still holds the
        /// stopped keeper until StopConnectionKeeper clears it.
        /// </summary>
        private void OnConnectionKeeperLeafClose(object sender, EventArgs e)
        {
            lock (_connectionKeeperLock)
            {
                _connectionKeeper.Offlined -= OnOfflined;
                _connectionKeeper.ClientLeafClosed -= OnConnectionKeeperLeafClose;
                _connectionKeeper.Stop();
                Offlined?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Re-raises the keeper's offline report as this provider's Offlined, with this provider as
        /// the sender.
        /// </summary>
        private void OnOfflined(object sender, EventArgs e)
        {
            Offlined?.Invoke(this, e);
            Logger.WriteLineInfo($"Connection keeper offline ");
        }

        /// <summary>
        /// 停止Connection Keeper
        /// </summary>
        internal void StopConnectionKeeper()
        {
            // Does nothing when no keeper exists. Otherwise it detaches the handlers before Stop
            // and clears the field, so a second call also does nothing.
            if (_connectionKeeper != null)
            {
                _connectionKeeper.Offlined -= OnOfflined;
                _connectionKeeper.ClientLeafClosed -= OnConnectionKeeperLeafClose;
                _connectionKeeper?.Stop();
                _connectionKeeper = null;
            }
        }

        public abstract void Dispose();
        public event EventHandler Offlined;
        /// <summary>
        /// 获取到视频的通知
        /// </summary>
        public event EventHandler<ConsultationVideoFrameData> VideoFrameArrived;
    }
    #region vCloud Video Provider

    /// <summary>
    /// RTC视频帧 获取者
    /// </summary>
    public class RtcVideoProvider : VideoProvider
    {
        /// <summary>
        /// 视频帧 获取者
        /// </summary>
        public RtcVideoProvider(ConsultationMemberInfo consultationMemberInfo)
            : base(consultationMemberInfo)
        {
        }

        /// <summary>
        /// Only the keeper is released, because this RTC provider owns no player or publisher.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            StopConnectionKeeper();
            _disposed = true;
        }
    }

    #endregion



    #region RTMP Video Provider

    //拉取RTMP流帧者
    public class RtmpVideoProvider : VideoProvider
    {
        private IRtmpPlayer _smartPlayer;
        /// <summary>
        /// Applied once to the new player's Buffer before playback is scheduled.
        /// </summary>
        private int _videoBufferSize = 300; //默认值
        /// <summary>
        /// Lets CloseSmartPlayer stop the delayed Play from running after disposal; it is read and
        /// written only under _locker.
        /// </summary>
        private bool _isClosed = false;
        private readonly object _locker = new object();
        public RtmpVideoProvider(ConsultationMemberInfo consultationMemberInfo) : base(consultationMemberInfo)
        {
            CreateSmartPlayer(consultationMemberInfo.PullRtmpUrl);
        }

        private void CreateSmartPlayer(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                _smartPlayer = CrossPlatformHelper.Instance.RtmpPlayerCreator
                    .CreateLivePlayer(url);
                _smartPlayer.Buffer = _videoBufferSize;
                _smartPlayer.VideoFrameReceived += OnVideoFrameReceived;

                // Play runs on a thread-pool task 3000 ms after creation, and only if
                // CloseSmartPlayer has not set _isClosed by then. With an empty URL there is no
                // player, so no frames are raised.
                Task.Run(async () =>
                {
                    await Task.Delay(3000);
                    lock (_locker)
                    {
                        if (!_isClosed)
                        {
                            _smartPlayer.Play();
                        }
                    }
                });
            }
        }
        /// <summary>
        /// Marks the player closed under the lock first, so the pending start has either already
        /// finished Play or will skip it. The handler is then detached and the player stopped and
        /// dropped.
        /// </summary>
        private void CloseSmartPlayer()
        {
            if (_smartPlayer != null)
            {
                lock (_locker)
                {
                    _isClosed = true;
                }
                _smartPlayer.VideoFrameReceived -= OnVideoFrameReceived;
                _smartPlayer.Stop();
                _smartPlayer = null;
            }
        }

        private void OnVideoFrameReceived(object sender, CPVideoFrameData e)
        {
            UpdateFrame(e);
        }

        ~RtmpVideoProvider()
        {
        }

        /// <summary>
        /// Closes the player before the keeper, and the _disposed check turns repeat calls into
        /// no-ops.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            CloseSmartPlayer();
            StopConnectionKeeper();
            _disposed = true;
        }
    }

    //推送RTMP流帧者
    public class RtmpVideoPusher : VideoProvider
    {
        private CPVideoFrameData _videoFrameData;
        private IRtmpPusherV2 _smartPublisher;

        /// <summary>
        /// Publishes a fixed 640x480 output of the given camera, with the given microphone, to the
        /// member's PushUrl. Unlike RtmpVideoPusherV2, it has no push-only option and always
        /// forwards captured images as frames.
        /// </summary>
        public RtmpVideoPusher(ConsultationMemberInfo consultationMemberInfo, string videoDeviceId, string micDeviceId) : base(consultationMemberInfo)
        {
            CPVideoDeviceOutputInfo cpVideoDeviceOutputInfo = new CPVideoDeviceOutputInfo()
            {
                VideoDeviceId = videoDeviceId,
                IdForServer = "",
                VideoDeviceSourceType = EnumVideoDeviceSourceType.Camera,
                OutputWidth = 640,
                OutputHeight = 480,
                Category = EnumLiveChannelCategory.ConsultationPerson
            };

            _smartPublisher = CrossPlatformHelper.Instance.RtmpPusherCreator.CreateLivePusherV2(cpVideoDeviceOutputInfo, consultationMemberInfo.PushUrl, micDeviceId, 640, 480); _smartPublisher.ImageFrameReceived += OnImageFrameReceived;
            _smartPublisher.Start();
        }
        ~RtmpVideoPusher()
        {
        }

        /// <summary>
        /// Detaches the image handler, then stops, disposes and drops the publisher before stopping
        /// the keeper. The null check lets SetMute and SwitchCamera be called afterwards with no
        /// effect.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            if (_smartPublisher != null)
            {
                _smartPublisher.ImageFrameReceived -= OnImageFrameReceived;
                _smartPublisher.Stop();
                _smartPublisher.Dispose();
                _smartPublisher = null;
            }
            StopConnectionKeeper();
            _disposed = true;
        }

        /// <summary>
        /// One frame object and array are reused, and a new e.Size array is allocated only on the
        /// first image or when width or height changes. For example, 640x480 images share one array
        /// until a 1280x720 image arrives, and that size is then kept. Each copy overwrites the
        /// previous frame's bytes before handlers run.
        /// </summary>
        private void OnImageFrameReceived(object sender, ImageFrameData e)
        {
            if (_videoFrameData == null)
            {
                _videoFrameData = new CPVideoFrameData(e.Width, e.Height, new byte[e.Size]);
            }
            else if (_videoFrameData.Height != e.Height || _videoFrameData.Width != e.Width)
            {
                _videoFrameData.Height = e.Height;
                _videoFrameData.Width = e.Width;
                _videoFrameData.Data = new byte[e.Size];
            }
            System.Runtime.InteropServices.Marshal.Copy(e.Data, _videoFrameData.Data, 0, e.Size);
            UpdateFrame(_videoFrameData);
        }

        /// <summary>
        /// Forwarded to the publisher, and ignored once Dispose has cleared it.
        /// </summary>
        public void SetMute(bool isMute)
        {
            _smartPublisher?.SetMute(isMute);
        }

        public void SwitchCamera()
        {
            _smartPublisher?.SwitchCamera();
        }
    }
    #endregion
}
