/*
 * Remote-medical data contract. Exam records group scan data, and each scan data item points to a
 * vid file with its patient info and upload status. The feature lists scan data, creates records
 * and scan data, starts uploads and raises ScanDataChanged. The file also defines the scan-data
 * and exam-record interfaces and the enums they use.
 */
using System;
using System.Collections.Generic;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    public interface IRemedical : IFeature
    {
        event EventHandler<ScanDataChangedEventArgs> ScanDataChanged;

        IEnumerable<IvCloudScanData> GetScanDatas();

        /// <summary>
        /// Returns a record that can then be passed to the first CreateScanData overload.
        /// </summary>
        IvCloudExamRecord CreateExamRecord(string examId, string workOrderId, PatientBasicInfo patientInfo);

        IvCloudScanData CreateScanData(IvCloudExamRecord record, string filePath, VidType dataType,
            string description, PatientScanInfo patientInfo, UploadStatus status);

        /// <summary>
        /// This overload takes the examId and workOrderId strings instead of a record, for callers
        /// that have no IvCloudExamRecord.
        /// </summary>
        IvCloudScanData CreateScanData(string examId, string workOrderId, string filePath, VidType dataType,
            string description, PatientScanInfo patientInfo, UploadStatus status);

        /// <summary>
        /// The lookup takes the record id together with the exam and work-order ids.
        /// </summary>
        IvCloudExamRecord GetExamRecord(string examRecordId, string examId, string workOrderId);

        void UploadScanData(IvCloudScanData data);

        /// <summary>
        /// Clears only the exam record cache. Scan data items are not affected by this method's
        /// contract.
        /// </summary>
        void ClearExamRecorderCache();

        List<ReportImageInfo> GetReportImagesByPatientId(string patientId);
    }

    /// <summary>
    /// Kinds of change that ScanDataChanged can report.
    /// </summary>
    public enum ScanDataChangeType
    {
        Added,
        Removed,
        Update,
    }

    public interface IvCloudScanData
    {
        string Id { get; }
        string ExamId { get; }
        /// <summary>
        /// 由上层管理，底层不做判断
        /// </summary>
        string ExamRecordId { get; set; }
        string WorkOrderId { get; }
        UploadStatus Status { get; }
        string VidFilePath { get; }
        string Description { get; }
        VidType DataType { get; }
        PatientScanInfo PatientInfo { get; }

        /// <summary>
        /// Delete is separate from the Deleted upload status, which ForceUpdateStaus can set
        /// directly.
        /// </summary>
        void Delete();

        /// <summary>
        /// Overrides the status directly, outside the normal upload flow.
        /// </summary>
        void ForceUpdateStaus(UploadStatus status);
    }

    /// <summary>
    /// Idle is 0, so a new or default status reads as Idle.
    /// </summary>
    public enum UploadStatus
    {
        Idle,
        Waiting,
        Uploading,
        Uploaded,
        Fail,
        Deleted,
        /// <summary>
        /// A failure kept apart from Fail so callers can tell when an upload was refused because
        /// the exam was already finished.
        /// </summary>
        FailBecauseExamIsFinished,
    }

    public interface IvCloudExamRecord
    {
        string Id { get; }
        string ExamId { get; }
        string WorkOrderId { get; }
    }

    /// <summary>
    /// The values follow a pattern: the low bit marks third-party data (1 and 3), and values of 2
    /// or more are recordings. For example, ThirdPartMovie is 3, which has the low bit set and is
    /// at least 2.
    /// </summary>
    public enum vCloudRemedicalDataType
    {
        /// <summary>
        /// 自有单数据
        /// </summary>
        AlsarenSingle = 0,
        /// <summary>
        /// 第三方单数据
        /// </summary>
        ThirdPartSingle = 1,
        /// <summary>
        /// 自有录像数据
        /// </summary>
        AlsarenMovie = 2,
        /// <summary>
        /// 第三方录像数据
        /// </summary>
        ThirdPartMovie = 3,
    }
}
