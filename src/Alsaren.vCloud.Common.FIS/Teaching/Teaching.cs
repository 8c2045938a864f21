/*
 * Manages a student's teaching session on a terminal: login by password or by a scanned unique
 * code, logoff, and a queue that uploads captured video files and registers them with the server.
 * Server notifications arrive through the leaf's MessageArrived event and go through the same
 * HandleLogin path as a password login. Tracked capture data live in _uploadingCaptureDatas keyed
 * by Id, and each entry's StatusChanged handler is attached while it is tracked, so status changes
 * become CaptureDataChanged events and finished items are dropped. Uploads are queued on a
 * SequenceExecutor and share one cancellation source and a lazily fetched storage info. Dispose
 * stops the queue, cancels uploads, ends the session and releases every tracked item.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities.Executors;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;
using Alsaren.vCloud.Protocol.Messages.Terminal.Teaching;

namespace Alsaren.vCloud.Common.FIS.Teaching
{
    internal class Teaching : ITeaching
    {
        private readonly Alsaren.IUS.Common.Network.Leaf.ClientLeaf _leaf;
        private readonly string _terminalId;

        /// <summary>
        /// Tracked capture data keyed by Id; entries are added by UploadCaptureData and
        /// LoadScanDatas and removed when their status becomes Uploaded or Deleted, or in
        /// DoDispose.
        /// </summary>
        private readonly ConcurrentDictionary<string, TeachingCaptureData> _uploadingCaptureDatas =
            new ConcurrentDictionary<string, TeachingCaptureData>();

        /// <summary>
        /// Queue that runs UploadToTeaching for every item passed to UploadCaptureData.
        /// </summary>
        private readonly Alsaren.IUS.Common.Utilities.Executors.SequenceExecutor<TeachingCaptureData> _uploader =
            new SequenceExecutor<TeachingCaptureData>("TeachingScanDataUploader");

        private string _currentStudentId;
        private string _currentStudentName;
        private StudentAccountState _studentState;
        private bool _disposed;
        /// <summary>
        /// Code returned by the last GetUniqueCode call; a scan notification logs a student in only
        /// when its code equals this one, and an empty value matches nothing.
        /// </summary>
        private string _currentUniqueCode;
        /// <summary>
        /// Shared by every upload so DoDispose can cancel an upload in progress, and any upload
        /// that starts afterwards stops before sending data.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Storage target fetched once from the server and reused by all uploads; guarded by
        /// _terminalStorageInfoLocker and cleared in Dispose.
        /// </summary>
        private vCloud.Common.Storage.Upload.StorageInfo _terminalStorageInfo;
        private readonly object _terminalStorageInfoLocker = new object();

        public Teaching(string terminalId, ClientLeaf leaf)
        {
            _terminalId = terminalId;
            _leaf = leaf;
            _leaf.MessageArrived += OnMessageArrived;
            _cancellationTokenSource = new CancellationTokenSource();
            StudentState = StudentAccountState.Unknown;
        }

        /// <summary>
        /// The finalizer runs the full Dispose, including the logoff request when a student is
        /// still connected.
        /// </summary>
        ~Teaching()
        {
            Dispose();
        }

        public string StudentId => _currentStudentId;
        public string StudentName => _currentStudentName;

        /// <summary>
        /// Raises StudentAccountStateChanged only when the value differs, so assigning the same
        /// state twice notifies once.
        /// </summary>
        public StudentAccountState StudentState
        {
            get => _studentState;
            set
            {
                if (_studentState != value)
                {
                    _studentState = value;
                    StudentAccountStateChanged?.Invoke(this, _studentState);
                }
            }
        }

        public event EventHandler<StudentAccountState> StudentAccountStateChanged;
        public event EventHandler<CaptureDataChangedArgs> CaptureDataChanged;

        /// <summary>
        /// Each message is offered to both notification converters and handled by whichever returns
        /// a non-null result.
        /// </summary>
        private void OnMessageArrived(object sender, Message e)
        {
            var notification = TeachingScanSuccessNotification.Convert(e);
            if (notification != null) HandleTeachingScanSuccessNotification(notification);

            var replaceNotification = TeachingAccountReplacedNotification.Convert(e);
            if (replaceNotification != null) HandleTeachingAccountReplacedNotification(replaceNotification);
        }

        private void HandleTeachingScanSuccessNotification(TeachingScanSuccessNotification scanNotification)
        {
            var uniqueCode = scanNotification.UniqueCode;
            Logger.WriteLineInfo("Recieve Code:" + uniqueCode + ",currentCode:" + _currentUniqueCode);
            // Notifications carrying a stale or foreign code are only logged; e.g. after
            // GetUniqueCode returned "A1", a notification with "B2" changes nothing.
            if (!string.IsNullOrEmpty(uniqueCode) && _currentUniqueCode == uniqueCode)
            {
                var status = ConvertToStudentAccountState(scanNotification.Status);
                HandleLogin(status, scanNotification.AccountId, scanNotification.AccountName);
            }
        }

        private void HandleTeachingAccountReplacedNotification(
            TeachingAccountReplacedNotification replaceNotification)
        {
            // Only the student logged in here is marked Replaced; replacement of any other account
            // is ignored.
            if (_currentStudentId == replaceNotification.AccountId)
                StudentState = StudentAccountState.Replaced;
        }

        /// <summary>
        /// On Connected, stores the id and name and loads saved capture data before the state
        /// changes, so listeners reacting to Connected already find the student's items; other
        /// statuses leave the stored student untouched and only update the state.
        /// </summary>
        private void HandleLogin(StudentAccountState status, string studentId, string studentName)
        {
            if (status == StudentAccountState.Connected)
            {
                Logger.WriteLineInfo("Student Login Success:" + studentId + "," + studentName);
                _currentStudentId = studentId;
                _currentStudentName = studentName;

                LoadScanDatas();
            }

            StudentState = status;
        }

        /// <summary>
        /// Sends a login request and feeds the result through HandleLogin, storing the typed
        /// account name as the student name. Returns Unknown when no result can be converted or
        /// anything throws, with the error logged.
        /// </summary>
        public StudentAccountState StudentLogin(string accountName, string password)
        {
            try
            {
                using (var request = MessagePool.GetMessage<TerminalTeachingLoginRequest>())
                {
                    request.TerminalId = _terminalId;
                    request.Name = accountName;
                    request.Password = password;

                    var response = TerminalTeachingLoginResult.Convert(_leaf.Send(request));
                    if (response != null)
                    {
                        var state = ConvertToStudentAccountState(response.Status);

                        HandleLogin(state, response.AccountId, accountName);
                        return state;
                    }
                }

                return StudentAccountState.Unknown;
            }
            catch (Exception exp)
            {
                Logger.WriteLineError($"Student {accountName} login failed,{exp}");
                return StudentAccountState.Unknown;
            }
        }

        /// <summary>
        /// Maps the server's login status to the client state; any status not listed becomes
        /// Unknown.
        /// </summary>
        private StudentAccountState ConvertToStudentAccountState(LoginStatus status)
        {
            return status switch
            {
                LoginStatus.Success => StudentAccountState.Connected,
                LoginStatus.WrongAccount => StudentAccountState.WrongAccount,
                LoginStatus.WrongPassword => StudentAccountState.WrongPassword,
                LoginStatus.WrongRole => StudentAccountState.WrongRoleType,
                _ => StudentAccountState.Unknown
            };
        }

        /// <summary>
        /// The state stays Unknown unless the server confirms success; the finally block applies it
        /// even after an exception, so a failed logoff leaves the student Unknown rather than
        /// Connected.
        /// </summary>
        public void StudentLogOff()
        {
            var state = StudentAccountState.Unknown;
            try
            {
                using (var request = MessagePool.GetMessage<TerminalTeachingLogoffRequest>())
                {
                    request.AccountId = _currentStudentId;

                    var response = TerminalTeachingLogoffResult.Convert(_leaf.Send(request));
                    if (response != null && response.Status == LogoffStatus.Success)
                    {
                        // Clearing the id makes CreateCaptureData refuse new items until the next
                        // login.
                        _currentStudentId = string.Empty;
                        state = StudentAccountState.DisConnected;
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.WriteLineError($"Student Log off error :{exp}");
            }
            finally
            {
                StudentState = state;
            }
        }

        /// <summary>
        /// Asks the server for a code that a scan login must echo back and keeps it in
        /// _currentUniqueCode. With no reply, or one that can't be converted, the stored code is
        /// cleared and an empty string returned, so no scan notification can match. Exceptions from
        /// Send are not caught here.
        /// </summary>
        public string GetUniqueCode()
        {
            using (var request = MessagePool.GetMessage<GetTeachingUniqueCodeRequest>())
            {
                request.TerminalId = _terminalId;
                var res = _leaf.Send(request);
                if (res != null)
                {
                    var response = GetTeachingUniqueCodeResult.Convert(res);
                    if (response != null)
                    {
                        _currentUniqueCode = response.UniqueCode;
                        return response.UniqueCode;
                    }
                }
            }

            _currentUniqueCode = string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// ConcurrentDictionary.Values is a snapshot taken at the call; later adds and removals are
        /// not reflected in the returned collection.
        /// </summary>
        public IEnumerable<ITeachingCaptureData> GetCaptureDatas()
        {
            return _uploadingCaptureDatas.Values;
        }

        public ITeachingCaptureData CreateCaptureData(string filePath, UploadStatus status)
        {
            // Requires a logged-in student and a non-empty path; otherwise both values are logged
            // and null is returned.
            if (string.IsNullOrEmpty(_currentStudentId) || string.IsNullOrEmpty(filePath))
            {
                Logger.WriteLineError("StudentId:" + _currentStudentId + ",filePath:" + filePath);
                return null;
            }

            // The "N" format gives 32 hex digits without hyphens; this id names the item's .tcd
            // and .vid files.
            var id = Guid.NewGuid().ToString("N");
            // The constructor copies the video into the working folder and writes its .tcd record,
            // but the item is not tracked until UploadCaptureData.
            return new TeachingCaptureData(_leaf, filePath, id, _currentStudentId, status);
        }

        public void UploadCaptureData(ITeachingCaptureData data)
        {
            // Only this assembly's TeachingCaptureData can be queued, since uploading uses its
            // internal status setter and its Upload method.
            if (!(data is TeachingCaptureData captureData))
                throw new InvalidOperationException("Not supported scan data.");
            // An entry with the same Id is replaced: the old object's handler is detached, and it
            // is disposed only if it is a different instance, so re-queuing the same object keeps
            // it usable.
            _uploadingCaptureDatas.AddOrUpdate(captureData.Id, s => captureData, (s, exist) =>
            {
                exist.StatusChanged -= OnCaptureDataStatusChanged;
                if (!ReferenceEquals(exist, captureData)) exist.Dispose();
                return captureData;
            });
            // Attached after AddOrUpdate detached any earlier handler, so a re-queued instance
            // ends up with exactly one handler.
            captureData.StatusChanged += OnCaptureDataStatusChanged;
            OnScanDataChanged(new CaptureDataChangedArgs(captureData, ScanDataChangeType.Added));

            // Setting Waiting moves the item's files into the Upload folder and, through
            // StatusChanged, raises an Update event after the Added one.
            captureData.Status = UploadStatus.Waiting;
            _uploader.Add(UploadToTeaching, captureData);
        }

        /// <summary>
        /// Returns true in every path; failures are recorded on the item's status rather than
        /// reported to the executor.
        /// </summary>
        private bool UploadToTeaching(TeachingCaptureData data)
        {
            try
            {
                // Uploading shares the Upload folder with Waiting, so this raises events without
                // moving files.
                data.Status = UploadStatus.Uploading;
                var storageInfo = GetTeachingStorageInfo();
                // Checked after the storage info is fetched, so an upload cancelled by DoDispose
                // still stops before any data is sent.
                if (_cancellationTokenSource.IsCancellationRequested) throw new OperationCanceledException("Cancelled");

                data.Upload(storageInfo, _cancellationTokenSource);
                // Uploaded deletes the local .tcd and .vid, and OnCaptureDataStatusChanged then
                // drops and disposes the item.
                data.Status = UploadStatus.Uploaded;
            }
            catch (Exception exp)
            {
                // A missing file marks the item Deleted, which deletes whatever files remain and
                // removes it from tracking.
                if (exp is FileNotFoundException)
                {
                    Logger.WriteLineError($"Update capture data error, it could be a file system error, so delete the file. studentId:{data.UserId}");
                    try
                    {
                        data.Delete();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError($"Delete capture data error, studentId:{data.UserId},{ex}");
                    }
                }
                else if (exp is ConnectionTimeoutException)
                {
                    Logger.WriteLineError($"The network connection is abnormal. Please check your network status");
                    // Fail moves the files into the Failed folder; Update then rewrites the .tcd
                    // there so the recorded status reads Fail.
                    data.Status = UploadStatus.Fail;
                    try
                    {
                        data.Update();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError($"update capture data error, studentId:{data.UserId}, {ex}");
                    }

                }
                else
                {
                    // Any other error, including cancellation, is handled the same way: marked
                    // Fail and the record saved.
                    data.Status = UploadStatus.Fail;
                    try
                    {
                        data.Update();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError($"update capture data error, studentId:{data.UserId}, {ex}");
                    }
                }

                // Logged for every failure, after the item has been handled.
                Logger.WriteLineError($"Upload capture data error studentId:{data.UserId},{exp}");
            }

            return true;
        }

        private void OnScanDataChanged(CaptureDataChangedArgs e)
        {
            CaptureDataChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Rebuilds tracking from .tcd files in every subfolder of RemoteExamination, keeping only
        /// the current student's records; loaded items are announced but not queued for upload.
        /// Deserializing also rewrites each record and may copy its video again.
        /// </summary>
        private void LoadScanDatas()
        {
            var userDataFolder = Path.Combine(vCloudTerminal.WorkingFolder, "RemoteExamination");
            if (Directory.Exists(userDataFolder))
                foreach (var folder in Directory.GetDirectories(userDataFolder))
                foreach (var captureDataFile in Directory.GetFiles(folder, "*.tcd"))
                {
                    var captureData = TeachingCaptureDataSerializer.Deserialize(_leaf, captureDataFile);
                    // Unreadable records and other students' records are skipped and left on disk.
                    if (captureData == null || captureData.UserId != _currentStudentId) continue;
                    // Unlike UploadCaptureData, an existing entry is always disposed, since a
                    // deserialized record is always a new instance.
                    _uploadingCaptureDatas.AddOrUpdate(captureData.Id, s => captureData, (s, exist) =>
                    {
                        exist.StatusChanged -= OnCaptureDataStatusChanged;
                        exist.Dispose();
                        return captureData;
                    });
                    captureData.StatusChanged += OnCaptureDataStatusChanged;
                    OnScanDataChanged(new CaptureDataChangedArgs(captureData, ScanDataChangeType.Added));
                }
        }

        /// <summary>
        /// Every status change is reported as Update first. Uploaded and Deleted then also remove
        /// the item, but only Uploaded disposes it and raises Removed.
        /// </summary>
        private void OnCaptureDataStatusChanged(object sender, EventArgs e)
        {
            var data = (TeachingCaptureData) sender;
            OnScanDataChanged(new CaptureDataChangedArgs(data, ScanDataChangeType.Update));

            if (data.Status == UploadStatus.Uploaded && _uploadingCaptureDatas.TryRemove(data.Id, out var removedData))
            {
                removedData.StatusChanged -= OnCaptureDataStatusChanged;
                removedData.Dispose();
                OnScanDataChanged(new CaptureDataChangedArgs(removedData, ScanDataChangeType.Removed));
            }

            if (data.Status == UploadStatus.Deleted && _uploadingCaptureDatas.TryRemove(data.Id, out var deletedData)) deletedData.StatusChanged -= OnCaptureDataStatusChanged;
        }

        /// <summary>
        /// The queue is disposed and the token cancelled before the session ends, so uploads stop
        /// first. Items are disposed, which saves their .tcd, before they are removed, so
        /// unfinished uploads can be loaded again by LoadScanDatas at the next login.
        /// </summary>
        private void DoDispose()
        {
            if (!_disposed)
            {
                Logger.WriteLineInfo("Teaching Dispose");
                _uploader.Dispose(10);
                _cancellationTokenSource?.Cancel();
                if (StudentState == StudentAccountState.Connected)
                {
                    // With this flag set, listeners are told DisConnected without a logoff
                    // request; the event bypasses the StudentState setter, so _studentState itself
                    // stays Connected.
                    if (Alsaren.vCloud.FIS.CrossPlatform.Common.CommonParameter.Instance.IsFeatureReleased)
                    {
                        StudentAccountStateChanged?.Invoke(this,StudentAccountState.DisConnected);
                    }
                    else
                    {
                        StudentLogOff();
                    }

                }

                // ToArray takes a copy so entries can be removed while looping.
                foreach (var captureData in _uploadingCaptureDatas.Values.ToArray())
                {
                    captureData.StatusChanged -= OnCaptureDataStatusChanged;
                    captureData.Dispose();
                    if (_uploadingCaptureDatas.TryRemove(captureData.Id, out var removedData))
                        OnScanDataChanged(new CaptureDataChangedArgs(removedData, ScanDataChangeType.Removed));
                }

                _leaf.MessageArrived -= OnMessageArrived;
                _currentStudentId = string.Empty;
                _currentStudentName = string.Empty;
                _disposed = true;
            }
        }

        /// <summary>
        /// The whole check runs under the lock: the first caller fetches and caches the info, and
        /// concurrent callers wait and reuse it. If the reply can't be converted nothing is cached,
        /// this call returns null, and the next call asks again.
        /// </summary>
        private vCloud.Common.Storage.Upload.StorageInfo GetTeachingStorageInfo()
        {
            lock (_terminalStorageInfoLocker)
            {
                if(_terminalStorageInfo == null)
                {

                    using (var request = MessagePool.GetMessage<GetTerminalTeachingStorageInfoRequest2>())
                    {
                        var message = _leaf.Send(request);
                        var response = GetServiceStorageInfoResult.Convert(message);

                        if (response != null)
                        {
                            var storageUrl = response.StorageServerUrl;
                            var storageType = response.StorageType;
                            var config = response.Config;

                            _terminalStorageInfo = new vCloud.Common.Storage.Upload.StorageInfo
                            {
                                Url = storageUrl,
                                StorageType = storageType,
                                Config = config
                            };
                            // Initializes the storage node mapping from the new info each time it
                            // is fetched.
                            Storage.ObjectStorageInfo.NodeMapping.NodeMappingInilization(_terminalStorageInfo.StorageNodeItems);
                        }
                    }
                }

                return _terminalStorageInfo;
            }
        }

        /// <summary>
        /// Clears the cached storage info under its lock, then runs DoDispose; SuppressFinalize
        /// stops the finalizer from running later.
        /// </summary>
        public void Dispose()
        {
            lock (_terminalStorageInfoLocker)
            {
                _terminalStorageInfo = null;
            }
            DoDispose();
            GC.SuppressFinalize(this);
        }
    }
}
