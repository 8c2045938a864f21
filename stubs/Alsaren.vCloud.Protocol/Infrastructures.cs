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

    public enum LiveProtocol
    {
        Rtmp,
        RTMP = Rtmp,
        Http,
        Rtc,
        RTC = Rtc,
        TRTC = Rtc
    }

    public enum LiveStates
    {
        Offline,
        InLive
    }

    /// <summary>How the channels travel: merged into one picture (Normal, Merge) or side by side (SideBySide, Separate).</summary>
    public enum LiveDataMode
    {
        SingleChannel,
        MultipleChannel,
        Normal,
        Merge = Normal,
        SideBySide,
        Separate = SideBySide
    }

    public enum ClientMessageOperationType
    {
        Add,
        Remove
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
    }

    public enum QualityType
    {
    }
}
