/*
 * A single teaching capture file with its own upload status. Upload takes storage info and a
 * cancellation source. StatusChanged fires when the status moves, and ForceUpdateStaus sets it
 * directly.
 */
using System;
using System.Threading;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Common.Storage.Upload;

namespace Alsaren.vCloud.Common.FIS.Teaching
{
    public interface ITeachingCaptureData
    {
        event EventHandler StatusChanged;

        string Id { get; }
        string UserId { get; }
        UploadStatus Status { get; }
        string VidFilePath { get; }

        /// <summary>
        /// The caller passes in and owns the CancellationTokenSource.
        /// </summary>
        void Upload(StorageInfo storageInfo, CancellationTokenSource cancellationTokenSource);
        void Update();
        void ForceUpdateStaus(UploadStatus status);
        void Delete();
    }
}
