/*
 * Runs the recipient side of a live consultation on top of ConsultationClientV2, whose shared
 * state (ConsultationInfo guarded by ConsultationInfoLocker, CurrentLiveStatus, the account fields
 * and the mode flags) every method here reads and writes. GetUserInfo must run first, because the
 * native start paths refuse to start while AccountId is empty. A consultation then starts by one
 * of three routes: a web view, a native session that initiates, joins or accepts through the live
 * consultation service, or a push-only RTMP session. Later calls switch the consultation code or
 * apply member changes to that stored state, and an event from the live video status checker
 * rejoins this terminal. The remaining classes are plain data holders for consultation records and
 * for filtering them by hospital, time and keyword.
 */
namespace Alsaren.vCloud.Common.FIS.Consultation
{
    using Alsaren.vCloud.Common.FIS.Helper;
    using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
    using Alsaren.vCloud.Protocol.Infrastructures;
    using WingInterfaceLibrary.DTO.User;
    using WingInterfaceLibrary.Request.User;
    using Alsaren.IUS.Common.Log;
    using WingInterfaceLibrary.LiveConsultation;
    using WingInterfaceLibrary.Request.Device;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Each successful start publishes a fresh ConsultationInfo under ConsultationInfoLocker, and
    /// the events below tell the UI layer what to show next.
    /// </summary>
    internal class ConsultationRecipientV2 : ConsultationClientV2
    {
        private readonly string _deviceId;

        /// <summary>
        /// Raised by the native start overload only after CurrentLiveStatus has become LiveTalking
        /// and before any whiteboard data is replayed.
        /// </summary>
        public event EventHandler<ConsultationInfo> ConsultationRequestArrived;

        /// <summary>
        /// Carries the web page URL to subscribers; this class opens no video session for that
        /// route.
        /// </summary>
        public event EventHandler<string> StartWebConsultationEvent;

        /// <summary>
        /// Raised by ChangeLiveConsultation with the new code and the patient details fetched for
        /// it, after the whiteboards are cleared.
        /// </summary>
        public event EventHandler<ChangeLiveConsultationrResult> ChangeLiveConsultationEvent;

        /// <summary>
        /// Raised after this terminal has rejoined the consultation following a stop-pushing event
        /// from the status checker.
        /// </summary>
        public event EventHandler<TerminalInfo> TerminalInfoChangedEvent;

        public ConsultationRecipientV2(ConsultationLiveVideoProviderV2 videoProvider, ConsultationManagerV2 consultationManager, string deviceId, ILiveConsultationService liveConsultationService, WingInterfaceLibrary.Interface.IUserService userService, WingInterfaceLibrary.Interface.IDeviceService deviceService)
            : base(videoProvider, consultationManager, liveConsultationService, userService, deviceService)
        {
            _deviceId = deviceId;
            // The singleton's event keeps a delegate to this instance, so Dispose must remove the
            // handler again or the instance stays reachable and keeps reacting.
            LiveVideoStatusChecker.Instance.CurrentMachineConsultationStopPushingEvent += OnCurrentMachineConsultationStopPushingEvent;
        }

        /// <summary>
        /// Rejoins the current consultation as a device when the status checker reports that this
        /// machine stopped pushing, then refreshes the stored terminal info. Any exception is
        /// logged and swallowed, so the raiser never sees a failure.
        /// </summary>
        private void OnCurrentMachineConsultationStopPushingEvent(object sender, EventArgs e)
        {
            try
            {
                // Pauses for one second on whatever thread raised the event before the rejoin
                // request is sent, blocking that thread for the same time.
                System.Threading.Thread.Sleep(1000);

                // A push-only RTMP session sets IsCurrentTerminal to false, so that route never
                // triggers a rejoin.
                if (ConsultationInfo != null && ConsultationInfo.IsCurrentTerminal)
                {
                    var joinLiveConsultationRequest = new JoinLiveConsultationRequest()
                    {
                        Token = AccountToken,
                        CheckOnly = false,
                        ConsultationCode = ConsultationInfo.ConsultationId,
                    };

                    // A null result ends the handler after logging, which leaves the stored
                    // terminal info and status unchanged and raises no event.
                    var consultationTerminalResult = JsonRpcHelper.DeviceJoinInLiveConsultation(LiveConsultationService, joinLiveConsultationRequest);

                    if (consultationTerminalResult == null)
                    {
                        Alsaren.IUS.Common.Log.Logger.WriteLineError($"DeviceJoinInLiveConsultation Error: result is null");
                        return;
                    }

                    var terminalInfo = DTOConverter.ConvertLiveConsultationMemberToTerminalInfo(consultationTerminalResult, ConsultationInfo.LiveProtocol);

                    lock (ConsultationInfoLocker)
                    {
                        // The join call runs outside the lock, so the state is checked again here;
                        // if the consultation was cleared or replaced meanwhile, the new terminal
                        // info is not written into it.
                        if (ConsultationInfo != null && ConsultationInfo.IsCurrentTerminal)
                        {
                            ConsultationInfo.TerminalInfo = terminalInfo;
                        }
                    }

                    // Runs whether or not the second check stored the info, and the event below
                    // always gets the freshly converted terminal info.
                    UpdateTerminalInfo();

                    TerminalInfoChangedEvent?.Invoke(this, terminalInfo);
                }
            }
            catch (Exception stopLiveVideoPushingError)
            {
                Alsaren.IUS.Common.Log.Logger.WriteLineError($"StopLiveVideoPushing Event Error:{stopLiveVideoPushingError}");
            }
        }

