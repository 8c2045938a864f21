/*
 * Reports the outcome of one report upload, identified by report id and exam id. Unlike
 * ScanDataChangedEventArgs, it does not derive from EventArgs.
 */
namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    public class UploadReportResultEventArgs
    {
        public bool IsSuccess { get; set; }
        public string ReportId { get; set; }
        public string ExamId { get; set; }

        public UploadReportResultEventArgs(bool isSuccess, string reportId, string examId)
        {
            IsSuccess = isSuccess;
            ReportId = reportId;
            ExamId = examId;
        }
    }
}
