// Stands in for the login and account messages of Alsaren.vCloud.Protocol.Messages (the vCloud protocol library, not served by
// any registry): the fields that the SDK sends and reads.
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Common;

namespace Alsaren.vCloud.Protocol.Messages.Login
{
    public class ConnectionReplacedNotification : Message<ConnectionReplacedNotification>
    {
    }

    public class LogoffResult : Message<LogoffResult>
    {
        public LogoffStatus Status { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.Login
{
    public class HeartRateRequest : ClientRequestMessage<HeartRateRequest>
    {
        public string AccountSessionId { get; set; }
    }

    public class ClientLoginRequest2 : ClientRequestMessage<ClientLoginRequest2>
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public string ClientId { get; set; }

        public LoginSource Source { get; set; }

        public bool Force { get; set; }

        public LoginType Type { get; set; }

        public string ClientVersion { get; set; }
    }

    /// <summary>The login of a scanned QR code; same fields as ClientLoginRequest2.</summary>
    public class V10LoginRequest : ClientRequestMessage<V10LoginRequest>
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public string ClientId { get; set; }

        public LoginSource Source { get; set; }

        public bool Force { get; set; }

        public LoginType Type { get; set; }

        public string ClientVersion { get; set; }
    }

    public class LoginResult2 : Message<LoginResult2>
    {
        public LoginStatus Status { get; set; }

        public string AccountId { get; set; }

        public string AccountSessionId { get; set; }
    }

    public class ClientLogoffRequest : ClientRequestMessage<ClientLogoffRequest>
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public LoginSource Source { get; set; }
    }

    public class V10ClientLogoffRequest : ClientRequestMessage<V10ClientLogoffRequest>
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public LoginSource Source { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.Account
{
    /// <summary>The doctor's title in the account details (not the meeting role of FIS.Consultation).</summary>
    public enum ConsultationRoleType
    {
        主治医师
    }

    public class GetAccountDetailInfoRequest8 : ClientRequestMessage<GetAccountDetailInfoRequest8>
    {
        public string AccountId { get; set; }
    }

    public class GetAccountDetailInfoSuccess8 : Message<GetAccountDetailInfoSuccess8>
    {
        public string FullName { get; set; }

        public string NickName { get; set; }

        public HospitalInfoMessage HospitalMessage { get; set; }

        public ConsultationRoleType ConsultationRoleType { get; set; }

        public List<AssignedFeatureMessage> AssignedFeatures { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Admin.RemoteDiagnosis
{
    public class GetReportEditorRequest : ClientRequestMessage<GetReportEditorRequest>
    {
        public string HospitalId { get; set; }
    }

    public class GetReportEditorResult : Message<GetReportEditorResult>
    {
        public UserInfoMessage UserInfo { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.AssignTermianl
{
    /// <summary>Pushed to the connection whose Id was scanned; UserName and Password are DES-encrypted (DesBuilder).</summary>
    public class QRLoginNotification : Message<QRLoginNotification>
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
