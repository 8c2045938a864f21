// Stands in for the result classes of WingInterfaceLibrary (the vCloud V2 interface library, not served by any registry),
// in the namespaces the SDK imports them from; members as the SDK's code reads them.
using System;
using System.Collections.Generic;
using WingInterfaceLibrary.DTO.Common;
using WingInterfaceLibrary.DTO.Record;
using WingInterfaceLibrary.Enum;

namespace WingInterfaceLibrary.Result
{
    public class PageResult<T>
    {
        public List<T> PageData { get; set; }

        public int TotalCount { get; set; }
    }
}

namespace WingInterfaceLibrary.Result.Device
{
    public class ConnectResult
    {
        public string UniqueCode { get; set; }

        public string Token { get; set; }
    }

    public class CreateLiveRoomInfoResult
    {
        public int AppId { get; set; }

        public string UserCode { get; set; }

        public string UserSign { get; set; }

        public TransactionStatusEnum LiveProtocol { get; set; }

        public int RoomNo { get; set; }

        public LiveConsultation.LiveData LiveData { get; set; }
    }
}

namespace WingInterfaceLibrary.Result.Languge
{
    public class DeviceServerSettingResult
    {
        public bool IsUploadThumbnail { get; set; }

        public OrganizationPatientTypeEnum PatientType { get; set; }

        public int HeartRateSeconds { get; set; }

        /// <summary>The notification WebSocket's URL: {0} is the token, {1} a number.</summary>
        public string NotificationUrl { get; set; }

        public bool MergedChannel { get; set; }

        public int LiveConsultationRateSeconds { get; set; }

        public int MergedVideoOutputHeight { get; set; }

        public int MergedVideoOutputWidth { get; set; }

        public bool IsSelfRtcService { get; set; }

        public int RemoteControlHeartRateSeconds { get; set; }

        public string LiveProtocol { get; set; }

        public TransactionStatusEnum LiveProtocolType { get; set; }

        public string FISWebUrl { get; set; }

        public IDictionary<string, string> ServerConfigList { get; set; }
    }

    public class ServerSettingResult
    {
        public int LiveConsultationRateSeconds { get; set; }
    }
}

namespace WingInterfaceLibrary.Result.Examine
{
    public class CreateExaminfoResult
    {
        public string ExamCode { get; set; }

        public string PatientCode { get; set; }
    }

    public class QueryExamInfoResult
    {
        public string ExamCode { get; set; }

        public string PatientCode { get; set; }

        public RecordStatusEnum ExamStatus { get; set; }

        public string PatientSex { get; set; }

        public DateTime CreateTime { get; set; }

        public string PatientName { get; set; }

        public List<DataItemDTO> PatientAgeInfo { get; set; }

        public List<PatientInfoExt> PatientInfoExtList { get; set; }
    }
}

namespace WingInterfaceLibrary.Result.Organization
{
    public class OrganizationSettingResult
    {
    }
}

namespace WingInterfaceLibrary.Result.Upgrade
{
    public class GetUpgradeInfoResult
    {
        public string NewVersion { get; set; }

        public UpgradeTypeEnum UpgradeType { get; set; }

        public string UpgradeCDNUrl { get; set; }

        public string UpgradeSourceUrl { get; set; }
    }
}
