// Stands in for the messages of Alsaren.vCloud.Protocol (the vCloud protocol library, not served by any registry) that the
// host's helpers send on a leaf that has not logged on: the terminal tester's account check and the connection self-test's
// items (server connection, Remedical storage, live push).
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using vCloud.Server.ServerProtocol.Live;

namespace Alsaren.vCloud.Protocol.Infrastructures
{
    public enum AuthenticateStatus
    {
        Successful,
        AccountError,
        PasswordError
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Login
{
    public class AuthenticateAccountRequest : ClientRequestMessage<AuthenticateAccountRequest>
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public LoginType Type { get; set; }
    }

    public class AuthenticateAccountResult : Message<AuthenticateAccountResult>
    {
        public AuthenticateStatus Status { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Terminal
{
    public class TerminalConnectionTestRequest : ClientRequestMessage<TerminalConnectionTestRequest>
    {
        public string TerminalName { get; set; }
    }

    /// <summary>The lowest US software version ("a.b.c") the server works with.</summary>
    public class TerminalConnectionTestResult : Message<TerminalConnectionTestResult>
    {
        public string RequriedUsVersion { get; set; }
    }

    public class TerminalConnectionTestRequest1 : ClientRequestMessage<TerminalConnectionTestRequest1>
    {
        public string TerminalName { get; set; }
    }

    public class TerminalConnectionTestResult1 : Message<TerminalConnectionTestResult1>
    {
        public ServerNetWork ServerNetWork { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Terminal.Remedical
{
    public class GetTerminalDataTargetUrlRequest : ClientRequestMessage<GetTerminalDataTargetUrlRequest>
    {
    }

    /// <summary>ServerUrl: "host[:port]" of the server that takes the terminal's data.</summary>
    public class GetTerminalDataTargetUrlResult : Message<GetTerminalDataTargetUrlResult>
    {
        public string ServerUrl { get; set; }
    }

    public class GetTerminalvCloudStorageInfoRequest : ClientRequestMessage<GetTerminalvCloudStorageInfoRequest>
    {
        public string TerminalVersion { get; set; }
    }

    public class GetTerminalvCloudStorageInfoResult : Message<GetTerminalvCloudStorageInfoResult>
    {
        public string StorageServerUrl { get; set; }

        public StorageType StorageType { get; set; }

        public string CloudConfig { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Live
{
    public class GetLiveServiceTestUrlRequest : ClientRequestMessage<GetLiveServiceTestUrlRequest>
    {
        public string TerminalName { get; set; }
    }

    /// <summary>LiveServiceUrl: the RTMP URL a test push goes to.</summary>
    public class GetLiveServiceTestUrlResult : Message<GetLiveServiceTestUrlResult>
    {
        public string LiveServiceUrl { get; set; }
    }

    public class GetvCloudLiveRoomSignRequest : ClientRequestMessage<GetvCloudLiveRoomSignRequest>
    {
        public string RoomId { get; set; }

        public string TerminalVersion { get; set; }
    }

    public class GetvCloudLiveRoomSignResult : Message<GetvCloudLiveRoomSignResult>
    {
        public string UserSign { get; set; }

        public int AppId { get; set; }

        public int IntegerRoomId { get; set; }
    }
}
