/*
 * Stores a vCloudScanDataV2 as a [ScanData] section of Key = value lines in its .sd text file, and
 * rebuilds it from that file. Serialize writes the scalar fields by name or value. It writes the
 * image list, patient info, measured results and comment results as single-line JSON, each only
 * when it is not null. Deserialize reads the same keys back, with defaults for missing ones. It
 * then passes them, together with the caller's services, token and cache callbacks, to the
 * vCloudScanDataV2 constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Alsaren.IUS.Common.Configuration;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Helper;
using Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Report;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminalDatas;
using WingInterfaceLibrary.DTO.Comment;
using WingInterfaceLibrary.DTO.Measure;
using WingInterfaceLibrary.Interface;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    /// <summary>
    /// Key names must match between Serialize and Deserialize, except for the comment results,
    /// which are read under two spellings.
    /// </summary>
    internal static class vCloudScanData2Serializer
    {
        /// <summary>
        /// Bool flags are written as True or False and enums by name, in the forms the TryParse
        /// calls in Deserialize read back; for example, IsScreenShotVersion true becomes
        /// "IsScreenShotVersion = True".
        /// </summary>
        public static void Serialize(this vCloudScanDataV2 data, string filePath)
        {
            var builder = new StringBuilder();

            builder.AppendLine("[ScanData]");
            builder.AppendLine("Id = " + data.Id);

            // When ExamRecordId is empty it is left out, and it then reads back as an empty
            // string.
            if (!string.IsNullOrEmpty(data.ExamRecordId))
            {
                builder.AppendLine("ExamRecordId = " + data.ExamRecordId);
            }

            builder.AppendLine("PatientId = " + data.PatientId);
            builder.AppendLine("PatientIdInServer = " + data.PatientIdInServer);

            builder.AppendLine("ExamId = " + data.ExamId);
            builder.AppendLine("WorkOrderId = " + data.WorkOrderId);
            builder.AppendLine($"DataType = {data.DataType}");
            builder.AppendLine("Description = " + data.Description);
            builder.AppendLine("Application = " + data.Application);
            builder.AppendLine("ApplicationCategory = " + data.ApplicationCategory);
            builder.AppendLine("VidFilePath = " + data.VidFilePath);
            builder.AppendLine($"Status = {data.Status}");
            builder.AppendLine($"CanRecreateExamRecord = {data.CanRecreateExamRecord}");
            builder.AppendLine($"IsScreenShotVersion = {data.IsScreenShotVersion}");
            builder.AppendLine($"IsConsultationData = {data.IsConsultationData}");
            builder.AppendLine(string.Format("ProjectCode = {0}", data.ProjectCode));
            // Default JsonConvert output has no line breaks, so each JSON value fits on its own
            // Key = value line.
            if (data.ImageList != null)
            {
                var imageList = Newtonsoft.Json.JsonConvert.SerializeObject(data.ImageList);
                builder.AppendLine("ImageList = " + imageList);
            }

            if (data.PatientInfo != null)
            {
                var patientInfo = Newtonsoft.Json.JsonConvert.SerializeObject(data.PatientInfo);
                builder.AppendLine("PatientInfo = " + patientInfo);
            }

            if (data.MeasuredResults != null)
            {
                var results = Newtonsoft.Json.JsonConvert.SerializeObject(data.MeasuredResults);
                builder.AppendLine("MeasuredResults = " + results);
            }

            if (data.CommentResults != null)
            {
                var imageResult = Newtonsoft.Json.JsonConvert.SerializeObject(data.CommentResults);
                // Comment results are written under the key CommonResults; Deserialize accepts
                // that key as well as CommentResults.
                builder.AppendLine("CommonResults = " + imageResult);
            }

            File.WriteAllText(filePath, builder.ToString());
        }

        /// <summary>
        /// Returns null after logging when the file is missing or when reading, parsing or
        /// construction throws. The services, token and both cache callbacks are not stored in the
        /// file; they go straight to the vCloudScanDataV2 constructor.
        /// </summary>
        public static vCloudScanDataV2 Deserialize(IRemedicalService remedicalService, IStorageService storageService, IDeviceService deviceService, string token, string scanDataFilePath, Action<ExamRecordCache> updateExamRecordCache, Action<ExamRecordCacheForResearch> updateExamRecordCacheForResearch)
        {
            if (File.Exists(scanDataFilePath))
            {
                try
                {
                    var scanDataText = File.ReadAllText(scanDataFilePath);

                    var loader = new ConfigLoader();
                    var configSections = loader.LoadConfig(scanDataText);
                    string patientId = string.Empty;
                    string patientIdInServer = string.Empty;
                    string id = string.Empty;
                    string examId = string.Empty;
                    string examRecordId = string.Empty;
                    string workOrderId = string.Empty;
                    string vidFilePath = string.Empty;
                    var dataType = VidType.PreScan;
                    string description = string.Empty;
                    string application = string.Empty;
                    string applicationCategory = string.Empty;
                    // Keys missing from the file keep these defaults: Idle status, false flags,
                    // empty strings, an empty image list and an empty PatientScanInfo. Measured
                    // and comment results stay null.
                    var status = UploadStatus.Idle;
                    var canRecreateExamRecord = false;
                    var isScreenShotVersion = false;
                    var isConsultationData = false;
                    string projectCode = string.Empty;
                    List<ImageItem> imageList = new List<ImageItem>();

                    PatientScanInfo patientScanInfo = new PatientScanInfo();
                    MeasuredResultsDTO measuredResults = null;
                    ScanImageDTO commentResults = null;

                    foreach (var section in configSections)
                    {
                        // Only the ScanData section is read; other sections and unknown keys are
                        // skipped.
                        if (section.Name == "ScanData")
                        {
                            foreach (var item in section.Items)
                            {
                                switch (item.Key)
                                {
                                    case "Id":
                                        id = item.Value;
                                        break;
                                    case "ExamId":
                                        examId = item.Value;
                                        break;
                                    case "PatientId":// encryptPatientId
                                        patientId = item.Value;
                                        break;
                                    case "PatientIdInServer":
                                        patientIdInServer = item.Value;
                                        break;
                                    case "WorkOrderId":
                                        workOrderId = item.Value;
                                        break;
                                    case "DataType":
                                        // Enum.TryParse always assigns its out argument, so an
                                        // unparsable name yields the enum's zero value rather than
                                        // the default set above.
                                        Enum.TryParse(item.Value, out dataType);
                                        break;
                                    case "Description":
                                        description = item.Value;
                                        break;
                                    case "Application":
                                        application = item.Value;
                                        break;
                                    case "ApplicationCategory":
                                        applicationCategory = item.Value;
                                        break;
                                    case "Status":
                                        Enum.TryParse(item.Value, out status);
                                        break;
                                    case "CanRecreateExamRecord":
                                        // bool.TryParse accepts True or False in any letter case
                                        // and yields false for any other text.
                                        bool.TryParse(item.Value, out canRecreateExamRecord);
                                        break;
                                    case "IsScreenShotVersion":
                                        bool.TryParse(item.Value, out isScreenShotVersion);
                                        break;
                                    case "IsConsultationData":
                                        bool.TryParse(item.Value, out isConsultationData);
                                        break;
                                    case "ExamRecordId":
                                        examRecordId = item.Value;
                                        break;
                                    case "VidFilePath":
                                        vidFilePath = item.Value;
                                        break;
                                    case "PatientInfo":
                                        patientScanInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<PatientScanInfo>(item.Value);
                                        break;
                                    case "MeasuredResults":
                                        measuredResults = Newtonsoft.Json.JsonConvert.DeserializeObject<MeasuredResultsDTO>(item.Value);
                                        break;
                                    case "CommentResults":
                                    // Both spellings fill the same field, so files written with
                                    // either key still load.
                                    case "CommonResults":
                                        commentResults = Newtonsoft.Json.JsonConvert.DeserializeObject<ScanImageDTO>(item.Value);
                                        break;
                                    case "ProjectCode":
                                        projectCode = item.Value;
                                        break;
                                    case "ImageList":
                                        imageList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ImageItem>>(item.Value);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }

                    var record = new vCloudExamRecord(examRecordId, examId, workOrderId);

                    // PatientIdInServer is not a constructor argument and is assigned only after
                    // the constructor has returned.
                    return new vCloudScanDataV2(patientId, record, id, vidFilePath, dataType, description, patientScanInfo, status, remedicalService, storageService, deviceService, token, updateExamRecordCache, measuredResults, commentResults, isScreenShotVersion, canRecreateExamRecord, isConsultationData, projectCode, imageList, updateExamRecordCacheForResearch) { PatientIdInServer = patientIdInServer };
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError(string.Format("Load scan data2 error: {0}", ex));
                }
            }
            return null;
        }
    }
}
