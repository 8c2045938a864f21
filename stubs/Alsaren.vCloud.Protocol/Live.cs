// Stands in for the live messages of Alsaren.vCloud.Protocol (the vCloud protocol library, not served by any registry)
// that DTOConverter and the consultation data classes use: the V1 meeting-member notification.
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Client.LiveTalking
{
    public enum LiveTalkingMode
    {
        PcPush256,
        SingleChannel,
        TwoWay,
        VideoBroadcast
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Live
{
    /// <summary>Members and live terminals that joined or left a meeting room.</summary>
    public class MeetingMemberNotification : Message<MeetingMemberNotification>
    {
        public string RoomId { get; set; }

        public List<MeetingMemberInfoMessage> Members { get; set; }

        public List<LiveTerminalMessage> LiveTerminals { get; set; }
    }

    public class MeetingMemberInfoMessage
    {
        public MeetingRoleType RoleType { get; set; }

        public ClientMessageOperationType OperationType { get; set; }

        public string RoomId { get; set; }

        public LoginSource LoginSource { get; set; }

        public LiveStates State { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public byte[] Avatar { get; set; }

        public string UserSign { get; set; }

        public string PushUrl { get; set; }

        public string PullRtmpUrl { get; set; }

        public string PullFlvUrl { get; set; }

        public string PullHlsUrl { get; set; }

        public LiveStates PushLiveState { get; set; }
    }

    public class LiveTerminalMessage
    {
        public ClientMessageOperationType OperationType { get; set; }

        public string Id { get; set; }

        public string RoomId { get; set; }

        public int IntegerRoomId { get; set; }

        public int TerminalIntegerRoomId { get; set; }

        public LiveProtocol LiveProtocol { get; set; }

        public LiveStates State { get; set; }

        public string TerminalUrl { get; set; }

        public string CameraUrl { get; set; }

        public bool TerminalLiveEnabled { get; set; }

        public bool CameraLiveEnabled { get; set; }

        public bool IsMergeChannel { get; set; }

        public int TerminalWidth { get; set; }

        public int TerminalHeight { get; set; }

        public int CameraWidth { get; set; }

        public int CameraHeight { get; set; }

        public LiveDataMode PullDataMode { get; set; }

        public bool IsMultiChannels { get; set; }

        public List<PullChannelUrlMessage> Channels { get; set; }
    }

    public class PullChannelUrlMessage
    {
        public string RtmpUrl { get; set; }

        public string FlvUrl { get; set; }

        public string HlsUrl { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public string UserId { get; set; }

        public string Name { get; set; }

        public bool Enable { get; set; }
    }
}