        /// <summary>
        /// Opens a consultation that is shown as a web page: it only records the consultation in
        /// the shared state and hands the URL on. CurrentLiveStatus is never changed here, and no
        /// camera or microphone is started.
        /// </summary>
        public ResultInfoDTO StartWebConsultation(FlutterLiveConsultationInfo flutterLiveConsultationInfo)
        {
            ConsultationInfo? consultationInfo = null;

            try
            {
                // Busy returns error code 861; the flag that marks the web route is checked only
                // by the native start overload, so a second web start is not blocked by this test.
                if (CurrentLiveStatus == LiveStates.Preparing || CurrentLiveStatus == LiveStates.LiveTalking)
                {
                    Alsaren.IUS.Common.Log.Logger.WriteLineInfo($"Consultation Live-- accept Consultation failed due to CurrentLiveStatus is {CurrentLiveStatus}");

                    return new ResultInfoDTO()
                    {
                        IsSuccess = false,
                        FailMessage = $"StartWebConsultation Fail,Consultation is busy.",
                        ErrorCode = 861
                    };
                }

                // Both refusals return before any shared state changes, so nothing has to be
                // undone.
                if (string.IsNullOrEmpty(flutterLiveConsultationInfo.ConsulationId))
                {
                    return new ResultInfoDTO()
                    {
                        IsSuccess = false,
                        FailMessage = $"StartWebConsultation Fail,Consultation id is null."
                    };
                }

                // Set before the detail lookup, so a failure after this point still leaves the
                // flag on while the catch calls Hangup(true).
                IsSecondViewMode = true;

                consultationInfo = new ConsultationInfo(ChatRole.Recipient)
                {
                    ConsultationId = flutterLiveConsultationInfo.ConsulationId
                };

                // The terminal id from the lookup is discarded on this route; only the patient
                // details are kept.
                consultationInfo.PatientInfo = ConsultationManager.FindConsultationDetail(flutterLiveConsultationInfo.ConsulationId, AccountToken, out _);

                lock (ConsultationInfoLocker)
                {
                    ConsultationInfo = consultationInfo;
                }

                // Subscribers get the page address only after ConsultationInfo is published, so a
                // handler that reads the shared state already sees this consultation.
                StartWebConsultationEvent?.Invoke(this, flutterLiveConsultationInfo.LiveConsultationFlutterUrl);

                return new ResultInfoDTO()
                {
                    IsSuccess = true
                };
            }
            catch (Exception startWebConsultationException)
            {
                Alsaren.IUS.Common.Log.Logger.WriteLineError($"Exception happened when StartWebConsultation {startWebConsultationException}");
                // Any failure after the checks, including in the detail lookup or in a handler, is
                // turned into a failed result after Hangup(true).
                Hangup(true);
                return new ResultInfoDTO()
                {
                    IsSuccess = false,
                    FailMessage = $"StartWebConsultation Error:{startWebConsultationException}"
                };
            }
        }

