// Stands in for the V1 meeting (consultation) messages of Alsaren.vCloud.Protocol.Messages (the vCloud protocol library, not
// served by any registry): the fields that ConsultationClient, ConsultationRecipient, ConsultationIntiator, the video provider
// and the connection keeper send and read. A request is answered by the result named beside it; the others are pushes.
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.LiveTalking;

namespace Alsaren.vCloud.Protocol.Messages.Live
{
    /// <summary>The initiator asks the recipients into a new meeting about the terminal (and the consultation, if one is given);
    /// answered by StartMeetingResult. The recipients get StartMeetingNotification.</summary>
    public class StartMeetingRequest : ClientRequestMessage<StartMeetingRequest>
    {
        public string InitiatorId { get; set; }

        public List<string> RecipientIds { get; set; }

        public string TerminalId { get; set; }

        public string ConsultationId { get; set; }

        public FeatureSource FeatureSource { get; set; }

        public LoginSource Source { get; set; }

        public LanguageType ClientLanguage { get; set; }
    }

    /// <summary>State Initialized when the room is made; Members hold the initiator, the recipients join by MeetingMemberNotification.</summary>
    public class StartMeetingResult : Message<StartMeetingResult>
    {
        public LiveStates State { get; set; }

        public string ConsultationId { get; set; }

        public string RoomId { get; set; }

        public int AppId { get; set; }

        public int IntegerRoomId { get; set; }

        public LiveTalkingMode Mode { get; set; }

        public LiveProtocol LiveProtocol { get; set; }

        public List<MeetingMemberInfoMessage> Members { get; set; }

        public List<LiveTerminalMessage> LiveTerminals { get; set; }
    }

    /// <summary>The initiator withdraws a meeting no recipient has joined; answered by MeetingResult, the recipients get
    /// CancelStartMeetingNotification.</summary>
    public class CancelStartMeetingRequest : ClientRequestMessage<CancelStartMeetingRequest>
    {
        public string RoomId { get; set; }

        public string InitiatorId { get; set; }

        public bool ForceClosed { get; set; }

        public LoginSource LoginSource { get; set; }

        public LanguageType ClientLanguage { get; set; }
    }

    public class StartMeetingNotification : Message<StartMeetingNotification>
    {
        public int AppId { get; set; }

        public string RoomId { get; set; }

        public int IntegerRoomId { get; set; }

        public LiveTalkingMode Mode { get; set; }

        public LiveProtocol LiveProtocol { get; set; }

        public string InitiatorId { get; set; }

        public List<MeetingMemberInfoMessage> Members { get; set; }

        public List<LiveTerminalMessage> LiveTerminals { get; set; }
    }

    public class CancelStartMeetingNotification : Message<CancelStartMeetingNotification>
    {
    }

    public class AcceptMeetingRequest : ClientRequestMessage<AcceptMeetingRequest>
    {
        public string RoomId { get; set; }

        public string InitiatorId { get; set; }

        public string RecipientId { get; set; }

        public FeatureSource FeatureSource { get; set; }

        public LoginSource Source { get; set; }

        public LiveStates PushLiveState { get; set; }

        public LanguageType ClientLanguage { get; set; }
    }

    public class AcceptMeetingResult : Message<AcceptMeetingResult>
    {
        public LiveStates State { get; set; }
    }

    public class RejectMeetingRequest : ClientRequestMessage<RejectMeetingRequest>
    {
        public string RoomId { get; set; }

        public string RecipientId { get; set; }

        public string InitiatorId { get; set; }

        public LoginSource LoginSource { get; set; }

        public LanguageType ClientLanguage { get; set; }
    }

    public class MeetingResult : Message<MeetingResult>
    {
        public LiveStates State { get; set; }
    }

    public class ExitMeetingRequest : ClientRequestMessage<ExitMeetingRequest>
    {
        public string UserId { get; set; }

        public string RoomId { get; set; }

        public List<string> RecipientIds { get; set; }

        public LoginSource LoginSource { get; set; }

        public bool ForceClosed { get; set; }

        public LanguageType ClientLanguage { get; set; }
    }

    /// <summary>Answers ExitMeetingRequest and DestroyMeetingRoomRequest.</summary>
    public class ExitMeetingResult : Message<ExitMeetingResult>
    {
        public LiveStates State { get; set; }
    }

    public class DestroyMeetingRoomRequest : ClientRequestMessage<DestroyMeetingRoomRequest>
    {
        public string RoomId { get; set; }

        public string UserId { get; set; }
    }

    public class MeetingHangupNotification : Message<MeetingHangupNotification>
    {
        public LiveStates HangupReason { get; set; }
    }

    public class RejectMeetingNotification : Message<RejectMeetingNotification>
    {
        public string UserId { get; set; }

        public string RoomId { get; set; }
    }

    public class MuteVideoUserChangeNotification : Message<MuteVideoUserChangeNotification>
    {
        public string RoomId { get; set; }

        public List<string> MuteVideoUsers { get; set; }
    }

