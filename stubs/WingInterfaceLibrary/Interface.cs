// Stands in for the service interfaces of WingInterfaceLibrary (the vCloud V2 interface library, not served by any registry):
// only the methods JsonRpcHelper calls. JsonRpcLite proxies turn each call into a JSON-RPC request named after the method.
using System.Collections.Generic;
using System.Threading.Tasks;
using WingInterfaceLibrary.DTO;
using WingInterfaceLibrary.DTO.Consultation;
using WingInterfaceLibrary.DTO.Device;
using WingInterfaceLibrary.DTO.Education;
using WingInterfaceLibrary.DTO.Organization;
using WingInterfaceLibrary.DTO.Package;
using WingInterfaceLibrary.DTO.RemoteParameters;
using WingInterfaceLibrary.DTO.Report;
using WingInterfaceLibrary.DTO.ServerInfo;
using WingInterfaceLibrary.DTO.Storage;
using WingInterfaceLibrary.DTO.User;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.LiveConsultation.Consultation;
using WingInterfaceLibrary.Request;
using WingInterfaceLibrary.Request.Device;
using WingInterfaceLibrary.Request.Education;
using WingInterfaceLibrary.Request.Examine;
using WingInterfaceLibrary.Request.FastestServer;
using WingInterfaceLibrary.Request.Organization;
using WingInterfaceLibrary.Request.Remote;
using WingInterfaceLibrary.Request.Report;
using WingInterfaceLibrary.Request.Storage;
using WingInterfaceLibrary.Request.Upgrade;
using WingInterfaceLibrary.Request.User;
using WingInterfaceLibrary.ResearchEdition;
using WingInterfaceLibrary.Result;
using WingInterfaceLibrary.Result.Device;
using WingInterfaceLibrary.Result.Examine;
using WingInterfaceLibrary.Result.Languge;
using WingInterfaceLibrary.Result.Organization;
using WingInterfaceLibrary.Result.Upgrade;

namespace WingInterfaceLibrary.Interface
{
    public interface IConnectService
    {
        Task<ConnectResult> ConnectAsync(ConnectRequest request);

        Task<CacheDeviceDTO> GetDeviceByTokenAsync(TokenRequest request);

        Task<bool> DisConnectAsync(TokenRequest request);

        Task<bool> SetDeviceIsEncryptedShowAsync(SetDeviceIsEncryptedShowRequest request);
    }

    public interface IDeviceService
    {
        Task<DeviceServerSettingResult> QueryServerConfigAsync(TokenRequest request);

        Task<bool> ReportLiveStateAsync(ReportLiveStateRequest request);

        Task<CreateLiveRoomInfoResult> CreateLiveRoomInfoAsync(CreateLiveRoomInfoRequest request);

        Task<List<string>> GetBrandsAsync(GetBrandsRequest request);

        Task<List<string>> GetModelsAsync(GetModelsRequest request);

        Task<List<BrandModelOutputConfigDTO>> SyncBrandModelOutputConfigAsync(SyncBrandModelOutputConfigRequest request);

        Task<ReportVideoDeviceInfoResult> ReportVideoDeviceInfoAsync(ReportVideoDeviceInfoRequest request);

        Task<bool> SendControlParameterByDeviceAsync(SendControlParameterByDeviceRequest request);

        Task<bool> AcceptRemoteConnnectionAsync(ControlDeviceResponseRequest request);

        Task<bool> DisconnectRemoteControl(RemoteConnectStautsRequest request);

        Task<bool> UploadDeviceDownloadPatchProgressToUserAsync(UploadDeviceDownloadPatchProgressToUserRequest request);

        Task<bool> ResponseRemoteLogAsync(RemoteLogResponseRequest request);

        Task<bool> UploadDevicePrinterAsync(UploadDevicePrinterRequest request);

        Task<bool> DeviceRemoteConnectHeartRateAsync(RemoteConnectHeartRateRequest request);

        Task<bool> HeartRateAsync(TokenRequest request);

        Task<string> SendResultToClientAsync(SendResultToClientRequest request);

        Task<string> GetResultFromServerAsync(GetResultFromServerRequest request);

