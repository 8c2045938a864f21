// The stand-in server's answers to the V2 consultation (JSON-RPC on the HTTP port): the tokens it issues to doctors (accounts
// logged on in the host's consultation page), the consultations it keeps (device, patient, initiator, invited experts, the
// doctors in its live, whiteboard data drawn by others), initiate / accept / join / leave of a live, its heart rate, its detail,
// the device's model and the heart-rate interval of the server setting.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WingInterfaceLibrary.DTO.Common;
using WingInterfaceLibrary.DTO.Consultation;
using WingInterfaceLibrary.DTO.Device;
using WingInterfaceLibrary.DTO.User;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.LiveConsultation.Consultation;
using WingInterfaceLibrary.Request;
using WingInterfaceLibrary.Request.Device;
using WingInterfaceLibrary.Request.User;
using WingInterfaceLibrary.Result.Languge;

namespace VCloudServer
{
    /// <summary>A consultation as the server keeps it; its doctors and device by account name.</summary>
    public class V2Consultation
    {
        public string Code { get; } = Guid.NewGuid().ToString("N");

        public string PatientCode { get; } = Guid.NewGuid().ToString("N");

        public DateTime CreateTime { get; } = DateTime.Now;

        public string DeviceName { get; set; }

        public string PatientName { get; set; }

        public string Initiator { get; set; }

        public List<string> Experts { get; set; } = new List<string>();

        /// <summary>The room of its live, given when the initiator starts it.</summary>
        public int RoomNo { get; set; }

        /// <summary>The doctors in its live, in the order they came.</summary>
        public List<string> InLive { get; } = new List<string>();

        /// <summary>Whiteboard strokes the others drew (the JSON of the web's whiteboard data).</summary>
        public List<string> BoardDatas { get; } = new List<string>();

        /// <summary>The heart rates of each doctor in its live.</summary>
        public ConcurrentDictionary<string, int> HeartRates { get; } = new ConcurrentDictionary<string, int>();
    }

    public partial class StandInServer
    {
        /// <summary>The account name of each doctor token issued.</summary>
        public ConcurrentDictionary<string, string> DoctorTokens { get; } = new ConcurrentDictionary<string, string>();

        public ConcurrentDictionary<string, V2Consultation> Consultations { get; } = new ConcurrentDictionary<string, V2Consultation>();

        /// <summary>The live protocol given to consultations: TransactionFinished is RTMP (push and pull urls for each doctor),
        /// the others RTC (a room and each doctor's sign).</summary>
        public TransactionStatusEnum ConsultationProtocol { get; set; }

        public int LiveConsultationRateSeconds { get; set; } = 10;

        /// <summary>Logs a doctor (an account) on: the token the host hands to the consultation.</summary>
        public string DoctorToken(string name)
        {
            var token = Guid.NewGuid().ToString("N");
            DoctorTokens[token] = Accounts[name].Name;
            return token;
        }

        public V2Consultation AddConsultation(string deviceName, string patientName, string initiator, params string[] experts)
        {
            var consultation = new V2Consultation { DeviceName = deviceName, PatientName = patientName, Initiator = initiator, Experts = experts.ToList() };
            return Consultations[consultation.Code] = consultation;
        }

        /// <summary>Moves the live of a consultation to the next (as the doctors' web page does when they go on to its patient).</summary>
        public void MoveLive(V2Consultation from, V2Consultation to)
        {
            lock (from)
            {
                lock (to)
                {
                    to.InLive.AddRange(from.InLive.Except(to.InLive));
                    to.RoomNo = from.RoomNo;
                    from.InLive.Clear();
                }
            }
        }

        private Account Doctor(string token)
        {
            return token != null && DoctorTokens.TryGetValue(token, out var name) ? Accounts[name] : throw new RpcError(-32602, "invalid token");
        }

        private V2Consultation Consultation(string code)
        {
            return code != null && Consultations.TryGetValue(code, out var consultation) ? consultation : throw new RpcError(-32602, "no such consultation");
        }

        /// <summary>Puts the doctor of the token in the consultation's live if it may come (a running live, unless it starts one).</summary>
        private (Account, V2Consultation) EnterLive(string token, string code, Func<Account, V2Consultation, bool> may, bool starts = false)
        {
            var (doctor, consultation) = (Doctor(token), Consultation(code));
            lock (consultation)
            {
                if (!may(doctor, consultation) || !starts && consultation.InLive.Count == 0)
                {
                    throw new RpcError(-32602, "not a member of this live consultation");
                }
                if (consultation.InLive.Count == 0)
                {
                    consultation.RoomNo = Interlocked.Increment(ref _lastRoomId);
                }
                if (!consultation.InLive.Contains(doctor.Name))
                {
                    consultation.InLive.Add(doctor.Name);
                }
            }
            return (doctor, consultation);
        }

        /// <summary>The doctors in the live and the consultation's device.</summary>
        private List<LiveConsultationMember> LiveMembers(V2Consultation consultation)
        {
            var rtmp = $"rtmp://127.0.0.1/consultation/{consultation.Code}/";
            List<LiveConsultationMember> members;
            lock (consultation)
            {
                members = consultation.InLive.Select(n => Accounts[n]).Select(a => new LiveConsultationMember
                {
                    Id = a.Id, Name = a.Name, MemberType = LiveMemberEnum.LoginedUser, IsOnline = true,
                    SortLevel = a.Name == consultation.Initiator ? 0 : consultation.Experts.Contains(a.Name) ? 1 : 2,
                    LiveData = ConsultationProtocol == TransactionStatusEnum.TransactionFinished
                        ? new LiveData { RtmpPushUrl = rtmp + a.Id, RtmpPullUrl = rtmp + a.Id } : null
                }).ToList();
            }
            if (consultation.DeviceName != null && Accounts.TryGetValue(consultation.DeviceName, out var device))
            {
                members.Add(new LiveConsultationMember
                {
                    Id = device.Id, Name = device.Name, MemberType = LiveMemberEnum.LiveTerminal, IsOnline = V2Tokens.ContainsKey(device.Name),
                    MergedChannel = true, SupportRtc = true
                });
            }
            return members;
        }

