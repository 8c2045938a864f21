/*
 * Drives live video pushing for one terminal. Callers register a factory for each pusher type. A
 * live-state change then picks a type, either explicitly or from the event's protocol and data
 * mode, builds a fresh pusher from that type's factory and starts it with the event's extended
 * data and the stored device list. While a pusher is attached, its channel-state changes are sent
 * to the server through the leaf, and a heart-rate keeper runs when the extended data carries a
 * heart-rate code. One lock guards the current pusher across init, start, stop and mute, and
 * pausing stops the pusher and blocks later starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    public abstract class LiveVideoPusher:IDisposable
    {
        /// <summary>
        /// Set to true only after the pusher reports a successful start, and to false only after it
        /// reports a successful stop, so a failed stop leaves it true.
        /// </summary>
        public bool IsPushing { get; private set; }

        /// <summary>
        /// Maps each pusher type to a factory that makes a fresh pusher, because every successful
        /// stop disposes the old pusher.
        /// </summary>
        private readonly ConcurrentDictionary<EnumPusherType, Func<ILiveVideoPusherForSonopost>> _pusherCreations;
        private readonly ClientLeaf _leaf;
        private readonly string _terminalId;
        private readonly string _terminalName;
        /// <summary>
        /// Holds clones of the caller's device infos, so later edits to the caller's objects do not
        /// reach the pusher.
        /// </summary>
        private readonly List<CPVideoDeviceInfo> _currentVideoDeviceInfoList; //本终端上当前有的视频设备信息
        /// <summary>
        /// Kept so ReStartPusher can start again with the same parameters.
        /// </summary>
        private IExtendedData _currentExtendData;
        private EnumPusherType _currentPushType;
        private PushHeartRateKeeper _pushHeartRateKeeper;
        private bool _isPaused;
        /// <summary>
        /// Null until InitPusher runs, and set back to null after each successful stop.
        /// </summary>
        protected ILiveVideoPusherForSonopost _pusher;
        /// <summary>
        /// Monitor locks are reentrant, so InitPusher can call StopPusher while already holding
        /// this lock.
        /// </summary>
        private readonly object _locker = new object();
        private readonly object _currentDeviceInfolocker = new object();

        public LiveVideoPusher(ClientLeaf leaf, string terminalId, string terminalName)
        {
            _leaf = leaf;
            _terminalId = terminalId;
            _terminalName = terminalName;
            _pusherCreations = new ConcurrentDictionary<EnumPusherType, Func<ILiveVideoPusherForSonopost>>();
            _currentVideoDeviceInfoList = new List<CPVideoDeviceInfo>();
        }



        public void UpdateCurrentVideoDeviceInfoList(List<CPVideoDeviceInfo> infos)
        {
            lock (_currentDeviceInfolocker)
            {
                // The list is cleared first, so passing null leaves it empty.
                _currentVideoDeviceInfoList.Clear();
                if (infos != null)
                {
                    foreach (var info in infos)
                    {
                        var cloneInfo = info.Clone() as CPVideoDeviceInfo;
                        _currentVideoDeviceInfoList.Add(cloneInfo);
                    }
                }
            }
        }
        public void RegisterPusher(EnumPusherType type, Func<ILiveVideoPusherForSonopost> pusher)
        {
            // TryAdd ignores a duplicate type, so the first factory registered for a type stays.
            _pusherCreations.TryAdd(type, pusher);
        }

        public void LiveStateChanged(LiveEventArgs e, EnumPusherType? pusherType = null)
        {
            try
            {
                // A second live event while pushing is rejected, but a stop event always goes
                // through.
                if (e.IsLive && IsPushing)
                {
                    Logger.WriteLineError("LiveVideoPusherV2 LiveStateChanged Error,it is already pushing.");
                    return;
                }

                if (e.IsLive)
                {
                    // An explicit type overrides the one derived from the event.
                    _currentPushType = pusherType ?? ConvertToPusherType(e);
                    Logger.WriteLineInfo(string.Format("Current Push Type:{0}", _currentPushType));
                    // InitPusher throws for an unregistered type; the catch below logs it and
                    // nothing is started.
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
                Logger.WriteLineError(string.Format("Receive Live State Error:{0}", ex));
            }
        }

        public void SetIsPaused(bool isPaused)
        {
            Logger.WriteLineInfo(string.Format("LiveVideoPusher Set IsPaused:{0}", isPaused));
            _isPaused = isPaused;
            // Unpausing does not restart the push, because ReStartPusher needs IsPushing, which
            // the stop has cleared; a new live event is needed.
            if (isPaused)
            {
                StopPusher(isPaused);
            }
        }

        protected virtual void StartPusher(IExtendedData pushParams)
        {
            try
            {
                lock (_locker)
                {
                    // When paused, the pusher made by InitPusher stays created but is neither
                    // started nor subscribed.
                    if (_isPaused)
                    {
                        Logger.WriteLineError("StartPusherError,it is paused");
                        return;
                    }

                    // The handler is attached before the start call, so state changes raised
                    // during the start are reported; it stays attached on failure until StopPusher
                    // detaches it.
                    _pusher.ChannelStateChanged += OnChannelStateChanged;
                    if (_pusher.StartPusher(pushParams, _currentVideoDeviceInfoList))
                    {
                        Logger.WriteLineInfo("Start Pusher Success!");
                        // The parameters and flags are recorded only on success, so a failed start
                        // leaves IsPushing false.
                        _currentExtendData = pushParams;
                        IsPushing = true;
                        // The same flag is mirrored on the shared status checker singleton.
                        LiveVideoStatusChecker.Instance.IsPushing = true;
                        StartHeartRateKeeper(pushParams);
                    }
                    else
                    {
                        Logger.WriteLineError("Start Pusher Fail!");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Start Pusher Error:{0}", ex));
            }

        }

        protected virtual void StopPusher(bool isPaused=false)
        {

            try
            {
                lock (_locker)
                {
                    // Returns at once when no pusher exists, which also makes repeated stops or
                    // disposal harmless.
                    if (_pusher == null)
                    {
                        return;
                    }
                    // The handler is detached before stopping, so changes raised during the stop
                    // are not reported, even if the stop then fails.
                    _pusher.ChannelStateChanged -= OnChannelStateChanged;
                    // On failure the pusher is kept and not disposed, and IsPushing and the
                    // heart-rate keeper stay as they were.
                    if (_pusher.StopPusher())
                    {
                        Logger.WriteLineInfo("Stop Pusher Success!");
                        _pusher.Dispose();
                        _pusher = null;
                        IsPushing = false;
                        LiveVideoStatusChecker.Instance.IsPushing = false;

                        StopHeartRateKeeper();
                    }
                    else
                    {
                        Logger.WriteLineError("Stop Pusher Fail!");
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Stop Pusher Error:{0}", ex));
            }

        }
        /// <summary>
        /// A parameterless call binds to this overload rather than the optional-parameter one, so
        /// internal calls such as the one in InitPusher come here and then reach the virtual
        /// method.
        /// </summary>
        public void StopPusher()
        {
            StopPusher(false);
        }

        public void SetMute(bool isMute)
        {
            lock (_locker)
            {
                // Does nothing when no pusher exists.
                _pusher?.SetMute(isMute);
            }
        }

        public void ReStartPusher()
        {
            // Does nothing unless a push is running, so it never starts a push that was never
            // started or was stopped by pausing.
            if (!IsPushing)
            {
                return;
            }
            Logger.WriteLineInfo("Restart Pusher");
            StopPusher(false);
            // Builds a new pusher of the same type because the stop disposed the old one.
            InitPusher(_currentPushType);
            StartPusher(_currentExtendData);
        }

        private void OnChannelStateChanged(object sender, ChannelStateEventArgs e)
        {
            try
            {
                UpdateChannelState(e.Category, e.State);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Update Channel State Error:{0}", ex));
            }
        }

        public void UpdateChannelState(EnumLiveChannelCategory category, EnumLiveStates state)
        {
            Logger.WriteLineInfo(string.Format("UpdateChannelState:{0},{1}",category,state));
            // The pooled message is returned through Dispose when the using block ends.
            using (var message = MessagePool.GetMessage<UpdateTerminalMultiLiveStateRequest>())
            {
                message.TerminalId = _terminalId;
                // The channel name sent is the enum member's name as text.
                message.LiveChannelName = category.ToString();
                message.State = state;
                
                // Waits for a reply with a timeout argument of 10000; any result other than CCR.OK
                // is only logged and not retried.
                var result = ResultMessage.Convert(_leaf.Send(message, 10000));
                if (result == CCR.OK)
                {
                    Logger.WriteLineInfo("UpdateChannelState Success!");
                }
                else
                {

                    Logger.WriteLineError("UpdateChannelState Fail!");
                }
            }

        }

        public void StartHeartRateKeeper(IExtendedData extendedData)
        {
            // Only one keeper runs at a time; if one exists, or the heart-rate code is null or
            // empty, control falls through to the failure log.
            if (_pushHeartRateKeeper == null)
            {
                if (!string.IsNullOrEmpty(extendedData?.HeartRateCode))
                {
                    _pushHeartRateKeeper = new PushHeartRateKeeper(_terminalId,extendedData?.HeartRateCode,_leaf);
                    _pushHeartRateKeeper.Offlined += OnOfflined;
                    _pushHeartRateKeeper.Start();
                    Logger.WriteLineInfo("Start Pusher HeartRate Keeper ");
                    return;
                }
            }
            Logger.WriteLineInfo("Start Pusher HeartRate Keeper Fail,The ConnectionUrl is" + extendedData?.HeartRateCode);
        }


        public void StopHeartRateKeeper()
        {
            // Does nothing when no keeper is running.
            if (_pushHeartRateKeeper != null)
            {
                _pushHeartRateKeeper.Offlined -= OnOfflined;
                _pushHeartRateKeeper.Stop();
                _pushHeartRateKeeper = null;
                Logger.WriteLineInfo("Stop Pusher HeartRate Keeper");
            }
        }

        private void OnOfflined(object sender, EventArgs e)
        {
            // Going offline is only logged, and the pusher keeps running.
            Logger.WriteLineInfo("Pusher is offline,terminal id is :" + _terminalId);
        }


        private void InitPusher(EnumPusherType type)
        {
            lock (_locker)
            {
                // The lookup comes first, so an unregistered type throws before the current pusher
                // is touched; the lock is released as the exception leaves.
                if (_pusherCreations.TryGetValue(type, out var func))
                {
                    if (_pusher != null)
                    {
                        // Any existing pusher is stopped first, which disposes it when the stop
                        // succeeds.
                        StopPusher();
                    }
                    _pusher = func();

                }
                else
                {
                    throw new ArgumentException(string.Format("Not support Mode {0}", type));
                }
            }
        }


        /// <summary>
        /// 转换为推送类型
        /// </summary>
        /// <param name="liveEventArgs"></param>
        /// <returns></returns>
        private EnumPusherType ConvertToPusherType(LiveEventArgs liveEventArgs)
        {
            // Example: Rtc with CaptureData and exactly one user info gives
            // H264RtcPusherWithVideo, and two user infos give H264RtcPusherWithOriginalData. Rtc
            // with another mode falls through to the Rtmp check and then throws.
            if (liveEventArgs.Protocol == EnumLiveProtocol.Rtc)
            {
                if (liveEventArgs.PushMode == EnumLiveDataMode.CaptureData)
                {

                    var extendData = liveEventArgs.ExtendedData as RtcExtendedData;
                    // The extended data is cast to RtcExtendedData on this branch, and its user
                    // count decides between the video and original-data pushers.
                    if (extendData.UserInfos.Count() == 1)
                    {
                        return EnumPusherType.H264RtcPusherWithVideo;
                    }
                    return EnumPusherType.H264RtcPusherWithOriginalData;
                }
                if (liveEventArgs.PushMode == EnumLiveDataMode.LocalFile)
                {
                    return EnumPusherType.H264RtcPusherWithLocalFile;
                }
            }
            if (liveEventArgs.Protocol == EnumLiveProtocol.Rtmp)
            {
                if (liveEventArgs.PushMode == EnumLiveDataMode.CaptureData)
                {

                    var extendData = liveEventArgs.ExtendedData as RtmpExtendedData;
                    if (extendData.UserInfos.Count() == 1)
                    {
                        return EnumPusherType.H264RtmpPusherWithVideo;
                    }
                    return EnumPusherType.H264RtmpPusherWithOriginalData;
                }
                if (liveEventArgs.PushMode == EnumLiveDataMode.LocalFile)
                {
                    return EnumPusherType.H264RtmpPusherWithLocalFile;
                }
            }
            // Any protocol and mode pair not matched above is rejected.
            throw new ArgumentException("Unknown Pusher type");
        }

        public void Dispose()
        {
            // After the factories are cleared, a later live event fails in InitPusher, and that
            // failure is logged.
            StopPusher(false);
            _pusherCreations.Clear();
        }
    }
}