        /// <summary>
        /// Starts a native consultation with the given camera, microphone and speaker. It marks the
        /// state Preparing, asks the service to initiate, join or accept, builds ConsultationInfo
        /// from the reply, starts the media, marks LiveTalking, notifies and replays whiteboard
        /// data.
        /// </summary>
        public ResultInfoDTO StartLiveConsultation(LiveConsultationRequestDTO liveConsultationRequestDTO, string cameraHardwareId, string micHardwareId, string speakerHardwareId)
        {
            try
            {
                // Unlike the other routes, this one also refuses while a web consultation has set
                // IsSecondViewMode, so a native session cannot replace it.
                if (CurrentLiveStatus == LiveStates.Preparing || CurrentLiveStatus == LiveStates.LiveTalking || IsSecondViewMode)
                {
                    Alsaren.IUS.Common.Log.Logger.WriteLineInfo($"Consultation Live-- accept Consultation failed due to CurrentLiveStatus is {CurrentLiveStatus},IsSecondViewMode:{IsSecondViewMode}");

                    // The same busy state yields 852 for an invite and 861 otherwise; only the
                    // code differs between the two results.
                    if (liveConsultationRequestDTO.IsInvite == true)
                    {
                        return new ResultInfoDTO()
                        {
                            IsSuccess = false,
                            FailMessage = $"AcceptConsultation Fail,Consultation is busy.",
                            ErrorCode = 852
                        };
                    }
                    else
                    {
                        return new ResultInfoDTO()
                        {
                            IsSuccess = false,
                            FailMessage = $"AcceptConsultation Fail,Consultation is busy.",
                            ErrorCode = 861
                        };
                    }
                }

                // AccountId is filled only by a successful GetUserInfo, so that call must come
                // first; this refusal writes Free over the current status.
                if (string.IsNullOrEmpty(AccountId))
                {
                    CurrentLiveStatus = LiveStates.Free;

                    return new ResultInfoDTO()
                    {
                        IsSuccess = false,
                        FailMessage = $"AcceptConsultation Fail,AccountId is Null."
                    };
                }

                string? patientAssociatedTerminalId = null;

                // Set before any remote call so that a concurrent start sees the busy state; every
                // null-result path below writes Free back before returning.
                CurrentLiveStatus = LiveStates.Preparing;

                Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Consultation Live-- " + AccountName + " start Consultation request begin");

                ConsultationInfo consultationInfo;

                List<WhiteBoardDataDTO> whiteBoardDataDTOs = new List<WhiteBoardDataDTO>();

                // IsInvite is tested before IsJoin, so a request with both flags initiates. If
                // neither is set the request is taken as an accepted invitation.
                if (liveConsultationRequestDTO.IsInvite)
                {
                    var initiateLiveConsultationRequest = new InitiateLiveConsultationRequest
                    {
                        ConsultationCode = liveConsultationRequestDTO.ConsultationCode,
                        Token = AccountToken,
                        CheckOnly = false
                    };

                    var initiateLiveConsultationResult = JsonRpcHelper.InitiateLiveConsultation(LiveConsultationService, initiateLiveConsultationRequest, out var initiateLiveConsultationError);

                    // A null reply returns the service's error code from the out value instead of
                    // a fixed number.
                    if (initiateLiveConsultationResult == null)
                    {
                        CurrentLiveStatus = LiveStates.Free;

                        return new ResultInfoDTO()
                        {
                            IsSuccess = false,
                            FailMessage = $"Initiate Consultation Fail,result is null",
                            ErrorCode = initiateLiveConsultationError
                        };
                    }

                    consultationInfo = DTOConverter.ConvertInitiateLiveConsultationResultToConsultationInfo(initiateLiveConsultationResult);

                    consultationInfo.PatientInfo = ConsultationManager.FindConsultationDetail(liveConsultationRequestDTO.ConsultationCode, AccountToken, out patientAssociatedTerminalId);

                }
                else if (liveConsultationRequestDTO.IsJoin)
                {
                    var joinLiveConsultationRequest = new JoinLiveConsultationRequest
                    {
                        ConsultationCode = liveConsultationRequestDTO.ConsultationCode,
                        Token = AccountToken,
                        CheckOnly = false
                    };

                    var joinConsultationResult = JsonRpcHelper.JoinInLiveConsultation(LiveConsultationService, joinLiveConsultationRequest, out var joinLiveConsultationError);

                    if (joinConsultationResult == null)
                    {
                        CurrentLiveStatus = LiveStates.Free;

                        return new ResultInfoDTO()
                        {
                            IsSuccess = false,
                            FailMessage = $"Join Consultation Fail,result is null",
                            ErrorCode = joinLiveConsultationError
                        };
                    }

                    consultationInfo = DTOConverter.ConvertJoinLiveConsultationResultToConsultationInfo(joinConsultationResult);

                    consultationInfo.PatientInfo = ConsultationManager.FindConsultationDetail(liveConsultationRequestDTO.ConsultationCode, AccountToken, out patientAssociatedTerminalId);

                    // The invite branch fetches no whiteboard data, so for it the list stays empty
                    // and nothing is replayed later.
                    whiteBoardDataDTOs = DTOConverter.ConvertListInteractiveBoardDataDTOToListWhiteBoardDataDTO(joinConsultationResult.InteractiveBoardDatas);
                }
                else
                {
                    // 此处为被邀请开始会诊
                    var acceptLiveConsultationRequest = new AcceptLiveConsultationRequest
                    {
                        CheckOnly = false,
                        ConsultationCode = liveConsultationRequestDTO.ConsultationCode,
                        Token = liveConsultationRequestDTO.Token
                    };

                    // This request carries the token from the incoming DTO, while the other two
                    // branches and the detail lookup use AccountToken.
                    var acceptLiveConsultationResult = JsonRpcHelper.AcceptLiveConsultation(LiveConsultationService, acceptLiveConsultationRequest, out var acceptLiveConsultationError);

                    if (acceptLiveConsultationResult == null)
                    {
                        CurrentLiveStatus = LiveStates.Free;

                        return new ResultInfoDTO()
                        {
                            IsSuccess = false,
                            FailMessage = $"AcceptConsultation Fail,result is null",
                            ErrorCode = acceptLiveConsultationError
                        };
                    }

                    consultationInfo = DTOConverter.ConvertAcceptLiveConsultationResultToConsultationInfo(acceptLiveConsultationResult);

                    consultationInfo.PatientInfo = ConsultationManager.FindConsultationDetail(liveConsultationRequestDTO.ConsultationCode, AccountToken, out patientAssociatedTerminalId);

                    whiteBoardDataDTOs = DTOConverter.ConvertListInteractiveBoardDataDTOToListWhiteBoardDataDTO(acceptLiveConsultationResult.InteractiveBoardDatas);
                }

                // The device model is looked up only when the reply produced terminal info and the
                // detail lookup named a terminal for the patient. A failed device lookup writes a
                // null model.
                if (consultationInfo.TerminalInfo != null && !string.IsNullOrEmpty(patientAssociatedTerminalId))
                {
                    var getDeviceRequest = new GetDeviceRequest()
                    {
                        DeviceCode = patientAssociatedTerminalId,
                        Token = AccountToken
                    };

                    var device = JsonRpcHelper.GetDeviceInfo(DeviceService, getDeviceRequest);

                    consultationInfo.TerminalInfo.Model = device?.DeviceModel;
                }

                // Published only after the object is fully built, so readers under the lock never
                // see a half-filled ConsultationInfo.
                lock (ConsultationInfoLocker)
                {
                    ConsultationInfo = consultationInfo;
                }

                // If starting the media throws, the status stays Preparing until the catch runs
                // Hangup(false).
                StartConsultation(cameraHardwareId, micHardwareId, speakerHardwareId, false);

                CurrentLiveStatus = LiveStates.LiveTalking;

                Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Consultation Live-- " + AccountName + " accept meeConsultationting request end");

                // Handlers are called synchronously, so the whiteboard replay below starts only
                // after every subscriber has returned.
                ConsultationRequestArrived?.Invoke(this, ConsultationInfo);

                // Items are replayed in the order the service returned them.
                if (whiteBoardDataDTOs != null)
                {
                    foreach (var whiteBoardData in whiteBoardDataDTOs)
                    {
                        ReceiveWhiteBoardData(whiteBoardData);
                    }
                }

                return new ResultInfoDTO()
                {
                    IsSuccess = true
                };
            }
            catch (Exception startLiveConsultationError)
            {
                Alsaren.IUS.Common.Log.Logger.WriteLineError($"Exception happened when accept Consultation{startLiveConsultationError}");
                Hangup(false);
                return new ResultInfoDTO()
                {
                    IsSuccess = false,
                    FailMessage = $"AcceptConsultation Error:{startLiveConsultationError}"
                };
            }
        }

