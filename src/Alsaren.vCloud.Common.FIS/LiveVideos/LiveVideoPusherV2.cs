/*
 * Runs one live video push session at a time. It picks a pusher implementation from factories the
 * caller registers, keyed by protocol and mode, then starts or stops it and reports the live state
 * to the device service. LiveStateChanged is the main entry: a live event is mapped to a pusher
 * type, the pusher is created by InitPusher and started, and any other event stops it. Each start
 * arms a 30-second watchdog. The watchdog reports Offlined unless the pusher's first channel-state
 * event reports first, and _hasReportedStatus plus the reset event let only one of the two win.
 * Pushing, living flags and the consultation code are mirrored onto the LiveVideoStatusChecker
 * singleton.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.Request.Device;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    /// <summary>
    /// Wraps a single active ILiveVideoPusherV2 and an optional heart-rate keeper; _pusher is null
    /// whenever no push session exists.
    /// </summary>
    public class LiveVideoPusherV2 : IDisposable
    {
        /// <summary>
        /// Becomes true only after a pusher starts successfully and false only after one stops
        /// successfully, so a failed stop leaves it true.
        /// </summary>
        public bool IsPushing { get; private set; } = false;

        public ILiveVideoPusherV2 LiveVideoPusher => _pusher;

        public event EventHandler<PusherState> PusherStateChanged;

        public event EventHandler<LiveNotificationArgs> LiveNotification;

        /// <summary>
        /// Factories keyed by pusher type; InitPusher calls one per start, so each session gets a
        /// fresh pusher instance.
        /// </summary>
        private readonly ConcurrentDictionary<EnumPusherType, Func<ILiveVideoPusherV2>> _pusherCreations;
        /// <summary>
        /// Guards _pusher and _pushHeartRateKeeper; it is re-entered when StopPusher runs inside
        /// InitPusher or calls StopHeartRateKeeper, which Monitor locks allow.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Holds the objects returned by Clone, not the caller's objects, and is passed to every
        /// StartPusher including restarts.
        /// </summary>
        private readonly List<CPVideoDeviceOutputInfo> _currentVideoDeviceInfoList;
        private readonly object _currentDeviceInfolocker = new object();
        private IExtendedData _currentExtendData;
        private readonly string _token;
        private readonly ILiveConsultationService _liveConsultationService;
        private readonly IDeviceService _deviceService;
        private readonly IEducationService _educationService;
        private readonly string _deviceModel;
        private readonly string _deviceType;
        private readonly string _softwareVersion;
        /// <summary>
        /// Replaced on every start, so a watchdog task left over from an earlier start can tell by
        /// reference that it is stale.
        /// </summary>
        private ManualResetEvent _manualResetEvent = new ManualResetEvent(false);
        private readonly object _reportLocker = new object();
        private EnumPusherType _currentPushType;
        private ILiveVideoPusherV2 _pusher;
        /// <summary>
        /// True once some live state has been reported for the current start; it blocks both the
        /// watchdog report and any further channel-state reports.
        /// </summary>
        private bool _hasReportedStatus;
        /// <summary>
        /// Room number sent with every state report; it is set from the RTC room id and reset to 0
        /// for RTMP.
        /// </summary>
        private int _rtcRoomNo;

        public LiveVideoPusherV2(string token, ILiveConsultationService liveConsultationService,
            IDeviceService deviceService, IEducationService educationService,
            string deviceModel, string deviceType, string softwareVersion)
        {
            _token = token;
            _liveConsultationService = liveConsultationService;
            _deviceService = deviceService;
            _educationService = educationService;
            _deviceModel = deviceModel;
            _deviceType = deviceType;
            _softwareVersion = softwareVersion;
            _currentVideoDeviceInfoList = new List<CPVideoDeviceOutputInfo>();
            _pusherCreations = new ConcurrentDictionary<EnumPusherType, Func<ILiveVideoPusherV2>>();
        }

        /// <summary>
        /// TryAdd ignores a second registration for the same type, so the first factory registered
        /// stays in use.
        /// </summary>
        public void RegisterPusher(EnumPusherType type, Func<ILiveVideoPusherV2> pusher)
        {
            _pusherCreations.TryAdd(type, pusher);
        }

        /// <summary>
        /// Replaces the whole list under its own lock; a later start uses whatever the list holds
        /// at that moment.
        /// </summary>
        public void UpdateCurrentVideoDeviceInfoList(List<CPVideoDeviceOutputInfo> infos)
        {
            lock (_currentDeviceInfolocker)
            {
                _currentVideoDeviceInfoList.Clear();
                foreach (var info in infos)
                {
                    var cloneInfo = info.Clone() as CPVideoDeviceOutputInfo;
                    _currentVideoDeviceInfoList.Add(cloneInfo);
                }
            }
        }

        private bool _isPaused;

        /// <summary>
        /// Pausing stops the pusher and suppresses the closing Prepared event. Unpausing only
        /// clears the flag and does not restart anything.
        /// </summary>
        public void SetIsPaused(bool isPaused)
        {
            Logger.WriteLineInfo($"{nameof(LiveVideoPusherV2)} Set IsPaused:{isPaused}");
            _isPaused = isPaused;
            if (isPaused)
            {
                StopPusher(isPaused);
            }
        }

        public void LiveStateChanged(LiveEventArgs e)
        {
            try
            {
                // A repeated live event while pushing is ignored, so the running pusher is not
                // replaced.
                if (e.IsLive && IsPushing)
                {
                    Logger.WriteLineError($"{nameof(LiveVideoPusherV2)} LiveStateChanged Error,it is already pushing.");
                    return;
                }

                if (e.IsLive)
                {
                    // If the mapping or InitPusher throws an ArgumentException, the catch below
                    // logs it and no pusher is started.
                    _currentPushType = ConvertToPusherType(e);
                    Logger.WriteLineInfo($"{nameof(LiveVideoPusherV2)} Current Push Type:{_currentPushType}");
                    InitPusher(_currentPushType);
                    StartPusher(e.ExtendedData);
                }
                else
                {
                    StopPusher();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"{nameof(LiveVideoPusherV2)} Receive Live State Error:{ex}");
            }
        }

        public void SetMute(bool isMute)
        {
            lock (_locker)
            {
                _pusher?.SetMute(isMute);
            }
        }

        public void SwitchMic(string micId)
        {
            lock (_locker)
            {
                _pusher?.SwitchMic(micId);
            }
        }

        /// <summary>
        /// Raises Preparing before the attempt and Prepared after it, whatever the outcome. It
        /// relies on InitPusher having set _pusher; if _pusher is null, the exception is caught and
        /// logged.
        /// </summary>
        protected virtual void StartPusher(IExtendedData pushParams)
        {
            PusherStateChanged?.Invoke(this, PusherState.Preparing);
            try
            {
                lock (_locker)
                {
                    _hasReportedStatus = false;
                    // A fresh event per start so this start's watchdog waits only on this start's
                    // signal.
                    _manualResetEvent = new ManualResetEvent(false);
                    // The handler is attached before the start call so a state change raised
                    // during the start is not missed.
                    _pusher.ChannelStateChanged += OnChannelStateChanged;
                    if (_pusher.StartPusher(pushParams, _currentVideoDeviceInfoList))
                    {
                        // The watchdog runs only when the start call succeeded; failure is
                        // reported directly below.
                        Task.Run(ReportLiveStateTask);
                        Logger.WriteLineInfo($"{nameof(LiveVideoPusherV2)} Start Pusher Success!");
                        _currentExtendData = pushParams;
                        IsPushing = true;
                        LiveVideoStatusChecker.Instance.IsPushing = true;
                        if (pushParams is RtcExtendedData rtcExtendedData)
                        {
                            _rtcRoomNo = rtcExtendedData.RoomId;
                            if (!CommonParameter.Instance.IsSonopost)
                            {
                                // Only the first user info in the Big category counts. Its size is
                                // announced only when width and height are both positive, and
                                // never on Sonopost.
                                var bigChannel = rtcExtendedData.UserInfos.FirstOrDefault(x => x.Category == EnumLiveChannelCategory.Big);
                                if (bigChannel != null && bigChannel.Width > 0 && bigChannel.Height > 0)
                                {
                                    LiveNotification?.Invoke(this, new LiveNotificationArgs(true, bigChannel.Width, bigChannel.Height));
                                }
                            }
                        }
                        else if (pushParams is RtmpExtendedData rtmpExtendedData)
                        {
                            // RTMP has no room, so reports made during this session carry room
                            // number 0.
                            _rtcRoomNo = 0;
                            if (!CommonParameter.Instance.IsSonopost)
                            {
                                var bigChannel =
                                    rtmpExtendedData.UserInfos.FirstOrDefault(x => x.Category == EnumLiveChannelCategory.Big);
                                if (bigChannel != null && bigChannel.Width > 0 && bigChannel.Height > 0)
                                {
                                    LiveNotification?.Invoke(this, new LiveNotificationArgs(true, bigChannel.Width, bigChannel.Height));
                                }
                            }
                        }
                    }
                    else
                    {
                        // The flag is set before reporting so a late channel-state event, whose
                        // handler is still attached, cannot report over this Offlined.
                        _hasReportedStatus = true;
                        UpdateChannelState(DeviceLiveStateEnum.Offlined, "Terminal Start Pushing Failed");
                        Logger.WriteLineError($"{nameof(LiveVideoPusherV2)} Start Pusher Fail!");
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"{nameof(LiveVideoPusherV2)} Start Pusher Error:{ex}");
            }

            PusherStateChanged?.Invoke(this, PusherState.Prepared);
        }

        /// <summary>
        /// Captures the current reset event and waits up to 30000 ms. For example, if no channel
        /// event arrives in 30 s, the event is still the current one and nothing has been reported,
        /// so Offlined with "Start Pushing Error" is sent. If a restart replaced the event
        /// meanwhile, the reference check fails and this stale task exits silently.
        /// </summary>
        private void ReportLiveStateTask()
        {
            try
            {
                var resetEvent = _manualResetEvent;
                resetEvent.WaitOne(30 * 1000);
                lock (_reportLocker)
                {
                    if (resetEvent == _manualResetEvent && !_hasReportedStatus)
                    {
                        UpdateChannelState(DeviceLiveStateEnum.Offlined, "Start Pushing Error");
                        _hasReportedStatus = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"ReportLiveStateTask Error:{e}");
            }
        }

        /// <summary>
        /// With no pusher it returns from inside the lock, so Preparing is raised but Prepared is
        /// not. needInform additionally signals the status checker that this machine's consultation
        /// stopped pushing.
        /// </summary>
        public void StopPusher(bool isPaused = false, bool needInform = false)
        {
            PusherStateChanged?.Invoke(this, PusherState.Preparing);
            try
            {
                lock (_locker)
                {
                    if (_pusher == null)
                    {
                        return;
                    }

                    // Marks the session as reported and wakes the watchdog so it exits without
                    // sending Offlined.
                    _hasReportedStatus = true;
                    _manualResetEvent.Set();
                    _pusher.ChannelStateChanged -= OnChannelStateChanged;
                    // If the stop call fails, the pusher, the heart-rate keeper and IsPushing are
                    // all kept, but Closeing is still reported below.
                    if (_pusher.StopPusher())
                    {
                        Logger.WriteLineInfo($"{nameof(LiveVideoPusherV2)} Stop Pusher Success!");
                        // The heart-rate keeper is torn down only together with a successfully
                        // stopped pusher.
                        StopHeartRateKeeper();
                        _pusher.Dispose();
                        _pusher = null;
                        IsPushing = false;
                        LiveVideoStatusChecker.Instance.IsPushing = false;
                    }
                    else
                    {
                        Logger.WriteLineError($"{nameof(LiveVideoPusherV2)} Stop Pusher Fail!");
                    }

                    // Sent whether or not the stop succeeded, with the room number of the last
                    // session.
                    UpdateChannelState(DeviceLiveStateEnum.Closeing, "Terminal Close Pushing");

                    if (!CommonParameter.Instance.IsSonopost)
                    {
                        LiveNotification?.Invoke(this, new LiveNotificationArgs(false, 0, 0));
                    }
                    if (needInform)
                    {
                        // The checker event is raised on a pool thread so its handlers do not run
                        // while _locker is held.
                        Task.Run(() =>
                        {
                            LiveVideoStatusChecker.Instance.CurrentMachineConsultationStopPushingEvent?.Invoke(this, EventArgs.Empty);
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"{nameof(LiveVideoPusherV2)} Stop Pusher Error:{e}");
            }

            // While paused the Prepared event is held back.
            if (!isPaused)
            {
                PusherStateChanged?.Invoke(this, PusherState.Prepared);
            }

        }

        /// <summary>
        /// Reuses the saved pusher type and extended data, including any HeartRateCode written into
        /// it. The heart-rate keeper stopped by StopPusher is not restarted here.
        /// </summary>
        public void ReStartPusher()
        {
            if (!IsPushing) return;
            Logger.WriteLineInfo($"{nameof(LiveVideoPusherV2)} Restart Pusher");
            StopPusher();
            InitPusher(_currentPushType);
            StartPusher(_currentExtendData);
        }

        /// <summary>
        /// Only the first channel-state event after a start is reported; it also releases the
        /// watchdog. Later events are just logged.
        /// </summary>
        private void OnChannelStateChanged(object sender, ChannelStateEventArgsV2 e)
        {
            try
            {
                Logger.WriteLineInfo(
                    $"{nameof(LiveVideoPusherV2)} Update Channel State:{e.Category}_{e.State}");
                lock (_reportLocker)
                {
                    if (!_hasReportedStatus)
                    {
                        UpdateChannelState(e.State, "Terminal Start Pushing");
                        _hasReportedStatus = true;
                        _manualResetEvent.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"{nameof(LiveVideoPusherV2)} Update Channel State Error:{ex}");
            }
        }

        /// <summary>
        /// Does nothing when the feature is released. Report failures and exceptions are logged and
        /// never thrown to the caller.
        /// </summary>
        public void UpdateChannelState(DeviceLiveStateEnum state, string message)
        {
            try
            {
                if (CommonParameter.Instance.IsFeatureReleased)
                {
                    Logger.WriteLineError($"UpdateChannelState Skipped,because the feature released");
                    return;
                }
                var request = new ReportLiveStateRequest
                {
                    Token = _token,
                    RoomNo = _rtcRoomNo,
                    LiveState = state,
                    Message = message
                };
                if (JsonRpcHelper.ReportLiveState(_deviceService, request))
                {
                    Logger.WriteLineInfo($"JsonRPCHelper ReportLiveState Sucess: State:{state},Message:{message}");
                }
                else
                {
                    Logger.WriteLineError($"JsonRPCHelper ReportLiveState Fail: State:{state},Message:{message}");
                }
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"{nameof(LiveVideoPusherV2)} UpdateChannelState Error:{e}");
            }
        }

        private PushHeartRateKeeperV2 _pushHeartRateKeeper;

        /// <summary>
        /// Requires an active push, a non-blank code and no running keeper; any failed check logs
        /// and returns. The code is copied into the saved extended data so a restart carries it.
        /// </summary>
        public void StartHeartRateKeeper(string heartRateCode, int interval, EnumHeartRateType heartRateType)
        {
            lock (_locker)
            {
                if (!IsPushing)
                {
                    Logger.WriteLineError(
                        $"{nameof(LiveVideoPusherV2)} Start PushHeartRateKeeper Fail,Because it isn't Pushing");
                    return;
                }

                if (string.IsNullOrWhiteSpace(heartRateCode))
                {
                    Logger.WriteLineError($"{nameof(LiveVideoPusherV2)} Start PushHeartRateKeeper Fail,Because heartRateCode is null");
                    return;
                }
                if (_pushHeartRateKeeper != null)
                {
                    Logger.WriteLineError($"{nameof(LiveVideoPusherV2)} Start PushHeartRateKeeper Fail,Because it is busy");
                    return;
                }

                if (_currentExtendData != null)
                {
                    _currentExtendData.HeartRateCode = heartRateCode;
                }
                // Only Consultation and Education create a keeper; any other type leaves it null,
                // nothing is started, yet the start is still logged.
                switch (heartRateType)
                {
                    case EnumHeartRateType.Consultation:
                        _pushHeartRateKeeper =
                         new PushHeartRateKeeperV2(_token, heartRateCode, interval,
                             _liveConsultationService);
                        LiveVideoStatusChecker.Instance.IsConsultationLiving = true;
                        LiveVideoStatusChecker.Instance.CurrentConsultationCode = heartRateCode;
                        break;
                    case EnumHeartRateType.Education:
                        _pushHeartRateKeeper =
                            new PushHeartRateKeeperV2(_token, heartRateCode, interval,
                                _educationService);
                        LiveVideoStatusChecker.Instance.IsEducationLiving = true;
                        break;
                }

                if (_pushHeartRateKeeper != null)
                {
                    _pushHeartRateKeeper.Offlined += OnOfflined;
                    _pushHeartRateKeeper.Start();
                }
                Logger.WriteLineInfo($"{nameof(LiveVideoPusherV2)} Start PushHeartRateKeeper,HeartRateType:{heartRateType}");
            }
        }

        /// <summary>
        /// The status checker flags and code are cleared even when no keeper was running.
        /// </summary>
        public void StopHeartRateKeeper()
        {
            lock (_locker)
            {
                if (_pushHeartRateKeeper != null)
                {
                    _pushHeartRateKeeper.Offlined -= OnOfflined;
                    _pushHeartRateKeeper.Stop();
                    _pushHeartRateKeeper = null;
                    Logger.WriteLineInfo($"{nameof(LiveVideoPusherV2)} Stop PushHeartRateKeeper");
                }
            }
            LiveVideoStatusChecker.Instance.IsConsultationLiving = false;
            LiveVideoStatusChecker.Instance.IsEducationLiving = false;
            LiveVideoStatusChecker.Instance.CurrentConsultationCode = null;
        }

        /// <summary>
        /// Offline notices from the keeper are only logged; the pusher keeps running.
        /// </summary>
        private void OnOfflined(object sender, EventArgs e)
        {
            Logger.WriteLineInfo($"{nameof(LiveVideoPusherV2)} Pusher is offline");
        }

        /// <summary>
        /// An unregistered type throws before the current pusher is touched. Otherwise any existing
        /// pusher is stopped first and a new one is built by the factory.
        /// </summary>
        private void InitPusher(EnumPusherType type)
        {
            lock (_locker)
            {
                Func<ILiveVideoPusherV2> creator;
                if (_pusherCreations.TryGetValue(type, out creator))
                {
                    if (_pusher != null)
                    {
                        StopPusher();
                    }
                    _pusher = creator();
                }
                else
                {
                    throw new ArgumentException($"{nameof(LiveVideoPusherV2)} Not support Mode {type}");
                }
            }

        }

        /// <summary>
        /// Maps protocol, push mode and merge type to a pusher type. For example, Rtc with
        /// ServerMerge and Delay gives RtcPureMergePusher, and Rtc with ServerMerge and Speed gives
        /// RtcMultiChannelPusher. Any combination not matched below throws ArgumentException.
        /// </summary>
        private EnumPusherType ConvertToPusherType(LiveEventArgs liveEventArgs)
        {
            if (liveEventArgs.Protocol == EnumLiveProtocol.Rtc)
            {
                var rtcExtendedData = liveEventArgs.ExtendedData as RtcExtendedData;
                if (liveEventArgs.PushMode == EnumLiveDataMode.ServerMerge)
                {
                    if (liveEventArgs.ExtendedData.MergeType == EnumMergeType.Delay)
                    {
                        return EnumPusherType.RtcPureMergePusher;
                    }
                    else if (liveEventArgs.ExtendedData.MergeType == EnumMergeType.Speed)
                    {
                        return EnumPusherType.RtcMultiChannelPusher;
                    }
                }
                else if (liveEventArgs.PushMode == EnumLiveDataMode.DoubleVideo)
                {
                    // With two user infos this gives RtcDoubleVideoPusher; with one or none it
                    // gives RtcDoubleVideoPusher1.
                    bool isMerge = rtcExtendedData.UserInfos.Count() > 1;
                    if (isMerge)
                    {
                        return EnumPusherType.RtcDoubleVideoPusher;
                    }
                    else
                    {
                        return EnumPusherType.RtcDoubleVideoPusher1;
                    }
                }
            }
            else if (liveEventArgs.Protocol == EnumLiveProtocol.Rtmp)
            {
                var rtmpExtendedData = liveEventArgs.ExtendedData as RtmpExtendedData;
                if (liveEventArgs.PushMode == EnumLiveDataMode.ServerMerge)
                {
                    if (liveEventArgs.ExtendedData.MergeType == EnumMergeType.Delay)
                    {
                        return EnumPusherType.RtmpPureMergePusher;
                    }
                    else if (liveEventArgs.ExtendedData.MergeType == EnumMergeType.Speed)
                    {
                        return EnumPusherType.RtmpMultiChannelPusher;
                    }
                }
                else if (liveEventArgs.PushMode == EnumLiveDataMode.DoubleVideo)
                {
                    // The RTMP counterpart of the RTC rule: more than one user info gives
                    // RtmpDoubleVideoPusher, otherwise RtmpDoubleVideoPusher1.
                    bool isMerge = rtmpExtendedData.UserInfos.Count() > 1;
                    if (isMerge)
                    {
                        return EnumPusherType.RtmpDoubleVideoPusher;
                    }
                    else
                    {
                        return EnumPusherType.RtmpDoubleVideoPusher1;
                    }
                }
            }
            throw new ArgumentException($"{nameof(LiveVideoPusherV2)} Unknown Pusher type");
        }

        /// <summary>
        /// After the factories are cleared, a later live event fails in InitPusher with an
        /// ArgumentException, which LiveStateChanged catches and logs.
        /// </summary>
        public void Dispose()
        {
            StopPusher();
            _pusherCreations.Clear();
        }

        /// <summary>
        /// Updates the running keeper and the saved extended data so a restart uses the new code.
        /// The checker's code changes only while a consultation is live.
        /// </summary>
        public void ChangeConsultationCode(string consultationCode)
        {
            _pushHeartRateKeeper?.SetHeartRateCode(consultationCode);
            if (_currentExtendData != null)
            {
                _currentExtendData.HeartRateCode = consultationCode;
            }
            if (LiveVideoStatusChecker.Instance.IsConsultationLiving)
            {
                LiveVideoStatusChecker.Instance.CurrentConsultationCode = consultationCode;
            }
        }

        /// <summary>
        /// Gets room credentials from the device service and runs the test on a freshly created RTC
        /// single pusher, separate from _pusher. A null result or any exception returns false.
        /// </summary>
        public bool StartSpeedTest()
        {
            try
            {
                var createLiveRoomInfoRequest = new CreateLiveRoomInfoRequest
                {
                    DeviceModel = _deviceModel,
                    DeviceType = _deviceType,
                    DeviceUniqueCode = CommonParameter.Instance.MachineId,
                    SoftwareVersion = _softwareVersion
                };

                var createLiveRoomInfoResult = JsonRpcHelper.CreateLiveRoomInfo(_deviceService,
                    createLiveRoomInfoRequest);
                if (createLiveRoomInfoResult == null)
                {
                    throw new InvalidDataException($"JsonRPCHelper CreateLiveRoomInfo Result is null");
                }

                var rtcPusher = CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateRTCSinglePusherV2();
                // The AppId from the room info is cast to uint for the speed test call.
                return rtcPusher.StartSpeedTest((uint)createLiveRoomInfoResult.AppId, createLiveRoomInfoResult.UserCode, createLiveRoomInfoResult.UserSign);
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"{nameof(LiveVideoPusherV2)} StartSpeedTest Fail:{e}");
                return false;
            }
        }
    }
}
