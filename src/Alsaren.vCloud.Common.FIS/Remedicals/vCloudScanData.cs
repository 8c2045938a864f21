/*
 * Keeps one pending scan item on disk as a .vid image file and a .sd text file, both named after
 * its Id and placed under the terminal working folder's Remedical directory, in a subfolder chosen
 * by upload status. Setting Status either moves both files into the new status's subfolder or, for
 * Uploaded and Deleted, deletes them, and then raises StatusChanged. Upload sends the .vid file to
 * storage and reports it to the server through the leaf with the patient details; on success it
 * marks the item Uploaded. The serializer class writes and reads the .sd file as a [ScanData]
 * section of Key = value lines, and loading rebuilds the object through the constructor, which
 * saves the file again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Alsaren.IUS.Common.Configuration;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Helper;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Report;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminalDatas;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    /// <summary>
    /// Owns the file pair of one scan item; disposing or finalizing it writes the .sd file again
    /// unless the item is already Uploaded or Deleted.
    /// </summary>
    internal class vCloudScanData : IvCloudScanData, IDisposable
    {
        /// <summary>
        /// Backing field for Status; the constructor assigns it directly, so construction moves no
        /// files, deletes nothing and raises no event.
        /// </summary>
        private UploadStatus _status = UploadStatus.Idle;

        /// <summary>
        /// Set once DoDispose has run, even when its save failed, so later Dispose or finalizer
        /// calls return at once.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Connection that Upload uses to send the AddRecordDataRequest1 message.
        /// </summary>
        public readonly ClientLeaf Leaf;

        public string Id { get; }

        public string ExamId { get; }

        /// <summary>
        /// Unlike the other ids this one can be changed after construction; the serializer writes
        /// it only when it is non-empty.
        /// </summary>
        public string ExamRecordId { get; set; }

        public string WorkOrderId { get; }

        /// <summary>
        /// Raised after the files have been moved or deleted for a new status, and never when the
        /// assigned value equals the current one.
        /// </summary>
        public event EventHandler StatusChanged;

        public UploadStatus Status {
            get => _status;
            internal set
            {
                if (_status != value)
                {
                    var oldStatus = _status;
                    _status = value;

                    // clean files
                    if (_status == UploadStatus.Uploaded || _status == UploadStatus.Deleted)
                    {
                        Delete(oldStatus);
                    }
                    else
                    {
                        // Move only relocates a file that exists at the source when nothing is at
                        // the destination.
                        Move(oldStatus, _status); // move file to proper folder
                    }

                    // trigger event
                    OnStatusChanged();
                }
            }
        }

        /// <summary>
        /// Current location of the image file; Move changes it only when the file was actually
        /// moved.
        /// </summary>
        public string VidFilePath { get; private set; }

        /// <summary>
        /// Set by Save and by Move; points at the .sd text file for the status under which it was
        /// last written or moved.
        /// </summary>
        public string ScanDataFilePath { get; private set; }
        public string Description { get; }
        public VidType DataType { get; }
        public PatientScanInfo PatientInfo { get; }

        /// <summary>
        /// vidFilePath is the file as handed in; it is renamed to &lt;Id&gt;.vid in the folder for
        /// status, so an item with status Fail ends up at
        /// &lt;WorkingFolder&gt;/Remedical/Failed/&lt;Id&gt;.vid. When loaded from its .sd file the
        /// stored path usually already matches and nothing is moved.
        /// </summary>
        public vCloudScanData(ClientLeaf leaf, IvCloudExamRecord record, string id, string vidFilePath, VidType dataType, string description, PatientScanInfo patientInfo, UploadStatus status)
        {

            _status = status;
            Leaf = leaf;

            ExamRecordId = record.Id;
            ExamId = record.ExamId;
            WorkOrderId = record.WorkOrderId;
            Id = id;
            DataType = dataType;           

            // This one source name is replaced by "From agent"; any other description, including
            // an empty one, is kept as given.
            if (description == "FromSonopost")
            {
                Description = "From agent";
            }
            else
            {
                Description = description; // may belong to diff application, so description has to be unique
            }

            PatientInfo = patientInfo;
            VidFilePath = GetVidFilePath(_status);
            // The comparison is ordinal and ignores case, so a stored path that differs only in
            // letter case is not moved.
            if (string.Compare(VidFilePath, vidFilePath, StringComparison.OrdinalIgnoreCase) != 0)
            {
                File.Move(vidFilePath, VidFilePath); // rename file name to id and move from temp to Working folder
            }

            // save file
            Save();
        }

        /// <summary>
        /// Runs only when Dispose was never called, and saves the .sd file through DoDispose.
        /// </summary>
        ~vCloudScanData()
        {
            DoDispose();
        }

        private void OnStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds the pooled patient message sent with the upload. Returns null when PatientInfo is
        /// null, and each of the UR, GYN, OB and animal sub-messages stays null unless its source
        /// part is present.
        /// </summary>
        private ReportPatientInfoMessage1 CreateReportPatientInfoMessage()
        {
            ReportPatientInfoMessage1 reportPatientInfo = null;
            if (PatientInfo != null)
            {
                //URO
                ReportPatientURInfoMessage urInfo = null;
                if (PatientInfo.PatientUrInfo != null)
                {
                    urInfo = MessagePool.GetMessage<ReportPatientURInfoMessage>();
                    urInfo.PPSACoefficient = this.PatientInfo.PatientUrInfo.PPSACoefficient;
                    urInfo.PSA = this.PatientInfo.PatientUrInfo.PSA;
                }

                //GYN
                ReportPatientGYNInfoMessage gynInfo = null;
                if (PatientInfo.PatientGynInfo != null)
                {
                    gynInfo = MessagePool.GetMessage<ReportPatientGYNInfoMessage>();
                    gynInfo.AB = this.PatientInfo.PatientGynInfo.AB;
                    gynInfo.Ectopic = this.PatientInfo.PatientGynInfo.Ectopic;
                    gynInfo.Gravida = this.PatientInfo.PatientGynInfo.Gravida;
                    gynInfo.LMP = this.PatientInfo.PatientGynInfo.LMP;
                    gynInfo.Para = this.PatientInfo.PatientGynInfo.Para;
                }

                //OB
                ReportPatientOBInfoMessage obInfo = null;
                if (PatientInfo.PatientObInfo != null)
                {
                    obInfo = MessagePool.GetMessage<ReportPatientOBInfoMessage>();
                    //For GYN
                    obInfo.AB = this.PatientInfo.PatientObInfo.AB;
                    obInfo.Ectopic = this.PatientInfo.PatientObInfo.Ectopic;
                    obInfo.Gravida = this.PatientInfo.PatientObInfo.Gravida;
                    obInfo.LMP = this.PatientInfo.PatientObInfo.LMP;
                    obInfo.Para = this.PatientInfo.PatientObInfo.Para;

                    //For OB
                    obInfo.FetusNumber = this.PatientInfo.PatientObInfo.FetusNumber;
                    obInfo.BBT = this.PatientInfo.PatientObInfo.BBT;
                    obInfo.EstimateDueDate = this.PatientInfo.PatientObInfo.EstimateDueDate;
                    obInfo.GestationalAge = this.PatientInfo.PatientObInfo.GestationalAge;
                    obInfo.GestationalAgeOrigin = this.PatientInfo.PatientObInfo.GestationalAgeOrigin;
                }

                //ANIMAL
                PatientAnimalDetailMessage animalDetailMessage = null;
                if (PatientInfo.AnimalDetail != null)
                {
                    animalDetailMessage = MessagePool.GetMessage<PatientAnimalDetailMessage>();
                    animalDetailMessage.Species = PatientInfo.AnimalDetail.Species;
                    animalDetailMessage.Owner = PatientInfo.AnimalDetail.Owner;
                    animalDetailMessage.Breed = PatientInfo.AnimalDetail.Breed;
                }

                var patientId = this.PatientInfo.PatientId;
                var firstName = this.PatientInfo.FirstName;
                var lastName = this.PatientInfo.LastName;

                reportPatientInfo = MessagePool.GetMessage<ReportPatientInfoMessage1>();

                // The message Id is always sent as an empty string.
                reportPatientInfo.Id = string.Empty;

                reportPatientInfo.PatientId = patientId;
                reportPatientInfo.FirstName = firstName;
                reportPatientInfo.LastName = lastName;
                reportPatientInfo.Birthday = this.PatientInfo.Birthday;
                reportPatientInfo.IsMale = this.PatientInfo.IsMale;
                reportPatientInfo.Height = this.PatientInfo.Height;
                reportPatientInfo.Weight = this.PatientInfo.Weight;
                reportPatientInfo.PatientGynInfo = gynInfo;
                reportPatientInfo.PatientObInfo = obInfo;
                reportPatientInfo.PatientUrInfo = urInfo;
                reportPatientInfo.AnimalDetail = animalDetailMessage;
                reportPatientInfo.Age = this.PatientInfo.Age;

            }

            return reportPatientInfo;
        }

        /// <summary>
        /// Marks the item Deleted, which removes both files from the folder of its previous status
        /// and raises StatusChanged; after this, Update throws because no path exists for Deleted.
        /// </summary>
        public void Delete()
        {
            this.Status = UploadStatus.Deleted;
        }

        /// <summary>
        /// Public way to set the status, with the same move, delete and event side effects as the
        /// internal setter.
        /// </summary>
        public void ForceUpdateStaus(UploadStatus status)
        {
            Status = status;
        }

        /// <summary>
        /// Rewrites the .sd file under the current status, for example after ExamRecordId has been
        /// changed.
        /// </summary>
        public void Update()
        {
            Save();
        }

        /// <summary>
        /// Maps a status to &lt;WorkingFolder&gt;/Remedical/&lt;sub&gt;/&lt;Id&gt;.sd. Idle,
        /// Waiting and Uploading use Upload and Fail uses Failed. Any other status except Deleted
        /// leaves the subfolder empty, so the file sits in Remedical itself. Deleted throws because
        /// a deleted item has no location.
        /// </summary>
        private string GetScanDataFilePath(UploadStatus status)
        {
            if (status == UploadStatus.Deleted)
            {
                throw new InvalidOperationException("File already deleted.");
            }

            string subFolder = string.Empty;
            if (status == UploadStatus.Idle || status == UploadStatus.Waiting || status == UploadStatus.Uploading)
            {
                subFolder = "Upload";
            }

            if (status == UploadStatus.Fail)
            {
                subFolder = "Failed";
            }

            string workingFolder = GetWorkingFolder(subFolder);
            string fileName = Id + ".sd";

            return Path.Combine(workingFolder, fileName);
        }

        private string GetWorkingFolder(string subFolder)
        {
            var workingFolder = Path.Combine(vCloudTerminal.WorkingFolder, "Remedical", subFolder);
            // The folder is created on every call, so callers can write or move into it straight
            // away.
            DirectoryHelper.CreateDirectory(workingFolder);
            return workingFolder;
        }

        /// <summary>
        /// Uses the same folder mapping as GetScanDataFilePath with the .vid extension; the two
        /// must stay in step, or Move and Delete would look for the pair in different places.
        /// </summary>
        private string GetVidFilePath(UploadStatus status)
        {
            if (status == UploadStatus.Deleted)
            {
                throw new InvalidOperationException("File already deleted.");
            }

            string subFolder = string.Empty;
            if (status == UploadStatus.Idle || status == UploadStatus.Waiting || status == UploadStatus.Uploading)
            {
                subFolder = "Upload";
            }

            if (status == UploadStatus.Fail)
            {
                subFolder = "Failed";
            }

            string workingFolder = GetWorkingFolder(subFolder);
            string fileName = Id + ".vid";

            return Path.Combine(workingFolder, fileName);
        }


        /// <summary>
        /// Removes both files from where the given old status kept them; the new status has no
        /// folder of its own.
        /// </summary>
        private void Delete(UploadStatus status)
        {
            string scanDataFilePath = GetScanDataFilePath(status);
            string vidFilePath = GetVidFilePath(status);

            FileHelper.DeleteFile(scanDataFilePath);
            FileHelper.DeleteFile(vidFilePath);
        }

        /// <summary>
        /// Writes the .sd file for the current Status and records its path; throws if Status is
        /// Deleted.
        /// </summary>
        private void Save()
        {
            ScanDataFilePath = GetScanDataFilePath(this.Status);
            this.Serialize(ScanDataFilePath);
        }

        /// <summary>
        /// Each file is moved separately, and only when it exists at the source and nothing is at
        /// the destination. A missing file or an occupied target leaves that file, and its path
        /// property, where they were.
        /// </summary>
        private void Move(UploadStatus source, UploadStatus dest)
        {
            string sourceSdPath = GetScanDataFilePath(source);
            string sourceVidPath = GetVidFilePath(source);
            string destSdPath = GetScanDataFilePath(dest);
            string destVidPath = GetVidFilePath(dest);

            if (File.Exists(sourceSdPath) && !File.Exists(destSdPath))
            {
                File.Move(sourceSdPath, destSdPath);
                ScanDataFilePath = destSdPath;
            }

            if (File.Exists(sourceVidPath) && !File.Exists(destVidPath))
            {
                File.Move(sourceVidPath, destVidPath);
                VidFilePath = destVidPath;
            }
        }

        /// <summary>
        /// Checks for cancellation before the file upload, after it and before the server request,
        /// throwing OperationCanceledException each time. A blank token or a null converted reply
        /// throws InvalidOperationException. On any failure this method leaves Status as it was.
        /// </summary>
        public void Upload(StorageInfo storageInfo, CancellationTokenSource cancellationTokenSource)
        {
            if (cancellationTokenSource.IsCancellationRequested)
            {
                throw new OperationCanceledException("Cancelled");
            }

            var imageToken = UploadHelper.UploadFile(storageInfo, VidFilePath, string.Empty, null, cancellationTokenSource, true, false);

            if (cancellationTokenSource.IsCancellationRequested)
            {
                throw new OperationCanceledException("Cancelled");
            }

            if (string.IsNullOrWhiteSpace(imageToken))
            {
                throw new InvalidOperationException("Get token failed when Uploading file");
            }

            ReportPatientInfoMessage1 patientInfoMessage = CreateReportPatientInfoMessage();

            // Only PostScan, Scan and Thumbnail pass through unchanged; any other type is sent as
            // PreScan.
            var dataType = VidType.PreScan;

            if (this.DataType == VidType.PostScan)
            {
                dataType = VidType.PostScan;
            }

            if (this.DataType == VidType.Scan)
            {
                dataType = VidType.Scan;
            }

            if (this.DataType == VidType.Thumbnail)
            {
                dataType = VidType.Thumbnail;
            }
            if (cancellationTokenSource.IsCancellationRequested)
            {
                throw new OperationCanceledException("Cancelled");
            }
            // The pooled request is disposed when the block ends, after the reply has been
            // converted.
            using (var request = MessagePool.GetMessage<AddRecordDataRequest1>())
            {
                request.TerminalRecordId = this.ExamRecordId;
                request.DataType = dataType;
                request.Application = this.Description;
                request.ImageFileToken = imageToken;
                request.PatientInfo = patientInfoMessage;

                // Waits with a timeout of 10000; a null result from AddRecordDataSuccess.Convert
                // counts as failure.
                var resp = AddRecordDataSuccess.Convert(this.Leaf.Send(request, 10000));

                if (resp == null)
                {
                    throw new InvalidOperationException("AddRecordDataRequest fail.");
                }
            }

            // Setting Uploaded deletes both local files and raises StatusChanged.
            this.Status = UploadStatus.Uploaded;
        }

        /// <summary>
        /// Shared by Dispose and the finalizer. It saves only while the item still has files to
        /// keep, logs errors instead of throwing, and marks the object disposed even when the save
        /// fails.
        /// </summary>
        private void DoDispose()
        {
            try
            {
                if (_disposed)
                {
                    return;
                }
                else
                {
                    if (this.Status != UploadStatus.Uploaded && this.Status != UploadStatus.Deleted)
                    {
                        Save();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("vCloudScanData: dispose upload data error:{0}", ex));
            }
            finally
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// The finalizer is suppressed after saving, so the object is not saved a second time when
        /// it is collected.
        /// </summary>
        public void Dispose()
        {
            DoDispose();

            GC.SuppressFinalize(this);
        }

    }

    /// <summary>
    /// Extension methods that store a vCloudScanData as a [ScanData] section of Key = value lines
    /// and rebuild it from such a file.
    /// </summary>
    internal static class vCloudScanDataSerializer
    {
        /// <summary>
        /// Enums are written by name, ExamRecordId only when non-empty, and PatientInfo as one line
        /// of JSON; for example, status Fail is written as "Status = Fail".
        /// </summary>
        public static void Serialize(this vCloudScanData data, string filePath)
        {
            var builder = new StringBuilder();

            builder.AppendLine("[ScanData]");
            builder.AppendLine("Id = " + data.Id);

            if (!string.IsNullOrEmpty(data.ExamRecordId))
            {
                builder.AppendLine("ExamRecordId = " + data.ExamRecordId);
            }

            builder.AppendLine("ExamId = " + data.ExamId);
            builder.AppendLine("WorkOrderId = " + data.WorkOrderId);
            builder.AppendLine($"DataType = {data.DataType}");
            builder.AppendLine("Description = " + data.Description);
            builder.AppendLine("VidFilePath = " + data.VidFilePath);
            builder.AppendLine($"Status = {data.Status}");

            if (data.PatientInfo != null)
            {
                var patientInfo = Newtonsoft.Json.JsonConvert.SerializeObject(data.PatientInfo);
                builder.AppendLine("PatientInfo = " + patientInfo);
            }

            File.WriteAllText(filePath, builder.ToString());
        }

        /// <summary>
        /// Returns null after logging when the file is missing or when reading, parsing or
        /// construction throws.
        /// </summary>
        public static vCloudScanData Deserialize(ClientLeaf leaf, string scanDataFilePath)
        {
            if (File.Exists(scanDataFilePath))
            {
                try
                {
                    var scanDataText = File.ReadAllText(scanDataFilePath);

                    var loader = new ConfigLoader();
                    var configSections = loader.LoadConfig(scanDataText);

                    string id = string.Empty;
                    string examId = string.Empty;
                    string examRecordId = string.Empty;
                    string workOrderId = string.Empty;
                    string vidFilePath = string.Empty;
                    // These defaults stand for keys absent from the file; PatientInfo starts as an
                    // empty object rather than null.
                    var dataType = VidType.PreScan;
                    string description = string.Empty;

                    var status = UploadStatus.Idle;
                    PatientScanInfo patientScanInfo = new PatientScanInfo();

                    foreach (var section in configSections)
                    {
                        // Sections other than ScanData are ignored, and so are unknown keys.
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
                                    case "WorkOrderId":
                                        workOrderId = item.Value;
                                        break;
                                    case "DataType":
                                        // Enum.TryParse always assigns its out argument, so an
                                        // unreadable name leaves the enum's zero value instead of
                                        // the PreScan default.
                                        Enum.TryParse(item.Value, out dataType);
                                        break;
                                    case "Description":
                                        description = item.Value;
                                        break;
                                    case "Status":
                                        Enum.TryParse(item.Value, out status);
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
                                    default:
                                        break;
                                }
                            }
                        }

                    }

                    // The record only carries the three ids; ExamRecordId is empty when the file
                    // had none.
                    var record = new vCloudExamRecord(examRecordId, examId, workOrderId);

                    // The constructor moves the .vid file if the stored path differs from the path
                    // for the stored status, and then saves the .sd file again.
                    return new vCloudScanData(leaf, record, id, vidFilePath, dataType, description, patientScanInfo, status);


                }
                catch (Exception ex)
                {
                    Logger.WriteLineError(string.Format("Load scan data error: {0}", ex));
                }
            }
            return null;
        }
    }
}
