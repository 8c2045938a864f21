/*
 * Holds the device-side description of one report that ReportData takes in: patient, exam and
 * report ids, the source PDF and JSON paths, organ, report type, language, patient scan info and
 * project code.
 */
using WingInterfaceLibrary.Enum;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    public class ReportInfoDTO
    {
        public string PatientId { get; set; }
        
        public string ExamId { get; set; }
        
        public string ReportId { get; set; }

        public string PdfFilePath { get; set; }

        public string JsonFilePath { get; set; }

        public DiagnosisOrganEnum Organ { get; set; }

        public ReportTypeEnum ReportType { get; set; }

        public string LanguageCode { get; set; }

        public PatientScanInfo PatientInfo { get; set; }

        public string ProjectCode { get; set; }

        /// <summary>
        /// ReportData copies the files named here and may fill ReportId during Upload. It picks the
        /// research callback when ProjectCode is non-empty and uses PatientInfo to create exam
        /// records.
        /// </summary>
        public ReportInfoDTO(string patientId, string examId, string reportId, string pdfFilePath, string jsonFilePath,
                             DiagnosisOrganEnum organ, ReportTypeEnum reportType, string languageCode, PatientScanInfo patientInfo, string projectCode)
        {
            PatientId = patientId;
            ExamId = examId;
            ReportId = reportId;
            PdfFilePath = pdfFilePath;
            JsonFilePath = jsonFilePath;
            Organ = organ;
            ReportType = reportType;
            LanguageCode = languageCode;
            PatientInfo = patientInfo;
            ProjectCode = projectCode;
        }
    }
}