        /// <summary>
        /// Starts a session that only pushes camera and microphone to the given RTMP address, with
        /// no speaker. ConsultationInfo is built locally, without a call to the live consultation
        /// service.
        /// </summary>
        public ResultInfoDTO StartLiveConsultation(StartOnlyForRtmpPushingDTO startOnlyForRtmpPushingDTO, string cameraHardwareId, string micHardwareId)
        {
            ConsultationInfo? consultationInfo = null;

            try
            {
                if (CurrentLiveStatus == LiveStates.Preparing || CurrentLiveStatus == LiveStates.LiveTalking)
                {
                    Alsaren.IUS.Common.Log.Logger.WriteLineInfo($"Consultation Live-- accept Consultation failed due to CurrentLiveStatus is {CurrentLiveStatus}");

                    return new ResultInfoDTO()
                    {
                        IsSuccess = false,
                        FailMessage = $"AcceptConsultation Fail,Consultation is busy.",
                        ErrorCode = 861
                    };
                }

                if (string.IsNullOrEmpty(AccountId))
                {
                    CurrentLiveStatus = LiveStates.Free;

                    return new ResultInfoDTO()
                    {
                        IsSuccess = false,
                        FailMessage = $"AcceptConsultation Fail,AccountId is Null."
                    };
                }

                CurrentLiveStatus = LiveStates.Preparing;

                Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Consultation Live-- " + AccountName + " start Consultation request begin");

                // The only member is this account, with the given push URL, and IsCurrentTerminal
                // is false, so the stop-pushing handler leaves this session alone.
                consultationInfo = new ConsultationInfo(ChatRole.Recipient)
                {
                    ConsultationId = startOnlyForRtmpPushingDTO.ConsultationCode,
                    State = LiveStates.OK,
                    LiveProtocol = LiveProtocol.Rtmp,
                    LiveTalkingMode = Alsaren.vCloud.Protocol.Messages.Client.LiveTalking.LiveTalkingMode.VideoBroadcast,
                    IsCurrentTerminal = false,
                    ConsultationMemberInfos = new List<ConsultationMemberInfo>() { new ConsultationMemberInfo()
                    {
                        PushLiveState= LiveStates.OK,
                        PushUrl = startOnlyForRtmpPushingDTO.RtmpPushingUrl,
                        Id = AccountId,
                        Name = AccountName,
                        DisplayName = AccountName
                    }}
                };

                consultationInfo.PatientInfo = ConsultationManager.FindConsultationDetail(startOnlyForRtmpPushingDTO.ConsultationCode, AccountToken, out _);

                lock (ConsultationInfoLocker)
                {
                    ConsultationInfo = consultationInfo;
                }

                // If this throws, IsOnlyForRtmpPushing is never set and the catch runs
                // Hangup(false).
                StartConsultation(cameraHardwareId, micHardwareId, null, true);

                // Set only after the media started; ChangeLiveConsultation reads it to skip
                // everything after the connection keeper update.
                IsOnlyForRtmpPushing = true;

                CurrentLiveStatus = LiveStates.LiveTalking;

                Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Consultation Live-- " + AccountName + " accept only rtmp pushing end");

                return new ResultInfoDTO()
                {
                    IsSuccess = true
                };
            }
            catch (Exception startOnlyForRtmpPushingError)
            {
                Alsaren.IUS.Common.Log.Logger.WriteLineError($"Exception happened when only rtmp pushing:{startOnlyForRtmpPushingError}");
                Hangup(false);
                return new ResultInfoDTO()
                {
                    IsSuccess = false,
                    FailMessage = $"AcceptConsultation Error:{startOnlyForRtmpPushingError}"
                };
            }
        }

