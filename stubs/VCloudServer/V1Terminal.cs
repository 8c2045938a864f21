// The stand-in server's answers to the V1 terminal: log on and off, registration, organization, device info, heart rate,
// storage authorization; a second log on of an account replaces the first connection.
using System;
using System.Linq;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages;
using Alsaren.vCloud.Protocol.Messages.Client.AssignTerminal;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Client.Login;
using Alsaren.vCloud.Protocol.Messages.Client.Storage;
using Alsaren.vCloud.Protocol.Messages.Login;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Protocol.Messages.Terminal.Login;

namespace VCloudServer
{
    public partial class StandInServer
    {
        private static ResultMessage Result(bool ok) => new ResultMessage { ResultCode = ok ? 0 : 1 };

        /// <summary>The account a request's account data names, when its session is the current one.</summary>
        public Account LoggedOn(ClientRequestMessage request)
        {
            var data = request.AccountData;
            return data != null && Accounts.TryGetValue(data.AccountName ?? "", out var account) && account.SessionId != null
                && account.SessionId == data.SessionId ? account : null;
        }

        private void AddTerminalHandlers()
        {
            V1.Handle<NewTerminalLoginRequest4>((session, request) =>
            {
                if (!Accounts.TryGetValue(request.Name ?? "", out var account))
                {
                    return new NewTerminalLoginResult4 { Status = LoginStatus.WrongAccount };
                }
                if (account.Password != request.Password)
                {
                    return new NewTerminalLoginResult4 { Status = LoginStatus.WrongPassword };
                }
                foreach (var other in V1.SessionsOf(account.Name).Where(s => s != session).ToList())
                {
                    other.Account = null;
                    other.Push(new ConnectionReplacedNotification());
                }
                session.Account = account.Name;
                account.SessionId = Guid.NewGuid().ToString("N");
                return new NewTerminalLoginResult4
                {
                    Status = LoginStatus.OK, AccountId = account.Id, AccountSessionId = account.SessionId, TerminalUniqueId = account.UniqueId
                };
            });
            V1.Handle<AddTerminalAccountRequest>((session, request) =>
            {
                if (string.IsNullOrEmpty(request.OrganizationName) || string.IsNullOrEmpty(request.TerminalName) || Accounts.ContainsKey(request.TerminalName))
                {
                    return Result(false);
                }
                AddAccount(request.TerminalName, request.TerminalPassword, request.OrganizationName);
                return Result(true);
            });
            V1.Handle<ChangeTerminalDeviceInfoRequest>((session, request) =>
            {
                var account = LoggedOn(request);
                if (account != null)
                {
                    account.DeviceInfo = $"{request.TerminalMode} {request.SerialNumber} {request.SoftwareVersion}";
                }
                return new ChangeTerminalDeviceInfoResult { IsSuccess = account != null, Msg = account == null ? "not logged on" : "" };
            });
            V1.Handle<ChangeTerminalDeviceInfoRequest1>((session, request) =>
            {
                var account = LoggedOn(request);
                if (account != null)
                {
                    account.DeviceInfo = $"{request.TerminalMode} {request.SerialNumber} {request.SoftwareVersion} {request.SonopostVerson}";
                }
                return new ChangeTerminalDeviceInfoResult { IsSuccess = account != null };
            });
            V1.Handle<HeartRateRequest>((session, request) =>
            {
                var account = Accounts.Values.FirstOrDefault(a => a.SessionId != null && a.SessionId == request.AccountSessionId);
                if (account != null)
                {
                    account.LastHeartRate = DateTime.Now;
                }
                return Result(account != null);
            });
            V1.Handle<FindOrganizationByKeyWordRequest>((session, request) => new FindOrganizationInfosResult
            {
                OrganizationInfos = Organizations.Keys.Where(o => o.Contains(request.KeyWord ?? "")).OrderBy(o => o)
                    .Select(o => new OrganizationInfoMessage { Name = o }).ToList()
            });
            V1.Handle<UpdateTerminalOrganizationNameRequest>((session, request) =>
            {
                if (!Accounts.TryGetValue(request.TerminalName ?? "", out var account) || string.IsNullOrEmpty(request.OrganizationName)
                    || !request.IsCreateNewOrganization && !Organizations.ContainsKey(request.OrganizationName))
                {
                    return Result(false);
                }
                Organizations[request.OrganizationName] = true;
                account.Organization = request.OrganizationName;
                return Result(true);
            });
            V1.Handle<FindTerminalByNameRequest>((session, request) => Accounts.TryGetValue(request.TerminalName ?? "", out var account)
                ? new FindTerminalByNameResult { Termianl = new TerminalInfoMessage { Name = account.Name, OrganizationName = account.Organization } }
                : Result(false));
            V1.Handle<StopPushStreamResult>((session, request) => Result(true));
            V1.Handle<NewTerminalLogoffRequest>((session, request) =>
            {
                if (!Accounts.TryGetValue(request.Name ?? "", out var account))
                {
                    return new LogoffResult { Status = LogoffStatus.WrongAccount };
                }
                if (account.Password != request.Password)
                {
                    return new LogoffResult { Status = LogoffStatus.WrongPassword };
                }
                account.SessionId = null;
                session.Account = null;
                return new LogoffResult { Status = LogoffStatus.OK };
            });
            V1.Handle<GetAuthorizationRequest>((session, request) => new GetAuthorizationResult
            {
                Authorization = LoggedOn(request) != null ? Authorization(request.FileName) : string.Empty
            });
        }

        /// <summary>Pushes a notification, named by its class name and given as JSON, to the terminal's connections.</summary>
        public bool Push(string terminalName, string type, string json)
        {
            var messageType = MessageTags.Find(type) ?? typeof(Message).Assembly.GetTypes().FirstOrDefault(t => t.Name == type && typeof(Message).IsAssignableFrom(t));
            var sessions = V1.SessionsOf(terminalName).ToList();
            if (messageType == null || sessions.Count == 0)
            {
                return false;
            }
            foreach (var session in sessions)
            {
                session.Push((Message)Newtonsoft.Json.JsonConvert.DeserializeObject(json, messageType));
            }
            return true;
        }
    }
}
