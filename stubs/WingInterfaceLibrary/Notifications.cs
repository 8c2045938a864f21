// Stands in for the notification classes of WingInterfaceLibrary (the vCloud V2 interface library, not served by any
// registry): what the server pushes on the notification WebSocket, parsed by FISWebSocket with Newtonsoft.Json.
namespace WingInterfaceLibrary.Notifications
{
    public class DeviceControlledParametersNotification
    {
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
    }

    public class StartLiveToDeviceNotification
    {
    }

    public class CloseLiveToDeviceNotification
    {
    }

    public class ModifyDeviceMergedVideoSizeNotification
    {
    }
}

namespace WingInterfaceLibrary.Notifications.Consultation
{
    public class StartConsolutionHeartRateToDeviceNotification
    {
    }

    public class CloseConsolutionHeartRateToDeviceNotification
    {
    }
}

namespace WingInterfaceLibrary.Notifications.Education
{
    public class StartEducationHeartRateToDeviceNotification
    {
    }

    public class CloseCourseHeartRateToDeviceNotification
    {
    }
}

namespace WingInterfaceLibrary.Notifications.Remote
{
    public class PushDevicePatchToDeviceNotification
    {
    }

    public class GetRemoteLogToDeviceNotification
    {
    }

    public class CancelLogDownloadNotification
    {
    }

    public class DevicePrinterRequestNotification
    {
    }

    public class SendCommandToDeviceNotification
    {
    }

    public class RestartDeviceNotification
    {
    }

    public class ApplyProbeApplicationSettingNotification
    {
    }
}