        /// <summary>
        /// Moves the running consultation to a new code, refreshes patient details and, for a full
        /// native session, makes the member list match the request's Members. Exceptions are logged
        /// as warnings and returned as a failed result, with no hangup.
        /// </summary>
        internal ResultInfoDTO ChangeLiveConsultation(ChangeLiveConsultationRequestDTO changeLiveConsultation0RequestDTO)
        {
            try
            {
                if (ConsultationInfo == null)
                {
                    Alsaren.IUS.Common.Log.Logger.WriteLineWarn("ChangeLiveConsultation Fail: Current is not Consultating");

                    return new ResultInfoDTO()
                    {
                        IsSuccess = false,
                        FailMessage = $"ChangeLiveConsultation Fail: Current is not Consultating"
                    };
                }

                // The code is replaced before the detail lookup, so if that lookup throws, the
                // stored code has already changed.
                ConsultationInfo.ConsultationId = changeLiveConsultation0RequestDTO.ConsultationCode;

                var vCloudExamInfo = ConsultationManager.FindConsultationDetail(changeLiveConsultation0RequestDTO.ConsultationCode, AccountToken, out _);

                lock (ConsultationInfoLocker)
                {
                    ConsultationInfo.PatientInfo = vCloudExamInfo;
                }

                // A web view that is not pushing stops after the stored code and patient details
                // change. Any other session also moves the connection keeper to the new code.
                if (IsSecondViewMode && !IsOnlyForRtmpPushing)
                {
                    return new ResultInfoDTO()
                    {
                        IsSuccess = true
                    };
                }
                else
                {
                    VideoProvider.ChangeConsultationCodeForConsultationConnectionKeeper(changeLiveConsultation0RequestDTO.ConsultationCode);
                }

                // A push-only session has no whiteboards or members to sync, so it stops right
                // after the connection keeper update.
                if (IsOnlyForRtmpPushing)
                {
                    return new ResultInfoDTO()
                    {
                        IsSuccess = true
                    };
                }

                // Whiteboards are cleared before subscribers hear of the switch, so a handler
                // never sees drawings from the old consultation.
                ClearAllWhiteBoards();

                ChangeLiveConsultationEvent?.Invoke(this, new ChangeLiveConsultationrResult(changeLiveConsultation0RequestDTO.ConsultationCode, ConsultationInfo.PatientInfo));

                // ToList takes a snapshot, so the lazy queries below run over this copy, and
                // removing from the live collection inside the loop does not disturb them.
                var currentConsultationMembers = ConsultationInfo?.ConsultationMemberInfos?.ToList();
                // Members are matched only by Id. Example: stored members A and B and requested
                // members B and C give the removal set {A}, and then the addition set {C}; B is
                // left as it is.
                var removeConsultationMembers = currentConsultationMembers!.Where(x => !changeLiveConsultation0RequestDTO.Members.Any(y => y.Id == x.Id));
                if (removeConsultationMembers != null)
                {
                    foreach (var removeConsultationMember in removeConsultationMembers)
                    {
                        // Each removal is first passed to the base ConsultationMemberChange, then
                        // dropped from the stored list, then sent on as a notification; the add
                        // loop keeps the same order.
                        removeConsultationMember.OperationType = ClientMessageOperationType.Remove;

                        var consultationMemberChangeDTO = new ConsultationMemberChangeDTO()
                        {
                            ConsultationCode = changeLiveConsultation0RequestDTO.ConsultationCode,
                            MemberInfo = removeConsultationMember
                        };

                        ConsultationMemberChange(consultationMemberChangeDTO);

                        // The lookup runs against the live collection, so a member that an earlier
                        // step already dropped is simply not found and not removed twice.
                        var foundConsultationMemberInfo = ConsultationInfo?.ConsultationMemberInfos.FirstOrDefault(f => f.Id == consultationMemberChangeDTO.MemberInfo.Id);
                        if (foundConsultationMemberInfo != null)
                        {
                            foundConsultationMemberInfo.OperationType = ClientMessageOperationType.Remove;
                            ConsultationInfo?.ConsultationMemberInfos.Remove(foundConsultationMemberInfo);
                        }

                        var consultationMemberNotificaiton = DTOConverter.ConvertConsultationMemberChangeDTOToConsultationMemberNotificaiton(consultationMemberChangeDTO);

                        HandleConsultationMemberNotificationArrived(consultationMemberNotificaiton);
                    }
                }

                // Taken again after the removals, so the additions are computed against the
                // membership that is left.
                currentConsultationMembers = ConsultationInfo?.ConsultationMemberInfos?.ToList();
                // The query runs lazily while the loop walks it, but it reads the snapshot taken
                // just above, so members added in the loop do not change it.
                var addConsultationMembers = changeLiveConsultation0RequestDTO.Members.Where(x => !currentConsultationMembers!.Any(y => y.Id == x.Id));
                if (addConsultationMembers != null)
                {
                    foreach (var addConsultationMember in addConsultationMembers)
                    {
                        // The request's own member object is tagged and, if no stored member has
                        // its Id, becomes the entry stored in ConsultationInfo.
                        addConsultationMember.OperationType = ClientMessageOperationType.Add;

                        var consultationMemberChangeDTO = new ConsultationMemberChangeDTO()
                        {
                            ConsultationCode = changeLiveConsultation0RequestDTO.ConsultationCode,
                            MemberInfo = addConsultationMember
                        };

                        ConsultationMemberChange(consultationMemberChangeDTO);

                        var foundConsultationMemberInfo = ConsultationInfo?.ConsultationMemberInfos.FirstOrDefault(f => f.Id == consultationMemberChangeDTO.MemberInfo.Id);
                        if (foundConsultationMemberInfo == null)
                        {
                            ConsultationInfo?.ConsultationMemberInfos.Add(addConsultationMember);
                        }

                        var consultationMemberNotificaiton = DTOConverter.ConvertConsultationMemberChangeDTOToConsultationMemberNotificaiton(consultationMemberChangeDTO);

                        HandleConsultationMemberNotificationArrived(consultationMemberNotificaiton);
                    }
                }

                return new ResultInfoDTO()
                {
                    IsSuccess = true
                };
            }
            catch (Exception changeLiveConsultationError)
            {
                Alsaren.IUS.Common.Log.Logger.WriteLineWarn($"ChangeLiveConsultation error: {changeLiveConsultationError}");

                return new ResultInfoDTO()
                {
                    IsSuccess = false,
                    FailMessage = $"ChangeLiveConsultation Fail: {changeLiveConsultationError}"
                };
            }
        }
        /// <summary>
        /// Stores the token, looks up the user and fills AccountName and AccountId, returning the
        /// user code. The token is kept even when the lookup fails.
        /// </summary>
        public string? GetUserInfo(string token)
        {
            AccountToken = token;
            var getUserInfoRequest = new GetUserInfoRequest()
            {
                Token = token
            };

            var userDTO = JsonRpcHelper.GetUserInfo(UserService, getUserInfoRequest);

            // On failure both account fields are cleared, so a later native start refuses until a
            // lookup succeeds.
            if (userDTO == null)
            {
                AccountName = null;
                AccountId = null;
                Alsaren.IUS.Common.Log.Logger.WriteLineError("GetUserInfo Error,result is null");
                return null;
            }

            AccountName = userDTO.DisplayName;
            AccountId = userDTO.UserCode;

            return AccountId;
        }

