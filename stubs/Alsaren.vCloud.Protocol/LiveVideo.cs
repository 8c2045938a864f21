// Stands in for the V1 live-video messages of Alsaren.vCloud.Protocol.Messages (the vCloud protocol library, not served by any
// registry): the fields that LiveVideo, LiveClient, LiveVideoForSonopost, the Sonopost pusher and the push heart-rate keeper
// send and read.
using System.Collections.Generic;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Client.Live
{
    /// <summary>The server starts a live push of a normal terminal.</summary>
    public class StartLiveNotification : Message<StartLiveNotification>
    {
        public LiveProtocol LiveProtocol { get; set; }

        public string TerminalId { get; set; }

        public int IntegerRoomId { get; set; }

        public string TerminalPushUrl { get; set; }

        public string LiveServiceUrl { get; set; }

        public int AppId { get; set; }

        public string UserSign { get; set; }
    }

    /// <summary>The server starts a live push of a Sonopost terminal, one entry per channel.</summary>
    public class NewStartLiveNotification : Message<NewStartLiveNotification>
    {
        public string LiveServiceUrl { get; set; }

        public LiveProtocol LiveProtocol { get; set; }

        public LiveDataMode PushLiveMode { get; set; }

        public int AppId { get; set; }

        public int IntegerRoomId { get; set; }

        public List<PushChannelMessage> PushChannels { get; set; }
    }

    public class PushChannelMessage
    {
        /// <summary>An EnumLiveChannelCategory name.</summary>
        public string Name { get; set; }

        public string Url { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public string UserId { get; set; }

        public string UserSign { get; set; }
    }

    public class CloseLiveNotification : Message<CloseLiveNotification>
    {
    }

    public class TerminalPushLiveConfigNotification : Message<TerminalPushLiveConfigNotification>
    {
        public string TerminalId { get; set; }

        public LiveDataMode PushLiveMode { get; set; }

        public LiveProtocol LiveProtocol { get; set; }
    }

    public class ChangeTerminalLiveEnabledRequest : ClientRequestMessage<ChangeTerminalLiveEnabledRequest>
    {
        public bool TerminalLiveEnabled { get; set; }

        public string TerminalName { get; set; }

        public bool CameraLiveEnabled { get; set; }
    }

    public class UpdateTerminalLiveStateRequest : ClientRequestMessage<UpdateTerminalLiveStateRequest>
    {
        public string TerminalId { get; set; }

        public EnumLiveStates State { get; set; }
    }

    public class CheckTerminalRoomRequest : ClientRequestMessage<CheckTerminalRoomRequest>
    {
        public string TerminalId { get; set; }
    }

    public class CheckTerminalRoomResult : Message<CheckTerminalRoomResult>
    {
        public bool IsExist { get; set; }
    }

    public class ChangeCameraSettingRequest : ClientRequestMessage<ChangeCameraSettingRequest>
    {
        public string TerminalId { get; set; }

        public bool IsMergeChannel { get; set; }

        public int TerminalWidth { get; set; }

        public int TerminalHeight { get; set; }

        public int CameraWidth { get; set; }

        public int CameraHeight { get; set; }
    }

    public class ChangeCameraSettingResult : Message<ChangeCameraSettingResult>
    {
        public bool IsSuccess { get; set; }
    }

    public class GetPushLiveConfigRequest : ClientRequestMessage<GetPushLiveConfigRequest>
    {
        public string TerminalId { get; set; }
    }

    public class GetPushLiveConfigResult : Message<GetPushLiveConfigResult>
    {
        public LiveDataMode PushLiveMode { get; set; }

        public LiveProtocol LiveProtocol { get; set; }

        public List<PushLiveConfigMessage> PushLiveConfigs { get; set; }
    }

    /// <summary>The recommended resolutions of one brand of capture devices.</summary>
    public class PushLiveConfigMessage
    {
        public string Brand { get; set; }

        public List<PushLiveModelConfigMessage> PushLiveModelConfigs { get; set; }
    }

    public class PushLiveModelConfigMessage
    {
        public string Model { get; set; }

        public int RecommendWidth { get; set; }

        public int RecommendHeight { get; set; }
    }

    public class NewUpdateTerminalMultiRelatedInfoRequest : ClientRequestMessage<NewUpdateTerminalMultiRelatedInfoRequest>
    {
        public string TerminalName { get; set; }

        public string Version { get; set; }

        public List<TerminalChannelInfoMessage> TerminalChannels { get; set; }
    }

    public class TerminalChannelInfoMessage
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public string Name { get; set; }

        public bool Enable { get; set; }

        public int Fps { get; set; }

        public int Bitrate { get; set; }

        public string Brand { get; set; }

        public string ModelId { get; set; }

        public EnumLiveChannelCategory Category { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.CCR
{
    /// <summary>The common OK result under the name one SDK version reads.</summary>
    public static class OK
    {
        public static ResultMessage Ok => Alsaren.IUS.Common.Network.Transfer.CCR.OK;
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Live
{
    public class GetLiveProtocolRequest : ClientRequestMessage<GetLiveProtocolRequest>
    {
    }

    public class GetLiveProtocolResult : Message<GetLiveProtocolResult>
    {
        public LiveProtocol LiveProtocol { get; set; }
    }

    public class GetLiveRoomSignRequest : ClientRequestMessage<GetLiveRoomSignRequest>
    {
        public string RoomId { get; set; }
    }

    public class GetLiveRoomSignResult : Message<GetLiveRoomSignResult>
    {
        public string UserSign { get; set; }

        public int AppId { get; set; }

        public int IntegerRoomId { get; set; }
    }

    /// <summary>Sent to the live service (a second connection) while a push lasts.</summary>
    public class LiveHeartRateRequest : ClientRequestMessage<LiveHeartRateRequest>
    {
        public string RoomId { get; set; }

        public string SubscriberId { get; set; }
    }

    public class UpdateTerminalMultiLiveStateRequest : ClientRequestMessage<UpdateTerminalMultiLiveStateRequest>
    {
        public string TerminalId { get; set; }

        public string LiveChannelName { get; set; }

        public EnumLiveStates State { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Rtc
{
    public class RtcChatRequest : ClientRequestMessage<RtcChatRequest>
    {
        public string RoomId { get; set; }

        public string SubscriberId { get; set; }

        public AccountType SubscriberType { get; set; }
    }
}
