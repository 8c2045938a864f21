// Stands in for the request classes of WingInterfaceLibrary (the vCloud V2 interface library, not served by any registry),
// in the namespaces the SDK imports them from; members as the SDK's code sets them.
using System;
using System.Collections.Generic;
using WingInterfaceLibrary.DTO.Comment;
using WingInterfaceLibrary.DTO.Common;
using WingInterfaceLibrary.DTO.Device;
using WingInterfaceLibrary.DTO.Measure;
using WingInterfaceLibrary.DTO.Record;
using WingInterfaceLibrary.DTO.RemoteParameters;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Request;

namespace WingInterfaceLibrary.Request
{
    public class TokenRequest
    {
        public string Token { get; set; }
    }
}

namespace WingInterfaceLibrary.Request.Device
{
    public class ConnectRequest
    {
        public string DeviceUniqueCode { get; set; }

        public string Password { get; set; }

        public string DeviceModel { get; set; }

        public string DeviceType { get; set; }

        public string SoftwareVersion { get; set; }

        public string SystemVersion { get; set; }

        public string CPUModel { get; set; }

        public string SystemLanguage { get; set; }

        public string Description { get; set; }

        public string Name { get; set; }

        public string OrganizationCode { get; set; }

        public string DepartmentCode { get; set; }

        public LoginSource LoginSource { get; set; }

        public Platform Platform { get; set; }

        public string InstallVersion { get; set; }
    }

    public class SetDeviceIsEncryptedShowRequest : TokenRequest
    {
        public bool IsEncryptedShow { get; set; }
    }

    public class CreateLiveRoomInfoRequest
    {
        public string DeviceModel { get; set; }

        public string DeviceType { get; set; }

        public string DeviceUniqueCode { get; set; }

        public string SoftwareVersion { get; set; }
    }

    public class ReportLiveStateRequest : TokenRequest
    {
        public int RoomNo { get; set; }

        public DeviceLiveStateEnum LiveState { get; set; }

        public string Message { get; set; }
    }

    public class GetBrandsRequest : TokenRequest
    {
    }

    public class GetModelsRequest : TokenRequest
    {
        public string Brand { get; set; }
    }

    public class SyncBrandModelOutputConfigRequest : TokenRequest
    {
        public string Brand { get; set; }

        public string Model { get; set; }

        public string ShortCode { get; set; }
    }

    public class GetDeviceRequest : TokenRequest
    {
        public string DeviceCode { get; set; }
    }

    public class UploadDevicePrinterRequest : TokenRequest
    {
        public List<DevicePrinterParameterDTO> DevicePrinterList { get; set; }

        public string UserCode { get; set; }

        public DevicePrinterEnum SetPrinterEnum { get; set; }

        public RemoteDeviceStateEnum RemoteDeviceState { get; set; }
    }
}

namespace WingInterfaceLibrary.Request.Remote
{
    public class ControlDeviceResponseRequest : TokenRequest
    {
        public ControlDeviceParameterEnum ControlType { get; set; }

        public string UserCode { get; set; }

        public string UserName { get; set; }

        public LoginSource LoginSource { get; set; }
    }

    public class RemoteConnectStautsRequest : TokenRequest
    {
        public string UserCode { get; set; }

        public LoginSource LoginSource { get; set; }
    }

    public class RemoteConnectHeartRateRequest : TokenRequest
    {
        public TransactionTypeEnum TransactionType { get; set; }
    }

    public class UploadDeviceDownloadPatchProgressToUserRequest : TokenRequest
    {
        public int Progress { get; set; }

        public string UserCode { get; set; }

        public string PatchCode { get; set; }

        public RemoteDeviceStateEnum RemoteDeviceState { get; set; }
    }

    public class RemoteLogResponseRequest : TokenRequest
    {
        public int Rate { get; set; }

        public string UserCode { get; set; }

        public string LogFileToken { get; set; }

        public RemoteDeviceStateEnum RemoteDeviceState { get; set; }
    }

    public class SendControlParameterByDeviceRequest : TokenRequest
    {
        public string ControlUserCode { get; set; }

        public ControlParameterDTO Parameter { get; set; }

        public ProbeApplicationInfoDTO ProbeApplication { get; set; }
    }

    public class SendResultToClientRequest : TokenRequest
    {
        public string Settings { get; set; }

        public string UserCode { get; set; }
    }

    public class GetResultFromServerRequest : TokenRequest
    {
        public string ResultCode { get; set; }
    }

    public class DeivceCancelLogDownloadRequest : TokenRequest
    {
        public string UserCode { get; set; }
    }

