/*
 * Second remote-medical contract on IFeatureV2. Scan data now carries a patient id, optional
 * measurement and comment DTOs, image items and a project code. It adds finishing local exams,
 * listing exams, pairing exams, uploading reports and searching research projects.
 * UploadReportResultChanged reports the outcome of UploadReport.
 */
using System;
using System.Collections.Generic;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    public interface IRemedicalV2 : IFeatureV2
    {
        event EventHandler<ScanDataChangedEventArgs> ScanDataChanged;
        event EventHandler<UploadReportResultEventArgs> UploadReportResultChanged;

        IEnumerable<IvCloudScanData> GetScanDatas();

        /// <summary>
        /// Only this record-based overload has isConsultationData. The optional parameters let
        /// callers name only the ones they need.
        /// </summary>
        IvCloudScanData CreateScanData(string patientId,IvCloudExamRecord record, string filePath, VidType dataType,
            string description, PatientScanInfo patientInfo, UploadStatus status, WingInterfaceLibrary.DTO.Measure.MeasuredResultsDTO measuredResults = null, WingInterfaceLibrary.DTO.Comment.ScanImageDTO commentResults = null, bool isSreenShotVersion = false, bool isConsultationData = false, string projectCode = null, List<ImageItem> imageItems = null);

        /// <summary>
        /// Takes exam and work-order ids instead of a record. It has no isConsultationData, so a
        /// positional call from the other overload shifts projectCode.
        /// </summary>
        IvCloudScanData CreateScanData(string patientId,string examId, string workOrderId, string filePath, VidType dataType,
            string description, PatientScanInfo patientInfo, UploadStatus status, WingInterfaceLibrary.DTO.Measure.MeasuredResultsDTO measuredResults = null, WingInterfaceLibrary.DTO.Comment.ScanImageDTO commentResults = null, bool isSreenShotVersion = false,  string projectCode = null, List<ImageItem> imageItems = null);

        void UploadScanData(IvCloudScanData data);

        void ClearExamRecorderCache();

        #region [ added at 2022-1-31 for 完结检查 ]
        /// <summary>
        /// 完结本地检查记录
        /// </summary>
        bool FinishvCloudExam(string examId);
        /// <summary>
        /// 获得本地已经生成的检查记录集合
        /// </summary>
        List<vCloudExamInfo> GetvCloudExamList();
        /// <summary>
        /// Takes the exam record id, not the exam id used by FinishvCloudExam and
        /// GetReportImagesByExamId.
        /// </summary>
        vCloudExamInfo GetvCloudExamInfo(string examRecordId);
        #endregion

        string GetCollcetingRecordCode();

        bool UpdateExamPairInfo(List<ExamPairInfo> examPairInfos);

        List<ReportImageInfo> GetReportImagesByExamId(string examId);

        /// <summary>
        /// Returns nothing. The result arrives through UploadReportResultChanged.
        /// </summary>
        void UploadReport(ReportInfoDTO reportInfoDTO);
        IList<WingInterfaceLibrary.ResearchEdition.ResearchProjectBaseDTO> GetResearchProjectList(string keyword);


    }
}
