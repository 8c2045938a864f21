// Stands in for the request classes of WingInterfaceLibrary (the vCloud V2 interface library, not served by any registry),
// in the namespaces the SDK imports them from; members as the SDK's code sets them.
using System.Collections.Generic;
using WingInterfaceLibrary.DTO.Device;

namespace WingInterfaceLibrary.Request
{
    public class TokenRequest
    {
    }
}

namespace WingInterfaceLibrary.Request.Device
{
    public class ConnectRequest
    {
    }

    public class SetDeviceIsEncryptedShowRequest
    {
    }

    public class CreateLiveRoomInfoRequest
    {
    }

    public class ReportLiveStateRequest
    {
    }

    public class GetBrandsRequest
    {
    }

    public class GetModelsRequest
    {
    }

    public class SyncBrandModelOutputConfigRequest
    {
    }

    public class GetDeviceRequest
    {
    }

    public class UploadDevicePrinterRequest
    {
        public List<DevicePrinterParameterDTO> DevicePrinterList { get; set; }
    }
}

namespace WingInterfaceLibrary.Request.Remote
{
    public class ControlDeviceResponseRequest
    {
    }

    public class RemoteConnectStautsRequest
    {
    }

    public class RemoteConnectHeartRateRequest
    {
    }

    public class UploadDeviceDownloadPatchProgressToUserRequest
    {
    }

    public class RemoteLogResponseRequest
    {
    }

    public class SendControlParameterByDeviceRequest
    {
    }

    public class SendResultToClientRequest
    {
    }

    public class GetResultFromServerRequest
    {
    }

    public class DeivceCancelLogDownloadRequest
    {
    }

    public class GetControlParametersRequest
    {
    }

    public class ProbeApplicationSettingResultRequest
    {
    }
}

namespace WingInterfaceLibrary.Request.Examine
{
    public class CreateExaminfoRequest
    {
    }

    public class UploadExamDataRequest
    {
    }

    public class DeviceFinishExamRequest
    {
    }

    public class QueryExamListRequest
    {
    }

    public class QueryExamInfoRequest
    {
    }
}

namespace WingInterfaceLibrary.Request.Organization
{
    public class GetUserOrganizationSettingRequest
    {
    }
}

namespace WingInterfaceLibrary.Request.FastestServer
{
    public class QueryServerInfoRequest
    {
    }
}

namespace WingInterfaceLibrary.Request.Storage
{
    public class FileServiceRequest
    {
    }

    public class CheckStorageRequest
    {
    }
}

namespace WingInterfaceLibrary.Request.Report
{
    public class GetDeviceExamReportsRequest
    {
    }

    public class SaveUltrasonicReportRequest
    {
    }
}

namespace WingInterfaceLibrary.Request.Upgrade
{
    public class GetUpgradeInfoRequest
    {
    }
}

namespace WingInterfaceLibrary.Request.User
{
    public class GetOrganizationByCodeRequest
    {
    }

    public class GetPackageByUniquedCodeRequest
    {
    }

    public class GetUserInfoRequest
    {
    }
}

namespace WingInterfaceLibrary.Request.Education
{
    public class LiveHeartRateRequest
    {
        public string LiveCode { get; set; }
    }
}

namespace WingInterfaceLibrary.ResearchEdition
{
    public class GetDeviceResearchProjectListRequest
    {
    }

    public class ResearchProjectBaseDTO
    {
    }
}
