// The stand-in server's answers to the V1 consultation, and the doctors' side of it: doctor accounts (role, hospital, assigned
// features), their log on and off over their own connection and the QR login; consultation appointments; meetings (a doctor
// invites doctors into a room about a terminal; they accept, reject, leave) with the whiteboard; emergency consultations.
// The doctors of other apps (experts) are played by the server: tests and the console call its methods for them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages;
using Alsaren.vCloud.Protocol.Messages.Admin.RemoteDiagnosis;
using Alsaren.vCloud.Protocol.Messages.Client.Account;
using Alsaren.vCloud.Protocol.Messages.Client.AssignTermianl;
using Alsaren.vCloud.Protocol.Messages.Client.Chat;
using Alsaren.vCloud.Protocol.Messages.Client.Login;
using Alsaren.vCloud.Protocol.Messages.Client.RemoteDiagnosis;
using Alsaren.vCloud.Protocol.Messages.Client.Share;
using Alsaren.vCloud.Protocol.Messages.Common;
using Alsaren.vCloud.Protocol.Messages.Live;
using Alsaren.vCloud.Protocol.Messages.Login;

namespace VCloudServer
{
    public class Doctor
    {
        public Account Account { get; set; }

        public string FullName { get; set; }

        public ConsultationRoleType Role { get; set; }

        public HospitalInfoMessage Hospital { get; set; }

        /// <summary>Names of the assigned features ("RemoteDiagnosis", ...).</summary>
        public List<string> Features { get; set; }

        /// <summary>Whether its app is on line: its V1 log on and off set it; for a doctor the server plays, set it by hand.</summary>
        public bool Online { get; set; }
    }

    /// <summary>A meeting room: its members (State Waiting while invited, Stream once in) and the terminal it is about.</summary>
    public class Meeting
    {
        public string RoomId { get; } = Guid.NewGuid().ToString("N");

        public int IntegerRoomId { get; set; }

        public string ConsultationId { get; set; }

        public LiveProtocol LiveProtocol { get; set; }

        public LiveTerminalMessage Terminal { get; set; }

        public List<MeetingMemberInfoMessage> Members { get; } = new List<MeetingMemberInfoMessage>();

        /// <summary>The heart beats its members sent to the live service.</summary>
        public int HeartRates { get; set; }
    }

    /// <summary>An emergency consultation that Asker asked of Asked, about the terminal the asker works at (if known).</summary>
    public class Emergency
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");

        public Doctor Asker { get; set; }

        public Doctor Asked { get; set; }

