using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alsaren.IUS.Common.Args;
using Alsaren.vCloud.Common.FIS.Consultation;
using Alsaren.vCloud.Common.FIS.FLYINSONOLogin;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Chat;
using Alsaren.vCloud.Protocol.Messages.Live;
using VCloudServer;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    [Collection("server")]
    public class V1ConsultationTests
    {
        private readonly ServerFixture _fixture;

        public V1ConsultationTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        private StandInServer Server => _fixture.Server;

        /// <summary>Connects the terminal "&lt;doctor&gt;-us" with the consultation feature; logs the doctor (of the hospital) on.</summary>
        private (IvCloudTerminal Terminal, IConsultation Consultation) LogOn(string doctor, string hospital)
        {
            // The terminal logs on as "<doctor>-us", an account apart from the doctor's own.
            Server.AddAccount(doctor + "-us", "pw", "Clinic " + doctor);
            var terminal = new vCloudTerminalBuilder().Connect(_fixture.V1ConnectionInfo(doctor + "-us", "pw", null, false, TerminalFeatureType.Consultation));
            var consultation = terminal.GetFeature<IConsultation>(TerminalFeatureType.Consultation);
            // With no hospital, only the terminal connects, so the caller can attach handlers
            // before the doctor logs on.
            if (hospital != null)
            {
                Server.AddDoctor(doctor, "pw", hospital, "RemoteDiagnosis");
                consultation.Login(doctor, "pw", false);
            }
            return (terminal, consultation);
        }

        private IEnumerable<Meeting> Meetings(string doctor) => Server.Meetings.Values.Where(m => m.Members.Any(x => x.Name == doctor));

        private ConsultationRecord Apply(IConsultation consultation, string expert)
        {
            var hospital = consultation.GetHospitalInfo();
            // The hospital must have exactly one superior hospital, and that hospital must have
            // exactly one expert by this name.
            var city = hospital.SuperiorHospitals.Single();
            var record = new ConsultationRecord
            {
                PatientName = "Ann", PrimaryHosptial = hospital, CentralHospital = city, ExpertInfo = consultation.GetExperts(city.Id).Single(e => e.Name == expert),
                AppointmentTime = DateTime.Now.AddDays(1), DeviceModel = "US-1"
            };
            Assert.True(consultation.ApplyConsultationRecord(record));
            return record;
        }

        [Fact]
        public void DoctorLogsOnIsRefusedWithoutPermissionLogsOffAndLogsOnByQRCode()
        {
            // Added without "RemoteDiagnosis", so this doctor's log-on is refused.
            Server.AddDoctor("c-nurse", "pw", "c-town1");
            var (terminal, consultation) = LogOn("c-login", null);
            var seen = new List<FLYINSONOUserLoginStatusArgs>();
            // The handler and the WaitFor below touch the list from different threads.
            consultation.UserStatusChanged += (s, e) => { lock (seen) { seen.Add(e); } };
            Server.AddDoctor("c-login", "pw", "c-town1", "RemoteDiagnosis");
            consultation.Login("c-login", "pw", false);
            // Checked without waiting, so Login must have raised the status before it returns.
            Assert.Equal(FLYINSONOUserLoginStatus.Logon, seen.Last().Status);
            Assert.Equal("c-town1", consultation.GetHospitalInfo().Name);
            // While a doctor is logged on, no QR code is offered.
            Assert.Equal("", consultation.GetQRCodeInfoForScanLogin());
            consultation.LogOff();
            Assert.Equal(FLYINSONOUserLoginStatus.Logoff, seen.Last().Status);
            Assert.Null(Server.Doctors["c-login"].Account.SessionId);

            consultation.Login("c-nurse", "pw", false);
            Assert.Equal(FLYINSONOUserLoginStatus.HasNoPermission, seen.Last().Status);
            Assert.Null(Server.Doctors["c-nurse"].Account.SessionId);

            var code = consultation.GetQRCodeInfoForScanLogin();
            Assert.StartsWith("TAG_QRLogin|", code);
            Assert.True(Server.ScanQRCode(code, "c-login"));
            Assert.True(ServerFixture.WaitFor(() => { lock (seen) { return seen.Last().Status == FLYINSONOUserLoginStatus.Logon && seen.Last().IsScanLogin; } }, 10));
            terminal.Disconnect();
            // Disconnecting the terminal also ends the doctor's session on the server.
            Assert.Null(Server.Doctors["c-login"].Account.SessionId);
        }

        [Fact]
        public void KeepsConsultationRecords()
        {
            // c-town2 reports to c-city2, so the expert placed in c-city2 is offered to this
            // doctor.
            Server.Hospital("c-town2", "c-city2");
            Server.AddDoctor("c-rec-expert", "pw", "c-city2");
            var (terminal, consultation) = LogOn("c-rec", "c-town2");
            var changes = new List<CollectionChangedArgs<ConsultationRecord>>();
            ConsultationRecord updated = null;
            consultation.ConsultationRecordsChanged += (s, e) => changes.Add(e);
            consultation.ConsultationRecordUpdated += (s, e) => updated = e;
            var record = Apply(consultation, "c-rec-expert");
            Assert.Equal("Ann", Server.Appointments[record.Id].PatientInfo.Name);
            // The list comes back through ConsultationRecordsChanged; the return value only tells
            // whether the request went out.
            Assert.True(consultation.GetConsultationRecordList(0, 10, null));
            Assert.Equal(record.Id, changes.Last().AddedItems.Single().Id);
            Assert.Equal("c-rec-expert", changes.Last().AddedItems.Single().ExpertInfo.Name);

            record.PatientName = "Anna";
            Assert.True(consultation.UpdateConsultationRecord(record));
            Assert.Equal("Anna", Server.Appointments[record.Id].PatientInfo.Name);
            Assert.True(consultation.ArrangeConsultationRecord(record));
            // Arranging shows up both in the update event and on the server.
            Assert.Equal(ConsultationState.Transferred, updated.State);
            Assert.Equal(ConsultationState.Transferred, Server.Appointments[record.Id].State);

            Server.AddReportImage(record.Id, new byte[] { 1, 2, 3 });
            consultation.SetCurrentConsultationRecord(record.Id);
            Assert.Equal(new byte[] { 1, 2, 3 }, consultation.GetCurrentConsultationRecordReportImage().Single());

            // A Transferred record cannot be deleted. Once it is withdrawn and becomes Rejected,
            // it can.
            Assert.False(consultation.DeleteConsultationRecord(record.Id));
            Assert.True(consultation.WithDrawConsultationRecord(record.Id));
            Assert.Equal(ConsultationState.Rejected, Server.Appointments[record.Id].State);
            Assert.True(consultation.DeleteConsultationRecord(record.Id));
            Assert.False(Server.Appointments.ContainsKey(record.Id));
            terminal.Disconnect();
        }

        [Fact]
        public void ReceivesConsultationsWithVideoAgainAfterAHangupAndRejectsOne()
        {
            Server.AddDoctor("c-recv-expert", "pw", "c-city3");
            var (terminal, consultation) = LogOn("c-recv", "c-town3");
            ConsultationInfo request = null;
            int local = 0, remote = 0, camera = 0;
            consultation.ConsultationRequestArrived += (s, e) => request = e;
            consultation.ConsultationLocalVideoFrameArrived += (s, e) => Interlocked.Increment(ref local);
            consultation.ConsultationRemoteVideoFrameArrived += (s, e) => Interlocked.Increment(ref remote);
            consultation.UltrasoundCameraFrameArrived += (s, e) => Interlocked.Increment(ref camera);

            Server.StartMeeting("c-recv-expert", "c-recv-us", LiveProtocol.Rtc, "c-recv");
            Assert.True(ServerFixture.WaitFor(() => request != null, 10));
            Assert.Equal(LiveStates.Meeting, consultation.AcceptConsultation("cam", "mic", "spk"));
            Assert.True(ServerFixture.WaitFor(() => local > 0, 10));
            Assert.Equal(LiveStates.Closed, consultation.HangupConsultation());
            // Hanging up removes the meeting from the server, not just this member.
            Assert.Empty(Meetings("c-recv"));

            request = null;
            // Reset so the next check shows that no local video starts before the call is
            // accepted.
            Interlocked.Exchange(ref local, 0);
            Server.StartMeeting("c-recv-expert", "c-recv-us", LiveProtocol.Rtmp, "c-recv");
            Assert.True(ServerFixture.WaitFor(() => request != null, 10));
            Assert.Equal(0, local);
            Assert.Equal(LiveStates.Meeting, consultation.AcceptConsultation("cam", "mic", "spk"));
            // Over RTMP, remote and camera frames arrive as well as local ones, so the wait is
            // longer.
            Assert.True(ServerFixture.WaitFor(() => local > 0 && remote > 0 && camera > 0, 15));
            consultation.HangupConsultation();

            request = null;
            var meeting = Server.StartMeeting("c-recv-expert", "c-recv-us", LiveProtocol.Rtc, "c-recv");
            Assert.True(ServerFixture.WaitFor(() => request != null, 10));
            Assert.Equal(LiveStates.Idle, consultation.RejectConsultation());
            // Rejecting leaves only the expert in the meeting.
            Assert.Single(meeting.Members);
            terminal.Disconnect();
        }

        [Fact]
        public void RequestsConsultationsAndEmergencyConsultations()
        {
            Server.Hospital("c-town4", "c-city4");
            Server.AddDoctor("c-req-expert", "pw", "c-city4").Online = true;
            var (terminal, consultation) = LogOn("c-req", "c-town4");
            int joined = 0, rejected = 0, local = 0;
            DoctorInfo emergency = null;
            consultation.JoinConsultationNotifyArrived += (s, e) => Interlocked.Increment(ref joined);
            consultation.RejectConsultationNotifyArrived += (s, e) => Interlocked.Increment(ref rejected);
            consultation.EmergencyConsultationRequestArrived += (s, e) => emergency = e;
            consultation.ConsultationLocalVideoFrameArrived += (s, e) => Interlocked.Increment(ref local);
            var record = Apply(consultation, "c-req-expert");
            consultation.SetCurrentConsultationRecord(record.Id);
            // Recipients are addressed by account Id, not by name.
            var expert = new List<RecipientInfo> { new RecipientInfo { Id = Server.Doctors["c-req-expert"].Account.Id } };

            Assert.Equal(LiveStates.WaitForDoctorConsultationRequestResponse, consultation.RequestConsultation(expert, "cam", "mic", "spk"));
            // Cancelling before an answer removes the meeting.
            Assert.Equal(LiveStates.Cancelled, consultation.CancelConsultationRequest(false));
            Assert.Empty(Meetings("c-req"));
            // Refused: the initiator learns it and stops waiting; no video.
            consultation.RequestConsultation(expert, "cam", "mic", "spk");
            Server.AnswerMeeting("c-req-expert", false);
            Assert.True(ServerFixture.WaitFor(() => rejected == 1
                && consultation.GetCurrentConsultationLiveStates() != LiveStates.WaitForDoctorConsultationRequestResponse, 10));
            Assert.Equal(0, local);
            consultation.CancelConsultationRequest(false);
            // Taken, over RTMP: the video and the members' heart beat to the live service run while the meeting is open.
            Server.MeetingProtocol = LiveProtocol.Rtmp;
            consultation.RequestConsultation(expert, "cam", "mic", "spk");
            // The meeting exists as soon as it is requested, before the expert answers.
            var meeting = Meetings("c-req").Single();
            Server.AnswerMeeting("c-req-expert", true);
            Assert.True(ServerFixture.WaitFor(() => joined == 1 && local > 0 && meeting.HeartRates > 0, 15));
            Assert.Equal(ConsultationState.Started, Server.Appointments[record.Id].State);
            Assert.Equal(LiveStates.Closed, consultation.HangupConsultation());
            Server.MeetingProtocol = LiveProtocol.Rtc;
            int Beats() => Server.LiveService.Received.OfType<LiveHeartRateRequest>().Count(r => r.RoomId == meeting.RoomId);
            var beats = Beats();
            // After hangup the heart beat must stop: the count taken before the 2.5 s pause must
            // not grow.
            Thread.Sleep(2500);
            Assert.Equal(beats, Beats());
            // Hanging up a Started consultation leaves it waiting for a report.
            Assert.Equal(ConsultationState.WaitForReportUpload, Server.Appointments[record.Id].State);

            // The expert asks for an emergency consultation, turned down and then taken.
            Server.RequestEmergency("c-req-expert", "c-req");
            Assert.True(ServerFixture.WaitFor(() => emergency?.Name == "c-req-expert", 10));
            Assert.Equal(LiveStates.Idle, consultation.RejectEmergencyConsultation());
            emergency = null;
            Server.RequestEmergency("c-req-expert", "c-req");
            Assert.True(ServerFixture.WaitFor(() => emergency != null, 10));
            // Accepting an emergency request puts the doctor in the waiting state; the meeting
            // opens only when the expert answers.
            Assert.Equal(LiveStates.WaitForDoctorConsultationRequestResponse, consultation.AcceptEmergencyConsultation("cam", "mic", "spk"));
            Server.AnswerMeeting("c-req-expert", true);
            Assert.True(ServerFixture.WaitFor(() => joined == 2, 10));
            consultation.HangupConsultation();

            // The doctor asks the expert for one: rejected, withdrawn, taken.
            Assert.Equal(EnumEmergencyConsultationResult.OK, consultation.RequestEmergencyConsultation("cam", "mic", "spk"));
            Server.AnswerEmergency("c-req-expert", false);
            Assert.True(ServerFixture.WaitFor(() => rejected == 2, 10));
            Assert.Equal(EnumEmergencyConsultationResult.OK, consultation.RequestEmergencyConsultation("cam", "mic", "spk"));
            Assert.Equal(LiveStates.Cancelled, consultation.CancelEmergencyConsultation());
            // Cancelling removes this doctor's emergency request from the server.
            Assert.DoesNotContain(Server.Emergencies.Values, e => e.Asker.Account.Name == "c-req");
            Assert.Equal(EnumEmergencyConsultationResult.OK, consultation.RequestEmergencyConsultation("cam", "mic", "spk"));
            Server.AnswerEmergency("c-req-expert", true);
            Assert.True(ServerFixture.WaitFor(() => joined == 3 && consultation.GetCurrentConsultationLiveStates() == LiveStates.Meeting, 10));
            Assert.Equal(LiveStates.Closed, consultation.HangupConsultation());
            terminal.Disconnect();
        }

        [Fact]
        public void DrawsOnTheWhiteboardOfAConsultation()
        {
            Server.AddDoctor("c-board-expert", "pw", "c-city5");
            var (terminal, consultation) = LogOn("c-board", "c-town5");
            ConsultationInfo request = null;
            InteractiveBoardInfo board = null;
            string cleared = null;
            consultation.ConsultationRequestArrived += (s, e) => request = e;
            consultation.InteractiveBoardInfoArrived += (s, e) => board = e;
            consultation.ClearInteractiveBoardArrived += (s, e) => cleared = e;
            Server.StartMeeting("c-board-expert", "c-board-us", LiveProtocol.Rtc, "c-board");
            Assert.True(ServerFixture.WaitFor(() => request != null, 10));
            consultation.AcceptConsultation("cam", "mic", "spk");

            Assert.True(consultation.SendInteractiveBoardData("{\"points\":\"00100020\"}"));
            var sent = Server.V1.Received.OfType<InteractiveBoardRequest>().Last();
            // Board data goes to the other member only, here the expert's account Id.
            Assert.Equal(("{\"points\":\"00100020\"}", Server.Doctors["c-board-expert"].Account.Id), (sent.JsonData, sent.RecipientIds.Single()));
            Server.Board("c-board-expert", "{\"points\":\"00300040\"}");
            Assert.True(ServerFixture.WaitFor(() => board?.JsonData == "{\"points\":\"00300040\"}", 10));
            Assert.True(consultation.ClearInteractiveBoardData());
            // A null board is a clear; the clear event carries this terminal's device code.
            Server.Board("c-board-expert", null);
            Assert.True(ServerFixture.WaitFor(() => cleared == terminal.DeviceCode, 10));
            consultation.HangupConsultation();
            terminal.Disconnect();
        }
    }
}
