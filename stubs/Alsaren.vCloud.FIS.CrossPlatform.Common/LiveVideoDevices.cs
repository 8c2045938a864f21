// Stands in for the live-video devices of Alsaren.vCloud.FIS.CrossPlatform.Common (not served by any registry): capturers,
// pushers and their creators, the capture-card driver and the rainbow-image detector. Plain stand-ins (DESIGN.md, "Devices and
// media"): a capturer generates frames of the asked size at the asked rate; a pusher checks that it was given what a push needs
// (RTC: room and sign; RTMP: url), and reports the states the code waits for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Hardware;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Hardware.Cameras;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;

namespace Alsaren.vCloud.FIS.CrossPlatform.Common
{
    public partial class CrossPlatformHelper
    {
        public LiveVideoPusherCreator LiveVideoPusherCreator { get; } = new LiveVideoPusherCreator();

        public LiveVideoPusherCreatorForSonopost LiveVideoPusherCreatorForSonopost { get; } = new LiveVideoPusherCreatorForSonopost();

        public CapturerCreator CapturerCreator { get; } = new CapturerCreator();

        public HardwareDetector HardwareDetector { get; } = new HardwareDetector();

        public DriverHelper DriverHelper { get; } = new DriverHelper();
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface
{
    public interface ICapturer : IDisposable
    {
        event EventHandler<ImageFrameData> ImageFrameReceived;

        void StartCapture();

        void StopCapture();
    }

    /// <summary>The pusher of a normal terminal (screen and camera).</summary>
    public interface ILiveVideoPusher
    {
        event EventHandler<CPVideoFrameData> PreviewCameraCapured;

        event EventHandler<LiveNotificationArgs> LiveNotification;

        event EventHandler<EnumLiveStatus> StatusChanged;

        int TerminalWidth { get; }

        int TerminalHeight { get; }

        int CameraWidth { get; }

        int CameraHeight { get; }

        bool Start(CPPushConfiguration configuration);

        void Stop();

        void SetPreviewCamera(bool isShowPreview);

        void ChangeCamera(string cameraId);

        void ChangeMic(string micId);

        void SetMute(bool isMute);

        bool StartSpeedTest(uint appId, string roomId, string userSign);

        void UpdateResolution(CPPushConfiguration configuration);
    }

    /// <summary>The pusher of a Sonopost terminal: one stream per channel of the extended data.</summary>
    public interface ILiveVideoPusherForSonopost : IDisposable
    {
        event EventHandler<ChannelStateEventArgs> ChannelStateChanged;

        bool StartPusher(IExtendedData extendedData, List<CPVideoDeviceInfo> devices);

        bool StopPusher();

        void SetMute(bool isMute);
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo
{
    /// <summary>A generated capture device: from StartCapture on, a frame of Width x Height (4 bytes a pixel, one grey level
    /// that steps with each frame) every 1/frameRate s.</summary>
    public class Capturer : ICapturer
    {
        private readonly object _locker = new object();
        private readonly int _interval;
        private byte[] _frame;
        private Timer _timer;

        public event EventHandler<ImageFrameData> ImageFrameReceived;

        public string DeviceId { get; }

        public int Width { get; }

        public int Height { get; }

        public long FrameCount { get; private set; }

        public Capturer(string deviceId, int width, int height, int frameRate)
        {
            DeviceId = deviceId;
            Width = width;
            Height = height;
            _interval = 1000 / Math.Max(frameRate, 1);
        }

        public void StartCapture()
        {
            lock (_locker)
            {
                if (_timer == null && Width > 0 && Height > 0)
                {
                    _frame ??= GC.AllocateArray<byte>(Width * Height * 4, true);
                    _timer = new Timer(Capture, null, _interval, _interval);
                }
            }
        }

        public void StopCapture()
        {
            lock (_locker)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            StopCapture();
        }

        private void Capture(object state)
        {
            lock (_locker)
            {
                if (_timer == null)
                {
                    return;
                }
                Array.Fill(_frame, (byte)FrameCount);
                FrameCount++;
                ImageFrameReceived?.Invoke(this, new ImageFrameData(Marshal.UnsafeAddrOfPinnedArrayElement(_frame, 0), _frame.Length, Width, Height));
            }
        }
    }

    public class CapturerCreator
    {
        /// <summary>The capturer delivers frames of the output size; the main channel's also go to the real-time capture.</summary>
        public ICapturer CreateCapturer(string deviceId, int width, int height, int frameRate, EnumLiveChannelCategory category,
            int outputWidth, int outputHeight)
        {
            var capturer = new Capturer(deviceId, outputWidth, outputHeight, frameRate);
            if (category == EnumLiveChannelCategory.Main)
            {
                capturer.ImageFrameReceived += LiveVideoStatusChecker.Instance.OnMainChannelFrame;
            }
            return capturer;
        }
    }

    /// <summary>Pushes the terminal's screen (TerminalWidth x TerminalHeight); previews the camera, whose picture is VGA
    /// (640x480) when the data source has one.</summary>
    public class CapturePusher : ILiveVideoPusher
    {
        private const int FrameRate = 15;
        private readonly object _locker = new object();
        private readonly EnumLiveProtocol _protocol;
        private readonly Action<EnumLiveStates> _liveStateChanged;
        private EnumResolutionMode _resolution;
        private EnumPushDataSourceType _dataSourceType;
        private Capturer _screen;
        private Capturer _camera;

        public event EventHandler<CPVideoFrameData> PreviewCameraCapured;

        public event EventHandler<LiveNotificationArgs> LiveNotification;

        public event EventHandler<EnumLiveStatus> StatusChanged;

        public int TerminalWidth { get; }

        public int TerminalHeight { get; }

        public int CameraWidth => _dataSourceType != EnumPushDataSourceType.Screen && _resolution == EnumResolutionMode.VGA ? 640 : 0;

        public int CameraHeight => _dataSourceType != EnumPushDataSourceType.Screen && _resolution == EnumResolutionMode.VGA ? 480 : 0;

        public string CameraId { get; private set; }

        public bool IsPushing => _screen != null;

        public CapturePusher(EnumLiveProtocol protocol, int terminalWidth, int terminalHeight, EnumResolutionMode resolution,
            EnumPushDataSourceType dataSourceType, Action<EnumLiveStates> liveStateChanged)
        {
            _protocol = protocol;
            TerminalWidth = terminalWidth;
            TerminalHeight = terminalHeight;
            _resolution = resolution;
            _dataSourceType = dataSourceType;
            _liveStateChanged = liveStateChanged;
        }

        public bool Start(CPPushConfiguration configuration)
        {
            lock (_locker)
            {
                UpdateResolution(configuration);
                CameraId = configuration.VideoDevicePath;
                SetPreviewCamera(configuration.ShowPreviewImage);
                if (!configuration.ShouldPushData || IsPushing)
                {
                    return IsPushing;
                }
                if (_protocol == EnumLiveProtocol.Rtc ? configuration.RoomId == 0 || string.IsNullOrEmpty(configuration.UserSign)
                        : string.IsNullOrEmpty(configuration.PushUrl))
                {
                    return false;
                }
                if (_protocol == EnumLiveProtocol.Rtc)
                {
                    _liveStateChanged?.Invoke(EnumLiveStates.EnterRoom_Success);
                }
                _screen = new Capturer(configuration.TerminalId, TerminalWidth, TerminalHeight, FrameRate);
                _screen.ImageFrameReceived += OnScreenFramePushed;
                _screen.StartCapture();
                return true;
            }
        }

        /// <summary>The push is on from its first frame.</summary>
        private void OnScreenFramePushed(object sender, ImageFrameData e)
        {
            if (((Capturer)sender).FrameCount == 1)
            {
                _liveStateChanged?.Invoke(EnumLiveStates.Pushing);
                if (_protocol == EnumLiveProtocol.Rtmp)
                {
                    StatusChanged?.Invoke(this, EnumLiveStatus.Streaming);
                }
                LiveNotification?.Invoke(this, new LiveNotificationArgs(true, e.Width, e.Height));
            }
        }

        public void Stop()
        {
            lock (_locker)
            {
                SetPreviewCamera(false);
                if (_screen == null)
                {
                    return;
                }
                _screen.Dispose();
                _screen = null;
            }
            _liveStateChanged?.Invoke(EnumLiveStates.Stopped);
            LiveNotification?.Invoke(this, new LiveNotificationArgs(false, 0, 0));
        }

        public void SetPreviewCamera(bool isShowPreview)
        {
            lock (_locker)
            {
                if (isShowPreview && _camera == null)
                {
                    _camera = new Capturer(CameraId, CameraWidth, CameraHeight, FrameRate);
                    _camera.ImageFrameReceived += (s, e) =>
                    {
                        var data = new byte[e.Size];
                        Marshal.Copy(e.Data, data, 0, e.Size);
                        PreviewCameraCapured?.Invoke(this, new CPVideoFrameData(e.Width, e.Height, data));
                    };
                    _camera.StartCapture();
                }
                else if (!isShowPreview && _camera != null)
                {
                    _camera.Dispose();
                    _camera = null;
                }
            }
        }

        public void ChangeCamera(string cameraId)
        {
            lock (_locker)
            {
                CameraId = cameraId;
                if (_camera != null)
                {
                    SetPreviewCamera(false);
                    SetPreviewCamera(true);
                }
            }
        }

        /// <summary>
        /// The microphone id is ignored: this stub captures no audio, so nothing changes, whereas
        /// the library's pusher switches to the given microphone.
        /// </summary>
        public void ChangeMic(string micId)
        {
        }

        /// <summary>
        /// The mute flag is ignored: this stub pushes no audio, whereas the library's pusher mutes
        /// or unmutes its microphone.
        /// </summary>
        public void SetMute(bool isMute)
        {
        }

        /// <summary>A speed test enters the room anonymously: it can start when given the app, the room and the sign.</summary>
        public bool StartSpeedTest(uint appId, string roomId, string userSign)
        {
            return appId != 0 && !string.IsNullOrEmpty(roomId) && !string.IsNullOrEmpty(userSign);
        }

        public void UpdateResolution(CPPushConfiguration configuration)
        {
            _resolution = configuration.Resolution;
            _dataSourceType = configuration.PushDataSourceType;
        }
    }

    public class LiveVideoPusherCreator
    {
        public ILiveVideoPusher CreateRtcPusher(uint roomId, string terminalId, string userSign, EnumResolutionMode resolution,
            EnumPushDataSourceType pushDataSourceType, int width, int height, Action<EnumLiveStates> liveStateChanged = null)
        {
            return new CapturePusher(EnumLiveProtocol.Rtc, width, height, resolution, pushDataSourceType, liveStateChanged);
        }

        /// <summary>The camera's resolution and the data source come with UpdateResolution or Start.</summary>
        public ILiveVideoPusher CreateRtmpPusher(string terminalId, int width, int height, Action<EnumLiveStates> liveStateChanged = null)
        {
            return new CapturePusher(EnumLiveProtocol.Rtmp, width, height, default, default, liveStateChanged);
        }
    }

    /// <summary>Base of the Sonopost pushers: the preview shows the frames pushed on one channel.</summary>
    public abstract class PusherBase
    {
        private EnumLiveChannelCategory? _previewCategory;

        public event EventHandler<ImageFrameData> PreviewImageReceived;

        public void StartPreview(EnumLiveChannelCategory category)
        {
            _previewCategory = category;
        }

        public void StopPreview()
        {
            _previewCategory = null;
        }

        protected void OnFramePushed(EnumLiveChannelCategory category, ImageFrameData frame)
        {
            if (_previewCategory == category)
            {
                PreviewImageReceived?.Invoke(this, frame);
            }
        }
    }

    /// <summary>Pushes each channel of the extended data that has an enabled, available device, at the channel's size and the
    /// device's frame rate; reports each channel's state.</summary>
    public class SonopostPusher : PusherBase, ILiveVideoPusherForSonopost
    {
        private readonly object _locker = new object();
        private readonly bool _isRtc;
        private readonly Dictionary<EnumLiveChannelCategory, Capturer> _channels = new Dictionary<EnumLiveChannelCategory, Capturer>();

        public event EventHandler<ChannelStateEventArgs> ChannelStateChanged;

        public SonopostPusher(bool isRtc)
        {
            _isRtc = isRtc;
        }

        public bool StartPusher(IExtendedData extendedData, List<CPVideoDeviceInfo> devices)
        {
            var rtc = extendedData as RtcExtendedData;
            var users = _isRtc ? rtc?.UserInfos.Where(u => rtc.RoomId != 0 && !string.IsNullOrEmpty(u.UserSign)).Cast<LiveUserInfo>()
                : (extendedData as RtmpExtendedData)?.UserInfos.Where(u => !string.IsNullOrEmpty(u.Url));
            if (users == null)
            {
                return false;
            }
            lock (_locker)
            {
                foreach (var user in users)
                {
                    var device = devices?.FirstOrDefault(d => d.Category == user.Category && d.IsEnable && d.IsAvailable);
                    if (device == null || _channels.ContainsKey(user.Category))
                    {
                        continue;
                    }
                    var category = user.Category;
                    var capturer = new Capturer(device.Id, user.Width, user.Height, device.FrameRate);
                    capturer.ImageFrameReceived += (s, e) => OnFramePushed(category, e);
                    _channels[category] = capturer;
                    if (_isRtc)
                    {
                        ChannelStateChanged?.Invoke(this, new ChannelStateEventArgs(category, EnumLiveStates.EnterRoom_Success));
                    }
                    capturer.StartCapture();
                    ChannelStateChanged?.Invoke(this, new ChannelStateEventArgs(category, EnumLiveStates.Pushing));
                }
                return _channels.Count > 0;
            }
        }

        public bool StopPusher()
        {
            lock (_locker)
            {
                foreach (var channel in _channels)
                {
                    channel.Value.Dispose();
                    ChannelStateChanged?.Invoke(this, new ChannelStateEventArgs(channel.Key, EnumLiveStates.Stopped));
                }
                _channels.Clear();
                return true;
            }
        }

        /// <summary>
        /// The mute flag is ignored here as well, since these channels carry only generated video
        /// and no audio is pushed.
        /// </summary>
        public void SetMute(bool isMute)
        {
        }

        public void Dispose()
        {
            StopPusher();
        }
    }

    /// <summary>The stand-in pushers take any layout: merged, multi and single pushers differ only by protocol.</summary>
    public class LiveVideoPusherCreatorForSonopost
    {
        public ILiveVideoPusherForSonopost CreateRTMPMergePusher() => new SonopostPusher(false);

        public ILiveVideoPusherForSonopost CreateRTMPMultiPusher() => new SonopostPusher(false);

        public ILiveVideoPusherForSonopost CreateRTMPSinglePusher() => new SonopostPusher(false);

        public ILiveVideoPusherForSonopost CreateRTCMergePusher() => new SonopostPusher(true);

        public ILiveVideoPusherForSonopost CreateRTCMultiPusher() => new SonopostPusher(true);

        public ILiveVideoPusherForSonopost CreateRTCSinglePusher() => new SonopostPusher(true);
    }

    /// <summary>Detects the rainbow (test-pattern) picture of a capture card and pauses the live parts while it shows
    /// (IsPaused). The generated frames never show it, so the stand-in only tells whether it detects.</summary>
    public class RainbowImageDetector
    {
        public static RainbowImageDetector Instance { get; } = new RainbowImageDetector();

        public event EventHandler<bool> IsPaused;

        public bool IsDetecting { get; private set; }

        public void SetIntervalTime(int beforeDisableIntervalTime, int beforeEnableIntervalTime, int afterEnableIntervalTime, int scanIntervalTime)
        {
        }

        public void StartDetect()
        {
            IsDetecting = true;
        }

        public void StopDetect()
        {
            IsDetecting = false;
        }
    }
}