        /// <summary>
        /// The handler is removed before the base cleanup, so the status checker cannot rejoin a
        /// consultation while it is being torn down.
        /// </summary>
        public override void Dispose()
        {
            Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Consultation Recipient is dispose begin");

            LiveVideoStatusChecker.Instance.CurrentMachineConsultationStopPushingEvent -= OnCurrentMachineConsultationStopPushingEvent;
            base.Dispose();

            Alsaren.IUS.Common.Log.Logger.WriteLineInfo("Consultation Recipient is dispose end");
        }

        /// <summary>
        /// Applies one member change from the server to the running consultation, but only when the
        /// change names the stored consultation code. The steps run in a fixed order: base
        /// ConsultationMemberChange, then the stored list, then the notification.
        /// </summary>
        internal ResultInfoDTO LiveConsultationMemberChanged(ConsultationMemberChangeDTO consultationMemberChangeDTO)
        {
            if (this.ConsultationInfo == null)
            {
                Logger.WriteLineWarn("LiveConsultationMemberChanged Fail: Current is not Consultating");

                return new ResultInfoDTO()
                {
                    IsSuccess = false,
                    FailMessage = "LiveConsultationMemberChanged Fail: Current is not Consultating"
                };
            }

            // The codes are compared exactly (ordinal string comparison), so a change for any
            // other consultation is refused and logged without touching the member list.
            if (this.ConsultationInfo.ConsultationId != consultationMemberChangeDTO.ConsultationCode)
            {
                Logger.WriteLineWarn("LiveConsultationMemberChanged Fail: Current ConsultationCode is " + this.ConsultationInfo.ConsultationId + ",not " + consultationMemberChangeDTO.ConsultationCode);

                return new ResultInfoDTO()
                {
                    IsSuccess = false,
                    FailMessage = "LiveConsultationMemberChanged Fail: Current ConsultationCode is " + this.ConsultationInfo.ConsultationId + ",not " + consultationMemberChangeDTO.ConsultationCode
                };
            }

            // The stored member is looked up only after this call, so the lookup sees whatever the
            // base call left in the list.
            ConsultationMemberChange(consultationMemberChangeDTO);

            var consultationMemberInfo = ConsultationInfo?.ConsultationMemberInfos.FirstOrDefault(f => f.Id == consultationMemberChangeDTO.MemberInfo.Id);

            // Add appends the incoming member only if no stored member has its Id, so a repeated
            // Add keeps a single entry.
            if (consultationMemberChangeDTO.MemberInfo.OperationType == ClientMessageOperationType.Add)
            {
                if (consultationMemberInfo == null)
                {
                    this.ConsultationInfo.ConsultationMemberInfos.Add(consultationMemberChangeDTO.MemberInfo);
                }
                // After an Add the incoming member is the reference used below, so it keeps its
                // own RoleType.
                consultationMemberInfo = consultationMemberChangeDTO.MemberInfo;
            }
            else if (consultationMemberChangeDTO.MemberInfo.OperationType == ClientMessageOperationType.Remove)
            {
                // A Remove for an Id that is not stored leaves the list alone and still sends a
                // notification.
                if (consultationMemberInfo != null)
                {
                    ConsultationInfo?.ConsultationMemberInfos.Remove(consultationMemberInfo);
                }
            }

            // For a Remove, the role of the stored entry found before removal is copied onto the
            // incoming info, so the notification carries the role the member had.
            if (consultationMemberInfo != null)
            {
                consultationMemberChangeDTO.MemberInfo.RoleType = consultationMemberInfo.RoleType;
            }

            var consultationMemberNotificaiton = DTOConverter.ConvertConsultationMemberChangeDTOToConsultationMemberNotificaiton(consultationMemberChangeDTO);

            HandleConsultationMemberNotificationArrived(consultationMemberNotificaiton);

            return new ResultInfoDTO()
            {
                IsSuccess = true,
            };
        }
    }