        Task<bool> DeviceCancelLogDownloadAsync(DeivceCancelLogDownloadRequest request);

        Task<ProbeApplicationSettingInfoDTO> GetProbeApplicationSettingAsync(GetControlParametersRequest request);

        Task<bool> ResponseProbeApplicationSettingAsync(ProbeApplicationSettingResultRequest request);

        Task<DeviceExtendInfoDTO> GetDeviceInfoAsync(GetDeviceRequest request);

        Task<bool> UploadConsultationDataAsync(UploadConsultationDataRequest request);
    }

    public interface IRemedicalService
    {
        Task<CreateExaminfoResult> CreateExamInfoAsync(CreateExaminfoRequest request);

        Task<bool> UploadExamDataAsync(UploadExamDataRequest request);

        Task<bool> DeviceFinishExamAsync(DeviceFinishExamRequest request);

        Task<PageResult<QueryExamInfoResult>> QueryExamListAsync(QueryExamListRequest request);

        Task<QueryExamInfoResult> QueryExamInfoAsync(QueryExamInfoRequest request);

        Task<string> GetCollcetingRecordCodeAsync(TokenRequest request);

        Task<OrganizationSettingResult> GetOrganizationSettingAsync(GetUserOrganizationSettingRequest request);
    }

    public interface IAlsarenServerService
    {
        Task<List<ServerInfoDTO>> GetServerInfoListAsync(QueryServerInfoRequest request);

        Task<EchoResult> EchoAsync();
    }

    public interface IStorageService
    {
        Task<StorageServiceSettingDTO> GetAuthorizationAsync(FileServiceRequest request);

        Task<StorageServiceSettingDTO> GetStorageTestUrlAsync(CheckStorageRequest request);
    }

    public interface IUpgradeService
    {
        Task<GetUpgradeInfoResult> GetUpgradeInfoAsync(GetUpgradeInfoRequest request);
    }

    public interface IEducationService
    {
        Task<LiveHeartRateResult> HeartRateAsync(LiveHeartRateRequest request);
    }

    public interface IOrganizationService
    {
        Task<OrganizationDTO> GetOrganizationByCodeAsync(GetOrganizationByCodeRequest request);

        Task<ServerSettingResult> GetServerSettingAsync(TokenRequest request);
    }

    public interface IUserService
    {
        Task<UserDTO> GetUserInfoAsync(GetUserInfoRequest request);

        Task<PackagesDTO> GetPackageByUniquedCodeAsync(GetPackageByUniquedCodeRequest request);
    }

    public interface IReportService
    {
        Task<List<DeviceExamReportDTO>> GetDeviceExamReportsAsync(GetDeviceExamReportsRequest request);

        Task<bool> SaveUltrasonicReportAsync(SaveUltrasonicReportRequest request);
    }

    public interface IResearchEditionService
    {
        Task<List<ResearchProjectBaseDTO>> GetDeviceResearchProjectListAsync(GetDeviceResearchProjectListRequest request);
    }
}

namespace WingInterfaceLibrary.LiveConsultation
{
    public interface ILiveConsultationService
    {
        Task<bool> AcceptRemoteConnnectionAsync(ControlDeviceResponseRequest request);

        Task<LiveConsultationHeartRateResult> HeartRateAsync(LiveConsultationHeartRateRequest request);

        Task<AcceptLiveConsultationResult> AcceptLiveConsultationAsync(AcceptLiveConsultationRequest request);

        Task<InitiateLiveConsultationResult> InitiateLiveConsultationAsync(InitiateLiveConsultationRequest request);

        Task<JoinLiveConsultationResult> JoinInLiveConsultationAsync(JoinLiveConsultationRequest request);

        Task<LeaveLiveConsultationResult> LeaveLiveConsultationAsync(LeaveLiveConsultationRequest request);

        Task<ConsultationDetailDTO> FindConsultationDetailAsync(FindConsultationDetailRequest request);

        Task<LiveConsultationMember> DeviceJoinInLiveConsultationAsync(JoinLiveConsultationRequest request);
    }
}
