/*
 * Keeps an in-memory cache of consultation records keyed by id and keeps it in step with a remote
 * server through request/reply messages sent on _clientLeaf. Fetching a page fills the cache.
 * Creating or deleting a record changes which records it holds, and each of these raises
 * ConsultationRecordsChanged. State and field updates change the cached instance in place and
 * raise ConsultationRecordUpdated. A local SQLite store, initialised in the constructor, receives
 * a record when it is created and loses it when it is deleted, and it supplies the patient unique
 * key when a list is fetched. Update must have supplied the client and user before the server
 * methods can succeed, and SetCurrentConsultationRecord picks the record that the Started,
 * WaitForReportUpload and report-image methods act on.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using Alsaren.IUS.Common.Args;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.FIS.FLYINSONOLogin;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Client.RemoteDiagnosis;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Share;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// FLYINSONO像会诊记录管理器
    /// </summary>
    internal class ConsultationManager : IDisposable
    {
        #region Field 字段

        /// <summary>
        /// Sent as TerminalId when a consultation is created and copied, with _terminalName, into
        /// the new record's TerminalInfo; neither is used anywhere else.
        /// </summary>
        private readonly string _terminalId;
        private readonly string _terminalName;

        /// <summary>
        /// Taken only in Update around the swap of _clientLeaf and _flyinsonoUser; the other
        /// methods read those two fields without it.
        /// </summary>
        private readonly Object _lock = new Object();
        /// <summary>
        /// Filled by list fetches and creation, shrunk by deletion and clearing. The update methods
        /// mutate the stored instances, so anyone holding a record from an event sees later changes
        /// to that same object.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConsultationRecord> _consultationRecords; //保存的会诊记录
        /// <summary>
        /// Null until Update runs; every server request goes through it.
        /// </summary>
        private ClientLeaf _clientLeaf;
        /// <summary>
        /// Supplies the account id, name and hospital used for requests, default filters and the
        /// creator of new records; null until Update runs.
        /// </summary>
        private FLYINSONOUser _flyinsonoUser;

        #endregion

        #region Event 事件

        /// <summary>
        /// As raised here, the first list of the args holds removed records and the second holds
        /// added ones; list fetches and creation fill only the second, deletion and clearing only
        /// the first.
        /// </summary>
        public event EventHandler<CollectionChangedArgs<ConsultationRecord>>
            ConsultationRecordsChanged; //会诊列表变更时触发

        /// <summary>
        /// Raised with the cached instance after the server has accepted a state or field change
        /// and the id was found in the cache.
        /// </summary>
        public event EventHandler<ConsultationRecord> ConsultationRecordUpdated; //会诊更新时触发

        #endregion

        #region Propertity 属性

        /// <summary>
        /// 当前会诊记录
        /// </summary>
        public ConsultationRecord CurrentConsultationRecord { get; private set; }

        #endregion

        #region Constructor 构造函数

        /// <summary>
        /// The SQLite helper singleton is initialised with the terminal working folder here, before
        /// any record can be saved to or deleted from the local store.
        /// </summary>
        public ConsultationManager(string terminalId, string terminalName)
        {
            _terminalId = terminalId;
            _terminalName = terminalName;
            _consultationRecords = new ConcurrentDictionary<string, ConsultationRecord>();

            ConsultationSQLiteHelper.Instance.Initialize(vCloudTerminal.WorkingFolder);
        }

        #endregion

        #region Method 方法

        /// <summary>
        /// Converts the record to its cache form and upserts it into SQLite; it is called only
        /// after the server has accepted a new consultation.
        /// </summary>
        private void SaveConsultationRecordToLocal(ConsultationRecord consultationRecord)
        {
            var consultationRecordCache = DTOConverter.ConvertConsultationRecordToConsultationRecordCache(consultationRecord);
            ConsultationSQLiteHelper.Instance.CreateOrUpdateConsultationRecordCache(consultationRecordCache);
        }
        /// <summary>
        /// 设置当前会诊记录(临时会诊场景不进行设置)
        /// </summary>
        /// <param name="consultationId"></param>
        public void SetCurrentConsultationRecord(string consultationId)
        {
            // A null or empty id clears the current record, which the Started/WaitForReportUpload
            // updates and report fetch then treat as an error.
            if (string.IsNullOrEmpty(consultationId))
            {
                CurrentConsultationRecord = null;
                return;
            }

            // An id that is not in the cache leaves the previous current record unchanged rather
            // than clearing it, so a record must be fetched or created before it can be selected.
            if (_consultationRecords.ContainsKey(consultationId))
                CurrentConsultationRecord = _consultationRecords[consultationId];
        }

        /// <summary>
        /// 更新对象状态
        /// </summary>
        /// <param name="clientLeaf"></param>
        /// <param name="flyinsonoUser"></param>
        internal void Update(ClientLeaf clientLeaf, FLYINSONOUser flyinsonoUser)
        {
            // Both fields are replaced together so that a later request uses the client and user
            // from the same call.
            lock (_lock)
            {
                _flyinsonoUser = flyinsonoUser;
                _clientLeaf = clientLeaf;
            }
        }

        /// <summary>
        /// 获取会诊记录列表
        /// </summary>
        /// <param name="startIndex">分页所使用的开始索引.</param>
        /// <param name="pageSize">分页所使用的每页数量.</param>
        /// <returns>是否获取成功.</returns>
        public bool GetConsultationRecordList(int startIndex, int pageSize, ConsultationRecordFilter consultationRecordFilter)
        {
            try
            {
                // Bad paging input is corrected rather than rejected: a negative start becomes 0
                // and a page size of zero or less becomes 30.
                if (startIndex < 0)
                {
                    startIndex = 0;
                }

                if (pageSize <= 0)
                {
                    pageSize = 30;
                }


                //初始化一个过滤器
                if (consultationRecordFilter == null)
                {
                    // Without a filter the query covers midnight today minus 30 days through
                    // midnight today plus 30 days, with the hospital lists copied from the user's
                    // hospital.
                    consultationRecordFilter = new ConsultationRecordFilter()
                    {
                        StartDateTime = DateTime.Today.AddDays(-30),
                        EndDateTime = DateTime.Today.AddDays(30),
                        SuperiorHospitals = _flyinsonoUser.Hospital?.SuperiorHospitals.ToList(),
                        LowerHospitals = _flyinsonoUser.Hospital?.LowerHospitals.ToList(),
                        IsCreateTime = false  
                    };
                    
                }

                //初始化医院
                if (consultationRecordFilter.SuperiorHospitals.Count == 0)
                {
                    // An empty superior list gets the user's own hospital as its only entry, so
                    // the request never goes out with no superior hospital.
                    consultationRecordFilter.SuperiorHospitals.Add(new OrganizationInfo()
                    {
                        Id = _flyinsonoUser?.Hospital.Id,
                        Name = _flyinsonoUser?.Hospital.Name
                    });
                }

                // Same defaulting for the lower list: when empty, the user's own hospital is its
                // sole entry.
                if (consultationRecordFilter.LowerHospitals.Count == 0)
                {
                    consultationRecordFilter.LowerHospitals.Add(new OrganizationInfo()
                    {
                        Id = _flyinsonoUser?.Hospital.Id,
                        Name = _flyinsonoUser?.Hospital.Name
                    });
                }

                var consultationRecords = new List<ConsultationRecord>();
                // The page index is startIndex divided by pageSize, rounded up. For example, start
                // 60 with size 30 gives 2, and start 45 with size 30 gives 1 + 1 = 2, so a start
                // that is not a multiple of the size moves to the next page boundary.
                var pageIndex = (startIndex % pageSize) == 0
                    ? startIndex / pageSize
                    : startIndex / pageSize + 1;


                // The pooled message is disposed by the using block once the reply has been
                // handled.
                using (var request = MessagePool.GetMessage<FindNewAppointmentsRequest6>())
                {
                    request.UserId = _flyinsonoUser.AccountId;
                    request.PageIndex = pageIndex;
                    request.PageSize = pageSize;
                    request.Filter = AppointmentsFilterMessage.ConvertToFilterMessage(consultationRecordFilter);

                    // A null reply leaves both null checks false and the method returns false
                    // without raising any event.
                    var result = _clientLeaf.Send(request, 10000);
                    if (result != null)
                    {
                        var appointmentResult = FindNewAppointmentsResult6.Convert(result);
                        if (appointmentResult != null)
                        {
                            foreach (var appointmentMsg in appointmentResult.AppointmentsMessages)
                            {
                                var doctorInfo = appointmentMsg.DoctorInfo;
                                var expertInfo = appointmentMsg.ExpertInfo;
                                var terminalInfo = appointmentMsg.TerminalInfo;
                                // The patient unique key is not in the reply; it is looked up in
                                // the local SQLite store by consultation id and is null-handled
                                // only as far as the helper does.
                                var patientUniqueKey= ConsultationSQLiteHelper.Instance.GetPatientUniqueKey(appointmentMsg.Id);
                                // Server times are converted to local time. A birthday whose date
                                // equals DateTime.MinValue's date becomes null, matching the
                                // zero-tick value sent for a missing birthday. Expert and terminal
                                // may be absent, giving objects with null fields, while DoctorInfo
                                // and PatientInfo are read directly.
                                var consultationRecord = new ConsultationRecord
                                {
                                    Id = appointmentMsg.Id,
                                    PatientName = appointmentMsg.PatientInfo.Name,
                                    PatientGenderType = appointmentMsg.PatientInfo.GenderType,
                                    PatientAge = appointmentMsg.PatientInfo.Age,
                                    PatientID = appointmentMsg.PatientInfo.ID,
                                    PatientBirthday = appointmentMsg.PatientInfo.Birthday.Date == DateTime.MinValue.Date
                                        ? new DateTime?()
                                        : appointmentMsg.PatientInfo.Birthday.ToLocalTime(),
                                    PatientContactInfo = appointmentMsg.PatientInfo.ContactInfo,
                                    PatientPastHistory = appointmentMsg.PatientInfo.PastHistory,
                                    PatientDiagnosis = appointmentMsg.PatientInfo.Diagnosis,
                                    DoctorInfo = new DoctorInfo
                                    {
                                        Id = doctorInfo.Id,
                                        Name = doctorInfo.Name,
                                        FullName = doctorInfo.FullName
                                    },
                                    ExpertInfo = new DoctorInfo
                                    {
                                        Id = expertInfo?.Id,
                                        Name = expertInfo?.Name,
                                        FullName = expertInfo?.FullName
                                    },
                                    PrimaryHosptial = new OrganizationInfo
                                    {
                                        Name = appointmentMsg.PrimaryHospitalName,
                                        Id = appointmentMsg.PrimaryHospitalId
                                    },
                                    CentralHospital = new OrganizationInfo
                                    {
                                        Name = appointmentMsg.CentralHospitalName,
                                        Id = appointmentMsg.CentralHospitalId
                                    },
                                    TerminalInfo = new TerminalInfo
                                    {
                                        Id = terminalInfo?.Id,
                                        Name = terminalInfo?.Name,
                                        Model = terminalInfo?.Model
                                    },
                                    AppointmentTime = appointmentMsg.AppointmentTime.ToLocalTime(),
                                    CheckPoint = appointmentMsg.CheckPoint,
                                    State = appointmentMsg.State,
                                    QueuingNumber = appointmentMsg.QueuingNumber,
                                    ConsultationNumber = appointmentMsg.ConsultationNumber,
                                    CreateTime = appointmentMsg.CreateTime.ToLocalTime(),
                                    DeviceModel = appointmentMsg.DeviceModel,
                                    ScanDoctor = appointmentMsg.ScanDoctor,
                                    QualityType = appointmentMsg.QualityType,
                                    ImageTokens = appointmentMsg.ImageTokens.ToList(),
                                    PatientUniqueKey= patientUniqueKey
                                };
                                // Replaces any cached instance with this new object, so instances
                                // handed out earlier for the same id are no longer the ones later
                                // updates mutate.
                                UpdateConsultationRecords(consultationRecord);
                                // Collects every record from this page, whether new to the cache
                                // or replacing an older entry, for the added list of the event.
                                consultationRecords.Add(consultationRecord);
                            }

                            //触发更新事件
                            ConsultationRecordsChanged?.Invoke(this,
                                new CollectionChangedArgs<ConsultationRecord>(new List<ConsultationRecord>(),
                                    consultationRecords));

                            // Success means only that the reply converted. A page with no
                            // appointments still returns true and raises the event with two empty
                            // lists, and records from earlier pages stay in the cache.
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from mapping a single appointment, aborts the whole
                // page: records already upserted stay cached but no event is raised.
                Logger.WriteLineError($"GetConsultationRecordList error：{ex}");
            }

            return false;
        }

        /// <summary>
        /// 更新会诊记录（包括新增和更新）
        /// </summary>
        /// <param name="consultationRecord"></param>
        private void UpdateConsultationRecords(ConsultationRecord consultationRecord)
        {
            // Upsert by id: an existing entry is overwritten, otherwise the record is added.
            if (_consultationRecords.ContainsKey(consultationRecord.Id))
            {
                _consultationRecords[consultationRecord.Id] = consultationRecord;
            }
            else
            {
                _consultationRecords.TryAdd(consultationRecord.Id, consultationRecord);
            }
        }

        /// <summary>
        /// 创建会诊预约
        /// </summary>
        /// <param name="record"></param>
        public bool AddConsultationRecord(ConsultationRecord record)
        {
            try
            {
                // The patient fields are filled from the record; creator and terminal come from
                // this manager, not from the record.
                using (var request = MessagePool.GetMessage<CreateAppointmentRequest1>())
                {
                    request.Name = record.PatientName;
                    request.Gender = record.PatientGenderType;
                    request.Age = record.PatientAge;
                    request.Id = record.PatientID;
                    // A missing birthday is sent as tick zero in UTC, the value the list fetch
                    // maps back to null.
                    request.Birthday = record.PatientBirthday != null
                        ? record.PatientBirthday.Value.ToUniversalTime()
                        : new DateTime(0, DateTimeKind.Utc);
                    request.DeviceModel = record.DeviceModel;
                    request.ScanDoctor = record.ScanDoctor;
                    request.ContactInfo = record.PatientContactInfo;
                    request.History = record.PatientPastHistory;
                    request.PrimaryDiagnosis = record.PatientDiagnosis;
                    request.CreatorId = _flyinsonoUser.AccountId;
                    request.ExpertId = record.ExpertInfo?.Id;
                    request.HospitalId = record.CentralHospital.Id;
                    // Appointment time goes to the server in UTC; the list fetch converts it back
                    // to local time.
                    request.AppointDate = record.AppointmentTime.ToUniversalTime();
                    request.InspectionItems = record.CheckPoint;
                    request.TerminalId = _terminalId;

                    // A null reply, or one without an id, falls through to false and leaves the
                    // record and cache untouched.
                    var result = _clientLeaf.Send(request, 10000);
                    if (result != null)
                    {
                        var addResult = AddConsultationResult.Convert(result);
                        // Creation counts as successful only when the server returns a non-empty
                        // id.
                        if (addResult != null && !string.IsNullOrEmpty(addResult.Id))
                        {
                            // The caller's record is filled in place: server id, the current user
                            // as creating doctor, state WaitForReceiving, and this terminal's id,
                            // name and the record's device model.
                            record.Id = addResult.Id;
                            record.DoctorInfo = new DoctorInfo
                            {
                                Id = _flyinsonoUser.AccountId,
                                Name = _flyinsonoUser.Name
                            };
                            record.State = ConsultationState.WaitForReceiving; //等待分诊
                            // The hospital objects are replaced by fresh copies holding only Id
                            // and Name, so the stored record no longer shares those instances with
                            // the caller.
                            record.PrimaryHosptial = new OrganizationInfo
                            {
                                Id = record.PrimaryHosptial.Id,
                                Name = record.PrimaryHosptial.Name
                            };
                            record.CentralHospital = new OrganizationInfo
                            {
                                Id = record.CentralHospital.Id,
                                Name = record.CentralHospital.Name
                            };
                            record.TerminalInfo = new TerminalInfo
                            {
                                Id = _terminalId,
                                Name = _terminalName,
                                Model = record.DeviceModel
                            };
                            //保存到本地
                            SaveConsultationRecordToLocal(record);
                            //更新缓存
                            _consultationRecords.TryAdd(record.Id, record);
                            //update consultation record
                            ConsultationRecordsChanged?.Invoke(this,
                                new CollectionChangedArgs<ConsultationRecord>(new List<ConsultationRecord>(),
                                    new List<ConsultationRecord> {record}));
                            // By this point the record is in SQLite and in the cache and has been
                            // announced as added. TryAdd leaves an existing entry with the same id
                            // in place.
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into false; a record already changed in place
                // before the error keeps those changes.
                Logger.WriteLineError($"Create consultation error：{ex}");
            }

            return false;
        }

        /// <summary>
        /// 删除会诊
        /// </summary>
        /// <param name="consultationId"></param>
        public bool DeleteConsultationRecord(string consultationId)
        {
            try
            {
                // Ids that are not cached return false without contacting the server.
                if (!_consultationRecords.ContainsKey(consultationId))
                {
                    return false;
                }

                var consultationRecord = _consultationRecords[consultationId];
                // Only records in state Rejected are sent for deletion; any other state is logged
                // and returns false.
                if (consultationRecord.State == ConsultationState.Rejected)
                {
                    using (var request = MessagePool.GetMessage<DeleteAppointmentRequest>())
                    {
                        request.Id = consultationId;
                        // The local row, the cache entry and the event follow only a reply that
                        // converts to CCR.OK; any other reply returns false with nothing changed.
                        var result = _clientLeaf.Send(request, 10000);
                        if (result != null &&
                            ResultMessage.Convert(result) == CCR.OK)
                        {
                            //保存到本地数据库
                            DeleteConsultationRecordFromLocal(consultationId);
                            //update consultation record
                            _consultationRecords.TryRemove(consultationId, out _);
                            ConsultationRecordsChanged?.Invoke(this,
                                new CollectionChangedArgs<ConsultationRecord>(new List<ConsultationRecord>
                                    {consultationRecord}, new List<ConsultationRecord>()));
                            // The removed record is reported in the first list of the event args.
                            return true;
                        }
                    }
                }
                else
                {
                    Logger.WriteLineError(
                        $"DeleteConsultationRecord Fail,The Consultation Id{consultationId}, state is {consultationRecord.State}");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Delete Consultation Failed: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Removes the SQLite row for this id; called only after the server confirms deletion.
        /// </summary>
        private void DeleteConsultationRecordFromLocal(string consultationId)
        {
            ConsultationSQLiteHelper.Instance.DeleteConsultationRecordCache(consultationId);
        }

        /// <summary>
        /// 撤回会诊
        /// </summary>
        /// <param name="consultationId"></param>
        public bool WithDrawConsultationRecord(string consultationId)
        {
            try
            {
                // Withdrawal sends state Rejected for the id. The cached record is marked and
                // announced only if the server replies OK and the id is cached; an uncached id
                // returns false even when the server accepted the change.
                using (var request = MessagePool.GetMessage<UpdateAppointmentStateRequest>())
                {
                    request.Id = consultationId;
                    request.State = ConsultationState.Rejected;
                    var result = _clientLeaf.Send(request, 10000);
                    if (result != null &&
                        ResultMessage.Convert(result) == CCR.OK &&
                        _consultationRecords.ContainsKey(consultationId))
                    {
                        var consultationRecord = _consultationRecords[consultationId];
                        if (consultationRecord != null)
                        {
                            // The cached instance is changed in place and no SQLite update is
                            // made.
                            consultationRecord.State = ConsultationState.Rejected;
                            ConsultationRecordUpdated?.Invoke(this, consultationRecord);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Withdraw consultation {consultationId} error：{ex}");
            }

            return false;
        }

        /// <summary>
        /// Sends whatever state the record already holds, so callers assign the new state first. On
        /// OK the state is copied to the cached instance, which may be the same object, and that
        /// instance is announced.
        /// </summary>
        private bool UpdateConsultationState(ConsultationRecord consultationRecord)
        {
            try
            {
                using (var request = MessagePool.GetMessage<UpdateAppointmentStateRequest>())
                {
                    request.Id = consultationRecord.Id;
                    request.State = consultationRecord.State;
                    var result = _clientLeaf.Send(request, 10000);
                    if (result != null &&
                        ResultMessage.Convert(result) == CCR.OK &&
                        _consultationRecords.ContainsKey(consultationRecord.Id))
                    {
                        var savedConsultationRecord = _consultationRecords[consultationRecord.Id];
                        if (savedConsultationRecord != null)
                        {
                            // Only State is copied; other fields of the passed record are not
                            // applied to the cached one.
                            savedConsultationRecord.State = consultationRecord.State;
                            ConsultationRecordUpdated?.Invoke(this, savedConsultationRecord);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Update consultation state error：{ex}");
            }

            return false;
        }

        /// <summary>
        /// 更新会诊
        /// </summary>
        /// <param name="consultationRecord"></param>
        public bool UpdateConsultation(ConsultationRecord consultationRecord)
        {
            try
            {
                // The request carries patient, hospital, expert, schedule, device, terminal and
                // scan-doctor fields but no state.
                using (var request = MessagePool.GetMessage<UpdateAppointmentRequest1>())
                {
                    request.Id = consultationRecord.Id;
                    request.Name = consultationRecord.PatientName;
                    request.Gender = consultationRecord.PatientGenderType;
                    request.Age = consultationRecord.PatientAge;
                    // A null birthday is encoded as tick zero in UTC, as in creation.
                    request.Birthday = consultationRecord.PatientBirthday != null
                        ? consultationRecord.PatientBirthday.Value.ToUniversalTime()
                        : new DateTime(0, DateTimeKind.Utc);
                    request.PatientId = consultationRecord.PatientID;
                    request.ContactInfo = consultationRecord.PatientContactInfo;
                    request.History = consultationRecord.PatientPastHistory;
                    request.PrimaryDiagnosis = consultationRecord.PatientDiagnosis;
                    request.HospitalId = consultationRecord.CentralHospital.Id;
                    request.ExpertId = consultationRecord.ExpertInfo?.Id;
                    request.AppointDate = consultationRecord.AppointmentTime.ToUniversalTime();
                    request.InspectionItems = consultationRecord.CheckPoint;
                    request.DeviceModel = consultationRecord.DeviceModel;
                    // The terminal id comes from the record's TerminalInfo, not from this manager,
                    // and is null when TerminalInfo is null.
                    request.TerminalId = consultationRecord.TerminalInfo?.Id;
                    request.ScanDoctor = consultationRecord.ScanDoctor;

                    var result = _clientLeaf.Send(request, 10000);
                    if (result != null &&
                        ResultMessage.Convert(result) == CCR.OK &&
                        _consultationRecords.ContainsKey(consultationRecord.Id))
                    {
                        var savedConsultationRecord = _consultationRecords[consultationRecord.Id];
                        if (savedConsultationRecord != null)
                        {
                            // After the server accepts, each sent field is copied onto the cached
                            // instance. Hospital, expert and terminal objects are assigned by
                            // reference, not copied.
                            savedConsultationRecord.PatientName = consultationRecord.PatientName;
                            savedConsultationRecord.PatientGenderType = consultationRecord.PatientGenderType;
                            savedConsultationRecord.PatientAge = consultationRecord.PatientAge;
                            savedConsultationRecord.PatientBirthday = consultationRecord.PatientBirthday;
                            savedConsultationRecord.PatientID = consultationRecord.PatientID;
                            savedConsultationRecord.PatientContactInfo = consultationRecord.PatientContactInfo;
                            savedConsultationRecord.PatientPastHistory = consultationRecord.PatientPastHistory;
                            savedConsultationRecord.PatientDiagnosis = consultationRecord.PatientDiagnosis;
                            savedConsultationRecord.CentralHospital = consultationRecord.CentralHospital;
                            savedConsultationRecord.ExpertInfo = consultationRecord.ExpertInfo;
                            savedConsultationRecord.AppointmentTime = consultationRecord.AppointmentTime;
                            savedConsultationRecord.CheckPoint = consultationRecord.CheckPoint;
                            savedConsultationRecord.DeviceModel = consultationRecord.DeviceModel;
                            savedConsultationRecord.TerminalInfo = consultationRecord.TerminalInfo;
                            savedConsultationRecord.ScanDoctor = consultationRecord.ScanDoctor;

                            //更新会诊的状况，如果是因转诊变成的“已拒绝”，在医生更新后变回“待分诊”
                            if (consultationRecord.State == ConsultationState.Rejected)
                            {
                                // Only the cached copy changes state here, and only from Rejected;
                                // any other state on the passed record is ignored.
                                savedConsultationRecord.State = ConsultationState.WaitForReceiving;
                            }

                            //触发更新事件
                            ConsultationRecordUpdated?.Invoke(this, savedConsultationRecord);
                        }

                        // True once the server replies OK and the id is cached, whether or not the
                        // cached entry was non-null.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Update consultation {consultationRecord.Id} failed: {ex}");
            }

            return false;
        }
        

        /// <summary>
        /// 用户会诊转诊
        /// </summary>
        /// <param name="consultationRecord"></param>
        public bool ArrangeConsultation(ConsultationRecord consultationRecord)
        {
            try
            {
                // Built with new rather than taken from MessagePool. ExpertInfo must be non-null,
                // since a null one throws here and the catch returns false.
                var request = new ArrangeAppointmentRequest
                {
                    Id = consultationRecord.Id,
                    AppointDate = consultationRecord.AppointmentTime.ToUniversalTime(),
                    ExpertId = consultationRecord.ExpertInfo.Id
                };

                // Same rule as the other updates: the cache changes only when the reply is OK and
                // the id is cached.
                var result = _clientLeaf.Send(request, 10000);
                if (result != null &&
                    ResultMessage.Convert(result) == CCR.OK &&
                    _consultationRecords.ContainsKey(consultationRecord.Id))
                {
                    var savedConsultationRecord = _consultationRecords[consultationRecord.Id];
                    if (savedConsultationRecord != null)
                    {
                        savedConsultationRecord.AppointmentTime = consultationRecord.AppointmentTime;
                        // Arranging moves the cached record to Transferred, sets the new
                        // appointment time and stores a copy of the expert's Id, FullName and
                        // Name.
                        savedConsultationRecord.State = ConsultationState.Transferred;
                        savedConsultationRecord.ExpertInfo = new DoctorInfo
                        {
                            Id = consultationRecord.ExpertInfo.Id,
                            FullName = consultationRecord.ExpertInfo.FullName,
                            Name = consultationRecord.ExpertInfo.Name
                        };
                        ConsultationRecordUpdated?.Invoke(this, savedConsultationRecord);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Arrange consultation {consultationRecord.Id} error：{ex}");
            }

            return false;
        }

        /// <summary>
        /// Asks the server for the experts of one hospital and maps each to a new DoctorInfo.
        /// Nothing is cached, and a failed call, a null reply or an empty result all return an
        /// empty list.
        /// </summary>
        public IEnumerable<DoctorInfo> GetExperts(string hospitalId)
        {
            var list = new List<DoctorInfo>();

            try
            {
                using (var request = MessagePool.GetMessage<FindExpertsRequest>())
                {
                    request.HospitalId = hospitalId;
                    var result = _clientLeaf.Send(request, 10000);
                    if (result != null)
                    {
                        var res = FindExpertsResult.Convert(result);
                        if (res != null && res.Experts != null)
                        {
                            foreach (var item in res.Experts)
                            {
                                list.Add(new DoctorInfo
                                {
                                    Id = item.Id,
                                    Name = item.Name,
                                    FullName = item.FullName
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Get experts by hospital id {hospitalId} error：{ex}");
            }

            return list;
        }

        /// <summary>
        /// 更新当前会诊为结束，等待医生报告上传
        /// </summary>
        /// <returns></returns>
        internal bool UpdateCurrentConsultationToWaitForReportUpload()
        {
            // Without a current record nothing is sent and false is returned.
            if (CurrentConsultationRecord == null)
            {
                Logger.WriteLineError(
                    "ConsultationManager update current consultation to WaitForReportUpload error：CurrentConsultationRecord is null");
                return false;
            }

            // The state is assigned to the current record before the request, so it stays on that
            // object whatever the server replies.
            CurrentConsultationRecord.State = ConsultationState.WaitForReportUpload;
            return UpdateConsultationState(CurrentConsultationRecord);
        }

        /// <summary>
        /// 进入检查时设置会诊状态为“已开始”
        /// </summary>
        /// <returns></returns>
        internal bool UpdateCurrentConsultationToStarted()
        {
            if (CurrentConsultationRecord == null)
            {
                Logger.WriteLineError("ConsultationManager update current consultation to Started error：CurrentConsultationRecord is null");
                return false;
            }

            // Same order as above: the state is set locally first and UpdateConsultationState then
            // sends it and updates the cached entry.
            CurrentConsultationRecord.State = ConsultationState.Started;
            return UpdateConsultationState(CurrentConsultationRecord);
        }

        /// <summary>
        /// 从医生端获取报告图片列表
        /// </summary>
        /// <returns></returns>
        public IEnumerable<byte[]> GetReportImagesByConsultationId()
        {
            try
            {
                // The missing-record exception is caught below, so the caller gets an empty list
                // rather than an exception.
                if (CurrentConsultationRecord == null)
                    throw new Exception("Current Consultation Record is null");
                using (var request = MessagePool.GetMessage<GetShareReportImageByConsultationIdRequest>())
                {
                    request.ConsultationId = CurrentConsultationRecord.Id;
                    string language;
                    // The listed LCID values select Chinese report images; every other culture
                    // gets English.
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

                    // A null client gives a null result and therefore an empty list.
                    var result = _clientLeaf?.Send(request, 10000);

                    if (result != null)
                    {
                        var res = GetShareReportImageByConsultationIdResult.Convert(result);
                        if (res != null)
                        {
                            // Select is lazy, so GetBytes runs when the caller enumerates, after
                            // this method has returned and outside its try block.
                            return res.ReportImages.Select(v => v.GetBytes());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"ConsultationManager GetReportByConsultation failed error {ex}");
            }
            // Reached on every failure path, so callers always receive a non-null sequence.
            return new List<byte[]>();
        }
        
        /// <summary>
        /// 清除本地存储的会诊记录 
        /// </summary>
        public void ClearConsultationRecordCache()
        {
            // Keys are snapshotted with ToArray and removed one by one. Each entry actually
            // removed is reported, and the event fires even when the cache was already empty. The
            // SQLite store is not touched.
            CurrentConsultationRecord = null;
            var removed = new List<ConsultationRecord>();
            foreach (var key in _consultationRecords.Keys.ToArray())
            {
                if (_consultationRecords.TryRemove(key, out var record))
                {
                    removed.Add(record);
                }
            }
            ConsultationRecordsChanged?.Invoke(this,
                                new CollectionChangedArgs<ConsultationRecord>(removed,
                                    new List<ConsultationRecord>()));
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            // Disposal only clears the in-memory cache and current record and raises the removal
            // event; local SQLite rows remain.
            ClearConsultationRecordCache();
        }

        #endregion
    }
}
