/*
 * Keeps one terminal's session with the cloud server. It opens a TCP leaf connection to the server
 * URL and logs in, registering the account first when a non-user-defined login reports a wrong
 * account, then builds the enabled feature objects around the returned device code and the leaf.
 * Every state change goes through the Status property, which copies the value into
 * CommonParameter.Instance.DeviceStatus and raises StatusChanged. A ConnectionChecker watches the
 * leaf; when it reports offline, Release tears down checker, heartbeat keeper, features and leaf,
 * and the terminal reconnects until five counted attempts are used, then disposes itself. The
 * device code and session id must be stored from the login reply before the heartbeat keeper and
 * features are built, since those take the values at construction; in old-SDK mode no leaf is
 * created and Connect only takes the ids it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.FIS.AfterSales;
using Alsaren.vCloud.Common.FIS.LiveVideos;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Client.AfterSales;
using Alsaren.vCloud.Protocol.Messages.Client.AssignTerminal;
using Alsaren.vCloud.Protocol.Messages.Client.AssignTermianl;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Client.Storage;
using Alsaren.vCloud.Protocol.Messages.Login;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Protocol.Messages.Terminal.Login;

namespace Alsaren.vCloud.Common.FIS
{
    /// <summary>
    /// Implements IvCloudTerminal and IDisposable; Connect and Disconnect drive login and logoff
    /// over the leaf this instance owns, and Dispose releases it.
    /// </summary>
    internal class vCloudTerminal : IvCloudTerminal, IDisposable
    {
        /// <summary>
        ///     客户端id。  设计初心：每个客户端都要有一个唯一的标识，用于区分不同的客户端。
        /// </summary>
        private string _clientId;

        /// <summary>
        /// 终端显示状态
        /// </summary>
        private TerminalStatus _status;

        /// <summary>
        /// The setter is private, so status changes come only from inside this class. Assigning the
        /// current value does nothing: no global update and no event.
        /// </summary>
        public TerminalStatus Status
        {
            get => _status;
            private set
            {
                if (_status != value)
                {
                    _status = value;

                    // CommonParameter is a process-wide singleton, so when several instances exist
                    // the last status change from any of them is what it holds.
                    CommonParameter.Instance.DeviceStatus = _status.ToDeviceStatus();

                    // Raised after both the field and the global value are updated, so handlers
                    // reading Status or DeviceStatus see the new value.
                    OnStatusChanged();
                }
            }
        }

        /// <summary>
        /// Account and server settings captured once at construction; they never change, so every
        /// reconnect logs in with the same credentials and URL.
        /// </summary>
        private readonly ConnectionInfo _connectionInfo;
        private readonly string _deviceName;
        private readonly string _password;
        private readonly bool _isUserDefined;
        /// <summary>
        /// Sonopost_robot when CommonParameter marks the host as Sonopost, otherwise FIS; sent on
        /// login, on logoff and in every account-data block.
        /// </summary>
        private readonly Protocol.Infrastructures.LoginSource _loginSource;
        private readonly string _url;

        /// <summary>
        /// Leaf, checker and keeper are recreated on reconnect and set to null by Release; calls
        /// written as _leaf?.Send yield null once the leaf is gone.
        /// </summary>
        private ClientLeaf _leaf;
        private ConnectionChecker _connectionChecker;
        private HeartRateKeeper _heartRateKeeper;

        /// <summary>
        /// Enabled features keyed by type; a value can be null when GetFeature has no case for the
        /// type. Entries are disposed when removed.
        /// </summary>
        private readonly Dictionary<TerminalFeatureType, object> _features = new Dictionary<TerminalFeatureType, object>();

        private readonly int _usScreenWidth;
        private readonly int _usScreenHeight;

        /// <summary>
        /// Passed as the cycle values to ConnectionChecker (10) and HeartRateKeeper (3); their unit
        /// is defined by those classes.
        /// </summary>
        private readonly int _connectionCheckCycle;
        private readonly int _heartRateCycle;

        /// <summary>
        /// Set only by Dispose; once true, the offline handler stops reconnecting.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Old-SDK mode: no leaf or checker is created, and Connect takes ids from its caller
        /// instead of logging in.
        /// </summary>
        private readonly bool _isUseOldTerminalSdk;

        /// <summary>
        /// _deviceCode is the account id from the login reply (or terminalId in old-SDK mode) and
        /// is cleared by Release; _sessionId comes from the login reply and feeds the heartbeat
        /// keeper and the account data.
        /// </summary>
        private string _deviceCode;
        private string _sessionId;

        /// <summary>
        /// Counts reconnect attempts made by the offline handler; a successful login resets it to
        /// 0, and at 5 the terminal disposes itself instead of retrying.
        /// </summary>
        private int _reconnectCounter;

        /// <summary>
        /// Opens the connection right away: outside old-SDK mode the leaf is created and the
        /// connection checker started here, before Connect is called.
        /// </summary>
        public vCloudTerminal(ConnectionInfo connectionInfo, bool isUsedOldSdk = false)
        {
            _isUseOldTerminalSdk = isUsedOldSdk;

            _usScreenHeight = connectionInfo.USScreenHeight;
            _usScreenWidth = connectionInfo.USScreenWidth;
            _connectionInfo = connectionInfo;
            _deviceName = connectionInfo.Account.Name;
            _password = connectionInfo.Account.Password;
            _isUserDefined = connectionInfo.Account.IsUserDefined;
            _url = connectionInfo.ServerUrl;
            _loginSource = CommonParameter.Instance.IsSonopost ?
                Protocol.Infrastructures.LoginSource.Sonopost_robot :
                Protocol.Infrastructures.LoginSource.FIS;

            _clientId = IdHelper.Generate<string>();

            _connectionCheckCycle = 10;
            _heartRateCycle = 3;
            // Set on the field, not the property, so no event fires and the global device status
            // is untouched until CreateLeaf sets Online or Offline through the property.
            _status = TerminalStatus.Offline;

            // WorkingFolder is static, so the last terminal constructed decides it for all
            // instances. Example on Windows, not Sonopost, with a D: drive: D:\FISRepository;
            // without D:, or on Sonopost, connectionInfo.FISFolder.
            switch (CrossPlatformHelper.Instance.Platform)
            {
                case EnumPlatform.Windows:
                    WorkingFolder = CommonParameter.Instance.IsSonopost ? connectionInfo.FISFolder
                        : Directory.Exists("D:") ? @"D:\FISRepository" : connectionInfo.FISFolder;
                    break;
                case EnumPlatform.IOS:
                    // The folder is created before the existence check, so FISFolder is used only
                    // when creating /userdata did not leave it in place.
                    DirectoryHelper.CreateDirectory("/userdata");
                    WorkingFolder = Directory.Exists("/userdata") ? @"/userdata/FISRepository" : connectionInfo.FISFolder;
                    break;
                default:
                    WorkingFolder = connectionInfo.FISFolder;
                    break;
            }

            // Ensures the folder chosen by any platform branch exists.
            DirectoryHelper.CreateDirectory(WorkingFolder);

            if (!_isUseOldTerminalSdk)
            {
                // CreateLeaf sets Status to Online or Offline; the checker is started either way,
                // watching whatever leaf was created.
                CreateLeaf();

                CreateConnectionChecker();

                // A register-only terminal skips the smart-push configuration and does not install
                // GetAuthorization as the upload authorization callback.
                if (!connectionInfo.IsOnlyUsedToRegister)
                {
                    CPCombineSmartPushConfiguration.Instance.Initialize(connectionInfo.FISFolder);

                    // UploadHelper.GetAuthorization is a static hook, so after this assignment
                    // authorization requests go through this instance's leaf.
                    UploadHelper.GetAuthorization = GetAuthorization;
                }
            }
        }

        public event EventHandler StatusChanged;

        /// <summary>
        /// Set from the login reply's TerminalUniqueId or, in old-SDK mode, from Connect's
        /// argument; Consultation receives it when built.
        /// </summary>
        public string UniqueId { get; private set; }

        public string DeviceCode => _deviceCode;

        public string Url => _url;

        /// <summary>
        /// Returns default(T) (null for reference types) when the type isn't enabled, when its
        /// stored value is null, or when the stored object isn't a T.
        /// </summary>
        public T GetFeature<T>(TerminalFeatureType featureType) where T : IFeature
        {
            if (_features.ContainsKey(featureType))
            {
                var feature = _features[featureType];

                if (feature is T)
                {
                    return (T)feature;
                }
            }

            return default(T);
        }

        internal static string WorkingFolder { get; private set; }

        /// <summary>
        /// Synchronous login. The optional ids are used only in old-SDK mode; the offline handler
        /// calls it with none.
        /// </summary>
        internal void Connect(string uniqueId = "", string terminalId = "")
        {
            try
            {
                if (!_isUseOldTerminalSdk)
                {
                    // NewLogin already applies the reply through HandleLoginResult; for a
                    // non-user-defined account a WrongAccount reply ends in LoginFailed there and
                    // is then retried here through registration.
                    var loginResult = NewLogin();
                    if (!_isUserDefined && loginResult.Status == Protocol.Infrastructures.LoginStatus.WrongAccount)
                    {
                        // Registration needs an organization; without one the status becomes
                        // OrganizationMissing, which IsTerminalOrganizationMissging reports.
                        if (string.IsNullOrEmpty(_connectionInfo.Organization))
                        {
                            this.Status = TerminalStatus.OrganizationMissing;
                            return;
                        }

                        if (RegisterAccount())
                        {
                            // Second login after registration; its result is applied by
                            // HandleLoginResult and not checked again here, so another
                            // WrongAccount ends in LoginFailed with no second registration.
                            NewLogin();
                        }
                        else
                        {
                            this.Status = TerminalStatus.LoginFailed;
                        }
                    }
                }
                else
                {
                    // Old-SDK mode sends nothing: the given ids are taken as they are, features
                    // are rebuilt from the enabled list and the status goes straight to Logon.
                    this.UniqueId = uniqueId;
                    _deviceCode = terminalId;
                    this.ReleaseFeatures();
                    this.UpdateFeatures(_connectionInfo.EnabledFeatures);
                    this.Status = TerminalStatus.Logon;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the InvalidOperationException NewLogin throws when
                // there is no reply, ends in LoginFailed.
                Logger.WriteLineError($"Terminal {_deviceName} login url:{_url} failed {ex}");
                this.Status = TerminalStatus.LoginFailed;
            }
        }

        public bool Register()
        {
            return this.RegisterAccount();
        }

        /// <summary>
        /// Creates the terminal account on the server from the configured name, model, password and
        /// organization; returns true only when the reply converts to CCR.OK. It sends over the
        /// leaf, so it needs the connection CreateLeaf opened.
        /// </summary>
        private bool RegisterAccount()
        {
            using (var message = MessagePool.GetMessage<AddTerminalAccountRequest>())
            {
                message.TerminalName = _deviceName;
                message.TerminalModel = _connectionInfo.DeviceMode;
                message.TerminalPassword = _password;
                message.OrganizationName = _connectionInfo.Organization;
                message.IsLive = true;
                if (ResultMessage.Convert(_leaf?.Send(message)) == CCR.OK)
                {
                    Logger.WriteLineInfo("VCloudTerminal Register Account Success,OrganizaitonName is " + _connectionInfo?.Organization);
                    return true;
                }
                Logger.WriteLineError("VCloudTerminal Register Account Fail,the result is not CCR.OK,OrganizaitonName is " + _connectionInfo?.Organization);
                return false;
            }
        }

        /// <summary>
        /// In new-SDK mode the stop-push reply and logoff request are sent first; the finally block
        /// then releases resources, clears the user manager and sets the status, and it runs even
        /// after the return inside try.
        /// </summary>
        public void Disconnect()
        {
            if (!_isUseOldTerminalSdk)
            {
                // Default result: if sending throws or the reply status matches none of the cases,
                // the terminal still ends in Logoff.
                var terminalStatus = TerminalStatus.Logoff;

                try
                {
                    // Throws unless the server answers with ResultCode 0; the logoff request is
                    // then skipped and the catch logs the error.
                    SendStopPushStreamResult();

                    using (var message = MessagePool.GetMessage<NewTerminalLogoffRequest>())
                    {
                        message.Name = _deviceName;
                        message.Password = _password;
                        message.Source = _loginSource;
                        message.IsUserDefinedAccount = _isUserDefined;

                        // Maps the logoff reply onto the terminal status; the connection is
                        // released whatever the reply says.
                        switch (LogoffResult.Convert(_leaf?.Send(message)).Status)
                        {
                            case LogoffStatus.OK:
                                terminalStatus = TerminalStatus.Logoff;
                                break;
                            case LogoffStatus.WrongAccount:
                                terminalStatus = TerminalStatus.WrongAccount;
                                break;
                            case LogoffStatus.WrongPassword:
                                terminalStatus = TerminalStatus.WrongPassword;
                                break;
                        }
                    }
                    return;
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"Disconnect terminal {_deviceName} error {ex}");
                }
                finally
                {
                    Release();

                    FLYINSONOLogin.FLYINSONOUserManager.Instance.Clear();

                    // Status is set last, so StatusChanged handlers run after the leaf and
                    // features are gone.
                    this.Status = terminalStatus;
                }
            }
            else
            {
                try
                {
                    // Old-SDK mode sends nothing; it only releases local resources and reports
                    // Logoff.
                    Release();

                    FLYINSONOLogin.FLYINSONOUserManager.Instance.Clear();

                    this.Status = TerminalStatus.Logoff;
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"Disconnect terminal with old Sdk {_deviceName} error {ex}");
                }
            }
        }

        /// <summary>
        /// Returns the names of organizations matching keyWord, or an empty list when there is no
        /// reply or no organization list.
        /// </summary>
        public IEnumerable<string> GetOrganizations(string keyWord)
        {
            using (FindOrganizationByKeyWordRequest message = MessagePool.GetMessage<FindOrganizationByKeyWordRequest>())
            {
                message.KeyWord = keyWord;
                FindOrganizationInfosResult result = FindOrganizationInfosResult.Convert(_leaf?.Send(message));
                if (result?.OrganizationInfos != null)
                {
                    return result.OrganizationInfos.Select(i => i.Name);
                }
                return new List<string>();
            }
        }

        public bool IsTerminalOrganizationMissging()
        {
            return Status == TerminalStatus.OrganizationMissing;
        }

        /// <summary>
        /// Moves this terminal, identified by name, to organizationName, optionally creating it;
        /// true only on CCR.OK.
        /// </summary>
        public bool UpdatelTerminalOrganizationName(string organizationName, bool createNewOrganization)
        {
            using (var message = MessagePool.GetMessage<UpdateTerminalOrganizationNameRequest>())
            {
                message.TerminalName = _deviceName;
                message.OrganizationName = organizationName;
                message.IsCreateNewOrganization = createNewOrganization;
                if (ResultMessage.Convert(_leaf?.Send(message)) == CCR.OK)
                {
                    Logger.WriteLineInfo($"vCloudTerminal UpdatelTerminalOrganizationName Success,TerminalName:{_deviceName},OrganizationName:{organizationName},CreateNewOrganization:{createNewOrganization}");
                    return true;
                }

                Logger.WriteLineError($"vCloudTerminal UpdatelTerminalOrganizationName Failed,TerminalName:{_deviceName},OrganizationName:{organizationName},CreateNewOrganization:{createNewOrganization}");
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string when there is no reply or an exception is logged, and null when
        /// the reply has no terminal entry, since the ?. then yields null.
        /// </summary>
        public string GetOrganizationName()
        {
            string organization = string.Empty;
            try
            {
                using (var message = MessagePool.GetMessage<FindTerminalByNameRequest>())
                {
                    message.TerminalName = _deviceName;
                    var resultMessage = _leaf?.Send(message);
                    if (resultMessage != null)
                    {
                        var terminal = FindTerminalByNameResult.Convert(resultMessage);

                        if (terminal != null)
                        {
                            organization = terminal.Termianl?.OrganizationName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Vcloud terminal get organization name by terminal   failed:{ex}");
            }
            return organization;
        }

        #region Feature

        /// <summary>
        /// Reconciles _features with the enabled list: unlisted entries are disposed and removed,
        /// missing listed types are created through GetFeature, and existing entries are kept as
        /// they are, so code that needs features built for a new device code calls ReleaseFeatures
        /// first.
        /// </summary>
        public void UpdateFeatures(IEnumerable<TerminalFeatureType> enabledFeatureTypes)
        {
            // Marks features as live again; ReleaseFeatures sets the flag back to true.
            CommonParameter.Instance.IsFeatureReleased = false;

            if (!_isUseOldTerminalSdk)
            {
                // 销毁已经移除的功能
                foreach (var featureType in _features.Keys.Where(f => !enabledFeatureTypes.Contains(f)).ToList())
                {
                    (_features[featureType] as IDisposable)?.Dispose();

                    // Keys were copied with ToList, because removing from the dictionary while
                    // enumerating Keys directly would throw.
                    _features.Remove(featureType);
                }

                foreach (var featureType in enabledFeatureTypes)
                {
                    // Skips types already present, so duplicates in enabledFeatureTypes don't make
                    // Add throw.
                    if (!_features.ContainsKey(featureType))
                    {
                        // May return null for a type with no case; null is still stored, and
                        // GetFeature<T> then returns default.
                        var feature = GetFeature(featureType);

                        _features.Add(featureType, feature);
                    }
                }
            }
            else
            {
                // 销毁已经移除的功能
                foreach (var featureType in _features.Keys.Where(f => !enabledFeatureTypes.Contains(f)).ToList())
                {
                    // Old-SDK mode manages only Consultation, the one feature GetFeature builds
                    // without the leaf; other entries are neither removed nor added here.
                    if (featureType == TerminalFeatureType.Consultation)
                    {
                        (_features[featureType] as IDisposable)?.Dispose();

                        _features.Remove(featureType);
                    }
                }

                foreach (var featureType in enabledFeatureTypes)
                {
                    if (featureType == TerminalFeatureType.Consultation)
                    {
                        if (!_features.ContainsKey(featureType))
                        {
                            var feature = GetFeature(featureType);

                            _features.Add(featureType, feature);
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Release runs only on the first call. Status is not changed here; callers such as
        /// HandleConnectionReplacedNotification set it afterwards.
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

        /// <summary>
        /// Sent only while a device code is known, that is after a login and before Release clears
        /// it; a null reply or a non-zero ResultCode throws.
        /// </summary>
        private void SendStopPushStreamResult()
        {
            if (!string.IsNullOrWhiteSpace(this._deviceCode))
            {
                using (var message = MessagePool.GetMessage<StopPushStreamResult>())
                {
                    message.TerminalId = _deviceCode;
                    var result = ResultMessage.Convert(_leaf?.Send(message));

                    if (result == null || result.ResultCode != 0)
                    {
                        throw new InvalidOperationException("Send reply to server error.");
                    }
                }
            }
        }

        /// <summary>
        /// 请求服务器授权
        /// </summary>
        /// <returns>授权码</returns>
        private String GetAuthorization(string fileName)
        {
            // Asks the server for an authorization string for fileName and returns empty when
            // there is no reply. Any failure is rethrown wrapped in a plain Exception whose
            // message holds the original.
            try
            {
                string authorization = string.Empty;
                GetAuthorizationRequest request = new GetAuthorizationRequest();
                request.FileName = fileName;
                GetAuthorizationResult result = GetAuthorizationResult.Convert(_leaf?.Send(request));

                if (result != null)
                {
                    authorization = result.Authorization;
                }
                return authorization;
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("get authentication form server error:{0}", e));
            }
        }

        /// <summary>
        /// Sends version 4 of the login request with the credentials, client id, source and this
        /// assembly's version. With no reply, including when _leaf is null, it throws, and Connect
        /// turns that into LoginFailed.
        /// </summary>
        private NewTerminalLoginResult4 NewLogin()
        {
            using (var message = MessagePool.GetMessage<Protocol.Messages.Terminal.Login.NewTerminalLoginRequest4>())
            {
                message.Name = _deviceName;
                message.Password = _password;
                message.SupportLive = true;
                message.ClientId = _clientId;
                message.IsUserDefinedAccount = this._isUserDefined;
                message.Source = this._loginSource;
                message.TerminalVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                var reply = NewTerminalLoginResult4.Convert(_leaf?.Send(message));

                if (reply != null)
                {
                    // UniqueId is taken from every reply, whatever its status.
                    UniqueId = reply.TerminalUniqueId;

                    this.HandleLoginResult(reply.Status, reply.AccountId, reply.AccountSessionId);
                }
                else
                {
                    throw new InvalidOperationException("Login failed.");
                }

                return reply;
            }
        }

        /// <summary>
        /// 根据服务器返回结果进行操作
        /// </summary>
        /// <param name="loginStatus"></param>
        /// <param name="accountId"></param>
        /// <param name="accountSessionId"></param>
        private void HandleLoginResult(Protocol.Infrastructures.LoginStatus loginStatus, String accountId, String accountSessionId)
        {
            // Session id and device code are stored before the heartbeat keeper, which needs the
            // session id, and the features, which need the device code, are built.
            if (loginStatus == Protocol.Infrastructures.LoginStatus.OK)
            {
                Status = TerminalStatus.Logoning;
                _sessionId = accountSessionId;
                _deviceCode = accountId;
                // Creates a keeper only if none exists; Release nulls it, so each login after a
                // release gets a keeper with the new session id.
                this.CreateHeartRateKeeper();
                // Releasing first makes every feature be rebuilt with the new device code instead
                // of keeping ones built for an earlier login.
                this.ReleaseFeatures();
                this.UpdateFeatures(_connectionInfo.EnabledFeatures);

                // Failures are logged inside UpdateTerminalInfo and don't stop the login.
                UpdateTerminalInfo();
                // A successful login resets the reconnect budget.
                this._reconnectCounter = 0;
                Status = TerminalStatus.Logon;

                Logger.WriteLineInfo(_deviceName + " Login url:" + _url + " successed, UniqueId:" +
                    UniqueId);
            }
            else if (loginStatus == Protocol.Infrastructures.LoginStatus.WrongPassword)
            {
                Status = TerminalStatus.WrongPassword;
            }
            else if (_isUserDefined && loginStatus == Protocol.Infrastructures.LoginStatus.WrongAccount)
            {
                Status = TerminalStatus.WrongAccount;
            }
            else
            {
                Status = TerminalStatus.LoginFailed;
                Logger.WriteLineWarn($"Login to server error:{loginStatus}");
            }
        }

        /// <summary>
        /// Reports serial number, model, CPU, OS and software version after login. Sonopost hosts
        /// use the ChangeTerminalDeviceInfoRequest1 variant with an empty OS and the CLASSIC
        /// Sonopost version; others send USOS. Exceptions are logged and swallowed.
        /// </summary>
        private void UpdateTerminalInfo()
        {
            try
            {
                Logger.WriteLineInfo($"begin ChangeTerminalDeviceInfoRequest SerialNumber:{_connectionInfo.SerialNumber} ,USMode:" +
                    $"{_connectionInfo.DeviceMode}, USCPU:{_connectionInfo.USCPU}, USOS:{_connectionInfo.USOS}, USSoftware:" +
                    $"{_connectionInfo.SoftwareVersion}, ");

                if (CommonParameter.Instance.IsSonopost)
                {
                    using (var message = MessagePool.GetMessage<ChangeTerminalDeviceInfoRequest1>())
                    {
                        message.TerminalId = _deviceCode;
                        message.SerialNumber = _connectionInfo.SerialNumber;
                        message.TerminalMode = _connectionInfo.DeviceMode;
                        message.TerminalCPU = _connectionInfo.USCPU;
                        message.TerminalOS = "";
                        message.SoftwareVersion = _connectionInfo.SoftwareVersion;
                        message.IsSonopost = true;
                        // Capability carries the device name in both variants.
                        message.Capability = _deviceName;
                        message.SonopostVerson = SonopostVersonEnum.CLASSIC;
                        var result = ChangeTerminalDeviceInfoResult.Convert(_leaf?.Send(message));
                        if (result != null && result.IsSuccess)
                        {
                            Logger.WriteLineInfo($"ChangeTerminalDeviceInfoRequest success");
                        }
                        else
                        {
                            Logger.WriteLineError($"ChangeTerminalDeviceInfoRequest failed: {result?.Msg}");
                        }
                    }
                }
                else
                {
                    using (var message = MessagePool.GetMessage<ChangeTerminalDeviceInfoRequest>())
                    {
                        message.TerminalId = _deviceCode;
                        message.SerialNumber = _connectionInfo.SerialNumber;
                        message.TerminalMode = _connectionInfo.DeviceMode;
                        message.TerminalCPU = _connectionInfo.USCPU;
                        message.TerminalOS = _connectionInfo.USOS;
                        message.SoftwareVersion = _connectionInfo.SoftwareVersion;
                        message.IsSonopost = false;
                        message.Capability = _deviceName;
                        var result = ChangeTerminalDeviceInfoResult.Convert(_leaf?.Send(message));
                        if (result != null && result.IsSuccess)
                        {
                            Logger.WriteLineInfo($"ChangeTerminalDeviceInfoRequest success");
                        }
                        else
                        {
                            Logger.WriteLineError($"ChangeTerminalDeviceInfoRequest failed: {result?.Msg}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"ChangeTerminalDeviceInfoRequest error: {ex}");
            }
        }

        private void OnStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Opens the TCP connection to _url. MessageArrived is hooked before the online check, and
        /// DisposeLeaf unhooks it.
        /// </summary>
        private void CreateLeaf()
        {
            _leaf = new ClientLeaf(new LeafIdContext(), LeafMode.ChangeIdAsServer, new TcpCreator(_url),
                "Terminal connection:");

            _leaf.MessageArrived += OnMessageArrived;

            // When the connection didn't come up, the leaf is closed but kept in _leaf, the status
            // becomes Offline and no account-data function is registered.
            if (!_leaf.Online)
            {
                _leaf.Close();

                Status = TerminalStatus.Offline;

                return;
            }

            // Registers SetAccountDataToMessage with the leaf so request messages can carry the
            // account block.
            _leaf.RegisterSetAccountDataMessageFunc(SetAccountDataToMessage);

            Status = TerminalStatus.Online;
        }

        /// <summary>
        /// Unhooks, closes and nulls the leaf; errors are logged, not thrown, so callers such as
        /// Release never get an exception from it.
        /// </summary>
        private void DisposeLeaf()
        {
            try
            {
                if (_leaf != null)
                {
                    _leaf.MessageArrived -= OnMessageArrived;

                    _leaf.Close();

                    _leaf = null;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"VCloudTerminal DisposeLeaf Error:{ex}");
            }
        }

        /// <summary>
        /// The keeper gets the session id, leaf and cycle at construction and is started at once;
        /// it only exists after a successful login.
        /// </summary>
        private void CreateHeartRateKeeper()
        {
            if (_heartRateKeeper == null)
            {
                _heartRateKeeper = new HeartRateKeeper(_sessionId, _leaf, _heartRateCycle);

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
                Logger.WriteLineError($"VCloudTerminal DisposeHeartRateKeeper Error:{ex}");
            }
        }

        /// <summary>
        /// Created only when none exists; its Offlined event drives the reconnect logic in
        /// ConnectionCheckerOnOfflined.
        /// </summary>
        private void CreateConnectionChecker()
        {
            if (_connectionChecker == null)
            {
                _connectionChecker = new ConnectionChecker(_leaf, _connectionCheckCycle);
                _connectionChecker.Offlined += ConnectionCheckerOnOfflined;
                _connectionChecker.Start();
            }
        }

        private void DisposeConnectionChecker()
        {
            try
            {
                if (_connectionChecker != null)
                {
                    _connectionChecker.Offlined -= ConnectionCheckerOnOfflined;
                    _connectionChecker.Stop();
                    _connectionChecker = null;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"VCloudTerminal DisposeConnectionChecker Error:{ex}");
            }
        }

        /// <summary>
        /// Each incoming message is tried against both notification types; a message that converts
        /// to neither is ignored here.
        /// </summary>
        private void OnMessageArrived(object sender, Message e)
        {

            var replaced = Protocol.Messages.Login.ConnectionReplacedNotification.Convert(e);

            if (replaced != null)
            {
                this.HandleConnectionReplacedNotification(replaced);
            }

            var connectNotification = ConnectNotification.Convert(e);

            if (connectNotification != null)
            {
                this.HandleConnectNotification(connectNotification);
            }

        }

        /// <summary>
        /// Another connection has taken this terminal's place; the terminal disposes itself, which
        /// also stops reconnecting, then reports ReplacedNotification.
        /// </summary>
        private void HandleConnectionReplacedNotification(Protocol.Messages.Login.ConnectionReplacedNotification connectionReplacedNotification)
        {
            this.Dispose();

            this.Status = TerminalStatus.ReplacedNotification;
        }

        /// <summary>
        /// Answers a connect notification with a ProcessReslut to the user: CONNECT with Percent
        /// 1.0 when the after-sales feature is enabled, after passing it the user id and name,
        /// otherwise DISCONNECT with 0.0.
        /// </summary>
        private void HandleConnectNotification(ConnectNotification connectNotification)
        {
            try
            {
                var aftersales = this.GetFeature<IAfterSales>(TerminalFeatureType.AfterSales);

                if (aftersales != null)
                {
                    aftersales.UpdateAfterSalesInfo(connectNotification.UserId, connectNotification.UserName);

                    using (var message = MessagePool.GetMessage<ProcessReslut>())
                    {
                        message.TargetId = connectNotification.UserId;

                        message.RunTaskType = TaskType.UPLOAD;

                        message.RunTaskStatus = TaskStatus.FINISH;

                        message.Detail = DetailType.CONNECT;

                        message.Percent = 1.0;

                        message.Source = ProcessSource.FUMOS;

                        message.FileToken = string.Empty;


                        _leaf?.Send(message);
                    }
                }
                else
                {
                    using (var message = MessagePool.GetMessage<ProcessReslut>())
                    {
                        message.TargetId = connectNotification.UserId;

                        message.RunTaskType = TaskType.UPLOAD;

                        message.RunTaskStatus = TaskStatus.FINISH;

                        message.Detail = DetailType.DISCONNECT;

                        message.Percent = 0.0;

                        message.Source = ProcessSource.FUMOS;

                        message.FileToken = string.Empty;


                        _leaf?.Send(message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"HandleConnectNotification error:{ex}");
            }
        }

        /// <summary>
        /// Only ClientRequestMessage instances get the account block; other messages pass through
        /// unchanged.
        /// </summary>
        private Message SetAccountDataToMessage(Message message)
        {
            var requestMessage = message as ClientRequestMessage;
            if (requestMessage != null)
            {
                requestMessage.AccountData = this.GetAccountDataMessage() as ClientAccountMessage;

                return requestMessage;
            }

            return message;
        }

        /// <summary>
        /// Nulls become empty strings; for example, before the first login the id and session are
        /// empty. Release clears the id but keeps the session id.
        /// </summary>
        private Message GetAccountDataMessage()
        {
            var accountMessage = MessagePool.GetMessage<ClientAccountMessage>();
            accountMessage.AccountId = _deviceCode ?? string.Empty;
            accountMessage.AccountName = _deviceName ?? string.Empty;
            accountMessage.SessionId = _sessionId ?? string.Empty;
            accountMessage.Source = _loginSource;

            return accountMessage;
        }

        /// <summary>
        /// Runs when the checker reports the connection lost. Resources are released and Offline is
        /// set before the disposed check, so a disposed terminal still ends Offline.
        /// </summary>
        private void ConnectionCheckerOnOfflined(object sender, EventArgs e)
        {
            this.Release();

            this.Status = TerminalStatus.Offline;

            if (this._disposed)
            {
                return;
            }

            // Example: once 5 attempts are counted, the next offline event disposes the terminal.
            // An attempt is counted only when the new leaf came online; a failed leaf leaves the
            // status Offline and this call does nothing more.
            if (_reconnectCounter < 5)
            {
                if (!string.IsNullOrEmpty(_deviceName) && !string.IsNullOrEmpty(_password))
                {
                    this.CreateLeaf();
                    this.CreateConnectionChecker();

                    if (this.Status == TerminalStatus.Online)
                    {
                        this.Status = TerminalStatus.Reconnecting;
                        // The counter is incremented after Connect, so a successful reconnect,
                        // which resets it to 0, leaves it at 1.
                        this.Connect();
                        _reconnectCounter++;
                        return;
                    }
                }
            }
            else
            {
                this.Dispose();
            }
        }

        /// <summary>
        /// The device code is cleared first; then checker, heartbeat keeper and features, which
        /// were all given the leaf, are stopped before the leaf itself is closed. The session id is
        /// kept.
        /// </summary>
        private void Release()
        {
            this._deviceCode = string.Empty;

            this.DisposeConnectionChecker();

            this.DisposeHeartRateKeeper();

            this.ReleaseFeatures();

            this.DisposeLeaf();
        }

        /// <summary>
        /// Disposes and removes every feature and raises the global IsFeatureReleased flag;
        /// UpdateFeatures clears it.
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
        /// Builds a feature bound to the current device code and leaf, captured at construction,
        /// which is why features are rebuilt after each login. Consultation gets the URL, the UsW
        /// source and UniqueId instead. Any other type returns null.
        /// </summary>
        private IFeature GetFeature(TerminalFeatureType terminalFeatureType)
        {
            switch (terminalFeatureType)
            {
                case TerminalFeatureType.Remedical:
                    return new Remedicals.Remedical(_deviceCode, _leaf);

                case TerminalFeatureType.LiveVideo:
                    if (CommonParameter.Instance.IsSonopost)
                    {
                        return new LiveVideoForSonopost(_deviceCode, _deviceName, _leaf);
                    }
                    return new LiveVideo(_deviceCode, _deviceName, _leaf, _usScreenWidth, _usScreenHeight);

                case TerminalFeatureType.AfterSales:
                    return new AfterSales.AfterSales(_deviceCode, _leaf);

                case TerminalFeatureType.Upgrade:
                    return new Upgraders.Upgraders(_leaf);

                case TerminalFeatureType.Teaching:
                    return new Teaching.Teaching(this._deviceCode, _leaf);

                case TerminalFeatureType.Consultation:
                    return new Consultation.Consultation(_deviceCode, _deviceName, _url, Protocol.Infrastructures.LoginSource.UsW, UniqueId);

                case TerminalFeatureType.Log:
                    return new Log.Log(_deviceCode, _leaf);

            }

            return null;
        }
    }
}
