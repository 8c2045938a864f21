/*
 * Keeps one device's session with a remote server over JSON-RPC on HTTP or HTTPS, from
 * construction through login, notifications and reconnects. The constructor picks a working
 * folder, builds the RPC client and, unless the old-SDK mode is set, starts a connection checker
 * that marks the terminal Online or Offline. Connect logs in, then HandleLoginResult copies server
 * settings into the shared vCloudServerConfig, loads device info, and starts the heartbeat, the
 * notification socket and the enabled features. Every status change is mirrored into
 * CommonParameter and raised through StatusChanged. When the checker reports offline, Release
 * tears everything down and a limited number of reconnects are tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JsonRpcLite.Network;
using JsonRpcLite.Rpc;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.AfterSales;
using Alsaren.vCloud.Common.FIS.Consultation;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.Common.FIS.LiveVideos;
using Alsaren.vCloud.Common.FIS.Notification;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Common.FIS.Upgraders;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Helper;
using Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite;
using WingInterfaceLibrary.DTO.Device;
using WingInterfaceLibrary.DTO.Organization;
using WingInterfaceLibrary.Enum;
using static WingInterfaceLibrary.Enum.NotificationEnum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.Notifications.Live;
using WingInterfaceLibrary.Request;
using WingInterfaceLibrary.Request.Device;
using WingInterfaceLibrary.Request.Remote;
using WingInterfaceLibrary.Request.User;
using LoginSource = WingInterfaceLibrary.Enum.LoginSource;
using Platform = WingInterfaceLibrary.Enum.Platform;
namespace Alsaren.vCloud.Common.FIS
{
    /// <summary>
    ///     单个远程医疗终端
    /// </summary>
    class vCloudTerminalV2 : IvCloudTerminalV2
    {
        /// <summary>
        /// Kept whole because Connect and HandleLoginResult read the device model, versions,
        /// language, platform and enabled features from it at each login.
        /// </summary>
        private readonly ConnectionInfo _connectionInfo;
        private readonly string _deviceName;

        /// <summary>
        /// Sent to the server only when _isUserDefined is true, but must be non-empty in every mode
        /// for OnOfflined to try a reconnect.
        /// </summary>
        private readonly string _password;

        //Boolean Flag whether password is defined by user    
        private readonly bool _isUserDefined;

        private readonly LoginSource _loginSource;

        private readonly WingInterfaceLibrary.Enum.Platform _platform;

        private readonly string _deviceType;

        private readonly string _url;

        private readonly int _usScreenWidth;

        private readonly int _usScreenHeight;

        private readonly bool _isUseHttps;

        /// <summary>
        /// Fixed at 10 in the constructor and handed unchanged to ConnectionCheckerV2.
        /// </summary>
        private readonly int _connectionCheckCycle;

        /// <summary>
        /// When true, Connect does no server login and takes its ids from the caller, and the
        /// constructor starts no connection checker.
        /// </summary>
        private readonly bool _isUseOldTerminalSdk;

        /// <summary>
        /// Holds one object per enabled feature type, built by the private GetFeature factory and
        /// disposed whenever it is removed.
        /// </summary>
        private readonly Dictionary<TerminalFeatureType, object> _features = new Dictionary<TerminalFeatureType, object>();

        /// <summary>
        /// Set only by a successful server login in Connect; every request, the heartbeat, the
        /// socket URL and each feature use it. It stays null in old-SDK mode.
        /// </summary>
        private string _token;
        private string _prefix;

        /// <summary>
        /// Static, so every instance shares it and the folder chosen by the most recently
        /// constructed terminal wins.
        /// </summary>
        internal static string WorkingFolder { get; private set; }

        private JsonRpcClient _client;

        private JsonRpcHttpClientEngine _clientEngine;

        private IConnectService _connectService;
        private ILiveConsultationService _liveConsultationService;
        private IAlsarenServerService _alsarenServerService;

        private IDeviceService _deviceService;

        private IOrganizationService _organizationService;

        private TerminalStatus _status;

        private ConnectionCheckerV2 _connectionChecker;

        private HeartRateKeeperV2 _heartRateKeeper;

        private bool _disposed;

        /// <summary>
        /// Counts reconnect attempts made by OnOfflined; a successful login resets it to 0.
        /// </summary>
        private int _reconnectCounter;

        private FISWebSocket _webSocket;
        private CacheDeviceDTO _deviceInfo;

        /// <summary>
        /// FIS-Sdk连接状态更改的消息回调
        /// </summary>
        public event EventHandler StatusChanged;

        public string UniqueId { get; private set; }

    /// <summary>
    /// 与FIS-Sdk占用通用状态设置
    /// </summary>
        public TerminalStatus Status
        {
            get => _status;
            // Does nothing when the value is unchanged, so repeated assignments never raise
            // StatusChanged twice. On a change, CommonParameter.DeviceStatus is updated before
            // handlers run, so handlers already see the new device status.
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    CommonParameter.Instance.DeviceStatus = _status.ToDeviceStatus();
                    OnStatusChanged();
                }
            }
        }

        /// <summary>
        /// Null until device info is loaded by login or set by the old-SDK branch of Connect.
        /// </summary>
        public string DeviceCode => _deviceInfo?.DeviceCode;

        public string Url => _url;

        public bool UseSSL => _isUseHttps;

        /// <summary>
        /// The order matters: the RPC client must exist before CreateConnectionKeeper, because the
        /// checker is built on the _alsarenServerService proxy.
        /// </summary>
        public vCloudTerminalV2(ConnectionInfo connectionInfo,bool isUseHttps,bool isUseOldTerminalSdk)
        {
            _usScreenHeight = connectionInfo.USScreenHeight;
            _usScreenWidth = connectionInfo.USScreenWidth;
            _isUseOldTerminalSdk = isUseOldTerminalSdk;
            _isUseHttps = isUseHttps;
            _prefix = "http://";
            if (_isUseHttps)
            {
                _prefix = "https://";
            }

            _connectionInfo = connectionInfo;
            _deviceName = connectionInfo.Account.Name;
            _password = connectionInfo.Account.Password;
            _isUserDefined = connectionInfo.Account.IsUserDefined;
            _url = connectionInfo.ServerUrl;
            _loginSource = connectionInfo.LoginSource;
            _deviceType = connectionInfo.DeviceType;
            _connectionCheckCycle = 10;
            // Assigns the field, not the property, so construction starts Offline without raising
            // StatusChanged.
            _status = TerminalStatus.Offline;
            // On Windows a Sonopost device uses the configured folder, otherwise a fixed folder on
            // D: is used when that drive exists, else the configured one. Android always uses a
            // fixed path, and every other platform uses the configured folder.
            switch (CrossPlatformHelper.Instance.Platform)
            {
                case EnumPlatform.Windows:
                    if (CommonParameter.Instance.IsSonopost)
                    {
                        WorkingFolder = connectionInfo.FISFolder;
                    }
                    else if (Directory.Exists(@"D:"))
                    {
                        WorkingFolder = @"D:\FISRepository";
                    }
                    else
                    {
                        WorkingFolder = connectionInfo.FISFolder;
                    }
                    
                    break;
                case EnumPlatform.Android:
                    WorkingFolder = @"/userdata/FISRepository";
                    break;
                default:
                    WorkingFolder = connectionInfo.FISFolder;
                    break;
            }
            // The folder must exist before Connect initializes the SQLite helper in it.
            DirectoryHelper.CreateDirectory(WorkingFolder);

            CreateJsonrpcClient();
            // Any status set inside CreateConnectionKeeper here reaches CommonParameter, but no
            // StatusChanged handler can be attached yet during construction.
            if (!_isUseOldTerminalSdk)
            {
                CreateConnectionKeeper();
            }
        }

        /// <summary>
        /// Returns default, which is null for reference types, both when the type is not enabled
        /// and when the stored object does not implement T.
        /// </summary>
        public T? GetFeature<T>(TerminalFeatureType featureType) where T : IFeatureV2
        {
            if (_features.ContainsKey(featureType))
            {
                object feature = _features[featureType];
                if (feature is T t)
                {
                    return t;
                }
            }

            return default; //return null
        }

        /// <summary>
        /// The arguments are used only in old-SDK mode. Any exception, including one thrown by
        /// HandleLoginResult after the status reached Logoning, is logged and ends in LoginFailed.
        /// </summary>
        internal void Connect(string uniqueId = "", string terminalId = "")
        {
            try
            {

                Logger.WriteLineError($"vCloudTerminalV2 connect begin {_deviceName} login url:{_prefix}{_url}");
                if (!_isUseOldTerminalSdk)
                {
                    ConnectRequest request = new ConnectRequest
                    {
                        DeviceUniqueCode = CommonParameter.Instance.MachineId,
                        Password = _isUserDefined? _password : string.Empty,
                        DeviceModel = _connectionInfo.DeviceMode,
                        DeviceType = _deviceType.ToString(),
                        SoftwareVersion = _connectionInfo.SoftwareVersion,
                        SystemVersion = _connectionInfo.USOS,
                        CPUModel = _connectionInfo.USCPU,
                        SystemLanguage = _connectionInfo.LanguageName,
                        Description = "",
                        Name = _deviceName,
                        OrganizationCode = "",
                        DepartmentCode = "",
                        LoginSource = _connectionInfo.LoginSource,
                        Platform = _connectionInfo.Platform,
                        InstallVersion = CommonParameter.Instance.IsSonopost?string.Empty:_connectionInfo.FISIMPLVersion?.ToString()
                    };
                    // A null result is turned into an exception, so the catch block sets
                    // LoginFailed.
                    ConnectResultInfo? result = JsonRpcHelper.Connect(_connectService, request);
                    if (result == null)
                    {
                        throw new InvalidDataException("vCloudTerminalV2 Connect Result is null");
                    }
                    if (!result.IsSuccess)
                    {
                        // Only the codes 2035 and 2036 get their own status, WrongAccount and
                        // WrongPassword. Any other error code is thrown and ends as LoginFailed.
                        if (result.ErrorCode == 2035)
                        {
                            Status = TerminalStatus.WrongAccount;
                        }
                        else if (result.ErrorCode == 2036)
                        {
                            Status = TerminalStatus.WrongPassword;
                        }
                        else
                        {
                            throw new InvalidDataException(
                                $"vCloudTerminalV2 Connect Fail,Error Code is {result.ErrorCode}");
                        }
                    }
                    else
                    {
                        // The token is stored before HandleLoginResult because every call it makes
                        // carries the token.
                        UniqueId = result.UniqueCode;
                        _token = result.Token;
                        HandleLoginResult();
                    }
                }
                else
                {
                    // Old-SDK mode trusts the caller's ids and starts no heartbeat or notification
                    // socket, so features here are built with a null socket and whatever token is
                    // already held.
                    UniqueId = uniqueId;
                    _deviceInfo = new CacheDeviceDTO
                    {
                        DeviceCode = terminalId                        
                    };
                    RemedicalSQLiteHelperV2.Instance.Initialize(WorkingFolder);
                    // Releasing first makes UpdateFeatures rebuild every feature. On its own,
                    // UpdateFeatures would keep existing instances, which still hold the old token
                    // and client.
                    ReleaseFeatures();
                    UpdateFeatures(_connectionInfo.EnabledFeatures);
                    Status = TerminalStatus.Logon;
                }
                
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(
                    $"vCloudTerminalV2 {_deviceName} login url:{_url} failed {ex}");
                Status = TerminalStatus.LoginFailed;
            }
        }

        /// <summary>
        /// The final status is Logoff whether the server call succeeds, returns false or throws.
        /// Release runs in finally, so local resources are torn down even when the server is
        /// unreachable.
        /// </summary>
        public void Disconnect()
        {
            TerminalStatus newStatus = TerminalStatus.Logoff;

            try
            {
                var request = new TokenRequest
                {
                    Token = _token
                };
                var result =  JsonRpcHelper.Disconnect(_connectService, request);
                // A false result is only logged through the catch block and does not change the
                // outcome.
                if (!result)
                {
                    throw new Exception("vCloudTerminalV2 Disconnect Result is fail");
                }
                if (result)
                {
                    Logger.WriteLineInfo($"vCloudTerminalV2 Disconnect Success");
                    newStatus = TerminalStatus.Logoff;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Disconnect terminal {_deviceName} error {ex}");
            }
            finally
            {
                Release();
                Status = newStatus;
            }
        }

        /// <summary>
        /// Works in two passes: first it disposes and removes features not in the new set, then it
        /// creates the missing ones. For example, {Remedical, LiveVideo} updated with {LiveVideo,
        /// AfterSales} disposes Remedical, keeps the same LiveVideo object and creates AfterSales.
        /// Duplicate entries are added once.
        /// </summary>
        public void UpdateFeatures(IEnumerable<TerminalFeatureType> enabledFeatureTypes)
        {
            CommonParameter.Instance.IsFeatureReleased = false;
            // Keys are copied with ToList so entries can be removed from the dictionary while
            // looping.
            foreach (var featureType in _features.Keys.Where(f => !enabledFeatureTypes.Contains(f)).ToList())
            {
                (_features[featureType] as IDisposable)?.Dispose();
                _features.Remove(featureType);
            }

            foreach (var featureType in enabledFeatureTypes)
            {
                if (!_features.ContainsKey(featureType))
                {
                    // The factory returns null for types it does not handle, and that null is
                    // stored, so GetFeature<T> later returns default for it.
                    IFeatureV2 feature = GetFeature(featureType);
                    _features.Add(featureType, feature);
                }
            }
        }

        /// <summary>
        /// Unlike the other server calls, this one throws on a null result. Inside
        /// HandleLoginResult that makes the whole login end as LoginFailed.
        /// </summary>
        public void GetDeviceByToken()
        {
            var request = new TokenRequest
            {
                Token = _token
            };
            CacheDeviceDTO? result =  JsonRpcHelper.GetDeviceByToken(_connectService, request);
            if (result == null)
            {
                throw new InvalidOperationException("vCloudTerminalV2 GetDeviceByToken Result is null");
            }
            _deviceInfo = result;
        }

        /// <summary>
        /// Never throws; every failure, including a false server reply, is logged and reported as
        /// false.
        /// </summary>
        public bool SetIsEncryptedShow(bool isEncryptedShow)
        {
            try
            {
                var request = new SetDeviceIsEncryptedShowRequest
                {
                    IsEncryptedShow = isEncryptedShow,
                    Token = _token,
                };
                var result =  JsonRpcHelper.SetDeviceIsEncryptedShow(_connectService, request );
                if (!result)
                {
                    throw new Exception("vCloudTerminalV2 SetDeviceIsEncryptedShowAsync Result is false");
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"vCloudTerminalV2 SetDeviceIsEncryptedShow Error:{ex}");
                return false;
            }
        }

        /// <summary>
        /// Runs Release only once; it sends no disconnect request to the server, so only local
        /// resources are freed.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                Release();
                _disposed = true;
            }

            GC.SuppressFinalize(this);
        }

        #region 内部方法

        /// <summary>
        /// The order matters. Server config is stored before the heartbeat, which reads
        /// HeartRateSeconds, and before the socket, which reads NotificationUrl. Device info and
        /// the socket exist before features, because AfterSales, Consultation and LiveVideo receive
        /// them when built.
        /// </summary>
        private void HandleLoginResult()
        {
            Status = TerminalStatus.Logoning;

            var request = new TokenRequest
            {
                Token = _token
            };
            var result = JsonRpcHelper.QueryServerConfig(_deviceService, request);
            if (result == null)
            {
                throw new InvalidDataException("vCloudTerminalV2 QueryServerConfig Result is null");
            }

            vCloudServerConfig.Instance.IsUploadThumbnail = result.IsUploadThumbnail;
            vCloudServerConfig.Instance.PatientType = result.PatientType;
            vCloudServerConfig.Instance.HeartRateSeconds = result.HeartRateSeconds;
            vCloudServerConfig.Instance.NotificationUrl = result.NotificationUrl;
            vCloudServerConfig.Instance.MergedChannel = result.MergedChannel;
            vCloudServerConfig.Instance.LiveConsultationRateSeconds = result.LiveConsultationRateSeconds;
            vCloudServerConfig.Instance.MergedVideoOutputHeight = result.MergedVideoOutputHeight;
            vCloudServerConfig.Instance.MergedVideoOutputWidth = result.MergedVideoOutputWidth;
            vCloudServerConfig.Instance.IsSelfRtcService = result.IsSelfRtcService;
            vCloudServerConfig.Instance.RemoteControlHeartRateSeconds = result.RemoteControlHeartRateSeconds;
            vCloudServerConfig.Instance.LiveProtocol = result.LiveProtocol;
            vCloudServerConfig.Instance.LiveProtocolType = result.LiveProtocolType;
            vCloudServerConfig.Instance.FISWebUrl = result.FISWebUrl;

            Logger.WriteLineInfo($"vCloudServerConfig:{vCloudServerConfig.Instance}");
            if (result.ServerConfigList != null)
            {
                foreach (KeyValuePair<string, string?> config in result.ServerConfigList)
                {
                    Logger.WriteLineInfo(
                        $"ServerConfigList Key:{config.Key},Value:{config.Value} ");
                }
            }

            GetDeviceByToken();
            if (_deviceInfo == null)
            {
                throw new ArgumentNullException($"GetDeviceByToken Failed,Result is null");
            }  
            // If the server reports encrypted display on, it is switched off, and the local flag
            // is cleared whatever SetIsEncryptedShow returns.
            if (_deviceInfo.IsEncryptedShow)
            {
                Logger.WriteLineInfo($"Start SetIsEncryptedShow False");
                SetIsEncryptedShow(false);
                _deviceInfo.IsEncryptedShow = false;
                Logger.WriteLineInfo($"SetIsEncryptedShow False Finish");
            }

            CreateHeartRateKeeper();
            CreateWebSocket();
            RemedicalSQLiteHelperV2.Instance.Initialize(WorkingFolder);
            ReleaseFeatures();
            UpdateFeatures(_connectionInfo.EnabledFeatures);
            // Reset on every successful login, so a later outage starts with a fresh allowance of
            // attempts.
            _reconnectCounter = 0;
            Status = TerminalStatus.Logon;
            Logger.WriteLineInfo(
                $"{_deviceName} Login url:{_url} successed, UniqueId:{UniqueId}");
        }

        /// <summary>
        /// Does nothing when the notification URL is blank or a socket already exists. The URL is a
        /// template: "{0}" becomes the token and "{1}" becomes "0".
        /// </summary>
        private void CreateWebSocket()
        {
            if (string.IsNullOrWhiteSpace(vCloudServerConfig.Instance.NotificationUrl))
            {
                Logger.WriteLineError(
                    $"CreateWebSocket Error Because The Notificaion Url is null");
                return;
            }

            if (_webSocket == null)
            {
                string url = vCloudServerConfig.Instance.NotificationUrl.Replace("{0}", _token);
                url = url.Replace("{1}", "0");
                // Logs the template rather than the built URL, so the token does not appear in the
                // log.
                Logger.WriteLineInfo($"Websocket uri :{vCloudServerConfig.Instance.NotificationUrl}");
                _webSocket = new FISWebSocket(url);
                _webSocket.NotificationReceived += OnNotificationReceived;
                _webSocket.Connect();
            }
        }

        /// <summary>
        /// Unsubscribes before disposing so no notification reaches this terminal afterwards.
        /// Errors are only logged, letting Release continue.
        /// </summary>
        private void DisposeWebSocket()
        {
            try
            {
                if (_webSocket != null)
                {
                    _webSocket.NotificationReceived -= OnNotificationReceived;
                    _webSocket.Dispose();
                    _webSocket = null;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"VCloudTerminalV2 Dispose WebSocket Error:{ex}");
            }
        }

        /// <summary>
        /// Only ConnectStatusToDevice is acted on; connect and disconnect notices are just logged.
        /// Handler errors are caught so they do not propagate into the socket's event.
        /// </summary>
        private void OnNotificationReceived(object sender, NotificationArgs e)
        {
            switch (e.NotificationType)
            {
                case NotificationTypeEnum.Connected:
                    Logger.WriteLineInfo($"VCloudTerminalV2 ConnectionNotification Receive");
                    break;
                case NotificationTypeEnum.Disconnected:
                    Logger.WriteLineInfo($"VCloudTerminalV2 DisconnectNotification Receive");
                    break;
                case NotificationTypeEnum.ConnectStatusToDevice:
                    try
                    {
                        ConnectStatusToDeviceNotification? connectStatusToDeviceNotification = e.Params as ConnectStatusToDeviceNotification;
                        if (connectStatusToDeviceNotification != null)
                        {
                            HandleConnectStatusToDeviceNotification(connectStatusToDeviceNotification);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError(
                            $"AfterSalesV2 Handle ConnectStatusToDeviceNotification Error:{ex}");
                    }
                    break;
            }
        }

        /// <summary>
        /// Only Start requests are handled. With the AfterSales feature enabled, the request is
        /// answered with Start and, if the server accepts, the feature records the controlling
        /// user. Without it, the reply is Refuse. AlsarenWorkOrder transactions are answered
        /// through the live consultation service, all others through the device service.
        /// </summary>
        private void HandleConnectStatusToDeviceNotification(ConnectStatusToDeviceNotification connectStatusToDeviceNotification)
        {
            if (connectStatusToDeviceNotification.ControlType == ControlDeviceParameterEnum.Start)
            {
                Logger.WriteLineInfo(
                    $"VCloudTerminalV2 ConnectStatusToDeviceNotification StartControl Receive");
                bool isAlsarenWorkOrder =
                    connectStatusToDeviceNotification.TransactionType == TransactionTypeEnum.AlsarenWorkOrder;
                // Null when AfterSales is not enabled, which is what turns the request into a
                // refusal.
                var afterSalesFeature = GetFeature<IAfterSalesV2?>(TerminalFeatureType.AfterSales);
                if (afterSalesFeature != null)
                {
                    var request = new ControlDeviceResponseRequest
                    {
                        ControlType = ControlDeviceParameterEnum.Start,
                        UserCode = connectStatusToDeviceNotification.ControlUserCode,
                        UserName = connectStatusToDeviceNotification.ControlUserName,
                        Token = _token,
                        LoginSource = connectStatusToDeviceNotification.LoginSource,
                    };
                    
                    var result = isAlsarenWorkOrder?JsonRpcHelper.AcceptRemoteConnnectionInLiveConsultationService(_liveConsultationService, request):
                         JsonRpcHelper.AcceptRemoteConnnectionInDeviceService(_deviceService, request);
                    if (result)
                    {
                        afterSalesFeature.UpdateAfterSalesInfo(connectStatusToDeviceNotification.ControlUserCode,
                            connectStatusToDeviceNotification.ControlUserName,
                            connectStatusToDeviceNotification.LoginSource);
                    }                   
                }
                else
                {
                    var request = new ControlDeviceResponseRequest
                    {
                        ControlType = ControlDeviceParameterEnum.Refuse,
                        UserCode = connectStatusToDeviceNotification.ControlUserCode,
                        UserName = connectStatusToDeviceNotification.ControlUserName,
                        Token = _token,
                        LoginSource = connectStatusToDeviceNotification.LoginSource,
                    };
                   var result = isAlsarenWorkOrder?
                        JsonRpcHelper.AcceptRemoteConnnectionInLiveConsultationService(_liveConsultationService, request) :
                       JsonRpcHelper.AcceptRemoteConnnectionInDeviceService(_deviceService, request);
                    if (result)
                    {
                        Logger.WriteLineInfo($"VCloudTerminalV2 RejectRemoteControl Success");
                    }
                    else
                    {
                        Logger.WriteLineError($"VCloudTerminalV2 RejectRemoteControl Failed");
                    }
                }
            }
        }

        /// <summary>
        /// Created at most once per session, with the interval taken from the server config loaded
        /// just before in HandleLoginResult.
        /// </summary>
        private void CreateHeartRateKeeper()
        {
            if (_heartRateKeeper == null)
            {
                _heartRateKeeper = new HeartRateKeeperV2(_deviceService, _token,
                                       vCloudServerConfig.Instance.HeartRateSeconds);
                _heartRateKeeper.Start();
            }
        }

        private void DisposeHeartRateKeeper()
        {
            try
            {
                if (_heartRateKeeper != null)
                {
                    _heartRateKeeper.Stop();
                    _heartRateKeeper = null;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"vCloudTerminalV2 DisposeHeartRateKeeper Error:{ex}");
            }
        }

        private void OnStatusChanged()
        {
            Logger.WriteLineInfo($"VCloudTerminalV2 Status Changed:{_status}");
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Checks reachability once right away to set Online or Offline, then starts periodic
        /// checks from that state. Later drops arrive through Offlined.
        /// </summary>
        private void CreateConnectionKeeper()
        {
            _connectionChecker = new ConnectionCheckerV2(_alsarenServerService, _connectionCheckCycle);
            bool onlineStatus = false;
            if (!_connectionChecker.Check(false))
            {
                Status = TerminalStatus.Offline;
            }
            else
            {
                Status = TerminalStatus.Online;
                onlineStatus = true;
            }

            if (_connectionChecker != null)
            {
                _connectionChecker.Offlined += OnOfflined;
                _connectionChecker.Start(onlineStatus);
            }
        }

        private void DisposeConnectionKeeper()
        {
            try
            {
                if (_connectionChecker != null)
                {
                    _connectionChecker.Offlined -= OnOfflined;
                    _connectionChecker.Stop();
                    _connectionChecker = null;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"VCloudTerminalV2 Dispose WebSocket Error:{ex}");
            }
        }

        /// <summary>
        /// Tears down first and marks Offline; a disposed terminal stops there. While fewer than 5
        /// attempts have been made and credentials exist, it rebuilds the client and checker, and
        /// logs in again only if the new checker finds the server Online. Because Connect resets
        /// the counter to 0 before it is incremented, a successful reconnect leaves it at 1. After
        /// five attempts without a successful login, the next drop disposes the terminal.
        /// </summary>
        private void OnOfflined(object sender, EventArgs e)
        {
            Release();
            Status = TerminalStatus.Offline;
            if (_disposed)
            {
                return;
            }

            if (_reconnectCounter < 5)
            {
                if (!string.IsNullOrEmpty(_deviceName) &&
                    !string.IsNullOrEmpty(_password))
                {
                    CreateJsonrpcClient();
                    CreateConnectionKeeper();
                    if (Status == TerminalStatus.Online)
                    {
                        Status = TerminalStatus.Reconnecting;
                        Connect();
                        _reconnectCounter++;
                        return;
                    }
                }
            }
            else
            {
                Dispose();
            }
        }

        /// <summary>
        /// The checker goes first so no Offlined event fires during teardown. The client goes last
        /// because the keepers and features were built on its proxies.
        /// </summary>
        private void Release()
        {
            DisposeConnectionKeeper();
            DisposeHeartRateKeeper();
            DisposeWebSocket();
            ReleaseFeatures();
            ReleaseJsonrpcClient();
        }

        /// <summary>
        /// Builds one HTTP engine on _prefix plus _url and creates a proxy for each service from
        /// it. Failures are only logged, so the proxy fields can stay null.
        /// </summary>
        private void CreateJsonrpcClient()
        {
            try
            {
                _client = new JsonRpcLite.Rpc.JsonRpcClient();
               
                _clientEngine =
                    new JsonRpcHttpClientEngine(_prefix + _url);
                _client.UseEngine(_clientEngine);
                _connectService = _client.CreateProxy<IConnectService>(8000);
                _alsarenServerService = _client.CreateProxy<IAlsarenServerService>(6000);
                _deviceService = _client.CreateProxy<IDeviceService>();
                _liveConsultationService = _client.CreateProxy<ILiveConsultationService>();
                _organizationService = _client.CreateProxy<IOrganizationService>();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"VCloudTerminalV2 CreateJsonrpcClient Error:{ex}");
            }
        }

        private void ReleaseJsonrpcClient()
        {
            try
            {
                if (_client != null)
                {                   
                    _client.Dispose();
                    _client = null;
                    _clientEngine = null;
                    _connectService = null;
                    _alsarenServerService = null;
                    _deviceService = null;
                    _liveConsultationService = null;
                    
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"VCloudTerminal V2 ReleaseJsonrpcClient Error:{ex}");
            }
        }

        /// <summary>
        /// Sets IsFeatureReleased before disposing; UpdateFeatures sets it back to false.
        /// </summary>
        private void ReleaseFeatures()
        {
            CommonParameter.Instance.IsFeatureReleased = true;
            foreach (var featureType in _features.Keys.ToList())
            {
                (_features[featureType] as IDisposable)?.Dispose();
                _features.Remove(featureType);
            }
        }

        /// <summary>
        /// Each feature captures the current token, client, socket and device info at creation,
        /// which is why features are rebuilt after every login.
        /// </summary>
        private IFeatureV2? GetFeature(TerminalFeatureType terminalFeatureType)
        {
            switch (terminalFeatureType)
            {
                case TerminalFeatureType.Remedical:
                    return new RemedicalV2(_token, _client);
                case TerminalFeatureType.LiveVideo:
                    return new LiveVideoV2(_token, UniqueId, _usScreenWidth, _usScreenHeight,_webSocket, _client,_connectionInfo.DeviceMode,_deviceType,_connectionInfo.SoftwareVersion);
                case TerminalFeatureType.AfterSales:
                    return new AfterSalesV2(_token, _client, _webSocket, _deviceInfo, _deviceType);
                case TerminalFeatureType.Upgrade:
                    return new UpgradersV2(_client);
                case TerminalFeatureType.Consultation:
                    return new ConsultationV2(_client, _token,_deviceInfo);
                default:
                    return null;
            }
        }

        #endregion

        #region Device Common       

        /// <summary>
        /// Reports false when no device info has been loaded yet.
        /// </summary>
        public bool IsEncryptedShow()
        {
            if (_deviceInfo == null)
            {
                return false;
            }

            return _deviceInfo.IsEncryptedShow;
        }

        /// <summary>
        /// 获取机构名称
        /// </summary>
        /// <returns>机构名称</returns>
        public string? GetOrganizationName()
        {
            // Returns null when no device info is loaded, when the server returns nothing, or on
            // any exception.
            try
            {
                if (_deviceInfo == null)
                {
                    return null;
                }
                var request = new GetOrganizationByCodeRequest
                {
                    OrganizationCode = _deviceInfo.OrganizationCode,
                    Token = _token
                };
                OrganizationDTO? result = JsonRpcHelper.GetOrganizationByCode(_organizationService, request);
                if (result == null)
                {
                    Logger.WriteLineError($"vCloudTerminalV2 GetOrganizationName Fail:result is null");
                    return null;
                }
                else
                {
                    return result.OrganizationName;
                }
               
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"vCloudTerminalV2 GetOrganizationName Error:{ex}");
                return null;
            }
        }
        #endregion
    }
}
