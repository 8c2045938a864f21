/*
 * Represents one captured video waiting to be uploaded for a student, kept on disk as a copy of
 * the video plus a small .tcd record. Both files sit in a folder chosen by the upload status, and
 * changing Status moves them between folders or, for Uploaded and Deleted, deletes them, then
 * raises StatusChanged for the owning Teaching object. Upload sends the video to object storage
 * and registers the returned token with the server. The record is rewritten by the constructor,
 * Update and Dispose, so it carries the latest status.
 */
using System;
using System.IO;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Helper;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.Teaching;

namespace Alsaren.vCloud.Common.FIS.Teaching
{
    internal class TeachingCaptureData : ITeachingCaptureData
    {
        private readonly ClientLeaf _leaf;
        private bool _disposed;
        private string _captureDataFilePath;
        private UploadStatus _status;
        private string _fileName;
        public event EventHandler StatusChanged;

        public string Id { get; }
        public string OrginalFilePath { get; }
        public string UserId { get; }

        /// <summary>
        /// Files are handled in the previous status's folder before StatusChanged fires, so
        /// handlers see them already moved or gone. E.g. Waiting to Fail moves
        /// Upload/&lt;Id&gt;.tcd and .vid into Failed; the moved .tcd still holds the old status
        /// until Save runs.
        /// </summary>
        public UploadStatus Status
        {
            get => _status;
            internal set
            {
                if (_status != value)
                {
                    var previousStatus = _status;
                    _status = value;

                    if (_status == UploadStatus.Uploaded || _status == UploadStatus.Deleted)
                    {
                        Delete(previousStatus);
                    }
                    else
                    {
                        Move(previousStatus, _status);
                    }

                    OnStatusChanged();
                }
            }
        }

        /// <summary>
        /// Path of the working copy of the video, or empty when neither the original nor a cached
        /// copy exists; Move keeps it current.
        /// </summary>
        public string VidFilePath { get; private set; }

        /// <summary>
        /// Copies the video into the folder for the given status and writes the .tcd there at once.
        /// </summary>
        public TeachingCaptureData(ClientLeaf leaf, string vidFilePath, string id, string userId,
            UploadStatus status)
        {
            _leaf = leaf;
            _status = status;
            Id = id;
            OrginalFilePath = vidFilePath;
            _fileName = GetFileName(vidFilePath);
            UserId = userId;
            VidFilePath = CopyVidFile(vidFilePath, _status);
            Save();
        }

        ~TeachingCaptureData()
        {
            DoDispose();
        }

        public void Upload(vCloud.Common.Storage.Upload.StorageInfo storageInfo, CancellationTokenSource cancellationTokenSource)
        {
            if (string.IsNullOrWhiteSpace(VidFilePath))
                throw new InvalidOperationException("Can not get the vid file:" + VidFilePath);

            if (string.IsNullOrWhiteSpace(UserId))
                throw new InvalidOperationException("Can not get userId,vid file path:" + VidFilePath);

            // The upload must return a non-empty token, and cancellation is checked right after
            // it, so a cancelled upload never registers a record.
            var uploadToken = UploadHelper.UploadFile(storageInfo, VidFilePath, string.Empty, null, cancellationTokenSource, true,false);
            if (cancellationTokenSource.IsCancellationRequested) throw new OperationCanceledException("Cancelled");

            if (string.IsNullOrEmpty(uploadToken)) throw new ArgumentNullException("The Upload File Token is Empty");

            // Registers the uploaded file under the student, with the original file name minus its
            // extension as the application; a missing reply throws so the caller marks the item
            // Fail.
            using (var request = MessagePool.GetMessage<AddTeachingRecordDatasRequest>())
            {
                request.StudentId = UserId;
                request.DataType = VidType.RemoteNdi;
                request.Application = _fileName;
                request.ImageFileToken = uploadToken;

                var response = AddTeachingRecordDataSuccess.Convert(_leaf.Send(request));
                if (response == null) throw new InvalidOperationException("AddRecordDataRequest fail.");
            }
        }

        /// <summary>
        /// Rewrites the .tcd in the current status folder so it records the current status.
        /// </summary>
        public void Update()
        {
            Save();
        }

        public void ForceUpdateStaus(UploadStatus status)
        {
            Status = status;
        }

