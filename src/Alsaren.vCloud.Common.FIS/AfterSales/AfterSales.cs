/*
 * Connects a terminal to after-sales service over a ClientLeaf connection, turning incoming
 * messages into events and sending terminal results back. Each incoming message is checked against
 * every known notification type. Matches raise MasterChanged, ProcessChanged,
 * RemoteMaintenanceEvent or RestartEventForSonopost. File transfer uses a storage descriptor that
 * is requested once from the server, cached under a lock and reused by uploads. Chunked downloads
 * are fetched in parallel and merged by the number after "part" in each chunk's file name. Dispose
 * unsubscribes from the leaf, drops the cached descriptor and may force a disconnect when a master
 * is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.FIS.AfterSales.Model;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Storage.Download;
using Alsaren.vCloud.Common.Storage.ObjectStorageInfo;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.AfterSales;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;

namespace Alsaren.vCloud.Common.FIS.AfterSales
{
    /// <summary>
    /// The current after-sales user, held in _master, is shared by every handler. Handlers that
    /// build RemoteMaintenanceInfo from scripts, patches or log requests take the user id from it,
    /// so that id is null when no master is set.
    /// </summary>
    internal class AfterSales : IAfterSales
    {
        #region event

        /// <summary>
        /// Raised with null when the master is cleared by a disconnect notification or by dispose,
        /// and with the live _master instance after UpdateAfterSalesInfo.
        /// </summary>
        public event EventHandler<MasterInfo> MasterChanged;

        /// <summary>
        /// Only raised for a process notification whose task status is WaitingReturn, and then
        /// always as a cancellation at progress 0.
        /// </summary>
        public event EventHandler<ProcessInfo> ProcessChanged;

        public event EventHandler<RemoteMaintenanceInfo> RemoteMaintenanceEvent;

        /// <summary>
        /// Raised with EventArgs.Empty; the restart notification's contents are not passed on.
        /// </summary>
        public event EventHandler RestartEventForSonopost;
        #endregion
        #region private

        private readonly string _terminalId;

        private readonly ClientLeaf _leaf;

        /// <summary>
        /// Null means no after-sales user is attached; UpdateAfterSalesInfo mutates this instance
        /// in place once it exists, so subscribers holding the reference see later changes.
        /// </summary>
        private MasterInfo _master;
        /// <summary>
        /// Filled lazily by GetAfterSalesStorageInfo and reset to null on dispose; every read and
        /// write goes through _terminalStorageInfoLocker.
        /// </summary>
        private StorageInfo _terminalStorageInfo;
        /// <summary>
        /// Makes DoDispose run its body once even though both Dispose and the finalizer call it.
        /// </summary>
        private bool _disposed;

        private readonly object _terminalStorageInfoLocker = new object();
        /// <summary>
        /// Guards the shared per-chunk progress array and the finished-file list in GetLargeFile's
        /// parallel workers; being per instance, concurrent GetLargeFile calls on one object also
        /// serialize on it.
        /// </summary>
        private readonly object _progressLock = new object();
        #endregion
        
        /// <summary>
        /// The handler is attached before the storage descriptor is fetched, and the fetch is a
        /// synchronous send on the leaf. If no response arrives, the cache stays null and the next
        /// GetAfterSalesStorageInfo call retries.
        /// </summary>
        public AfterSales(string terminalId, ClientLeaf leaf)
        {
            _terminalId = terminalId;
            _leaf = leaf;
            _leaf.MessageArrived += OnMessageArrived;
            _terminalStorageInfo = GetAfterSalesStorageInfo();
        }

        /// <summary>
        /// Runs the same path as Dispose, so an undisposed instance still unsubscribes and clears
        /// its master when collected.
        /// </summary>
        ~AfterSales()
        {
            Dispose();
        }

        private void OnProcessChanged(ProcessInfo e)
        {
            ProcessChanged?.Invoke(this, e);
        }

        /// <summary>
        /// The checks are independent ifs, not else-ifs, so a message that several converters
        /// accept runs each matching handler in this order. A converter returning null means the
        /// message is not of that kind.
        /// </summary>
        private void OnMessageArrived(object sender, Message e)
        {
            var msg = DisconnectNotification.Convert(e);
            if (msg != null)
                HandleDisconnectNotification();
            var processMsg = ProcessNotification.Convert(e);
            if (processMsg != null)
                HandleProcessNotification(processMsg);
            var remoteMaintenanceMsg = ClientRemoteMaintenanceNotification.Convert(e);
            if (remoteMaintenanceMsg != null)
            {
                HandleClientRemoteMaintenanceNotification(remoteMaintenanceMsg);
            }
            var getLogMsg = GetLogNotification.Convert(e);
            if (getLogMsg != null)
            {
                HandleGetLogNotification(getLogMsg); 
            }
            var pushPatchByNameMsg = PushPatchByNameNotification.Convert(e);
            if (pushPatchByNameMsg != null)
            {
                HandlePushPatchByNameNotification(pushPatchByNameMsg);
            }
            var RestartTerminalMsg = RestartTerminalNotification.Convert(e);
            if (RestartTerminalMsg != null)
            {
                HandleRestartTerminalNotification(RestartTerminalMsg);
            }
            var runScriptMsg = RunScriptNotification.Convert(e);
            if(runScriptMsg != null)
            {
                HandleRunScriptNotification(runScriptMsg);
            }
        }      

        /// <summary>
        /// Unlisted script names leave the type at CustomerRequired, which acts as a no-match
        /// marker: the parameters are built but no event is raised. For example, "GetLogScript"
        /// yields RequestLog with the server's parameters and the current master's user id.
        /// </summary>
        private void HandleRunScriptNotification(RunScriptNotification runScriptNotification)
        {
            List<AdditionParameter> Additions = new List<AdditionParameter>();
            foreach (var param in runScriptNotification.Parameters)
            {
                var paramModel = new AdditionParameter(param.ParameterName, param.ParameterType, param.ParameterValue);
                Additions.Add(paramModel);
            }

            var type = RemoteMaintenanceType.CustomerRequired;
            if (runScriptNotification.ScriptName == "ExecutePrinterSettingScript")
            {
                type = RemoteMaintenanceType.PrinterSetting;
            }
            else if (runScriptNotification.ScriptName == "ExecuteProbeApplicationScript")
            {
                type = RemoteMaintenanceType.ProbeApplication;
            }
            else if (runScriptNotification.ScriptName == "ExecuteProbeApplicationSettingScript")
            {
                type = RemoteMaintenanceType.ProbeApplicationSetting;
            }
            else if (runScriptNotification.ScriptName == "ExecuteSystemSettingScript")
            {
                type = RemoteMaintenanceType.SystemSetting;
                // Appended after the server-supplied parameters, so handlers see it last.
                Additions.Add(new AdditionParameter("IsNewServer", "string", "false"));
            }
            else if (runScriptNotification.ScriptName == "GetLogScript")
            {
                type = RemoteMaintenanceType.RequestLog;
            }
            else if (runScriptNotification.ScriptName == "GetTerminalScreenShotScript")
            {
                type = RemoteMaintenanceType.TerminalScreenShot;
            }
            else if (runScriptNotification.ScriptName == "PushPatchScript")
            {
                type = RemoteMaintenanceType.PushPatchByName;
            }
            else if (runScriptNotification.ScriptName == "RunExecuteApiScript")
            {
                type = RemoteMaintenanceType.ExecuteApi;
            }
            else if (runScriptNotification.ScriptName == "UpdateMonitorRGBScript")
            {
                type = RemoteMaintenanceType.UpdateMonitorRGB;
            }
            if (type != RemoteMaintenanceType.CustomerRequired)
            {
                RemoteMaintenanceInfo info = new RemoteMaintenanceInfo(type, _master?.UserId, Additions);
                OnRemoteMaintenanceEvent(info);
            }
               
        }

        private void HandleRestartTerminalNotification(RestartTerminalNotification RestartTerminalNotification)
        {
            this.RestartEventForSonopost?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unlike the script, patch and log paths, the maintenance type and the user id both come
        /// from the message itself rather than from _master.
        /// </summary>
        private void HandleClientRemoteMaintenanceNotification(ClientRemoteMaintenanceNotification clientRemoteMaintenanceNotification)
        {
            List<AdditionParameter> Additions = new List<AdditionParameter>();
            foreach (var param in clientRemoteMaintenanceNotification.Parameters)
            {
                var paramModel = new AdditionParameter(param.ParameterName, param.ParameterType, param.ParameterValue);
                Additions.Add(paramModel);
            }
            var info = new RemoteMaintenanceInfo(clientRemoteMaintenanceNotification.RemoteMaintenanceType, clientRemoteMaintenanceNotification.SenderId, Additions);
            OnRemoteMaintenanceEvent(info);
        }      

        private void OnRemoteMaintenanceEvent(RemoteMaintenanceInfo remoteMaintenanceInfo)
        {
            RemoteMaintenanceEvent?.Invoke(this, remoteMaintenanceInfo);
        }

        private void HandleProcessNotification(ProcessNotification process)
        {
            // Any other task status is ignored and produces no event.
            if (process.RunTaskStatus == TaskStatus.WaitingReturn)
            {
                ProcessInfo info = new ProcessInfo(0, ProgressStatus.Canceled, DetailType.Default);
                OnProcessChanged(info);
            }
        }

        /// <summary>
        /// Repackages the token and patch name as two string parameters under PushPatchByName, the
        /// same type the "PushPatchScript" route produces.
        /// </summary>
        private void HandlePushPatchByNameNotification(PushPatchByNameNotification pushPatchByNameNotification)
        {
            List<AdditionParameter> Additions = new List<AdditionParameter>();
            var FileToken = new AdditionParameter("FileToken", "string", pushPatchByNameNotification.FileToken);
            var PatchName = new AdditionParameter("PatchName", "string", pushPatchByNameNotification.PatchName);
            Additions.Add(FileToken);
            Additions.Add(PatchName);
            RemoteMaintenanceInfo info = new RemoteMaintenanceInfo(RemoteMaintenanceType.PushPatchByName, _master?.UserId, Additions);
            OnRemoteMaintenanceEvent(info);
        }

        private void HandleGetLogNotification(GetLogNotification getLogNotification)
        {
            List<AdditionParameter> Additions = new List<AdditionParameter>();
            // Times are sent as text in "yyyy-MM-dd HH:mm:ss" form, e.g. 2 PM on the 5th becomes
            // "...-05 14:00:00".
            var start = new AdditionParameter("BeginTime", "DateTime", getLogNotification.StartTime.ToString("yyyy-MM-dd HH:mm:ss"));
            var end = new AdditionParameter("EndTime", "DateTime", getLogNotification.EndTime.ToString("yyyy-MM-dd HH:mm:ss"));
            Additions.Add(start);
            Additions.Add(end);
            RemoteMaintenanceInfo info = new RemoteMaintenanceInfo(RemoteMaintenanceType.RequestLog, _master?.UserId, Additions);
            OnRemoteMaintenanceEvent(info);
        }

        /// <summary>
        /// 获取文件
        /// </summary>
        /// <param name="fileToken">文件标识</param>
        /// <param name="filePath">文件存储路径</param>
        /// <param name="progress">进度</param>
        /// <param name="cancelTokenSource">取消下载</param>
        public void GetFile(string fileToken, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            // Straight delegation: no storage descriptor, retry or exception handling is added
            // here.
            DownloadHelper.GetFile(fileToken, filePath, progress, cancelTokenSource);
        }
        /// <summary>
        /// 根据FileToken列表下载文件
        /// </summary>
        /// <param name="fileTokenList">FileToken列表</param>
        /// <param name="filePath">下载文件地址</param>
        /// <param name="progress">下载文件进度</param>
        /// <param name="cancelTokenSource">下载取消参数</param>
        public void GetLargeFile(List<string> fileTokenList, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            // Every failure path ends silently: exceptions are logged, and cancellation or missing
            // chunks just return, so callers can only judge success by the target file or a final
            // progress of 1.
            try
            {
                var files = new List<string>();
                var taskCount = fileTokenList.Count;
                // Holds each chunk's download fraction from 0 to 1, indexed by the token's
                // position in the list.
                var progressList = new double[fileTokenList.Count];
                // A tiny non-zero value signals that work has started before any chunk reports.
                progress?.Invoke(0.0001);
                // At most five chunks are processed at once; ForAll blocks until every token has
                // been handled.
                fileTokenList.AsParallel().WithDegreeOfParallelism(5).ForAll(token =>
                {
                    // A chunk skipped here is never added to files, which later makes the count
                    // check fail and stops the merge.
                    if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                    {
                        return;
                    }
                    var afterSalesFileTokenInfo = new AfterSalesFileTokenInfo(token);
                    // IndexOf returns the first match, so duplicate tokens share one progress slot
                    // and one chunk path.
                    int index = fileTokenList.IndexOf(token);
                    string fileDirectory = Path.GetDirectoryName(filePath);
                    // The chunk is stored next to the target file under the token's last path
                    // segment; e.g. token "a/b/x.part2" becomes "x.part2" in the target's
                    // directory.
                    var filename = token.Substring(token.LastIndexOf('/')+1);
                    string partFilePath = Path.Combine(fileDirectory, filename);
                    bool isEmpty = false;
                    // An existing non-empty chunk file is treated as already downloaded, which
                    // lets an interrupted transfer resume; a zero-length file counts as missing.
                    if (File.Exists(partFilePath))
                    {
                        using (FileStream fs = new FileStream(partFilePath, FileMode.OpenOrCreate))
                        {
                            if (fs.Length == 0)
                            {
                                isEmpty = true;
                            }
                        }
                    }
                    if (!File.Exists(partFilePath) || isEmpty)
                    {
                        // Downloads are mapped onto the first 90% of overall progress; with four
                        // chunks at 1, 0.5, 0 and 0 the report is 1.5 / 4 * 0.9 = 0.3375.
                        DownloadHelper.GetFile(token, partFilePath, x =>
                        {
                            lock (_progressLock)
                            {
                                progressList[index] = x;
                                if (progress != null)
                                {
                                    double totalProgress = 0;
                                    foreach (var item in progressList)
                                    {
                                        totalProgress += item;
                                    }
                                    progress(totalProgress / fileTokenList.Count * 0.9);
                                }
                            }


                        }, cancelTokenSource);
                    }
                    else
                    {
                        // A reused chunk counts as fully done, so overall progress moves without
                        // any download.
                        lock (_progressLock)
                        {
                            progressList[index] = 1;
                            if (progress != null)
                            {
                                double totalProgress = 0;
                                foreach (var item in progressList)
                                {
                                    totalProgress += item;
                                }
                                progress(totalProgress / fileTokenList.Count * 0.9);
                            }
                        }
                    }

                    // A chunk that finished or was reused is still left out if cancellation
                    // arrived meanwhile.
                    if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                    {
                        return;
                    }
                    lock (_progressLock)
                    {
                        // The list fills in completion order, not token order; CombineFiles
                        // restores order from the part numbers.
                        files.Add(partFilePath);
                    }
                 });
                // Any skipped chunk stops here, leaving the chunk files on disk so a later call
                // can reuse them.
                if (files.Count != fileTokenList.Count)
                {
                    return;
                }
                if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                {
                    return;
                }
                // Chunk files are deleted only after a successful merge; on failure they stay for
                // another attempt.
                bool result = CombineFiles(files, filePath, progress);
                if (result)
                {
                    if (progress != null)
                    {
                        progress(1);
                    }

                    ClearFiles(files);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetLargeFile Exception:{ex}");
                return;
            }
        }
        /// <summary>
        /// 合并文件
        /// </summary>
        /// <param name="filePaths"></param>
        /// <param name="combineFile"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        bool CombineFiles(List<string> filePaths,string combineFile,Action<double> progress = null)
        {
            // Returns false on any parse or I/O error instead of throwing, and reports progress
            // from 0.9 to 1.0.
            try
            {
                var fileDic = new Dictionary<int, string>();
                //找到分片对应的数据序号
                foreach (var filePath in filePaths)
                {
                    
                    // The index is the text after the last "part" in the full path, e.g.
                    // ".../x.part3" gives "3". A non-numeric tail or a repeated index fails here
                    // and aborts the merge.
                    string index = filePath.Substring(filePath.LastIndexOf("part") + 4);

                    try
                    {
                        int num = int.Parse(index);
                        fileDic.Add(num, filePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError($"TryParse part error in {filePath},{ex}");
                        return false;
                    }
                }
                // The loop expects part numbers exactly 0 to total-1. If one is missing,
                // FirstOrDefault yields an entry with a null path, opening it throws, and the
                // outer catch returns false after the output file was already created.
                int total = filePaths.Count();
                double p = 0;
                using (FileStream fs = new FileStream(combineFile, FileMode.Create))
                {
                    using (BinaryWriter wr = new BinaryWriter(fs))
                    {
                        //按顺序读取文件并写入字节流中
                        for (int k = 0; k < total; k++)
                        {
                            //根据序号获取分片文件路径
                            var file = fileDic.FirstOrDefault(x => x.Key == k);
                            //读元
                            using (FileStream fsSource = new FileStream(file.Value, FileMode.Open))
                            {
                                using (BinaryReader br = new BinaryReader(fsSource))
                                {
                                    // Each chunk is read whole into memory before being written
                                    // out.
                                    byte[] bytes = br.ReadBytes((int)fsSource.Length);
                                    wr.Write(bytes);
                                }
                            }
                            //progress
                            p += 1d / total * 0.1;
                            if (progress != null)
                            {
                                // Each merged chunk adds 0.1 / total; with four chunks the reports
                                // are 0.925, 0.95, 0.975 and 1.0.
                                progress(p + 0.9);
                            }
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at info level even though the merge failed and false is returned.
                Logger.WriteLineInfo($"CombineFiles exception:{ex}");
                return false;
            }
        }
        /// <summary>
        /// 清理分片文件
        /// </summary>
        /// <param name="files"></param>
        void ClearFiles(IList<string> files)
        {
            // The try wraps the whole loop, so the first failed deletion leaves the remaining
            // files in place.
            try
            {
                foreach (var item in files)
                {
                    FileHelper.DeleteFile(item);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"delete file ex:{ex}");
            }
        }
        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="progress">进度</param>
        /// <param name="cancelTokenSource">取消参数</param>
        public string UploadFile(string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            // Goes through the cached storage descriptor, which is fetched again here if it is
            // still null, and passes an empty string for the helper's third argument.
            return UploadHelper.UploadFile(GetAfterSalesStorageInfo(), filePath, string.Empty, progress, cancelTokenSource);
        }

        public void SendMessage(Message message)
        {
            // Send failures and exceptions are logged and swallowed; callers get no indication.
            try
            {
                if (_leaf == null)
                {
                    Logger.WriteLineError("SendMessage error:leaf is null");
                    return;
                }
                switch (message)
                {
                    // Generic terminal results are translated into the server request type for
                    // their maintenance type, with IsSuccess inverted into Failed.
                    case TerminalProcessResultRequest result:
                        switch (result.RemoteMaintenanceType)
                        {
                            // These two types share one request type, the only one that also
                            // carries the action result.
                            case RemoteMaintenanceType.PrinterSetting:
                            case RemoteMaintenanceType.UpdateMonitorRGB:
                                    var PrinterSettingRequest = new UpdateRemoteMaintenanceResultRequest()
                                    {
                                        TargetId = result.TargetId,
                                        Content = result.Content,
                                        Failed = !result.IsSuccess,
                                        RemoteMaintenanceActionType = result.Result
                                    };
                                    _leaf.Send(PrinterSettingRequest);
                                break;
                            case RemoteMaintenanceType.ProbeApplication:
                                var ProbeApplicationRequest = new UpdateProbeApplicationRequest()
                                {
                                    TargetId = result.TargetId,
                                    Content = result.Content,
                                    Failed = !result.IsSuccess
                                };
                                _leaf.Send(ProbeApplicationRequest);
                                break;
                            case RemoteMaintenanceType.ProbeApplicationSetting:
                                var ProbeApplicationSettingRequest = new UpdateProbeApplicationSettingRequest()
                                {
                                    TargetId = result.TargetId,
                                    Content = result.Content,
                                    Failed = !result.IsSuccess
                                };
                                _leaf.Send(ProbeApplicationSettingRequest);
                                break;
                            case RemoteMaintenanceType.SystemSetting:
                                var SystemSettingRequest = new UpdateSystemSettingRequest()
                                {
                                    TargetId = result.TargetId,
                                    Content = result.Content,
                                    Failed = !result.IsSuccess
                                };
                                _leaf.Send(SystemSettingRequest);
                                break;
                            // Screenshots send the file data instead of Content.
                            case RemoteMaintenanceType.TerminalScreenShot:
                                var TerminalScreenShotRequest = new UpdateTerminalScreenShotRequest()
                                {
                                    TargetId = result.TargetId,
                                    FileData = result.FileData,
                                    Failed = !result.IsSuccess
                                };
                                _leaf.Send(TerminalScreenShotRequest);
                                break;
                            // The content is placed in ApiContent rather than Content.
                            case RemoteMaintenanceType.ExecuteApi:

                                var ExecuteApiRequest = new UpdateApiRequest()
                                {
                                    TargetId = result.TargetId,
                                    ApiContent = result.Content,
                                    Failed = !result.IsSuccess
                                };
                                _leaf.Send(ExecuteApiRequest);
                                break;
                            // Types with no mapping, such as RequestLog or PushPatchByName, are
                            // logged and nothing is sent.
                            default:
                                Logger.WriteLineError($"AfterSales Send TerminalProcessResultRequest Error :Unknown RemoteMaintenanceType{result.RemoteMaintenanceType}");
                                break;
                        }
                        break;
                   
                    case ProcessReslut processResult:
                        _leaf.Send(message);
                        break;
                    // Unrecognized message types are logged but still forwarded unchanged.
                    default:
                        Logger.WriteLineError("AfterSales Send Message :Unknown Message" + message.GetType().FullName);
                        _leaf.Send(message);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"SendMessage error:{ex}");
            }
            
        }

        /// <summary>
        /// The order matters: the cache is cleared and the handler detached before the master is
        /// dropped. Subscribers get a final MasterChanged(null) only if a master was set.
        /// </summary>
        private void DoDispose()
        {
            if (!_disposed)
            {
                lock (_terminalStorageInfoLocker)
                {
                    _terminalStorageInfo = null;
                }
                _leaf.MessageArrived -= OnMessageArrived;
                if (_master != null)
                {
                    // ForceDisconnect is skipped when the common feature flag reports released; it
                    // also nulls _master itself, and the next line covers the skipped case.
                    if (!CommonParameter.Instance.IsFeatureReleased)
                        ForceDisconnect();
                    _master = null;
                    OnMasterChanged(null);
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            DoDispose();
            
            // Stops the finalizer from running the dispose path a second time.
            GC.SuppressFinalize(this);
        }

        private StorageInfo GetAfterSalesStorageInfo()
        {
            // The lock makes concurrent callers share one request instead of each asking the
            // server.
            lock (_terminalStorageInfoLocker)
            {
                if (_terminalStorageInfo == null)
                {
                    // The pooled request is disposed by the using declaration when the lock block
                    // exits.
                    using var request = MessagePool.GetMessage<GetAfterSalesStorageInfoRequest2>();
                    var storageInfoResponse =
                        GetServiceStorageInfoResult.Convert(_leaf.Send(request));
                    if (storageInfoResponse != null)
                    {
                        var url = storageInfoResponse.StorageServerUrl;
                        var storageType = storageInfoResponse.StorageType;
                        var config = storageInfoResponse.Config;
                        _terminalStorageInfo = new StorageInfo
                        {
                            Url = url,
                            StorageType = storageType,
                            Config = config
                        };
                        // Node mapping is reinitialized only when a fresh response is turned into
                        // a new descriptor, not on cached hits.
                        NodeMapping.NodeMappingInilization(_terminalStorageInfo.StorageNodeItems);
                    }
                }
                // Null when the server gave no usable response; callers such as UploadFile receive
                // that null.
                return _terminalStorageInfo;
            }
        }

        private void OnMasterChanged(MasterInfo e)
        {
            MasterChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Drops the master and tells subscribers with null; _disposed and the leaf subscription
        /// are left untouched.
        /// </summary>
        private void HandleDisconnectNotification()
        {
            _master = null;
            OnMasterChanged(_master);
        }

        /// <summary>
        /// If the send throws, the error is logged and _master keeps its value; no MasterChanged
        /// event is raised here in either case.
        /// </summary>
        public void ForceDisconnect()
        {
            try
            {
                using (var TerminalForceDisconnectRequest = MessagePool.GetMessage<TerminalForceDisconnectRequest>())
                {
                    _leaf.Send(TerminalForceDisconnectRequest);
                }
                _master = null;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Send terminal force disconnect request error:{ex}");
            }
        }

        /// <summary>
        /// Creates the master on first call and afterwards updates the same object, then always
        /// raises MasterChanged with it.
        /// </summary>
        public void UpdateAfterSalesInfo(string userId, string userName)
        {
            if (_master == null)
            {
                _master = new MasterInfo(userId, userName) ;
            }
            else
            {
                _master.UserId = userId;
                _master.UserName = userName;
            }
            OnMasterChanged(_master);


        }
        
        
    }
}
