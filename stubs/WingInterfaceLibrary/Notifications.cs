// Stands in for the notification classes of WingInterfaceLibrary (the vCloud V2 interface library, not served by any
// registry): what the server pushes on the notification WebSocket, parsed by FISWebSocket with Newtonsoft.Json.
using System;
using System.Collections.Generic;
using WingInterfaceLibrary.DTO.Device;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.LiveConsultation;

namespace WingInterfaceLibrary.Notifications
{
    public class DeviceControlledParameter
    {
        public string ParameterName { get; set; }

        public string ParameterType { get; set; }

        public string ParameterValue { get; set; }
    }

    public class DeviceControlledParametersNotification
    {
        public ControlDeviceParameterEnum ControlType { get; set; }

        public string ControlUserCode { get; set; }

        public List<DeviceControlledParameter> Parameters { get; set; }
    }
}

namespace WingInterfaceLibrary.Notifications.Live
{
    public class ConnectionNotification
    {
    }

    public class DisconnectNotification
    {
    }

    public class ConnectStatusToDeviceNotification
    {
        public ControlDeviceParameterEnum ControlType { get; set; }

        public TransactionTypeEnum TransactionType { get; set; }

        public string ControlUserCode { get; set; }

        public string ControlUserName { get; set; }

        public LoginSource LoginSource { get; set; }
    }

    public class StartLiveToDeviceNotification
    {
        public List<VideoDeviceOutputInfo> VideoDeviceOutputList { get; set; }

        public bool MergedChannel { get; set; }

        public int MergedVideoOutputWidth { get; set; }

        public int MergedVideoOutputHeight { get; set; }

        public int AppId { get; set; }

        public int RoomNo { get; set; }
    }

    public class CloseLiveToDeviceNotification
    {
    }

    public class ModifyDeviceMergedVideoSizeNotification
    {
        public bool MergedChannel { get; set; }

        public List<VideoDeviceDTO> VideoDeviceInfos { get; set; }
    }
}

namespace WingInterfaceLibrary.Notifications.Consultation
{
    public class StartConsolutionHeartRateToDeviceNotification
    {
        public string LiveRoomCode { get; set; }

        public int IntervalSeconds { get; set; }
    }

    public class CloseConsolutionHeartRateToDeviceNotification
    {
        public string LiveRoomCode { get; set; }
    }
}

namespace WingInterfaceLibrary.Notifications.Education
{
    public class StartEducationHeartRateToDeviceNotification
    {
        public string LiveRoomCode { get; set; }

        public int IntervalSeconds { get; set; }
    }

    public class CloseCourseHeartRateToDeviceNotification
    {
        public string LiveRoomCode { get; set; }
    }
}

namespace WingInterfaceLibrary.Notifications.Remote
{
    public class PushDevicePatchToDeviceNotification
    {
        public PushDevicePatchEnum PushEnum { get; set; }

        public string PatchCode { get; set; }

        public string DeviceType { get; set; }

        public string PatchName { get; set; }

        public List<UploadFileInfo> DeviceFileInfoList { get; set; }
    }

    public class GetRemoteLogToDeviceNotification
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }

    public class CancelLogDownloadNotification
    {
    }

    public class DevicePrinterRequestNotification
    {
        public DevicePrinterEnum SetPrinterEnum { get; set; }

        public List<DevicePrinterParameter> Parameters { get; set; }

        public DevicePrinterInfo DevicePrinter { get; set; }
    }

    public class SendCommandToDeviceNotification
    {
        public string ActionType { get; set; }

        public string ResultCode { get; set; }
    }

    public class RestartDeviceNotification
    {
    }

    /// <summary>One part of a file the server offers for download.</summary>
    public class UploadFileInfo
    {
        public string FileUrl { get; set; }

        public int PartNum { get; set; }
    }

    public class DevicePrinterParameter
    {
        public DevicePrinterParameterEnum SetPrinterEnum { get; set; }

        public string ParameterValue { get; set; }
    }

    /// <summary>The printer driver to install: its file parts and the printer models it serves.</summary>
    public class DevicePrinterInfo
    {
        public string Name { get; set; }

        public string DriveModelName { get; set; }

        public List<string> PrinterModels { get; set; }

        public List<UploadFileInfo> FileUploadInfoList { get; set; }
    }

    public class ApplyProbeApplicationSettingNotification
    {
        public ControlDeviceParameterEnum ControlType { get; set; }
    }
}
