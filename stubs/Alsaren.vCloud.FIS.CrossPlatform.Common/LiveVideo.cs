// Stands in for the live-video data of Alsaren.vCloud.FIS.CrossPlatform.Common (not served by any registry): the push
// configurations, the channel data handed to the pushers, frames, event arguments, the live status flags and the enums.
using System;
using System.Collections.Generic;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Enum
{
    public enum EnumLiveProtocol
    {
        Rtmp,
        RTMP = Rtmp,
        Rtc
    }

    /// <summary>Where the pushed data comes from (V1); how the channels travel (V2): merged by the server (MergedChannel,
    /// ServerMerge) or each on its own (MultiChannel, DoubleVideo).</summary>
    public enum EnumLiveDataMode
    {
        Normal,
        CaptureData,
        LocalFile,
        MergedChannel,
        ServerMerge = MergedChannel,
        MultiChannel,
        DoubleVideo = MultiChannel
    }

    /// <summary>V2: a merged live of one direction at 1280x720 (OneDirectional, Delay) or of two (TwoDirectional, Speed);
    /// channels apart: NoMerge, Separate.</summary>
    public enum EnumMergeType
    {
        NoMerge,
        Separate = NoMerge,
        PreviewMerge,
        OneDirectional,
        Delay = OneDirectional,
        TwoDirectional,
        Speed = TwoDirectional
    }

    public enum EnumLiveStates
    {
        Stopped,
        EnterRoom_Entering,
        EnterRoom_Success,
        Pushing
    }

    public enum EnumLivePushStatus
    {
        Inactived,
        Waiting,
        Pushing,
        Running
    }

    public enum EnumPushMode
    {
        Screen,
        Camera,
        CameraAndScreen,
        Full
    }

    public enum EnumPushDataSourceType
    {
        Screen,
        Camera,
        CameraAndScreen
    }

    public enum EnumAudioMode
    {
        Normal
    }

    /// <summary>The camera's push resolution (VGA: 640x480).</summary>
    public enum EnumResolutionMode
    {
        VGA
    }

    public enum EnumLiveStatus
    {
        Streaming
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo
{
    /// <summary>The V2 pushers are registered as RTC/RTMP Merge, Multi, Single and MergeFrontUS and looked up as the pure-merge,
    /// multi-channel and double-video pushers (with more than one channel the double-video pusher merges: the US-front merge;
    /// with one, the single).</summary>
    public enum EnumPusherType
    {
        Sonopost_Rtmp_Local_Merge,
        Sonopost_Rtmp_Local_Multi,
        Sonopost_Rtmp_Local_Single,
        Sonopost_Rtc_Local_Merge,
        Sonopost_Rtc_Local_Multi,
        Sonopost_Rtc_Local_Single,
        H264RtcPusherWithVideo,
        H264RtcPusherWithOriginalData,
        H264RtcPusherWithLocalFile,
        H264RtmpPusherWithVideo,
        H264RtmpPusherWithOriginalData,
        H264RtmpPusherWithLocalFile,
        RTCMerge,
        RtcPureMergePusher = RTCMerge,
        RTCMulti,
        RtcMultiChannelPusher = RTCMulti,
        RTCSingle,
        RtcDoubleVideoPusher1 = RTCSingle,
        RTCMergeFrontUS,
        RtcDoubleVideoPusher = RTCMergeFrontUS,
        RTMPMerge,
        RtmpPureMergePusher = RTMPMerge,
        RTMPMulti,
        RtmpMultiChannelPusher = RTMPMulti,
        RTMPSingle,
        RtmpDoubleVideoPusher1 = RTMPSingle,
        RTMPMergeFrontUS,
        RtmpDoubleVideoPusher = RTMPMergeFrontUS
    }

    /// <summary>The mode and the resolution on the command line of the multi-process pushers.</summary>
    public enum PushMode
    {
        Screen,
        Camera
    }

    public enum ResolutionMode
    {
    }

    /// <summary>The settings of a normal terminal's push (one instance per kind of push).</summary>
    public abstract class CPPushConfiguration
    {
        public string WorkingFolder { get; private set; }

        public string PushUrl { get; set; }

        public string LiveServiceUrl { get; set; }

        public EnumPushDataSourceType PushDataSourceType { get; set; }

        public EnumPushMode Mode { get; set; }

        public bool ShouldPushData { get; set; }

        public int AppId { get; set; }

        public uint RoomId { get; set; }

        public string TerminalId { get; set; }

        public string UserSign { get; set; }

        public string VideoDevicePath { get; set; }

        public string AudioDevicePath { get; set; }

        public bool ShowPreviewImage { get; set; }

        public bool IsMute { get; set; }

        public EnumAudioMode AudioMode { get; set; }

        public EnumResolutionMode Resolution { get; set; }

        public bool IsPushOnce { get; set; }

        public EnumLivePushStatus PushStatus { get; private set; }

        public void Initialize(string workingFolder)
        {
            WorkingFolder = workingFolder;
        }

        public void SetPushStatus(EnumLivePushStatus pushStatus)
        {
            PushStatus = pushStatus;
        }
    }

    public class CPCombineSmartPushConfiguration : CPPushConfiguration
    {
        public static CPCombineSmartPushConfiguration Instance { get; } = new CPCombineSmartPushConfiguration();
    }

    /// <summary>The settings of the connection self-test's push.</summary>
    public class CPTestLivePushConfiguration : CPPushConfiguration
    {
        public static CPTestLivePushConfiguration Instance { get; } = new CPTestLivePushConfiguration();

        /// <summary>A test push pushes data (the self-test never sets it).</summary>
        private CPTestLivePushConfiguration()
        {
            ShouldPushData = true;
        }
    }

    /// <summary>A capture device (camera or capture card) and the channel it feeds.</summary>
    public class CPVideoDeviceInfo : ICloneable
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int FrameRate { get; set; }

        public int Bitrate { get; set; }

        public EnumLiveChannelCategory Category { get; set; }

        public bool IsEnable { get; set; }

        public bool IsAvailable { get; set; }

        public string Brand { get; set; }

        public string ModelId { get; set; }

        public object Clone() => MemberwiseClone();

        public override string ToString() =>
            $"[{Category}:{Id},{Name},{Width}*{Height},{FrameRate}fps,{Bitrate},{IsEnable},{IsAvailable},{Brand},{ModelId}]";
    }

    /// <summary>A frame in a managed buffer (4 bytes a pixel); ImageData: the platform's picture of it, if it made one.</summary>
    public class CPVideoFrameData
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public byte[] Data { get; set; }

        public object ImageData { get; set; }

        public CPVideoFrameData(int width, int height, byte[] data)
        {
            Width = width;
            Height = height;
            Data = data;
        }
    }

    /// <summary>A frame in unmanaged memory (Size bytes at Data, 4 bytes a pixel), valid while the handler runs.</summary>
    public class ImageFrameData
    {
        public IntPtr Data { get; }

        public int Size { get; }

        public int Width { get; }

        public int Height { get; }

        public ImageFrameData(IntPtr data, int size, int width, int height)
        {
            Data = data;
            Size = size;
            Width = width;
            Height = height;
        }
    }

    public class ImageSize
    {
        public int Width { get; }

        public int Height { get; }

        public ImageSize(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>A push began (with the size of the pushed picture) or ended.</summary>
    public class LiveNotificationArgs : EventArgs
    {
        public bool IsLive { get; }

        public int Width { get; }

        public int Height { get; }

        public LiveNotificationArgs(bool isLive, int width, int height)
        {
            IsLive = isLive;
            Width = width;
            Height = height;
        }
    }

    /// <summary>What the SDK's live parts are doing now.</summary>
    public partial class LiveVideoStatusChecker
    {
        public static LiveVideoStatusChecker Instance { get; } = new LiveVideoStatusChecker();

        public bool IsPushing { get; set; }

        public bool IsPreviewing { get; set; }
    }

    /// <summary>A channel of a Sonopost push: its category and picture size.</summary>
    public abstract class LiveUserInfo
    {
        public EnumLiveChannelCategory Category { get; }

        public int Width { get; set; }

        public int Height { get; set; }

        protected LiveUserInfo(EnumLiveChannelCategory category, int width, int height)
        {
            Category = category;
            Width = width;
            Height = height;
        }
    }

    public class RtmpUserInfo : LiveUserInfo
    {
        public string Url { get; }

        public RtmpUserInfo(EnumLiveChannelCategory category, string url, int width, int height) : base(category, width, height)
        {
            Url = url;
        }
    }

    public class RtcUserInfo : LiveUserInfo
    {
        public string UserId { get; }

        public string UserSign { get; }

        public int FrameRate { get; }

        /// <summary>Without a frame rate the channel is captured at 15 fps, as the stand-in capturers do.</summary>
        public RtcUserInfo(EnumLiveChannelCategory category, string userId, string userSign, int width, int height, int frameRate = 15,
            int bitrate = 0, int minBitrate = 0) : base(category, width, height)
        {
            UserId = userId;
            UserSign = userSign;
            FrameRate = frameRate;
        }
    }

    /// <summary>What a Sonopost pusher needs besides the devices.</summary>
    public interface IExtendedData
    {
        /// <summary>"host:port" of the live service that the push heart-rate keeper talks to (V1); the live or consultation
        /// code (V2).</summary>
        string HeartRateCode { get; set; }

        EnumMergeType MergeType { get; }
    }

    public abstract class ExtendedData : IExtendedData
    {
        public string HeartRateCode { get; set; }

        public bool IsMergeChannel { get; set; }

        public EnumMergeType MergeType { get; set; }

        protected ExtendedData(string heartRateCode, string micId, bool isMute)
        {
            HeartRateCode = heartRateCode;
        }
    }

    public class RtmpExtendedData : ExtendedData
    {
        public List<RtmpUserInfo> UserInfos { get; } = new List<RtmpUserInfo>();

        public RtmpExtendedData(string heartRateCode, string micId, bool isMute) : base(heartRateCode, micId, isMute)
        {
        }
    }

    public class RtcExtendedData : ExtendedData
    {
        public List<RtcUserInfo> UserInfos { get; } = new List<RtcUserInfo>();

        public int AppId { get; set; }

        public int RoomId { get; set; }

        public RtcExtendedData(string heartRateCode, string micId, bool isMute) : base(heartRateCode, micId, isMute)
        {
        }
    }

    /// <summary>A Sonopost push starts (IsLive) or stops.</summary>
    public class LiveEventArgs : EventArgs
    {
        public bool IsLive { get; }

        public EnumLiveProtocol Protocol { get; }

        public EnumLiveDataMode PushMode { get; }

        public IExtendedData ExtendedData { get; }

        public LiveEventArgs(bool isLive, EnumLiveProtocol protocol, EnumLiveDataMode pushMode, IExtendedData extendedData)
        {
            IsLive = isLive;
            Protocol = protocol;
            PushMode = pushMode;
            ExtendedData = extendedData;
        }

        /// <summary>The form with the server's protocol and layout: the channels are captured data whatever their layout
        /// (merged or side by side, which travels in the extended data).</summary>
        public LiveEventArgs(bool isLive, LiveProtocol protocol, LiveDataMode pushMode, IExtendedData extendedData)
            : this(isLive, protocol == LiveProtocol.Rtc ? EnumLiveProtocol.Rtc : EnumLiveProtocol.Rtmp, EnumLiveDataMode.CaptureData, extendedData)
        {
        }
    }

    public class ChannelStateEventArgs : EventArgs
    {
        public EnumLiveChannelCategory Category { get; }

        public EnumLiveStates State { get; }

        public ChannelStateEventArgs(EnumLiveChannelCategory category, EnumLiveStates state)
        {
            Category = category;
            State = state;
        }
    }
}
