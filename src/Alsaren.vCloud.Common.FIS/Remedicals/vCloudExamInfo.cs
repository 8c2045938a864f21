/*
 * Bundles one patient's scan information with its exam pairing and record status in a single
 * mutable object.
 */
using WingInterfaceLibrary.Enum;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    public class vCloudExamInfo
    {
        public PatientScanInfo PatientScanInfo { get; set; }

        public ExamPairInfo ExamPairInfo { get; set; }

        public RecordStatusEnum RecordStatus { get; set; }

        /// <summary>
        /// All three properties have public setters, so the values passed here can be replaced
        /// later.
        /// </summary>
        public vCloudExamInfo(PatientScanInfo patientScanInfo, ExamPairInfo examPairInfo, RecordStatusEnum recordStatus)
        {
            PatientScanInfo = patientScanInfo;
            ExamPairInfo = examPairInfo;
            RecordStatus = recordStatus;
        }
    }
}
