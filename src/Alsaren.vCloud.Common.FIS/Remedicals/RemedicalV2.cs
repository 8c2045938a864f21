/*
 * Keeps local caches that map device-side exam and patient ids to server-side codes, creates
 * server exam records through JSON-RPC proxies, and queues scan data and reports for upload. The
 * constructor loads every cache table from the SQLite helper and any pending scan files from disk
 * before callers use the instance. UploadScanData and UploadReport put items in a tracking
 * dictionary and on an executor queue. Worker delegates resolve or create the server exam record
 * first, then upload. Status-change events remove finished items and raise ScanDataChanged or
 * UploadReportResultChanged. Dispose cancels pending work and drains both dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using JsonRpcLite.Rpc;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network;
using Alsaren.IUS.Common.Utilities.Executors;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite;
using Alsaren.vCloud.Protocol.Infrastructures;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.Result;
using WingInterfaceLibrary.Request;
using WingInterfaceLibrary.ResearchEdition;
using WingInterfaceLibrary.Request.Examine;
using WingInterfaceLibrary.Result.Examine;
using WingInterfaceLibrary.DTO.Measure;
using WingInterfaceLibrary.DTO.Comment;
using WingInterfaceLibrary.Request.Report;
using WingInterfaceLibrary.DTO.Report;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    /// <summary>
    /// The in-memory cache lists are reached from caller threads, the executor workers and the
    /// SQLite helper's relationship event, so most reads and writes of them are wrapped in _locker.
    /// The two concurrent dictionaries hold items only while they are being tracked for upload.
    /// </summary>
    internal class RemedicalV2 : IRemedicalV2
    {
        /// <summary>
        /// Raised with Added when a scan item starts being tracked, with Update on each of its
        /// status changes, and with Removed when an Uploaded item leaves the dictionary or when
        /// Dispose drains it.
        /// </summary>
        public event EventHandler<ScanDataChangedEventArgs> ScanDataChanged;

        /// <summary>
        /// Raised with success true only when a report reaches Uploaded. It is raised with false
        /// when a report ends Deleted or Fail, or when Dispose drains a report that is still
        /// pending.
        /// </summary>
        public event EventHandler<UploadReportResultEventArgs> UploadReportResultChanged;

        /// <summary>
        /// May be null; the ?. calls in the constructor then leave every service proxy null.
        /// </summary>
        private readonly JsonRpcClient _client;
        private readonly IRemedicalService _remedicalService;
        private readonly IStorageService _storageService;
        private readonly IDeviceService _deviceService;
        private readonly IReportService _reportService;
        private readonly IResearchEditionService _researchEditionService;
        /// <summary>
        /// Copied into every request this class builds and handed to each scan and report item.
        /// </summary>
        private readonly string _token;
        /// <summary>
        /// Guards the cache and relationship lists below. The concurrent dictionaries do not need
        /// it.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Keyed by scan data Id. An entry leaves when its status becomes Uploaded or Deleted, or
        /// during Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<string, vCloudScanDataV2> _uploadingScanDatas = new ConcurrentDictionary<string, vCloudScanDataV2>();
        /// <summary>
        /// Keyed by ReportData Id. An entry leaves when its status becomes Uploaded, Deleted or
        /// Fail, or during Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<string, ReportData> _uploadingReportDatas = new ConcurrentDictionary<string, ReportData>();

        /// <summary>
        /// Non-research exams: maps a device ExamId to the server ExamRecordId, mirrored in SQLite
        /// through CreateOrUpdateExamRecordCache.
        /// </summary>
        private readonly IList<ExamRecordCache> _examRecordCaches;
        /// <summary>
        /// Exams fetched from the server by GetvCloudExamList. Entries start with an empty ExamId,
        /// and UpdateExamPairInfo(list) later fills it with the device exam id.
        /// </summary>
        private readonly IList<ExamRecordCacheForIssuedCases> _examRecordCachesForIssuedCases;
        /// <summary>
        /// Research exams, matched on ProjectCodeWithExamId, which lookups build as projectCode +
        /// "_" + examId. For example, project "P1" and exam "E7" give "P1_E7".
        /// </summary>
        private readonly IList<ExamRecordCacheForResearch> _examRecordCacheForResearches;


        /// <summary>
        /// Pairs of device patient id and server patient code. Lookups go by either side depending
        /// on the caller, and merges match on PatientIdInServer.
        /// </summary>
        private readonly IList<PatientRelationship> _patientRelationships;
        /// <summary>
        /// Research variant. It is matched on ProjectCodeWithPatientIdInUSMachine (projectCode +
        /// "_" + patientId) when reading, and on PatientIdInServer when merging.
        /// </summary>
        private readonly IList<PatientRelationshipForResearch> _patientRelationshipsForResearch;

        /// <summary>
        /// Receives one upload work item per UploadScanData call. The work delegate returns true
        /// whether or not the upload succeeded; failures are reported only through the item's
        /// Status.
        /// </summary>
        private readonly SequenceExecutor<vCloudScanDataV2> _uploader =
            new SequenceExecutor<vCloudScanDataV2>("ScanDataUploaderV2");
        
        /// <summary>
        /// Report counterpart of _uploader, fed by UploadReport.
        /// </summary>
        private readonly SequenceExecutor<ReportData> _reportUploader =
            new SequenceExecutor<ReportData>("ReportUploaderV2");

        /// <summary>
        /// Anchor for the exam-list query window. It is persisted as OperateTimeInfo and advanced
        /// only after GetvCloudExamList finishes without throwing.
        /// </summary>
        private DateTime _lastOperateTime;
        /// <summary>
        /// Shared by every upload. The workers check it before uploading and pass it into Upload,
        /// and DoDispose cancels it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private bool _disposed;

        /// <summary>
        /// Runs synchronous SQLite reads and a directory scan, so construction cost grows with the
        /// cached data. The relationship-event subscription made here is removed only by Dispose.
        /// </summary>
        public RemedicalV2(string token, JsonRpcClient client)
        {
            this._token = token;
            _client = client;
            _cancellationTokenSource = new CancellationTokenSource();
            
            // With a null client each proxy is null. Calls that reach the server would then fail
            // inside JsonRpcHelper, and most public methods catch that failure and log it.
            _remedicalService = _client?.CreateProxy<IRemedicalService>();
            _storageService = _client?.CreateProxy<IStorageService>();
            _deviceService = _client?.CreateProxy<IDeviceService>();
            _reportService = _client?.CreateProxy<IReportService>();
            _researchEditionService = _client?.CreateProxy<IResearchEditionService>();

            _examRecordCaches =
                RemedicalSQLiteHelperV2.Instance.GetAll<ExamRecordCache>();
            _examRecordCachesForIssuedCases =
                RemedicalSQLiteHelperV2.Instance.GetAll<ExamRecordCacheForIssuedCases>();
            _examRecordCacheForResearches = 
                RemedicalSQLiteHelperV2.Instance.GetAll<ExamRecordCacheForResearch>();


            _patientRelationships =
                RemedicalSQLiteHelperV2.Instance.GetAll<PatientRelationship>();
            _patientRelationshipsForResearch = RemedicalSQLiteHelperV2.Instance.GetAll<PatientRelationshipForResearch>();

            // Merges relationships written elsewhere through the helper into
            // _patientRelationships, so later lookups in this instance see them.
            RemedicalSQLiteHelperV2.Instance.PatientRelationshipCreatedOrUpdated += OnPatientRelationshipCreatedOrUpdated;

            // Only the first stored row is used, if any.
            var operateTimeInfo = RemedicalSQLiteHelperV2.Instance.GetAll<OperateTimeInfo>().FirstOrDefault();

            // On first run a fixed default instant is used and stored, so later runs read it back.
            // The first exam-list window therefore reaches back from that instant.
            if (operateTimeInfo == null)
            {
                _lastOperateTime = DateTime.Parse(@"2023-01-01 00:00:00Z");
                RemedicalSQLiteHelperV2.Instance.CreateOrUpdateOperateTimeInfo(new OperateTimeInfo(_lastOperateTime));
            }
            else
            {
                _lastOperateTime = operateTimeInfo.LastOperateTime;
            }

            // 读取缓存扫描数据
            LoadScanDatas();
        }

        /// <summary>
        /// Matches on PatientIdInServer: an existing entry gets the new device id, otherwise the
        /// incoming object is appended. A null argument is ignored. This updates memory only,
        /// because the helper raised the event after its own write.
        /// </summary>
        private void OnPatientRelationshipCreatedOrUpdated(object sender, PatientRelationship e)
        {
            lock (_locker)
            {
                if (e == null)
                {
                    return;
                }

                var patientRelationship = _patientRelationships.FirstOrDefault(x => x.PatientIdInServer == e.PatientIdInServer);
                
                if (patientRelationship != null)
                {
                    patientRelationship.PatientIdInUSMachine = e.PatientIdInUSMachine;
                    patientRelationship.PatientIdInServer = e.PatientIdInServer;
                }
                else
                {
                    _patientRelationships.Add(e);
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary values, meaning items that are waiting, uploading or failed.
        /// Uploaded items are gone, because the status handler removes them.
        /// </summary>
        public IEnumerable<IvCloudScanData> GetScanDatas()
        {
            return _uploadingScanDatas.Values;
        }

        /// <summary>
        /// 创建设备端检查记录
        /// </summary>
        /// <param name="patientId"></param>
        /// <param name="examId"></param>
        /// <param name="workOrderId"></param>
        /// <param name="patientInfo"></param>
        /// <param name="isScreenShotVersion"></param>
        /// <param name="projectCode"></param>
        /// <param name="patientIdInServer"></param>
        /// <returns></returns>
        public IvCloudExamRecord CreateExamRecord(string patientId, string examId, string workOrderId,
            PatientScanInfo patientInfo, bool isScreenShotVersion, string projectCode, out string patientIdInServer)
        {
            // Empty by default. When no usable relationship is cached, the request's PatientCode
            // is empty and the server chooses the patient.
            patientIdInServer = "";

            lock (_locker)
            {
                // Checks the caches first. Any cache hit returns a record without calling the
                // server, and patientIdInServer may already hold the cached server code at that
                // point.
                if (string.IsNullOrWhiteSpace(projectCode))
                {
                    if (!string.IsNullOrEmpty(patientId))
                    {
                        var patientRelationship = _patientRelationships.FirstOrDefault(x => x.PatientIdInUSMachine == patientId);

                        // Relationships whose server id starts with the "$ConsultationCode$"
                        // prefix are never reused as the patient code.
                        if (patientRelationship != null && !patientRelationship.PatientIdInServer.StartsWith("$ConsultationCode$"))
                        {
                            patientIdInServer = patientRelationship.PatientIdInServer;
                        }
                    }

                    // An ordinary exam cache hit wins over an issued-case hit. Both build the
                    // record from the cached ExamRecordId and WorkOrderId.
                    var examCache = _examRecordCaches.FirstOrDefault(x => x.ExamId == examId);

                    if (examCache != null)
                    {
                        return new vCloudExamRecord(examCache.ExamRecordId, examCache.ExamId, examCache.WorkOrderId);
                    }
                    var examIssuedCase =
                          _examRecordCachesForIssuedCases.FirstOrDefault(x => x.ExamId == examId);
                    if (examIssuedCase !=null)
                    {
                        return new vCloudExamRecord(examIssuedCase.ExamRecordId, examIssuedCase.ExamId, examIssuedCase.WorkOrderId);
                    }
                }
                else// 如果项目编码不为空范围进行关系缓存表进行查询，且不用问会话模块的记录
                {
                    if (!string.IsNullOrEmpty(patientId))
                    {
                        // The research key joins project code and device patient id with an
                        // underscore. For example, project "P1" and patient "42" give "P1_42".
                        var patientRelationship = _patientRelationshipsForResearch.FirstOrDefault(x => x.ProjectCodeWithPatientIdInUSMachine == (projectCode + "_" + patientId));

                        if (patientRelationship != null && !patientRelationship.PatientIdInServer.StartsWith("$ConsultationCode$"))
                        {
                            patientIdInServer = patientRelationship.PatientIdInServer;
                        }
                    }
                    // Research exams consult only the research cache; issued cases are not
                    // searched in this branch.
                    var examCache = _examRecordCacheForResearches.FirstOrDefault(x => x.ProjectCodeWithExamId == (projectCode + "_" + examId));

                    if (examCache != null)
                    {
                        // The record takes the examId argument rather than a cached value, because
                        // the research cache is matched on the combined key.
                        return new vCloudExamRecord(examCache.ExamRecordId, examId, examCache.WorkOrderId);
                    }
                }
            }

            // ExamRecordCode is null, so the server assigns the exam code. PatientCode carries the
            // cached server patient code or an empty string.
            var request = new CreateExaminfoRequest()
            {
                Token = _token,
                PatientType = vCloudServerConfig.Instance.PatientType.ToString(),
                ExamRecordCode = null,
                PatientInfo = DTOConverter.RenderPatientInfo(patientInfo, examId),
                PatientScanInfoList = DTOConverter.RenderPatientScanInfo(patientInfo),
                IsScreenshotVersion = isScreenShotVersion,
                PatientCode=patientIdInServer,
                ExamTime=patientInfo.ExamTime,
                ProjectCode  =projectCode
            };

            // A null result or an empty ExamCode throws InvalidDataException to the caller. The
            // upload workers catch it and mark the item failed.
            var result = JsonRpcHelper.CreateExamInfo(_remedicalService, request) ??
                         throw new InvalidDataException("JsonRpcHelper CreateExamInfo Result is null");

            if (string.IsNullOrEmpty(result.ExamCode))
            {
                throw new InvalidDataException("JsonRpcHelper CreateExamInfo Fail,ExamCode is null");
            }
            var examRecordId = result.ExamCode;
            var examRecord = new vCloudExamRecord(examRecordId, examId, workOrderId);

            // The server call ran outside the lock, so another thread may have cached the same key
            // meanwhile. A new mapping is stored only when no entry exists, and an existing one is
            // kept.
            lock (_locker)
            {
                if (string.IsNullOrEmpty(projectCode) /*下面的开始是原有的流程 如果是科研项目那就只存储科研flow*/)
                {
                    var exist = _examRecordCaches.FirstOrDefault(x => x.ExamId == examId);
                    if (exist == null)
                    {
                        var examCache = new ExamRecordCache(examId, examRecordId, workOrderId);
                        _examRecordCaches.Add(examCache);
                        RemedicalSQLiteHelperV2.Instance.CreateOrUpdateExamRecordCache(examCache);
                    }
                      
                }
                else
                {
                    var exist = _examRecordCacheForResearches.FirstOrDefault(x =>x.ProjectCodeWithExamId== (projectCode + "_" + examId));

                    if (exist == null)
                    {
                        var examCacheForResearch = new ExamRecordCacheForResearch(examId, examRecordId, workOrderId, projectCode);
                        _examRecordCacheForResearches.Add(examCacheForResearch);
                        RemedicalSQLiteHelperV2.Instance.CreateOrUpdateExamRecordCacheForResearch(examCacheForResearch);
                    }
                }
            }


            // A missing PatientCode is only logged. The exam record is still returned, and no
            // relationship is stored.
            if (string.IsNullOrEmpty(result.PatientCode))
            {
                Logger.WriteLineError("JsonRpcHelper CreateExamInfo Fail,PatientCode is null");
                return examRecord;
            }

            #region 更新PatientIdInServer关系
            lock (_locker)
            {
                // Runs only when the server code differs from the cached one and the device
                // patient id is known. For example, cached "" and returned "S9" give
                // patientIdInServer "S9" and store the pair (patientId, "S9").
                if (patientIdInServer != result.PatientCode && !string.IsNullOrEmpty(patientId))//不相等时进行赋值
                {
                    patientIdInServer = result.PatientCode;
                    if (!string.IsNullOrEmpty(result.PatientCode))
                    {
                        if (string.IsNullOrEmpty(projectCode))
                        {
                            var patientRelationship = new PatientRelationship(patientId, result.PatientCode);

                            // Merging goes by server code: an entry that already holds "S9" gets
                            // its device id replaced instead of gaining a second entry.
                            var exist = _patientRelationships.FirstOrDefault(x => x.PatientIdInServer == result.PatientCode);

                            if (exist == null)
                            {
                                _patientRelationships.Add(patientRelationship);
                            }
                            else
                            {
                                exist.PatientIdInUSMachine = patientId;
                            }

                            // The SQLite write uses the newly built pair in both branches, whether
                            // it was appended or merged into an existing entry.
                            RemedicalSQLiteHelperV2.Instance.CreateOrUpdatePatientRelationship(patientRelationship);
                        }
                        else
                        {
                            var patientRelationshipForResearch = new PatientRelationshipForResearch(patientId, result.PatientCode,projectCode);

                            var exist = _patientRelationshipsForResearch.FirstOrDefault(x => x.PatientIdInServer == result.PatientCode);

                            if (exist == null)
                            {
                                _patientRelationshipsForResearch.Add(patientRelationshipForResearch);
                            }
                            else
                            {
                                // An existing research pair gets its combined key rebuilt from the
                                // current project code and device patient id.
                                exist.ProjectCodeWithPatientIdInUSMachine = projectCode + "_" + patientId;
                            }

                            RemedicalSQLiteHelperV2.Instance.CreateOrUpdatePatientRelationshipForResearch(patientRelationshipForResearch);
                        }
                      
                    }

                }

            }
            #endregion
            
            return examRecord;
        }

        /// <summary>
        /// Builds an item for an existing exam record. Any exception from the vCloudScanDataV2
        /// constructor is logged and turns into a null return, so callers must check for null
        /// before uploading.
        /// </summary>
        public IvCloudScanData CreateScanData(string patientId, IvCloudExamRecord record, string filePath, VidType dataType,
            string description, PatientScanInfo patientInfo, UploadStatus status, MeasuredResultsDTO measuredResults = null, ScanImageDTO commentResults = null,
            bool isSreenShotVersion = false, bool isConsultationData = false, string projectCode = null, List<ImageItem> imageItems = null)
        {
            try
            {
                // The "N" format gives 32 hex digits without hyphens, and ToUpper makes them upper
                // case.
                var scanDataId = Guid.NewGuid().ToString("N").ToUpper();
                // canRecreateExamRecord follows isSreenShotVersion. The two cache-update callbacks
                // let the item write server exam codes back into this instance's caches.
                return new vCloudScanDataV2(patientId, record, scanDataId, filePath, dataType, description, patientInfo,
                    status, _remedicalService, _storageService, _deviceService, _token, UpdateExamRecordCache,
                    measuredResults: measuredResults, commentResults: commentResults, isSreenShotVersion, canRecreateExamRecord: isSreenShotVersion, isConsultationData: isConsultationData, projectCode: projectCode,
                    imageList: imageItems, updateExamRecordCacheForResearch: UpdateExamRecordCacheForResearch);
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"RemedicalV2 CreateScanData Error:{e}");
                return null;
            }
        }

        /// <summary>
        /// Overload with no server record: the record's Id is empty, so the upload worker calls
        /// CreateExamRecord before uploading. Consultation data is fixed to false here.
        /// </summary>
        public IvCloudScanData CreateScanData(string patientId, string examId, string workOrderId, string filePath, VidType dataType,
            string description, PatientScanInfo patientInfo, UploadStatus status, MeasuredResultsDTO measuredResults = null, ScanImageDTO commentResults = null,
            bool isSreenShotVersion = false, string projectCode = null, List<ImageItem> imageItems = null)
        {
            try
            {
                var scanDataId = Guid.NewGuid().ToString("N").ToUpper();
                var record = new vCloudExamRecord(string.Empty, examId, workOrderId);
                return new vCloudScanDataV2(patientId, record, scanDataId, filePath, dataType, description, patientInfo,
                    status, _remedicalService, _storageService, _deviceService, _token, UpdateExamRecordCache,
                    measuredResults: measuredResults, commentResults: commentResults, canRecreateExamRecord: isSreenShotVersion,
                    isScreenShotVersion: isSreenShotVersion, isConsultationData: false, projectCode: projectCode,imageList: imageItems, updateExamRecordCacheForResearch: UpdateExamRecordCacheForResearch);
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"RemedicalV2 CreateScanData Error:{e}");
                return null;
            }
        }

        /// <summary>
        /// Accepts only vCloudScanDataV2 and throws for any other implementation. Re-uploading the
        /// same Id replaces the tracked instance, and a different older instance with that Id is
        /// disposed.
        /// </summary>
        public void UploadScanData(IvCloudScanData data)
        {
            if (!(data is vCloudScanDataV2 scanData))
            {
                throw new InvalidOperationException("Not supported scan data.");
            }

            _uploadingScanDatas.AddOrUpdate(scanData.Id, _ =>
            {
                return scanData;
            }, (_, exist) =>
            {
                // The old subscription is dropped before subscribing again, so the same instance
                // never holds two handlers and never raises double events.
                exist.StatusChanged -= OnScanDataStatusChanged;
                if (!ReferenceEquals(exist, scanData))
                {
                    exist.Dispose();
                }
                return scanData;
            });

            scanData.StatusChanged += OnScanDataStatusChanged;
            // Added is raised before Waiting is set. Setting Waiting fires StatusChanged, which
            // then produces an Update event.
            OnScanDataChanged(new ScanDataChangedEventArgs(scanData, ScanDataChangeType.Added));
            scanData.Status = UploadStatus.Waiting;

            // The worker sets Uploading, resolves the server exam record if it is missing, checks
            // for cancellation, and uploads.
            _uploader.Add(sd =>
            {
                string pid = string.Empty;
                try
                {
                    if (sd.PatientInfo != null)
                    {
                        pid = sd.PatientInfo.PatientId;
                    }

                    sd.Status = UploadStatus.Uploading;
                    // An empty ExamRecordId means no server record yet. CreateExamRecord may
                    // answer from cache or call the server, and sd.Update() is called after the
                    // new id is assigned.
                    if (string.IsNullOrEmpty(sd.ExamRecordId))
                    {
                        var record = CreateExamRecord(sd.PatientId, sd.ExamId, sd.WorkOrderId, sd.PatientInfo, sd.IsScreenShotVersion,
                            sd.ProjectCode, out string patientIdInServer);

                        sd.PatientIdInServer = patientIdInServer;

                        if (record == null)
                        {
                            throw new InvalidOperationException("Can not create the record on server. patientId:" + pid);
                        }

                        sd.ExamRecordId = record.Id;
                        sd.Update();
                    }

                    // Checked after record creation, so a Dispose that happened meanwhile stops
                    // the item before any file transfer.
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("Cancelled");
                    }

                    sd.Upload(_cancellationTokenSource);
                }
                catch (Exception e)
                {
                    // A missing file leads to sd.Delete() instead of Fail. Timeouts and all other
                    // errors set Fail and call sd.Update(). Every path logs the original error at
                    // the end.
                    if (e is FileNotFoundException)
                    {
                        Logger.WriteLineError("Update scan data error, it could be a file system error, so delete the file. patientId:" + pid);
                        try
                        {
                            sd.Delete();
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLineError($"Delete sd error, patientId:{pid},{ex}");
                        }
                    }
                    else if (e is ConnectionTimeoutException)
                    {
                        Logger.WriteLineError("The network connection is abnormal. Please check your network status");
                        sd.Status = UploadStatus.Fail;
                        try
                        {
                            sd.Update();
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLineError($"update sd error, patientId:{pid}, {ex}");
                        }
                    }
                    else
                    {
                        sd.Status = UploadStatus.Fail;
                        try
                        {
                            sd.Update();
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLineError($"update sd error, patientId:{pid}, {ex}");
                        }
                    }
                    Logger.WriteLineError($"Upload scan data error patientId:{pid},{e}");
                }
                return true;
            }, scanData);
        }

        /// <summary>
        /// Reads *.sd files exactly one folder level below WorkingFolder/RemedicalV2; files
        /// directly in that folder are not read. Restored items are tracked and announced with
        /// Added but not queued here, so they upload only if UploadScanData is called for them.
        /// </summary>
        private void LoadScanDatas()
        {
            var path = Path.Combine(vCloudTerminalV2.WorkingFolder, "RemedicalV2");
            if (Directory.Exists(path))
            {
                foreach (var dir in Directory.GetDirectories(path))
                {
                    foreach (var f in Directory.GetFiles(dir, "*.sd"))
                    {
                        // Skips files with an empty base name, such as one named just ".sd".
                        if (!string.IsNullOrEmpty(Path.GetFileNameWithoutExtension(f)))
                        {
                            var scanData = vCloudScanData2Serializer.Deserialize(_remedicalService, _storageService, _deviceService, _token, f,
                                UpdateExamRecordCache,UpdateExamRecordCacheForResearch);

                            if (scanData != null)
                            {
                                _uploadingScanDatas.AddOrUpdate(scanData.Id, _ =>
                                {
                                    return scanData;
                                }, (_, exist) =>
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
            }
        }

        /// <summary>
        /// Every status change raises Update first. TryRemove makes sure only one caller handles
        /// the final transition of a given Id.
        /// </summary>
        private void OnScanDataStatusChanged(object sender, EventArgs eventArgs)
        {
            var scanData = (vCloudScanDataV2)sender;
            OnScanDataChanged(new ScanDataChangedEventArgs(scanData, ScanDataChangeType.Update));

            // An Uploaded item is removed, unsubscribed, disposed and announced as Removed.
            if (scanData.Status == UploadStatus.Uploaded && _uploadingScanDatas.TryRemove(scanData.Id, out vCloudScanDataV2 removed))
            {
                removed.StatusChanged -= OnScanDataStatusChanged;
                removed.Dispose();

                OnScanDataChanged(new ScanDataChangedEventArgs(removed, ScanDataChangeType.Removed));
            }
            // A Deleted item is removed and unsubscribed only; it is neither disposed nor
            // announced as Removed here.
            if (scanData.Status == UploadStatus.Deleted && _uploadingScanDatas.TryRemove(scanData.Id, out vCloudScanDataV2 deleted))
            {
                deleted.StatusChanged -= OnScanDataStatusChanged;
            }
        }

        /// <summary>
        /// Stops both executors, cancels the shared token, detaches from the SQLite helper, then
        /// drains snapshots of both dictionaries. Each scan item gets a Removed event, and each
        /// report gets a false result. _disposed makes repeated calls do nothing.
        /// </summary>
        private void DoDispose()
        {
            if (!_disposed)
            {
                _uploader.Dispose(10);
                _reportUploader.Dispose(10);
                _cancellationTokenSource?.Cancel();

                RemedicalSQLiteHelperV2.Instance.PatientRelationshipCreatedOrUpdated -= OnPatientRelationshipCreatedOrUpdated;

                // ToArray takes a snapshot, so removing entries while looping is fine.
                foreach (var scanData in _uploadingScanDatas.Values.ToArray())
                {
                    scanData.StatusChanged -= OnScanDataStatusChanged;
                    scanData.Dispose();
                    if (_uploadingScanDatas.TryRemove(scanData.Id, out vCloudScanDataV2 removed))
                    {
                        OnScanDataChanged(new ScanDataChangedEventArgs(removed, ScanDataChangeType.Removed));
                    }
                }
                foreach (var reportData in _uploadingReportDatas.Values.ToArray())
                {
                    reportData.StatusChanged -= OnReportDataStatusChanged;
                    reportData.Dispose();
                    if (_uploadingReportDatas.TryRemove(reportData.Id, out ReportData removed))
                    {
                        OnUploadReportResultChanged(new UploadReportResultEventArgs(false, reportData.ReportInfo.ReportId, reportData.ReportInfo.ExamId));
                    }
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Callback given to scan items. It updates ExamRecordId on an existing entry in memory but
        /// does not add a missing entry to the list. The SQLite write happens in both cases.
        /// </summary>
        private void UpdateExamRecordCache(ExamRecordCache examRecordCache)
        {
            lock (_locker)
            {
                var exist = _examRecordCaches.FirstOrDefault(x => x.ExamId == examRecordCache.ExamId);
                if (exist != null)
                {
                    exist.ExamRecordId = examRecordCache.ExamRecordId;
                }

                RemedicalSQLiteHelperV2.Instance.CreateOrUpdateExamRecordCache(examRecordCache);
            }
        }
        /// <summary>
        /// Research counterpart of UpdateExamRecordCache, matched on the combined project-and-exam
        /// key.
        /// </summary>
        private void UpdateExamRecordCacheForResearch(ExamRecordCacheForResearch examRecordCacheForResearch)
        {
            lock (_locker)
            {
                var exist = _examRecordCacheForResearches.FirstOrDefault(x => x.ProjectCodeWithExamId == examRecordCacheForResearch.ProjectCodeWithExamId);
                if (exist != null)
                {
                    exist.ExamRecordId = examRecordCacheForResearch.ExamRecordId;
                }

                RemedicalSQLiteHelperV2.Instance.CreateOrUpdateExamRecordCacheForResearch(examRecordCacheForResearch);
            }
        }
         /// <summary>
         /// Pairs exams fetched from the server with device ids. It fills ExamId on the issued case
         /// whose ExamRecordId equals ExamIdInServer, then aligns or adds the patient relationship.
         /// A null or empty list returns false. An exception on one pair is logged, and the loop
         /// goes on.
         /// </summary>
         public bool UpdateExamPairInfo(List<ExamPairInfo> examCodeInfos)
         {
             if (examCodeInfos == null || examCodeInfos.Count == 0)
             {
                  return false;
             }

             var isError = true;
             foreach (var examCodeInfo in examCodeInfos)
             {
                 try
                 {
                     lock (_locker)
                     {
                         var examRecordCacheForIssuedCases = _examRecordCachesForIssuedCases.FirstOrDefault(x=>x.ExamRecordId== examCodeInfo.ExamIdInServer);
                         if (examRecordCacheForIssuedCases != null)
                         {
                             examRecordCacheForIssuedCases.ExamId = examCodeInfo.ExamIdInUSMachine;
                             RemedicalSQLiteHelperV2.Instance.CreateOrUpdateExamRecordCacheForIssuedCases(
                                 examRecordCacheForIssuedCases);
                         }

                         var patientRelationship = _patientRelationships.FirstOrDefault(x => x.PatientIdInServer == examCodeInfo.PatientIdInServer);

                         // The relationship is written only when the device id actually changed,
                         // or as a new entry when no entry exists for that server patient code.
                         if (patientRelationship != null && patientRelationship.PatientIdInUSMachine != examCodeInfo.PatientIdInUSMachine)
                         {
                             patientRelationship.PatientIdInUSMachine = examCodeInfo.PatientIdInUSMachine;
                             RemedicalSQLiteHelperV2.Instance.CreateOrUpdatePatientRelationship(patientRelationship);
                         }
                         else if (patientRelationship == null)
                         {
                             var pr = new PatientRelationship(examCodeInfo.PatientIdInUSMachine,
                                 examCodeInfo.PatientIdInServer);
                             _patientRelationships.Add(pr);
                             RemedicalSQLiteHelperV2.Instance.CreateOrUpdatePatientRelationship(pr);
                         }
                     }
                 }
                 catch (Exception e)
                 {
                     isError = true;
                     Logger.WriteLineError($"RemedicalV2 UpdateExamPairInfo Error:{e}");
                 }
             }
             return isError;
         }

        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

        private void OnScanDataChanged(ScanDataChangedEventArgs e)
        {
            ScanDataChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Resets the SQLite helper, then clears the ordinary and research exam caches in memory.
        /// The issued-case and relationship lists in memory are left as they are.
        /// </summary>
        public void ClearExamRecorderCache()
        {
            lock (_locker)
            {
                RemedicalSQLiteHelperV2.Instance.Reset();
                // 清理内存
                _examRecordCaches.Clear();
                _examRecordCacheForResearches.Clear();
            }
        }

        /// <summary>
        /// Sends all ids in one finish request. It returns false for a null or empty list, a false
        /// server answer, or any exception, which is logged.
        /// </summary>
        public bool FinishvCloudExam(List<string> examRecordIds)
        {
            try
            {
                if (examRecordIds == null || examRecordIds.Count == 0)
                {
                    Logger.WriteLineError("RemedicalV2 Finish vCloud Exam Fail,Because the ExamRecordIds is Empty");
                    return false;
                }

                var request = new DeviceFinishExamRequest
                {
                    Token = _token,
                    Records = examRecordIds
                };

                if (!JsonRpcHelper.DeviceFinishExam(_remedicalService, request))
                {
                    throw new Exception("JsonRPCHelper DeviceFinishExam Result is False");
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"RemedicalV2 FinishvCloudExam Error:{e}");
                return false;
            }
        }

        /// <summary>
        /// Fetches exams in Init status from the server, page by page. It returns only exams not
        /// yet in the issued-case cache and records each of them there, so the same exam is not
        /// returned by later calls. Any exception returns null and leaves _lastOperateTime
        /// unchanged.
        /// </summary>
        public List<vCloudExamInfo> GetvCloudExamList()
        {
            try
            {
                // Paging example: with TotalCount 120 and page size 50, the loop below fetches
                // page 2 (120 > 50) and page 3 (120 > 100), then stops (120 > 150 is false).
                int pageIndex = 1, pageSize = 50;
                DateTime currTime = DateTime.Now;

                // The window runs from 12 hours before the last successful fetch to 12 hours after
                // now, both converted to UTC, so clock skew near the edges does not drop exams.
                var request = new QueryExamListRequest
                {
                    Token = _token,
                    PageIndex = pageIndex,
                    PageSize = pageSize,
                    ExamStatus = ExamStatusEnum.Init,
                    StartTime = _lastOperateTime.ToUniversalTime().AddHours(-12),
                    EndTime = currTime.ToUniversalTime().AddHours(12),
                    PatientName = null
                };
                // PatientName is null here, so this branch is skipped. A non-empty name would be
                // encrypted before sending.
                if (!string.IsNullOrEmpty(request.PatientName))
                {
                    request.PatientName = Base64CryptionHelper.EncryptIndependent(request.PatientName);
                }

                var examResult = JsonRpcHelper.QueryExamList(_remedicalService, request);
                if (examResult == null || examResult.PageData == null)
                {
                    throw new InvalidDataException("JsonRPCHelper QueryExamList Result is null");
                }

                var vCloudExamInfos = new List<vCloudExamInfo>();

                foreach (var examData in examResult.PageData)
                {
                    var vCloudExamInfo = DTOConverter.ConvertQueryExamInfoResultTovCloudExamInfo(examData);
                    // An exam counts as new only if no issued-case entry has its ExamCode. The
                    // read happens before taking the lock.
                    if (vCloudExamInfo!=null && _examRecordCachesForIssuedCases.FirstOrDefault(x => x.ExamRecordId == examData.ExamCode) == null)
                    {
                        vCloudExamInfos.Add(vCloudExamInfo);
                        lock (_locker)
                        {
                            // The entry stores the server exam and patient codes with an empty
                            // device exam id and work order. UpdateExamPairInfo(list) fills the
                            // device exam id later.
                            var examRecordCacheForIssuedCases= new ExamRecordCacheForIssuedCases(string.Empty, vCloudExamInfo.ExamPairInfo?.ExamIdInServer,
                                string.Empty,vCloudExamInfo.ExamPairInfo?.PatientIdInServer);

                            // 补填patientIdInServer
                            var patientRelationship = _patientRelationships.FirstOrDefault(x => x.PatientIdInServer == vCloudExamInfo.ExamPairInfo?.PatientIdInServer && !string.IsNullOrEmpty(x.PatientIdInUSMachine));
                            if (patientRelationship != null)
                            {
                                // When a relationship with a non-empty device id is known for the
                                // server patient code, it is copied onto the returned pair info.
                                vCloudExamInfo.ExamPairInfo.PatientIdInUSMachine = patientRelationship.PatientIdInUSMachine;
                            }
                            // 缓存案例，避免下次取的时候重复
                            RemedicalSQLiteHelperV2.Instance.CreateOrUpdateExamRecordCacheForIssuedCases(examRecordCacheForIssuedCases);
                            
                            // The SQLite write happens before this check. The in-memory list gets
                            // the entry only if it is still absent.
                            if (_examRecordCachesForIssuedCases.FirstOrDefault(x => x.ExamRecordId == examRecordCacheForIssuedCases.ExamRecordId) == null)
                            {
                                _examRecordCachesForIssuedCases.Add(examRecordCacheForIssuedCases);
                            }
                            
                        }
                    }
                }

                // The same request object is reused, and only PageIndex changes between pages.
                while (examResult.TotalCount > pageIndex * pageSize)
                {
                    pageIndex += 1;

                    request.PageIndex = pageIndex;

                    examResult = JsonRpcHelper.QueryExamList(_remedicalService, request);

                    // A failed later page stops paging without throwing. The exams gathered so far
                    // are returned, and the time anchor still advances.
                    if (examResult == null || examResult.PageData == null)
                    {
                        Logger.WriteLineError($"JsonRPCHelper QueryExamList Result is null,PageIndex:{pageIndex}");
                        break;
                    }

                    foreach (var examData in examResult.PageData)
                    {
                        var vCloudExamInfo = DTOConverter.ConvertQueryExamInfoResultTovCloudExamInfo(examData);
                        if (vCloudExamInfo != null && _examRecordCachesForIssuedCases.FirstOrDefault(x => x.ExamRecordId == examData.ExamCode) == null)
                        {
                            vCloudExamInfos.Add(vCloudExamInfo);
                            lock (_locker)
                            {
                                var examRecordCacheForIssuedCases = new ExamRecordCacheForIssuedCases(string.Empty, vCloudExamInfo.ExamPairInfo?.ExamIdInServer,
                                    string.Empty,vCloudExamInfo.ExamPairInfo?.PatientIdInServer);

                                // 补填patientIdInServer
                                var patientRelationship = _patientRelationships.FirstOrDefault(x => x.PatientIdInServer == vCloudExamInfo.ExamPairInfo?.PatientIdInServer && !string.IsNullOrEmpty(x.PatientIdInUSMachine));
                                if (patientRelationship != null)
                                {
                                    vCloudExamInfo.ExamPairInfo.PatientIdInUSMachine = patientRelationship.PatientIdInUSMachine;
                                }
                                // 缓存案例，避免下次取的时候重复
                                RemedicalSQLiteHelperV2.Instance.CreateOrUpdateExamRecordCacheForIssuedCases(
                                    examRecordCacheForIssuedCases);
                                if (_examRecordCachesForIssuedCases.FirstOrDefault(x =>
                                        x.ExamRecordId == examRecordCacheForIssuedCases.ExamRecordId) == null)
                                {
                                    _examRecordCachesForIssuedCases.Add(examRecordCacheForIssuedCases);
                                }
                            }
                        }
                    }
                }

                // Sorted oldest first by CreateTime before the anchor is advanced to the time
                // captured at the start of the call.
                vCloudExamInfos = vCloudExamInfos.OrderBy(x => x.PatientScanInfo.CreateTime).ToList();
                _lastOperateTime = currTime;
                // 上面操作成功了才缓存
                RemedicalSQLiteHelperV2.Instance.CreateOrUpdateOperateTimeInfo(new OperateTimeInfo(_lastOperateTime));
                return vCloudExamInfos;
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"RemedicalV2 GetvCloudExamList Error:{e}");
                return null;
            }
        }

        /// <summary>
        /// Queries a single exam by server code. It returns null when the server has no such exam
        /// or when any error is logged.
        /// </summary>
        public vCloudExamInfo GetvCloudExamInfo(string  examRecordId)
        {
            try
            {
                var request = new QueryExamInfoRequest
                {
                    Token = _token,
                    ExamCode = examRecordId
                };

                var examResult = JsonRpcHelper.QueryExamInfo(_remedicalService, request);
                if (examResult == null)
                {
                    Logger.WriteLineError($"RemedicalV2 QueryExamInfo Fail:No related exam in server");
                    return null;
                }

                return DTOConverter.ConvertQueryExamInfoResultTovCloudExamInfo(examResult);
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"RemedicalV2 QueryExamInfo Error:{e}");
                return null;
            }
        }

        /// <summary>
        /// Returns the server's answer unchanged, or null after logging an exception.
        /// </summary>
        public string  GetCollcetingRecordCode()
        {
            try
            {
                var request = new TokenRequest
                {
                    Token = _token
                };
                

             return   JsonRpcHelper.GetCollcetingRecordCode(_remedicalService, request);
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"RemedicalV2 GetCollcetingRecordCode Error:{e}");
                return null;
            }
        }
        /// <summary>
        /// Finds the server code in the ordinary cache first, then in the issued-case cache, and
        /// returns false when the exam is in neither. The exam is finished only if the server
        /// reports it as Init or InProgress.
        /// </summary>
        public bool FinishvCloudExam(string examId)
        {
            try
            {
                ExamRecordCache localCloudExam;
                ExamRecordCacheForIssuedCases issuedCasesExam = null;
                lock (_locker)
                {
                    localCloudExam = _examRecordCaches.FirstOrDefault(x => x.ExamId == examId);
                    if (localCloudExam == null)
                    {
                       issuedCasesExam = _examRecordCachesForIssuedCases.FirstOrDefault(x => x.ExamId == examId);
                        if (issuedCasesExam==null)
                        {
                            return false;
                        }
                    }
                }

                var request = new QueryExamInfoRequest
                {
                    Token = _token
                };
                
                if (localCloudExam!=null)
                {
                    request.ExamCode = localCloudExam.ExamRecordId;
                }
                else
                {
                    request.ExamCode = issuedCasesExam?.ExamRecordId;
                }

                var examResult = JsonRpcHelper.QueryExamInfo(_remedicalService, request);
                if (examResult == null)
                {
                    Logger.WriteLineError($"RemedicalV2 FinishLocalExam Fail:No related exam in server");
                    return false;
                }

                // Init and InProgress send a finish request for this single exam code. Done,
                // Finish and any other status log an error and return false.
                switch (examResult.ExamStatus)
                {
                    case RecordStatusEnum.Init:
                    case RecordStatusEnum.InProgress:
                    {
                        var finishExamRequest = new DeviceFinishExamRequest
                        {
                            Token = _token,
                            Records = new List<string> {request.ExamCode}
                        };

                        if (!JsonRpcHelper.DeviceFinishExam(_remedicalService, finishExamRequest))
                        {
                            throw new Exception("JsonRPCHelper DeviceFinishExam Result is False");
                        }

                        return true;
                    }
                    case RecordStatusEnum.Done:
                    case RecordStatusEnum.Finish:
                    default:
                        {
                            Logger.WriteLineError($"RemedicalV2 FinishLocalExam Fail:The exam has finished");
                            return false;
                        }
                }

            }
            catch (Exception e)
            {
                Logger.WriteLineError($"RemedicalV2 FinishLocalExam Error:{e}");
                return false;
            }
        }

        /// <summary>
        /// Finds the server exam code, requests the reports in the current culture, and downloads
        /// the files of each report's first Report2d entry. Any exception discards all results and
        /// returns an empty list.
        /// </summary>
        public List<ReportImageInfo> GetReportImagesByExamId(string examId)
        {
            var reportImages = new List<ReportImageInfo>();
            try
            {
                ExamRecordCache localCloudExam;
                ExamRecordCacheForIssuedCases issuedCasesExam = null;
                string examRecordId = null;
                lock (_locker)
                {
                    localCloudExam = _examRecordCaches.FirstOrDefault(x => x.ExamId == examId);
                    if (localCloudExam!=null)
                    {
                        examRecordId = localCloudExam.ExamRecordId;
                    }
                    else
                    {
                        issuedCasesExam = _examRecordCachesForIssuedCases.FirstOrDefault(x => x.ExamId == examId);
                        if (issuedCasesExam!=null)
                        {
                            examRecordId = issuedCasesExam.ExamRecordId;
                        }
                    }
                }

                if (string.IsNullOrEmpty(examRecordId))
                {
                    Logger.WriteLineError("GetReportImagesByPatientId Fail:" + examId + " can't find the related cloud exam id ");
                    return new List<ReportImageInfo>();
                    
                }

                var request = new GetDeviceExamReportsRequest()
                {
                    Token = _token,
                    RecordCode = examRecordId,
                    LanguageCode = CultureInfo.CurrentCulture.Name
                };
                var result = JsonRpcHelper.GetDeviceExamReports(_reportService, request);
                if (result!=null)
                {
                    foreach (var preview in result)
                    {
                        // FileToken holds URLs separated by ';'. For example, "u1;u2" gives two
                        // downloads, and both byte arrays go into one ReportImageInfo.
                        var urls = preview.ReportPreviewList.FirstOrDefault(x => x.FileType == UploadFileTypeEnum.Report2d)
                            ?.FileToken;
                        if (urls!=null)
                        {
                            var urlArray =urls.Split(';');
                            if (urlArray!=null)
                            {

                                var reportImageInfo = new ReportImageInfo();
                                for (int i = 0; i < urlArray.Length; i++)
                                {
                                    // Each download is synchronous on the calling thread and uses
                                    // a new WebClient.
                                    using (var webClient = new WebClient())
                                    {
                                        byte[] data = webClient.DownloadData(urlArray[i]);
                                        if (data != null)
                                        {
                                            reportImageInfo.ReportImages.Add(data);
                                        }
                                    }
                                }
                                reportImageInfo.ShareUrl = preview.ShareUrl;
                                reportImages.Add(reportImageInfo);
                            }
                        }
                    }
                }

                return reportImages;
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"GetReportImagesByPatientId Error:{e} ");
                return new List<ReportImageInfo>();
            }
        }

        /// <summary>
        /// Pre-fills ids from the caches, then tracks and queues the report. A report already
        /// tracked with the same Id is unsubscribed and replaced but not disposed here.
        /// </summary>
        public void UploadReport(ReportInfoDTO reportInfoDTO)
        {
            var report = CreateReportData(reportInfoDTO);

            _uploadingReportDatas.AddOrUpdate(report.Id, _ =>
            {
                return report;
            }, (_, exist) =>
            {
                exist.StatusChanged -= OnReportDataStatusChanged;
                return report;
            });
            report.StatusChanged += OnReportDataStatusChanged;
            // Setting Waiting after subscribing lets the status handler log the transition.
            report.UpdateStatus(UploadStatus.Waiting);

            _reportUploader.Add(reportData =>
            {
                var patientId = reportData?.ReportInfo?.PatientId;
                var examId = reportData?.ReportInfo?.ExamId;
                var projectCode = reportData?.ReportInfo?.ProjectCode;
                try
                {
                    // An empty ExamIdInServer means no cached record was found, so one is created
                    // now and both server ids are stored on the report.
                    if (string.IsNullOrEmpty(reportData.ExamIdInServer))
                    {
                        //不能在进行查询检查课程，这样会导致科研项目兼容问题。例如在进行科研的顺序操作
                        // 1. 进行了头部扫描
                        //2.退出了会话
                        // 3.进入会话3。这个时候取到的数值就不一致了。
                        var record = CreateExamRecord(patientId, examId,null, reportData.ReportInfo.PatientInfo,
                            false, projectCode,out string  patientIdInServer);
                        if (record == null)
                            throw new InvalidOperationException($"Can not create the record on server. patientId:{patientId}," +
                                                                $"examId:{examId}");
                        reportData.ExamIdInServer = record.Id;
                        reportData.PatientIdInServer = patientIdInServer;
                    }

                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("Cancelled");
                    }

                    reportData.UpdateStatus(UploadStatus.Uploading);
                    // The file check uses the DTO captured from the outer call.
                    if (!File.Exists(reportInfoDTO.JsonFilePath))
                    {
                        throw new FileNotFoundException();
                    }
                    reportData.UpdateStatus(UploadStatus.Uploading);
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("Cancelled");
                    }
                    reportData.Upload(_cancellationTokenSource);
                }
                catch (Exception e)
                {
                    // A missing file sets Deleted and any other error sets Fail. Both statuses
                    // make OnReportDataStatusChanged remove the report and raise a false result.
                    if (e is FileNotFoundException)
                    {
                        Logger.WriteLineError($"Update report data error, it could be a file system error, so delete the file. {reportData}");
                        try
                        {
                            reportData.UpdateStatus(UploadStatus.Deleted);
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLineError($"Delete reportInfo error, {reportData},{ex}");
                        }
                    }
                    else
                    {
                        try
                        {
                            reportData.UpdateStatus(UploadStatus.Fail);
                        }
                        catch (Exception)
                        {
                            Logger.WriteLineError($"Upload reportInfo error, {reportData},{e}");

                        }
                    }
                }
                return true;
            }, report);
        }
        
        /// <summary>
        /// Runs the same cache lookup as CreateExamRecord without calling the server. Either id may
        /// stay null, in which case the upload worker creates the record.
        /// </summary>
        private ReportData CreateReportData(ReportInfoDTO reportInfoDTO)
        {
            string patientIdInServer = null;
            string examRecordId = null;
            lock (_locker)
            {
                if (string.IsNullOrEmpty(reportInfoDTO?.ProjectCode))
                {
                    if (!string.IsNullOrEmpty(reportInfoDTO?.PatientId))
                    {
                        var patientRelationship = _patientRelationships.FirstOrDefault(x => x.PatientIdInUSMachine ==reportInfoDTO?.PatientId);

                        if (patientRelationship != null && !patientRelationship.PatientIdInServer.StartsWith("$ConsultationCode$"))
                        {
                            patientIdInServer = patientRelationship.PatientIdInServer;
                        }
                    }

                    var examCache = _examRecordCaches.FirstOrDefault(x => x.ExamId == reportInfoDTO?.ExamId);

                    if (examCache != null)
                    {
                        examRecordId = examCache.ExamRecordId;
                    }
                    else
                    {
                        var examIssuedCase =  _examRecordCachesForIssuedCases.FirstOrDefault(x => x.ExamId == reportInfoDTO?.ExamId);
                        if (examIssuedCase!=null)
                        {
                            examRecordId = examIssuedCase.ExamRecordId;
                        }
                    }

                }
                else
                {
                    if (!string.IsNullOrEmpty(reportInfoDTO?.PatientId))
                    {
                        var patientRelationship = _patientRelationshipsForResearch.FirstOrDefault(x =>x.ProjectCodeWithPatientIdInUSMachine == (reportInfoDTO?.ProjectCode + "_" + reportInfoDTO?.PatientId));
                        if (patientRelationship != null && !patientRelationship.PatientIdInServer.StartsWith("$ConsultationCode$"))
                        {
                            patientIdInServer = patientRelationship.PatientIdInServer;
                        }
                    }

                    var examCache = _examRecordCacheForResearches.FirstOrDefault(x => x.ProjectCodeWithExamId == (reportInfoDTO?.ProjectCode + "_" + reportInfoDTO?.ExamId));

                    if (examCache != null)
                    {
                        examRecordId = examCache.ExamRecordId;
                    }
                }
            }
            // The two callbacks let ReportData write the server's exam and patient pairing back
            // into the ordinary or research caches.
            return new ReportData(patientIdInServer, examRecordId, reportInfoDTO, _remedicalService, _storageService, _reportService, _token, UpdateExamPairInfo, UpdateExamPairInfoForResearch);
        }

        /// <summary>
        /// Upserts the exam cache only when both exam ids are non-empty, storing an empty work
        /// order. It upserts the relationship only when both patient ids are non-empty. Matching
        /// uses the device exam id and the server patient code.
        /// </summary>
        private void UpdateExamPairInfo(ExamPairInfo examPairInfo)
        {
            lock (_locker)
            {
                ExamRecordCache examRecordInfo = new ExamRecordCache(examPairInfo.ExamIdInUSMachine, examPairInfo.ExamIdInServer, string.Empty);
                if (!string.IsNullOrEmpty(examRecordInfo.ExamId) && !string.IsNullOrEmpty(examRecordInfo.ExamRecordId))
                {
                    var exist = _examRecordCaches.FirstOrDefault(x => x.ExamId == examRecordInfo.ExamId);
                    if (exist != null)
                    {
                        exist.ExamRecordId = examRecordInfo.ExamRecordId;
                    }
                    else
                    {
                        _examRecordCaches.Add(examRecordInfo);
                    }

                    RemedicalSQLiteHelperV2.Instance.CreateOrUpdateExamRecordCache(examRecordInfo);

                     
                }
                PatientRelationship patientRelationship 
                    = new PatientRelationship(examPairInfo.PatientIdInUSMachine, examPairInfo.PatientIdInServer);
                if (!string.IsNullOrEmpty(patientRelationship.PatientIdInUSMachine) && !string.IsNullOrEmpty(patientRelationship.PatientIdInServer))
                {
                    var exist = _patientRelationships.FirstOrDefault(x => x.PatientIdInServer == patientRelationship.PatientIdInServer);
                    if (exist != null)
                    {
                        exist.PatientIdInUSMachine = patientRelationship.PatientIdInUSMachine;
                    }
                    else
                    {
                        _patientRelationships.Add(patientRelationship);
                    }

                    RemedicalSQLiteHelperV2.Instance.CreateOrUpdatePatientRelationship(patientRelationship);
                }
            }
        }
        /// <summary>
        /// Research counterpart of UpdateExamPairInfo. The combined keys must be longer than one
        /// character and the server ids non-empty before anything is stored.
        /// </summary>
        private void UpdateExamPairInfoForResearch(ExamPairInfo examPairInfo, string projectCode)
        {
            lock (_locker)
            {
                ExamRecordCacheForResearch examRecordInfo = new ExamRecordCacheForResearch(examPairInfo.ExamIdInUSMachine, examPairInfo.ExamIdInServer, string.Empty, projectCode);
                if (examRecordInfo.ProjectCodeWithExamId?.Length > 1 && !string.IsNullOrEmpty(examRecordInfo.ExamRecordId))
                {
                    var exist = _examRecordCacheForResearches.FirstOrDefault(x => x.ProjectCodeWithExamId == examRecordInfo.ProjectCodeWithExamId);
                    if (exist != null)
                    {
                        exist.ExamRecordId = examRecordInfo.ExamRecordId;
                    }
                    else
                    {
                        _examRecordCacheForResearches.Add(examRecordInfo);
                    }

                    RemedicalSQLiteHelperV2.Instance.CreateOrUpdateExamRecordCacheForResearch(examRecordInfo);
                }
                PatientRelationshipForResearch patientRelationshipForResearch
                    =  new PatientRelationshipForResearch(examPairInfo.PatientIdInUSMachine, examPairInfo.PatientIdInServer, projectCode);
                if (patientRelationshipForResearch.ProjectCodeWithPatientIdInUSMachine?.Length > 1 && !string.IsNullOrEmpty(patientRelationshipForResearch.PatientIdInServer))
                {
                    var exist = _patientRelationshipsForResearch.FirstOrDefault(x => x.PatientIdInServer == patientRelationshipForResearch.PatientIdInServer);
                    if (exist != null)
                    {
                        exist.ProjectCodeWithPatientIdInUSMachine = patientRelationshipForResearch.ProjectCodeWithPatientIdInUSMachine;
                    }
                    else
                    {
                        _patientRelationshipsForResearch.Add(patientRelationshipForResearch);
                    }

                    RemedicalSQLiteHelperV2.Instance.CreateOrUpdatePatientRelationshipForResearch(patientRelationshipForResearch);
                }
            }
        }

        /// <summary>
        /// Uploaded, Deleted and Fail are final. TryRemove makes sure each report is disposed and
        /// announced only once; other statuses are only logged.
        /// </summary>
        private void OnReportDataStatusChanged(object sender, UploadStatus e)
        {
            var reportData = (ReportData)sender;

            Logger.WriteLineInfo($"OnReportDataStatusChanged Invoke,Id:{reportData.Id},Stauts:{reportData.Status}");

            if (reportData.Status == UploadStatus.Uploaded)
            {
                if (_uploadingReportDatas.TryRemove(reportData.Id, out ReportData removed))
                {
                    removed.StatusChanged -= OnReportDataStatusChanged;
                    removed.Dispose();
                    OnUploadReportResultChanged(
                        new UploadReportResultEventArgs(true, reportData.ReportInfo.ReportId, reportData.ReportInfo.ExamId));
                }
            }
            else if (reportData.Status == UploadStatus.Deleted
                     || reportData.Status == UploadStatus.Fail)
            {
                if (_uploadingReportDatas.TryRemove(reportData.Id, out ReportData deleted))
                {
                    deleted.StatusChanged -= OnReportDataStatusChanged;
                    deleted.Dispose();
                    OnUploadReportResultChanged(
                        new UploadReportResultEventArgs(false, reportData.ReportInfo.ReportId, reportData.ReportInfo.ExamId));
                }
            }
        }

        private void OnUploadReportResultChanged(UploadReportResultEventArgs uploadReportResultEventArgs)
        {
            UploadReportResultChanged?.Invoke(this, uploadReportResultEventArgs);
        }

        /// <summary>
        /// Null or whitespace keywords become empty strings, and others are trimmed. Any exception
        /// is logged, and an empty list is returned.
        /// </summary>
        public IList<ResearchProjectBaseDTO> GetResearchProjectList(string keyword)
        {
            try
            {
                var request = new GetDeviceResearchProjectListRequest
                {
                    Token = _token,
                    Keyword = string.IsNullOrWhiteSpace(keyword)?"":keyword.Trim()
                };

                return JsonRpcHelper.GetDeviceResearchProjectList(_researchEditionService, request);
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"RemedicalV2 GetResearchProjectList Error:{e}");
                return new List<ResearchProjectBaseDTO>();
            }
        }
    }
}
