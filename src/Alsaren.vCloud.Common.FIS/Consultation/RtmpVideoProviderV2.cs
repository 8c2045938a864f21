/*
 * Three VideoProviderV2 subclasses for RTMP members: a plain provider that only owns the heartbeat
 * keeper, a player that pulls the member's PullRtmpUrl and passes each received frame to the base
 * UpdateFrame, and a pusher that publishes a local camera and microphone to PushUrl and can also
 * forward its captured images as frames. Each Dispose checks the base _disposed flag first, so a
 * repeat call does nothing. Each Dispose also releases its player or publisher and the keeper
 * before setting that flag.
 */
using System;
using System.Threading.Tasks;
using WingInterfaceLibrary.LiveConsultation;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation.Interface;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using Alsaren.vCloud.Common.FIS.LiveVideos;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    #region RTMP Video Provider

    public class RtmpVideoProviderV2 : VideoProviderV2
    {
        public RtmpVideoProviderV2(ConsultationMemberInfo consultationMemberInfo)
            : base(consultationMemberInfo)
        {
        }

        /// <summary>
        /// Only the keeper is released, because this class holds no player or publisher.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            DisposeConnectionKeeper();
            _disposed = true;
        }
    }

    //拉取RTMP流帧者
    public class RtmpVideoPlayerV2 : VideoProviderV2
    {
        private IRtmpPlayer _smartPlayer;
        /// <summary>
        /// Applied once to the new player's Buffer before playback is scheduled, so changing it
        /// afterwards does not reach a player that already exists.
        /// </summary>
        private int _videoBufferSize = 300; //默认值
        /// <summary>
        /// Written by CloseSmartPlayer and read by the delayed start task, both under _locker, so
        /// Play cannot run on a player that has already been closed.
        /// </summary>
        private bool _isClosed = false;
        private readonly object _locker = new object();
        public RtmpVideoPlayerV2(ConsultationMemberInfo consultationMemberInfo) : base(consultationMemberInfo)
        {
            CreateSmartPlayer(consultationMemberInfo.PullRtmpUrl);
        }

        private void CreateSmartPlayer(string url)
        {
            // With a null or empty URL no player is created, and this provider never raises
            // VideoFrameArrived.
            if (!string.IsNullOrEmpty(url))
            {
                _smartPlayer = CrossPlatformHelper.Instance.RtmpPlayerCreator.CreateLivePlayer(url);
                _smartPlayer.Buffer = _videoBufferSize;
                _smartPlayer.VideoFrameReceived += OnVideoFrameReceived;

                // Play runs on a thread-pool task 3000 ms after creation (Task.Delay takes
                // milliseconds). Checking _isClosed inside the lock lets a Dispose that arrives
                // during that wait cancel the start.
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
        private void CloseSmartPlayer()
        {
            if (_smartPlayer != null)
            {
                // Setting the flag under the same lock first waits for any Play already in
                // progress and blocks any later one. Only then are the handler detached and the
                // player stopped and dropped.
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

        ~RtmpVideoPlayerV2()
        {
        }

        public override void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            DisposeConnectionKeeper();
            CloseSmartPlayer();
            _disposed = true;
        }
    }

    //推送RTMP流帧者
    public class RtmpVideoPusherV2 : VideoProviderV2
    {
        private CPVideoFrameData _videoFrameData;
        private IRtmpPusherV2 _smartPublisher;

        /// <summary>
        /// Describes a fixed 640x480 camera output for the given device and starts publishing it
        /// with the given microphone to the member's PushUrl. When onlyForRtmpPushing is true no
        /// image handler is attached, so this pusher never raises VideoFrameArrived.
        /// </summary>
        public RtmpVideoPusherV2(ConsultationMemberInfo consultationMemberInfo, string videoDeviceId, string micDeviceId, bool onlyForRtmpPushing) : base(consultationMemberInfo)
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

            _smartPublisher = CrossPlatformHelper.Instance.RtmpPusherCreator.CreateLivePusherV2(cpVideoDeviceOutputInfo, consultationMemberInfo.PushUrl, micDeviceId, 640, 480);
            if(!onlyForRtmpPushing) _smartPublisher.ImageFrameReceived += OnImageFrameReceived;
            _smartPublisher.Start();
        }
        ~RtmpVideoPusherV2()
        {
        }
        /// <summary>
        /// One CPVideoFrameData and its array are reused across images, and a new e.Size array is
        /// allocated only on the first image or when width or height changes. For example, 640x480
        /// images share one array until a 1280x720 image arrives. Subscribers therefore receive the
        /// same bytes overwritten by each image and must copy them if they want to keep a frame.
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
            // Copies e.Size bytes from the image's unmanaged pointer into the managed array before
            // handlers run.
            System.Runtime.InteropServices.Marshal.Copy(e.Data, _videoFrameData.Data, 0, e.Size);
            UpdateFrame(_videoFrameData);
        }

        public override void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            //清空状态
            LiveVideoStatusChecker.Instance.IsConsultationLivingInCurrentMachine = false;

            // The image handler is detached first, then the publisher is stopped, disposed and
            // dropped. After that, SetMute and SwitchCamera do nothing through their
            // null-conditional calls.
            if (_smartPublisher != null)
            {
                _smartPublisher.ImageFrameReceived -= OnImageFrameReceived;
                _smartPublisher.Stop();
                _smartPublisher.Dispose();
                _smartPublisher = null;
            }
            DisposeConnectionKeeper();
            _disposed = true;
        }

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
