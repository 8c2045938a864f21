/*
 * Tracks one video file queued for vStation upload and mirrors its state in a .vd record on disk.
 * The record lives under FolderPath/vStation, in an Upload or Failed subfolder chosen by status.
 * Each status change moves or deletes the record, then raises StatusChanged, which vStation
 * listens to. The constructor writes the record at once, and disposal or finalisation saves it
 * again unless it is uploaded or deleted.
 */
using System;
using System.IO;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Helper;
using Alsaren.IUS.Common.Log;
namespace Alsaren.vCloud.Common.FIS.vStation
{
    public class vStationVidData : IDisposable
    {
        public string Id { get; }
        public string VidFilePath { get; private set; }
        public string StoreFilePath { get; private set; }

        public event EventHandler StatusChanged;

        private UploadStatus _status;

        private bool _disposed;

        public UploadStatus Status
        {
            get => _status;
            internal set
            {
                // Setting the same value does nothing and raises no event.
                if (_status != value)
                {
                    var source = _status;
                    _status = value;
                    // Finished states remove the file from the previous status's folder; once
                    // Deleted, any further change throws, because Deleted has no path.
                    if (_status == UploadStatus.Uploaded || _status == UploadStatus.Deleted)
                    {
                        Delete(source);
                    } 
                    else
                    {
                        // Idle, Waiting and Uploading share the Upload folder, so switching among
                        // them leaves the file in place; Fail to Waiting moves it from Failed to
                        // Upload.
                        Move(source, _status);
                    }
                    OnStatusChanged();
                }
            }
        }

        public vStationVidData(string id, string vidFilePath,UploadStatus status)
        {
            _status = status;
            Id = id;
            VidFilePath = vidFilePath;
            // Writes the record immediately; a Deleted status makes this throw.
            Save();

        }
        ~vStationVidData()
        {
            DoDispose();
        }
        private void OnStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Delete()
        {
            Status = UploadStatus.Deleted;
        }

        public void ForceUpdateStatus(UploadStatus status)
        {
            Status = status;
        }

        /// <summary>
        /// Rewrites the record at the path for the current status.
        /// </summary>
        public void Update()
        {
            Save();
        }

        /// <summary>
        /// Example: Id ABC with status Fail gives FolderPath/vStation/Failed/ABC.vd.
        /// </summary>
        private string GetStoreFilePath(UploadStatus status)
        {
            if (status == UploadStatus.Deleted)
            {
                throw new InvalidOperationException("File already deleted.");
            }

            var subFolder = string.Empty;
            switch (status)
            {
                case UploadStatus.Idle:
                case UploadStatus.Waiting:
                case UploadStatus.Uploading:
                    subFolder = "Upload";
                    break;
                case UploadStatus.Fail:
                    subFolder = "Failed";
                    break;
                // Uploaded falls through with an empty subfolder, which puts the file directly in
                // the vStation folder.
                default:
                    break;
            }
            var workingFolder = GetWorkingFolder(subFolder);
            var fileName = Id+".vd";
            return Path.Combine(workingFolder,fileName);
        }

        private string GetWorkingFolder(string subFolder)
        {
            var workingFolder = System.IO.Path.Combine(vStation.FolderPath, "vStation", subFolder);
            DirectoryHelper.CreateDirectory(workingFolder);
            return workingFolder;
        }

        private void Delete(UploadStatus status)
        {
            FileHelper.DeleteFile(GetStoreFilePath(status));
        }
        private void Save()
        {
            StoreFilePath = GetStoreFilePath(Status);
            vStationVidDataSerializer.Serialize(this,StoreFilePath);
        }

        private void Move(UploadStatus source,UploadStatus dest)
        {
            var sourceFile = GetStoreFilePath(source);
            var destFile = GetStoreFilePath(dest);
            // Skips the move when the source is gone or the destination already exists;
            // StoreFilePath then keeps its old value.
            if (System.IO.File.Exists(sourceFile) && !System.IO.File.Exists(destFile))
            {
                System.IO.File.Move(sourceFile,destFile);
                StoreFilePath = destFile;
            }
        }

        private void DoDispose()
        {
            try
            {
                if (_disposed || Status == UploadStatus.Uploaded ||
                    Status == UploadStatus.Deleted)
                {
                    return;
                }

                Save();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"vCloudScanData: dispose upload data error:{ex}");
            }
            finally
            {
                // Set in finally, so a failed save is logged and not retried.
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
