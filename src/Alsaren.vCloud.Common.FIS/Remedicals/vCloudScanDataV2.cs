/*
 * Manages one scan record that waits to be uploaded. Each record is stored as a VID file, optional
 * extra image files and a serialized ".sd" file, all kept in a working subfolder chosen from the
 * upload status. The constructor moves or copies the incoming files into place, reads the
 * application names from the VID and writes the ".sd" file. Changing Status moves those files
 * between subfolders, or deletes them on Uploaded or Deleted, and then raises StatusChanged.
 * Upload sends thumbnails, the VID and the images to storage, then posts exam or consultation data
 * that points at the returned storage URLs. Dispose and the finalizer save the record again while
 * it is still pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SkiaSharp;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Helper;
using Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Protocol.Infrastructures;
using WingInterfaceLibrary.DTO.Comment;
using WingInterfaceLibrary.DTO.Measure;
using WingInterfaceLibrary.DTO.Record;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.Request.Examine;
using WingInterfaceLibrary.Request.Storage;
using WingInterfaceLibrary.Result.Examine;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    internal class vCloudScanDataV2 : IvCloudScanData, IDisposable
    {
        #region 【字段】
        /// <summary>
        /// Backing field for Status. The constructor writes it directly, so setting the initial
        /// status moves no files and raises no event.
        /// </summary>
        private UploadStatus _status;

        private readonly IRemedicalService _remedicalService;

        private readonly IStorageService _storageService;

        public string Id { get; }

        public string ExamId { get; }

        public string PatientId { get; }

        public string PatientIdInServer { get; set; }

        public string ExamRecordId { get; set; }

        public string WorkOrderId { get; }

        public string ProjectCode { get; set; }

        public List<ImageItem> ImageList { get; set; }

        private readonly IDeviceService _deviceService;
        private readonly string _token;
        private bool _disposed;
        private const string BreastImageLocation = "BreastImageLocation";
        private const string LiverImageLocation = "LiverImageLocation";
        private const string ThyroidImageLocation = "ThyroidImageLocation";
        /// <summary>
        /// Called after a 4002 upload error when a new exam record is created and ProjectCode is
        /// empty, so whoever owns this record can map ExamId to the new record code.
        /// </summary>
        private Action<ExamRecordCache> _updateExamRecordCache;
        /// <summary>
        /// The counterpart of the callback above, used instead when ProjectCode is set; it also
        /// receives the project code.
        /// </summary>
        private Action<ExamRecordCacheForResearch> _updateExamRecordCacheForResearch;

        #endregion 【字段】

        #region 【属性】

        /// <summary>
        /// Status decides where the record's files live on disk, so setting it has side effects.
        /// Assigning the current value does nothing at all: no file work and no event.
        /// </summary>
        public UploadStatus Status
        {
            get => _status;
            internal set
            {
                // The former status is needed because Delete and Move rebuild the old file paths
                // from it. After _status changes, the file locations can no longer be derived from
                // the field.
                if (_status != value)
                {
                    var formerStatus = _status;
                    _status = value;

                    // Uploaded and Deleted both remove the local files from the folder of the
                    // former status. For example, Uploading to Uploaded deletes Upload/<Id>.sd,
                    // Upload/<Id>.vid and the images.
                    if (_status == UploadStatus.Uploaded || _status == UploadStatus.Deleted)
                    {
                        Delete(formerStatus);
                    }
                    else
                    {
                        // Every other transition relocates the files. For example, Uploading to
                        // Fail moves them from the Upload subfolder to the Failed subfolder.
                        Move(formerStatus, _status);
                    }

                    // Raised only after the files have been deleted or moved, so handlers see the
                    // new paths. An exception thrown by Delete or Move stops the event, but
                    // _status has already changed.
                    OnStatusChanged();
                }
            }
        }

        public string VidFilePath { get; private set; }

        public string ScanDataFilePath { get; private set; }

        public string Description { get; }

        public string Application { get; }

        public string ApplicationCategory { get; }

        public VidType DataType { get; }

        public PatientScanInfo PatientInfo { get; }

        public MeasuredResultsDTO MeasuredResults { get; }

        public ScanImageDTO CommentResults { get; }

        public bool CanRecreateExamRecord { get; }

        public bool IsScreenShotVersion { get; }

        public bool IsConsultationData { get; }

        #endregion 【属性】

        #region 【事件】

        public event EventHandler StatusChanged;

        #endregion 【事件】

        #region 【构造方法】

        /// <summary>
        /// The initial status must not be Deleted, because the path helpers throw
        /// InvalidOperationException for it. The record argument supplies ExamRecordId, ExamId and
        /// WorkOrderId.
        /// </summary>
        public vCloudScanDataV2(string patientId,
            IvCloudExamRecord record,
            string id,
            string vidFilePath,
            VidType dataType,
            string description,
            PatientScanInfo patientInfo,
            UploadStatus status,
            IRemedicalService remedicalService,
            IStorageService storageService,
            IDeviceService deviceService,
            string token,
            Action<ExamRecordCache> updateExamRecordCache,
            MeasuredResultsDTO measuredResults,
            ScanImageDTO commentResults,
            bool isScreenShotVersion,
            bool canRecreateExamRecord,
            bool isConsultationData,
            string projectCode,
            List<ImageItem> imageList,
            Action<ExamRecordCacheForResearch> updateExamRecordCacheForResearch)
        {
            PatientId = patientId;
            _status = status;
            _token = token;
            _remedicalService = remedicalService;
            _storageService = storageService;
            _deviceService = deviceService;
            ExamRecordId = record.Id;
            ExamId = record.ExamId;
            WorkOrderId = record.WorkOrderId;
            Id = id;
            DataType = dataType;
            Description = description;
            PatientInfo = patientInfo;
            MeasuredResults = measuredResults;
            CommentResults = commentResults;
            IsScreenShotVersion = isScreenShotVersion;
            CanRecreateExamRecord = canRecreateExamRecord;
            IsConsultationData = isConsultationData;
            ProjectCode = projectCode;
            _updateExamRecordCache = updateExamRecordCache;
            _updateExamRecordCacheForResearch = updateExamRecordCacheForResearch;
            // ImageList always starts empty. The images passed in are copied into it only when a
            // project code is given; without one they are ignored completely.
            ImageList = new List<ImageItem>();
            if (!string.IsNullOrEmpty(projectCode) && imageList != null)
            {
                for (var i = 0; i < imageList.Count; i++)
                {
                    // A missing image is logged and skipped, so it never enters ImageList. The
                    // loop index keeps counting, so the file names of later images still use their
                    // original position.
                    if (!File.Exists(imageList[i].FilePath))
                    {
                        Logger.WriteLineError("vCloudScanDataV2 image file not exists " + imageList[i].FilePath);
                        continue;
                    }

                    // The target name is built from Id, the index and the old extension, in the
                    // folder for the current status. For example, Id "abc", index 1, "scan.png"
                    // and Waiting give .../RemedicalV2/Upload/abc_1.png.
                    var newImageFile = GetImageFilePath(_status, imageList[i].FilePath, i);
                    if (!string.IsNullOrWhiteSpace(newImageFile))
                    {
                        // The comparison ignores case, so an image already at its target path,
                        // even with different letter case, is left where it is.
                        if (string.Compare(imageList[i].FilePath, newImageFile, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            // Files that are already under the terminal working folder are moved.
                            // Files from anywhere else are copied and overwrite any existing
                            // target, which leaves the source untouched.
                            if (imageList[i].FilePath.StartsWith(vCloudTerminalV2.WorkingFolder))
                            {
                                File.Move(imageList[i].FilePath, newImageFile);
                            }
                            else
                            {
                                File.Copy(imageList[i].FilePath, newImageFile, true);
                            }
                        }
                        ImageList.Add(new ImageItem(imageList[i].ImgType, newImageFile));
                    }
                }   
            }
            // The VID path is always recomputed from the status, as <Id>.vid in the status
            // subfolder. The path passed in is only the current location to move from.
            VidFilePath = GetVidFilePath(_status);

            // The VID is moved only when the paths differ beyond letter case. File.Move throws if
            // a different file already exists at the target.
            if (string.Compare(VidFilePath, vidFilePath, StringComparison.OrdinalIgnoreCase) != 0)
            {
                File.Move(vidFilePath, VidFilePath);
            }
            // Records with this description skip opening the VID: Application becomes empty and
            // ApplicationCategory keeps the description text itself.
            if (description == "FromSonopost")
            {
                Application = string.Empty;
                ApplicationCategory = description;
            }
            else
            {
                // Both names stay null when the VID has no probe or the probe has no application,
                // because the null-conditional chain ends early.
                using(var alsarenImageData = new AlsarenImageData(VidFilePath))
                {
                    ApplicationCategory = alsarenImageData.Probe?.Application?.ApplicationCategoryName;
                    Application = alsarenImageData.Probe?.Application?.ApplicationName;
                }
            }
            // Writes the ".sd" file for the initial status and sets ScanDataFilePath, so a new
            // record is persisted as soon as it is built.
            Save();
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization. It gives
        /// an undisposed pending record a last chance to be saved.
        /// </summary>
        ~vCloudScanDataV2()
        {
            DoDispose();
        }

        private void OnStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion 【构造方法】

        #region 【公有方法】

        /// <summary>
        /// Goes through the Status setter, so the files are removed from the folder of the current
        /// status and StatusChanged fires. Calling it again does nothing, because the status is
        /// unchanged.
        /// </summary>
        public void Delete()
        {
            Status = UploadStatus.Deleted;
        }

        /// <summary>
        /// Uses the same setter rules as any other status change: files are moved or deleted and
        /// the event is raised, but only when the value differs. Passing Deleted deletes the files.
        /// </summary>
        public void ForceUpdateStaus(UploadStatus status)
        {
            Status = status;
        }

        /// <summary>
        /// Re-serializes the record to the ".sd" path for the current status, for example after
        /// PatientIdInServer, ExamRecordId or ProjectCode has been changed from outside.
        /// </summary>
        public void Update()
        {
            Save();
        }

        #endregion 【公有方法】

        #region 【私有方法】
        /// <summary>
        /// The subfolder mapping: Idle, Waiting and Uploading go to "Upload", Fail and
        /// FailBecauseExamIsFinished go to "Failed", and any other status except Deleted gives an
        /// empty subfolder, which is the RemedicalV2 root.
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
            if (status == UploadStatus.Fail || status == UploadStatus.FailBecauseExamIsFinished)
            {
                subFolder = "Failed";
            }
            string workingFolder = GetWorkingFolder(subFolder);
            // For example, Id "abc" with status Fail gives
            // <WorkingFolder>/RemedicalV2/Failed/abc.sd.
            string fileName = string.Format("{0}{1}", Id, ".sd");
            return Path.Combine(workingFolder, fileName);
        }
        /// <summary>
        /// Creates the folder on every call, so callers can write into the returned path right
        /// away, even just to compute a path.
        /// </summary>
        private string GetWorkingFolder(string subFolder)
        {
            string workingFolder = Path.Combine(vCloudTerminalV2.WorkingFolder, "RemedicalV2", subFolder);
            DirectoryHelper.CreateDirectory(workingFolder);
            return workingFolder;
        }
        /// <summary>
        /// Uses the same subfolder mapping as the ".sd" path, so the VID and its ".sd" file always
        /// share a folder for a given status.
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
            if (status == UploadStatus.Fail || status == UploadStatus.FailBecauseExamIsFinished)
            {
                subFolder = "Failed";
            }
            string workingFolder = GetWorkingFolder(subFolder);
            string fileName = string.Format("{0}{1}", Id, ".vid");
            return Path.Combine(workingFolder, fileName);
        }
        /// <summary>
        /// The extension is taken from oldImagePath, so calls with an already renamed path such as
        /// abc_0.png give back the same name in another folder. Only the folder changes with the
        /// status.
        /// </summary>
        private string GetImageFilePath(UploadStatus status, string oldImagePath, int index)
        {
            string extension = Path.GetExtension(oldImagePath);
            if (status == UploadStatus.Deleted)
            {
                throw new InvalidOperationException("File already deleted.");
            }
            string subFolder = string.Empty;
            if (status == UploadStatus.Idle || status == UploadStatus.Waiting || status == UploadStatus.Uploading)
            {
                subFolder = "Upload";
            }
            if (status == UploadStatus.Fail || status == UploadStatus.FailBecauseExamIsFinished)
            {
                subFolder = "Failed";
            }
            string workingFolder = GetWorkingFolder(subFolder);
            string fileName = string.Format("{0}_{1}{2}", Id, index, extension);
            return Path.Combine(workingFolder, fileName);
        }

        /// <summary>
        /// Paths are rebuilt from the status passed in, not from the stored properties. The caller
        /// must pass the status the files were saved under, which is the former status in the
        /// setter.
        /// </summary>
        private void Delete(UploadStatus status)
        {
            var statusFile = GetScanDataFilePath(status);
            var vidFile = GetVidFilePath(status);
            if(ImageList != null)
            {
                for (int i = 0; i < ImageList.Count; i++)
                {
                    var imageFile = GetImageFilePath(status, ImageList[i].FilePath, i);
                    FileHelper.DeleteFile(imageFile);
                }
            }
            FileHelper.DeleteFile(statusFile);
            FileHelper.DeleteFile(vidFile);
        }

        /// <summary>
        /// The target path always follows the current Status, so saving after a status change
        /// writes into the new subfolder.
        /// </summary>
        private void Save()
        {
            ScanDataFilePath = GetScanDataFilePath(Status);
            vCloudScanData2Serializer.Serialize(this, ScanDataFilePath);
        }

        /// <summary>
        /// Each file moves only when its source exists and its target does not. If a file already
        /// exists at the target, the source stays put and the matching path property is not
        /// updated.
        /// </summary>
        private void Move(UploadStatus source, UploadStatus dest)
        {
            var sourceScanDataFile = GetScanDataFilePath(source);
            var sourceVidFile = GetVidFilePath(source);
            var destScanDataFile = GetScanDataFilePath(dest);
            var destVidFile = GetVidFilePath(dest);

            if (File.Exists(sourceScanDataFile) && !File.Exists(destScanDataFile))
            {
                File.Move(sourceScanDataFile, destScanDataFile);
                ScanDataFilePath = destScanDataFile;
            }

            if (File.Exists(sourceVidFile) && !File.Exists(destVidFile))
            {
                File.Move(sourceVidFile, destVidFile);
                VidFilePath = destVidFile;
            }
            // ImageList is rebuilt with new items. An image that was not moved keeps its source
            // path, so later uploads read the file wherever it actually is.
            if (ImageList != null)
            {
                List<ImageItem> list = new List<ImageItem>();
                for (var i = 0; i < ImageList.Count; i++)
                {
                    var sourceImageFile = GetImageFilePath(source, ImageList[i].FilePath, i);
                    var destImageFile = GetImageFilePath(dest, ImageList[i].FilePath, i);

                    if (File.Exists(sourceImageFile) && !File.Exists(destImageFile))
                    {
                        File.Move(sourceImageFile, destImageFile);
                        list.Add(new ImageItem(ImageList[i].ImgType, destImageFile));
                    }
                    else
                    {
                        list.Add(new ImageItem(ImageList[i].ImgType, sourceImageFile));
                    }
                }
                ImageList = list;
            }
        }
        /// <summary>
        /// Steps run in a fixed order: check the VID, upload thumbnails (when enabled), upload the
        /// VID, upload the images, then post the exam data. Any failure before the final post
        /// throws and leaves Status unchanged.
        /// </summary>
        public void Upload(CancellationTokenSource cancellationTokenSource)
        {
            // A VID with no frames is rejected before anything is sent, because the thumbnails and
            // the preview are taken from frame 0.
            using (var alsarenImageData = new AlsarenImageData(VidFilePath))
            {
                if (alsarenImageData.ImageCount <= 0)
                {
                    throw new FileNotFoundException("The AlsarenImageData Image Count <=0");
                }
            }
            var firstImageToken = string.Empty;
            var previewImageToken = string.Empty;
            ImageLocationDTO imageLocation = null;
            // When thumbnails are turned off in the server config, the cover and preview tokens
            // stay empty strings and the image location stays null in the request.
            if (vCloudServerConfig.Instance.IsUploadThumbnail)
            {
                // The upload helpers catch every exception, including cancellation, and return an
                // empty string. An empty result is turned into InvalidOperationException here, so
                // a cancelled thumbnail upload surfaces as that exception.
                var imageToken = UploadFirstImage(cancellationTokenSource);
                if (string.IsNullOrWhiteSpace(imageToken))
                {
                    throw new InvalidOperationException("Get token failed when Uploading first image");
                }

                firstImageToken = imageToken;
                var previewToken = UploadPreviewImage(cancellationTokenSource);
                if (string.IsNullOrWhiteSpace(previewToken))
                {
                    throw new InvalidOperationException("Get token failed when Uploading preview image");
                }

                previewImageToken = previewToken;

                // May return null when the VID carries no recognized location data. That is not
                // treated as an error.
                imageLocation = GetImageLocation(cancellationTokenSource);
            }
            // The storage URL returned by the upload is used as the file token in the request that
            // follows.
            var vidFileToken = UploadVidFile(cancellationTokenSource);
            if (string.IsNullOrWhiteSpace(vidFileToken))
            {
                throw new InvalidOperationException("Get token failed when Uploading VID file");
            }

            // AlsarenVidSingle is the default. Any VidType other than the three listed cases is
            // sent as a single Alsaren VID.
            var remedicalFileDataType = RemedicalFileDataTypeEnum.AlsarenVidSingle;
            switch (DataType)
            {
                case VidType.AlsarenVidMovie:
                    remedicalFileDataType = RemedicalFileDataTypeEnum.AlsarenVidMovie;
                    break;

                case VidType.ThirdVidSingle:
                    remedicalFileDataType = RemedicalFileDataTypeEnum.ThirdVidSingle;
                    break;

                case VidType.ThirdVidMovie:
                    remedicalFileDataType = RemedicalFileDataTypeEnum.ThirdVidMovie;
                    break;
            }

            // FileInfo.Length reads the size of the VID file as it sits on disk now, after any
            // moves made by status changes.
            var vidFileInfo = new FileInfo(VidFilePath);
            var vidSize = vidFileInfo.Length;
            // Consultation data is posted through the device service with ExamRecordId as the
            // consultation code. No extra images and no image location are sent, and a false
            // result throws rather than retrying.
            if (IsConsultationData)
            {
                var consultRequest = new UploadConsultationDataRequest()
                {
                    Token = _token,
                    ConsultationCode = ExamRecordId,
                    FileToken = vidFileToken,
                    FileSize = vidSize,
                    Application = Application,
                    ApplicationCategory = ApplicationCategory,
                    FileDataType = remedicalFileDataType,
                    PreviewFileToken = previewImageToken,
                    CoverImageToken = firstImageToken,
                    MeasuredResult = MeasuredResults,
                    CommentResult = CommentResults,
                };

                if (cancellationTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Cancelled");
                }

                var uploadConsultSuccess = JsonRpcHelper.UploadConsultationData(_deviceService, consultRequest);
                if (!uploadConsultSuccess)
                {
                    throw new InvalidDataException("JsonRPCHelper UploadExamData Result is false");
                }
                // Setting Uploaded deletes the local VID and ".sd" files through the Status
                // setter.
                Status = UploadStatus.Uploaded;
            }
            else
            {
                List<ImgItem> imgItemList = new List<ImgItem>();
                if (ImageList != null)
                {
                    // Each image is uploaded in turn, and the first failure aborts the whole
                    // upload. FileInfo.Length throws FileNotFoundException if an image file has
                    // disappeared.
                    foreach (var item in ImageList)
                    {
                        var imageFileInfo = new FileInfo(item.FilePath);
                        var imageSize = imageFileInfo.Length;
                        var imageToken = UploadImageFile(cancellationTokenSource, item.FilePath); 
                        if (string.IsNullOrWhiteSpace(imageToken))
                        {
                            throw new InvalidOperationException("Get token failed when Uploading image file: " + item.FilePath);
                        }
                        imgItemList.Add(new ImgItem
                        {
                            FileToken = imageToken,
                            ImgType = item.ImgType,
                            FileSize = imageSize
                        });
                    }
                }

                var uploadRequest = new UploadExamDataRequest()
                {
                    Token = _token,
                    ExamCode = ExamRecordId,
                    FileToken = vidFileToken,
                    FileSize = vidSize,
                    Application = Application,
                    ApplicationCategory = ApplicationCategory,
                    FileDataType = remedicalFileDataType,
                    PreviewFileToken = previewImageToken,
                    CoverImageToken = firstImageToken,
                    MeasuredResult = MeasuredResults,
                    CommentResult = CommentResults,
                    ImageLocation = imageLocation,
                    ExamTime = PatientInfo.ExamTime,
                    ProjectCode = ProjectCode,
                    ImgList = imgItemList
                };

                // This is the last cancellation check before the server call. The retry calls
                // below do not check cancellation again.
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Cancelled");
                }

                var result = JsonRpcHelper.UploadExamData(_remedicalService, uploadRequest);
                if (result == null)
                {
                    throw new InvalidDataException("JsonRPCHelper UploadExamData Result is null");
                }
                if (result.IsSuccess)
                {
                    Status = UploadStatus.Uploaded;
                    return;
                }

                if (!result.IsSuccess)
                {
                    //如果错误码返回4002->已结束检查
                    if (result.ErrorCode == 4002)
                    {
                        if (!CanRecreateExamRecord)
                        {
                            Status = UploadStatus.FailBecauseExamIsFinished;
                            // Save runs after the setter has moved the files, so the ".sd" file in
                            // the Failed folder is rewritten with the new status.
                            Save();
                            return;
                        }
                        //重新创建检查记录
                        var createExamSuccess = CreateExamRecord(string.Empty, out var newExamRecordId);
                        if (createExamSuccess)
                        {
                            ExamRecordId = newExamRecordId;
                            // The same request object is reused, so the files uploaded earlier are
                            // not sent again; only the exam code changes.
                            uploadRequest.ExamCode = ExamRecordId;
                            // The cache callback is chosen by ProjectCode: an empty code uses the
                            // plain exam-record cache, and any other value uses the research
                            // cache, which also stores the project code.
                            if (string.IsNullOrEmpty(ProjectCode))
                            {
                                //更新缓存
                                var examRecordCache = new ExamRecordCache(ExamId, newExamRecordId, WorkOrderId);
                                _updateExamRecordCache.Invoke(examRecordCache);
                            }
                            else
                            {
                                //更新缓存
                                var examRecordCache = new ExamRecordCacheForResearch(ExamId, newExamRecordId, WorkOrderId, ProjectCode);
                                _updateExamRecordCacheForResearch.Invoke(examRecordCache);
                            }

                            //上传
                            result = JsonRpcHelper.UploadExamData(_remedicalService, uploadRequest);
                            if (result == null)
                            {
                                throw new InvalidDataException("JsonRPCHelper UploadExamData Result is null");
                            }
                            if (result.IsSuccess)
                            {
                                Status = UploadStatus.Uploaded;
                                return;
                            }

                            throw new InvalidDataException(string.Format("JsonRPCHelper UploadExamData Fail,Error Code is {0}", result.ErrorCode));
                        }

                        throw new InvalidDataException("JsonRPCHelper UploadExamData Fail:FailBecauseExamIsFinished and ReCreateExamRecord Result is false");
                    }

                    //如果错误码为4015-> 检查不存在，则用原来的检查编号重建检查信息
                    if (result.ErrorCode == 4015)
                    {
                        //创建检查信息
                        var createExamSuccess = CreateExamRecord(ExamRecordId, out var newExamRecordId);
                        if (createExamSuccess && ExamRecordId == newExamRecordId)
                        {
                            //再次调用上传
                            result = JsonRpcHelper.UploadExamData(_remedicalService, uploadRequest);
                            if (result == null)
                            {
                                throw new InvalidDataException("JsonRPCHelper UploadExamData Result is null");
                            }
                            if (result.IsSuccess)
                            {
                                Status = UploadStatus.Uploaded;
                                return;
                            }

                            throw new InvalidDataException(string.Format("JsonRPCHelper UploadExamData Fail,Error Code is {0}", result.ErrorCode));
                        }

                        throw new InvalidDataException("JsonRPCHelper UploadExamData Fail:ReCreateExamRecord Result is false");
                    }

                    // Any error code other than 4002 or 4015 throws with the code in the message,
                    // so no retry is attempted.
                    throw new InvalidDataException(string.Format("JsonRPCHelper UploadExamData Fail,Error Code is {0}",result.ErrorCode));
                }

                Status = UploadStatus.Fail;
            }
        }
        /// <summary>
        /// Checks three cases in order: a breast location (position and quadrant), a liver
        /// position, and a generic single-position group. The first match is returned, or null if
        /// none matches.
        /// </summary>
        private ImageLocationDTO GetImageLocation(CancellationTokenSource cancellationTokenSource)
        {
            if (cancellationTokenSource.IsCancellationRequested)
            {
                throw new OperationCanceledException("Cancelled");
            }

            using (var alsarenImageData = new AlsarenImageData(VidFilePath))
            {
                // Reads the VID's extended data. When nothing can be parsed or there is no data,
                // the method falls through to return null.
                var extendedData = VidExtendedData.FromBytes(alsarenImageData.ExtendedData);

                if (extendedData != null && extendedData.Data != null)
                {
                    //拿到vid内部的影像部位信息，如：乳腺，肝脏，甲状腺
                    var key = extendedData.Data.Keys.FirstOrDefault(t =>
                        t.Element == "Position" && t.Group == BreastImageLocation);
                    var quadrantKey = extendedData.Data.Keys.FirstOrDefault(t => t.Element == "Quadrant" && t.Group == BreastImageLocation);

                    // A breast location needs both keys, and both values must parse as enum names
                    // or numbers. If either one is missing or fails to parse, the liver and
                    // generic checks are tried next.
                    if (key != null && quadrantKey != null)
                    {
                       // A null value becomes a null string, which TryParse rejects, so a key
                       // without a value counts as unparsed.
                       var positionParsed = Enum.TryParse(extendedData.Data[key].GetValue()?.ToString(),out Position position);
                       if (positionParsed)
                       {
                          var quadrantParsed = Enum.TryParse(extendedData.Data[quadrantKey].GetValue()?.ToString(),out QuadrantEnum quadrantPosition);
                          if (quadrantParsed)
                          {
                             return new ImageLocationDTO
                             {
                                Position = position.ToString(), 
                                Quadrant = quadrantPosition.ToString(), 
                                //部位类型，如：Liver，Thyroid，Breast
                                Group = key.Group
                             };
                          }
                       }
                    }

                    // The liver location has no quadrant; only its position value is parsed, as a
                    // LiverPosition.
                    key = extendedData.Data.Keys.FirstOrDefault(t =>
                        t.Element == "Position" && t.Group == LiverImageLocation);
                    if (key != null)
                    {
                        var liverPositionParsed = Enum.TryParse(extendedData.Data[key].GetValue()?.ToString(),
                            out LiverPosition liverPosition);
                        if (liverPositionParsed)
                        {
                            return new ImageLocationDTO
                            {
                                Position = liverPosition.ToString(),
                                Group = key.Group
                            };
                        }
                    }

                    // Fallback: the first Position key with a non-blank group is used only when
                    // that group has no other elements. For example, {Thyroid/Position} matches,
                    // but {Breast/Position, Breast/Quadrant} does not.
                    key = extendedData.Data.Keys.FirstOrDefault(t =>
                        t.Element == "Position" && !string.IsNullOrWhiteSpace(t.Group));
                    string groupName = key?.Group;

                    //甲状腺
                    if (key != null && !extendedData.Data.Keys.Any(x => x.Group == groupName && x.Element != "Position"))
                    {
                        // The position is sent as the raw stored text without enum checks, so its
                        // value is not validated here.
                        return new ImageLocationDTO
                        {
                            Group = groupName,
                            Position = extendedData.Data[key].GetValue()?.ToString()
                        };
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Returns true only when the server answers with a non-empty exam code. A null result or
        /// an empty code gives false and an empty newExamRecordId.
        /// </summary>
        private bool CreateExamRecord(string examRecordId, out string newExamRecordId)
        {
            var request = new CreateExaminfoRequest
            {
                Token = _token,
                PatientType = vCloudServerConfig.Instance.PatientType.ToString(),
                ExamRecordCode = examRecordId,
                PatientInfo = DTOConverter.RenderPatientInfo(PatientInfo, ExamId),
                PatientScanInfoList = DTOConverter.RenderPatientScanInfo(PatientInfo),
                IsScreenshotVersion = IsScreenShotVersion,
                PatientCode = PatientIdInServer,
                ExamTime = PatientInfo.ExamTime,
                ProjectCode = ProjectCode
            };
            // The record is built from the patient data held in this object. PatientIdInServer is
            // sent as the patient code, so it must be set before a recreate can target the right
            // patient.
            CreateExaminfoResult result = JsonRpcHelper.CreateExamInfo(_remedicalService, request);
            if (result == null || string.IsNullOrEmpty(result.ExamCode))
            {
                newExamRecordId = string.Empty;
                return false;
            }
            newExamRecordId = result.ExamCode;
            return true;
        }

        /// <summary>
        /// Uploads frame 0 exactly as stored in the VID, without compression, as
        /// "firstImage_&lt;VID name&gt;.jpg". Any failure, including cancellation, is logged and
        /// turned into an empty string.
        /// </summary>
        private string UploadFirstImage(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Cancelled");
                }

                var firstImageFileName = "firstImage_" + Path.GetFileNameWithoutExtension(VidFilePath) + ".jpg";
                using (var vidFile = new AlsarenImageData(VidFilePath))
                {
                    var vidImage = vidFile.GetImage(0);
                    var request = new FileServiceRequest()
                    {
                        FileName = firstImageFileName,
                        IsRechristen = true,
                        Token = _token
                    };
                    // The storage service returns the target URL, the content type and an
                    // authorization value. A null result is thrown and then caught below, giving
                    // the same empty-string outcome.
                    var authorizationInfo = JsonRpcHelper.GetAuthorization(_storageService, request);
                    if (authorizationInfo == null)
                    {
                        throw new Exception("GetAuthorization Error,AuthorizationInfo is null ");
                    }
                    var success = UploadFileHelper.UploadFile(authorizationInfo.StorageUrl, vidImage?.ImageData,
                       authorizationInfo.ContentType, authorizationInfo.Authorization, null, cancellationTokenSource);
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("Cancelled");
                    }
                    if (success)
                    {
                        // The storage URL itself serves as the token of the uploaded file.
                        return authorizationInfo.StorageUrl;
                    }
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Upload First Image Error:{0}", ex));
                return string.Empty;
            }
        }

        /// <summary>
        /// Works like UploadFirstImage, but frame 0 is first scaled down to a small JPEG by
        /// Compress, and the file is named "preview_&lt;VID name&gt;.jpg".
        /// </summary>
        private string UploadPreviewImage(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Cancelled");
                }

                var previewImageFileName = "preview_" + Path.GetFileNameWithoutExtension(VidFilePath) + ".jpg";
                
                using (var vidFile = new AlsarenImageData(VidFilePath))
                {
                    var vidImage = vidFile.GetImage(0);
                    var request = new FileServiceRequest()
                    {
                        FileName = previewImageFileName,
                        IsRechristen = true,
                        Token = _token
                    };
                    var authorizationInfo = JsonRpcHelper.GetAuthorization(_storageService, request);
                    if (authorizationInfo == null)
                    {
                        throw new Exception("GetAuthorization Error,AuthorizationInfo is null ");
                    }

                    //压缩图片
                    var compressImageData = Compress(vidImage);
                    
                    var success = UploadFileHelper.UploadFile(authorizationInfo.StorageUrl, compressImageData?.ImageData,
                        authorizationInfo.ContentType, authorizationInfo.Authorization, null, cancellationTokenSource);

                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("Cancelled");
                    }

                    if (success)
                    {
                        return authorizationInfo.StorageUrl;
                    }

                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Upload Preview Image Error:{0}", ex));
                return string.Empty;
            }
        }

        /// <summary>
        /// Uploads the VID file from its path, keeping the local file name (for example "abc.vid").
        /// As with the other helpers, an empty return means failure or cancellation.
        /// </summary>
        private string UploadVidFile(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Cancelled");
                }

                //获取VidFile的文件名
                var vidFileName = Path.GetFileName(VidFilePath);

                var request = new FileServiceRequest()
                {
                    FileName = vidFileName,
                    IsRechristen = true,
                    Token = _token
                };
                var authorizationInfo = JsonRpcHelper.GetAuthorization(_storageService, request);
                if (authorizationInfo == null)
                {
                    throw new Exception("GetAuthorization Error,AuthorizationInfo is null ");
                }
                var success = UploadFileHelper.UploadFile(authorizationInfo.StorageUrl, VidFilePath,
                    authorizationInfo.ContentType, authorizationInfo.Authorization, null, cancellationTokenSource);
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Cancelled");
                }
                if (success)
                {
                    return authorizationInfo.StorageUrl;
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Upload Vid File Error:{0}", ex));
                return string.Empty;
            }
        }

        /// <summary>
        /// The general form used for the extra images. The name sent to storage is the local file
        /// name, such as "abc_0.png", and every failure becomes an empty string.
        /// </summary>
        private string UploadImageFile(CancellationTokenSource cancellationTokenSource, string filePath)
        {
            try
            {
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Cancelled");
                }

                var fileName = Path.GetFileName(filePath);

                var request = new FileServiceRequest()
                {
                    FileName = fileName,
                    IsRechristen = true,
                    Token = _token
                };
                var authorizationInfo = JsonRpcHelper.GetAuthorization(_storageService, request);
                if (authorizationInfo == null)
                {
                    throw new Exception("GetAuthorization Error,AuthorizationInfo is null ");
                }

                var success = UploadFileHelper.UploadFile(authorizationInfo.StorageUrl, filePath,
                    authorizationInfo.ContentType, authorizationInfo.Authorization, null, cancellationTokenSource);

                if (cancellationTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Cancelled");
                }
                if (success)
                {
                    return authorizationInfo.StorageUrl;
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Upload Image File :{0} Error:{1}", filePath, ex));
                return string.Empty;
            }
        }

        /// <summary>
        /// Saves only pending records. Uploaded and Deleted records have no files left, and saving
        /// them would recreate a ".sd" file, or throw for Deleted.
        /// </summary>
        private void DoDispose()
        {
            try
            {
                // The _disposed check makes repeat calls, from Dispose and then the finalizer or
                // from Dispose twice, save at most once.
                if (!_disposed && Status != UploadStatus.Uploaded && Status != UploadStatus.Deleted)
                {
                    Save();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"vCloudScanData: dispose upload data error:{ex}");
            }
            finally
            {
                // Set in finally, so even a failed save marks the object as disposed and is never
                // tried again.
                _disposed = true;
            }
        }

        /// <summary>
        /// Scales the frame to a fixed 100-pixel height, keeping the aspect ratio, and re-encodes
        /// it as JPEG with compressLevel as the quality (80 by default).
        /// </summary>
        private AlsarenImage Compress(AlsarenImage alsarenImage, long compressLevel = 80)
        {
            var imageData = alsarenImage.ImageData;
            using (var imageStream = new MemoryStream(imageData))
            {
                using (var skBitmap = SKBitmap.Decode(imageStream))
                {
                    //高度压缩比例
                    var heightRatio = 100.0 / skBitmap.Height;
                    // A ratio of 1 or more means the frame is already 100 pixels high or shorter,
                    // so the original image is returned untouched.
                    if (heightRatio < 1)
                    {
                        var width = (int)(skBitmap.Width * heightRatio);
                        var height = 100;

                        //如果压缩率为1 则不需要压缩
                        SKBitmap resizeBitmap = skBitmap;
                        if (skBitmap.Width != width || skBitmap.Height != height)
                        {
                            resizeBitmap = skBitmap.Resize(new SKImageInfo(width, height), SKFilterQuality.High);
                        }

                        try
                        {
                            // Wraps the resized pixels in a pixmap with the bitmap's own color
                            // type, so the JPEG encoder reads the pixel memory as it is laid out.
                            using (var skPixmap = new SKPixmap(new SKImageInfo(resizeBitmap.Width, resizeBitmap.Height, resizeBitmap.ColorType), resizeBitmap.GetPixels()))
                            {
                                using (var memoryStream = new SKDynamicMemoryWStream())
                                {
                                    SKPixmap.Encode(memoryStream, skPixmap, SKEncodedImageFormat.Jpeg, (int)compressLevel);
                                    imageData = memoryStream.CopyToData().ToArray();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any encode error is rethrown with its details in the message.
                            // UploadPreviewImage catches it and reports an empty token.
                            throw new Exception($"Compress error:{ex}");
                        }
                        finally
                        {
                            resizeBitmap.Dispose();
                        }
                        // The original frame index is kept, with the new size and the JPEG bytes.
                        var compressAlsarenImage = new AlsarenImage(alsarenImage.Index, width, height, imageData);
                        return compressAlsarenImage;
                    }
                }
            }

            return alsarenImage;
        }
        #endregion 【私有方法】
        /// <summary>
        /// Saves a pending record once, then turns off the finalizer, so the save is not attempted
        /// again during garbage collection.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }
    }
}
