// Stands in for the models of Alsaren.FIS.TRTCClient.Common (the TRTC client library, not served by any registry).
using Alsaren.FIS.TRTCClient.Common.Enum;

namespace Alsaren.FIS.TRTCClient.Common.Models
{
    /// <summary>What entering a TRTC room takes: the app, the room, the user and its sign, the devices, and the terminal whose
    /// pictures the room carries.</summary>
    public class TRTCRoomInfo
    {
        public uint AppId { get; set; }

        public string UserSig { get; set; }

        public string UserId { get; set; }

        public uint RoomId { get; set; }

        public string VideoDeviceId { get; set; }

        public string MicDeviceId { get; set; }

        public string SpeakerDeviceId { get; set; }

        public bool TerminalIsPushing { get; set; }

        public string TerminalId { get; set; }

        public string CameraId { get; set; }

        public bool IsMultiChannel { get; set; }

        public uint TerminalRoomId { get; set; }

        public bool IsLiveMode { get; set; }

        public bool IsOldServerMode { get; set; }

        public EnumLiveChannelCategory Category { get; set; }
    }
}