        /// <summary>
        /// Deleted removes both files from the current status folder; after that any path lookup
        /// throws, since Deleted has no folder.
        /// </summary>
        public void Delete()
        {
            Status = UploadStatus.Deleted;
        }

        private void OnStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Strips the extension by text replacement: "scan01.vid" gives "scan01", and a path
        /// without an extension gives an empty name.
        /// </summary>
        private string GetFileName(string path)
        {
            var fileNameWithExtension = Path.GetFileName(path);
            var ex = Path.GetExtension(path);
            var fileName = string.Empty;
            if (!string.IsNullOrEmpty(fileNameWithExtension) && !string.IsNullOrEmpty(ex))
            {
                fileName = fileNameWithExtension.Replace(ex, string.Empty);
            }
            return fileName;
        }

        /// <summary>
        /// An existing original is copied unless a copy is already in place, as when reloaded from
        /// a .tcd; otherwise a cached copy is reused if present, else the result is empty.
        /// </summary>
        private string CopyVidFile(string filePath, UploadStatus status)
        {
            if (File.Exists(filePath))
            {
                var destPath = GetVidFilePath(status);
                if (!File.Exists(destPath)) File.Copy(filePath, destPath);

                return destPath;
            }

            var cachedPath = status != UploadStatus.Deleted ? GetVidFilePath(status) : string.Empty;
            return File.Exists(cachedPath) ? cachedPath : string.Empty;
        }

        private void Save()
        {
            _captureDataFilePath = GetTeachingCaptureDataFilePath(Status);
            this.Serialize(_captureDataFilePath);
        }

        private void Delete(UploadStatus status)
        {
            FileHelper.DeleteFile(GetTeachingCaptureDataFilePath(status));
            FileHelper.DeleteFile(GetVidFilePath(status));
        }

        /// <summary>
        /// Each file moves only if it exists at the source and nothing is at the destination; when
        /// both folders are the same, as for Waiting to Uploading, nothing moves.
        /// </summary>
        private void Move(UploadStatus source, UploadStatus dest)
        {
            var sourceDataFilePath = GetTeachingCaptureDataFilePath(source);
            var destDataFilePath = GetTeachingCaptureDataFilePath(dest);
            if (File.Exists(sourceDataFilePath) && !File.Exists(destDataFilePath))
            {
                File.Move(sourceDataFilePath, destDataFilePath);
                _captureDataFilePath = destDataFilePath;
            }

            var sourceVidPath = GetVidFilePath(source);
            var destVidPath = GetVidFilePath(dest);
            if (File.Exists(sourceVidPath) && !File.Exists(destVidPath))
            {
                File.Move(sourceVidPath, destVidPath);
                VidFilePath = destVidPath;
            }
        }

        private string GetTeachingCaptureDataFilePath(UploadStatus status)
        {
            var folder = GetUploadStatusFolder(status);
            var filename = Id + ".tcd";
            return Path.Combine(folder, filename);
        }

        private string GetVidFilePath(UploadStatus status)
        {
            var folder = GetUploadStatusFolder(status);
            var filename = Id + ".vid";
            return Path.Combine(folder, filename);
        }

        /// <summary>
        /// Idle, Waiting and Uploading share Upload, Fail uses Failed, Deleted throws, and any
        /// other status maps to RemoteExamination itself.
        /// </summary>
        private string GetUploadStatusFolder(UploadStatus status)
        {
            if (status == UploadStatus.Deleted)
                throw new InvalidOperationException("File already deleted.");

            var subFolder = string.Empty;
            if (status == UploadStatus.Idle || status == UploadStatus.Waiting || status == UploadStatus.Uploading)
                subFolder = "Upload";
            if (status == UploadStatus.Fail)
                subFolder = "Failed";
            return GetWorkingFolder(subFolder);
        }


        private string GetWorkingFolder(string subFolder)
        {
            var result = Path.Combine(vCloudTerminal.WorkingFolder, "RemoteExamination", subFolder);
            // Creates the folder on demand so later writes and moves have a target.
            DirectoryHelper.CreateDirectory(result);
            return result;
        }

        /// <summary>
        /// Saves the record unless the item is finished, so an interrupted upload leaves a .tcd
        /// that can be loaded again; runs once.
        /// </summary>
        private void DoDispose()
        {
            if (!_disposed)
            {
                if (Status != UploadStatus.Uploaded && Status != UploadStatus.Deleted) Save();

                _disposed = true;
            }
        }

        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }
    }
}