    /// <summary>
    /// A hospital node that links upward and downward to further nodes of the same type, forming a
    /// hierarchy.
    /// </summary>
    public class OrganizationInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public IEnumerable<OrganizationInfo>? SuperiorHospitals { get; set; }
        public IEnumerable<OrganizationInfo>? LowerHospitals { get; set; }
    }

    /// <summary>
    /// Identity of a doctor; ConsultationRecord uses it for both the requesting doctor and the
    /// expert.
    /// </summary>
    public class DoctorInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? FullName { get; set; }
    }

    /// <summary>
    /// A flat record of one consultation: patient data, the doctors and hospitals involved, timing,
    /// state, terminal and image tokens.
    /// </summary>
    public class ConsultationRecord
    {
        public string? Id { get; set; }
        public string? PatientName { get; set; }
        public GenderType PatientGenderType { get; set; }
        public string? PatientAge { get; set; }
        public string? PatientID { get; set; }
        public DateTime? PatientBirthday { get; set; }
        public string? DeviceModel { get; set; }
        public string? ScanDoctor { get; set; }
        public string? PatientContactInfo { get; set; }
        public string? PatientPastHistory { get; set; }
        public string? PatientDiagnosis { get; set; }
        public DoctorInfo? DoctorInfo { get; set; }
        public DoctorInfo? ExpertInfo { get; set; }
        public OrganizationInfo? PrimaryHosptial { get; set; }
        public OrganizationInfo? CentralHospital { get; set; }
        public DateTime AppointmentTime { get; set; }
        public DateTime CreateTime { get; set; }
        public string? CheckPoint { get; set; }
        public ConsultationState State { get; set; }
        public string? QueuingNumber { get; set; }
        public TerminalInfo? TerminalInfo { get; set; }
        public string? ConsultationNumber { get; set; }
        public QualityType QualityType { get; set; }
        public IList<string>? ImageTokens { get; set; }
        public string? PatientUniqueKey { get; set; }
    }

    /// <summary>
    /// Filter criteria for consultation records: a time range, selected hospitals and a keyword,
    /// with IsCreateTime left nullable.
    /// </summary>
    public class ConsultationRecordFilter : IConsultationRecordFilter
    {
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        /// <summary>
        /// Computed again on each read, so edits to SuperiorHospitals show up in the next read, and
        /// each read returns a new list.
        /// </summary>
        public IReadOnlyList<string> SuperiorHospitalIds => SuperiorHospitals.Select(x => x.Id).ToList();
        public IReadOnlyList<string> LowerHospitalIds => LowerHospitals.Select(x => x.Id).ToList();
        public List<OrganizationInfo> SuperiorHospitals { get; set; }
        public List<OrganizationInfo> LowerHospitals { get; set; }
        public string? Keyword { get; set; }
        public bool? IsCreateTime { get; set; }

        /// <summary>
        /// Both hospital lists start empty, so by default the Id projections return empty lists.
        /// </summary>
        public ConsultationRecordFilter()
        {
            SuperiorHospitals = new List<OrganizationInfo>();
            LowerHospitals = new List<OrganizationInfo>();
        }
    }
}
