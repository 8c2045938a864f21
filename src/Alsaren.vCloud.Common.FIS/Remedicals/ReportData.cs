/*
 * Wraps one ultrasound report for upload. The constructor copies the report's PDF and JSON files
 * into a ReportUploadCache folder under the terminal working folder, naming both after a fresh Id,
 * and Dispose deletes those copies. Upload reads the JSON copy and serializes its template,
 * element values and measure values to JSON strings. It then uploads the PDF copy to storage when
 * one exists and sends everything in one SaveUltrasonicReport call. If that call fails with error
 * code 4016, an exam record is created, the caller's exam pair callback is invoked and the save is
 * retried once; cancellation is checked between steps by throwing OperationCanceledException.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using WingInterfaceLibrary.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using WingInterfaceLibrary.DTO.Storage;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Request.Examine;
using WingInterfaceLibrary.Request.Report;
using WingInterfaceLibrary.Request.Storage;
using WingInterfaceLibrary.Result.Examine;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Helper;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.Report;
using Alsaren.vCloud.Report.Interfaces;
using Alsaren.vCloud.Report.JsonConverters;
using Alsaren.vCloud.Report.Models;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    /// <summary>
    /// Owns the cached file copies from construction until Dispose, so an instance must be disposed
    /// for those copies to be removed from ReportUploadCache.
    /// </summary>
    public class ReportData : IDisposable
    {
        private readonly IStorageService _storageService;
        private readonly IReportService _reportService;
        private readonly IRemedicalService _remedicalService;

        /// <summary>
        /// Sent as Token on every request this class builds: the storage authorization, the report
        /// save and the exam creation.
        /// </summary>
        private string _token;
        private UploadStatus _status;

        /// <summary>
        /// Invoked after Upload creates a new exam record: the first callback when
        /// ReportInfo.ProjectCode is empty, the second, with the project code, otherwise.
        /// </summary>
        private Action<ExamPairInfo> _updateExamPairCache;
        private Action<ExamPairInfo, string> _updateExamPairCacheForResearch;

        /// <summary>
        /// Raised from the Status setter only when the value actually changes, with the new status
        /// as the argument.
        /// </summary>
        public event EventHandler<UploadStatus> StatusChanged;

        public string Id { get; }

        /// <summary>
        /// Sent as PatientCode when Upload has to create an exam record, then replaced by the
        /// patient code that creation returns.
        /// </summary>
        public string PatientIdInServer { get; set; }

        public string ExamIdInServer { get; set; }

        public ReportInfoDTO ReportInfo { get; set; }

        /// <summary>
        /// Path of the cached copy, not of the source file; null when the source PDF did not exist
        /// at construction.
        /// </summary>
        public string PdfFilePath { get; set; }

        public string JsonFilePath { get; set; }

        public UploadStatus Status
        {
            get => _status;
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    StatusChanged?.Invoke(this, Status);
                }
            }
        }

        public override string ToString()
        {
            // Every ReportInfo access is null-conditional, so this can be logged from the
            // constructor's catch even when ReportInfo is null.
            return $"ReportInfoDTO Id:{Id},PatientId:{ReportInfo?.PatientId},ExamId:{ReportInfo?.ExamId},ReportId:{ReportInfo?.ReportId}," +
                   $"PdfPath:{PdfFilePath},JsonPath:{JsonFilePath},Organ:{ReportInfo?.Organ},LanguageCode:{ReportInfo?.LanguageCode}";
        }

        public ReportData(string patientIdInServer, string examIdInServer, ReportInfoDTO reportInfo, IRemedicalService remedicalService,
                          IStorageService storageService, IReportService reportService, string token, Action<ExamPairInfo> updateExamRecordCache, Action<ExamPairInfo, string> updateExamPairCacheForResearch)
        {
            try
            {
                _remedicalService = remedicalService;
                _storageService = storageService;
                _reportService = reportService;
                _token = token;

                // A GUID in "N" format is 32 hex digits without hyphens, so Id reads as "Report-"
                // followed by 32 uppercase hex characters; it also names both cached copies.
                Id = $"Report-{Guid.NewGuid().ToString("N").ToUpper()}";
                PatientIdInServer = patientIdInServer;
                ExamIdInServer = examIdInServer;
                ReportInfo = reportInfo;
                _updateExamPairCache = updateExamRecordCache;
                _updateExamPairCacheForResearch = updateExamPairCacheForResearch;

                // The exception is thrown only to reach the catch below, which logs it and does
                // not rethrow, so the caller still receives an instance.
                if (ReportInfo == null)
                {
                    throw new ArgumentNullException();
                }

                // File.Exists returns false for a null path, so a null or missing source leaves
                // the path null. Example: source C:\scan\r.pdf is copied to
                // ReportUploadCache\Report-<hex>.pdf and that copy's path is stored.
                if (File.Exists(ReportInfo?.PdfFilePath))
                {
                    var extension = Path.GetExtension(ReportInfo?.PdfFilePath);
                    string pdfFilePath = Path.Combine(GetWorkingFolder(), $"{Id}{extension}");
                    FileHelper.CopyFile(ReportInfo?.PdfFilePath, pdfFilePath, true);
                    PdfFilePath = pdfFilePath;
                }
                else
                {
                    PdfFilePath = null;
                }
                if (File.Exists(ReportInfo?.JsonFilePath))
                {
                    var extension = Path.GetExtension(ReportInfo?.JsonFilePath);
                    string jsonFilePath = Path.Combine(GetWorkingFolder(), $"{Id}{extension}");
                    FileHelper.CopyFile(ReportInfo?.JsonFilePath, jsonFilePath, true);
                    JsonFilePath = jsonFilePath;
                }
                else
                {
                    JsonFilePath = null;
                }
                Status = UploadStatus.Idle;
                Logger.WriteLineInfo(ToString());
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"ReportData {ToString()} Cstor Error:{ex}");
            }
        }

        /// <summary>
        /// Builds the cache folder path and asks DirectoryHelper to create it on every call, so the
        /// copy target exists before FileHelper.CopyFile runs.
        /// </summary>
        private string GetWorkingFolder()
        {
            var reportCachePath = Path.Combine(vCloudTerminalV2.WorkingFolder, "ReportUploadCache");
            DirectoryHelper.CreateDirectory(reportCachePath);
            return reportCachePath;
        }

        /// <summary>
        /// Lets code in the same assembly change the status through the setter, so StatusChanged
        /// still fires only on real changes.
        /// </summary>
        internal void UpdateStatus(UploadStatus status)
        {
            Status = status;
        }

        /// <summary>
        /// Deletes only the cached copies; the source files named in ReportInfo are left in place.
        /// Errors are logged and swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                FileHelper.DeleteFile(JsonFilePath);
                FileHelper.DeleteFile(PdfFilePath);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"ReportData {ToString()} Dispose Error:{ex}");
            }
        }

        /// <summary>
        /// Reports its outcome in two ways. Status becomes Uploaded on success or Fail on an
        /// ordinary save failure, while a failed deserialization, a failed PDF upload, a null
        /// result, cancellation or a failed 4016 recovery throws instead. The JSON copy is read
        /// before any network call, so JsonFilePath must point to a readable report.
        /// </summary>
        internal void Upload(CancellationTokenSource cancellationTokenSource)
        {
            var report = RepportDeserializeHelper.DeserializeReport(JsonFilePath);
            if (report == null)
            {
                throw new InvalidDataException($"Report Deserialize Fail!");
            }

            // A report id missing from ReportInfo is taken from the deserialized report, so the
            // DeviceReportId sent below is filled.
            if (string.IsNullOrWhiteSpace(ReportInfo.ReportId))
            {
                ReportInfo.ReportId = report.Id;
            }

            // The same settings serve the template and both value lists: enums are written as
            // names, the custom converters handle the report's dictionary and element value types,
            // and reference loops are skipped rather than failing serialization.
            var settings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Converters = new List<JsonConverter>
                {
                    new StringEnumConverter(),
                    new ReadOnlyCellDictionaryJsonConverter(),
                    new ElementValueDictionaryJsonConverter(),
                    new ElementValueJsonConverter(),
                    new DictionaryJsonConverter<MeasureTag, TextElementValue>(),
                    new DictionaryJsonConverter<ElementTag, Dictionary<MeasureTag, TextElementValue>>()
                }
            };
            // The template is serialized whole; only element and measure values go through the
            // per-item mapping below.
            var templateBodyJsonString = JsonConvert.SerializeObject(report.Template, Formatting.None, settings);
            var elementValueJsonString = SerializeElementValue(report, settings);
            var measureElementValueJsonString = SerializeMeasureElementValue(report, settings);

            // Cancellation is checked only between steps, and work already done, such as
            // serialization or a finished PDF upload, is not undone.
            if (cancellationTokenSource.IsCancellationRequested)
            {
                throw new OperationCanceledException("Cancelled");
            }

            string reportPdfUrl = null;
            // The PDF is optional: without a cached copy ReportPDFUrl stays null. With one, an
            // empty URL from UploadPdf, which also covers cancellation and errors it logged,
            // aborts with InvalidOperationException.
            if (File.Exists(PdfFilePath))
            {
                //1.Upload ReportPdfFile
                reportPdfUrl = UploadPdf(cancellationTokenSource);
                if (string.IsNullOrWhiteSpace(reportPdfUrl))
                {
                    throw new InvalidOperationException($"Get url failed when Uploading pdf file");
                }
            }

            if (cancellationTokenSource.IsCancellationRequested)
            {
                throw new OperationCanceledException("Cancelled");
            }

            //2.Call Request
            SaveUltrasonicReportRequest request = new SaveUltrasonicReportRequest()
            {
                Token = _token,
                DeviceExamId = ReportInfo.ExamId,
                DeviceReportId = ReportInfo.ReportId,
                ReportType = ReportInfo.ReportType,
                ReportTemplateJson = templateBodyJsonString,
                ReportDatasJson = elementValueJsonString,
                ReportMeasureDatasJson = measureElementValueJsonString,
                ReportPDFUrl = reportPdfUrl,
                LanguageCode = ReportInfo.LanguageCode,
                ReportOrgan = ReportInfo.Organ
            };

            if (cancellationTokenSource.IsCancellationRequested)
            {
                throw new OperationCanceledException("Cancelled");
            }

            // A null result is treated as an invalid response and throws, rather than being
            // counted as a failed save.
            var result = JsonRpcHelper.SaveUltrasonicReport(_reportService, request);
            if (result == null)
            {
                throw new InvalidDataException($"JsonRPCHelper SaveUltrasonicReport Result is null");
            }

            if (result.IsSuccess)
            {
                Status = UploadStatus.Uploaded;
            }
            else if (!result.IsSuccess && result.ErrorCode == 4016)
            {
                // Error code 4016 starts a single recovery: create an exam record, store the new
                // pairing through the matching callback, and resend the request once. A second
                // failure or a failed creation throws rather than setting Fail.
                var createExamSuccess = CreateExamRecord(out string newExamRecordId, out var patientIdInServer);
                if (createExamSuccess)
                {
                    PatientIdInServer = patientIdInServer;
                    // Pairs the device exam and patient ids with the server exam code and patient
                    // code just returned.
                    var examPairInfo = new ExamPairInfo(ReportInfo.ExamId, ReportInfo.PatientId, newExamRecordId, patientIdInServer);
                    if (string.IsNullOrEmpty(ReportInfo.ProjectCode))
                    {
                        _updateExamPairCache.Invoke(examPairInfo);
                    }
                    else
                    {
                        _updateExamPairCacheForResearch.Invoke(examPairInfo, ReportInfo.ProjectCode);
                    }

                    // The identical request object is resent; none of its fields were changed by
                    // the recovery steps.
                    result = JsonRpcHelper.SaveUltrasonicReport(_reportService, request);
                    if (result == null)
                    {
                        throw new InvalidDataException($"JsonRPCHelper SaveUltrasonicReport Result is null");
                    }

                    if (result.IsSuccess)
                    {
                        Status = UploadStatus.Uploaded;
                    }
                    else
                    {
                        throw new InvalidDataException($"JsonRPCHelper SaveUltrasonicReport Fail,Error Code is {result.ErrorCode}");
                    }
                }
                else
                {
                    throw new InvalidDataException($"JsonRPCHelper SaveUltrasonicReport Fail:CreateExamRecord Result is false");
                }
            }
            else
            {
                // Any other error code ends in Fail without an exception, so callers must read
                // Status to detect it.
                Status = UploadStatus.Fail;
            }
        }

        /// <summary>
        /// Turns each element value into a ReportDataItemDTO and returns them as one JSON array.
        /// Key is the Id of the first template element, scanning blocks in order, whose Tag Id
        /// equals the value's tag Id, and stays an empty string when nothing matches. Example: tag
        /// Id T1 found on element E7 in the second block gives Key E7, TagId T1, and Value holding
        /// that value's own JSON.
        /// </summary>
        private static string SerializeElementValue(ReportInfo document, JsonSerializerSettings settings)
        {
            var list = new List<ReportDataItemDTO>();
            foreach (var elementValue in document.ElementValues)
            {
                var tagId = elementValue.Key.Id;
                var name = elementValue.Key.Name;
                var valueString = JsonConvert.SerializeObject(elementValue.Value, Formatting.None, settings);
                var key = "";
                foreach (var blockElement in document.Template.Blocks)
                {
                    // Tag?.Id is null for an element without a tag, which compares equal only to a
                    // null tag Id.
                    var element = blockElement.Elements.FirstOrDefault(x => x.Tag?.Id == elementValue.Key.Id);
                    if (element != null)
                    {
                        key = element.Id;
                        break;
                    }
                }

                list.Add(new ReportDataItemDTO()
                {
                    TagId = tagId,
                    Value = valueString,
                    Name = name,
                    Key = key
                });
            }

            return JsonConvert.SerializeObject(list, Formatting.None, settings);
        }

        /// <summary>
        /// Applies the same mapping as SerializeElementValue to the report's MeasureElementValues,
        /// with Value holding each entry's serialized value.
        /// </summary>
        private static string SerializeMeasureElementValue(ReportInfo document, JsonSerializerSettings settings)
        {
            var list = new List<ReportDataItemDTO>();
            foreach (var measureElementValue in document.MeasureElementValues)
            {
                var tagId = measureElementValue.Key.Id;
                var name = measureElementValue.Key.Name;
                var key = "";
                var valueString = JsonConvert.SerializeObject(measureElementValue.Value, Formatting.None, settings);
                foreach (var blockElement in document.Template.Blocks)
                {
                    var element = blockElement.Elements.FirstOrDefault(x => x.Tag?.Id == measureElementValue.Key.Id);
                    if (element != null)
                    {
                        key = element.Id;
                        break;
                    }
                }

                list.Add(new ReportDataItemDTO()
                {
                    TagId = tagId,
                    Value = valueString,
                    Name = name,
                    Key = key
                });
            }
            return JsonConvert.SerializeObject(list, Formatting.None, settings);
        }

        /// <summary>
        /// Creates a server exam record from ReportInfo's patient data and returns whether the
        /// server returned an exam code. When the result is null or its ExamCode is empty, both
        /// outputs are empty strings and the method returns false.
        /// </summary>
        private bool CreateExamRecord(out string examRecordId, out string patientIdInServer)
        {
            var createRequest = new CreateExaminfoRequest
            {
                Token = _token,
                PatientType = vCloudServerConfig.Instance.PatientType.ToString(),
                ExamRecordCode = null,
                PatientInfo = DTOConverter.RenderPatientInfo(ReportInfo.PatientInfo, ReportInfo.ExamId),
                PatientScanInfoList = DTOConverter.RenderPatientScanInfo(ReportInfo.PatientInfo),
                IsScreenshotVersion = false,
                PatientCode = PatientIdInServer,
                ExamTime = ReportInfo.PatientInfo.ExamTime,
                ProjectCode = ReportInfo.ProjectCode
            };
            var createResult = JsonRpcHelper.CreateExamInfo(_remedicalService, createRequest);
            if (createResult == null || string.IsNullOrEmpty(createResult.ExamCode))
            {
                examRecordId = string.Empty;
                patientIdInServer = string.Empty;
                return false;
            }

            examRecordId = createResult.ExamCode;
            patientIdInServer = createResult.PatientCode;
            return true;
        }

        /// <summary>
        /// Requests storage authorization for the cached file's name, uploads the file to the
        /// returned StorageUrl and returns that URL on success. Every failure, including
        /// cancellation thrown here, is logged and turned into an empty string, so Upload sees a
        /// failed upload rather than a cancellation.
        /// </summary>
        private string UploadPdf(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Cancelled");
                }

                // The name sent is the cached Report-<hex> name, not the source file's name.
                var fileName = Path.GetFileName(PdfFilePath);
                var storageRequest = new FileServiceRequest()
                {
                    FileName = fileName,
                    IsRechristen = true,
                    Token = _token
                };

                StorageServiceSettingDTO authorizationInfo = JsonRpcHelper.GetAuthorization(_storageService, storageRequest);

                if (authorizationInfo == null)
                {
                    throw new Exception($"GetAuthorization Error,AuthorizationInfo is null ");
                }

                var result = UploadFileHelper.UploadFile(authorizationInfo.StorageUrl, PdfFilePath, authorizationInfo.ContentType,
                                                         authorizationInfo.Authorization, null, cancellationTokenSource);

                // Checked after the transfer, so a cancellation requested during it is not
                // reported as success even if the upload returned true.
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Cancelled");
                }

                if (result)
                {
                    return authorizationInfo.StorageUrl;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Upload Report Pdf File Error:{ex}");
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// One entry of the JSON arrays sent as ReportDatasJson and ReportMeasureDatasJson; Value is
    /// itself a JSON string, so it appears escaped inside the array.
    /// </summary>
    public class ReportDataItemDTO
    {
        public string Key { get; set; }

        public string Value { get; set; }

        public string Name { get; set; }

        public string TagId { get; set; }
    }

    /// <summary>
    /// ReportImages starts as an empty list, so callers can add images without a null check.
    /// </summary>
    public class ReportImageInfo
    {
        public List<byte[]> ReportImages { get; set; }
        public string ShareUrl { get; set; }
        public ReportImageInfo()
        {
            ReportImages = new List<byte[]>();
        }
    }
}
