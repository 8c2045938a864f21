/*
 * Holds one account's connection to a remote server. It takes that connection through connect,
 * login, role and permission checks, heartbeat, logoff and reconnect, and reports each step
 * through the Status property and its StatusChanged event. The constructor opens the connection at
 * once. Login sends one of two request families chosen by the scan-login flag, loads the account
 * details, and then either keeps the session alive with a HeartRateKeeper or logs straight off
 * again. A ConnectionChecker watches the link, and CloseLeaf is the shared teardown used by
 * rejected logins, LogOff, Dispose and the offline handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Alsaren.IUS.Common;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.FIS.Consultation;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages;
using Alsaren.vCloud.Protocol.Messages.Admin.RemoteDiagnosis;
using Alsaren.vCloud.Protocol.Messages.Client.Account;
using Alsaren.vCloud.Protocol.Messages.Client.Login;
using Alsaren.vCloud.Protocol.Messages.Common;
using Alsaren.vCloud.Protocol.Messages.Login;
using ConsultationRoleType = Alsaren.vCloud.Protocol.Messages.Client.Account.ConsultationRoleType;

namespace Alsaren.vCloud.Common.FIS.FLYINSONOLogin
{
    /// <inheritdoc />
    internal class FLYINSONOUser : IDisposable
    {
        /// <summary>
        /// Generated once in the constructor and sent with every login request, so each relogin
        /// made by this object reuses the same client id.
        /// </summary>
        private readonly string _clientId;
        /// <summary>
        /// Interval handed to each new ConnectionChecker; the constructor fixes it at 10.
        /// </summary>
        private readonly int _connectionCheckCycle;
        /// <summary>
        /// Interval handed to the HeartRateKeeper that is created after a login passes all checks;
        /// the constructor fixes it at 3.
        /// </summary>
        private readonly int _heartRateCycle;
        private readonly string _accountName;
        /// <summary>
        /// Kept for the object's lifetime because logoff requests and the automatic relogin after a
        /// drop send it again.
        /// </summary>
        private readonly string _password;
        private readonly LoginSource _loginSource;
        private readonly string _url;
        private ClientLeaf _clientLeaf;
        /// <summary>
        /// Backing field for Status. The constructor writes it directly, so the first transition
        /// made inside CreateLeaf is compared against Offline.
        /// </summary>
        private FLYINSONOUserLoginStatus _status;
        /// <summary>
        /// Taken from the login response; it feeds the heartbeat and is stamped into outgoing
        /// requests by GetAccountDataMessage.
        /// </summary>
        private string _sessionId;
        /// <summary>
        /// Assigned from any non-null login response, including ones whose status is not
        /// Successful.
        /// </summary>
        private string _accountId;
        private ConnectionChecker _connectionChecker;
        private HeartRateKeeper _heartRateKeeper;
        /// <summary>
        /// Counts relogins started by the offline handler; the handler stops retrying once it
        /// reaches 5.
        /// </summary>
        private int _reconnectCounter;
        /// <summary>
        /// Once set, the offline handler only tears the connection down and no longer reconnects.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Chooses the V10 request types instead of the Client types for both login and logoff.
        /// </summary>
        private bool _isScanLogin;

        /// <summary>
        /// 权限功能列表
        /// </summary>
        private List<PermissionFeature> _permissionFeatures;

        /// <summary>
        /// Filled together with _nickName by GetAccountDetail; DisplayName prefers this one.
        /// </summary>
        private string _fullName;

        private string _nickName;

        /// <summary>
        /// Filled by GetAccountDetail. Login only continues past its role check when this holds
        /// 主治医师.
        /// </summary>
        private ConsultationRoleType _consultationRoleType;

        /// <summary>
        /// Set only when the role is 主治医师, the hospital id is non-empty, and the editor lookup
        /// returns a converted result with user info.
        /// </summary>
        private string _reportEditorId;

        /// <inheritdoc />
        public FLYINSONOUserLoginStatus Status
        {
            get { return _status; }
            set
            {
                // The event fires only on a real change, so assigning the same value twice raises
                // it once. Its args carry _accountId, which is still null before the first login
                // response.
                if (_status != value)
                {
                    _status = value;
                    StatusChanged?.Invoke(this, new FLYINSONOUserLoginStatusArgs(_accountId, _accountName, _status, _isScanLogin));
                }
            }
        }

        /// <inheritdoc />
        public event EventHandler<FLYINSONOUserLoginStatusArgs> StatusChanged;

        /// <inheritdoc />
        public string AccountId
        {
            get
            {
                return _accountId;
            }
        }

        /// <summary>
        /// Becomes null after CloseLeaf and is replaced with a new instance by CreateLeaf.
        /// </summary>
        public ClientLeaf ClientLeaf
        {
            get { return _clientLeaf; }
        }

        /// <inheritdoc />
        public LoginSource LoginSource { get { return _loginSource; } }

        /// <inheritdoc />
        public string Name { get { return _accountName; } }

        public string DisplayName
        {
            get
            {
                // The first non-empty value wins. For example, a null full name and a nick name of
                // "N1" give "N1"; if both are empty, the account name is returned.
                if (!string.IsNullOrEmpty(_fullName))
                {
                    return _fullName;
                }

                if (!string.IsNullOrEmpty(_nickName))
                {
                    return _nickName;
                }

                return Name;
            }
        }

        /// <summary>
        /// Null until GetAccountDetail succeeds.
        /// </summary>
        public OrganizationInfo Hospital { get; private set; }

        /// <summary>
        /// 使用指定的帐户名）、口令密码和登录来源初始化 <see cref="FLYINSONOUser"/> 新实例。
        /// </summary>
        /// <param name="url">服务器连接地址</param>
        /// <param name="userName">帐户</param>
        /// <param name="password">密码</param>
        /// <param name="loginSource">登录来源</param>
        public FLYINSONOUser(string url, string userName, string password, LoginSource loginSource, bool isScanLogin)
        {
            // Nothing can subscribe to StatusChanged yet, so the Online or Offline result of the
            // connect attempt below raises no visible event. Callers read Status after
            // construction instead.
            _url = url;
            _accountName = userName;
            _password = password;
            _loginSource = loginSource;
            _clientId = IdHelper.Generate<string>();
            _connectionCheckCycle = 10;
            _heartRateCycle = 3;
            // Written to the field rather than the property, so no event fires here.
            _status = FLYINSONOUserLoginStatus.Offline;
            _permissionFeatures = new List<PermissionFeature>();
            _isScanLogin = isScanLogin;
            // Connects at once and starts the connection checker, even when the connect attempt
            // fails.
            CreateLeaf();
        }

        /// <inheritdoc />
        public void Login()
        {
            // Every exception, including the one thrown for a null response, ends in the catch
            // below as LoginFailed. Callers never see an exception from this method.
            try
            {
                // Both branches run the same sequence. Only the login and logoff message types
                // differ.
                if (_isScanLogin)
                {
                    using (var request = MessagePool.GetMessage<V10LoginRequest>())
                    {
                        request.Name = _accountName;
                        request.Password = _password;
                        request.ClientId = _clientId;
                        request.Source = _loginSource;
                        request.Force = true;
                        request.Type = LoginType.整体静脉诊断仪;
                        // Reports the version of the assembly that contains this code.
                        request.ClientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                        // A null result from Convert counts as failure and leads to the throw
                        // further down.
                        var response = LoginResult2.Convert(_clientLeaf.Send(request, 10000));
                        if (response != null)
                        {
                            // Session and account ids are stored before the status switch, so a
                            // rejected login still leaves them set.
                            _sessionId = response.AccountSessionId;
                            _accountId = response.AccountId;
                            Logger.WriteLineInfo($@"Flyinsono user login status {response.Status}, account id: {_accountId}");
                            switch (response.Status)
                            {
                                case LoginStatus.Successful:
                                    // Must run before both checks below, because it fills the role
                                    // and the feature list. It swallows its own errors, so on
                                    // failure the checks use whatever values those fields already
                                    // held.
                                    GetAccountDetail();
                                    // A successful login that lacks the 主治医师 role is logged off
                                    // again at once. The status becomes IsNotDoctor and no
                                    // heartbeat is started.
                                    if (_consultationRoleType != ConsultationRoleType.主治医师)
                                    {
                                        try
                                        {
                                            var logoffRequest = new V10ClientLogoffRequest()
                                            {
                                                Name = _accountName,
                                                Password = _password,
                                                Source = _loginSource
                                            };
                                            _clientLeaf.Send(logoffRequest, 10000);
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.WriteLineError($"Flyinsono user {_accountName} logoff error: {e}");
                                        }
                                        finally
                                        {
                                            // Set before CloseLeaf. Because the status is no
                                            // longer Logon, CloseLeaf does not call LogOff a
                                            // second time.
                                            Status = FLYINSONOUserLoginStatus.IsNotDoctor;
                                            CloseLeaf();
                                        }

                                        return;
                                    }

                                    // The account is rejected unless it has RemoteDiagnosis and
                                    // has neither QualityControl nor SuperUser. For example, the
                                    // features {RemoteDiagnosis, SuperUser} lead to
                                    // HasNoPermission.
                                    bool hasAuth = _permissionFeatures.Any(x => x.Name == "RemoteDiagnosis");
                                    bool hasQualityControl = _permissionFeatures.Any(x => x.Name == "QualityControl");
                                    bool isSuperUser = _permissionFeatures.Any(x => x.Name == "SuperUser");
                                    if (!hasAuth || hasQualityControl || isSuperUser)
                                    {
                                        try
                                        {
                                            var logoffRequest = new V10ClientLogoffRequest()
                                            {
                                                Name = _accountName,
                                                Password = _password,
                                                Source = _loginSource
                                            };
                                            _clientLeaf.Send(logoffRequest, 10000);
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.WriteLineError($"Flyinsono user {_accountName} logoff error: {e}");
                                        }
                                        finally
                                        {
                                            Status = FLYINSONOUserLoginStatus.HasNoPermission;
                                            CloseLeaf();
                                        }

                                        return;
                                    }

                                    // The heartbeat starts only after both checks have passed, and
                                    // it uses the session id from this response.
                                    _heartRateKeeper = new HeartRateKeeper(_sessionId, _clientLeaf, _heartRateCycle);
                                    _heartRateKeeper.Start();
                                    // Set last. CloseLeaf later relies on the Logon status to
                                    // decide whether a logoff must be sent.
                                    Status = FLYINSONOUserLoginStatus.Logon;
                                    break;
                                case LoginStatus.Wrong_Account:
                                    Status = FLYINSONOUserLoginStatus.WrongAccount;
                                    break;
                                case LoginStatus.Wrong_Password:
                                    Status = FLYINSONOUserLoginStatus.WrongPassword;
                                    break;
                                case LoginStatus.Duplicated:
                                    Status = FLYINSONOUserLoginStatus.DuplicateLogin;
                                    break;
                                default:
                                    Status = FLYINSONOUserLoginStatus.LoginFailed;
                                    break;
                            }

                        }
                        else
                        {
                            // Caught by the outer handler, which turns it into LoginFailed.
                            throw new InvalidOperationException($"Flyinsono user {_accountName} login failed.");
                        }
                    }
                }
                else
                {
                    // Same sequence as the scan branch, using ClientLoginRequest2 and
                    // ClientLogoffRequest.
                    using (var request = MessagePool.GetMessage<ClientLoginRequest2>())
                    {
                        request.Name = _accountName;
                        request.Password = _password;
                        request.ClientId = _clientId;
                        request.Source = _loginSource;
                        request.Force = true;
                        request.Type = LoginType.整体静脉诊断仪;
                        request.ClientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                        var response = LoginResult2.Convert(_clientLeaf.Send(request, 10000));
                        if (response != null)
                        {
                            _sessionId = response.AccountSessionId;
                            _accountId = response.AccountId;
                            Logger.WriteLineInfo($@"Flyinsono user login status {response.Status}, account id: {_accountId}");
                            switch (response.Status)
                            {
                                case LoginStatus.Successful:
                                    GetAccountDetail();
                                    // Same role gate as the scan branch: anything other than 主治医师
                                    // is logged off and marked IsNotDoctor.
                                    if (_consultationRoleType != ConsultationRoleType.主治医师)
                                    {
                                        try
                                        {
                                            var logoffRequest = new ClientLogoffRequest()
                                            {
                                                Name = _accountName,
                                                Password = _password,
                                                Source = _loginSource
                                            };
                                            _clientLeaf.Send(logoffRequest, 10000);
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.WriteLineError($"Flyinsono user {_accountName} logoff error: {e}");
                                        }
                                        finally
                                        {
                                            Status = FLYINSONOUserLoginStatus.IsNotDoctor;
                                            CloseLeaf();
                                        }

                                        return;
                                    }

                                    // Same feature rule as the scan branch: RemoteDiagnosis is
                                    // required, and QualityControl or SuperUser causes rejection.
                                    bool hasAuth = _permissionFeatures.Any(x => x.Name == "RemoteDiagnosis");
                                    bool hasQualityControl = _permissionFeatures.Any(x => x.Name == "QualityControl");
                                    bool isSuperUser = _permissionFeatures.Any(x => x.Name == "SuperUser");
                                    if (!hasAuth || hasQualityControl || isSuperUser)
                                    {
                                        try
                                        {
                                            var logoffRequest = new ClientLogoffRequest()
                                            {
                                                Name = _accountName,
                                                Password = _password,
                                                Source = _loginSource
                                            };
                                            _clientLeaf.Send(logoffRequest, 10000);
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.WriteLineError($"Flyinsono user {_accountName} logoff error: {e}");
                                        }
                                        finally
                                        {
                                            Status = FLYINSONOUserLoginStatus.HasNoPermission;
                                            CloseLeaf();
                                        }

                                        return;
                                    }

                                    _heartRateKeeper = new HeartRateKeeper(_sessionId, _clientLeaf, _heartRateCycle);
                                    _heartRateKeeper.Start();
                                    Status = FLYINSONOUserLoginStatus.Logon;
                                    break;
                                case LoginStatus.Wrong_Account:
                                    Status = FLYINSONOUserLoginStatus.WrongAccount;
                                    break;
                                case LoginStatus.Wrong_Password:
                                    Status = FLYINSONOUserLoginStatus.WrongPassword;
                                    break;
                                case LoginStatus.Duplicated:
                                    Status = FLYINSONOUserLoginStatus.DuplicateLogin;
                                    break;
                                default:
                                    Status = FLYINSONOUserLoginStatus.LoginFailed;
                                    break;
                            }

                        }
                        else
                        {
                            throw new InvalidOperationException($"Flyinsono user {_accountName} login failed.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Flyinsono user {_accountName} login error:{ex}");
                // Also covers failures of the role and permission steps, since they run inside the
                // same try block.
                Status = FLYINSONOUserLoginStatus.LoginFailed;
            }
        }

        /// <summary>
        /// Asks the server for the account's details and copies out the names, hospital tree, role
        /// and features. For the 主治医师 role it also makes a second request for the report editor.
        /// Any exception is logged and swallowed, so fields that were not reached keep their
        /// earlier values.
        /// </summary>
        private void GetAccountDetail()
        {
            try
            {
                using (var request = MessagePool.GetMessage<GetAccountDetailInfoRequest8>())
                {
                    request.AccountId = _accountId;
                    var response = _clientLeaf.Send(request, 10000);
                    if (response != null)
                    {
                        var result = GetAccountDetailInfoSuccess8.Convert(response);
                        if (result != null)
                        {
                            Logger.WriteLineInfo("FLYINSONO user " + _accountName + " get hospital info sucess: " + result.HospitalMessage.Name);
                            _fullName = result.FullName;
                            _nickName = result.NickName;
                            // Both lists start empty, so Hospital always carries non-null lists
                            // even when the server sends none.
                            List<OrganizationInfo> superHospitals = new List<OrganizationInfo>();
                            List<OrganizationInfo> lowerHospitals = new List<OrganizationInfo>();
                            if (result.HospitalMessage.SuperiorHospitals != null)
                            {
                                superHospitals.AddRange(result.HospitalMessage.SuperiorHospitals.Select(c => new OrganizationInfo()
                                {
                                    Id = c.OrganizationId,
                                    Name = c.Name
                                }));
                            }

                            if (result.HospitalMessage.LowerHospitals != null)
                            {
                                lowerHospitals.AddRange(result.HospitalMessage.LowerHospitals.Select(c => new OrganizationInfo()
                                {
                                    Id = c.OrganizationId,
                                    Name = c.Name
                                }));
                            }

                            Hospital = new OrganizationInfo()
                            {
                                Id = result.HospitalMessage?.Id,
                                Name = result.HospitalMessage?.Name,
                                SuperiorHospitals = superHospitals,
                                LowerHospitals = lowerHospitals
                            };

                            _consultationRoleType = result.ConsultationRoleType;
                            // Replaces the whole list. Login matches these entries by their Name.
                            _permissionFeatures = result.AssignedFeatures.Select(application => new PermissionFeature(application.ApplicationId, application.ApplicationName)).ToList();
                            // The extra report-editor request is made only for the role that Login
                            // accepts.
                            if (result.ConsultationRoleType == ConsultationRoleType.主治医师)
                            {
                                if (!string.IsNullOrEmpty(result.HospitalMessage?.Id))
                                {
                                    Logger.WriteLineInfo("Begin to send GetReportEditorRequest");
                                    using (var editorRequest = MessagePool.GetMessage<GetReportEditorRequest>())
                                    {
                                        editorRequest.HospitalId = result.HospitalMessage?.Id;
                                        var editorResponse = _clientLeaf.Send(editorRequest, 10000);
                                        Logger.WriteLineInfo("End to send GetReportEditorRequest");
                                        if (editorResponse != null)
                                        {
                                            var editorResult = GetReportEditorResult.Convert(editorResponse);
                                            if (editorResult != null)
                                            {
                                                // A result without UserInfo leaves the editor id
                                                // null.
                                                _reportEditorId = editorResult.UserInfo?.Id;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"FLYINSONO user {_accountName} get detail info error {ex}");
            }
        }

        /// <inheritdoc />
        public void LogOff()
        {
            // Whatever the server answers, the finally block ends with Logoff and closes the
            // connection. The status set inside the switch is therefore brief, although each
            // change still raises StatusChanged. For example, a Wrong_Password reply fires
            // WrongPassword and then Logoff.
            try
            {
                LogoffResult response;
                if (_isScanLogin)
                {
                    var request = new V10ClientLogoffRequest()
                    {
                        Name = _accountName,
                        Password = _password,
                        Source = _loginSource
                    };
                    response = LogoffResult.Convert(_clientLeaf.Send(request, 10000));
                    // A null reply changes nothing here. The finally block still sets Logoff.
                    if (response != null)
                    {
                        Logger.WriteLineInfo($@"Flyinsono user {_accountName} logoff status {response.Status}");
                        switch (response.Status)
                        {
                            case LogoffStatus.Successful:
                                Status = FLYINSONOUserLoginStatus.Logoff;
                                break;
                            case LogoffStatus.Wrong_Account:
                                Status = FLYINSONOUserLoginStatus.WrongAccount;
                                break;
                            case LogoffStatus.Wrong_Password:
                                Status = FLYINSONOUserLoginStatus.WrongPassword;
                                break;
                            default:
                                Status = FLYINSONOUserLoginStatus.Unknown;
                                break;
                        }
                    }
                }
                else
                {
                    var request = new ClientLogoffRequest()
                    {
                        Name = _accountName,
                        Password = _password,
                        Source = _loginSource
                    };
                    response = LogoffResult.Convert(_clientLeaf.Send(request, 10000));
                    if (response != null)
                    {
                        Logger.WriteLineInfo($@"Flyinsono user {_accountName} logoff status {response.Status}");
                        switch (response.Status)
                        {
                            case LogoffStatus.Successful:
                                Status = FLYINSONOUserLoginStatus.Logoff;
                                break;
                            case LogoffStatus.Wrong_Account:
                                Status = FLYINSONOUserLoginStatus.WrongAccount;
                                break;
                            case LogoffStatus.Wrong_Password:
                                Status = FLYINSONOUserLoginStatus.WrongPassword;
                                break;
                            default:
                                Status = FLYINSONOUserLoginStatus.Unknown;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Flyinsono user {_accountName} logoff error: {ex}");
                // An exception first raises Unknown, then the finally block moves the status to
                // Logoff.
                Status = FLYINSONOUserLoginStatus.Unknown;
            }
            finally
            {
                // Setting Logoff before CloseLeaf matters. CloseLeaf sees a status other than
                // Logon and does not call back into LogOff.
                Status = FLYINSONOUserLoginStatus.Logoff;
                CloseLeaf();
                // Null-conditional because this block can run at any point.
                _permissionFeatures?.Clear();
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Repeated calls skip CloseLeaf. The first call logs off if the status is still Logon.
            if (!_disposed)
            {
                CloseLeaf();
                _disposed = true;
            }

            GC.SuppressFinalize(this);
        }

        #region private

        /// <summary>
        /// Builds a fresh connection and checker. Any earlier leaf is detached first, so its
        /// messages stop reaching OnMessageArrived.
        /// </summary>
        private void CreateLeaf()
        {
            if (_clientLeaf != null)
            {
                _clientLeaf.MessageArrived -= OnMessageArrived;
                _clientLeaf.Close();
            }

            // Each connection gets a new LeafIdContext and a TCP creator for the stored URL.
            _clientLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.ActiveSender, new TcpCreator(_url), "Flyinsono user connection");
            _clientLeaf.MessageArrived += OnMessageArrived;
            // A failed connect closes the new leaf but keeps it assigned, and the checker below is
            // still started.
            if (!_clientLeaf.Online)
            {
                _clientLeaf.Close();
                Status = FLYINSONOUserLoginStatus.Offline;
            }
            else
            {
                // The account stamp is registered only on a leaf that is online, so every request
                // it sends carries the current account data.
                _clientLeaf.RegisterSetAccountDataMessageFunc(SetAccountDataToMessage);
                Status = FLYINSONOUserLoginStatus.Online;
            }

            // Both callers reach this point with _connectionChecker already null: the constructor,
            // and the offline handler after CloseLeaf. So no earlier checker is left running.
            _connectionChecker = new ConnectionChecker(_clientLeaf, _connectionCheckCycle);
            _connectionChecker.Offlined += ConnectionCheckerOnOfflined;
            _connectionChecker.Start();
        }

        /// <summary>
        /// The order matters. The checker is stopped first, so it cannot fire during teardown. Then
        /// the heartbeat is stopped and a logoff is sent if the status is Logon. LogOff's finally
        /// re-enters this method with the status set to Logoff; that inner call closes the leaf and
        /// sets it to null, so the outer call then finds nothing left to close.
        /// </summary>
        private void CloseLeaf()
        {
            if (_connectionChecker != null)
            {
                _connectionChecker.Offlined -= ConnectionCheckerOnOfflined;
                _connectionChecker.Stop();
                _connectionChecker = null;
            }

            // The keeper reference is not cleared, so a later teardown may call Stop on it again.
            _heartRateKeeper?.Stop();
            if (Status == FLYINSONOUserLoginStatus.Logon)
            {
                LogOff();
            }

            if (_clientLeaf != null)
            {
                _clientLeaf.MessageArrived -= OnMessageArrived;
                _clientLeaf.Close();
                _clientLeaf = null;
            }
        }

        /// <summary>
        /// Runs when the checker reports the link as down. It tears everything down first, marks
        /// the status Offline and clears the permissions, and only then tries to reconnect.
        /// </summary>
        private void ConnectionCheckerOnOfflined(object sender, EventArgs e)
        {
            // If the user was Logon, this sends a logoff over the failing link. Any error there is
            // handled inside LogOff.
            CloseLeaf();
            Status = FLYINSONOUserLoginStatus.Offline;
            _permissionFeatures.Clear();
            if (_disposed)
                return;
            //防止网络问题导致断线后无限重新登陆登出影响体验
            if (_reconnectCounter < 5)
            {
                // The counter grows only when a relogin is actually started. For example, after
                // five drops that each reconnected, a sixth drop only closes the connection and
                // leaves the status Offline.
                Logger.WriteLineWarn("Flyinsono user " + _accountName + " connection check offline");
                if (!string.IsNullOrEmpty(_accountName) && !string.IsNullOrEmpty(_password))
                {
                    // CreateLeaf sets the status to Online or Offline. If the reconnect fails, the
                    // counter stays the same and the new checker can raise Offlined again later.
                    CreateLeaf();
                    if (Status == FLYINSONOUserLoginStatus.Online)
                    {
                        Logger.WriteLineWarn("Flyinsono user " + _accountName + " relogin due to connection check offline");
                        // ReLogin is only a transitional value; Login then sets the final status.
                        Status = FLYINSONOUserLoginStatus.ReLogin;
                        Login();
                        _reconnectCounter++;
                    }
                }
            }
        }

        /// <summary>
        /// Handles only ConnectionReplacedNotification. Any other message that fails to convert is
        /// ignored.
        /// </summary>
        private void OnMessageArrived(object sender, Message e)
        {
            var connectionReplacedNotification = ConnectionReplacedNotification.Convert(e);
            if (connectionReplacedNotification != null)
            {
                HandleConnectionReplacedNotification(connectionReplacedNotification);
            }
        }

        private void HandleConnectionReplacedNotification(ConnectionReplacedNotification connectionReplacedNotification)
        {
            // Only the status changes. The connection, checker and heartbeat keep running.
            Status = FLYINSONOUserLoginStatus.Replaced;
            Logger.WriteLineWarn("Flyinsono user " + _accountName + " login in other device.");
        }

        /// <summary>
        /// Registered with the leaf in CreateLeaf. It attaches the account block to client requests
        /// and passes every other message through unchanged.
        /// </summary>
        private Message SetAccountDataToMessage(Message message)
        {
            if (message is ClientRequestMessage requestMessage)
            {
                // The as-cast cannot fail here, because GetAccountDataMessage always builds a
                // ClientAccountMessage.
                requestMessage.AccountData = GetAccountDataMessage() as ClientAccountMessage;
                return requestMessage;
            }

            return message;
        }

        /// <summary>
        /// Before login the id and session are null, so the null-coalescing operators send empty
        /// strings rather than nulls.
        /// </summary>
        private Message GetAccountDataMessage()
        {
            var message = MessagePool.GetMessage<ClientAccountMessage>();
            message.AccountId = _accountId ?? string.Empty;
            message.AccountName = _accountName ?? string.Empty;
            message.SessionId = _sessionId ?? string.Empty;
            message.Source = _loginSource;
            return message;
        }
        #endregion
    }
}
