// Stands in for the exam-record, report and teaching messages of Alsaren.vCloud.Protocol.Messages (the vCloud protocol library,
// not served by any registry): the fields that the SDK sends and reads.
using System;
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Report;

namespace Alsaren.vCloud.Protocol.Messages.Terminal.Remedical
{
    public class GetRemedicalStorageInfoRequest : ClientRequestMessage<GetRemedicalStorageInfoRequest>
    {
    }

    /// <summary>Where a feature uploads its files (see Alsaren.vCloud.Common.Storage.UploadHelper).</summary>
    public class GetServiceStorageInfoResult : Message<GetServiceStorageInfoResult>
    {
        public string StorageServerUrl { get; set; }

        public StorageType StorageType { get; set; }

        public string Config { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialReords
{
    public class AddRecordRequest : ClientRequestMessage<AddRecordRequest>
    {
        public string TerminalId { get; set; }

        public string PatientId { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string ExamId { get; set; }

        public string WorkOrderId { get; set; }

        public DateTime? Birthday { get; set; }

        public GenderType Gender { get; set; }
    }

    public class AddRecordSuccess : Message<AddRecordSuccess>
    {
        public string TerminalRecordId { get; set; }
    }

    public class GetRecordRequest : ClientRequestMessage<GetRecordRequest>
    {
        public string TerminalRecordId { get; set; }
    }

    public class GetRecordSuccess : Message<GetRecordSuccess>
    {
        public string TerminalRecordId { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminalDatas
{
    public class AddRecordDataRequest1 : ClientRequestMessage<AddRecordDataRequest1>
    {
        public string TerminalRecordId { get; set; }

        public VidType DataType { get; set; }

        public string Application { get; set; }

        public string ImageFileToken { get; set; }

        public ReportPatientInfoMessage1 PatientInfo { get; set; }
    }

    public class AddRecordDataSuccess : Message<AddRecordDataSuccess>
    {
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Report
{
    public class ReportPatientInfoMessage1 : Message
    {
        public string Id { get; set; }

        public string PatientId { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public DateTime? Birthday { get; set; }

        public bool? IsMale { get; set; }

        public float? Height { get; set; }

        public float? Weight { get; set; }

        public ReportPatientGYNInfoMessage PatientGynInfo { get; set; }

        public ReportPatientOBInfoMessage PatientObInfo { get; set; }

        public ReportPatientURInfoMessage PatientUrInfo { get; set; }

        public PatientAnimalDetailMessage AnimalDetail { get; set; }

        public string Age { get; set; }
    }

    public class ReportPatientGYNInfoMessage : Message
    {
        public int? AB { get; set; }

        public string Ectopic { get; set; }

        public int? Gravida { get; set; }

        public DateTime? LMP { get; set; }

        public int? Para { get; set; }
    }

    public class ReportPatientOBInfoMessage : ReportPatientGYNInfoMessage
    {
        public int? FetusNumber { get; set; }

        public DateTime? BBT { get; set; }

        public DateTime? EstimateDueDate { get; set; }

        public int? GestationalAge { get; set; }

        public int? GestationalAgeOrigin { get; set; }
    }

    public class ReportPatientURInfoMessage : Message
    {
        public float? PPSACoefficient { get; set; }

        public float? PSA { get; set; }
    }

    public class PatientAnimalDetailMessage : Message
    {
        public string Species { get; set; }

        public string Owner { get; set; }

        public string Breed { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.Share
{
    public class GetShareReportImageByPatientIdRequest : ClientRequestMessage<GetShareReportImageByPatientIdRequest>
    {
        public string PatientId { get; set; }

        /// <summary>"Chinese" or "English".</summary>
        public string Language { get; set; }
    }

    public class GetShareReportImageByPatientIdResult : Message<GetShareReportImageByPatientIdResult>
    {
        public List<ByteBuffer> ReportImages { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Terminal.Teaching
{
    public class TerminalTeachingLoginRequest : ClientRequestMessage<TerminalTeachingLoginRequest>
    {
        public string TerminalId { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }
    }

    public class TerminalTeachingLoginResult : Message<TerminalTeachingLoginResult>
    {
        public LoginStatus Status { get; set; }

        public string AccountId { get; set; }
    }

    public class TerminalTeachingLogoffRequest : ClientRequestMessage<TerminalTeachingLogoffRequest>
    {
        public string AccountId { get; set; }
    }

    public class TerminalTeachingLogoffResult : Message<TerminalTeachingLogoffResult>
    {
        public LogoffStatus Status { get; set; }
    }

    public class GetTeachingUniqueCodeRequest : ClientRequestMessage<GetTeachingUniqueCodeRequest>
    {
        public string TerminalId { get; set; }
    }

    public class GetTeachingUniqueCodeResult : Message<GetTeachingUniqueCodeResult>
    {
        public string UniqueCode { get; set; }
    }

    /// <summary>Pushed when a student scanned the unique code (shown as a QR code).</summary>
    public class TeachingScanSuccessNotification : Message<TeachingScanSuccessNotification>
    {
        public string UniqueCode { get; set; }

        public LoginStatus Status { get; set; }

        public string AccountId { get; set; }

        public string AccountName { get; set; }
    }

    public class TeachingAccountReplacedNotification : Message<TeachingAccountReplacedNotification>
    {
        public string AccountId { get; set; }
    }

    /// <summary>Answered by a GetServiceStorageInfoResult; the terminal is known by the request's AccountData.</summary>
    public class GetTerminalTeachingStorageInfoRequest2 : ClientRequestMessage<GetTerminalTeachingStorageInfoRequest2>
    {
    }

    public class AddTeachingRecordDatasRequest : ClientRequestMessage<AddTeachingRecordDatasRequest>
    {
        public string StudentId { get; set; }

        public VidType DataType { get; set; }

        public string Application { get; set; }

        public string ImageFileToken { get; set; }
    }

    public class AddTeachingRecordDataSuccess : Message<AddTeachingRecordDataSuccess>
    {
    }
}