        public string TerminalId { get; set; }
    }

    public partial class StandInServer
    {
        private static readonly byte[] QrKey = Encoding.ASCII.GetBytes("vCloudQR");
        private readonly object _meetingLocker = new object();
        private int _lastRoom = 1000;

        public ConcurrentDictionary<string, Doctor> Doctors { get; } = new ConcurrentDictionary<string, Doctor>();

        public ConcurrentDictionary<string, HospitalInfoMessage> Hospitals { get; } = new ConcurrentDictionary<string, HospitalInfoMessage>();

        public ConcurrentDictionary<string, AppointmentMessage> Appointments { get; } = new ConcurrentDictionary<string, AppointmentMessage>();

        public ConcurrentDictionary<string, Meeting> Meetings { get; } = new ConcurrentDictionary<string, Meeting>();

        public ConcurrentDictionary<string, Emergency> Emergencies { get; } = new ConcurrentDictionary<string, Emergency>();

        /// <summary>The TRTC app the meetings use.</summary>
        public int RtcAppId { get; set; } = 1;

        /// <summary>The live protocol of the meetings that doctors at devices open.</summary>
        public LiveProtocol MeetingProtocol { get; set; } = LiveProtocol.Rtc;

        /// <summary>The hospital of this name (made on first use), under the superior one if one is named.</summary>
        public HospitalInfoMessage Hospital(string name, string superior = null)
        {
            var hospital = Hospitals.GetOrAdd(name, n => new HospitalInfoMessage
            {
                Id = Guid.NewGuid().ToString("N"), Name = n, SuperiorHospitals = new List<OrganizationMessage>(),
                LowerHospitals = new List<OrganizationMessage>()
            });
            if (superior != null)
            {
                var up = Hospital(superior);
                hospital.SuperiorHospitals.Add(new OrganizationMessage { OrganizationId = up.Id, Name = up.Name });
                up.LowerHospitals.Add(new OrganizationMessage { OrganizationId = hospital.Id, Name = hospital.Name });
            }
            return hospital;
        }

        public Doctor AddDoctor(string name, string password, string hospital, params string[] features)
        {
            return Doctors[name] = new Doctor { Account = AddAccount(name, password, null), Hospital = Hospital(hospital), Features = features.ToList() };
        }

        /// <summary>A doctor's phone scanned the code a device shows ("TAG_QRLogin|&lt;connection id&gt;"): that connection gets the
        /// doctor's name and password, DES-encrypted, to log on with.</summary>
        public bool ScanQRCode(string qrCode, string doctor)
        {
            if (!Doctors.TryGetValue(doctor, out var d) || !V1.Sessions.TryGetValue(long.Parse(qrCode.Substring(qrCode.IndexOf('|') + 1)), out var session))
            {
                return false;
            }
            session.Push(new QRLoginNotification { UserName = Des(d.Account.Name), Password = Des(d.Account.Password) });
            return true;
        }

        /// <summary>The report images an expert gave for an appointment, handed out by GetShareReportImageByConsultationIdRequest.</summary>
        public void AddReportImage(string consultationId, byte[] image)
        {
            var folder = Directory.CreateDirectory(Path.Combine(DataFolder, "reports", consultationId));
            File.WriteAllBytes(Path.Combine(folder.FullName, folder.GetFiles().Length + ".png"), image);
        }

        /// <summary>The initiator (a doctor the server plays) invites the recipients into a new meeting about the terminal.</summary>
        public Meeting StartMeeting(string initiator, string terminal, LiveProtocol protocol, params string[] recipients)
        {
            return OpenMeeting(Doctors[initiator], Accounts[terminal].Id, protocol, null, recipients.Select(r => Doctors[r]));
        }

        /// <summary>A doctor the server plays accepts or rejects the meeting it is invited to.</summary>
        public void AnswerMeeting(string doctor, bool accept)
        {
            var id = Doctors[doctor].Account.Id;
            var meeting = Meetings.Values.First(m => m.Members.Any(x => x.Id == id && x.State == LiveStates.Waiting));
            if (accept)
            {
                Join(meeting, id);
            }
            else
            {
                Reject(meeting, id);
            }
        }

        /// <summary>A doctor the server plays draws on the whiteboard of its meeting (clears it when json is null).</summary>
        public void Board(string doctor, string json)
        {
            var id = Doctors[doctor].Account.Id;
            var meeting = Meetings.Values.First(m => m.Members.Any(x => x.Id == id && x.State == LiveStates.Stream));
            Board(id, meeting.Members.Select(x => x.Id).Where(x => x != id), meeting.Terminal.Id, json);
        }

        /// <summary>An expert the server plays asks the doctor for an emergency consultation.</summary>
        public string RequestEmergency(string expert, string doctor)
        {
            var emergency = new Emergency { Asker = Doctors[expert], Asked = Doctors[doctor] };
            Emergencies[emergency.Id] = emergency;
            PushToDoctor(emergency.Asked.Account.Id, new EmergencyConsultationRequestNotification
            {
                ConsultationId = emergency.Id, ExpertId = emergency.Asker.Account.Id, ExpertName = expert, ExpertFullName = emergency.Asker.FullName
            });
            return emergency.Id;
        }

        /// <summary>An expert the server plays answers the emergency consultation a doctor asked of it: it rejects it, or
        /// accepts it by inviting the doctor into a meeting about the doctor's terminal.</summary>
        public void AnswerEmergency(string expert, bool accept)
        {
            var emergency = Emergencies.Values.First(e => e.Asked.Account.Name == expert);
            if (accept && Emergencies.TryRemove(emergency.Id, out _))
            {
                OpenMeeting(emergency.Asked, emergency.TerminalId, MeetingProtocol, emergency.Id, new[] { emergency.Asker });
            }
            else if (!accept)
            {
                RejectEmergency(emergency.Id);
            }
        }

        /// <summary>The console's consultation lines (null for another line): doctor &lt;name&gt; &lt;password&gt; &lt;hospital&gt;
        /// [&lt;superior hospital&gt;] (on line, may consult); meeting &lt;initiator&gt; &lt;terminal&gt; rtc|rtmp &lt;recipient&gt;...;
        /// answer &lt;doctor&gt; yes|no; board &lt;doctor&gt; [&lt;json&gt;]; emergency &lt;expert&gt; &lt;doctor&gt;;
        /// answer-emergency &lt;expert&gt; yes|no; scan &lt;qr code&gt; &lt;doctor&gt;.</summary>
        public string Consult(string line)
        {
            var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (p.FirstOrDefault())
                {
                    case "doctor":
                        Hospital(p[3], p.Length > 4 ? p[4] : null);
                        AddDoctor(p[1], p[2], p[3], "RemoteDiagnosis").Online = true;
                        return "added";
                    case "meeting":
                        return "room " + StartMeeting(p[1], p[2], p[3] == "rtmp" ? LiveProtocol.Rtmp : LiveProtocol.Rtc, p.Skip(4).ToArray()).RoomId;
                    case "answer":
                        AnswerMeeting(p[1], p[2] == "yes");
                        return "answered";
                    case "board":
                        Board(p[1], p.Length > 2 ? string.Join(' ', p.Skip(2)) : null);
                        return "drawn";
                    case "emergency":
                        return "emergency " + RequestEmergency(p[1], p[2]);
                    case "answer-emergency":
                        AnswerEmergency(p[1], p[2] == "yes");
                        return "answered";
                    case "scan":
                        return ScanQRCode(p[1], p[2]) ? "scanned" : "no such doctor or connection";
                }
                return null;
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is KeyNotFoundException || e is InvalidOperationException
                || e is FormatException)
            {
                return "not done: " + e.Message;
            }
        }

        partial void AddConsultationHandlers()
        {
            V1.Handle<ClientLoginRequest2>((session, request) => DoctorLogon(session, request.Name, request.Password));
            V1.Handle<V10LoginRequest>((session, request) => DoctorLogon(session, request.Name, request.Password));
            V1.Handle<ClientLogoffRequest>((session, request) => DoctorLogoff(session, request.Name, request.Password));
            V1.Handle<V10ClientLogoffRequest>((session, request) => DoctorLogoff(session, request.Name, request.Password));
            V1.Handle<GetAccountDetailInfoRequest8>((session, request) =>
            {
                var doctor = Caller(request);
                return doctor == null || doctor.Account.Id != request.AccountId ? Result(false) : new GetAccountDetailInfoSuccess8
                {
                    FullName = doctor.FullName, HospitalMessage = doctor.Hospital, ConsultationRoleType = doctor.Role,
                    AssignedFeatures = doctor.Features.Select(f => new AssignedFeatureMessage { ApplicationId = f, ApplicationName = f }).ToList()
                };
            });
            // The stand-in keeps no report editors.
            V1.Handle<GetReportEditorRequest>((session, request) => new GetReportEditorResult());
            V1.Handle<FindUserInfoByIdRequest>((session, request) =>
            {
                var doctor = DoctorById(request.AccountId);
                return doctor == null ? Result(false) : new FindUserInfoByIdResult { Name = doctor.Account.Name, FullName = doctor.FullName };
            });
            AddAppointmentHandlers();
            AddMeetingHandlers();
            AddEmergencyHandlers();
            // The live service takes the heart beats of a meeting's members.
            V1.Handle<GetLiveServiceUrlRequest>((session, request) => new GetLiveServiceUrlResult { Url = LiveServiceUrl });
        }

        private void AddAppointmentHandlers()
        {
            V1.Handle<FindNewAppointmentsRequest6>((session, request) =>
            {
                var filter = request.Filter;
                return Caller(request) == null ? Result(false) : new FindNewAppointmentsResult6
                {
                    AppointmentsMessages = Appointments.Values.Where(a => (a.DoctorInfo.Id == request.UserId || a.ExpertInfo?.Id == request.UserId)
                            && (filter == null
                            || Between(filter.IsCreateTime == true ? a.CreateTime : a.AppointmentTime, filter.StartDateTime, filter.EndDateTime)
                            && (string.IsNullOrEmpty(filter.Keyword) || a.PatientInfo.Name?.Contains(filter.Keyword) == true)))
                        .OrderByDescending(a => a.CreateTime).Skip(request.PageIndex * request.PageSize).Take(request.PageSize).ToList()
                };
            });
            V1.Handle<CreateAppointmentRequest1>((session, request) =>
            {
                var creator = Caller(request);
                if (creator == null)
                {
                    return Result(false);
                }
                var appointment = new AppointmentMessage
                {
                    Id = Guid.NewGuid().ToString("N"), DoctorInfo = DoctorMessage(creator), PrimaryHospitalId = creator.Hospital.Id,
                    PrimaryHospitalName = creator.Hospital.Name, TerminalInfo = new AppointmentTerminalMessage { Id = request.TerminalId },
                    State = ConsultationState.WaitForReceiving, CreateTime = DateTime.UtcNow, ImageTokens = new List<string>(),
                    PatientInfo = new AppointmentPatientMessage { ID = request.Id }
                };
                Fill(appointment, request.Name, request.Gender, request.Age, request.Birthday, request.ContactInfo, request.History, request.PrimaryDiagnosis,
                    request.HospitalId, request.ExpertId, request.AppointDate, request.InspectionItems, request.DeviceModel, request.ScanDoctor);
                Appointments[appointment.Id] = appointment;
                return new AddConsultationResult { Id = appointment.Id };
            });
            V1.Handle<UpdateAppointmentRequest1>((session, request) =>
            {
                if (Caller(request) == null || !Appointments.TryGetValue(request.Id ?? "", out var appointment))
                {
                    return Result(false);
                }
                appointment.PatientInfo.ID = request.PatientId;
                appointment.TerminalInfo.Id = request.TerminalId;
                Fill(appointment, request.Name, request.Gender, request.Age, request.Birthday, request.ContactInfo, request.History, request.PrimaryDiagnosis,
                    request.HospitalId, request.ExpertId, request.AppointDate, request.InspectionItems, request.DeviceModel, request.ScanDoctor);
                if (appointment.State == ConsultationState.Rejected)
                {
                    appointment.State = ConsultationState.WaitForReceiving;
                }
                return Result(true);
            });
            V1.Handle<UpdateAppointmentStateRequest>((session, request) => Change(request, request.Id, a => a.State = request.State));
            V1.Handle<ArrangeAppointmentRequest>((session, request) => Change(request, request.Id, a =>
            {
                a.AppointmentTime = request.AppointDate;
                a.ExpertInfo = DoctorMessage(DoctorById(request.ExpertId));
                a.State = ConsultationState.Transferred;
            }));
            V1.Handle<DeleteAppointmentRequest>((session, request) => Result(Caller(request) != null && Appointments.TryGetValue(request.Id ?? "", out var a)
                && a.State == ConsultationState.Rejected && Appointments.TryRemove(request.Id, out _)));
            V1.Handle<FindExpertsRequest>((session, request) => new FindExpertsResult
            {
                Experts = Doctors.Values.Where(d => d.Hospital.Id == request.HospitalId).Select(DoctorMessage).ToList()
            });
            V1.Handle<GetShareReportImageByConsultationIdRequest>((session, request) =>
            {
                var folder = new DirectoryInfo(Path.Combine(DataFolder, "reports", request.ConsultationId ?? ""));
                return new GetShareReportImageByConsultationIdResult
                {
                    ReportImages = (folder.Exists ? folder.GetFiles().OrderBy(f => f.Name) : Enumerable.Empty<FileInfo>())
                        .Select(f => new ByteBuffer { Data = File.ReadAllBytes(f.FullName) }).ToList()
                };
            });
        }

        private void AddMeetingHandlers()
        {
            V1.Handle<StartMeetingRequest>((session, request) =>
            {
                var initiator = Caller(request);
                var recipients = (request.RecipientIds ?? new List<string>()).Select(DoctorById).Where(d => d != null).ToList();
                if (initiator == null || recipients.Count == 0)
                {
                    return new StartMeetingResult { State = LiveStates.Error };
                }
                Emergencies.TryRemove(request.ConsultationId ?? "", out _);
                var meeting = OpenMeeting(initiator, request.TerminalId, MeetingProtocol, request.ConsultationId, recipients);
                return new StartMeetingResult
                {
                    State = LiveStates.Initialized, ConsultationId = meeting.ConsultationId, RoomId = meeting.RoomId, AppId = RtcAppId,
                    IntegerRoomId = meeting.IntegerRoomId, LiveProtocol = meeting.LiveProtocol, Members = meeting.Members.ToList(),
                    LiveTerminals = new List<LiveTerminalMessage> { meeting.Terminal }
                };
            });
            V1.Handle<CancelStartMeetingRequest>((session, request) =>
            {
                if (!Meetings.TryRemove(request.RoomId ?? "", out var meeting))
                {
                    return new MeetingResult { State = LiveStates.Closed };
                }
                foreach (var member in meeting.Members.Where(m => m.Id != request.InitiatorId))
                {
                    PushToDoctor(member.Id, new CancelStartMeetingNotification());
                }
                return new MeetingResult { State = LiveStates.Cancelled };
            });
            V1.Handle<AcceptMeetingRequest>((session, request) => new AcceptMeetingResult
            {
                State = Meetings.TryGetValue(request.RoomId ?? "", out var meeting) && Join(meeting, request.RecipientId)
                    ? LiveStates.Initialized : LiveStates.Closed
            });
            V1.Handle<RejectMeetingRequest>((session, request) => new MeetingResult
            {
                State = Meetings.TryGetValue(request.RoomId ?? "", out var meeting) && Reject(meeting, request.RecipientId)
                    ? LiveStates.Idle : LiveStates.Closed
            });
            V1.Handle<ExitMeetingRequest>((session, request) =>
            {
                if (!Meetings.TryGetValue(request.RoomId ?? "", out var meeting))
                {
                    return new ExitMeetingResult { State = LiveStates.Closed };
                }
                MeetingMemberInfoMessage member;
                lock (_meetingLocker)
                {
                    member = meeting.Members.Find(m => m.Id == request.UserId);
                    meeting.Members.Remove(member);
                }
                if (request.ForceClosed || !meeting.Members.Any(m => m.State == LiveStates.Stream))
                {
                    return new ExitMeetingResult { State = Close(meeting) };
                }
                if (member != null)
                {
                    member.OperationType = ClientMessageOperationType.Remove;
                    PushToMembers(meeting, new MeetingMemberNotification
                    {
                        RoomId = meeting.RoomId, Members = new List<MeetingMemberInfoMessage> { member }, LiveTerminals = new List<LiveTerminalMessage>()
                    });
                }
                return new ExitMeetingResult { State = LiveStates.Left };
            });
            V1.Handle<DestroyMeetingRoomRequest>((session, request) => new ExitMeetingResult
            {
                State = Meetings.TryGetValue(request.RoomId ?? "", out var meeting) ? Close(meeting) : LiveStates.Closed
            });
            V1.Handle<InteractiveBoardRequest>((session, request) =>
                Result(Caller(request) != null && Board(request.SubscriberId, request.RecipientIds, request.ChatSubscriberId, request.JsonData ?? "")));
            V1.Handle<ClearInteractiveBoardRequest>((session, request) =>
                Result(Caller(request) != null && Board(request.SubscriberId, request.RecipientIds, request.ChatSubscriberId, null)));
        }

        private void AddEmergencyHandlers()
        {
            V1.Handle<FindSortedExpertsRequest2>((session, request) =>
            {
                var asker = Caller(request);
                var experts = Doctors.Values.Where(d => asker != null && asker.Hospital.SuperiorHospitals.Any(h => h.OrganizationId == d.Hospital.Id))
                    .ToList();
                var free = experts.Where(d => d.Online && !Meetings.Values.Any(m => m.Members.Any(x => x.Id == d.Account.Id)))
                    .OrderBy(d => d.Account.Name).ToList();
                return new FindSortedExpertsResult2
                {
                    NoExpertCause = free.Count > 0 || experts.Count == 0 ? NoExpertCause.Unknow
                        : experts.All(d => !d.Online) ? NoExpertCause.OnlineExpertDoctorIsNull
                        : experts.All(d => d.Online) ? NoExpertCause.ExpertDoctorDeficiencyOfTime : NoExpertCause.ExpertOfflineOrDeficiencyOfTime,
                    SortedExperts = free.Select((d, i) => new SortedExpertMessage
                    {
                        UserId = d.Account.Id, HospitalId = d.Hospital.Id, Sort = i + 1, UserName = d.Account.Name, ShowName = d.FullName ?? d.Account.Name
                    }).ToList()
                };
            });
            V1.Handle<CreateAndStartEmergencyConsultationRequest>((session, request) =>
            {
                if (Caller(request) == null || !Doctors.TryGetValue(request.ApplyDoctor ?? "", out var asker)
                    || !Doctors.TryGetValue(request.ExpertDoctor ?? "", out var expert) || !expert.Online)
                {
                    return new CreateAndStartEmergencyConsultationResult();
                }
                var emergency = new Emergency
                {
                    Asker = asker, Asked = expert, TerminalId = Accounts.Values.FirstOrDefault(a => a.UniqueId == request.EquCode)?.Id
                };
                Emergencies[emergency.Id] = emergency;
                PushToDoctor(expert.Account.Id, new EmergencyConsultationRequestNotification
                {
                    ConsultationId = emergency.Id, ExpertId = asker.Account.Id, ExpertName = asker.Account.Name, ExpertFullName = asker.FullName
                });
                return new CreateAndStartEmergencyConsultationResult { Id = emergency.Id, IsSuccess = true };
            });
            V1.Handle<CancelEmergencyConsultationRequest>((session, request) => new CancelEmergencyConsultationResult
            {
                IsSuccess = Emergencies.TryRemove(request.ConsultationId ?? "", out _)
            });
            V1.Handle<RejectEmergencyConsultationRequest>((session, request) => new MeetingResult
            {
                State = RejectEmergency(request.ConsultationId) ? LiveStates.Idle : LiveStates.Closed
            });
        }

        private LoginResult2 DoctorLogon(V1Session session, string name, string password)
        {
            if (!Doctors.TryGetValue(name ?? "", out var doctor))
            {
                return new LoginResult2 { Status = LoginStatus.Wrong_Account };
            }
            if (doctor.Account.Password != password)
            {
                return new LoginResult2 { Status = LoginStatus.Wrong_Password };
            }
            foreach (var other in V1.SessionsOf(name).Where(s => s != session).ToList())
            {
                other.Account = null;
                other.Push(new ConnectionReplacedNotification());
            }
            session.Account = name;
            doctor.Online = true;
            doctor.Account.SessionId = Guid.NewGuid().ToString("N");
            return new LoginResult2 { Status = LoginStatus.Successful, AccountId = doctor.Account.Id, AccountSessionId = doctor.Account.SessionId };
        }

        private LogoffResult DoctorLogoff(V1Session session, string name, string password)
        {
            if (!Doctors.TryGetValue(name ?? "", out var doctor))
            {
                return new LogoffResult { Status = LogoffStatus.Wrong_Account };
            }
            if (doctor.Account.Password != password)
            {
                return new LogoffResult { Status = LogoffStatus.Wrong_Password };
            }
            doctor.Account.SessionId = null;
            doctor.Online = false;
            session.Account = null;
            return new LogoffResult { Status = LogoffStatus.Successful };
        }

        /// <summary>The doctor logged on by the request's account data.</summary>
        private Doctor Caller(ClientRequestMessage request)
        {
            var account = LoggedOn(request);
            return account != null && Doctors.TryGetValue(account.Name, out var doctor) ? doctor : null;
        }

        private Doctor DoctorById(string id) => Doctors.Values.FirstOrDefault(d => d.Account.Id == id);

        private static AppointmentDoctorMessage DoctorMessage(Doctor doctor) => doctor == null ? null
            : new AppointmentDoctorMessage { Id = doctor.Account.Id, Name = doctor.Account.Name, FullName = doctor.FullName };

        private static bool Between(DateTime time, DateTime start, DateTime end) =>
            time.ToUniversalTime() >= start.ToUniversalTime() && time.ToUniversalTime() <= end.ToUniversalTime();

        private void Fill(AppointmentMessage appointment, string name, GenderType gender, string age, DateTime birthday, string contactInfo, string history,
            string diagnosis, string hospitalId, string expertId, DateTime appointDate, string checkPoint, string deviceModel, string scanDoctor)
        {
            var patient = appointment.PatientInfo;
            (patient.Name, patient.GenderType, patient.Age, patient.Birthday, patient.ContactInfo, patient.PastHistory, patient.Diagnosis) =
                (name, gender, age, birthday, contactInfo, history, diagnosis);
            appointment.CentralHospitalId = hospitalId;
            appointment.CentralHospitalName = Hospitals.Values.FirstOrDefault(h => h.Id == hospitalId)?.Name;
            appointment.ExpertInfo = DoctorMessage(DoctorById(expertId));
            (appointment.AppointmentTime, appointment.CheckPoint, appointment.DeviceModel, appointment.ScanDoctor) =
                (appointDate, checkPoint, deviceModel, scanDoctor);
            appointment.TerminalInfo.Name = Accounts.Values.FirstOrDefault(a => a.Id == appointment.TerminalInfo.Id)?.Name;
            appointment.TerminalInfo.Model = deviceModel;
        }

        private ResultMessage Change(ClientRequestMessage request, string id, Action<AppointmentMessage> change)
        {
            if (Caller(request) == null || !Appointments.TryGetValue(id ?? "", out var appointment))
            {
                return Result(false);
            }
            change(appointment);
            return Result(true);
        }

        /// <summary>Makes the room (the initiator in, the recipients invited) and sends the recipients the invitation.</summary>
        private Meeting OpenMeeting(Doctor initiator, string terminalId, LiveProtocol protocol, string consultationId, IEnumerable<Doctor> recipients)
        {
            var meeting = new Meeting { IntegerRoomId = Interlocked.Increment(ref _lastRoom), ConsultationId = consultationId, LiveProtocol = protocol };
            // A terminal's pictures stream while it is logged on.
            meeting.Terminal = new LiveTerminalMessage
            {
                Id = terminalId, RoomId = meeting.RoomId, IntegerRoomId = meeting.IntegerRoomId, TerminalIntegerRoomId = meeting.IntegerRoomId,
                LiveProtocol = protocol, TerminalLiveEnabled = true, CameraLiveEnabled = true, TerminalUrl = Rtmp(terminalId),
                CameraUrl = Rtmp(terminalId + "/camera"),
                State = Accounts.Values.Any(a => a.Id == terminalId && a.SessionId != null) ? LiveStates.Stream : LiveStates.Offline
            };
            meeting.Members.Add(Member(meeting, initiator, MeetingRoleType.Initiator, LiveStates.Stream));
            meeting.Members.AddRange(recipients.Select(r => Member(meeting, r, MeetingRoleType.Recipient, LiveStates.Waiting)));
            Meetings[meeting.RoomId] = meeting;
            var invitation = new StartMeetingNotification
            {
                AppId = RtcAppId, RoomId = meeting.RoomId, IntegerRoomId = meeting.IntegerRoomId, LiveProtocol = protocol, InitiatorId = initiator.Account.Id,
                Members = meeting.Members.ToList(), LiveTerminals = new List<LiveTerminalMessage> { meeting.Terminal }
            };
            foreach (var recipient in meeting.Members.Skip(1))
            {
                PushToDoctor(recipient.Id, invitation);
            }
            return meeting;
        }

        private MeetingMemberInfoMessage Member(Meeting meeting, Doctor doctor, MeetingRoleType role, LiveStates state) => new MeetingMemberInfoMessage
        {
            RoleType = role, RoomId = meeting.RoomId, LoginSource = LoginSource.UsW, State = state, Id = doctor.Account.Id, Name = doctor.Account.Name,
            DisplayName = doctor.FullName ?? doctor.Account.Name, UserSign = Authorization($"{RtcAppId}/{meeting.IntegerRoomId}/{doctor.Account.Id}"),
            PushUrl = Rtmp(meeting.RoomId + "/" + doctor.Account.Id), PullRtmpUrl = Rtmp(meeting.RoomId + "/" + doctor.Account.Id)
        };

        private static string Rtmp(string path) => "rtmp://127.0.0.1/live/" + path;

        /// <summary>An invited member comes in; the members in learn it.</summary>
        private bool Join(Meeting meeting, string id)
        {
            var member = meeting.Members.Find(m => m.Id == id && m.State == LiveStates.Waiting);
            if (member == null)
            {
                return false;
            }
            member.State = LiveStates.Stream;
            PushToMembers(meeting, new MeetingMemberNotification
            {
                RoomId = meeting.RoomId, Members = new List<MeetingMemberInfoMessage> { member }, LiveTerminals = new List<LiveTerminalMessage>()
            }, id);
            return true;
        }

        /// <summary>An invited member turns the invitation down; the members in learn it.</summary>
        private bool Reject(Meeting meeting, string id)
        {
            lock (_meetingLocker)
            {
                if (meeting.Members.RemoveAll(m => m.Id == id && m.State == LiveStates.Waiting) == 0)
                {
                    return false;
                }
            }
            PushToMembers(meeting, new RejectMeetingNotification { UserId = id, RoomId = meeting.RoomId });
            return true;
        }

        /// <summary>Closes the room; the members left in it are hung up.</summary>
        private LiveStates Close(Meeting meeting)
        {
            if (Meetings.TryRemove(meeting.RoomId, out _))
            {
                foreach (var member in meeting.Members)
                {
                    PushToDoctor(member.Id, new MeetingHangupNotification { HangupReason = LiveStates.Hangup });
                }
            }
            return LiveStates.Closed;
        }

        private void PushToMembers(Meeting meeting, Message notification, string except = null)
        {
            foreach (var member in meeting.Members.Where(m => m.State == LiveStates.Stream && m.Id != except).ToList())
            {
                PushToDoctor(member.Id, notification);
            }
        }

        private bool Board(string subscriberId, IEnumerable<string> recipientIds, string chatSubscriberId, string json)
        {
            foreach (var id in recipientIds ?? Enumerable.Empty<string>())
            {
                PushToDoctor(id, json == null ? new ClearInteractiveBoardNotification { RecipientId = id, ChatSubscriberId = chatSubscriberId }
                    : new InteractiveBoardNotification { SubscriberId = subscriberId, RecipientId = id, ChatSubscriberId = chatSubscriberId, JsonData = json });
            }
            return true;
        }

        private bool RejectEmergency(string id)
        {
            if (!Emergencies.TryRemove(id ?? "", out var emergency))
            {
                return false;
            }
            PushToDoctor(emergency.Asker.Account.Id, new RejectEmergencyConsultationNotification
            {
                Reason = "Rejected", ConsultationId = id, ExpertId = emergency.Asked.Account.Id
            });
            return true;
        }

        /// <summary>Pushes to the connections of the doctor with this account id (none for a doctor the server plays).</summary>
        private void PushToDoctor(string accountId, Message notification)
        {
            var doctor = DoctorById(accountId);
            foreach (var session in doctor == null ? Enumerable.Empty<V1Session>() : V1.SessionsOf(doctor.Account.Name))
            {
                session.Push(notification);
            }
        }

        /// <summary>DES (CBC, PKCS7; key and IV "vCloudQR", as DesBuilder) of UTF-8 text, as base64.</summary>
        private static string Des(string text)
        {
            using var des = DES.Create();
            des.Key = QrKey;
            return Convert.ToBase64String(des.EncryptCbc(Encoding.UTF8.GetBytes(text), QrKey));
        }
    }
}
