// Stands in for the V1 consultation-appointment messages of Alsaren.vCloud.Protocol.Messages (the vCloud protocol library, not
// served by any registry): the fields that ConsultationManager sends and reads. Unless a result is named, a request is
// answered by ResultMessage (CCR.OK when done).
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Client.RemoteDiagnosis
{
    /// <summary>One page (PageIndex counts from 0) of the user's appointments; answered by FindNewAppointmentsResult6.</summary>
    public class FindNewAppointmentsRequest6 : ClientRequestMessage<FindNewAppointmentsRequest6>
    {
        public string UserId { get; set; }

        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public AppointmentsFilterMessage Filter { get; set; }
    }

    public class AppointmentsFilterMessage
    {
        public DateTime StartDateTime { get; set; }

        public DateTime EndDateTime { get; set; }

        public List<string> SuperiorHospitalIds { get; set; }

        public List<string> LowerHospitalIds { get; set; }

        public string Keyword { get; set; }

        /// <summary>Whether the dates bound the creation time (else the appointment time).</summary>
        public bool? IsCreateTime { get; set; }

        public static AppointmentsFilterMessage ConvertToFilterMessage(IConsultationRecordFilter filter)
        {
            return new AppointmentsFilterMessage
            {
                StartDateTime = filter.StartDateTime,
                EndDateTime = filter.EndDateTime,
                SuperiorHospitalIds = filter.SuperiorHospitalIds?.ToList(),
                LowerHospitalIds = filter.LowerHospitalIds?.ToList(),
                Keyword = filter.Keyword,
                IsCreateTime = filter.IsCreateTime
            };
        }
    }

    public class FindNewAppointmentsResult6 : Message<FindNewAppointmentsResult6>
    {
        public List<AppointmentMessage> AppointmentsMessages { get; set; }
    }

    public class AppointmentMessage
    {
        public string Id { get; set; }

        public AppointmentPatientMessage PatientInfo { get; set; }

        public AppointmentDoctorMessage DoctorInfo { get; set; }

        public AppointmentDoctorMessage ExpertInfo { get; set; }

        public string PrimaryHospitalId { get; set; }

        public string PrimaryHospitalName { get; set; }

        public string CentralHospitalId { get; set; }

        public string CentralHospitalName { get; set; }

        public AppointmentTerminalMessage TerminalInfo { get; set; }

        public DateTime AppointmentTime { get; set; }

        public string CheckPoint { get; set; }

        public ConsultationState State { get; set; }

        public string QueuingNumber { get; set; }

        public string ConsultationNumber { get; set; }

        public DateTime CreateTime { get; set; }

        public string DeviceModel { get; set; }

        public string ScanDoctor { get; set; }

        public QualityType QualityType { get; set; }

        public List<string> ImageTokens { get; set; }
    }

    public class AppointmentPatientMessage
    {
        public string Name { get; set; }

        public GenderType GenderType { get; set; }

        public string Age { get; set; }

        public string ID { get; set; }

        public DateTime Birthday { get; set; }

        public string ContactInfo { get; set; }

        public string PastHistory { get; set; }

        public string Diagnosis { get; set; }
    }

    public class AppointmentDoctorMessage
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string FullName { get; set; }
    }

    public class AppointmentTerminalMessage
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Model { get; set; }
    }

    /// <summary>Answered by AddConsultationResult (the new appointment's Id).</summary>
    public class CreateAppointmentRequest1 : ClientRequestMessage<CreateAppointmentRequest1>
    {
        public string Name { get; set; }

        public GenderType Gender { get; set; }

        public string Age { get; set; }

        public string Id { get; set; }

        public DateTime Birthday { get; set; }

        public string DeviceModel { get; set; }

        public string ScanDoctor { get; set; }

        public string ContactInfo { get; set; }

        public string History { get; set; }

        public string PrimaryDiagnosis { get; set; }

        public string CreatorId { get; set; }

        public string ExpertId { get; set; }

        public string HospitalId { get; set; }

        public DateTime AppointDate { get; set; }

        public string InspectionItems { get; set; }

        public string TerminalId { get; set; }
    }

    public class AddConsultationResult : Message<AddConsultationResult>
    {
        public string Id { get; set; }
    }

    public class DeleteAppointmentRequest : ClientRequestMessage<DeleteAppointmentRequest>
    {
        public string Id { get; set; }
    }

    public class UpdateAppointmentStateRequest : ClientRequestMessage<UpdateAppointmentStateRequest>
    {
        public string Id { get; set; }

        public ConsultationState State { get; set; }
    }

    public class UpdateAppointmentRequest1 : ClientRequestMessage<UpdateAppointmentRequest1>
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public GenderType Gender { get; set; }

        public string Age { get; set; }

        public DateTime Birthday { get; set; }

        public string PatientId { get; set; }

        public string ContactInfo { get; set; }

        public string History { get; set; }

        public string PrimaryDiagnosis { get; set; }

        public string HospitalId { get; set; }

        public string ExpertId { get; set; }

        public DateTime AppointDate { get; set; }

        public string InspectionItems { get; set; }

        public string DeviceModel { get; set; }

        public string TerminalId { get; set; }

        public string ScanDoctor { get; set; }
    }

    /// <summary>Hands the appointment to another expert at another date.</summary>
    public class ArrangeAppointmentRequest : ClientRequestMessage<ArrangeAppointmentRequest>
    {
        public string Id { get; set; }

        public DateTime AppointDate { get; set; }

        public string ExpertId { get; set; }
    }

    /// <summary>The experts of a hospital; answered by FindExpertsResult.</summary>
    public class FindExpertsRequest : ClientRequestMessage<FindExpertsRequest>
    {
        public string HospitalId { get; set; }
    }

    public class FindExpertsResult : Message<FindExpertsResult>
    {
        public List<AppointmentDoctorMessage> Experts { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.Share
{
    public class GetShareReportImageByConsultationIdRequest : ClientRequestMessage<GetShareReportImageByConsultationIdRequest>
    {
        public string ConsultationId { get; set; }

        /// <summary>"Chinese" or "English".</summary>
        public string Language { get; set; }
    }

    public class GetShareReportImageByConsultationIdResult : Message<GetShareReportImageByConsultationIdResult>
    {
        public List<ByteBuffer> ReportImages { get; set; }
    }
}