        partial void AddV2ConsultationHandlers()
        {
            Http.Rpc<GetUserInfoRequest>(nameof(IUserService), "GetUserInfoAsync", request =>
            {
                var doctor = Doctor(request.Token);
                return new UserDTO { DisplayName = doctor.Name, UserCode = doctor.Id };
            });
            Http.Rpc<InitiateLiveConsultationRequest>(nameof(ILiveConsultationService), "InitiateLiveConsultationAsync", request =>
            {
                var (doctor, consultation) = EnterLive(request.Token, request.ConsultationCode, (d, c) => d.Name == c.Initiator, true);
                return new InitiateLiveConsultationResult
                {
                    ConsultationCode = consultation.Code, RoomNo = consultation.RoomNo, AppId = LiveAppId, LiveProtocol = ConsultationProtocol,
                    InitiatorCode = doctor.Id, UserSign = LiveSign(doctor.Id), MemberLiveDatas = LiveMembers(consultation)
                };
            });
            // Accept and join answer the same fields (JoinLiveConsultationResult reads the same JSON).
            Func<Account, V2Consultation, AcceptLiveConsultationResult> entered = (doctor, consultation) => new AcceptLiveConsultationResult
            {
                ConsultationCode = consultation.Code, RoomNo = consultation.RoomNo, AppId = LiveAppId, LiveProtocol = ConsultationProtocol,
                UserCode = doctor.Id, UserSign = LiveSign(doctor.Id), MemberLiveDatas = LiveMembers(consultation),
                InteractiveBoardDatas = consultation.BoardDatas.Select(b => new InteractiveBoardDataDTO { BoardData = b }).ToList()
            };
            Http.Rpc<AcceptLiveConsultationRequest>(nameof(ILiveConsultationService), "AcceptLiveConsultationAsync", request =>
            {
                var (doctor, consultation) = EnterLive(request.Token, request.ConsultationCode, (d, c) => c.Experts.Contains(d.Name));
                return entered(doctor, consultation);
            });
            Http.Rpc<JoinLiveConsultationRequest>(nameof(ILiveConsultationService), "JoinInLiveConsultationAsync", request =>
            {
                var (doctor, consultation) = EnterLive(request.Token, request.ConsultationCode, (d, c) => d.Name == c.Initiator || c.Experts.Contains(d.Name));
                return entered(doctor, consultation);
            });
            Http.Rpc<LeaveLiveConsultationRequest>(nameof(ILiveConsultationService), "LeaveLiveConsultationAsync", request =>
            {
                var (doctor, consultation) = (Doctor(request.Token), Consultation(request.ConsultationCode));
                lock (consultation)
                {
                    consultation.InLive.Remove(doctor.Name);
                }
                return new LeaveLiveConsultationResult { ConsultationCode = consultation.Code };
            });
            Http.Rpc<LiveConsultationHeartRateRequest>(nameof(ILiveConsultationService), "HeartRateAsync", request =>
            {
                if (request.Token == null || !DoctorTokens.ContainsKey(request.Token))
                {
                    // A pushing device's heart rate (V2Live.cs).
                    return new LiveConsultationHeartRateResult { ConsultationCode = PushHeartRate(request.Token, request.ConsultationCode) };
                }
                var (doctor, consultation) = (Doctor(request.Token), Consultation(request.ConsultationCode));
                lock (consultation)
                {
                    if (!consultation.InLive.Contains(doctor.Name))
                    {
                        throw new RpcError(833, "not in this live consultation");
                    }
                }
                consultation.HeartRates.AddOrUpdate(doctor.Name, 1, (_, n) => n + 1);
                return new LiveConsultationHeartRateResult { ConsultationCode = consultation.Code };
            });
            Http.Rpc<FindConsultationDetailRequest>(nameof(ILiveConsultationService), "FindConsultationDetailAsync", request =>
            {
                Doctor(request.Token);
                var consultation = Consultation(request.ConsultationCode);
                return new ConsultationDetailDTO
                {
                    ConsultationCode = consultation.Code, PatientCode = consultation.PatientCode, CreateTime = consultation.CreateTime,
                    DeviceCode = consultation.DeviceName != null && Accounts.TryGetValue(consultation.DeviceName, out var device) ? device.Id : null,
                    PatientType = OrganizationPatientTypeEnum.PatientType, PatientDatas = new List<DataItemDTO> { new DataItemDTO { Key = "Name", Value = consultation.PatientName } }
                };
            });
            Http.Rpc<GetDeviceRequest>(nameof(IDeviceService), "GetDeviceInfoAsync", request =>
            {
                Doctor(request.Token);
                var device = Accounts.Values.FirstOrDefault(a => a.Id == request.DeviceCode) ?? throw new RpcError(-32602, "no such device");
                return new DeviceExtendInfoDTO { DeviceModel = device.DeviceInfo?.Split(' ')[0] };
            });
            Http.Rpc<TokenRequest>(nameof(IOrganizationService), "GetServerSettingAsync", request =>
            {
                Doctor(request.Token);
                return new ServerSettingResult { LiveConsultationRateSeconds = LiveConsultationRateSeconds };
            });
        }
    }
}
