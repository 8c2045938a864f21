// Stands in for the enums of Alsaren.vCloud.Protocol.Infrastructures (the vCloud protocol library, not served by any registry).
// Where files of two SDK versions spell one value differently, both names share one value. Enums with no members are only
// carried through (no file names a member).
namespace Alsaren.vCloud.Protocol.Infrastructures
{
    public enum GenderType
    {
        None,
        Undefined = None,
        Male,
        Female
    }

    public enum VidType
    {
        Scan,
        PreScan,
        PostScan,
        Thumbnail,
        AlsarenVidMovie,
        ThirdVidSingle,
        ThirdVidMovie,
        RemoteNdi
    }

    public enum LoginSource
    {
        FIS,
        Sonopost_robot,
        UsW,
        Agent,
        Interaction,
        Ios,
        ThirdParty
    }

    public enum LoginType
    {
        TerminalAccount,
        整体静脉诊断仪
    }

    public enum LoginStatus
    {
        OK,
        Success = OK,
        Successful = OK,
        WrongAccount,
        Wrong_Account = WrongAccount,
        WrongPassword,
        Wrong_Password = WrongPassword,
        WrongRole,
        Duplicated
    }

    public enum LogoffStatus
    {
        OK,
        Success = OK,
        Successful = OK,
        WrongAccount,
        Wrong_Account = WrongAccount,
        WrongPassword,
        Wrong_Password = WrongPassword
    }

    public enum StorageType
    {
        Local,
        Azure,
        Qiniu
    }

    public enum DetailType
    {
        Default,
        None,
        CONNECT,
        DISCONNECT,
        SyncTaskCanceledByCloud,
        UserCancelledPrinterDriver
    }

    public enum TaskType
    {
        UPLOAD
    }

    public enum TaskStatus
    {
        WaitingReturn,
        Processing,
        FINISH,
        Completed = FINISH
    }

    public enum ProcessSource
    {
        FUMOS
    }

    public enum RemoteMaintenanceActionType
    {
    }

    public enum RemoteMaintenanceType
    {
        CustomerRequired,
        PrinterSetting,
        ProbeApplication,
        ProbeApplicationSetting,
        SystemSetting,
        RequestLog,
        TerminalScreenShot,
        PushPatchByName,
        ExecuteApi,
        UpdateMonitorRGB,
        ApplyApi,
        DevicePatch,
        DevicePrinterSetting,
        GetSystemSetting,
        LogAnalysis
    }

    public enum DevicePatchType
    {
    }

    public enum ClientOSType
    {
    }

    public enum AccountType
    {
    }

    public enum LogChannel
    {
    }

    public enum DeviceLogCategory
    {
    }

    /// <summary>Http is the V2 consultation's word (DTOConverter) for the server's protocols other than RTMP, which its video
    /// provider carries over RTC.</summary>
    public enum LiveProtocol
    {
        Rtmp,
        RTMP = Rtmp,
        Rtc,
        RTC = Rtc,
        TRTC = Rtc,
        Http = Rtc
    }

    /// <summary>The states of the files of several SDK versions, each in its own words; Meeting (the recipient's word),
    /// Consultation (the client base's) and InConsultation (the facade's) are one state, so are Undefined and Unknown, and so
    /// are Initialized (the meeting results' word) and Stream (the consultation video's: the room is up, its streams flow). V2:
    /// LiveTalking, SpeakingConsultation and PLAYING are Meeting; NONE and Free are Idle; END is Closed; Living is InLive;
    /// Preparing, AcceptConsultationRequest and BUFFERING are one.</summary>
    public enum LiveStates
    {
        Offline,
        InLive,
        Living = InLive,
        Idle,
        NONE = Idle,
        Free = Idle,
        Meeting,
        Consultation = Meeting,
        InConsultation = Meeting,
        LiveTalking = Meeting,
        SpeakingConsultation = Meeting,
        PLAYING = Meeting,
        Broadcasting,
        Closed,
        END = Closed,
        Left,
        Waiting,
        Unknown,
        Undefined = Unknown,
        Hangup,
        SelfClientOffline,
        CancelledByInitiator,
        Accepting,
        Receiving,
        Connecting,
        Initialized,
        Stream = Initialized,
        Busy,
        Error,
        Cancelled,
        Eject,
        OnlineCanRequestConsultation,
        WaitForDoctorConsultationRequestResponse,
        BeConnected,
        ParametersError,
        Preparing,
        AcceptConsultationRequest = Preparing,
        BUFFERING = Preparing,
        STOPPED,
        OK,
        Inviting,
        ListeningConsultation
    }

    /// <summary>How the channels travel: merged into one picture (Normal, Merge) or side by side (SideBySide, Separate).</summary>
    public enum LiveDataMode
    {
        SingleChannel,
        MultipleChannel,
        Normal,
        Merge = Normal,
        SideBySide,
        Separate = SideBySide,
        RtcStreamPuller
    }

    /// <summary>Remove (the clients' word) and Delete (the video providers') are one operation.</summary>
    public enum ClientMessageOperationType
    {
        Add,
        Remove,
        Delete = Remove,
        Hangup
    }

    public enum MeetingRoleType
    {
        Initiator,
        Recipient,
        Expert,
        Administrator
    }

    public enum ConsultationState
    {
        WaitForReceiving,
        Rejected,
        Transferred,
        Started,
        WaitForReportUpload
    }

    public enum FeatureSource
    {
        Consultation
    }

    /// <summary>Why the sorted expert list is empty; Unknow: it is not (use the list).</summary>
    public enum NoExpertCause
    {
        Unknow,
        OnlineExpertDoctorIsNull,
        ExpertDoctorDeficiencyOfTime,
        ExpertOfflineOrDeficiencyOfTime
    }

    public enum LanguageType
    {
        Unknown,
        ZhCn,
        EnUs,
        PtBr,
        RoRo
    }

    /// <summary>What the appointment list is filtered by (AppointmentsFilterMessage.ConvertToFilterMessage reads it).</summary>
    public interface IConsultationRecordFilter
    {
        System.DateTime StartDateTime { get; }

        System.DateTime EndDateTime { get; }

        System.Collections.Generic.IReadOnlyList<string> SuperiorHospitalIds { get; }

        System.Collections.Generic.IReadOnlyList<string> LowerHospitalIds { get; }

        string Keyword { get; }

        bool? IsCreateTime { get; }
    }

    public enum QualityType
    {
    }
}
