/*
 * Puts one consultation facade over four parts: a live video provider, an initiator role, a
 * recipient role and a record manager. It also runs an optional QR scan login. The constructor
 * subscribes to each part's events and re-raises them with this object as sender, so callers get
 * one event stream whatever role the user holds. A successful logon hands the user's client leaf
 * to the initiator, recipient and manager through their Update methods and closes the scan login.
 * Going offline, being replaced or logging off hangs up any active consultation, clears the record
 * cache and reopens the scan login. Calls that need an active consultation go to the recipient if
 * it holds consultation info, otherwise to the initiator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Alsaren.IUS.Common;
using Alsaren.IUS.Common.Args;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.vCloud.Common.FIS.FLYINSONOLogin;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// Role-independent entry point: each public action either forwards to one part or picks the
    /// side that currently holds consultation info.
    /// </summary>
    internal class Consultation : IConsultation
    {
        private readonly string _terminalId;
        private readonly string _terminalName;
        private readonly string _url;
        private readonly LoginSource _loginSource;
        /// <summary>
        /// Replaced on each Login and set to null by DisposeFLYINSONOUser, so it is null before the
        /// first login and after LogOff or Dispose.
        /// </summary>
        private FLYINSONOUser _flyinsonoUser;
        /// <summary>
        /// Taken from the user when the status becomes Logon and passed with the user to the three
        /// parts' Update calls.
        /// </summary>
        private ClientLeaf _leaf;
        /// <summary>
        /// Set at the end of DoDispose so that a second Dispose call does nothing.
        /// </summary>
        private bool _disposed;
        public FLYINSONOUser FLYINSONOUser => _flyinsonoUser;
        public event EventHandler<FLYINSONOUserLoginStatusArgs> UserStatusChanged;
        public event EventHandler<CPVideoFrameData> UltrasoundImageFrameArrived;
        public event EventHandler<CPVideoFrameData> UltrasoundCameraFrameArrived;
        public event EventHandler<ConsultationVideoFrameData> ConsultationLocalVideoFrameArrived;
        public event EventHandler<ConsultationVideoFrameData> ConsultationRemoteVideoFrameArrived;
        public event EventHandler<ConsultationInfo> ConsultationRequestArrived;
        public event EventHandler<ConsultationInfo> JoinConsultationNotifyArrived;
        public event EventHandler<ConsultationSubscriberInfo> RejectConsultationNotifyArrived;
        public event EventHandler<ConsultationDisconnectedType> ConsultationDisconnected;
        public event EventHandler<CollectionChangedArgs<ConsultationRecord>> ConsultationRecordsChanged;
        public event EventHandler<ConsultationRecord> ConsultationRecordUpdated;
        public event EventHandler<ConsultationMemberNotificaiton> ConsultationMemberChangedNotificationArrived;
        public ConsultationIntiator ConsultationIntiator { get; }
        public ConsultationRecipient ConsultationRecipient { get; }
        public ConsultationLiveVideoProvider ConsultationLiveVideoProvider { get; }
        public ConsultationManager ConsultationManager { get; }

        public event EventHandler<InteractiveBoardInfo> InteractiveBoardInfoArrived;
        public event EventHandler<string> ClearInteractiveBoardArrived;
        public event EventHandler<DoctorInfo> EmergencyConsultationRequestArrived;
        public event EventHandler<List<string>> MuteVideoUserListNotifyArrived;

        /// <summary>
        /// Created in the constructor, closed when the user reaches Logon, and recreated on
        /// Offline, Replaced or Logoff, so QR login is offered while no session is up.
        /// </summary>
        private ScanLogin _scanLogin;
        /// <summary>
        /// Prefix joined to the scan login's leaf id to build the QR payload.
        /// </summary>
        private readonly string _qrTagString = "TAG_QRLogin|";

        /// <summary>
        /// All subscriptions are made here and undone one for one in DoDispose.
        /// ConsultationDisconnected and the shared notifications from both roles feed the same
        /// handlers. The initiator alone supplies emergency requests and the recipient alone
        /// supplies incoming requests. The scan login is created last, so a QR code can be fetched
        /// right after construction.
        /// </summary>
        public Consultation(string terminalId, string terminalName, string url, LoginSource loginSource, string uniqueId)
        {
            _terminalId = terminalId;
            _terminalName = terminalName;
            _url = url;
            _loginSource = loginSource;
            ConsultationLiveVideoProvider = new ConsultationLiveVideoProvider();
            ConsultationLiveVideoProvider.OnTRTCRoomEnterError += OnTRTCRoomEnterErrorHappened;
            ConsultationLiveVideoProvider.ConsultationLocalVideoFrameArrived += OnConsultationLocalVideoFrameArrived;
            ConsultationLiveVideoProvider.ConsultationRemoteVideoFrameArrived += OnConsultationRemoteVideoFrameArrived;
            ConsultationLiveVideoProvider.TerminalImageFrameArrived += OnUltrasoundImageFrameArrived;
            ConsultationLiveVideoProvider.TerminalCameraFrameArrived += OnUltrasoundCameraFrameArrived;

            ConsultationIntiator = new ConsultationIntiator(ConsultationLiveVideoProvider, terminalId);
            ConsultationIntiator.ConsultationDisconnected += OnConsultationDisconnected;
            ConsultationIntiator.ConsultationMemberChangedNotificationArrived += OnConsultationMemberChangedNotificationArrived;
            ConsultationIntiator.JoinConsultationNotifyArrived += OnJoinConsultationNotifyArrived;
            ConsultationIntiator.RejectConsultationNotifyArrived += OnRejectConsultationNotifyArrived;
            ConsultationIntiator.InteractiveBoardInfoArrived += OnInteractiveBoardInfoArrived;
            ConsultationIntiator.ClearInteractiveBoardArrived += OnClearInteractiveBoardArrived;
            ConsultationIntiator.EmergencyConsultationRequestArrived += OnEmergencyConsultationRequestArrived;
            ConsultationIntiator.MuteVideoUserListNotifyArrived += OnMuteVideoUserListNotifyArrived;

            ConsultationRecipient = new ConsultationRecipient(ConsultationLiveVideoProvider, terminalId, uniqueId);
            ConsultationRecipient.ConsultationDisconnected += OnConsultationDisconnected;
            ConsultationRecipient.ConsultationRequestArrived += OnConsultationRequestArrived;
            ConsultationRecipient.JoinConsultationNotifyArrived += OnJoinConsultationNotifyArrived;
            ConsultationRecipient.ConsultationMemberChangedNotificationArrived += OnConsultationMemberChangedNotificationArrived;
            ConsultationRecipient.RejectConsultationNotifyArrived += OnRejectConsultationNotifyArrived;
            ConsultationRecipient.InteractiveBoardInfoArrived += OnInteractiveBoardInfoArrived;
            ConsultationRecipient.ClearInteractiveBoardArrived += OnClearInteractiveBoardArrived;
            ConsultationRecipient.MuteVideoUserListNotifyArrived += OnMuteVideoUserListNotifyArrived;
            ConsultationManager = new ConsultationManager(_terminalId, _terminalName);
            ConsultationManager.ConsultationRecordsChanged += OnConsultationRecordsChanged;
            ConsultationManager.ConsultationRecordUpdated += OnConsultationRecordUpdated;
            CreateScanLogin();
        }

        private void OnMuteVideoUserListNotifyArrived(object sender, List<string> muteVideoUserList)
        {
            MuteVideoUserListNotifyArrived?.Invoke(this, muteVideoUserList);
        }

        private void OnEmergencyConsultationRequestArrived(object sender, DoctorInfo e)
        {
            EmergencyConsultationRequestArrived?.Invoke(this, e);
        }

        /// <summary>
        /// Idempotent: a second call while a scan login exists keeps the current one and does not
        /// subscribe twice.
        /// </summary>
        public void CreateScanLogin()
        {
            if (_scanLogin == null)
            {
                _scanLogin = new ScanLogin(_url);
                _scanLogin.ScanLoginEvent += OnScanLoginEvent;
            }
        }

        /// <summary>
        /// Unsubscribes before disposing so that no scan event reaches OnScanLoginEvent after
        /// disposal. It then nulls the field so that CreateScanLogin can build a new one.
        /// </summary>
        public void CloseScanLogin()
        {
            if (_scanLogin != null)
            {
                _scanLogin.ScanLoginEvent -= OnScanLoginEvent;
                _scanLogin.Dispose();
                _scanLogin = null;
            }
        }
        /// <summary>
        /// Starts a scan login with the scanned credentials when there is no user yet, or when the
        /// user is in any status other than Online, ReLogin or Logon. A scan that arrives during a
        /// live session is ignored. A null payload is also ignored.
        /// </summary>
        private void OnScanLoginEvent(object sender, QRLoginInfo e)
        {
            if (e != null)
            {
                if (FLYINSONOUser == null)
                {
                    Login(e.UserName, e.EncryptedPassword, true);
                    return;
                }

                switch (FLYINSONOUser.Status)
                {
                    case FLYINSONOUserLoginStatus.Online:
                    case FLYINSONOUserLoginStatus.ReLogin:
                    case FLYINSONOUserLoginStatus.Logon:
                        break;
                    default:
                        Login(e.UserName, e.EncryptedPassword, true);
                        break;
                }
            }
        }


        private void OnInteractiveBoardInfoArrived(object sender, InteractiveBoardInfo e)
        {
            InteractiveBoardInfoArrived?.Invoke(this, e);
        }

        private void OnClearInteractiveBoardArrived(object sender, string e)
        {
            ClearInteractiveBoardArrived?.Invoke(this, e);
        }

        /// <summary>
        /// Any earlier user is disposed and unsubscribed first, so only the newest user drives
        /// OnUserStatusChanged. The handler is attached before Login() so that status changes
        /// raised while logging in are not missed.
        /// </summary>
        public void Login(string userName, string password,bool isScanLogin)
        {
            DisposeFLYINSONOUser();
            _flyinsonoUser =  FLYINSONOUserManager.Instance.CreateFLYINSONOUser(
                _url, userName, password,
                _loginSource,
                TerminalFeatureType.Consultation,
                isScanLogin);
            _flyinsonoUser.StatusChanged += OnUserStatusChanged;
            _flyinsonoUser.Login();
        }

        /// <summary>
        /// Nothing happens when no user exists. Otherwise the user is asked to log off and is then
        /// disposed, which also drops the status subscription.
        /// </summary>
        public void LogOff()
        {
            if (_flyinsonoUser != null)
            {
                _flyinsonoUser.LogOff();
                DisposeFLYINSONOUser();
            }
        }

        /// <summary>
        /// For a leaf id "abc" this returns "TAG_QRLogin|abc". It returns an empty string while the
        /// scan login is closed, for example after a successful logon.
        /// </summary>
        public string GetQRCodeInfoForScanLogin()
        {
            if (_scanLogin != null)
            {
                return _qrTagString+_scanLogin.LeafId;
            }
            return "";
        }

        public LiveStates AcceptConsultation(string videoHardwareId, string micHardwareId, string speakerHardwareId)
        {
            return ConsultationRecipient.AcceptConsultation(videoHardwareId, micHardwareId, speakerHardwareId);
        }

        public LiveStates RejectConsultation()
        {
            return ConsultationRecipient.RejectConsultation();
        }

        /// <summary>
        /// The recipient side is checked first. If the recipient-role member's Id equals this
        /// account's id, the user is the primary doctor, and Hangup(true) is passed; other members
        /// pass false. After either side hangs up, ConsultationDisconnected is raised locally with
        /// HangUpBySelf, because this call does not wait for the parts to report it. With no
        /// consultation info on either side, nothing is sent and ParametersError is returned.
        /// </summary>
        public LiveStates HangupConsultation()
        {
            var liveStates = LiveStates.ParametersError;
            if (ConsultationRecipient.ConsultationInfo != null)
            {
                // Comparison is false when no member has the Recipient role, because the null Id
                // then differs from the account id.
                var isPrimaryDoctor = ConsultationRecipient?.ConsultationInfo?.ConsultationMemberInfos.FirstOrDefault(x => x.RoleType== ConsultationRoleType.Recipient)?.Id == FLYINSONOUser.AccountId;
                if (isPrimaryDoctor)
                {
                    liveStates = ConsultationRecipient.Hangup(true);
                }
                else
                {
                    liveStates = ConsultationRecipient.Hangup(false);
                }

                OnConsultationDisconnected(this, ConsultationDisconnectedType.HangUpBySelf);
            }
            else if (ConsultationIntiator.ConsultationInfo != null)
            {
                // The initiator always hangs up with true and moves the current record to waiting
                // for report upload.
                liveStates = ConsultationIntiator.Hangup(true);
                ConsultationManager.UpdateCurrentConsultationToWaitForReportUpload();
                OnConsultationDisconnected(this, ConsultationDisconnectedType.HangUpBySelf);
            }
            else
            {
                Logger.WriteLineInfo("Didn't do hang up since no consultation info");
            }

            return liveStates;
        }

        /// <summary>
        /// Follows the same routing as HangupConsultation: the recipient is preferred, then the
        /// initiator, and false is returned when neither holds consultation info.
        /// </summary>
        public bool SendInteractiveBoardData(string jsonData)
        {
            if (ConsultationRecipient.ConsultationInfo != null)
            {
                return ConsultationRecipient.SendInteractiveBoardData(jsonData);
            }
            else if (ConsultationIntiator.ConsultationInfo != null)
            {
                return ConsultationIntiator.SendInteractiveBoardData(jsonData);
            }
            else
            {
                Logger.WriteLineInfo("Didn't Send Interactive BoardData since no consultation info");
                return false;
            }
        }

        /// <summary>
        /// Uses the same recipient-then-initiator routing as SendInteractiveBoardData and also
        /// returns false with no consultation info.
        /// </summary>
        public bool ClearInteractiveBoardData()
        {
            if (ConsultationRecipient.ConsultationInfo != null)
            {
                return ConsultationRecipient.ClearInteractiveBoardData();
            }
            else if (ConsultationIntiator.ConsultationInfo != null)
            {
                return ConsultationIntiator.ClearInteractiveBoardData();
            }
            else
            {
                Logger.WriteLineInfo("Didn't Clear Interactive BoardData since no consultation info");
                return false;
            }
        }

        /// <summary>
        /// Terminal id of the device that serves the current consultation.
        /// OnUltrasoundImageFrameArrived compares it with this terminal's id. It is set when a
        /// consultation is requested, received or started as an emergency, and cleared on
        /// disconnect.
        /// </summary>
        private string _currentConsultationDeviceId;
        /// <summary>
        /// True when this account is the recipient-role member of the last request or join
        /// notification. It is recalculated by OnConsultationRequestArrived and
        /// OnJoinConsultationNotifyArrived.
        /// </summary>
        private bool _isPrimaryDoctor = false;
        /// <summary>
        /// Stops the camera preview before the initiator opens the chosen camera, mic and speaker.
        /// The terminal of the current record is both remembered for frame filtering and sent with
        /// the request. A null result from the initiator is reported as ParametersError.
        /// </summary>
        public LiveStates RequestConsultation(List<RecipientInfo> recipientIds, string cameraHardwareId, string micHardwareId, string speakerHardwareId)
        {
            CrossPlatformHelper.Instance.HardwareDetector.StopCameraPreview();
            _currentConsultationDeviceId = ConsultationManager.CurrentConsultationRecord?.TerminalInfo?.Id;
            var result = ConsultationIntiator.RequestConsultation(recipientIds, cameraHardwareId, micHardwareId, speakerHardwareId,
                ConsultationManager.CurrentConsultationRecord?.TerminalInfo?.Id);
            return result?.State ?? LiveStates.ParametersError;
        }

        public LiveStates CancelConsultationRequest(bool forceClosed)
        {
            return ConsultationIntiator.CancelConsultationRequest(forceClosed);
        }

        /// <summary>
        /// Returns null when no user is logged in.
        /// </summary>
        public OrganizationInfo GetHospitalInfo()
        {
            return _flyinsonoUser?.Hospital;
        }

        public bool ApplyConsultationRecord(ConsultationRecord consultationRecord)
        {
            return ConsultationManager.AddConsultationRecord(consultationRecord);
        }

        public bool DeleteConsultationRecord(string consultationId)
        {
            return ConsultationManager.DeleteConsultationRecord(consultationId);
        }

        public bool WithDrawConsultationRecord(string consultationId)
        {
            return ConsultationManager.WithDrawConsultationRecord(consultationId);
        }

        public bool UpdateConsultationRecord(ConsultationRecord consultationRecord)
        {
            return ConsultationManager.UpdateConsultation(consultationRecord);
        }

        public bool ArrangeConsultationRecord(ConsultationRecord consultationRecord)
        {
            return ConsultationManager.ArrangeConsultation(consultationRecord);
        }

        public IEnumerable<DoctorInfo> GetExperts(string hospitalId)
        {
            return ConsultationManager.GetExperts(hospitalId);
        }

        /// <summary>
        /// Reports the initiator's status while the initiator holds consultation info, and the
        /// recipient's status otherwise, even when the recipient has no consultation either.
        /// </summary>
        public LiveStates GetCurrentConsultationLiveStates()
        {
            var isPrimaryDoctor = false;
            if (ConsultationIntiator.ConsultationInfo!=null)
            {
                isPrimaryDoctor = true;
            }
            if (isPrimaryDoctor)
            {
                return ConsultationIntiator.CurrentLiveStatus;
            }
            return ConsultationRecipient.CurrentLiveStatus;
        }

        public void SetCurrentConsultationRecord(string consultationId)
        {
            
            ConsultationManager.SetCurrentConsultationRecord(consultationId);
        }

        /// <summary>
        /// DoDispose does all the work and is guarded by _disposed, so calling Dispose repeatedly
        /// is harmless.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each part is unsubscribed before it is disposed, so that no event raised during its
        /// teardown reaches a handler on a half-disposed facade. The record cache is cleared before
        /// the manager is disposed, and the user and scan login are released last.
        /// </summary>
        private void DoDispose()
        {
            if (!_disposed)
            {
                ConsultationLiveVideoProvider.OnTRTCRoomEnterError -= OnTRTCRoomEnterErrorHappened;
                ConsultationLiveVideoProvider.ConsultationLocalVideoFrameArrived -= OnConsultationLocalVideoFrameArrived;
                ConsultationLiveVideoProvider.ConsultationRemoteVideoFrameArrived -= OnConsultationRemoteVideoFrameArrived;
                ConsultationLiveVideoProvider.TerminalImageFrameArrived -= OnUltrasoundImageFrameArrived;
                ConsultationLiveVideoProvider.TerminalCameraFrameArrived -= OnUltrasoundCameraFrameArrived;
                ConsultationLiveVideoProvider.Dispose();

                ConsultationIntiator.ConsultationDisconnected -= OnConsultationDisconnected;
                ConsultationIntiator.JoinConsultationNotifyArrived -= OnJoinConsultationNotifyArrived;
                ConsultationIntiator.RejectConsultationNotifyArrived -= OnRejectConsultationNotifyArrived;
                ConsultationIntiator.ConsultationMemberChangedNotificationArrived -= OnConsultationMemberChangedNotificationArrived;
                ConsultationIntiator.InteractiveBoardInfoArrived -= OnInteractiveBoardInfoArrived;
                ConsultationIntiator.ClearInteractiveBoardArrived -= OnClearInteractiveBoardArrived;
                ConsultationIntiator.EmergencyConsultationRequestArrived -= OnEmergencyConsultationRequestArrived;
                ConsultationIntiator.MuteVideoUserListNotifyArrived -= OnMuteVideoUserListNotifyArrived;
                ConsultationIntiator.Dispose();

                ConsultationRecipient.ConsultationDisconnected -= OnConsultationDisconnected;
                ConsultationRecipient.ConsultationRequestArrived -= OnConsultationRequestArrived;
                ConsultationRecipient.JoinConsultationNotifyArrived -= OnJoinConsultationNotifyArrived;
                ConsultationRecipient.ConsultationMemberChangedNotificationArrived -= OnConsultationMemberChangedNotificationArrived;
                ConsultationRecipient.RejectConsultationNotifyArrived -= OnRejectConsultationNotifyArrived;
                ConsultationRecipient.InteractiveBoardInfoArrived -= OnInteractiveBoardInfoArrived;
                ConsultationRecipient.ClearInteractiveBoardArrived -= OnClearInteractiveBoardArrived;
                ConsultationRecipient.MuteVideoUserListNotifyArrived -= OnMuteVideoUserListNotifyArrived;
                ConsultationRecipient.Dispose();

                ConsultationManager.ClearConsultationRecordCache();
                ConsultationManager.ConsultationRecordsChanged -= OnConsultationRecordsChanged;
                ConsultationManager.ConsultationRecordUpdated -= OnConsultationRecordUpdated;
                ConsultationManager.Dispose();

                DisposeFLYINSONOUser();
                CloseScanLogin();
                _disposed = true;
            }
        }

        private void OnConsultationMemberChangedNotificationArrived(object sender, ConsultationMemberNotificaiton e)
        {
            ConsultationMemberChangedNotificationArrived?.Invoke(this, e);
        }
        /// <summary>
        /// Room entry errors are only logged. No event reaches subscribers.
        /// </summary>
        private void OnTRTCRoomEnterErrorHappened(object sender, EnumTRTCRoomError e)
        {
            Logger.WriteLineError($"Consultation TRTCRoomEnterErrorHappened:{e}");
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a frame is dropped only when this user is the
        /// primary doctor and the consultation device is this terminal. Example: _isPrimaryDoctor
        /// true, _terminalId "T1" and device "T1" drops the frame, because that device's own images
        /// are local. With device "T2", or when not primary, the frame is forwarded.
        /// </summary>
        private void OnUltrasoundImageFrameArrived(object sender, CPVideoFrameData e)
        {
            if (!_isPrimaryDoctor || _isPrimaryDoctor && _terminalId != _currentConsultationDeviceId)
            {
                UltrasoundImageFrameArrived?.Invoke(this, e);
            }
        }

        private void OnUltrasoundCameraFrameArrived(object sender, CPVideoFrameData e)
        {
            UltrasoundCameraFrameArrived?.Invoke(this, e);
        }
        private void OnConsultationRemoteVideoFrameArrived(object sender, ConsultationVideoFrameData e)
        {
            ConsultationRemoteVideoFrameArrived?.Invoke(this, e);
        }

        private void OnConsultationLocalVideoFrameArrived(object sender, ConsultationVideoFrameData e)
        {
            ConsultationLocalVideoFrameArrived?.Invoke(this, e);
        }
        /// <summary>
        /// Also used by Login and DoDispose. After it runs, the FLYINSONOUser property returns
        /// null.
        /// </summary>
        private void DisposeFLYINSONOUser()
        {
            if (_flyinsonoUser !=null)
            {
                _flyinsonoUser.Dispose();
                _flyinsonoUser.StatusChanged -= OnUserStatusChanged;
                _flyinsonoUser = null;
            }
        }
        /// <summary>
        /// Branches on the user's current Status rather than on the event args. Logon wires the new
        /// client leaf into every part. Offline, Replaced and Logoff hang up when the live state is
        /// InConsultation, OnlineCanRequestConsultation, WaitForDoctorConsultationRequestResponse
        /// or BeConnected, then clear records and reopen QR login. UserStatusChanged is raised for
        /// every status. Any exception, including one thrown by a subscriber, is logged and not
        /// rethrown.
        /// </summary>
        private void OnUserStatusChanged(object sender, FLYINSONOUserLoginStatusArgs e)
        {
            try
            {
                switch (FLYINSONOUser.Status)
                {
                    case FLYINSONOUserLoginStatus.Logon:
                        CloseScanLogin();
                        _leaf = _flyinsonoUser.ClientLeaf;
                        ConsultationIntiator.Update(_leaf, _flyinsonoUser);
                        ConsultationRecipient.Update(_leaf, _flyinsonoUser);
                        ConsultationManager.Update(_leaf, _flyinsonoUser);
                        break;
                    case FLYINSONOUserLoginStatus.Offline:
                    case FLYINSONOUserLoginStatus.Replaced:
                    case FLYINSONOUserLoginStatus.Logoff:
                        // HangupConsultation itself raises ConsultationDisconnected with
                        // HangUpBySelf, so subscribers see the disconnect before the status
                        // change.
                        var status = GetCurrentConsultationLiveStates();
                        if (status==LiveStates.InConsultation ||
                            status == LiveStates.OnlineCanRequestConsultation||
                            status==LiveStates.WaitForDoctorConsultationRequestResponse||
                            status==LiveStates.BeConnected)
                        {
                           HangupConsultation();
                        }
                        ConsultationManager.ClearConsultationRecordCache();
                        CreateScanLogin();
                        break;
                }
                UserStatusChanged?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Consultation OnUserStatus Changed Error:{ex}");
            }
        }

        /// <summary>
        /// Forwards the paging request. The bool result is whatever the manager returns; the
        /// records themselves arrive through ConsultationRecordsChanged.
        /// </summary>
        public bool GetConsultationRecordList(int startIndex, int pageSize,
            ConsultationRecordFilter consultationRecordFilter)
        {
            return ConsultationManager.GetConsultationRecordList(startIndex, pageSize,
                consultationRecordFilter);
        }
        /// <summary>
        /// Gets the report images from the manager's GetReportImagesByConsultationId, which takes
        /// no argument.
        /// </summary>
        public IEnumerable<byte[]> GetCurrentConsultationRecordReportImage()
        {
            return ConsultationManager.GetReportImagesByConsultationId();
        }
        
        private void OnConsultationRecordUpdated(object sender, ConsultationRecord e)
        {
            ConsultationRecordUpdated?.Invoke(this, e);
        }

        private void OnConsultationRecordsChanged(object sender, CollectionChangedArgs<ConsultationRecord> e)
        {
            ConsultationRecordsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Before forwarding the request, this records whether this account is the recipient-role
        /// member and which terminal the consultation uses, so that image frames can be filtered.
        /// It also stops the camera preview so the devices are free if the request is accepted. A
        /// null request sets _isPrimaryDoctor to false and clears the device id.
        /// </summary>
        private void OnConsultationRequestArrived(object sender, ConsultationInfo e)
        {
            if (e?.ConsultationMemberInfos?.FirstOrDefault(x => x.RoleType==ConsultationRoleType.Recipient)?.Id == FLYINSONOUser.AccountId)
            {
                _isPrimaryDoctor = true;
            }
            else
            {
                _isPrimaryDoctor = false;
            }
            _currentConsultationDeviceId = e?.TerminalInfo?.Id;
            CrossPlatformHelper.Instance.HardwareDetector.StopCameraPreview();
            ConsultationRequestArrived?.Invoke(this, e);
        }

        private void OnRejectConsultationNotifyArrived(object sender, ConsultationSubscriberInfo e)
        {
            RejectConsultationNotifyArrived?.Invoke(this, e);
        }

        /// <summary>
        /// Recomputes the primary-doctor flag from the joined consultation, then forwards the
        /// notification. When this side is the initiator, the current record is marked started
        /// after subscribers have been notified.
        /// </summary>
        private void OnJoinConsultationNotifyArrived(object sender, ConsultationInfo e)
        {
            if (e?.ConsultationMemberInfos?.FirstOrDefault(x => x.RoleType==ConsultationRoleType.Recipient)?.Id == FLYINSONOUser.AccountId)
            {
                _isPrimaryDoctor = true;
            }
            else
            {
                _isPrimaryDoctor = false;
            }

            JoinConsultationNotifyArrived?.Invoke(this, e);
            if (ConsultationIntiator.ConsultationInfo != null)
            {
                ConsultationManager.UpdateCurrentConsultationToStarted();
            }
        }

        /// <summary>
        /// Clearing the device id stops the frame filter from matching this terminal, provided
        /// _terminalId is non-null. The event is forwarded before the initiator's record is moved
        /// to waiting for report upload.
        /// </summary>
        private void OnConsultationDisconnected(object sender, ConsultationDisconnectedType e)
        {
            _currentConsultationDeviceId = null;
            ConsultationDisconnected?.Invoke(this, e);
            if (ConsultationIntiator.ConsultationInfo !=null)
            {
                ConsultationManager.UpdateCurrentConsultationToWaitForReportUpload();
            }
        }

        /// <summary>
        /// Emergency requests go out through the recipient part, while accepting and rejecting them
        /// below go through the initiator part. The device is set to this terminal, so if this
        /// account is also the primary doctor its own image frames are not re-raised.
        /// </summary>
        public EnumEmergencyConsultationResult RequestEmergencyConsultation(string cameraId, string micId, string speakerId)
        {
            _currentConsultationDeviceId = _terminalId;
            return ConsultationRecipient.RequestEmergencyConsultation(cameraId, micId, speakerId);
        }

        public LiveStates CancelEmergencyConsultation()
        {
            return ConsultationRecipient.CancelEmergencyConsultation();
        }

        public LiveStates AcceptEmergencyConsultation(string cameraHardwareId, string micHardwareId,
            string speakerHardwareId)
        {
            return ConsultationIntiator.AcceptEmergencyConsultation(cameraHardwareId, micHardwareId, speakerHardwareId);
        }

        public LiveStates RejectEmergencyConsultation()
        {
            return ConsultationIntiator.RejectEmergencyConsultation();
        }
    }

    /// <summary>
    /// Payload of RejectConsultationNotifyArrived, identifying who rejected by Id and in which room
    /// by RoomId.
    /// </summary>
    public class ConsultationSubscriberInfo
    {
        public string Id { get; set; }
        public string RoomId { get; set; }
    }
}
