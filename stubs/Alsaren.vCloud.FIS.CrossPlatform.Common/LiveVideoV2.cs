// Stands in for the V2 live video of Alsaren.vCloud.FIS.CrossPlatform.Common (not served by any registry): the V2 pushers and
// their creator, the channel states, the real-time capture of the main channel, the live status that the consultation reads,
// the scan camera's frames and the whiteboard strokes. Plain stand-ins (DESIGN.md, "Devices and media"): a pusher pushes the
// generated picture of each channel it was given a device and an address for (RTC: room and sign; RTMP: url), reports it
// Pushing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.FIS.TRTCClient.Common.Models;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using WingInterfaceLibrary.Enum;

namespace Alsaren.vCloud.FIS.CrossPlatform.Common
{
    public partial class CommonParameter
    {
        /// <summary>The machine's unique code (set by the host).</summary>
        public string MachineId { get; set; }
    }

    public partial class CrossPlatformHelper
    {
        public LiveVideoPusherCreatorV2 LiveVideoPusherCreatorV2 { get; } = new LiveVideoPusherCreatorV2();

        public StrokeHelper StrokeHelper { get; } = new StrokeHelper();
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Enum
{
    /// <summary>What a push heart rate keeps alive: a consultation (LiveConsultation) or a live course (Education, LiveCode).</summary>
    public enum EnumHeartRateType
    {
        Consultation,
        LiveConsultation = Consultation,
        Education,
        LiveCode = Education
    }

    /// <summary>The V2 channel state under the name the self-test reads (one value with DeviceLiveStateEnum's).</summary>
    public static class EnumDeviceLiveState
    {
        public const DeviceLiveStateEnum Pushing = DeviceLiveStateEnum.Pushing;
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface
{
    /// <summary>A V2 pusher: one stream per channel of the extended data that has a device.</summary>
    public interface ILiveVideoPusherV2 : IDisposable
    {
        event EventHandler<ChannelStateEventArgsV2> ChannelStateChanged;

        bool StartPusher(IExtendedData extendedData, List<CPVideoDeviceOutputInfo> devices);

        bool StopPusher();

        void SetMute(bool isMute);

        void SwitchMic(string micId);

        bool StartSpeedTest(uint appId, string userId, string userSign);
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo
{
    public enum EnumFailReasonForNullBase64Data
    {
        None,
        RealTimeCaptureNotStart,
        ManagerReturnNull,
        ChannelDoesNotExist
    }

    /// <summary>A JPEG picture in base64, or why there is none.</summary>
    public class CPBase64ImageData
    {
        public int Width { get; }

        public int Height { get; }

        public string Base64Data { get; }

        public EnumFailReasonForNullBase64Data FailReason { get; }

        public CPBase64ImageData(int width, int height, string base64Data, EnumFailReasonForNullBase64Data failReason)
        {
            Width = width;
            Height = height;
            Base64Data = base64Data;
            FailReason = failReason;
        }
    }

    public class ChannelStateEventArgsV2 : EventArgs
    {
        public EnumLiveChannelCategory Category { get; }

        public DeviceLiveStateEnum State { get; }

        public ChannelStateEventArgsV2(EnumLiveChannelCategory category, DeviceLiveStateEnum state)
        {
            Category = category;
            State = state;
        }
    }

    /// <summary>The V2 live status; the real-time capture keeps the main channel's last frame (and, while recording, each
    /// frame) as the capturers and pushers deliver it.</summary>
    public partial class LiveVideoStatusChecker
    {
        private readonly object _captureLocker = new object();
        private readonly Queue<CPVideoFrameData> _recordImages = new Queue<CPVideoFrameData>();
        private CPVideoFrameData _captureImage;

        /// <summary>Raised (by the V2 pusher's owner) when the push of this machine stopped.</summary>
        public EventHandler CurrentMachineConsultationStopPushingEvent;

        public event EventHandler<CPRemoteVideoFrameData> RemoteVideoFrameDataEvent;

        public bool IsRealTimeCapturing { get; set; }

        public bool IsRecording { get; private set; }

        public bool IsConsultationLiving { get; set; }

        public bool IsEducationLiving { get; set; }

        public string CurrentConsultationCode { get; set; }

        /// <summary>This machine pushes its live video in a consultation: the consultation goes through that push.</summary>
        public bool IsConsultationInLiveVideo => IsPushing && IsConsultationLiving;

        public bool IsConsultationLivingInCurrentMachine { get; set; }

        public TRTCRoomInfo TRTCRoomInfo { get; set; }

        public CPVideoFrameData GetCaptureImage()
        {
            lock (_captureLocker)
            {
                return _captureImage;
            }
        }

        /// <summary>Records the main channel's frames from now on; false when nothing is captured or a record runs.</summary>
        public bool StartRecord()
        {
            lock (_captureLocker)
            {
                if (!IsRealTimeCapturing || IsRecording)
                {
                    return false;
                }
                _recordImages.Clear();
                return IsRecording = true;
            }
        }

        /// <summary>The next recorded frame, null when none waits.</summary>
        public CPVideoFrameData GetRecordImage()
        {
            lock (_captureLocker)
            {
                return _recordImages.Count > 0 ? _recordImages.Dequeue() : null;
            }
        }

        public void StopRecord()
        {
            lock (_captureLocker)
            {
                IsRecording = false;
            }
        }

        public void ClearImageCache()
        {
            lock (_captureLocker)
            {
                _captureImage = null;
                _recordImages.Clear();
            }
        }

        internal void OnMainChannelFrame(object sender, ImageFrameData frame)
        {
            if (!IsRealTimeCapturing)
            {
                return;
            }
            var data = new byte[frame.Size];
            Marshal.Copy(frame.Data, data, 0, frame.Size);
            lock (_captureLocker)
            {
                _captureImage = new CPVideoFrameData(frame.Width, frame.Height, data);
                if (IsRecording)
                {
                    _recordImages.Enqueue(_captureImage);
                }
            }
        }
    }

    /// <summary>The frames of the terminal's cameras (the scan camera) while they are pushed.</summary>
    public class ScanCameraCacheHelper
    {
        public static ScanCameraCacheHelper Instance { get; } = new ScanCameraCacheHelper();

        public event EventHandler<CPVideoFrameData> ScanCameraVideoFrameDataArrived;

        internal void OnCameraFrame(object sender, ImageFrameData frame)
        {
            var handler = ScanCameraVideoFrameDataArrived;
            if (handler != null)
            {
                var data = new byte[frame.Size];
                Marshal.Copy(frame.Data, data, 0, frame.Size);
                handler(this, new CPVideoFrameData(frame.Width, frame.Height, data));
            }
        }
    }

    /// <summary>Pushes each channel of the extended data that has a device of its category, at the channel's size; the main
    /// channel feeds the real-time capture, the cameras the scan camera; the preview shows one pushed channel.</summary>
    public class PusherV2 : PusherBase, ILiveVideoPusherV2
    {
        private readonly object _locker = new object();
        private readonly bool _isRtc;
        private readonly Dictionary<EnumLiveChannelCategory, Capturer> _channels = new Dictionary<EnumLiveChannelCategory, Capturer>();

        public event EventHandler<ChannelStateEventArgsV2> ChannelStateChanged;

        public PusherV2(bool isRtc)
        {
            _isRtc = isRtc;
        }

        public bool StartPusher(IExtendedData extendedData, List<CPVideoDeviceOutputInfo> devices)
        {
            var rtc = extendedData as RtcExtendedData;
            var users = _isRtc ? rtc?.UserInfos.Where(u => rtc.AppId != 0 && rtc.RoomId != 0 && !string.IsNullOrEmpty(u.UserSign)).Cast<LiveUserInfo>()
                : (extendedData as RtmpExtendedData)?.UserInfos.Where(u => !string.IsNullOrEmpty(u.Url));
            if (users == null)
            {
                return false;
            }
            lock (_locker)
            {
                foreach (var user in users)
                {
                    var device = devices?.FirstOrDefault(d => d.Category == user.Category);
                    if (device == null || _channels.ContainsKey(user.Category))
                    {
                        continue;
                    }
                    var category = user.Category;
                    var capturer = new Capturer(device.VideoDeviceId, user.Width, user.Height, (user as RtcUserInfo)?.FrameRate ?? 15);
                    capturer.ImageFrameReceived += (s, e) =>
                    {
                        // A device reports its channel once it has entered its room: with its first pushed frame.
                        if (capturer.FrameCount == 1)
                        {
                            Task.Run(() => ChannelStateChanged?.Invoke(this, new ChannelStateEventArgsV2(category, DeviceLiveStateEnum.Pushing)));
                        }
                        OnFramePushed(category, e);
                    };
                    capturer.ImageFrameReceived += category == EnumLiveChannelCategory.Main ? LiveVideoStatusChecker.Instance.OnMainChannelFrame
                        : ScanCameraCacheHelper.Instance.OnCameraFrame;
                    _channels[category] = capturer;
                    capturer.StartCapture();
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
                    ChannelStateChanged?.Invoke(this, new ChannelStateEventArgsV2(channel.Key, DeviceLiveStateEnum.Closeing));
                }
                _channels.Clear();
                return true;
            }
        }

        public void SetMute(bool isMute)
        {
        }

        public void SwitchMic(string micId)
        {
        }

        /// <summary>A speed test enters the room anonymously: it can start when given the app, the user and the sign.</summary>
        public bool StartSpeedTest(uint appId, string userId, string userSign)
        {
            return _isRtc && appId != 0 && !string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(userSign);
        }

        public void Dispose()
        {
            StopPusher();
        }
    }

    /// <summary>The stand-in pushers take any layout: merged, multi and single pushers differ only by protocol.</summary>
    public class LiveVideoPusherCreatorV2
    {
        public ILiveVideoPusherV2 CreateRTCMergePusherV2() => new PusherV2(true);

        public ILiveVideoPusherV2 CreateRTCMultiPusherV2() => new PusherV2(true);

        public ILiveVideoPusherV2 CreateRTCSinglePusherV2() => new PusherV2(true);

        public ILiveVideoPusherV2 CreateUSRTCMergePusherV2() => new PusherV2(true);

        public ILiveVideoPusherV2 CreateRTMPMergePusherV2() => new PusherV2(false);

        public ILiveVideoPusherV2 CreateRTMPMultiPusherV2() => new PusherV2(false);

        public ILiveVideoPusherV2 CreateRTMPSinglePusherV2() => new PusherV2(false);

        public ILiveVideoPusherV2 CreateUSRTMPMergePusherV2() => new PusherV2(false);
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation
{
    public class StrokePoint
    {
        public double X { get; set; }

        public double Y { get; set; }

        public StrokePoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class StrokePointList
    {
        public List<StrokePoint> StrokePoints { get; set; }
    }

    /// <summary>A user's whiteboard strokes in one color.</summary>
    public class StrokePointsInfo
    {
        public uint Color { get; set; }

        public List<StrokePointList> StrokePointLists { get; set; }

        public StrokePointsInfo(uint color, List<StrokePointList> strokePointLists)
        {
            Color = color;
            StrokePointLists = strokePointLists;
        }
    }

    public class StrokeHelper
    {
        /// <summary>The strokes as the native whiteboard reads them (the JSON of StrokePointsInfo).</summary>
        public string GetStrokeJson(List<StrokePointList> strokePointLists, uint color)
        {
            return JsonSerializer.Serialize(new StrokePointsInfo(color, strokePointLists));
        }
    }
}