    public class GetControlParametersRequest : TokenRequest
    {
        public string DeviceCode { get; set; }
    }

    /// <summary>The server's answer to a system-setting command, read from GetResultFromServer's JSON.</summary>
    public class SendCommandToDeviceRequest
    {
        public string Settings { get; set; }
    }

    public class ProbeApplicationSettingResultRequest : TokenRequest
    {
        public string UserCode { get; set; }

        public ControlDeviceParameterEnum ControlType { get; set; }

        public ProbeApplicationSettingInfoDTO ProbeApplicationSetting { get; set; }
    }
}

namespace WingInterfaceLibrary.Request.Examine
{
    public class CreateExaminfoRequest : TokenRequest
    {
        public string PatientType { get; set; }

        public string ExamRecordCode { get; set; }

        public List<DataItemDTO> PatientInfo { get; set; }

        public List<PatientInfoExt> PatientScanInfoList { get; set; }

        public bool IsScreenshotVersion { get; set; }

        public string PatientCode { get; set; }

        public DateTime? ExamTime { get; set; }

        public string ProjectCode { get; set; }
    }

    public class UploadExamDataRequest : TokenRequest
    {
        public string ExamCode { get; set; }

        public string FileToken { get; set; }

        public long FileSize { get; set; }

        public string Application { get; set; }

        public string ApplicationCategory { get; set; }

        public RemedicalFileDataTypeEnum FileDataType { get; set; }

        public string PreviewFileToken { get; set; }

        public string CoverImageToken { get; set; }

        public MeasuredResultsDTO MeasuredResult { get; set; }

        public ScanImageDTO CommentResult { get; set; }

        public ImageLocationDTO ImageLocation { get; set; }

        public DateTime? ExamTime { get; set; }

        public string ProjectCode { get; set; }

        public List<ImgItem> ImgList { get; set; }
    }

    public class DeviceFinishExamRequest : TokenRequest
    {
        public List<string> Records { get; set; }
    }

    public class QueryExamListRequest : TokenRequest
    {
        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public ExamStatusEnum ExamStatus { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public string PatientName { get; set; }
    }

    public class QueryExamInfoRequest : TokenRequest
    {
        public string ExamCode { get; set; }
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
    public class FileServiceRequest : TokenRequest
    {
        public string FileName { get; set; }

        public bool IsRechristen { get; set; }
    }

    public class CheckStorageRequest
    {
        public string FileName { get; set; }
    }
}

namespace WingInterfaceLibrary.Request.Report
{
    public class GetDeviceExamReportsRequest : TokenRequest
    {
        public string RecordCode { get; set; }

        public string LanguageCode { get; set; }
    }

    public class SaveUltrasonicReportRequest : TokenRequest
    {
        public string DeviceExamId { get; set; }

        public string DeviceReportId { get; set; }

        public ReportTypeEnum ReportType { get; set; }

        public string ReportTemplateJson { get; set; }

        public string ReportDatasJson { get; set; }

        public string ReportMeasureDatasJson { get; set; }

        public string ReportPDFUrl { get; set; }

        public string LanguageCode { get; set; }

        public DiagnosisOrganEnum ReportOrgan { get; set; }
    }
}

namespace WingInterfaceLibrary.Request.Upgrade
{
    public class GetUpgradeInfoRequest
    {
        public string CurrentVersion { get; set; }

        public UpgradePlatformEnum Platform { get; set; }

        public UpgradeSourceTypeEnum SourceType { get; set; }

        public string Language { get; set; }
    }
}

namespace WingInterfaceLibrary.Request.User
{
    public class GetOrganizationByCodeRequest : TokenRequest
    {
        public string OrganizationCode { get; set; }
    }

    public class GetPackageByUniquedCodeRequest
    {
        public string UniquedCode { get; set; }

        public string IpAddress { get; set; }
    }

    public class GetUserInfoRequest : TokenRequest
    {
    }
}

namespace WingInterfaceLibrary.Request.Education
{
    public class LiveHeartRateRequest : TokenRequest
    {
        public string LiveCode { get; set; }
    }
}

namespace WingInterfaceLibrary.ResearchEdition
{
    public class GetDeviceResearchProjectListRequest : TokenRequest
    {
        public string Keyword { get; set; }
    }

    /// <summary>A research project a device may take part in (its code is the projectCode of scan data and reports).</summary>
    public class ResearchProjectBaseDTO
    {
        public string ProjectCode { get; set; }

        public string ProjectName { get; set; }
    }
}
