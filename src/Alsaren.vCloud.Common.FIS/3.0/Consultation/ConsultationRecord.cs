namespace Alsaren.vCloud.Common.FIS.Consultation
{
    using Alsaren.vCloud.Protocol.Infrastructures;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class OrganizationInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public IEnumerable<OrganizationInfo>? SuperiorHospitals { get; set; }
        public IEnumerable<OrganizationInfo>? LowerHospitals { get; set; }
    }

    public class DoctorInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? FullName { get; set; }
    }

    public class ConsultationRecord
    {
        public string? Id { get; set; }
        public string? PatientName { get; set; }
        public GenderType PatientGenderType { get; set; }
        public string? PatientAge { get; set; }
        public string? PatientID { get; set; }
        public DateTime? PatientBirthday { get; set; }
        public string? DeviceModel { get; set; }
        public string? ScanDoctor { get; set; }
        public string? PatientContactInfo { get; set; }
        public string? PatientPastHistory { get; set; }
        public string? PatientDiagnosis { get; set; }
        public DoctorInfo? DoctorInfo { get; set; }
        public DoctorInfo? ExpertInfo { get; set; }
        public OrganizationInfo? PrimaryHosptial { get; set; }
        public OrganizationInfo? CentralHospital { get; set; }
        public DateTime AppointmentTime { get; set; }
        public DateTime CreateTime { get; set; }
        public string? CheckPoint { get; set; }
        public ConsultationState State { get; set; }
        public string? QueuingNumber { get; set; }
        public TerminalInfo? TerminalInfo { get; set; }
        public string? ConsultationNumber { get; set; }
        public QualityType QualityType { get; set; }
        public IList<string>? ImageTokens { get; set; }
        public string? PatientUniqueKey { get; set; }
    }

    public class ConsultationRecordFilter : IConsultationRecordFilter
    {
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public IReadOnlyList<string> SuperiorHospitalIds => SuperiorHospitals.Select(x => x.Id).ToList();
        public IReadOnlyList<string> LowerHospitalIds => LowerHospitals.Select(x => x.Id).ToList();
        public List<OrganizationInfo> SuperiorHospitals { get; set; }
        public List<OrganizationInfo> LowerHospitals { get; set; }
        public string? Keyword { get; set; }
        public bool? IsCreateTime { get; set; }

        public ConsultationRecordFilter()
        {
            SuperiorHospitals = new List<OrganizationInfo>();
            LowerHospitals = new List<OrganizationInfo>();
        }
    }
}
