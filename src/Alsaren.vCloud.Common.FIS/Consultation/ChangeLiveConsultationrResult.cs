/*
 * Holds the outcome of changing a live consultation, pairing a consultation id with patient exam
 * info; the constructor fills both, and both remain settable.
 */
using Alsaren.vCloud.Common.FIS.Remedicals;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    public class ChangeLiveConsultationrResult
    {
        public string ConsultationId { get; set; }

        public vCloudExamInfo PatientInfo { get; set; }

        public ChangeLiveConsultationrResult(string consultationId,vCloudExamInfo patientInfo)
        {
            ConsultationId = consultationId;
            PatientInfo = patientInfo;
        }
    }
}
