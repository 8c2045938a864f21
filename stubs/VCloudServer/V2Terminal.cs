// The stand-in server's answers to the V2 terminal (JSON-RPC on the HTTP port, by interface name): echo, log on with a token per
// logged-on device, the server config with the notification WebSocket's URL, the device, its organization, heart rate, log off
// and the device's answers to a remote connection; notifications pushed to a terminal by name. The other V2 areas answer in
// their own files (partial methods below).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using WingInterfaceLibrary.DTO;
using WingInterfaceLibrary.DTO.Device;
using WingInterfaceLibrary.DTO.Organization;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.Request;
using WingInterfaceLibrary.Request.Device;
using WingInterfaceLibrary.Request.Remote;
using WingInterfaceLibrary.Request.User;
using WingInterfaceLibrary.Result.Device;
using WingInterfaceLibrary.Result.Languge;

namespace VCloudServer
{
    public partial class StandInServer
    {
        /// <summary>The token of each logged-on V2 device, by account name.</summary>
        public ConcurrentDictionary<string, string> V2Tokens { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>Whether the server shows a device's patient data encrypted, by account name.</summary>
        public ConcurrentDictionary<string, bool> EncryptedShow { get; } = new ConcurrentDictionary<string, bool>();

        /// <summary>Each device's last answer to a remote connection (AcceptRemoteConnnectionAsync), by account name.</summary>
        public ConcurrentDictionary<string, ControlDeviceResponseRequest> RemoteConnectionAnswers { get; } =
            new ConcurrentDictionary<string, ControlDeviceResponseRequest>();

        /// <summary>What QueryServerConfigAsync answers; tests may change it (e.g. HeartRateSeconds).</summary>
        public DeviceServerSettingResult V2Config { get; private set; }

        /// <summary>The answers of the HTTP port, one partial method an area (each in its own file).</summary>
        private void AddV2Handlers()
        {
            AddV2TerminalHandlers();
            AddV2RemedicalHandlers();
            AddV2LiveHandlers();
            AddV2AfterSalesHandlers();
            AddV2ConsultationHandlers();
            AddV2HostHelperHandlers();
        }

        partial void AddV2RemedicalHandlers();

        partial void AddV2LiveHandlers();

        partial void AddV2AfterSalesHandlers();

        partial void AddV2ConsultationHandlers();

        /// <summary>The account whose device holds this token; an RPC error (invalid params) otherwise.</summary>
        public Account V2Account(string token)
        {
            var name = V2Tokens.FirstOrDefault(t => token != null && t.Value == token).Key;
            return name != null && Accounts.TryGetValue(name, out var account) ? account : throw new RpcError(-32602, "invalid token");
        }

        /// <summary>The code under which V2 names an organization.</summary>
        public static string OrganizationCode(string organization)
        {
            return organization == null ? null : Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(organization))).Substring(0, 12);
        }

        private void AddV2TerminalHandlers()
        {
            V2Config = new DeviceServerSettingResult { NotificationUrl = $"ws://127.0.0.1:{Http.Port}/notification/{{0}}" };
            Http.Rpc<object>(nameof(IAlsarenServerService), "EchoAsync", _ => new EchoResult { Code = 0 });
            Http.Rpc<ConnectRequest>(nameof(IConnectService), "ConnectAsync", request =>
            {
                if (!Accounts.TryGetValue(request.Name ?? "", out var account))
                {
                    throw new RpcError(2035, "wrong account");
                }
                // A device whose password is not user-defined sends none: it is known by its name.
                if (!string.IsNullOrEmpty(request.Password) && request.Password != account.Password)
                {
                    throw new RpcError(2036, "wrong password");
                }
                account.DeviceInfo = $"{request.DeviceModel} {request.DeviceUniqueCode} {request.SoftwareVersion}";
                return new ConnectResult { UniqueCode = account.UniqueId, Token = V2Tokens[account.Name] = Guid.NewGuid().ToString("N") };
            });
            Http.Rpc<TokenRequest>(nameof(IDeviceService), "QueryServerConfigAsync", request =>
            {
                V2Account(request.Token);
                return V2Config;
            });
            Http.Rpc<TokenRequest>(nameof(IConnectService), "GetDeviceByTokenAsync", request =>
            {
                var account = V2Account(request.Token);
                return new CacheDeviceDTO
                {
                    DeviceCode = account.Id, IsEncryptedShow = EncryptedShow.TryGetValue(account.Name, out var shown) && shown,
                    OrganizationCode = OrganizationCode(account.Organization)
                };
            });
            Http.Rpc<SetDeviceIsEncryptedShowRequest>(nameof(IConnectService), "SetDeviceIsEncryptedShowAsync", request =>
            {
                EncryptedShow[V2Account(request.Token).Name] = request.IsEncryptedShow;
                return true;
            });
            Http.Rpc<TokenRequest>(nameof(IDeviceService), "HeartRateAsync", request =>
            {
                V2Account(request.Token).LastHeartRate = DateTime.Now;
                return true;
            });
            Http.Rpc<TokenRequest>(nameof(IConnectService), "DisConnectAsync", request => V2Tokens.TryRemove(V2Account(request.Token).Name, out _));
            Http.Rpc<GetOrganizationByCodeRequest>(nameof(IOrganizationService), "GetOrganizationByCodeAsync", request =>
            {
                V2Account(request.Token);
                var name = Organizations.Keys.FirstOrDefault(o => OrganizationCode(o) == request.OrganizationCode);
                return name == null ? null : new OrganizationDTO { OrganizationName = name };
            });
            Func<ControlDeviceResponseRequest, object> answer = request =>
            {
                RemoteConnectionAnswers[V2Account(request.Token).Name] = request;
                return true;
            };
            Http.Rpc(nameof(IDeviceService), "AcceptRemoteConnnectionAsync", answer);
            Http.Rpc(nameof(ILiveConsultationService), "AcceptRemoteConnnectionAsync", answer);
        }

        /// <summary>Pushes a notification to the V2 terminal of this account over its notification WebSocket; false when none is open.</summary>
        public bool PushV2(string terminalName, NotificationEnum.NotificationTypeEnum type, object notification)
        {
            return V2Tokens.TryGetValue(terminalName, out var token) && Http.Push(token, type, notification);
        }

        /// <summary>The console's form: the notification type by name, its fields as JSON.</summary>
        public bool PushV2(string terminalName, string type, string json)
        {
            return Enum.TryParse<NotificationEnum.NotificationTypeEnum>(type, out var value) && PushV2(terminalName, value, JsonNode.Parse(json));
        }
    }
}
