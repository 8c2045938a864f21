/*
 * Sends periodic heartbeat calls for a live consultation or a live code through a JSON-RPC
 * service, and raises Offlined when they keep failing. The constructor that is used fixes the
 * kind: the one taking ILiveConsultationService sends consultation heartbeats, and the one taking
 * IEducationService sends live-code heartbeats. Start queues the first check on the thread pool,
 * and each check then waits on _waitEvent and queues the next. This continues until a failure
 * limit is hit or Stop sets _stopped and the event. SetHeartRateCode can swap the code being sent
 * at any time, guarded by _lock.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Alsaren.vCloud.Protocol.Messages.Live;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Protocol.Messages.Client;
using System.Net.Sockets;
using Newtonsoft.Json;
using Alsaren.IUS.Common.Network;
using Alsaren.vCloud.Common.FIS.LiveVideos;
using Alsaren.vCloud.Common.FIS.Helper;
using WingInterfaceLibrary.Request.Education;
using WingInterfaceLibrary.LiveConsultation;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using WingInterfaceLibrary.Interface;
using LiveHeartRateRequest = WingInterfaceLibrary.Request.Education.LiveHeartRateRequest;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    class PushHeartRateKeeperV2
    
    {
        /// <summary>
        /// Consecutive failures allowed before giving up. With 3, failures one to three raise
        /// _retryCount to 3, and the fourth failure in a row stops the keeper.
        /// </summary>
        private const int _retryLimit = 3;
        /// <summary>
        /// Shared by both heartbeat kinds and by exceptions; any successful heartbeat resets it to
        /// 0.
        /// </summary>
        private int _retryCount = 0;
        private readonly string _token;
        private readonly ILiveConsultationService _liveConsultationService;
        private readonly IEducationService _educationService;
        /// <summary>
        /// Defaults to LiveConsultation; only the IEducationService constructor overwrites it.
        /// Whichever service field the chosen constructor does not set stays null.
        /// </summary>
        private readonly EnumHeartRateType _heartRateType = EnumHeartRateType.LiveConsultation;
        private readonly ManualResetEvent _waitEvent = new ManualResetEvent(false);
        private readonly int _checkInterval;
        private string _heartRateCode;
        private readonly object _lock = new object();

        private volatile bool _stopped = false;

        public event EventHandler Offlined;
        public PushHeartRateKeeperV2(string token,string consultationCode,int checkInterval, ILiveConsultationService liveConsultationService)
        {
            _token = token;
            _heartRateCode = consultationCode;
            // A zero or negative interval falls back to 5 seconds.
            if (checkInterval <= 0)
            {
                checkInterval = 5;
            }
            _checkInterval = checkInterval;
            _liveConsultationService = liveConsultationService;
        }
        public PushHeartRateKeeperV2(string token, string consultationCode, int checkInterval, IEducationService educationService)
        {
            _heartRateType = EnumHeartRateType.LiveCode;
            _token = token;
            _heartRateCode = consultationCode;
            if (checkInterval <= 0)
            {
                checkInterval = 5;
            }
            _checkInterval = checkInterval;
            _educationService = educationService;
        }

        public void Start()
        {
            _stopped = false;
            // Stop leaves the event signalled, so it must be reset here; otherwise every wait
            // after a restart would return at once.
            _waitEvent.Reset();

            Logger.WriteLineInfo($"PushHeartRateKeeperV2 is started,Consultation Code :{_heartRateCode},Interval:{_checkInterval}");
            Task.Run((Action)DoCheck);
        }

        /// <summary>
        /// 设置直播
        /// </summary>
        /// <param name="heartRateCode"></param>
        public void SetHeartRateCode(string heartRateCode)
        {
            // The lock pairs with the locked reads in ExecuteDoCheck, so each request takes the
            // code as it stands when that request is built. The new code applies from the next
            // heartbeat onward.
            lock (_lock)
            {
                _heartRateCode = heartRateCode;
            }
            Logger.WriteLineInfo("PushHeartRateKeeperV2 SetHeartRateCode:" + heartRateCode);
        }
        public void Stop()
        {
            // A check waiting on the event wakes, sees _stopped and schedules no further check. A
            // heartbeat call already in flight still finishes, and its check can still raise
            // Offlined.
            _stopped = true;
            _waitEvent.Set();
            Logger.WriteLineInfo("PushHeartRateKeeperV2 is stopped,Consultation Code :"+ _heartRateCode);
        }

        void ExecuteDoCheck()
        {
            if (_stopped)
                return;
            try
            {

                // The request type and service follow the constructor's choice. Any other enum
                // value sends nothing, counts as neither success nor failure, and the loop carries
                // on with the retry count unchanged.
                switch (_heartRateType)
                {
                    case EnumHeartRateType.LiveConsultation:
                        var liveConsultationRequest = new LiveConsultationHeartRateRequest()
                        {
                            Token = _token
                        };
                        lock (_lock)
                        {
                            liveConsultationRequest.ConsultationCode = _heartRateCode;
                        }
                        var consultationResult = JsonRpcHelper.HeartRate(_liveConsultationService, liveConsultationRequest);
                        Logger.WriteLineInfo($"PushHeartRateKeeperV2 HeartRateAsync Send,HeartRateType:{_heartRateType},ConsultationCode:{_heartRateCode} ");
                        if (!consultationResult.IsSuccess)
                        {
                            Logger.WriteLineError($"PushHeartRateKeeperV2 HeartRateAsync Error,HeartRateType:{_heartRateType},ConsultationCode:{_heartRateCode} ,ErrorCode:{consultationResult.ErrorCode}");
                            // Error code 833 on the consultation path stops the keeper at once
                            // without using the retry budget; the live-code path has no such case.
                            if (consultationResult.ErrorCode == 833)
                            {
                                _stopped = true;
                                OnOfflined();
                            }
                            else
                            {
                                // Other errors count toward the limit. Offlined is raised only
                                // when a failure arrives while the count already equals
                                // _retryLimit.
                                if (_retryCount < _retryLimit)
                                {
                                    _retryCount++;
                                }
                                else
                                {
                                    _stopped = true;
                                    OnOfflined();
                                }
                            }
                           
                        }
                        else
                        {
                            _retryCount = 0;
                        }
                        break;
                    case EnumHeartRateType.LiveCode:
                        var liveCodeRequest = new LiveHeartRateRequest()
                        {
                            Token = _token
                        };
                        lock (_lock)
                        {
                            liveCodeRequest.LiveCode = _heartRateCode;
                        }
                    
                        var liveCodeResult = JsonRpcHelper.HeartRate(_educationService, liveCodeRequest);
                        Logger.WriteLineInfo($"PushHeartRateKeeperV2 HeartRateAsync Send,HeartRateType:{_heartRateType},LiveCode:{_heartRateCode} ");
                        if (!liveCodeResult.IsSuccess)
                        {
                            Logger.WriteLineError($"PushHeartRateKeeperV2 HeartRateAsync Error,HeartRateType:{_heartRateType},LiveCode:{_heartRateCode},ErrorCode is {liveCodeResult.ErrorCode}");
                            if (_retryCount < _retryLimit)
                            {
                                _retryCount++;
                            }
                            else
                            {
                                _stopped = true;
                                OnOfflined();
                            }
                        }
                        else
                        {
                            _retryCount = 0;
                        }
                        break;
                    default:
                        break;
                }

            }
            catch (Exception ex)
            {
                // Exceptions from building or sending a request count as failures in the same
                // counter as error results, whichever heartbeat kind is in use.
                Logger.WriteLineError($"PushHeartRateKeeperV2 error: {ex}");
                if (_retryCount < _retryLimit)
                {
                    _retryCount++;
                }
                else
                {
                    _stopped = true;
                    OnOfflined();
                }
            }
            if (_stopped == false)
            {
                // While retrying, the wait is halved. With the default interval of 5, the next
                // attempt comes after 2.5 s instead of 5 s. The integer interval is divided by
                // 2.0, so odd values keep their half second: an interval of 3 waits 1.5 s.
                _waitEvent.WaitOne(TimeSpan.FromSeconds(_retryCount > 0 ? _checkInterval / 2.0 : _checkInterval));

                if (_stopped == false)
                {
                    DoCheck();
                }
            }
          
        }

        void DoCheck()
        {
            // Each check runs as a new thread-pool task, so the chain of checks never nests on the
            // stack, and Offlined handlers run on a pool thread.
            Task.Run(new Action(ExecuteDoCheck));
        }

        private void OnOfflined()
        {
            Offlined?.Invoke(this, EventArgs.Empty);
        }


    }
}
