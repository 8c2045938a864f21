/*
 * Manages upload of scan data from a terminal: pending items sit in a dictionary keyed by their
 * ID, each item passed to UploadScanData is queued on a sequence executor, and additions, status
 * updates and removals are reported through ScanDataChanged. Each queued upload first makes sure a
 * server exam record exists, either creating one through CreateExamRecord, which caches
 * exam-to-record IDs in memory and in SQLite, or confirming one through GetExamRecord. It then
 * fetches storage information, cached after the first success, before the item's own Upload runs.
 * Construction reloads scan data saved as .sd files without queuing them, and Dispose cancels
 * pending work and disposes every item.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WingInterfaceLibrary.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities.Executors;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Share;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialReords;
using static Alsaren.vCloud.Common.FIS.Remedicals.UploadStatus;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    internal class Remedical : IRemedical
    {
        private readonly string _terminalId;
        private readonly ClientLeaf _leaf;
        /// <summary>
        /// Guards _examRecordCaches, and every read or write of that list happens inside a lock on
        /// this object.
        /// </summary>
        private readonly object _examRecordCachesLocker = new object();
        /// <summary>
        /// Loaded from SQLite in the constructor, it maps an exam ID to the server record ID so
        /// that a repeated CreateExamRecord for the same exam skips the server.
        /// </summary>
        private readonly IList<ExamRecordCache> _examRecordCaches;
        /// <summary>
        /// Keyed by scan data ID, it holds items from load or UploadScanData until they reach
        /// Uploaded or Deleted or the instance is disposed.
        /// </summary>
        private readonly ConcurrentDictionary<string, vCloudScanData> _uploadingScanDatas =
            new ConcurrentDictionary<string, vCloudScanData>();
        private readonly SequenceExecutor<vCloudScanData> _uploader = new SequenceExecutor<vCloudScanData>("ScanDataUploader");
        /// <summary>
        /// Checked between the steps of each upload and passed into Upload; it is cancelled in
        /// DoDispose and never replaced, so cancellation is permanent for this instance.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private bool _disposed;
        private readonly object _terminalStorageInfoLocker = new object();
        /// <summary>
        /// Filled lazily by GetRemedicalStorageInfo under _terminalStorageInfoLocker and set back
        /// to null on dispose.
        /// </summary>
        private Alsaren.vCloud.Common.Storage.Upload.StorageInfo _terminalStorageInfo;
        public event EventHandler<ScanDataChangedEventArgs> ScanDataChanged;

        #region Constructors

        /// <summary>
        /// The order matters: the SQLite helper must be initialized before GetAll reads the caches,
        /// and _leaf must be assigned before LoadScanDatas, which hands it to each deserialized
        /// item.
        /// </summary>
        public Remedical(string terminalId, ClientLeaf leaf)
        {
            RemedicalSQLiteHelper.Instance.Initialize(vCloudTerminal.WorkingFolder);
            _cancellationTokenSource = new CancellationTokenSource();
            this._terminalId = terminalId;
            this._leaf = leaf;
            _examRecordCaches = RemedicalSQLiteHelper.Instance.GetAll<ExamRecordCache>();
            LoadScanDatas();
        }

        #endregion

        #region Implementation of IRemedical

        /// <summary>
        /// Gets the all scan datas
        /// </summary>
        /// <returns>the all scan datas</returns>
        public IEnumerable<IvCloudScanData> GetScanDatas()
        {
            // ConcurrentDictionary.Values returns a snapshot, so later additions or removals do
            // not change the collection already returned.
            return _uploadingScanDatas.Values;
        }

        /// <summary>
        /// Returns the cached record when the exam ID is known, without a network call. Otherwise
        /// it sends AddRecordRequest and returns null if the reply does not convert to
        /// AddRecordSuccess.
        /// </summary>
        public IvCloudExamRecord CreateExamRecord(string examId, string workOrderId, PatientBasicInfo patientInfo)
        {
            lock (_examRecordCachesLocker)
            {
                var cache = _examRecordCaches.FirstOrDefault(x => x.ExamId == examId);
                if (cache != null)
                {
                    return new vCloudExamRecord(cache.ExamRecordId, cache.ExamId, cache.WorkOrderId);
                }
            }
            // Only Female and Male are carried through to the request; any other GenderType value
            // is sent as None.
            GenderType gender = GenderType.None;
            if (patientInfo.GenderType == GenderType.Female)
            {
                gender = GenderType.Female;
            }
            if (patientInfo.GenderType == GenderType.Male)
            {
                gender = GenderType.Male;
            }
            using (var request = MessagePool.GetMessage<AddRecordRequest>())
            {
                request.TerminalId = _terminalId;
                request.PatientId = patientInfo.Id;
                request.FirstName = patientInfo.FirstName;
                request.LastName = patientInfo.LastName;
                request.ExamId = examId;
                request.WorkOrderId = workOrderId;
                request.Birthday = patientInfo.Birthday;
                request.Gender = gender;

                var result = AddRecordSuccess.Convert(_leaf.Send(request));
                if (result != null)
                {
                    var terminalRecordId = result.TerminalRecordId;
                    var record = new vCloudExamRecord(terminalRecordId, examId, workOrderId);
                    // The lock is not held during the network call, so this second lookup makes
                    // sure only the first result for an exam ID is cached even if two calls raced.
                    lock (_examRecordCachesLocker)
                    {
                        var exist = _examRecordCaches.FirstOrDefault(x => x.ExamId == examId);
                        if (exist == null)
                        {
                            var cache = new ExamRecordCache(examId, terminalRecordId, workOrderId);
                            _examRecordCaches.Add(cache);
                            // Persisting here lets the constructor reload this mapping through
                            // GetAll on the next start.
                            RemedicalSQLiteHelper.Instance.CreateOrUpdateExamRecordCache(cache);
                        }
                    }
                    return record;
                }
            }
            return null;
        }

        /// <summary>
        /// Only builds the item and does not queue it; it still has to be passed to UploadScanData.
        /// The ID is a GUID in "N" format, uppercased: 32 hex digits with no hyphens. Any exception
        /// thrown while building the item is logged, and null is returned.
        /// </summary>
        public IvCloudScanData CreateScanData(IvCloudExamRecord record, string filePath,
            VidType dataType, string description, PatientScanInfo patientInfo, UploadStatus status)
        {
            try
            {
                var id = Guid.NewGuid().ToString("N").ToUpper();
                return new vCloudScanData(_leaf, record, id, filePath, dataType, description,
                    patientInfo, status);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Remedical CreateScanData Error:{ex}");
            }
            return null;
        }

        public IvCloudScanData CreateScanData(string examId, string workOrderId, string filePath,
            VidType dataType, string description, PatientScanInfo patientInfo, UploadStatus status)
        {
            try
            {
                var id = Guid.NewGuid().ToString("N").ToUpper();
                // The record gets an empty record ID built from the exam and work order IDs alone.
                var record = new vCloudExamRecord(string.Empty, examId, workOrderId);
                return new vCloudScanData(_leaf, record, id, filePath, dataType, description,
                    patientInfo, status);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Remedical CreateScanData Error:{ex}");
            }
            return null;
        }

        /// <summary>
        /// Asks the server to confirm the record ID. On success it combines the server's record ID
        /// with the caller's exam and work order IDs; otherwise it returns null.
        /// </summary>
        public IvCloudExamRecord GetExamRecord(string examRecordId, string examId, string workOrderId)
        {
            using (var request = MessagePool.GetMessage<GetRecordRequest>())
            {
                request.TerminalRecordId = examRecordId;
                var result = GetRecordSuccess.Convert(_leaf.Send(request));
                if (result != null)
                {
                    return new vCloudExamRecord(result.TerminalRecordId, examId, workOrderId);
                }
            }
            return null;
        }

        /// <summary>
        /// Only the concrete scan data type can be uploaded; any other implementation throws before
        /// anything is registered.
        /// </summary>
        public void UploadScanData(IvCloudScanData data)
        {
            var scanData = data as vCloudScanData;
            if (scanData == null)
            {
                throw new InvalidOperationException("Not supported scan data.");
            }

            // If an entry with the same ID exists, its handler is detached, and it is disposed
            // unless it is this same instance. This means that re-uploading a reloaded item keeps
            // it alive.
            _uploadingScanDatas.AddOrUpdate(scanData.Id, s => scanData,
                (s, exist) =>
                {
                    exist.StatusChanged -= OnScanDataStatusChanged;
                    if (!ReferenceEquals(exist, scanData))
                    {
                        exist.Dispose();
                    }
                    return scanData;
                });
            // Subscribing after AddOrUpdate, which first detached any existing handler, leaves
            // exactly one subscription even when the same instance is uploaded twice.
            scanData.StatusChanged += OnScanDataStatusChanged;
            OnScanDataChanged(new ScanDataChangedEventArgs(scanData, ScanDataChangeType.Added));
            scanData.Status = UploadStatus.Waiting;
            // The work item always returns true. Every exception is handled inside it, so one
            // failed upload does not propagate out of the executor.
            _uploader.Add(sd =>
            {
                var patientId = string.Empty;
                try
                {
                    if (sd.PatientInfo != null)
                    {
                        patientId = sd.PatientInfo.PatientId;
                    }
                    sd.Status = UploadStatus.Uploading;
                    // An empty record ID means no server record is known yet, so one is created
                    // from the patient details. IsMale true maps to Male, false to Female, and
                    // null to None.
                    if (string.IsNullOrEmpty(sd.ExamRecordId))
                    {
                        GenderType gender = GenderType.None;
                        if (sd.PatientInfo.IsMale.HasValue)
                        {
                            gender = sd.PatientInfo.IsMale.Value ? GenderType.Male: GenderType.Female;
                        }
                        var patientBasicInfo = new PatientBasicInfo
                        {
                            Id = sd.PatientInfo.PatientId,
                            FirstName = sd.PatientInfo.FirstName,
                            LastName = sd.PatientInfo.LastName,
                            Birthday = sd.PatientInfo.Birthday,
                            GenderType = gender
                        };
                        var examRecord = CreateExamRecord(sd.ExamId, sd.WorkOrderId, patientBasicInfo);
                        if (examRecord == null)
                        {
                            throw new InvalidOperationException("Can not create the record on server. patientId:" +
                                                                patientId);
                        }
                        // Storing the new ID means any later attempt with this item takes the
                        // GetExamRecord branch instead of creating a second record.
                        sd.ExamRecordId = examRecord.Id;
                        sd.Update();
                    }
                    else
                    {
                        // The record is only confirmed, not used; if the server no longer returns
                        // it, the upload fails.
                        var record = GetExamRecord(sd.ExamRecordId, sd.ExamId, sd.WorkOrderId);
                        if (record == null)
                        {
                            throw new InvalidOperationException("Can not get the record from server. patientId:" +
                                                                patientId);
                        }
                    }
                    // The cancellation is checked both before and after the storage lookup,
                    // because that lookup may wait on a network request or on another thread
                    // holding its lock.
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("Cancelled.");
                    }
                    var storageInfo = GetRemedicalStorageInfo();
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("Cancelled.");
                    }

                    sd.Upload(storageInfo, _cancellationTokenSource);
                }
                catch (Exception ex)
                {
                    // A missing file is treated as unrecoverable: the item is deleted rather than
                    // marked Fail, and a failure of the delete itself is only logged.
                    if (ex is FileNotFoundException)
                    {
                        Logger.WriteLineError("Update scan data error, it could be a file system error, so delete the file. patientId:" + patientId);
                        try
                        {
                            sd.Delete();
                        }
                        catch (Exception innerException)
                        {
                            Logger.WriteLineError($"Delete sd error, patientId:{patientId},{innerException}");
                        }
                    }
                    else if (ex is ConnectionTimeoutException)
                    {
                        Logger.WriteLineError("The network connection is abnormal. Please check your network status");
                        sd.Status = UploadStatus.Fail;
                        try
                        {
                            sd.Update();
                        }
                        catch (Exception innerException)
                        {
                            Logger.WriteLineError($"update sd error, patientId:{patientId}, {innerException}");
                        }
                    }
                    else
                    {
                        sd.Status = UploadStatus.Fail;
                        try
                        {
                            sd.Update();
                        }
                        catch (Exception innerException)
                        {
                            Logger.WriteLineError($"update sd error, patientId:{patientId}, {innerException}");
                        }
                    }
                    // Every failure path ends here, so each error is logged once with its patient
                    // ID after the branch-specific handling.
                    Logger.WriteLineError($"Upload scan data error patientId:{patientId},{ex}");
                }
                return true;
            }, scanData);
        }

        #endregion

        #region Functions

        /// <summary>
        /// Scans exactly one level of subfolders under WorkingFolder/Remedical for *.sd files. For
        /// example, Remedical/a/b.sd is loaded, but Remedical/b.sd and Remedical/a/c/d.sd are not.
        /// </summary>
        private void LoadScanDatas()
        {
            var folder = Path.Combine(vCloudTerminal.WorkingFolder, "Remedical");
            if (Directory.Exists(folder))
            {
                var subdirectories = Directory.GetDirectories(folder);
                foreach (var subdirectory in subdirectories)
                {
                    var resultFiles = Directory.GetFiles(subdirectory, "*.sd");
                    foreach (var resultFile in resultFiles)
                    {
                        // This skips a file named only ".sd", whose name without the extension is
                        // empty.
                        if (string.IsNullOrEmpty(Path.GetFileNameWithoutExtension(resultFile)))
                        {
                            continue;
                        }
                        var scanData = vCloudScanDataSerializer.Deserialize(_leaf, resultFile);
                        if (scanData == null)
                        {
                            continue;
                        }
                        // When two files hold the same ID, the later file wins, and the earlier
                        // item is detached and disposed.
                        _uploadingScanDatas.AddOrUpdate(scanData.Id, s => scanData,
                            (s, exist) =>
                            {
                                exist.StatusChanged -= OnScanDataStatusChanged;
                                exist.Dispose();
                                return scanData;
                            });
                        scanData.StatusChanged += OnScanDataStatusChanged;
                        OnScanDataChanged(new ScanDataChangedEventArgs(scanData, ScanDataChangeType.Added));
                    }
                }
            }
        }

        /// <summary>
        /// Every status change raises an Update event first. Uploaded items are then removed,
        /// detached, disposed and reported as Removed, while Deleted items are only removed and
        /// detached, with no Dispose and no Removed event.
        /// </summary>
        private void OnScanDataStatusChanged(object sender, EventArgs eventArgs)
        {
            var scanData = (vCloudScanData)sender;
            OnScanDataChanged(new ScanDataChangedEventArgs(scanData, ScanDataChangeType.Update));
            if (scanData.Status == UploadStatus.Uploaded)
            {
                // TryRemove succeeds once per ID, so the removal steps run only once for an item
                // even if Uploaded is signalled again.
                if (_uploadingScanDatas.TryRemove(scanData.Id, out vCloudScanData removed))
                {
                    removed.StatusChanged -= OnScanDataStatusChanged;
                    removed.Dispose();
                    OnScanDataChanged(new ScanDataChangedEventArgs(removed, ScanDataChangeType.Removed));
                }
            }
            if (scanData.Status == UploadStatus.Deleted)
            {
                if (_uploadingScanDatas.TryRemove(scanData.Id, out scanData))
                {
                    scanData.StatusChanged -= OnScanDataStatusChanged;
                }
            }
        }

        /// <summary>
        /// The uploader is stopped before cancelling and disposing the items. The ToArray snapshot
        /// lets entries be removed while looping, and _disposed turns any later Dispose call into a
        /// no-op.
        /// </summary>
        private void DoDispose()
        {
            if (!_disposed)
            {
                _uploader.Dispose(10);
                _cancellationTokenSource?.Cancel();
                var values = _uploadingScanDatas.Values.ToArray();
                foreach (var value in values)
                {
                    value.StatusChanged -= OnScanDataStatusChanged;
                    value.Dispose();
                    if (_uploadingScanDatas.TryRemove(value.Id, out var removed))
                    {
                        OnScanDataChanged(new ScanDataChangedEventArgs(removed, ScanDataChangeType.Removed));
                    }
                }

                lock (_terminalStorageInfoLocker)
                {
                    // The storage information is cleared under the same lock that
                    // GetRemedicalStorageInfo uses.
                    _terminalStorageInfo = null;
                }
                _disposed = true;
            }
        }

        #endregion

        #region Implementation of IDisposable

        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Events Raise

        /// <summary>
        /// Handlers run synchronously on whichever thread caused the change, including the one
        /// running the upload work item.
        /// </summary>
        private void OnScanDataChanged(ScanDataChangedEventArgs e)
        {
            ScanDataChanged?.Invoke(this, e);
        }

        #endregion

        /// <summary>
        /// After this runs, every CreateExamRecord call goes to the server again until new records
        /// are cached.
        /// </summary>
        public void ClearExamRecorderCache()
        {
            lock (_examRecordCachesLocker)
            {
                RemedicalSQLiteHelper.Instance.Reset();
                _examRecordCaches.Clear();
            }
        }

        /// <summary>
        /// 获取影像数据存储服务器存储信息
        /// </summary>
        /// <returns></returns>
        private Alsaren.vCloud.Common.Storage.Upload.StorageInfo GetRemedicalStorageInfo() {
            // The lock covers the network request, so concurrent callers wait and the first
            // success is shared. On failure, null is returned and the field stays null, so the
            // next call tries again.
            lock (_terminalStorageInfoLocker) {
                if (_terminalStorageInfo == null) {
                    using (var request = MessagePool.GetMessage<GetRemedicalStorageInfoRequest>()) {
                        var result = GetServiceStorageInfoResult.Convert(_leaf.Send(request));
                        if (result != null) {
                            var serverUrl = result.StorageServerUrl;
                            var storageType = result.StorageType;
                            var config = result.Config;
                            _terminalStorageInfo = new Alsaren.vCloud.Common.Storage.Upload.StorageInfo
                            {
                                Url = serverUrl,
                                StorageType = storageType,
                                Config = config
                            };
                            // The node mapping is initialized only when a new storage info is
                            // fetched, not on cached calls.
                            Alsaren.vCloud.Common.Storage.ObjectStorageInfo.NodeMapping.NodeMappingInilization(_terminalStorageInfo.StorageNodeItems);
                        }
                    }
                }
                return _terminalStorageInfo;
            }
        }

        /// <summary>
        /// Returns a list with at most one entry holding the converted image bytes and a null
        /// ShareUrl. A missing reply, a failed conversion or any exception yields an empty list.
        /// </summary>
        public List<ReportImageInfo> GetReportImagesByPatientId(string patientId)
        {
            var imageInfo = new List<ReportImageInfo>();
            try
            {
                using (var request = MessagePool.GetMessage<GetShareReportImageByPatientIdRequest>())
                {
                    request.PatientId = patientId;
                    var language = string.Empty;
                    // The five listed culture IDs request Chinese, and any other current culture
                    // requests English.
                    switch (System.Globalization.CultureInfo.CurrentCulture.LCID)
                    {
                        case 2052:
                        case 3076:
                        case 5124:
                        case 4100:
                        case 1028:
                            language = "Chinese";
                            break;
                        default:
                            language = "English";
                            break;
                    }
                    request.Language = language;
                    // If _leaf is null, response is null and the empty list is returned.
                    var response = _leaf?.Send(request);
                    if (response != null)
                    {
                        var result = GetShareReportImageByPatientIdResult.Convert(response);
                        if (result != null)
                        {
                            var reportImages = result.ReportImages;
                            imageInfo.Add(new ReportImageInfo
                            {
                                ReportImages = reportImages.Select(v => v.GetBytes()).ToList(),
                                ShareUrl = null
                            });
                            return imageInfo;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"vCloudTerminal GetReportImagesByPatientId failed error {ex}");
            }
            return imageInfo;
        }
    }
}
