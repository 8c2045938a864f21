// Stands in for the V1 consultation media of Alsaren.vCloud.FIS.CrossPlatform.Common (not served by any registry): the TRTC
// room, the RTMP players and pusher, the image helper and their creators. Plain stand-ins (DESIGN.md, "Devices and media"):
// a camera is a generated picture (640x480, the consultation pushers' size, 15 fps); a room carries its members' cameras
// to the other members entered in the same room of this process; a player plays a generated 640x480 stream of its url;
// each reports only what the code told it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.FIS.TRTCClient.Common.Models;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation.Interface;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;

namespace Alsaren.vCloud.FIS.CrossPlatform.Common
{
    public partial class CrossPlatformHelper
    {
        public RtcRoomCreator RtcRoomCreator { get; } = new RtcRoomCreator();

        public RtmpPlayerCreator RtmpPlayerCreator { get; } = new RtmpPlayerCreator();

        public RtmpPusherCreator RtmpPusherCreator { get; } = new RtmpPusherCreator();

        public ImageHelperCreator ImageHelperCreator { get; } = new ImageHelperCreator();
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Enum
{
    public enum EnumTRTCRoomError
    {
        /// <summary>The room info lacks the app, the room, the user or its sign.</summary>
        InvalidParameter
    }

    /// <summary>The source of a channel: the terminal's screen or a camera, numbered as the server's VideoDeviceSourceTypeEnum
    /// (the device report carries it).</summary>
    public enum EnumVideoDeviceSourceType
    {
        Desktop,
        MainScreenAndCamera = Desktop,
        Peripheral,
        SingleCamera = Peripheral,
        Camera = Peripheral,
        Camer = Peripheral
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo
{
    /// <summary>A frame of a remote user of a room.</summary>
    public class CPRemoteVideoFrameData
    {
        public string UserId { get; set; }

        public CPVideoFrameData Data { get; set; }
    }

    /// <summary>A player began (IsPlaying) or stopped playing.</summary>
    public class CPLiveStatusData
    {
        public bool IsPlaying { get; }

        public CPLiveStatusData(bool isPlaying)
        {
            IsPlaying = isPlaying;
        }
    }

    /// <summary>The device a pusher captures and the size it pushes.</summary>
    public class CPVideoDeviceOutputInfo : ICloneable
    {
        public string VideoDeviceId { get; set; }

        public string IdForServer { get; set; }

        public EnumVideoDeviceSourceType VideoDeviceSourceType { get; set; }

        public int OutputWidth { get; set; }

        public int OutputHeight { get; set; }

        public EnumLiveChannelCategory Category { get; set; }

        public object Clone() => MemberwiseClone();

        public override string ToString() =>
            $"[{Category}:{VideoDeviceId},{IdForServer},{VideoDeviceSourceType},{OutputWidth}*{OutputHeight}]";
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface
{
    /// <summary>Pushes a camera and a mic to an RTMP url; ImageFrameReceived shows what it pushes.</summary>
    public interface IRtmpPusherV2 : IDisposable
    {
        event EventHandler<ImageFrameData> ImageFrameReceived;

        void Start();

        void Stop();

        void SetMute(bool isMute);

        void SwitchCamera();
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation.Interface
{
    public interface IRtcRoom
    {
        event EventHandler<CPVideoFrameData> LocalVideoFrameArrived;

        event EventHandler<CPRemoteVideoFrameData> RemoteVideoFrameArrived;

        event EventHandler<EnumTRTCRoomError> OnTRTCRoomEnterError;

        event EventHandler<RemoteUserLeaveRoomArgs> RemoteUserLeaveRoomArrived;

        /// <summary>A member's connection failed a handshake.</summary>
        event EventHandler TryToReconnect;

        void Enter(TRTCRoomInfo roomInfo);

        void Exit();

        void SwitchCamera();

        void Mute(bool isMute);

        void UpdateCameraId(string cameraId);
    }

    public interface IRtmpPlayer
    {
        int Buffer { get; set; }

        event EventHandler<CPVideoFrameData> VideoFrameReceived;

        event EventHandler<CPLiveStatusData> StatusChanged;

        void Play();

        void Stop();
    }

    public interface IImageHelper
    {
        EnumClientOSType OSType { get; }

        /// <summary>Splits a merged terminal frame: the terminal picture at its top left, the camera's below it.</summary>
        void SplitImageData(ref LiveDataBytes liveDataBytes, CPVideoFrameData frame, int terminalWidth, int terminalHeight,
            int cameraWidth, int cameraHeight, bool cameraEnable);
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation
{
    public class RemoteUserLeaveRoomArgs : EventArgs
    {
        public string UserId { get; }

        /// <summary>0: the user exited the room.</summary>
        public int Reason { get; }

        public RemoteUserLeaveRoomArgs(string userId, int reason)
        {
            UserId = userId;
            Reason = reason;
        }
    }

    /// <summary>The two pictures of a split terminal frame.</summary>
    public class LiveDataBytes
    {
        public byte[] TerminalData { get; set; }

        public byte[] CameraData { get; set; }
    }

    /// <summary>The generated camera of the stand-ins.</summary>
    internal static class GeneratedCamera
    {
        internal const int Width = 640;
        internal const int Height = 480;
        internal const int FrameRate = 15;

        internal static Capturer Start(string deviceId, int width, int height, EventHandler<CPVideoFrameData> frameArrived)
        {
            var capturer = new Capturer(deviceId, width, height, FrameRate);
            capturer.ImageFrameReceived += (s, e) =>
            {
                var data = new byte[e.Size];
                Marshal.Copy(e.Data, data, 0, e.Size);
                frameArrived(s, new CPVideoFrameData(e.Width, e.Height, data));
            };
            capturer.StartCapture();
            return capturer;
        }
    }

    /// <summary>A TRTC room: entered with an app, a room, a user and its sign, it shows the local camera (when one is given) and
    /// hands its frames to the other members of the room in this process as remote frames; they learn when it exits.</summary>
    public class RtcRoom : IRtcRoom
    {
        private static readonly Dictionary<uint, List<RtcRoom>> Rooms = new Dictionary<uint, List<RtcRoom>>();
        private readonly object _locker = new object();
        private TRTCRoomInfo _roomInfo;
        private Capturer _camera;

        public event EventHandler<CPVideoFrameData> LocalVideoFrameArrived;

        public event EventHandler<CPRemoteVideoFrameData> RemoteVideoFrameArrived;

        public event EventHandler<EnumTRTCRoomError> OnTRTCRoomEnterError;

        public event EventHandler<RemoteUserLeaveRoomArgs> RemoteUserLeaveRoomArrived;

        public event EventHandler TryToReconnect;

        public bool IsEntered { get; private set; }

        public void Enter(TRTCRoomInfo roomInfo)
        {
            if (roomInfo.AppId == 0 || roomInfo.RoomId == 0 || string.IsNullOrEmpty(roomInfo.UserId) || string.IsNullOrEmpty(roomInfo.UserSig))
            {
                OnTRTCRoomEnterError?.Invoke(this, EnumTRTCRoomError.InvalidParameter);
                return;
            }
            lock (Rooms)
            {
                _roomInfo = roomInfo;
                if (!Rooms.TryGetValue(roomInfo.RoomId, out var members))
                {
                    Rooms[roomInfo.RoomId] = members = new List<RtcRoom>();
                }
                members.Add(this);
                IsEntered = true;
            }
            StartCamera();
        }

        public void Exit()
        {
            StopCamera();
            List<RtcRoom> others;
            lock (Rooms)
            {
                if (!IsEntered)
                {
                    return;
                }
                IsEntered = false;
                Rooms[_roomInfo.RoomId].Remove(this);
                others = Rooms[_roomInfo.RoomId].ToList();
            }
            foreach (var other in others)
            {
                other.RemoteUserLeaveRoomArrived?.Invoke(other, new RemoteUserLeaveRoomArgs(_roomInfo.UserId, 0));
            }
        }

        public void SwitchCamera()
        {
        }

        public void Mute(bool isMute)
        {
        }

        public void UpdateCameraId(string cameraId)
        {
            StopCamera();
            _roomInfo.VideoDeviceId = cameraId;
            if (IsEntered)
            {
                StartCamera();
            }
        }

        private void StartCamera()
        {
            lock (_locker)
            {
                if (!string.IsNullOrEmpty(_roomInfo.VideoDeviceId))
                {
                    _camera = GeneratedCamera.Start(_roomInfo.VideoDeviceId, GeneratedCamera.Width, GeneratedCamera.Height, OnCameraFrame);
                }
            }
        }

        private void StopCamera()
        {
            lock (_locker)
            {
                _camera?.Dispose();
                _camera = null;
            }
        }

        private void OnCameraFrame(object sender, CPVideoFrameData frame)
        {
            LocalVideoFrameArrived?.Invoke(this, frame);
            List<RtcRoom> others;
            lock (Rooms)
            {
                others = Rooms[_roomInfo.RoomId].Where(r => r != this).ToList();
            }
            foreach (var other in others)
            {
                other.RemoteVideoFrameArrived?.Invoke(other, new CPRemoteVideoFrameData { UserId = _roomInfo.UserId, Data = frame });
            }
        }
    }

    public class RtcRoomCreator
    {
        public IRtcRoom CreateRtcRoom() => new RtcRoom();
    }

    /// <summary>Plays the stream of its url: from Play on, a generated 640x480 picture at 15 fps.</summary>
    public class RtmpPlayer : IRtmpPlayer
    {
        private readonly object _locker = new object();
        private Capturer _stream;

        public event EventHandler<CPVideoFrameData> VideoFrameReceived;

        public event EventHandler<CPLiveStatusData> StatusChanged;

        public string Url { get; }

        public int Buffer { get; set; }

        public RtmpPlayer(string url)
        {
            Url = url;
        }

        public void Play()
        {
            lock (_locker)
            {
                if (_stream != null || string.IsNullOrEmpty(Url))
                {
                    return;
                }
                _stream = GeneratedCamera.Start(Url, GeneratedCamera.Width, GeneratedCamera.Height, (s, e) => VideoFrameReceived?.Invoke(this, e));
            }
            StatusChanged?.Invoke(this, new CPLiveStatusData(true));
        }

        public void Stop()
        {
            lock (_locker)
            {
                if (_stream == null)
                {
                    return;
                }
                _stream.Dispose();
                _stream = null;
            }
            StatusChanged?.Invoke(this, new CPLiveStatusData(false));
        }
    }

    public class RtmpPlayerCreator
    {
        public IRtmpPlayer CreateLivePlayer(string url) => new RtmpPlayer(url);
    }

    /// <summary>From Start on, pushes the device's generated camera at the asked size to its url (when it has one) and shows
    /// each pushed frame.</summary>
    public class RtmpPusherV2 : IRtmpPusherV2
    {
        private readonly Capturer _camera;

        public event EventHandler<ImageFrameData> ImageFrameReceived;

        public string PushUrl { get; }

        public RtmpPusherV2(CPVideoDeviceOutputInfo outputInfo, string pushUrl, string micId, int width, int height)
        {
            PushUrl = pushUrl;
            _camera = new Capturer(outputInfo.VideoDeviceId, width, height, GeneratedCamera.FrameRate);
            _camera.ImageFrameReceived += (s, e) => ImageFrameReceived?.Invoke(this, e);
        }

        public void Start()
        {
            if (!string.IsNullOrEmpty(PushUrl))
            {
                _camera.StartCapture();
            }
        }

        public void Stop()
        {
            _camera.StopCapture();
        }

        public void SetMute(bool isMute)
        {
        }

        public void SwitchCamera()
        {
        }

        public void Dispose()
        {
            _camera.Dispose();
        }
    }

    public class RtmpPusherCreator
    {
        public IRtmpPusherV2 CreateLivePusherV2(CPVideoDeviceOutputInfo outputInfo, string pushUrl, string micId, int width, int height)
        {
            return new RtmpPusherV2(outputInfo, pushUrl, micId, width, height);
        }
    }

    /// <summary>Works on frames of 4 bytes a pixel, rows top down, as on Windows (the generated frames are laid out so on any
    /// platform); on a Mac it says Mac.</summary>
    public class ImageHelper : IImageHelper
    {
        public EnumClientOSType OSType => OperatingSystem.IsMacOS() ? EnumClientOSType.Mac : EnumClientOSType.Win;

        public void SplitImageData(ref LiveDataBytes liveDataBytes, CPVideoFrameData frame, int terminalWidth, int terminalHeight,
            int cameraWidth, int cameraHeight, bool cameraEnable)
        {
            liveDataBytes ??= new LiveDataBytes();
            liveDataBytes.TerminalData = Crop(frame, 0, terminalWidth, terminalHeight);
            liveDataBytes.CameraData = cameraEnable ? Crop(frame, terminalHeight, cameraWidth, cameraHeight) : null;
        }

        private static byte[] Crop(CPVideoFrameData frame, int top, int width, int height)
        {
            var data = new byte[width * height * 4];
            for (var row = 0; row < height; row++)
            {
                Array.Copy(frame.Data, (top + row) * frame.Width * 4, data, row * width * 4, width * 4);
            }
            return data;
        }
    }

    public class ImageHelperCreator
    {
        public IImageHelper CreateImageHelper() => new ImageHelper();
    }
}
