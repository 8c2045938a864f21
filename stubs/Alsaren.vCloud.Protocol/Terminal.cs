// Stands in for the terminal messages of Alsaren.vCloud.Protocol (the vCloud protocol library, not served by any registry)
// that the V1 terminal sends and reads: log on and off, registration, organization, device info, storage authorization.
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages;

namespace Alsaren.vCloud.Protocol.Infrastructures
{
    public enum SonopostVersonEnum
    {
        CLASSIC
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Terminal.Login
{
    public class NewTerminalLoginRequest4 : ClientRequestMessage<NewTerminalLoginRequest4>
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public bool SupportLive { get; set; }

        public string ClientId { get; set; }

        public bool IsUserDefinedAccount { get; set; }

        public LoginSource Source { get; set; }

        public string TerminalVersion { get; set; }
    }

    public class NewTerminalLoginResult4 : Message<NewTerminalLoginResult4>
    {
        public LoginStatus Status { get; set; }

        public string AccountId { get; set; }

        public string AccountSessionId { get; set; }

        public string TerminalUniqueId { get; set; }
    }

    public class NewTerminalLogoffRequest : ClientRequestMessage<NewTerminalLogoffRequest>
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public LoginSource Source { get; set; }

        public bool IsUserDefinedAccount { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Terminal
{
    public class ChangeTerminalDeviceInfoRequest : ClientRequestMessage<ChangeTerminalDeviceInfoRequest>
    {
        public string TerminalId { get; set; }

        public string SerialNumber { get; set; }

        public string TerminalMode { get; set; }

        public string TerminalCPU { get; set; }

        public string TerminalOS { get; set; }

        public string SoftwareVersion { get; set; }

        public bool IsSonopost { get; set; }

        public string Capability { get; set; }
    }

    public class ChangeTerminalDeviceInfoRequest1 : ChangeTerminalDeviceInfoRequest
    {
        public SonopostVersonEnum SonopostVerson { get; set; }
    }

    public class ChangeTerminalDeviceInfoResult : Message<ChangeTerminalDeviceInfoResult>
    {
        public bool IsSuccess { get; set; }

        public string Msg { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.AssignTerminal
{
    public class AddTerminalAccountRequest : ClientRequestMessage<AddTerminalAccountRequest>
    {
        public string TerminalName { get; set; }

        public string TerminalModel { get; set; }

        public string TerminalPassword { get; set; }

        public string OrganizationName { get; set; }

        public bool IsLive { get; set; }
    }

    public class UpdateTerminalOrganizationNameRequest : ClientRequestMessage<UpdateTerminalOrganizationNameRequest>
    {
        public string TerminalName { get; set; }

        public string OrganizationName { get; set; }

        public bool IsCreateNewOrganization { get; set; }
    }

    public class FindTerminalByNameRequest : ClientRequestMessage<FindTerminalByNameRequest>
    {
        public string TerminalName { get; set; }
    }

    public class TerminalInfoMessage
    {
        public string Name { get; set; }

        public string OrganizationName { get; set; }
    }

    public class FindTerminalByNameResult : Message<FindTerminalByNameResult>
    {
        public TerminalInfoMessage Termianl { get; set; }
    }

    public class FindOrganizationByKeyWordRequest : ClientRequestMessage<FindOrganizationByKeyWordRequest>
    {
        public string KeyWord { get; set; }
    }

    public class OrganizationInfoMessage
    {
        public string Name { get; set; }
    }

    public class FindOrganizationInfosResult : Message<FindOrganizationInfosResult>
    {
        public List<OrganizationInfoMessage> OrganizationInfos { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.Live
{
    /// <summary>Sent by the terminal on log off: it pushes no stream any more.</summary>
    public class StopPushStreamResult : ClientRequestMessage<StopPushStreamResult>
    {
        public string TerminalId { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.Storage
{
    public class GetAuthorizationRequest : ClientRequestMessage<GetAuthorizationRequest>
    {
        public string FileName { get; set; }
    }

    public class GetAuthorizationResult : Message<GetAuthorizationResult>
    {
        public string Authorization { get; set; }
    }
}
