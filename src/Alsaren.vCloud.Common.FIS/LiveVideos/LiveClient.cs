/*
 * Drives a terminal's live video push. It builds one RTC or RTMP pusher through the cross-platform
 * pusher factory, starts it with the shared singleton push configuration, and relays the pusher's
 * preview frames and notifications to its own subscribers. After a successful start, a heartbeat
 * keeper bound to the client leaf is recreated, and Stop tears it down and clears the
 * configuration's push flag. State changes reported by the pusher come back through
 * UpdateLiveState, which records them and reports them to the server. The protocol is fetched from
 * the server on each GetLiveProtocol call. NotifyStatusAndResolutions uses that protocol to send
 * camera sizes before calling Retry, which restarts pushing only if the server still has the
 * terminal's room.
 */
using System;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    /// <summary>
    /// Holds at most one pusher in _pusher. It is created on the first Start or
    /// StartOnlyPreviewImage and reused by later calls, even ones that name the other protocol,
    /// until Dispose drops it.
    /// </summary>
    internal class LiveClient : IDisposable
    {
        /// <summary>
        /// Raised with each preview frame the current pusher captures, re-sent with this client as
        /// sender.
        /// </summary>
        public event EventHandler<CPVideoFrameData> PreviewCameraCapured;
        /// <summary>
        /// Raised only from GetLiveProtocol, and only when the protocol the server returns differs
        /// from the one last stored.
        /// </summary>
        public event EventHandler<LiveProtocol> LiveProtocolChanged;
        /// <summary>
        /// Forwards the pusher's live notifications, with this client as sender.
        /// </summary>
        public event EventHandler<LiveNotificationArgs> LiveNotification;
        private readonly ClientLeaf _clientLeaf;
        /// <summary>
        /// The screen size is passed unchanged to every pusher this class creates, including the
        /// temporary ones used for the speed test and size reporting.
        /// </summary>
        private readonly int _usScreenWidth;
        private readonly int _usScreenHeight;
        private ILiveVideoPusher _pusher;
        /// <summary>
        /// Set only after a successful Start and cleared by StopPushHeartRateKeeper; each
        /// successful Start replaces it with a new keeper.
        /// </summary>
        private PushHeartRateKeeper _pushHeartRateKeeper;
        /// <summary>
        /// Written by Start's failure path, by Stop and by the pusher's state callback, which runs
        /// on a pool thread; Start reads it only to skip a second start while Pushing.
        /// </summary>
        private EnumLiveStates _liveState;
        /// <summary>
        /// Last protocol seen from the server, assumed Rtc at first; GetLiveProtocol compares
        /// against it to decide whether to raise LiveProtocolChanged.
        /// </summary>
        private LiveProtocol _liveProtocol;
        /// <summary>
        /// Makes GetLiveProtocol's server call, compare, store and event happen for one caller at a
        /// time.
        /// </summary>
        private readonly object _getLiveProtocolLock = new object();
        /// <summary>
        /// Starts in the Stopped state with Rtc assumed; no pusher or heartbeat exists until Start
        /// or StartOnlyPreviewImage runs.
        /// </summary>
        public LiveClient(ClientLeaf clientLeaf, int usScreenWidth, int usScreenHeight)
        {
            _clientLeaf = clientLeaf;
            _liveState = EnumLiveStates.Stopped;
            _liveProtocol = LiveProtocol.Rtc;
            _usScreenWidth = usScreenWidth;
            _usScreenHeight = usScreenHeight;
        }
        /// <summary>
        /// Starts pushing with the given protocol, but only while the shared configuration's
        /// ShouldPushData is set; otherwise nothing starts and the heartbeat is left as it was.
        /// Exceptions are logged and set the state to Stopped rather than reaching the caller.
        /// </summary>
        public void Start(LiveProtocol liveProtocol)
        {
            try
            {
                CPCombineSmartPushConfiguration smartPushConfigurationInfo = CPCombineSmartPushConfiguration.Instance;
                // Only the Pushing state blocks a new start; Stopped or any other state lets it
                // proceed.
                if (_liveState == EnumLiveStates.Pushing)
                {
                    Logger.WriteLineInfo("LiveClient is pushing ,not do start");
                    return;
                }
                bool result = false;
                // Set on the shared configuration before that configuration is handed to the
                // pusher's Start below.
                smartPushConfigurationInfo.IsPushOnce = true;
                if (liveProtocol == LiveProtocol.Rtc)
                {
                    if (smartPushConfigurationInfo.ShouldPushData)
                    {
                        // An existing pusher is reused, so the room id, sign and resolution passed
                        // here only take effect on first creation. UpdateLiveState is the callback
                        // through which the pusher reports its state changes.
                        if (_pusher == null)
                        {
                            _pusher = CrossPlatformHelper.Instance.LiveVideoPusherCreator.CreateRtcPusher(smartPushConfigurationInfo.RoomId,
                                                                                                          smartPushConfigurationInfo.TerminalId,
                                                                                                          smartPushConfigurationInfo.UserSign,
                                                                                                          smartPushConfigurationInfo.Resolution,
                                                                                                          smartPushConfigurationInfo.PushDataSourceType,
                                                                                                          _usScreenWidth,
                                                                                                          _usScreenHeight,
                                                                                                          UpdateLiveState);
                            _pusher.PreviewCameraCapured += OnPreviewCameraCapured;
                            _pusher.LiveNotification += OnLiveNotification;
                        }
                        // Only a true result leads on to the heartbeat below; a false one leaves
                        // any running keeper untouched.
                        result = _pusher.Start(smartPushConfigurationInfo);
                    }
                }
                else
                {
                    // Same flow for any non-Rtc protocol, with an RTMP pusher built from only the
                    // terminal id and screen size.
                    if (smartPushConfigurationInfo.ShouldPushData)
                    {
                        if (_pusher == null)
                        {
                            _pusher = CrossPlatformHelper.Instance.LiveVideoPusherCreator.CreateRtmpPusher(smartPushConfigurationInfo.TerminalId,
                                                                                                           _usScreenWidth,
                                                                                                           _usScreenHeight,
                                                                                                           UpdateLiveState);
                            _pusher.PreviewCameraCapured += OnPreviewCameraCapured;
                            _pusher.LiveNotification += OnLiveNotification;
                        }
                        result = _pusher.Start(smartPushConfigurationInfo);
                    }
                }

                if (result)
                {
                    // Stopping first means a repeated successful start replaces the old keeper
                    // instead of leaving it running beside a new one with its Offlined handler
                    // still attached.
                    StopPushHeartRateKeeper();
                    StartPushHeartRateKeeper(smartPushConfigurationInfo);
                }
            }
            catch (Exception ex)
            {
                // Failures are swallowed, so the caller sees no error and no heartbeat is started.
                Logger.WriteLineError($"LiveClient start failed ex;{ex}");
                _liveState= EnumLiveStates.Stopped;
            }
        }
        /// <summary>
        /// Builds the keeper from the configuration's terminal id, the live service URL and the
        /// shared client leaf. The caller must clear any previous keeper first, because the field
        /// is overwritten without stopping it.
        /// </summary>
        private void StartPushHeartRateKeeper(CPCombineSmartPushConfiguration pushConfiguration)
        {
            _pushHeartRateKeeper = new PushHeartRateKeeper(pushConfiguration.TerminalId,
                pushConfiguration.LiveServiceUrl,
                _clientLeaf);
            _pushHeartRateKeeper.Offlined += OnOfflined;
            _pushHeartRateKeeper.Start();

        }
        /// <summary>
        /// Runs on a pool thread and returns to the caller at its first await; callers cannot wait
        /// for it, and errors inside are only logged. It asks the server for the protocol, then
        /// creates or reuses the pusher and starts it without checking ShouldPushData and without a
        /// heartbeat.
        /// </summary>
        public async void StartOnlyPreviewImage()
        {
            await Task.Run(() =>
            {
                try
                {
                    Logger.WriteLineInfo("LiveClient start Preview Camera begin");
                    LiveProtocol liveProtocol = GetLiveProtocol();
                    CPCombineSmartPushConfiguration smartPushConfigurationInfo = CPCombineSmartPushConfiguration.Instance;
                    smartPushConfigurationInfo.IsPushOnce = true;
                    if (liveProtocol == LiveProtocol.Rtc)
                    {
                        if (_pusher == null)
                        {
                            // Room id 0 and an empty user sign are passed, unlike Start, which
                            // takes them from the configuration; since this pusher is kept in
                            // _pusher, a later Start reuses this same instance.
                            _pusher = CrossPlatformHelper.Instance.LiveVideoPusherCreator.CreateRtcPusher(0,
                                                                                                          smartPushConfigurationInfo.TerminalId,
                                                                                                          string.Empty,
                                                                                                          smartPushConfigurationInfo.Resolution,
                                                                                                          smartPushConfigurationInfo.PushDataSourceType,
                                                                                                          _usScreenWidth,
                                                                                                          _usScreenHeight,
                                                                                                          UpdateLiveState);
                            _pusher.PreviewCameraCapured += OnPreviewCameraCapured;
                            _pusher.LiveNotification += OnLiveNotification;
                        }
                        _pusher.Start(smartPushConfigurationInfo);
                    }
                    else
                    {
                        if (_pusher == null)
                        {
                            _pusher = CrossPlatformHelper.Instance.LiveVideoPusherCreator.CreateRtmpPusher(smartPushConfigurationInfo.TerminalId,
                                                                                                            _usScreenWidth,
                                                                                                            _usScreenHeight,
                                                                                                            UpdateLiveState);
                            _pusher.PreviewCameraCapured += OnPreviewCameraCapured;
                            _pusher.LiveNotification += OnLiveNotification;
                        }
                        _pusher.Start(smartPushConfigurationInfo);
                    }
                    Logger.WriteLineInfo("LiveClient start Preview Camera end");
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"LiveClient start only preview image failed ex;{ex}");
                }
            });
           
        }
        /// <summary>
        /// Clears ShouldPushData on the shared configuration, so a later Start pushes nothing until
        /// the flag is set again, as Retry does. The pusher is stopped but kept for reuse, and the
        /// state is set to Stopped here rather than through UpdateLiveState.
        /// </summary>
        public void Stop()
        {
            StopPushHeartRateKeeper();
            CPCombineSmartPushConfiguration.Instance.ShouldPushData = false;
            if (_pusher != null)
            {
                _pusher.Stop();
            }
            _liveState = EnumLiveStates.Stopped;
            LiveVideoStatusChecker.Instance.IsPushing = false;
            Logger.WriteLineInfo("Live Client Stop Push");
        }
        /// <summary>
        /// Unhooks Offlined before stopping so the old keeper's events no longer reach this client;
        /// does nothing when no keeper exists.
        /// </summary>
        private void StopPushHeartRateKeeper()
        {
            if (_pushHeartRateKeeper != null)
            {
                _pushHeartRateKeeper.Offlined -= OnOfflined;
                _pushHeartRateKeeper.Stop();
                _pushHeartRateKeeper = null;
            }
        }
        /// <summary>
        /// Writes the status into the shared configuration, but only once a pusher exists; before
        /// that the call is dropped. Retry reads this status back to decide whether to restart.
        /// </summary>
        public void SetPushStatus(EnumLivePushStatus livePushStatus)
        {
            if (_pusher != null)
            {
                CPCombineSmartPushConfiguration.Instance.SetPushStatus(livePushStatus);
                Logger.WriteLineInfo($"LiveClient SetPushStatus:{livePushStatus}");
            }
        }
        /// <summary>
        /// Like the other device setters below, forwards to the pusher only when one exists and is
        /// silently ignored before the first start.
        /// </summary>
        public void SetPreviewCamera(bool isShowPreview)
        {
            if (_pusher != null)
            {
                _pusher.SetPreviewCamera(isShowPreview);
                Logger.WriteLineInfo($"LiveClient set preview camera :{isShowPreview}");
            }
        }
        public void ChangeCamera(string cameraId)
        {
            if (_pusher != null)
            {
                _pusher.ChangeCamera(cameraId);
                Logger.WriteLineInfo("LiveClient change camera id:" + cameraId);
            }
        }
        public void ChangeMic(string micId)
        {
            if (_pusher != null)
            {
                _pusher.ChangeMic(micId);
                Logger.WriteLineInfo("LiveClient change mic id:" + micId);
            }
        }
        public void SetMute(bool isMute)
        {
            if (_pusher != null)
            {
                _pusher.SetMute(isMute);
                Logger.WriteLineInfo($"LiveClient set mute :{isMute}");
            }
        }
        /// <summary>
        /// Callback given to the pushers built for Start and StartOnlyPreviewImage. It moves to a
        /// pool thread and returns at once, so the pusher does not wait on the server call. A
        /// report of the state already held is ignored, so the server hears only transitions.
        /// </summary>
        private async void UpdateLiveState(EnumLiveStates liveState)
        {
            try
            {
                await Task.Run(
                    () =>
                    {
                        if (_liveState != liveState)
                        {
                            try
                            {
                                _liveState = liveState;
                                // Only the Pushing transition sets the push status and the global
                                // pushing flag; other states just update _liveState and are
                                // reported.
                                if (_liveState == EnumLiveStates.Pushing)
                                {
                                    SetPushStatus(EnumLivePushStatus.Pushing);
                                    LiveVideoStatusChecker.Instance.IsPushing = true;
                                }
                                // Sends the terminal id from the shared configuration with the new
                                // state; with no client leaf nothing is sent, but the new state is
                                // still kept.
                                _clientLeaf?.Send(new UpdateTerminalLiveStateRequest
                                {
                                    TerminalId = CPCombineSmartPushConfiguration.Instance.TerminalId,
                                    State = liveState
                                });
                                Logger.WriteLineInfo(
                                    $"LiveClient UpdateLiveState: {liveState},TerminalId:{CPCombineSmartPushConfiguration.Instance.TerminalId}");

                            }
                            catch (Exception ex)
                            {
                                Logger.WriteLineError($"UpdateLiveState {_liveState} Error:{ex}");
                                // A failed report resets the state to Stopped. For example, if a
                                // Stopped to Pushing report throws, _liveState falls back to
                                // Stopped, so the next Pushing report passes the inequality check
                                // and is sent again.
                                _liveState = EnumLiveStates.Stopped;
                            }
                        }
                    });
            }
            catch (Exception ex)
            {
                Logger.WriteLineInfo($"LiveClient UpdateLiveState  failed ex:{ex}");
            }
        }
        /// <summary>
        /// Re-raises frames from the pusher held in _pusher; the temporary pushers made for the
        /// speed test and size reporting are never hooked to it.
        /// </summary>
        private void OnPreviewCameraCapured(object sender, CPVideoFrameData data)
        {
            PreviewCameraCapured?.Invoke(this, data);
        }
        /// <summary>
        /// Only logs; losing the heartbeat does not stop the pusher or change _liveState.
        /// </summary>
        private void OnOfflined(object sender, EventArgs e)
        {
            Logger.WriteLineInfo("LiveClient Push OnOfflined TerminalId:" + CPCombineSmartPushConfiguration.Instance.TerminalId);
        }
        /// <summary>
        /// Hides the preview on the shared configuration, stops as Stop does, then unhooks and
        /// drops the pusher so this client no longer relays its events. The next Start or preview
        /// builds a fresh pusher.
        /// </summary>
        public void Dispose()
        {
            CPCombineSmartPushConfiguration.Instance.ShowPreviewImage = false;
            Stop();
            if (_pusher != null)
            {
                _pusher.PreviewCameraCapured -= OnPreviewCameraCapured;
                _pusher.LiveNotification -= OnLiveNotification;
                _pusher = null;
            }
        }
        /// <summary>
        /// Restarts pushing only when the client leaf is online and the configuration's status is
        /// Pushing. It first asks the server whether the terminal's room still exists; if not, it
        /// drops to Waiting and clears the push URL instead of restarting. Any exception is logged
        /// and swallowed.
        /// </summary>
        public void Retry(LiveProtocol liveProtocol)
        {
            try
            {
                if (_clientLeaf != null && _clientLeaf.Online &&
                    CPCombineSmartPushConfiguration.Instance.PushStatus == EnumLivePushStatus.Pushing)
                {
                    CheckTerminalRoomRequest checkTerminalRoomRequest = MessagePool.GetMessage<CheckTerminalRoomRequest>();
                    checkTerminalRoomRequest.TerminalId = CPCombineSmartPushConfiguration.Instance.TerminalId;
                    // A null converted reply is handled the same as a room that no longer exists.
                    CheckTerminalRoomResult checkTerminalLiveResult = CheckTerminalRoomResult.Convert(_clientLeaf.Send(checkTerminalRoomRequest));
                    if (checkTerminalLiveResult == null ||
                            !checkTerminalLiveResult.IsExist)
                    {
                        Logger.WriteLineError("LiveClient Retry, Check server live room no exist");
                        SetPushStatus(EnumLivePushStatus.Waiting);
                        CPCombineSmartPushConfiguration.Instance.PushUrl = string.Empty;
                        return;
                    }
                    // Locks the shared configuration so concurrent Retry calls restart one at a
                    // time. Stop clears ShouldPushData, so it must be set again before Start, or
                    // Start would skip the pusher; the status stays Waiting until the pusher
                    // reports Pushing through UpdateLiveState.
                    lock (CPCombineSmartPushConfiguration.Instance)
                    {
                        Logger.WriteLineInfo("LiveClient RetryLive begin");
                        Stop();
                        CPCombineSmartPushConfiguration.Instance.ShouldPushData = true;
                        SetPushStatus(EnumLivePushStatus.Waiting);
                        Start(liveProtocol);
                        Logger.WriteLineInfo("LiveClient RetryLive end");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LiveClient Retry failed:{ex}");
            }
        }
        /// <summary>
        /// Returns true without testing when the server protocol is not Rtc. It returns false on
        /// any exception or when no room sign comes back, and otherwise whatever the test pusher
        /// reports. The test pusher is separate from _pusher, gets no state callback and is not
        /// kept after the call.
        /// </summary>
        public bool StartSpeedTest()
        {
            bool result = false;
            try
            {
                LiveProtocol liveProtocol = GetLiveProtocol();
                if (liveProtocol == LiveProtocol.Rtc)
                {
                    //匿名推流，只做测速
                    ILiveVideoPusher testPusher = CrossPlatformHelper.Instance.LiveVideoPusherCreator.CreateRtcPusher(0,
                                                                                          string.Empty,
                                                                                          string.Empty,
                                                                                          CPCombineSmartPushConfiguration.Instance.Resolution,
                                                                                          CPCombineSmartPushConfiguration.Instance.PushDataSourceType,
                                                                                          _usScreenWidth,
                                                                                          _usScreenHeight);
                    if (testPusher != null)
                    {
                        using (GetLiveRoomSignRequest request = MessagePool.GetMessage<GetLiveRoomSignRequest>())
                        {
                            // A fresh GUID room id is made for each test, and the same id goes to
                            // the server for signing and to the pusher, so the sign is issued for
                            // that room.
                            string roomId = Guid.NewGuid().ToString();
                            request.RoomId = roomId;
                            GetLiveRoomSignResult getLiveRoomSignResult = GetLiveRoomSignResult.Convert(_clientLeaf?.Send(request));
                            if (getLiveRoomSignResult != null)
                            {
                                string userSign = getLiveRoomSignResult.UserSign;
                                // The server's app id is cast to uint for the pusher's speed test
                                // call.
                                uint appId = (uint)getLiveRoomSignResult.AppId;
                                CPCombineSmartPushConfiguration.Instance.IsPushOnce = true;
                                result = testPusher.StartSpeedTest(appId, roomId, userSign);
                            }
                        }
                    }
                }
                else
                {
                    Logger.WriteLineInfo($"LiveClient  StartSpeedTest LiveProtocol：{liveProtocol}， do not speedTest ");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LiveClient  StartSpeedTest ex:{ex}");
            }
            return result;
        }
        /// <summary>
        /// Runs in the background and returns to the caller at its first await. It builds a
        /// temporary pusher for the server's protocol only to read terminal and camera sizes, and
        /// reports them for the given terminal id with IsMergeChannel set. It then calls Retry with
        /// the same protocol whether or not the server accepted the report; an exception before
        /// that skips Retry and is only logged.
        /// </summary>
        internal async void NotifyStatusAndResolutions(string terminalId)
        {
            await Task.Run(
                () =>
                {
                    try
                    {
                        LiveProtocol liveProtocol = GetLiveProtocol();
                        if (liveProtocol == LiveProtocol.Rtc)
                        {
                            // This pusher is never started or stored; only its size properties are
                            // read into the request below.
                            ILiveVideoPusher testPusher = CrossPlatformHelper.Instance.LiveVideoPusherCreator.CreateRtcPusher(0,
                                                                                         string.Empty,
                                                                                         string.Empty,
                                                                                         CPCombineSmartPushConfiguration.Instance.Resolution,
                                                                                         CPCombineSmartPushConfiguration.Instance.PushDataSourceType,
                                                                                         _usScreenWidth,
                                                                                         _usScreenHeight);
                            if (testPusher != null)
                            {
                                ChangeCameraSettingRequest request = new ChangeCameraSettingRequest
                                {
                                    TerminalId = terminalId,
                                    IsMergeChannel = true,
                                    TerminalWidth = testPusher.TerminalWidth,
                                    TerminalHeight = testPusher.TerminalHeight,
                                    CameraWidth = testPusher.CameraWidth,
                                    CameraHeight = testPusher.CameraHeight
                                };
                                using (request)
                                {
                                    ChangeCameraSettingResult result = ChangeCameraSettingResult.Convert(_clientLeaf?.Send(request));
                                    if (result != null && result.IsSuccess)
                                    {
                                        Logger.WriteLineInfo(
                                            $"UpdateTerminalRelatedInfoRequest success RTC， PushDataSourceType :{CPCombineSmartPushConfiguration.Instance.PushDataSourceType}, " +
                                             $"TerminalSize：{request.TerminalWidth}*{request.TerminalHeight} " +
                                            $"CameraSize: {request.CameraWidth}*{request.CameraHeight}");
                                    }
                                    else
                                    {
                                        Logger.WriteLineError("ChangeCameraSettingRequest failed");
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The RTMP path gives the pusher the shared configuration through
                            // UpdateResolution before its sizes are copied into the request.
                            ILiveVideoPusher pusher = CrossPlatformHelper.Instance.LiveVideoPusherCreator.CreateRtmpPusher(terminalId,
                                                                                                                               _usScreenWidth,
                                                                                                                               _usScreenHeight);
                            pusher.UpdateResolution(CPCombineSmartPushConfiguration.Instance);
                            if (pusher != null)
                            {
                                ChangeCameraSettingRequest request = new ChangeCameraSettingRequest
                                {
                                    TerminalId = terminalId,
                                    IsMergeChannel = true,
                                    TerminalWidth = pusher.TerminalWidth,
                                    TerminalHeight = pusher.TerminalHeight,
                                    CameraWidth = pusher.CameraWidth,
                                    CameraHeight = pusher.CameraHeight
                                };
                                using (request)
                                {
                                    ChangeCameraSettingResult result = ChangeCameraSettingResult.Convert(_clientLeaf?.Send(request));
                                    if (result != null && result.IsSuccess)
                                    {
                                        Logger.WriteLineInfo($"UpdateTerminalRelatedInfoRequest success ，RTMP   PushDataSourceType :{CPCombineSmartPushConfiguration.Instance.PushDataSourceType}" +
                                            $"TerminalWidth：{pusher.TerminalWidth}  TerminalHeight:{pusher.TerminalHeight} " +
                                           $"CameraWidth: {pusher.CameraWidth} CameraHeight:{pusher.CameraHeight}");
                                    }
                                    else
                                    {
                                        Logger.WriteLineError("UpdateTerminalRelatedInfoRequest failed");
                                    }
                                }
                            }
                        }

                        // Passes on the protocol already fetched above, so Retry restarts with the
                        // same protocol that sized the report.
                        Retry(liveProtocol);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError($"Get resolutions ex:{ex}");
                    }
                });
        }
        /// <summary>
        /// Asks the server for the protocol on every call, with no caching. Rtc is returned when
        /// the leaf is null, the send throws or the reply does not convert. On a change, the new
        /// value is stored and LiveProtocolChanged is raised while the lock is still held, so
        /// handlers run inside it. For example, with Rtc stored, a non-Rtc reply raises the event
        /// once; an identical later reply raises nothing, and a failed call then raises it again
        /// for Rtc.
        /// </summary>
        private LiveProtocol GetLiveProtocol()
        {
            lock (_getLiveProtocolLock)
            {
                LiveProtocol resultLiveProtocol = LiveProtocol.Rtc;
                try
                {
                    using (GetLiveProtocolRequest request = MessagePool.GetMessage<GetLiveProtocolRequest>())
                    {
                        GetLiveProtocolResult getLiveProtocolResult = GetLiveProtocolResult.Convert(_clientLeaf?.Send(request));
                        if (getLiveProtocolResult != null)
                        {
                            resultLiveProtocol = getLiveProtocolResult.LiveProtocol;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"Terminal get live protocol failed {ex}");
                }

                if (_liveProtocol != resultLiveProtocol)
                {
                    _liveProtocol = resultLiveProtocol;
                    Logger.WriteLineInfo($"Terminal get live protocol:{resultLiveProtocol}");
                    LiveProtocolChanged?.Invoke(this, _liveProtocol);
                }

                return resultLiveProtocol;
            }

        }
        /// <summary>
        /// Relays pusher notifications with this client as sender, as OnPreviewCameraCapured does
        /// for frames.
        /// </summary>
        private void OnLiveNotification(object sender, LiveNotificationArgs e)
        {
            LiveNotification?.Invoke(this, e);
        }
    }
}