    public class GetLiveServiceUrlRequest : ClientRequestMessage<GetLiveServiceUrlRequest>
    {
    }

    /// <summary>Url: "host:port" of the live service that LiveHeartRateRequest goes to.</summary>
    public class GetLiveServiceUrlResult : Message<GetLiveServiceUrlResult>
    {
        public string Url { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.Chat
{
    public class ChatPendingMemberTimeoutNotification : Message<ChatPendingMemberTimeoutNotification>
    {
        public string RoomId { get; set; }

        public List<string> UserIds { get; set; }
    }

    public class ChatMemberHeartbeatStatusNotification : Message<ChatMemberHeartbeatStatusNotification>
    {
        public string RoomId { get; set; }

        public string HeartBeatMemberId { get; set; }

        public LiveStates LiveStates { get; set; }
    }

    /// <summary>Answered by ResultMessage; each recipient gets an InteractiveBoardNotification.</summary>
    public class InteractiveBoardRequest : ClientRequestMessage<InteractiveBoardRequest>
    {
        public string SubscriberId { get; set; }

        public List<string> RecipientIds { get; set; }

        public string ChatSubscriberId { get; set; }

        public string JsonData { get; set; }
    }

    /// <summary>Answered by ResultMessage; each recipient gets a ClearInteractiveBoardNotification.</summary>
    public class ClearInteractiveBoardRequest : ClientRequestMessage<ClearInteractiveBoardRequest>
    {
        public string SubscriberId { get; set; }

        public List<string> RecipientIds { get; set; }

        public string ChatSubscriberId { get; set; }
    }

    public class InteractiveBoardNotification : Message<InteractiveBoardNotification>
    {
        public string SubscriberId { get; set; }

        public string RecipientId { get; set; }

        public string ChatSubscriberId { get; set; }

        public string JsonData { get; set; }
    }

    public class ClearInteractiveBoardNotification : Message<ClearInteractiveBoardNotification>
    {
        public string RecipientId { get; set; }

        public string ChatSubscriberId { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.Account
{
    public class FindUserInfoByIdRequest : ClientRequestMessage<FindUserInfoByIdRequest>
    {
        public string AccountId { get; set; }
    }

    public class FindUserInfoByIdResult : Message<FindUserInfoByIdResult>
    {
        public string Name { get; set; }

        public string FullName { get; set; }

        public string NickName { get; set; }
    }

    /// <summary>The experts an emergency consultation asks, in order.</summary>
    public class FindSortedExpertsRequest2 : ClientRequestMessage<FindSortedExpertsRequest2>
    {
    }

    public class FindSortedExpertsResult2 : Message<FindSortedExpertsResult2>
    {
        public List<SortedExpertMessage> SortedExperts { get; set; }

        public NoExpertCause NoExpertCause { get; set; }
    }

    public class SortedExpertMessage
    {
        public string UserId { get; set; }

        public string HospitalId { get; set; }

        public int Sort { get; set; }

        public string UserName { get; set; }

        public string ShowName { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.RemoteDiagnosis
{
    /// <summary>The doctor at the device (ApplyDoctor) asks an expert (user name) for an emergency consultation.</summary>
    public class CreateAndStartEmergencyConsultationRequest : ClientRequestMessage<CreateAndStartEmergencyConsultationRequest>
    {
        public string EquCode { get; set; }

        public string ApplyDoctor { get; set; }

        public string ExpertDoctor { get; set; }
    }

    public class CreateAndStartEmergencyConsultationResult : Message<CreateAndStartEmergencyConsultationResult>
    {
        public string Id { get; set; }

        public bool IsSuccess { get; set; }
    }

    public class CancelEmergencyConsultationRequest : ClientRequestMessage<CancelEmergencyConsultationRequest>
    {
        public string ConsultationId { get; set; }

        public string ExpertId { get; set; }
    }

    public class CancelEmergencyConsultationResult : Message<CancelEmergencyConsultationResult>
    {
        public bool IsSuccess { get; set; }
    }

    public class RejectEmergencyConsultationNotification : Message<RejectEmergencyConsultationNotification>
    {
        public string Reason { get; set; }

        public string ConsultationId { get; set; }

        public string ExpertId { get; set; }
    }

    /// <summary>An expert asks the doctor logged on at the device for an emergency consultation.</summary>
    public class EmergencyConsultationRequestNotification : Message<EmergencyConsultationRequestNotification>
    {
        public string ConsultationId { get; set; }

        public string ExpertId { get; set; }

        public string ExpertName { get; set; }

        public string ExpertFullName { get; set; }
    }

    /// <summary>The doctor turns the expert's emergency request down; answered by MeetingResult (Live).</summary>
    public class RejectEmergencyConsultationRequest : ClientRequestMessage<RejectEmergencyConsultationRequest>
    {
        public string ConsultationId { get; set; }

        public string ExpertId { get; set; }

        public LanguageType ClientLanguage { get; set; }
    }
}
