// The stand-in server's live answers to the V1 terminal (normal and Sonopost devices): live switches, protocol, camera and
// channel settings, recommended resolutions, room signs, live states; the live service, a second V1 port that takes the push
// heart rate and the consultation meetings' members' heart beats; and the notifications that start, close and reconfigure a
// terminal's push.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace VCloudServer
{
    /// <summary>What the server knows of a terminal's live: its settings, what it reported and the room of its push.</summary>
    public class LiveTerminal
    {
        public LiveProtocol Protocol { get; set; } = LiveProtocol.RTC;

        public LiveDataMode PushLiveMode { get; set; } = LiveDataMode.Merge;

        public bool LiveEnabled { get; set; }

        public bool CameraLiveEnabled { get; set; }

        public ChangeCameraSettingRequest CameraSetting { get; set; }

        public List<TerminalChannelInfoMessage> Channels { get; set; } = new List<TerminalChannelInfoMessage>();

        /// <summary>The live states reported, in order ("Pushing"; a Sonopost channel's as "Main:Pushing").</summary>
        public ConcurrentQueue<string> States { get; } = new ConcurrentQueue<string>();

        /// <summary>The room of the running live, 0 when none.</summary>
        public int RoomId { get; set; }

        public int HeartRates { get; set; }
    }

    public partial class StandInServer
    {
        private int _lastRoomId = 1000;

        /// <summary>The live service: the port whose "host:port" the live notifications name for the push heart rate.</summary>
        public V1Server LiveService { get; private set; }

        public string LiveServiceUrl => $"127.0.0.1:{LiveService.Port}";

        public int LiveAppId { get; set; } = 1400000001;

        public ConcurrentDictionary<string, LiveTerminal> Lives { get; } = new ConcurrentDictionary<string, LiveTerminal>();

        /// <summary>The recommended capture resolutions by brand and model that Sonopost devices ask for.</summary>
        public List<PushLiveConfigMessage> PushLiveConfigs { get; } = new List<PushLiveConfigMessage>();

        public LiveTerminal LiveOf(string terminalName) => Lives.GetOrAdd(terminalName, n => new LiveTerminal());

        public void AddRecommendedResolution(string brand, string model, int width, int height)
        {
            var config = PushLiveConfigs.FirstOrDefault(c => c.Brand == brand);
            if (config == null)
            {
                PushLiveConfigs.Add(config = new PushLiveConfigMessage { Brand = brand, PushLiveModelConfigs = new List<PushLiveModelConfigMessage>() });
            }
            config.PushLiveModelConfigs.Add(new PushLiveModelConfigMessage { Model = model, RecommendWidth = width, RecommendHeight = height });
        }

        /// <summary>The sign that lets a user into a room of the live service.</summary>
        private string LiveSign(string userId) => Authorization("live:" + userId);

        partial void AddLiveHandlers()
        {
            if (LiveService == null)
            {
                LiveService = new V1Server(0);
                LiveService.Handle<LiveHeartRateRequest>((session, request) =>
                {
                    // A member's heart beat in a consultation meeting (RoomId the meeting's room), while the meeting is open.
                    if (Meetings.TryGetValue(request.RoomId ?? "", out var meeting) && meeting.Members.Any(m => m.Id == request.SubscriberId))
                    {
                        meeting.HeartRates++;
                        return Result(true);
                    }
                    var account = Accounts.Values.FirstOrDefault(a => a.Id == request.RoomId);
                    var live = account == null ? null : LiveOf(account.Name);
                    session.Account = request.RoomId; // the connection carries this terminal's heart rate
                    if (live?.RoomId > 0)
                    {
                        live.HeartRates++;
                    }
                    return Result(live?.RoomId > 0);
                });
            }
            V1.Handle<ChangeTerminalLiveEnabledRequest>((session, request) =>
            {
                var account = LoggedOn(request);
                if (account != null)
                {
                    var live = LiveOf(account.Name);
                    live.LiveEnabled = request.TerminalLiveEnabled;
                    live.CameraLiveEnabled = request.CameraLiveEnabled;
                }
                return Result(account != null);
            });
            V1.Handle<GetLiveProtocolRequest>((session, request) =>
            {
                var account = LoggedOn(request);
                return account == null ? Result(false) : new GetLiveProtocolResult { LiveProtocol = LiveOf(account.Name).Protocol };
            });
            V1.Handle<ChangeCameraSettingRequest>((session, request) =>
            {
                var account = LoggedOn(request);
                if (account != null && account.Id == request.TerminalId)
                {
                    LiveOf(account.Name).CameraSetting = request;
                }
                return new ChangeCameraSettingResult { IsSuccess = account != null && account.Id == request.TerminalId };
            });
            V1.Handle<CheckTerminalRoomRequest>((session, request) => new CheckTerminalRoomResult
            {
                IsExist = Accounts.Values.Any(a => a.Id == request.TerminalId && LiveOf(a.Name).RoomId > 0)
            });
            V1.Handle<GetLiveRoomSignRequest>((session, request) => LoggedOn(request) == null ? Result(false) : new GetLiveRoomSignResult
            {
                UserSign = LiveSign(request.RoomId), AppId = LiveAppId, IntegerRoomId = Interlocked.Increment(ref _lastRoomId)
            });
            V1.Handle<UpdateTerminalLiveStateRequest>((session, request) =>
            {
                var account = LoggedOn(request);
                if (account != null)
                {
                    LiveOf(account.Name).States.Enqueue(request.State.ToString());
                }
                return Result(account != null);
            });
            V1.Handle<UpdateTerminalMultiLiveStateRequest>((session, request) =>
            {
                var account = LoggedOn(request);
                if (account != null)
                {
                    LiveOf(account.Name).States.Enqueue($"{request.LiveChannelName}:{request.State}");
                }
                return Result(account != null);
            });
            V1.Handle<GetPushLiveConfigRequest>((session, request) =>
            {
                var account = LoggedOn(request);
                var live = account == null ? null : LiveOf(account.Name);
                return live == null ? Result(false) : new GetPushLiveConfigResult
                {
                    PushLiveMode = live.PushLiveMode, LiveProtocol = live.Protocol, PushLiveConfigs = PushLiveConfigs.ToList()
                };
            });
            V1.Handle<NewUpdateTerminalMultiRelatedInfoRequest>((session, request) =>
            {
                var account = LoggedOn(request);
                if (account != null)
                {
                    LiveOf(account.Name).Channels = request.TerminalChannels ?? new List<TerminalChannelInfoMessage>();
                }
                return Result(account != null);
            });
        }

        /// <summary>Opens a room for a normal terminal's push and starts it (StartLiveNotification).</summary>
        public bool StartLive(string terminalName)
        {
            if (!Accounts.TryGetValue(terminalName, out var account))
            {
                return false;
            }
            var live = LiveOf(terminalName);
            live.RoomId = Interlocked.Increment(ref _lastRoomId);
            return PushTo(terminalName, new StartLiveNotification
            {
                LiveProtocol = live.Protocol, TerminalId = account.Id, IntegerRoomId = live.RoomId, LiveServiceUrl = LiveServiceUrl, AppId = LiveAppId,
                UserSign = LiveSign(account.Id), TerminalPushUrl = live.Protocol == LiveProtocol.RTMP ? $"rtmp://127.0.0.1/live/{account.Id}" : null
            });
        }

        /// <summary>Opens a room for a Sonopost terminal's push and starts it on the enabled channels it reported, or on the named
        /// ones (NewStartLiveNotification).</summary>
        public bool StartSonopostLive(string terminalName, params string[] channels)
        {
            if (!Accounts.TryGetValue(terminalName, out var account))
            {
                return false;
            }
            var live = LiveOf(terminalName);
            live.RoomId = Interlocked.Increment(ref _lastRoomId);
            return PushTo(terminalName, new NewStartLiveNotification
            {
                LiveServiceUrl = LiveServiceUrl, LiveProtocol = live.Protocol, PushLiveMode = live.PushLiveMode, AppId = LiveAppId, IntegerRoomId = live.RoomId,
                PushChannels = live.Channels.Where(c => c.Enable && (channels.Length == 0 || channels.Contains(c.Name))).Select(c => new PushChannelMessage
                {
                    Name = c.Name, Width = c.Width, Height = c.Height, UserId = $"{account.Id}_{c.Name}", UserSign = LiveSign($"{account.Id}_{c.Name}"),
                    Url = live.Protocol == LiveProtocol.RTMP ? $"rtmp://127.0.0.1/live/{account.Id}_{c.Name}" : null
                }).ToList()
            });
        }

        /// <summary>Closes the terminal's room (CloseLiveNotification).</summary>
        public bool CloseLive(string terminalName)
        {
            LiveOf(terminalName).RoomId = 0;
            return PushTo(terminalName, new CloseLiveNotification());
        }

        /// <summary>Changes how a Sonopost terminal pushes (TerminalPushLiveConfigNotification).</summary>
        public bool ChangePushLiveConfig(string terminalName, LiveDataMode pushLiveMode, LiveProtocol protocol)
        {
            if (!Accounts.TryGetValue(terminalName, out var account))
            {
                return false;
            }
            var live = LiveOf(terminalName);
            live.PushLiveMode = pushLiveMode;
            live.Protocol = protocol;
            return PushTo(terminalName, new TerminalPushLiveConfigNotification { TerminalId = account.Id, PushLiveMode = pushLiveMode, LiveProtocol = protocol });
        }

        private bool PushTo(string terminalName, Alsaren.IUS.Common.Network.Transfer.Message notification)
        {
            var sessions = V1.SessionsOf(terminalName).ToList();
            sessions.ForEach(s => s.Push(notification));
            return sessions.Count > 0;
        }
    }
}
