// The stand-in server's answers to the host's helpers, on a connection that has not logged on: the terminal tester's account
// check and the connection self-test (server connection and the US version it requires, where terminal data and Remedical
// storage go, the live push test), on the V1 port and over JSON-RPC (storage test URL, live room).
using System;
using System.Threading;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Live;
using Alsaren.vCloud.Protocol.Messages.Login;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;
using vCloud.Server.ServerProtocol.Live;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.Request.Device;
using WingInterfaceLibrary.Request.Storage;
using WingInterfaceLibrary.Result.Device;

namespace VCloudServer
{
    public partial class StandInServer
    {
        /// <summary>The lowest US software version ("a.b.c") the server works with.</summary>
        public string RequiredUsVersion { get; set; } = "1.0.0";

        /// <summary>The server's network: it listens on 127.0.0.1 only, a private one (a test then pushes to its live service).</summary>
        public ServerNetWork Network { get; set; } = ServerNetWork.Private;

        partial void AddHostHelperHandlers();

        partial void AddHostHelperHandlers()
        {
            V1.Handle<AuthenticateAccountRequest>((session, request) => new AuthenticateAccountResult
            {
                Status = !Accounts.TryGetValue(request.Name ?? "", out var account) ? AuthenticateStatus.AccountError
                    : account.Password != request.Password ? AuthenticateStatus.PasswordError : AuthenticateStatus.Successful
            });
            V1.Handle<TerminalConnectionTestRequest>((session, request) => new TerminalConnectionTestResult { RequriedUsVersion = RequiredUsVersion });
            V1.Handle<TerminalConnectionTestRequest1>((session, request) => new TerminalConnectionTestResult1 { ServerNetWork = Network });
            V1.Handle<GetTerminalDataTargetUrlRequest>((session, request) => new GetTerminalDataTargetUrlResult { ServerUrl = V1Url });
            V1.Handle<GetTerminalvCloudStorageInfoRequest>((session, request) => new GetTerminalvCloudStorageInfoResult
            {
                StorageServerUrl = Http.BaseUrl + "/storage", StorageType = StorageType.Local
            });
            V1.Handle<GetLiveServiceTestUrlRequest>((session, request) => new GetLiveServiceTestUrlResult
            {
                LiveServiceUrl = $"rtmp://127.0.0.1/live/test_{Uri.EscapeDataString(request.TerminalName ?? "")}"
            });
            V1.Handle<GetvCloudLiveRoomSignRequest>((session, request) => new GetvCloudLiveRoomSignResult
            {
                UserSign = LiveSign(request.RoomId), AppId = LiveAppId, IntegerRoomId = Interlocked.Increment(ref _lastRoomId)
            });
        }

        partial void AddV2HostHelperHandlers();

        partial void AddV2HostHelperHandlers()
        {
            Http.Rpc<CheckStorageRequest>(nameof(IStorageService), "GetStorageTestUrlAsync", request => new WingInterfaceLibrary.DTO.Storage.StorageServiceSettingDTO
            {
                StorageUrl = Http.StorageUrl(request.FileName), ContentType = "application/octet-stream", Authorization = Authorization(request.FileName)
            });
            Http.Rpc<CreateLiveRoomInfoRequest>(nameof(IDeviceService), "CreateLiveRoomInfoAsync", request =>
            {
                var userCode = $"{request.DeviceUniqueCode}_{Guid.NewGuid():N}";
                return new CreateLiveRoomInfoResult
                {
                    LiveProtocol = V2Config.LiveProtocolType, RoomNo = Interlocked.Increment(ref _lastRoomId), AppId = LiveAppId, UserCode = userCode,
                    UserSign = LiveSign(userCode), LiveData = new LiveData { RtmpPushUrl = $"rtmp://127.0.0.1/live/{userCode}" }
                };
            });
        }
    }
}
