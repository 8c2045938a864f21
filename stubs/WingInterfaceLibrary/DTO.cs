// Stands in for the DTO classes of WingInterfaceLibrary (the vCloud V2 interface library, not served by any registry),
// in the namespaces the SDK imports them from; members as the SDK's code uses them.
using System;
using System.Collections.Generic;
using WingInterfaceLibrary.DTO.Common;
using WingInterfaceLibrary.Enum;

namespace WingInterfaceLibrary.DTO
{
    public class EchoResult
    {
        /// <summary>0 when the server is well.</summary>
        public int Code { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.Common
{
    public class DataItemDTO
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.Record
{
    /// <summary>Where in the organ an image was taken (from the .vid's extended data).</summary>
    public class ImageLocationDTO
    {
        public string Position { get; set; }

        public string Quadrant { get; set; }

        public string Group { get; set; }
    }

    /// <summary>An extra image file uploaded with a scan.</summary>
    public class ImgItem
    {
        public string FileToken { get; set; }

        public int ImgType { get; set; }

        public long FileSize { get; set; }
    }

    public class PatientInfoExt
    {
        public string PatientScanType { get; set; }

        public List<DataItemDTO> Content { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.Consultation
{
    public class ConsultationDetailDTO
    {
        public string DeviceCode { get; set; }

        public string ConsultationCode { get; set; }

        public string PatientCode { get; set; }

        public DateTime CreateTime { get; set; }

        public OrganizationPatientTypeEnum PatientType { get; set; }

        public List<DataItemDTO> PatientDatas { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.Device
{
    public class CacheDeviceDTO
    {
        public string DeviceCode { get; set; }

        public bool IsEncryptedShow { get; set; }

        public string OrganizationCode { get; set; }
    }

    public class DeviceExtendInfoDTO
    {
        public string DeviceModel { get; set; }
    }

    public class BrandModelOutputConfigDTO
    {
        public bool IsSelect { get; set; }

        public int VideoWidth { get; set; }

        public int VideoHeight { get; set; }
    }

    public class VideoDeviceDTO
    {
        public string VideoDeviceId { get; set; }

        public VideoDeviceSourceTypeEnum VideoDeviceSourceType { get; set; }

        public int OutputWidth { get; set; }

        public int OutputHeight { get; set; }

        public int VideoFps { get; set; }

        public int VideoBitrate { get; set; }

        public int MinVideoBitrate { get; set; }
    }

    public class DevicePrinterParameterDTO
    {
        public string Name { get; set; }

        public string Brand { get; set; }

        public int InstallPrinterProgress { get; set; }

        public string PageOrientation { get; set; }

        public string PageSize { get; set; }

        public List<string> PageOrientationList { get; set; }

        public List<string> PageSizeList { get; set; }

        public string IPAddress { get; set; }
    }

    /// <summary>The system settings a remote-maintenance user reads and edits; JSON through the SDK's converters.</summary>
    public class SystemSettingInfoDTO
    {
        public string SelectedListPageKey { get; set; }

        public string SelectedGroupKey { get; set; }

        public List<ListPageSettingInfoDTO> ListPages { get; set; }

        public string ApplyLicenseResult { get; set; }
    }

    public class NameItemSettingInfoDTO
    {
        public string Key { get; set; }

        public string Name { get; set; }
    }

    public class FeatureItemInfoDTO : NameItemSettingInfoDTO
    {
        public string Details { get; set; }

        public string Status { get; set; }
    }

    public class ApplyLicenseInfoDTO : NameItemSettingInfoDTO
    {
        public string ApplyLicenseDescription { get; set; }
    }

    public class BoolParameterInfoDTO : NameItemSettingInfoDTO
    {
        public bool Value { get; set; }
    }

    public class StringParameterInfoDTO : NameItemSettingInfoDTO
    {
        public string Value { get; set; }
    }

    public class ChoiceParameterInfoDTO : NameItemSettingInfoDTO
    {
        public string Value { get; set; }

        public List<string> Items { get; set; }
    }

    public class GroupSettingInfoDTO : NameItemSettingInfoDTO
    {
        public List<NameItemSettingInfoDTO> Items { get; set; }
    }

    public class ListPageSettingInfoDTO : NameItemSettingInfoDTO
    {
        public List<GroupSettingInfoDTO> Groups { get; set; }
    }

    public class CommandSettingInfoDTO : NameItemSettingInfoDTO
    {
        public string CommandDescription { get; set; }
    }

    public class CommandResultPageSettingInfoDTO : ListPageSettingInfoDTO
    {
        public string Result { get; set; }
    }

    public class ExtendCommandSettingInfoDTO : NameItemSettingInfoDTO
    {
        public string Value { get; set; }

        public string AdditionalDescription { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.RemoteParameters
{
    public class ControlParameterDTO
    {
        public bool CanExecute { get; set; }

        public string Description { get; set; }

        public string DisplayValue { get; set; }

        public string ParentDescription { get; set; }

        public string ValuesMapString { get; set; }

        public List<ControlParameterDTO> Children { get; set; }
    }

    public class ProbeApplicationInfoDTO
    {
        public string ActiveProbe { get; set; }

        public string ActiveApplication { get; set; }

        public List<ProbeInfoDTO> Probes { get; set; }
    }

    public class ProbeInfoDTO
    {
        public string Name { get; set; }

        public List<string> Applications { get; set; }

        public List<ApplicationSettingInfoDTO> ApplicationInfos { get; set; }
    }

    public class ApplicationSettingInfoDTO
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsUserDefined { get; set; }

        public bool IsHidden { get; set; }

        public bool IsPreferred { get; set; }
    }

    public class ProbeApplicationSettingInfoDTO
    {
        public List<ProbeSettingInfoDTO> Probes { get; set; }

        public int MaxNumberForApplication { get; set; }

        public int MaxNumberForApplicationOfUserDefine { get; set; }

        public string ActiveProbe { get; set; }

        public string ActiveApplication { get; set; }
    }

    public class ProbeSettingInfoDTO
    {
        public string Name { get; set; }

        public List<ApplicationSettingInfoDTO> Applications { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.Organization
{
    public class OrganizationDTO
    {
        public string OrganizationName { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.Package
{
    public class PackagesDTO
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public string UniquedCode { get; set; }

        public string Description { get; set; }

        public string FileUrl { get; set; }

        public long FileSize { get; set; }

        public string UploadUserCode { get; set; }

        public string UploadUserName { get; set; }

        public DateTime CreateTime { get; set; }

        public DateTime UpdateTime { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.User
{
    public class UserDTO
    {
        public string DisplayName { get; set; }

        public string UserCode { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.Report
{
    public class DeviceExamReportDTO
    {
        public List<ReportPreviewDTO> ReportPreviewList { get; set; }

        public string ShareUrl { get; set; }
    }

    /// <summary>One rendering of a report; FileToken holds its file URLs separated by ';'.</summary>
    public class ReportPreviewDTO
    {
        public UploadFileTypeEnum FileType { get; set; }

        public string FileToken { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.ServerInfo
{
    public class ServerInfoDTO
    {
        /// <summary>host[:port]</summary>
        public string Host { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.Storage
{
    /// <summary>Where and how to upload one file: HTTP PUT to StorageUrl with these headers.</summary>
    public class StorageServiceSettingDTO
    {
        public string StorageUrl { get; set; }

        public string ContentType { get; set; }

        public string Authorization { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.Education
{
    public class LiveHeartRateResult
    {
        public string LiveCode { get; set; }
    }
}

namespace WingInterfaceLibrary.DTO.Measure
{
    /// <summary>The host's measurements of a scan, passed through to the server.</summary>
    public class MeasuredResultsDTO
    {
    }
}

namespace WingInterfaceLibrary.DTO.Comment
{
    /// <summary>The host's comments on a scan image, passed through to the server.</summary>
    public class ScanImageDTO
    {
    }
}
