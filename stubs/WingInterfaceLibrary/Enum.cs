// Stands in for the enums of WingInterfaceLibrary.Enum (the vCloud V2 interface library, not served by any registry).
// Where the SDK's files name one value differently, both names share one value.
namespace WingInterfaceLibrary.Enum
{
    public enum AgeUnitsEnum
    {
        Year,
        YearMonth,
        Month,
        MonthWeekDay,
        Week
    }

    public enum AnimalSpeciesEnum
    {
    }

    public enum GestationalAgeOriginEnum
    {
        None,
        Manual,
        TVLMP,
        FirstCycleTVLMP,
        AID
    }

    public enum OrganizationPatientTypeEnum
    {
        PatientType,
        AnimalType
    }

    /// <summary>Also the live protocol of the server's config: VRTCMode (RTC; WebRTC, where a mic can change during the push),
    /// HPVCMode (not supported by the SDK) or RTMPMode.</summary>
    public enum TransactionStatusEnum
    {
        TransactionInit,
        TransactionSuccess,
        TransactionFailed,
        TransactionFinished,
        VRTCMode,
        WebRTC = VRTCMode,
        RTC = VRTCMode,
        HPVCMode,
        VRTC = HPVCMode,
        RTMPMode
    }

    /// <summary>An exam record's state on the server; a new record waits for its scan.</summary>
    public enum RecordStatusEnum
    {
        Init,
        WaitScan = Init,
        InProgress,
        Done,
        Finish
    }

    public enum ExamStatusEnum
    {
        Init
    }

    public enum RemedicalFileDataTypeEnum
    {
        AlsarenVidSingle,
        AlsarenVidMovie,
        ThirdVidSingle,
        ThirdVidMovie
    }

    public enum UploadFileTypeEnum
    {
        Report2d
    }

    public enum DiagnosisOrganEnum
    {
    }

    public enum ReportTypeEnum
    {
    }

    public enum UpgradePlatformEnum
    {
        Windows,
        Linux,
        Mac,
        Android
    }

    public enum UpgradeSourceTypeEnum
    {
        U50,
        Patch
    }

    /// <summary>What the server offers; the SDK reads only None (nothing to upgrade).</summary>
    public enum UpgradeTypeEnum
    {
        None,
        Normal
    }

    /// <summary>What a remote user asks of the device. Start/Refuse open a session (vCloudTerminalV2); Connect/Disconnect end it
    /// (AfterSalesV2): distinct values, since both handlers read the same notification.</summary>
    public enum ControlDeviceParameterEnum
    {
        Start,
        Refuse,
        Connect,
        Disconnect,
        ApplyProbeApplication,
        ExecuteProbeApplication,
        ExecuteApi,
        RefreshProbeApplicationSetting,
        ApplyProbeApplicationSetting,
        ApplyProbeApplicationSettingAndExit,
        ExitProbeApplicationSetting
    }

    public enum TransactionTypeEnum
    {
        AlsarenWorkOrder,
        LiveConsultation,
        AFTER_SALES
    }

    public enum PushDevicePatchEnum
    {
        PushPatchToDevice,
        CancelPushPatchToDevice
    }

    public enum DevicePrinterEnum
    {
        GetInstalledPrinters,
        SetDefautltPrinter,
        UpdatePrinterConfiguration,
        GetUninstalledPrinters,
        RefreshUninstalledPrinters,
        InstallPrinterDrive,
        DeletePrinter,
        InstallPrinterDriveProgress,
        CancelledPrinterDriver
    }

    public enum DevicePrinterParameterEnum
    {
        Name,
        PageSize,
        PageOrientation,
        IsNormalSearchType,
        IP,
        Port
    }

    public enum RemoteDeviceStateEnum
    {
        Passed,
        NotPassed,
        Failed,
        CancelledByDevice,
        CancelledByUser,
        DownloadCompletedAndInstalling,
        Abnormal
    }

    public enum PatientGenderEnum
    {
        Unknow,
        Male,
        Female
    }

    public enum AnimalGenderEnum
    {
        Unknown,
        Male,
        Female
    }

    /// <summary>The host's platform, handed on in the V2 connect request.</summary>
    public enum Platform
    {
    }

    public enum LoginSource
    {
        Agent,
        Interaction,
        AlsarenLinkProject,
        AndroidAudioPhone,
        iOSPhone
    }

    public enum LiveMemberEnum
    {
        LoginedUser,
        LiveTerminal
    }

    /// <summary>The terminal's own picture (the US screen: TerminalCamera, Desktop) or an external camera.</summary>
    public enum VideoDeviceSourceTypeEnum
    {
        TerminalCamera,
        Desktop = TerminalCamera,
        ExternalCamera
    }

    public enum DeviceLiveStateEnum
    {
        Pushing,
        Offlined,
        Closeing
    }

    public class NotificationEnum
    {
        /// <summary>
        /// The kind of a pushed notification. FISWebSocket parses by the first name of each pair, the handlers
        /// (vCloudTerminalV2, AfterSalesV2, LiveVideoV2) read the second: both name one value.
        /// </summary>
        public enum NotificationTypeEnum
        {
            ConnectionNotification,
            Connected = ConnectionNotification,
            DisconnectNotification,
            Disconnected = DisconnectNotification,
            ConnectStatusToDeviceNotification,
            ConnectStatusToDevice = ConnectStatusToDeviceNotification,
            DeviceControlledParametersNotification,
            SetDeviceControlledParameters = DeviceControlledParametersNotification,
            PushDevicePatchToDeviceNotification,
            PushDevicePatchToDevice = PushDevicePatchToDeviceNotification,
            GetRemoteLogToDeviceNotification,
            GetRemoteLogToDevice = GetRemoteLogToDeviceNotification,
            CancelLogDownloadNotification,
            CancelLogDownload = CancelLogDownloadNotification,
            DevicePrinterRequestNotification,
            PrinterRequestToDevice = DevicePrinterRequestNotification,
            SendCommandToDeviceNotification,
            SendCommandToDevice = SendCommandToDeviceNotification,
            RestartDeviceNotification,
            RestartDevice = RestartDeviceNotification,
            ApplyProbeApplicationSettingNotification,
            ApplyProbeApplicationSetting = ApplyProbeApplicationSettingNotification,
            StartLiveToDeviceNotification,
            RpcStartLiveToDevice = StartLiveToDeviceNotification,
            CloseLiveToDeviceNotification,
            RpcCloseLiveToDevice = CloseLiveToDeviceNotification,
            ModifyDeviceMergedVideoSizeNotification,
            RpcModifyDeviceMergedVideoSize = ModifyDeviceMergedVideoSizeNotification,
            StartConsolutionHeartRateToDeviceNotification,
            RpcStartConsolutionHeartRateToDevice = StartConsolutionHeartRateToDeviceNotification,
            CloseConsolutionHeartRateToDeviceNotification,
            RpcCloseConsolutionHeartRateToDevice = CloseConsolutionHeartRateToDeviceNotification,
            ChangeConsultationToDeviceNotification,
            RpcChangeConsultation = ChangeConsultationToDeviceNotification,
            StartEducationHeartRateToDeviceNotification,
            RpcStartEducationHeartRateToDevice = StartEducationHeartRateToDeviceNotification,
            CloseCourseHeartRateToDeviceNotification,
            RpcCloseCourseHeartRateToDevice = CloseCourseHeartRateToDeviceNotification
        }
    }
}
