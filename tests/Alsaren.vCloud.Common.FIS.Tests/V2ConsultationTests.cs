using System.Linq;
using Alsaren.vCloud.Common.FIS.Consultation;
using Alsaren.vCloud.Protocol.Infrastructures;
using VCloudServer;
using WingInterfaceLibrary.Enum;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    [Collection("server")]
    public class V2ConsultationTests
    {
        private readonly ServerFixture _fixture;

        public V2ConsultationTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>A device with the consultation feature, where the doctor of the name (an account too) has logged on.</summary>
        private (IvCloudTerminalV2, IConsultationV2, string Token) Open(string device, string doctor)
        {
            _fixture.Server.AddAccount(device, "pw", "Clinic C");
            _fixture.Server.AddAccount(doctor, "pw", "Clinic C");
            var terminal = new vCloudTerminalBuilderV2().Connect(_fixture.V2ConnectionInfo(device, "pw", TerminalFeatureType.Consultation), false, false, "", "");
            var consultation = terminal.GetFeature<IConsultationV2>(TerminalFeatureType.Consultation);
            var token = _fixture.Server.DoctorToken(doctor);
            Assert.Equal(_fixture.Server.Accounts[doctor].Id, consultation.GetUserInfo(token));
            return (terminal, consultation, token);
        }

        private static LiveConsultationRequestDTO Request(V2Consultation c, string token = null, bool invite = false, bool join = false)
        {
            return new LiveConsultationRequestDTO { ConsultationCode = c.Code, Token = token, IsInvite = invite, IsJoin = join };
        }

        [Fact]
        public void StartsAsInviterAccepterAndJoinerWithVideoAndHeartRate()
        {
            var server = _fixture.Server;
            server.ConsultationProtocol = TransactionStatusEnum.TransactionInit;
            server.LiveConsultationRateSeconds = 1;
            var (t1, inviter, tokenA) = Open("v2c-dev1", "v2c-docA");
            var (t2, accepter, tokenB) = Open("v2c-dev2", "v2c-docB");
            var (t3, joiner, tokenC) = Open("v2c-dev3", "v2c-docC");
            var c = server.AddConsultation("v2c-dev1", "Patient One", "v2c-docA", "v2c-docB", "v2c-docC");
            c.BoardDatas.Add("{\"u_Id\":\"web-1\",\"l_Id\":\"1\",\"color\":\"255\",\"points\":\"00100020\",\"isClear\":\"false\"}");
            Assert.Null(inviter.GetUserInfo("no-token"));
            inviter.GetUserInfo(tokenA);
            ConsultationInfo started = null;
            InteractiveBoardInfo board = null;
            int local = 0, remote = 0;
            inviter.ConsultationRequestArrived += (s, e) => started = e;
            inviter.ConsultationLocalVideoFrameArrived += (s, e) => local++;
            accepter.ConsultationRemoteVideoFrameArrived += (s, e) => remote++;
            joiner.InteractiveBoardInfoArrived += (s, e) => board = e;

            Assert.True(inviter.StartLiveConsultationFromFlutter(Request(c, invite: true), "cam-A", "mic-A", "spk-A").IsSuccess);
            Assert.Equal(c.Code, started.ConsultationId);
            Assert.Equal(LiveProtocol.Rtc, started.LiveProtocol);
            Assert.Equal("Patient One", started.PatientInfo.PatientScanInfo.LastName);
            Assert.Equal("US-1", started.TerminalInfo.Model);
            Assert.True(accepter.StartLiveConsultationFromFlutter(Request(c, tokenB), "cam-B", "mic-B", "spk-B").IsSuccess);
            Assert.True(joiner.StartLiveConsultationFromFlutter(Request(c, join: true), "cam-C", "mic-C", "spk-C").IsSuccess);
            Assert.Equal("web-1", board.SubscriberId);
            Assert.True(ServerFixture.WaitFor(() => local > 0 && remote > 0, 10));
            Assert.True(ServerFixture.WaitFor(() => c.HeartRates.Count == 3, 10));

            Assert.Equal(852, inviter.StartLiveConsultationFromFlutter(Request(c, invite: true), "cam-A", "mic-A", "spk-A").ErrorCode);
            Assert.Equal(861, inviter.StartLiveConsultationFromFlutter(Request(c, join: true), "cam-A", "mic-A", "spk-A").ErrorCode);
            t1.Disconnect();
            t2.Disconnect();
            t3.Disconnect();
            Assert.Empty(c.InLive);
        }

        [Fact]
        public void HangupStopsVideoAndANextConsultationStartsItAgain()
        {
            var server = _fixture.Server;
            server.ConsultationProtocol = TransactionStatusEnum.TransactionFinished;
            server.LiveConsultationRateSeconds = 1;
            var (terminal, consultation, _) = Open("v2c-dev4", "v2c-docD");
            var c1 = server.AddConsultation("v2c-dev4", "Patient Two", "v2c-docD");
            var c2 = server.AddConsultation("v2c-dev4", "Patient Three", "v2c-docD");
            var local = 0;
            ConsultationDisconnectedType? disconnected = null;
            consultation.ConsultationLocalVideoFrameArrived += (s, e) => local++;
            consultation.ConsultationDisconnected += (s, e) => disconnected = e;

            Assert.True(consultation.StartLiveConsultationFromFlutter(Request(c1, invite: true), "cam-D", "mic-D", "spk-D").IsSuccess);
            Assert.True(ServerFixture.WaitFor(() => local > 0 && c1.HeartRates.Count == 1, 10));
            Assert.True(consultation.HangupLiveConsultationFromFlutter(true).IsSuccess);
            Assert.Equal(ConsultationDisconnectedType.HangUpBySelf, disconnected);
            Assert.Empty(c1.InLive);
            local = 0;
            Assert.False(ServerFixture.WaitFor(() => local > 0, 1));

            Assert.True(consultation.StartLiveConsultationFromFlutter(Request(c2, invite: true), "cam-D", "mic-D", "spk-D").IsSuccess);
            Assert.True(ServerFixture.WaitFor(() => local > 0 && c2.HeartRates.Count == 1, 10));
            terminal.Disconnect();
        }
    }
}
