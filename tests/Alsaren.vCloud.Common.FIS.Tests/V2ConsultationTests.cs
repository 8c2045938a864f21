/*
 * Exercises the consultation feature of V2 terminals against the server held by the shared
 * fixture. Each test first sets server-wide settings (the consultation protocol and the heart-rate
 * interval), then Open registers a device and a doctor account, connects the device with only the
 * consultation feature and logs the doctor on with a token issued by the server. Consultations are
 * created on the server and handed to the feature through Request, which passes their code
 * together with the token and the invite and join flags. Handlers attached before each call store
 * the feature's events in local variables, and the server's record of the consultation (heart
 * rates, members in live) is checked afterwards. Each test ends by disconnecting its terminals,
 * after which the consultation is expected to have nobody in live.
 */
using System.Collections.Generic;
using System.Linq;
using Alsaren.vCloud.Common.FIS.Consultation;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Protocol.Infrastructures;
using VCloudServer;
using WingInterfaceLibrary.Enum;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    /// <summary>
    /// xUnit runs classes of the same named collection one after another and hands them the same
    /// fixture, which matters because these tests change server-wide settings such as
    /// ConsultationProtocol.
    /// </summary>
    [Collection("server")]
    public class V2ConsultationTests
    {
        /// <summary>
        /// Gives access to the shared server and to the helpers that connect terminals and wait on
        /// conditions.
        /// </summary>
        private readonly ServerFixture _fixture;

        public V2ConsultationTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>A device with the consultation feature, where the doctor of the name (an account too) has logged on.</summary>
        private (IvCloudTerminalV2, IConsultationV2, string Token) Open(string device, string doctor)
        {
            // The device and the doctor both get an account in the same clinic; the device name
            // must differ between tests because the server outlives each test.
            _fixture.Server.AddAccount(device, "pw", "Clinic C");
            _fixture.Server.AddAccount(doctor, "pw", "Clinic C");
            var terminal = _fixture.ConnectV2(_fixture.V2ConnectionInfo(device, "pw", TerminalFeatureType.Consultation));
            var consultation = terminal.GetFeature<IConsultationV2>(TerminalFeatureType.Consultation);
            var token = _fixture.Server.DoctorToken(doctor);
            // The log-on is checked by the id it returns: the doctor's account id on the server,
            // not the device's.
            Assert.Equal(_fixture.Server.Accounts[doctor].Id, consultation.GetUserInfo(token));
            return (terminal, consultation, token);
        }

        /// <summary>
        /// Only the code is taken from the consultation. Request(c, tokenB) gives IsInvite and
        /// IsJoin false with a token, which is the accepter's case; Request(c, invite: true) leaves
        /// Token null.
        /// </summary>
        private static LiveConsultationRequestDTO Request(V2Consultation c, string token = null, bool invite = false, bool join = false)
        {
            return new LiveConsultationRequestDTO { ConsultationCode = c.Code, Token = token, IsInvite = invite, IsJoin = join };
        }

        [Fact]
        public void StartsAsInviterAccepterAndJoinerWithVideoAndHeartRate()
        {
            var server = _fixture.Server;
            // Set per test because the server is shared; with this value the started consultation
            // is expected to report the Rtc live protocol below.
            server.ConsultationProtocol = TransactionStatusEnum.TransactionInit;
            // A one-second interval keeps the heart-rate waits below well inside their limits.
            server.LiveConsultationRateSeconds = 1;
            var (t1, inviter, tokenA) = Open("v2c-dev1", "v2c-docA");
            var (t2, accepter, tokenB) = Open("v2c-dev2", "v2c-docB");
            var (t3, joiner, tokenC) = Open("v2c-dev3", "v2c-docC");
            // The consultation belongs to the first device and lists all three doctors, so each of
            // the three terminals may take part.
            var c = server.AddConsultation("v2c-dev1", "Patient One", "v2c-docA", "v2c-docB", "v2c-docC");
            // A stroke already on the server's board, so that a terminal joining later receives
            // it; its u_Id reappears below as the board's SubscriberId.
            c.BoardDatas.Add("{\"u_Id\":\"web-1\",\"l_Id\":\"1\",\"color\":\"255\",\"points\":\"00100020\",\"isClear\":\"false\"}");
            // An unknown token gives null rather than an id.
            Assert.Null(inviter.GetUserInfo("no-token"));
            // Repeats the lookup with the valid token after the failed one; its result is not
            // checked.
            inviter.GetUserInfo(tokenA);
            ConsultationInfo started = null;
            InteractiveBoardInfo board = null;
            int local = 0, remote = 0;
            // All handlers are attached before the starts because the assertions read their values
            // right after each call returns.
            inviter.ConsultationRequestArrived += (s, e) => started = e;
            inviter.ConsultationLocalVideoFrameArrived += (s, e) => local++;
            accepter.ConsultationRemoteVideoFrameArrived += (s, e) => remote++;
            joiner.InteractiveBoardInfoArrived += (s, e) => board = e;

            // The inviter's start raises ConsultationRequestArrived before returning, carrying the
            // consultation code, the Rtc protocol, the patient's name and the terminal model.
            Assert.True(inviter.StartLiveConsultationFromFlutter(Request(c, invite: true), "cam-A", "mic-A", "spk-A").IsSuccess);
            Assert.Equal(c.Code, started.ConsultationId);
            Assert.Equal(LiveProtocol.Rtc, started.LiveProtocol);
            Assert.Equal("Patient One", started.PatientInfo.PatientScanInfo.LastName);
            Assert.Equal("US-1", started.TerminalInfo.Model);
            // The accepter passes its doctor's token and neither flag.
            Assert.True(accepter.StartLiveConsultationFromFlutter(Request(c, tokenB), "cam-B", "mic-B", "spk-B").IsSuccess);
            // The joiner receives the board stroke added above, so its board info names that
            // stroke's user as subscriber.
            Assert.True(joiner.StartLiveConsultationFromFlutter(Request(c, join: true), "cam-C", "mic-C", "spk-C").IsSuccess);
            Assert.Equal("web-1", board.SubscriberId);
            // Video needs time: the inviter must see its own frames and the accepter remote
            // frames.
            Assert.True(ServerFixture.WaitFor(() => local > 0 && remote > 0, 10));
            // With three terminals in live, the wait expects the consultation's heart-rate list to
            // reach exactly three entries.
            Assert.True(ServerFixture.WaitFor(() => c.HeartRates.Count == 3, 10));

            // Starting again while already in live fails, and the test pins the error codes for
            // the invite and the join case.
            Assert.Equal(852, inviter.StartLiveConsultationFromFlutter(Request(c, invite: true), "cam-A", "mic-A", "spk-A").ErrorCode);
            Assert.Equal(861, inviter.StartLiveConsultationFromFlutter(Request(c, join: true), "cam-A", "mic-A", "spk-A").ErrorCode);
            t1.Disconnect();
            t2.Disconnect();
            t3.Disconnect();
            // Disconnecting the three terminals removes every member from the live.
            Assert.Empty(c.InLive);
        }

        [Fact]
        public void HangupStopsVideoAndANextConsultationStartsItAgain()
        {
            var server = _fixture.Server;
            // The other protocol value, showing that starting, hanging up and restarting do not
            // depend on it.
            server.ConsultationProtocol = TransactionStatusEnum.TransactionFinished;
            server.LiveConsultationRateSeconds = 1;
            var (terminal, consultation, _) = Open("v2c-dev4", "v2c-docD");
            // Two consultations for the same device and doctor, used one after the other.
            var c1 = server.AddConsultation("v2c-dev4", "Patient Two", "v2c-docD");
            var c2 = server.AddConsultation("v2c-dev4", "Patient Three", "v2c-docD");
            var local = 0;
            ConsultationDisconnectedType? disconnected = null;
            consultation.ConsultationLocalVideoFrameArrived += (s, e) => local++;
            consultation.ConsultationDisconnected += (s, e) => disconnected = e;

            Assert.True(consultation.StartLiveConsultationFromFlutter(Request(c1, invite: true), "cam-D", "mic-D", "spk-D").IsSuccess);
            // One terminal in live, so one heart-rate entry is expected.
            Assert.True(ServerFixture.WaitFor(() => local > 0 && c1.HeartRates.Count == 1, 10));
            // The hang-up raises ConsultationDisconnected with HangUpBySelf before returning and
            // takes the member out of the live on the server.
            Assert.True(consultation.HangupLiveConsultationFromFlutter(true).IsSuccess);
            Assert.Equal(ConsultationDisconnectedType.HangUpBySelf, disconnected);
            Assert.Empty(c1.InLive);
            // The counter is reset because its handler stays attached; any frame after this point
            // would mean the video was not stopped.
            local = 0;
            Assert.False(ServerFixture.WaitFor(() => local > 0, 1));

            // The same feature instance starts the next consultation, and both video and heart
            // rate come back for it.
            Assert.True(consultation.StartLiveConsultationFromFlutter(Request(c2, invite: true), "cam-D", "mic-D", "spk-D").IsSuccess);
            Assert.True(ServerFixture.WaitFor(() => local > 0 && c2.HeartRates.Count == 1, 10));
            terminal.Disconnect();
        }

        [Fact]
        public void TakesTheOtherCallsOfTheHostPage()
        {
            var server = _fixture.Server;
            server.ConsultationProtocol = TransactionStatusEnum.TransactionFinished;
            server.LiveConsultationRateSeconds = 1;
            var (terminal, consultation, token) = Open("v2c-dev5", "v2c-docE");
            var c1 = server.AddConsultation("v2c-dev5", "Patient Four", "v2c-docE");
            var c2 = server.AddConsultation("v2c-dev5", "Patient Five", "v2c-docE");
            int disconnects = 0, arrived = 0;
            string web = null;
            ChangeLiveConsultationrResult changed = null;
            InteractiveBoardInfo board = null;
            List<string> muted = null;
            vCloudExamInfo patient = null;
            var members = new List<ConsultationMemberInfo>();
            var remote = new Dictionary<string, int>();
            consultation.ConsultationRequestArrived += (s, e) => arrived++;
            consultation.ConsultationDisconnected += (s, e) => disconnects++;
            consultation.StartWebConsultationEvent += (s, e) => web = e;
            consultation.ChangeLiveConsultationEvent += (s, e) => changed = e;
            consultation.ConsultationMemberChangedNotificationArrived += (s, e) => members.AddRange(e.Members);
            consultation.InteractiveBoardInfoArrived += (s, e) => board = e;
            consultation.MuteVideoUserListNotifyArrived += (s, e) => muted = e;
            consultation.SwitchToLocalPatientEvent += (s, e) => patient = e;
            // Frames arrive on other threads while the test body reads and clears the dictionary,
            // so every access is locked. GetValueOrDefault returns 0 for an unseen id, so the
            // first frame of a member stores 1.
            consultation.ConsultationRemoteVideoFrameArrived += (s, e) => { lock (remote) { remote[e.ConsultationMemberInfo.Id] = 1 + remote.GetValueOrDefault(e.ConsultationMemberInfo.Id); } };

            // Pushing only: no live on the server, no events.
            var push = new StartOnlyForRtmpPushingDTO { Token = token, ConsultationCode = c1.Code, RtmpPushingUrl = "rtmp://127.0.0.1/web/push-E" };
            // This start takes a pushing request and only a camera and a microphone: the state
            // turns live on the terminal while the server's consultation gains nobody in live.
            Assert.True(consultation.StartLiveConsultationFromFlutter(push, "cam-E", "mic-E").IsSuccess);
            Assert.True(consultation.CheckLiveConsultationState());
            Assert.Empty(c1.InLive);
            Assert.True(consultation.HangupLiveConsultationFromFlutter(true).IsSuccess);
            Assert.False(consultation.CheckLiveConsultationState());

            // The page shows the consultation itself (second view), then closes it.
            var info = new FlutterLiveConsultationInfo { IsStartLiveConsultation = true, LiveConsultationFlutterUrl = "http://127.0.0.1/page", ConsulationId = c1.Code };
            // With IsStartLiveConsultation set, the page's URL comes back through
            // StartWebConsultationEvent and the terminal counts as in a live.
            Assert.True(consultation.SendFlutterLiveConsultationInfo(info).IsSuccess);
            Assert.Equal("http://127.0.0.1/page", web);
            Assert.True(consultation.CheckLiveConsultationState());
            // While the page shows the consultation, a regular start is refused with the same code
            // as a repeated start.
            Assert.Equal(852, consultation.StartLiveConsultationFromFlutter(Request(c1, invite: true), "cam-E", "mic-E", "spk-E").ErrorCode);
            // An empty info object closes what the page had opened.
            Assert.True(consultation.SendFlutterLiveConsultationInfo(new FlutterLiveConsultationInfo()).IsSuccess);
            // Two disconnect events by now, counted across the hang-up of the push and the closing
            // of the page.
            Assert.Equal(2, disconnects);
            Assert.False(consultation.CheckLiveConsultationState());

            // In a live: a member comes (its video plays) and goes (its video is released).
            Assert.Equal(0, arrived);
            // A normal live on the server, which the member changes below need.
            Assert.True(consultation.StartLiveConsultationFromFlutter(Request(c1, invite: true), "cam-E", "mic-E", "spk-E").IsSuccess);
            // The logged-on doctor's account id, used as the terminal's own member id for muting
            // and for the next patient.
            var me = server.Accounts["v2c-docE"].Id;
            // The added member carries a pull URL, from which its video is played and reported as
            // remote frames under its id.
            var other = new ConsultationMemberInfo { Id = "web-doctor", Name = "Web", OperationType = ClientMessageOperationType.Add, PullRtmpUrl = "rtmp://127.0.0.1/web/pull" };
            Assert.True(consultation.LiveConsultationMemberChangedFromFlutter(new ConsultationMemberChangeDTO { ConsultationCode = c1.Code, MemberInfo = other }).IsSuccess);
            Assert.True(ServerFixture.WaitFor(() => { lock (remote) { return remote.ContainsKey("web-doctor"); } }, 10));
            other = new ConsultationMemberInfo { Id = "web-doctor", OperationType = ClientMessageOperationType.Remove };
            // Removal needs only the id and the operation.
            Assert.True(consultation.LiveConsultationMemberChangedFromFlutter(new ConsultationMemberChangeDTO { ConsultationCode = c1.Code, MemberInfo = other }).IsSuccess);
            // Both changes reach ConsultationMemberChangedNotificationArrived, in the order they
            // were made.
            Assert.Equal(new[] { ClientMessageOperationType.Add, ClientMessageOperationType.Remove }, members.Select(m => m.OperationType));
            lock (remote)
            {
                // After the removal the dictionary is cleared; any new entry within the short wait
                // would mean the member's video was still playing.
                remote.Clear();
            }
            Assert.False(ServerFixture.WaitFor(() => { lock (remote) { return remote.Count > 0; } }, 1));

            // Turning off one's own video puts one's id into the muted list sent through
            // MuteVideoUserListNotifyArrived; turning it on again empties that list.
            Assert.True(consultation.SwitchVideoPlayFromFlutter(me, false).IsSuccess);
            Assert.Equal(new[] { me }, muted);
            Assert.True(consultation.SwitchVideoPlayFromFlutter(me, true).IsSuccess);
            Assert.Empty(muted);
            var stroke = new WhiteBoardDataDTO { UserId = "web-doctor", LineId = "1", Color = "255", Points = "0010002050005000", IsClear = "false" };
            // Each stroke raises InteractiveBoardInfoArrived before returning: a drawn stroke
            // gives JSON data and a clearing stroke an empty string.
            Assert.True(consultation.ReceiveWhiteBoardDataFromFlutter(stroke).IsSuccess);
            Assert.Contains("400", board.JsonData);
            Assert.True(consultation.ReceiveWhiteBoardDataFromFlutter(new WhiteBoardDataDTO { UserId = "web-doctor", IsClear = "true" }).IsSuccess);
            Assert.Equal(string.Empty, board.JsonData);

            // The doctors go on to the next patient: the heart rate follows, a new member is told.
            server.MoveLive(c1, c2);
            var newcomer = new ConsultationMemberInfo { Id = "web-doctor-2", Name = "Web 2" };
            // The members list holds the terminal's own id and the newcomer, and the patient of
            // the second consultation comes back through ChangeLiveConsultationEvent.
            var change = new ChangeLiveConsultationRequestDTO { ConsultationCode = c2.Code, Token = token, Members = new List<ConsultationMemberInfo> { new ConsultationMemberInfo { Id = me }, newcomer } };
            Assert.True(consultation.ChangeLiveConsultationFromFlutter(change).IsSuccess);
            Assert.Equal("Patient Five", changed.PatientInfo.PatientScanInfo.LastName);
            // The newcomer is the last member notification raised.
            Assert.Equal("web-doctor-2", members.Last().Id);
            // The heart rate now counts for the second consultation.
            Assert.True(ServerFixture.WaitFor(() => c2.HeartRates.Count == 1, 10));
            // Changing the consultation raises no disconnect.
            Assert.Equal(2, disconnects);

            var local = new SwitchToLocalPatientRequestDTO { ConsultationCode = c2.Code, Token = token };
            // The switch raises SwitchToLocalPatientEvent with the consultation's patient.
            Assert.True(consultation.SwitchToLocalPatientFromFlutter(local).IsSuccess);
            Assert.Equal("Patient Five", patient.PatientScanInfo.LastName);
            // Pairs a local patient id with the server's patient id; the next switch then carries
            // the local id in its pair info.
            Assert.True(consultation.UpdatePatientPairInfo(new PatientPairInfo("local-5", patient.ExamPairInfo.PatientIdInServer)));
            Assert.True(consultation.SwitchToLocalPatientFromFlutter(local).IsSuccess);
            Assert.Equal("local-5", patient.ExamPairInfo.PatientIdInUSMachine);
            terminal.Disconnect();
            // The disconnect also empties the second consultation's live.
            Assert.Empty(c2.InLive);
        }
    }
}
