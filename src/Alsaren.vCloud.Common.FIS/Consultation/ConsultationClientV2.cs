/*
 * Drives one side of a two-way live consultation: it holds the current ConsultationInfo, starts
 * and stops video through the video provider, leaves the room through the live consultation
 * service on hangup, and turns incoming whiteboard point strings into stroke events. Subclasses
 * fill in the Account fields and call StartConsultation, UpdateTerminalInfo and
 * ConsultationMemberChange. When the provider closes the consultation, Hangup runs and then
 * OnDisconnected, and each tears down state in turn. Two locks split the shared state: one guards
 * ConsultationInfo and the mute list, the other the per-user stroke cache. Dispose removes the
 * handlers the constructor attached to the provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.LiveConsultation;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.IUS.Common.Log;
using System.Text.Json;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    // 双向会诊V2业务
    internal abstract class ConsultationClientV2 : IDisposable
    {
        private ConsultationInfo _consultationInfo;
        /// <summary>
        /// User ids whose video is switched off. SwitchVideoPlay changes it, Hangup empties it, and
        /// listeners get a copy after each change, never the list itself.
        /// </summary>
        private List<string> _muteVideoUserList = new List<string>();
        protected readonly ILiveConsultationService LiveConsultationService;
        protected readonly IUserService UserService;
        protected readonly IDeviceService DeviceService;
        protected string AccountId;
        protected string AccountToken;
        protected string AccountName;
        protected bool IsOnlyForRtmpPushing;
        /// <summary>
        /// Reset to 0 by the ConsultationInfo setter whenever a different instance is assigned.
        /// </summary>
        protected int count;

        protected ConsultationLiveVideoProviderV2 VideoProvider { get; }

        protected ConsultationManagerV2 ConsultationManager { get; }
        public ConsultationInfo ConsultationInfo
        {
            get => _consultationInfo;
            set
            {
                // This is a reference comparison, since ConsultationInfo defines no equality
                // operator. Assigning the same instance again keeps count, while assigning null
                // over a live consultation resets it.
                if (_consultationInfo != value)
                {
                    _consultationInfo = value;
                    count = 0;
                }
            }
        }

        /// <summary>
        /// Subclasses set this; Hangup's finally block puts it back to false on every path.
        /// </summary>
        public bool IsSecondViewMode { get; protected set; }

        /// <summary>
        /// The constructor starts at NONE, StopConsultation sets NONE, Hangup sets STOPPED and
        /// OnDisconnected sets END.
        /// </summary>
        public LiveStates CurrentLiveStatus { get; set; }



        public event EventHandler<ConsultationDisconnectedType> ConsultationDisconnected;
        public event EventHandler<ConsultationMemberNotificaiton> ConsultationMemberChangedNotificationArrived;
        public event EventHandler<InteractiveBoardInfo> InteractiveBoardInfoArrived;
        public event EventHandler<string> ClearInteractiveBoardArrived;
        public event EventHandler<List<string>> MuteVideoUserListNotifyArrived;

        //IUS和FlyinSono的数据不一致,需要转换坐标
        private double _usInkCanvasWidth = 800;
        private double _usInkCanvasHeight = 600;
        /// <summary>
        /// Incoming whiteboard coordinates use a 10000 by 10000 space, which
        /// ConvertToStrokePointList scales onto the 800 by 600 canvas above.
        /// </summary>
        private double _flyinsonoWidth = 10000;
        private double _flyinsonoHeight = 10000;
        /// <summary>
        /// Guards every read and write of StrokeDict, separately from ConsultationInfoLocker.
        /// </summary>
        private readonly object _interactiveBoardLocker = new object();
        /// <summary>
        /// Keyed by user id. Each list holds that user's strokes in arrival order until the user
        /// clears or the consultation ends.
        /// </summary>
        protected Dictionary<string, List<StrokePointList>> StrokeDict = new();//交互白板数据缓存
        /// <summary>
        /// Held while ConsultationInfo is nulled and the mute list emptied on the hangup and
        /// disconnect paths.
        /// </summary>
        protected readonly object ConsultationInfoLocker = new();

        /// <summary>
        /// Attaches to three provider events, and Dispose detaches the same three, so an instance
        /// keeps receiving provider callbacks until it is disposed.
        /// </summary>
        protected ConsultationClientV2(ConsultationLiveVideoProviderV2 videoProvider,
            ConsultationManagerV2 consultationManager,
            ILiveConsultationService liveConsultationService,
            IUserService userService,
            IDeviceService deviceService
            )
        {
            this.LiveConsultationService = liveConsultationService;
            this.UserService = userService;
            this.DeviceService = deviceService;
            CurrentLiveStatus = LiveStates.NONE;
            ConsultationManager = consultationManager;
            VideoProvider = videoProvider;
            VideoProvider.RemoteUserLeaveRoomArrived += OnRemoteUserLeaveRoomArrived;
            VideoProvider.CloseConsultation += OnCloseMeeting;
            VideoProvider.TryToReconnect += OnTryToReconnect;


        }

        protected void OnTryToReconnect(object sender, EventArgs e)
        {

        }
        private void OnRemoteUserLeaveRoomArrived(object sender, RemoteUserLeaveRoomArgs e)
        {
        }
        /// <summary>
        /// Runs a real hangup first, which leaves the room and sets the status to STOPPED, so the
        /// StopConsultation call inside OnDisconnected only logs. Hangup's finally has also cleared
        /// IsOnlyForRtmpPushing, so the disconnected event is raised on this path.
        /// </summary>
        private void OnCloseMeeting(object sender, EventArgs e)
        {
            Hangup(false);
            OnDisconnected(ConsultationDisconnectedType.SelfClientOffline);
        }
        /// <summary>
        /// Errors from stopping video are logged and swallowed. The finally block still notifies
        /// listeners (skipped in RTMP-only mode), drops the consultation info and strokes, and
        /// leaves the status at END.
        /// </summary>
        protected void OnDisconnected(ConsultationDisconnectedType e)
        {
            try
            {
                StopConsultation();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Consultationclient- error happended while disconnectting: {0}", ex));
            }
            finally
            {
                if (!IsOnlyForRtmpPushing)
                {
                    ConsultationDisconnected?.Invoke(this, e);
                }

                lock (ConsultationInfoLocker)
                {
                    Logger.WriteLineInfo(string.Format("Current consultation info is set to null on reson: {0}", e));
                    ConsultationInfo = null;
                }
                lock (_interactiveBoardLocker)
                {
                    StrokeDict.Clear();
                }
                CurrentLiveStatus = LiveStates.END;
            }
        }
        protected void StopConsultation()
        {
            // Only a PLAYING or BUFFERING session has video to hang up; any other status is left
            // unchanged.
            if (CurrentLiveStatus == LiveStates.PLAYING || CurrentLiveStatus == LiveStates.BUFFERING)
            {
                VideoProvider.Hangup();
                CurrentLiveStatus = LiveStates.NONE;
            }
            else {
                Logger.WriteLineInfo("Don't do stop consultation video since no consultation is not started");
            }
        }
        /// <summary>
        /// Hands the current ConsultationInfo and the Account fields to the provider, so subclasses
        /// set both before calling. Exceptions are logged and not rethrown, so callers get no
        /// failure signal.
        /// </summary>
        protected void StartConsultation(string cameraHardwareId,
        string micHardwareId,
        string speakerHardwareId,
        bool isOnlyForRtmpPushing)
        {
            try
            {
                VideoProvider.StartConsultationVideo(this.ConsultationInfo,
                    AccountId, AccountName, AccountToken, cameraHardwareId,
                    micHardwareId, speakerHardwareId, isOnlyForRtmpPushing);
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("StartConsultation Error:{0}", e));
            }
        }
        protected void UpdateTerminalInfo()
        {
            try
            {
                // With no current consultation, null terminal info is passed to the provider.
                VideoProvider.UpdateTerminalInfo(ConsultationInfo?.TerminalInfo);
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("UpdateTerminalInfo Error:{0}", e));
            }
        }

        /// <summary>
        /// With isFakeHangup only local state is dropped: no leave request is sent, video is not
        /// stopped and CurrentLiveStatus is kept. Otherwise the room is left, state is cleared,
        /// video is stopped and the status is set to STOPPED.
        /// </summary>
        public ResultInfoDTO Hangup(bool isFakeHangup = false)
        {
            try
            {

                //以下为请求结束会诊,不管是否会诊
                if (ConsultationInfo == null)
                {
                    // Nothing to hang up; the finally block still resets the RTMP and second-view
                    // flags.
                    Logger.WriteLineWarn("ConsultationHangup Fail: Current is not Consultating");
                    return new ResultInfoDTO()
                    {
                        IsSuccess = false,
                        FailMessage = "ConsultationHangup Fail: Current is not Consultating"
                    };
                }

                if (isFakeHangup)
                {
                    lock (ConsultationInfoLocker)
                    {
                        ConsultationInfo = null;
                        _muteVideoUserList.Clear();
                    }
                    lock (_interactiveBoardLocker)
                    {
                        StrokeDict.Clear();
                    }
                    return new ResultInfoDTO()
                    {
                        IsSuccess = true
                    };
                }


                var leaveRoomRequest = new LeaveLiveConsultationRequest()
                {
                    Token = AccountToken,
                    ConsultationCode = ConsultationInfo?.ConsultationId
                };
                // The reply is only checked for logging. A null or mismatched consultation code
                // does not stop the local teardown below.
                var leaveResult = JsonRpcHelper.LeaveLiveConsultation(LiveConsultationService, leaveRoomRequest);
                if (leaveResult == null || leaveResult.ConsultationCode != ConsultationInfo?.ConsultationId)
                {
                    Logger.WriteLineError("Hangup Fail, leaveResult.ConsultationCode is " + leaveResult?.ConsultationCode);
                }

                lock (ConsultationInfoLocker)
                {
                    ConsultationInfo = null;
                    _muteVideoUserList.Clear();
                }
                lock (_interactiveBoardLocker)
                {
                    StrokeDict.Clear();
                }
                // StopConsultation looks only at CurrentLiveStatus, not ConsultationInfo, so it
                // still works after the clear above; STOPPED then overrides the NONE it may set.
                StopConsultation();
                CurrentLiveStatus = LiveStates.STOPPED;
                Logger.WriteLineInfo(string.Format("ConsultationLive-- {0} hangup end with result {1}", AccountName, CurrentLiveStatus));

                return new ResultInfoDTO()
                {
                    IsSuccess = true
                };
            }
            catch (Exception e)
            {
                Logger.WriteLineWarn(string.Format("ConsultationHangup error: {0}", e));
                return new ResultInfoDTO()
                {
                    IsSuccess = false,
                    FailMessage = string.Format("ConsultationHangup Fail: {0}", e)
                };
            }
            finally
            {
                // Runs on every return path, including the early failure and the exception path.
                IsOnlyForRtmpPushing = false;
                IsSecondViewMode = false;
            }

        }

        /// <summary>
        /// The base version only raises ConsultationMemberChangedNotificationArrived; overrides
        /// that add handling should call it to keep listeners informed.
        /// </summary>
        protected virtual void HandleConsultationMemberNotificationArrived(ConsultationMemberNotificaiton consultationMemberNotificaiton)
        {
            ConsultationMemberChangedNotificationArrived?.Invoke(this, consultationMemberNotificaiton);
        }
        protected void ConsultationMemberChange(ConsultationMemberChangeDTO meetingChangeMember)
        {
            VideoProvider.ConsultationMemberChange(meetingChangeMember);
        }
        /// <summary>
        /// Sends an empty-JSON event for each user with cached strokes so listeners wipe those
        /// boards, then empties the cache. The keys are copied first so that a handler changing the
        /// dictionary on this thread cannot break the loop.
        /// </summary>
        protected void ClearAllWhiteBoards()
        {
            lock (_interactiveBoardLocker)
            {
                foreach (var userId in StrokeDict.Keys.ToArray())
                {
                    InteractiveBoardInfoArrived?.Invoke(this, new InteractiveBoardInfo(userId, AccountId, null, string.Empty));
                }
                StrokeDict.Clear();
            }
        }
        /// <summary>
        /// Checks in this order: a non-null DTO, a non-empty UserId, a clear request, a Color that
        /// parses as uint, a Points length that is a multiple of 8, and points that parse. Each
        /// failed check is logged and returned as a failed result.
        /// </summary>
        internal ResultInfoDTO ReceiveWhiteBoardData(WhiteBoardDataDTO whiteBoardDataDTO)
        {
            if (whiteBoardDataDTO == null)
            {
                Logger.WriteLineError("ReceiveWhiteBoardData Error:Args is invalid");
                return new ResultInfoDTO()
                {
                    IsSuccess = false,
                    FailMessage = "Args is invalid",
                };
            }
            if (string.IsNullOrEmpty(whiteBoardDataDTO.UserId))
            {
                Logger.WriteLineError("ReceiveWhiteBoardData Error:Args:UserId is empty");
                return new ResultInfoDTO()
                {
                    IsSuccess = false,
                    FailMessage = "Args:UserId is empty",
                };
            }
            // Only the exact lower-case text "true" counts as a clear. An empty-JSON event is
            // raised even when the user had no cached strokes.
            if (whiteBoardDataDTO.IsClear == "true")
            {
                lock (_interactiveBoardLocker)
                {
                    if (StrokeDict.ContainsKey(whiteBoardDataDTO.UserId))
                    {
                        StrokeDict.Remove(whiteBoardDataDTO.UserId);
                    }
                    InteractiveBoardInfoArrived?.Invoke(this, new InteractiveBoardInfo(whiteBoardDataDTO.UserId, AccountId, null, string.Empty));
                }
                return new ResultInfoDTO()
                {
                    IsSuccess = true
                };
            }


            if (uint.TryParse(whiteBoardDataDTO.Color, out uint color))
            {

                // Each point takes 8 characters, 4 for x and 4 for y. An empty string passes this
                // check and yields a stroke with no points.
                if (whiteBoardDataDTO.Points.Length % 8 != 0)
                {
                    Logger.WriteLineError("ReceiveWhiteBoardData Error:Args:Point is invalid,is not divisible by 8");
                    return new ResultInfoDTO()
                    {
                        IsSuccess = false,
                        FailMessage = "Args:Point is invalid,is not divisible by 8",
                    };
                }
                var currentStrokePointList = ConvertToStrokePointList(whiteBoardDataDTO.Points);
                // A null here means at least one coordinate failed to parse.
                if (currentStrokePointList != null)
                {
                    List<StrokePointList> currentStrokePointListList;
                    lock (_interactiveBoardLocker)
                    {
                        if (StrokeDict.ContainsKey(whiteBoardDataDTO.UserId))
                        {
                            StrokeDict[whiteBoardDataDTO.UserId].Add(currentStrokePointList);
                        }
                        else
                        {
                            StrokeDict[whiteBoardDataDTO.UserId] = new List<StrokePointList>()
                            {
                                currentStrokePointList
                            };
                        }
                        // The copy is taken inside the lock so the JSON below is built from a
                        // stable list outside it.
                        currentStrokePointListList= StrokeDict[whiteBoardDataDTO.UserId].ToList();
                    }

                    // On the Native platform the user's whole stroke history is sent, formatted by
                    // the platform StrokeHelper. Elsewhere only the newest stroke is serialized
                    // with System.Text.Json.
                    if (CrossPlatformHelper.Instance.Platform == EnumPlatform.Native)
                    {
                        var json = CrossPlatformHelper.Instance.StrokeHelper.GetStrokeJson(currentStrokePointListList, color);
                        InteractiveBoardInfoArrived?.Invoke(this, new InteractiveBoardInfo(whiteBoardDataDTO.UserId, AccountId, null, json));
                        return new ResultInfoDTO()
                        {
                            IsSuccess = true
                        };
                    }
                    // An empty stroke is already cached above by this point, but it raises no
                    // event here and is reported as invalid.
                    if (currentStrokePointList?.StrokePoints.Count > 0)
                    {
                        var newStrokePointsInfo = new StrokePointsInfo(color, new List<StrokePointList>()
                        {
                            currentStrokePointListList.LastOrDefault()
                        });
                        var json = JsonSerializer.Serialize(newStrokePointsInfo);
                        InteractiveBoardInfoArrived?.Invoke(this, new InteractiveBoardInfo(whiteBoardDataDTO.UserId, AccountId, null, json));
                        return new ResultInfoDTO()
                        {
                            IsSuccess = true
                        };
                    }
                    Logger.WriteLineError("ReceiveWhiteBoardData Error:strokepoints count  is 0");
                    return new ResultInfoDTO()
                    {
                        IsSuccess = false,
                        FailMessage = "Args is invalid",
                    };
                }
                Logger.WriteLineError("ReceiveWhiteBoardData Error:Args is invalid");
                return new ResultInfoDTO()
                {
                    IsSuccess = false,
                    FailMessage = "Args is invalid",
                };
            }
            Logger.WriteLineError("ReceiveWhiteBoardData Error:Args:Color is invalid");
            return new ResultInfoDTO()
            {
                IsSuccess = false,
                FailMessage = "Args:Color is invalid",
            };
        }

        /// <summary>
        /// Parses each 8-character group as two 4-character numbers and scales them. For
        /// "50002500", x = 5000 / 10000 * 800 = 400 and y = 2500 / 10000 * 600 = 150. Any parse
        /// error is logged and yields null for the whole stroke.
        /// </summary>
        private StrokePointList ConvertToStrokePointList(string pointstring)
        {
            try
            {
                var strokePoints = new List<StrokePoint>();
                for (var i = 0; i < pointstring.Length; i += 8)
                {
                    var xText = pointstring.Substring(i, 4);
                    var yText = pointstring.Substring(i + 4, 4);
                    var x = double.Parse(xText);
                    var y = double.Parse(yText);

                    double realX = x / _flyinsonoWidth * _usInkCanvasWidth;
                    double realY = y / _flyinsonoHeight * _usInkCanvasHeight;

                    strokePoints.Add(new StrokePoint(realX, realY));
                }

                return new StrokePointList
                {
                    StrokePoints = strokePoints,
                };
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"ConvertToSrokePointList Error:{e}");
                return null;
            }
        }
        /// <summary>
        /// Toggles userId in the mute list only when that user is a member of the current
        /// consultation. The event carries a copy and fires only when the list actually changed.
        /// The result is success in every case, including unknown users or no consultation.
        /// </summary>
        internal ResultInfoDTO SwitchVideoPlay(string userId, bool isVideoOpen)
        {
            var meetingMember = ConsultationInfo?.ConsultationMemberInfos?.FirstOrDefault(x => x.Id == userId);
            if (meetingMember != null)
            {
                if (isVideoOpen)//开启
                {
                    if (_muteVideoUserList.Contains(userId))
                    {
                        _muteVideoUserList.Remove(userId);
                        MuteVideoUserListNotifyArrived?.Invoke(this, _muteVideoUserList.ToList());

                    }
                }
                else//关闭
                {
                    if (_muteVideoUserList.Contains(userId) is false)
                    {
                        _muteVideoUserList.Add(userId);
                        MuteVideoUserListNotifyArrived?.Invoke(this, _muteVideoUserList.ToList());
                    }
                }
            }

            return new ResultInfoDTO()
            {
                IsSuccess = true
            };



        }

        /// <summary>
        /// Detaches the provider handlers only; it does not hang up or clear the consultation.
        /// </summary>
        public virtual void Dispose()
        {            
            VideoProvider.RemoteUserLeaveRoomArrived -= OnRemoteUserLeaveRoomArrived;
            VideoProvider.CloseConsultation -= OnCloseMeeting;
            VideoProvider.TryToReconnect -= OnTryToReconnect;
        }
    }
}
