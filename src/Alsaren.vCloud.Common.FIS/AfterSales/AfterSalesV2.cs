/*
 * Relays remote after-sales maintenance between the server and the local device application.
 * Notifications arrive on the websocket and are routed by type. Most handlers act only when a
 * controlling user (_master) is set, and each turns its notification into a RemoteMaintenanceInfo
 * whose name/type/value parameters are raised through RemoteMaintenanceEvent.
 * OnRemoteMaintenanceEvent records the dispatched type. The device answers through SendMessage: a
 * TerminalProcessResultRequest is routed by the type it carries, while a ProcessReslut is routed
 * by that recorded type, and each outcome is reported back through JsonRpcHelper calls on the
 * device service. UpdateAfterSalesInfo sets the controlling user and starts the heartbeat keeper;
 * ForceDisconnect, the connect-status notification and Dispose clear it. Separate public methods
 * download multi-part files in parallel, join them into one file, and upload files through
 * storage-service authorization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.FIS.AfterSales.Model;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.Common.Storage.Download;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Helper;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.AfterSales;
using WingInterfaceLibrary.DTO.Device;
using WingInterfaceLibrary.DTO.RemoteParameters;
using WingInterfaceLibrary.DTO.Storage;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.Notifications;
using WingInterfaceLibrary.Notifications.Live;
using WingInterfaceLibrary.Notifications.Remote;
using WingInterfaceLibrary.Request.Device;
using WingInterfaceLibrary.Request.Remote;
using WingInterfaceLibrary.Request.Storage;
using JsonRpcLite.Rpc;
using Alsaren.vCloud.Common.FIS.Notification;
using LoginSource = WingInterfaceLibrary.Enum.LoginSource;

namespace Alsaren.vCloud.Common.FIS.AfterSales
{
    /// <summary>
    /// Keeps one remote session's state in plain fields: the controlling user, the last dispatched
    /// maintenance type, the printer and probe-setting action in progress, and cancel flags for log
    /// and patch transfers. Notification handlers write this state and SendMessage reads it to
    /// decide what to report. Only the download progress aggregation in GetLargeFile takes a lock.
    /// </summary>
    internal class AfterSalesV2 : IAfterSalesV2
    {
        /// <summary>
        /// Put in front of a lone file URL when a printer driver or patch FileToken has one part.
        /// Multi-part tokens put the part position and a dash in front of the same characters
        /// instead, so "-1!U$" in those loops is a dash followed by this value.
        /// </summary>
        private const string _tokenSplitor = "1!U$";
        private readonly JsonRpcClient _client;
        private readonly IDeviceService _deviceService;
        private readonly ILiveConsultationService _liveConsultationService;
        private readonly IStorageService _storageService;
        private readonly FISWebSocket _websocket;
        /// <summary>
        /// Session token. It is sent with every device, live-consultation and storage request, and
        /// it is handed to the heartbeat keeper.
        /// </summary>
        private readonly string _token;
        /// <summary>
        /// Null when the constructor receives no deviceInfo. It is read only when probe application
        /// settings are fetched for the Update and UpdateAndExit actions.
        /// </summary>
        private readonly string _deviceCode;
        /// <summary>
        /// Compared with a pushed patch's DeviceType to decide whether this host accepts the patch.
        /// </summary>
        private readonly string _deviceType;
        /// <summary>
        /// Makes DoDispose run its teardown once, whether it is reached from an explicit Dispose or
        /// from the finalizer.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// The two halves of one control-parameter upload. SendMessage fills each half from the
        /// device's XML reply and uploads only when both received flags are true. Every
        /// probe-application notification clears both flags, so a new exchange never reuses an
        /// answer from the previous one.
        /// </summary>
        private ApiInfo _apiInfo;
        private ProbeApplicationInfo _probeApplicationInfo;
        private bool _hasReceivedProbeApplicationInfo;
        private bool _hasReceivedApiInfo;
        /// <summary>
        /// Patch code from the last PushPatchToDevice notification. Every progress, success,
        /// failure or cancel report for that patch repeats it.
        /// </summary>
        private string _patchCode;
        /// <summary>
        /// Written by OnRemoteMaintenanceEvent on every dispatch. A ProcessReslut carries no
        /// maintenance type, so SendMessage picks its branch from this value. A cancel-log
        /// notification is ignored unless this value is still LogAnalysis.
        /// </summary>
        private RemoteMaintenanceType _currentRemoteMaintenanceType;

        /// <summary>
        /// Last printer name taken from a printer notification. Later install-progress reports
        /// reuse it. SetDefautltPrinter and UpdatePrinterConfiguration keep the earlier name when
        /// no Name parameter arrives, while InstallPrinterDrive and DeletePrinter reset it to empty
        /// first.
        /// </summary>
        private string _printerName;
        /// <summary>
        /// Tags the device's later printer result with the action that produced it. It also decides
        /// whether that result's Content is parsed: parsing is skipped for SetDefautltPrinter and
        /// DeletePrinter.
        /// </summary>
        private DevicePrinterEnum _currentPrinterActionType;

        /// <summary>
        /// Sent back as ControlType when the device answers a probe application setting request.
        /// </summary>
        private ControlDeviceParameterEnum _currentProbeApplicationActionType;

        /// <summary>
        /// Raised with the current MasterInfo after UpdateAfterSalesInfo. It is raised with null
        /// when the connect-status notification or DoDispose ends control.
        /// </summary>
        public event EventHandler<MasterInfo> MasterChanged;
        /// <summary>
        /// The only channel from server requests to the device application. Each accepted
        /// notification produces one raise, carrying a parameter list the device side reads by
        /// name.
        /// </summary>
        public event EventHandler<RemoteMaintenanceInfo> RemoteMaintenanceEvent;
        /// <summary>
        /// Raised here only with a zero-progress Canceled ProcessInfo, when the remote user cancels
        /// a log download or a patch push.
        /// </summary>
        public event EventHandler<ProcessInfo> ProcessChanged;
        /// <summary>
        /// Raised only on a Sonopost host, after ForceDisconnect, when a restart notification
        /// arrives.
        /// </summary>
        public event EventHandler RestartEventForSonopost;
        /// <summary>
        /// Raised after a completed FISSDK patch has replaced the contents of the FISPackage
        /// folder.
        /// </summary>
        public event EventHandler FISSDKPatchDownloadFinished;

        //是否取消获取日志
        private bool _isGetLogCancelledByClient;
        /// <summary>
        /// Set when this side sends the log-cancel report or asks the server to cancel. Like the
        /// client flag, it is cleared by each new log request. Once either flag is set, a later
        /// result that is neither Processing nor Completed produces no Abnormal report.
        /// </summary>
        private bool _isGetLogCancelledByDevice;
        /// <summary>
        /// Set by a CancelPushPatchToDevice notification. The device flag below is set by
        /// CancelDownloadPatch and DownloadPatchFail. Either flag stops later progress and success
        /// reports for the same push, and PushPatchToDevice clears both.
        /// </summary>
        private bool _isPushPatchCancelledByClient;
        private bool _isPushPatchCancelledByDevice;

        /// <summary>
        /// DeviceType of the last pushed patch. When a download completes, it must equal "FISSDK"
        /// before the downloaded folder is moved into the package folder.
        /// </summary>
        private string _currentPushPatchDeviceType;
        /// <summary>
        /// Serialises the shared progress array, the progress callback and the list of finished
        /// part files across the parallel download workers in GetLargeFile.
        /// </summary>
        private readonly object _progressLock = new object();
        /// <summary>
        /// Fixed target folder under the terminal working folder. It is deleted and refilled on
        /// every completed FISSDK patch.
        /// </summary>
        private readonly string _fisPackagePath = Path.Combine(vCloudTerminalV2.WorkingFolder, "FISPackage");
        /// <summary>
        /// Non-null only while a remote user holds control. Most notification handlers, SendMessage
        /// and ForceDisconnect return early when it is null.
        /// </summary>
        private MasterInfo _master;
        /// <summary>
        /// Saved by UpdateAfterSalesInfo so that ForceDisconnect can send the same login source
        /// back.
        /// </summary>
        private LoginSource _loginSource;
        /// <summary>
        /// At most one keeper runs at a time. StopHeartRateKeeper stops it and sets the field back
        /// to null, which lets StartHeartRateKeeper create a new one.
        /// </summary>
        private AfterSalesHeartRateKeeperV2 _heartRateKeeper;

        /// <summary>
        /// Creates the device, live-consultation and storage proxies from the same client, so all
        /// calls share that client. Without a websocket no notification handler is ever attached.
        /// Control then changes only through UpdateAfterSalesInfo and ForceDisconnect.
        /// </summary>
        public AfterSalesV2(string token, JsonRpcClient client, FISWebSocket webSocket
            , WingInterfaceLibrary.DTO.Device.CacheDeviceDTO deviceInfo, string deviceType)
        {
            _token = token;
            _client = client;
            _deviceCode = deviceInfo?.DeviceCode;
            _deviceType = deviceType;
            _deviceService = _client.CreateProxy<IDeviceService>();
            _liveConsultationService = _client.CreateProxy<ILiveConsultationService>();
            _storageService = _client.CreateProxy<IStorageService>();
            if (webSocket != null)
            {
                _websocket = webSocket;
                // Removed again in DoDispose. Without that removal the websocket would keep
                // calling into a disposed instance.
                _websocket.NotificationReceived += OnNotificationReceived;
            }
        }

        /// <summary>
        /// Dispatches on NotificationType. Each case pattern-matches Params, so a payload of an
        /// unexpected type does nothing. Each handler call is wrapped so that its exception,
        /// including one from a blocking RPC inside it, is logged and does not reach the
        /// websocket's event raise. Notification types with no case are ignored.
        /// </summary>
        private void OnNotificationReceived(object sender, NotificationArgs e)
        {
            switch (e.NotificationType)
            {
                case NotificationEnum.NotificationTypeEnum.SetDeviceControlledParameters:
                    try
                    {
                        if (e.Params is DeviceControlledParametersNotification deviceControlledParametersNotification)
                        {
                            HandleDeviceControlledParametersNotification(deviceControlledParametersNotification);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError(string.Format("AfterSalesV2 Handle DeviceControlledParametersNotification Error:{0}", ex));
                    }
                    break;
                // The only handled notification that does not require a controlling user, because
                // it is what ends control.
                case NotificationEnum.NotificationTypeEnum.ConnectStatusToDevice:
                    try
                    {
                        if (e.Params is ConnectStatusToDeviceNotification connectStatusToDeviceNotification)
                        {
                            HandleConnectStatusToDeviceNotification(connectStatusToDeviceNotification);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError(string.Format("AfterSalesV2 Handle ConnectStatusToDeviceNotification Error:{0}", ex));
                    }
                    break;
                case NotificationEnum.NotificationTypeEnum.PushDevicePatchToDevice:
                    try
                    {
                        if (e.Params is PushDevicePatchToDeviceNotification pushDevicePatchToDeviceNotification)
                        {
                            HandlePushDevicePatchToDeviceNotification(pushDevicePatchToDeviceNotification);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError(string.Format("AfterSalesV2 Handle PushDevicePatchToDeviceNotification Error:{0}", ex));
                    }
                    break;
                case NotificationEnum.NotificationTypeEnum.GetRemoteLogToDevice:
                    try
                    {
                        if (e.Params is GetRemoteLogToDeviceNotification getRemoteLogToDeviceNotification)
                        {
                            HandleGetRemoteLogToDeviceNotification(getRemoteLogToDeviceNotification);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError(string.Format("AfterSalesV2 Handle GetRemoteLogToDeviceNotification Error:{0}", ex));
                    }
                    break;
                case NotificationEnum.NotificationTypeEnum.CancelLogDownload:
                    try
                    {
                        if (e.Params is CancelLogDownloadNotification cancelLogDownloadNotification)
                        {
                            HandleCancelLogDownloadNotification(cancelLogDownloadNotification);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError(string.Format("AfterSalesV2 Handle CancelLogDownloadNotification Error:{0}", ex));
                    }
                    break;
                case NotificationEnum.NotificationTypeEnum.PrinterRequestToDevice:
                    try
                    {
                        if (e.Params is DevicePrinterRequestNotification devicePrinterRequestNotification)
                        {
                            HandleDevicePrinterRequestNotification(devicePrinterRequestNotification);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError(string.Format("AfterSalesV2 Handle DevicePrinterRequestNotification Error:{0}", ex));
                    }
                    break;
                case NotificationEnum.NotificationTypeEnum.SendCommandToDevice:
                    try
                    {
                        if (e.Params is SendCommandToDeviceNotification sendCommandToDeviceNotification)
                        {
                            HandleSendCommandToDeviceNotification(sendCommandToDeviceNotification);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError(string.Format("AfterSalesV2 Handle SendCommandToDeviceNotification Error:{0}", ex));
                    }
                    break;
                case NotificationEnum.NotificationTypeEnum.RestartDevice:
                    try
                    {
                        if (e.Params is RestartDeviceNotification restartDeviceNotification)
                        {
                            HandleRestartDeviceNotification(restartDeviceNotification);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError(string.Format("AfterSalesV2 Handle RestartDeviceNotification Error:{0}", ex));
                    }
                    break;
                case NotificationEnum.NotificationTypeEnum.ApplyProbeApplicationSetting:
                    try
                    {
                        if (e.Params is ApplyProbeApplicationSettingNotification applyProbeApplicationSettingNotification)
                        {
                            HandleApplyProbeApplicationSettingNotification(applyProbeApplicationSettingNotification);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError(string.Format("AfterSalesV2 Handle ApplyProbeApplicationSettingNotification Error:{0}", ex));
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Acts only during a LogAnalysis session. It sets the client cancel flag and raises
        /// ProcessChanged with Canceled so the device stops collecting. When the device's cancel
        /// result later arrives in SendMessage, the flag makes it send a CancelledByUser log
        /// response rather than a device-side cancel request.
        /// </summary>
        private void HandleCancelLogDownloadNotification(CancelLogDownloadNotification cancelLogDownloadNotification)
        {
            Logger.WriteLineInfo("AfterSalesV2 CancelLogDownloadNotification Receive");
            if (_master == null)
            {
                Logger.WriteLineError(
                    "HandleCancelLogDownloadNotification Error,Current Master is Null");
                return;
            }


            // Any dispatch after the log request overwrites the recorded type. A cancel arriving
            // after, say, a printer request is therefore logged and dropped.
            if (_currentRemoteMaintenanceType != RemoteMaintenanceType.LogAnalysis)
            {
                Logger.WriteLineError(
                    string.Format(
                        "HandleCancelLogDownloadNotification Error,Current RemoteMaintenanceType is {0}",
                        _currentRemoteMaintenanceType));
                return;
            }


            // Read by the LogAnalysis branch of SendMessage to choose which kind of cancellation
            // to report.
            _isGetLogCancelledByClient = true;

            var info = new ProcessInfo(0, ProgressStatus.Canceled, DetailType.None);
            OnProcessChanged(info);
        }

        /// <summary>
        /// Maps the requested ControlType onto an ActionType and Args pair, always sent as a
        /// ProbeApplicationSetting event. Refresh and Exit send empty Args. Apply and ApplyAndExit
        /// fetch the stored setting from the device service, convert it, and send its XML text as
        /// Args, or an empty string when the conversion yields null. An unknown ControlType still
        /// raises the event, with an empty parameter list.
        /// </summary>
        private void HandleApplyProbeApplicationSettingNotification(ApplyProbeApplicationSettingNotification applyProbeApplicationSettingNotification)
        {
            Logger.WriteLineInfo("AfterSalesV2 ApplyProbeApplicationSettingNotification Receive");
            if (_master == null)
            {
                Logger.WriteLineError(
                    "HandleApplyProbeApplicationSettingNotification Error,Current Master is Null");
                return;
            }


            // Stored before the switch so the device's later answer is reported with the
            // ControlType that asked for it.
            _currentProbeApplicationActionType = applyProbeApplicationSettingNotification.ControlType;

            List<AdditionParameter> list = new List<AdditionParameter>();


            switch (applyProbeApplicationSettingNotification.ControlType)
            {
                case ControlDeviceParameterEnum.RefreshProbeApplicationSetting:
                    list.Add(new AdditionParameter("ActionType", "string", "Get"));
                    list.Add(new AdditionParameter("Args", "string", ""));
                    break;
                case ControlDeviceParameterEnum.ApplyProbeApplicationSetting:
                    list.Add(new AdditionParameter("ActionType", "string", "Update"));
                    GetControlParametersRequest getControlParametersRequest = new GetControlParametersRequest()
                    {
                        Token = _token,
                        DeviceCode = _deviceCode
                    };
                    // Blocking RPC on the notification thread. If it throws, no event is raised
                    // and OnNotificationReceived logs the error.
                    var dto = JsonRpcHelper.GetProbeApplicationSetting(_deviceService, getControlParametersRequest);
                    var probeApplicationSettingInfo = DTOConverter.ConvertProbeApplicationSettingInfoDTOToProbeApplicationSettingInfo(dto);
                    string arg = string.Empty;
                    if (probeApplicationSettingInfo != null)
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            XmlSerializer serializer = new XmlSerializer(probeApplicationSettingInfo.GetType());
                            serializer.Serialize(memoryStream, probeApplicationSettingInfo);
                            // XmlSerializer leaves the stream positioned at its end. Without
                            // rewinding, ReadToEnd would return an empty string and the device
                            // would receive empty Args.
                            memoryStream.Position = 0;
                            StreamReader reader = new StreamReader(memoryStream);
                            arg = reader.ReadToEnd();
                            reader.Dispose();
                        }
                    }
                    list.Add(new AdditionParameter("Args", "string", arg));
                    break;
                // Same fetch and serialisation as the Apply case; only the ActionType sent
                // differs.
                case ControlDeviceParameterEnum.ApplyProbeApplicationSettingAndExit:
                    list.Add(new AdditionParameter("ActionType", "string", "UpdateAndExit"));
                    GetControlParametersRequest getControlParametersRequest2 = new GetControlParametersRequest()
                    {
                        Token = _token,
                        DeviceCode = _deviceCode
                    };
                    var dto2 = JsonRpcHelper.GetProbeApplicationSetting(_deviceService, getControlParametersRequest2);
                    
                    var probeApplicationSettingInfo2 = DTOConverter.ConvertProbeApplicationSettingInfoDTOToProbeApplicationSettingInfo(dto2);
                    string arg2 = string.Empty;
                    if (probeApplicationSettingInfo2 != null)
                    {
                        
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            XmlSerializer serializer = new XmlSerializer(probeApplicationSettingInfo2.GetType());
                            serializer.Serialize(memoryStream, probeApplicationSettingInfo2);
                            memoryStream.Position = 0;
                            StreamReader reader = new StreamReader(memoryStream);
                            arg2 = reader.ReadToEnd();
                            reader.Dispose();
                        }
                    }
                    list.Add(new AdditionParameter("Args", "string", arg2));
                    break;
                case ControlDeviceParameterEnum.ExitProbeApplicationSetting:
                    list.Add(new AdditionParameter("ActionType", "string", "Exit"));
                    list.Add(new AdditionParameter("Args", "string", ""));
                    break;
                default:
                    break;
            }
            // _master was checked above, so the user id here is the current controller's.
            var info = new RemoteMaintenanceInfo(RemoteMaintenanceType.ProbeApplicationSetting, _master?.UserId,
                list);
            OnRemoteMaintenanceEvent(info);
        }


        /// <summary>
        /// Accepted only on a Sonopost host with a controlling user. The remote control is released
        /// through ForceDisconnect before listeners are told to restart. On other hosts the request
        /// is logged and ignored.
        /// </summary>
        private void HandleRestartDeviceNotification(RestartDeviceNotification restartDeviceNotification)
        {
            Logger.WriteLineInfo("AfterSalesV2 RestartDeviceNotification Receive");
            if (_master == null)
            {
                Logger.WriteLineError(
                    "HandleRestartDeviceNotification Error,Current Master is Null");
                return;
            }

            if (!CommonParameter.Instance.IsSonopost)
            {
                Logger.WriteLineError(
                    "HandleRestartDeviceNotification Error,Current is not Sonopost");
                return;
            }

            // Clears _master only if the server accepts the disconnect. The heartbeat is stopped
            // either way, and the restart event is raised regardless of the result.
            ForceDisconnect();

            RestartEventForSonopost?.Invoke(this, EventArgs.Empty);

        }


        /// <summary>
        /// Chooses by the exact, case-sensitive ActionType string. Get and Exit send empty Args.
        /// Every other known action fetches the server's stored result by ResultCode, deserialises
        /// it as JSON into a SendCommandToDeviceRequest, and converts its Settings string into a
        /// SystemSettingInfo. An unknown action is logged and raises nothing. Every raised event is
        /// typed GetSystemSetting, and the device's answer comes back through the GetSystemSetting
        /// branch of SendMessage.
        /// </summary>
        private void HandleSendCommandToDeviceNotification(SendCommandToDeviceNotification sendCommandToDeviceNotification)
        {
            Logger.WriteLineInfo("AfterSalesV2 SendCommandToDeviceNotification Receive");
            if (_master == null)
            {
                Logger.WriteLineError("HandleSendCommandToDeviceNotification Error,Current Master is Null");
                return;
            }
            List<AdditionParameter> list = new List<AdditionParameter>();
            if (sendCommandToDeviceNotification.ActionType == "Get")
            {
                list.Add(new AdditionParameter("ActionType", "string", "Get"));
                list.Add(new AdditionParameter("Args", "string", ""));
            }
            else if (sendCommandToDeviceNotification.ActionType == "ApplyLicense")
            {
                list.Add(new AdditionParameter("ActionType", "string", "ApplyLicense"));
                GetResultFromServerRequest getResultFromServerRequest3 = new GetResultFromServerRequest()
                {
                    ResultCode = sendCommandToDeviceNotification.ResultCode,
                    Token = _token,
                };

                var resultStr3 = JsonRpcHelper.GetResultFromServer(_deviceService, getResultFromServerRequest3);
                // A result string that deserialises to null makes the Settings access throw. The
                // dispatcher logs that error and no event is raised.
                var obj3 = JsonConvert.DeserializeObject<SendCommandToDeviceRequest>(resultStr3);
                SystemSettingInfo systemSettingInfo3 = DTOConverter.ConvertSystemSettingInfoDTOStringToSystemSettingInfo(obj3.Settings);
                // Only the license result string is forwarded here. When the conversion yields
                // null, Args is null, whereas the XML branches fall back to an empty string.
                string arg3 = systemSettingInfo3?.ApplyLicenseResult;
                list.Add(new AdditionParameter("Args", "string", arg3));
            }
            else if (sendCommandToDeviceNotification.ActionType == "StartTrialAllOption")
            {
                list.Add(new AdditionParameter("ActionType", "string", "StartTrialAllOption"));
                GetResultFromServerRequest getResultFromServerRequest4 = new GetResultFromServerRequest()
                {
                    ResultCode = sendCommandToDeviceNotification.ResultCode,
                    Token = _token,
                };

                var resultStr4 = JsonRpcHelper.GetResultFromServer(_deviceService, getResultFromServerRequest4);
                // Identical to ApplyLicense except for the ActionType sent; Args again carries
                // only ApplyLicenseResult.
                var obj4 = JsonConvert.DeserializeObject<SendCommandToDeviceRequest>(resultStr4);
                SystemSettingInfo systemSettingInfo4 = DTOConverter.ConvertSystemSettingInfoDTOStringToSystemSettingInfo(obj4.Settings);
                string arg4 = systemSettingInfo4?.ApplyLicenseResult;
                list.Add(new AdditionParameter("Args", "string", arg4));
            }
            else if (sendCommandToDeviceNotification.ActionType == "TestDicomServer")
            {
                list.Add(new AdditionParameter("ActionType", "string", "TestDicomServer"));
                GetResultFromServerRequest getResultFromServerRequest2 = new GetResultFromServerRequest()
                {
                    ResultCode = sendCommandToDeviceNotification.ResultCode,
                    Token = _token,
                };

                var resultStr2 = JsonRpcHelper.GetResultFromServer(_deviceService, getResultFromServerRequest2);
                var obj = JsonConvert.DeserializeObject<SendCommandToDeviceRequest>(resultStr2);
                // TestDicomServer, Update, UpdateAndExit, TestVStation and ClearRemedicalCache all
                // send the complete setting as XML text, built the same way as in the probe
                // setting handler.
                var systemSettingInfo = DTOConverter.ConvertSystemSettingInfoDTOStringToSystemSettingInfo(obj.Settings);
                string arg2 = string.Empty;
                if (systemSettingInfo != null)
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        XmlSerializer serializer = new XmlSerializer(systemSettingInfo.GetType());
                        serializer.Serialize(memoryStream, systemSettingInfo);
                        // Rewinds the stream so ReadToEnd returns the serialised XML rather than
                        // nothing.
                        memoryStream.Position = 0;
                        StreamReader reader = new StreamReader(memoryStream);
                        arg2 = reader.ReadToEnd();
                        reader.Dispose();
                    }
                }
                list.Add(new AdditionParameter("Args", "string", arg2));
            }
            else if (sendCommandToDeviceNotification.ActionType == "Update")
            {
                list.Add(new AdditionParameter("ActionType", "string", "Update"));
                GetResultFromServerRequest getResultFromServerRequest = new GetResultFromServerRequest()
                {
                    ResultCode = sendCommandToDeviceNotification.ResultCode,
                    Token = _token,
                };

                var resultStr = JsonRpcHelper.GetResultFromServer(_deviceService, getResultFromServerRequest);
                var obj = JsonConvert.DeserializeObject<SendCommandToDeviceRequest>(resultStr);
                var systemSettingInfo = DTOConverter.ConvertSystemSettingInfoDTOStringToSystemSettingInfo(obj.Settings);
                string arg = string.Empty;
                if (systemSettingInfo != null)
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        XmlSerializer serializer = new XmlSerializer(systemSettingInfo.GetType());
                        serializer.Serialize(memoryStream, systemSettingInfo);
                        memoryStream.Position = 0;
                        StreamReader reader = new StreamReader(memoryStream);
                        arg = reader.ReadToEnd();
                        reader.Dispose();
                    }
                }
                list.Add(new AdditionParameter("Args", "string", arg));
            }
            else if (sendCommandToDeviceNotification.ActionType == "UpdateAndExit")
            {
                list.Add(new AdditionParameter("ActionType", "string", "UpdateAndExit"));
                GetResultFromServerRequest getResultFromServerRequest5 = new GetResultFromServerRequest()
                {
                    ResultCode = sendCommandToDeviceNotification.ResultCode,
                    Token = _token,
                };

                var resultStr5 = JsonRpcHelper.GetResultFromServer(_deviceService, getResultFromServerRequest5);
                var obj5 = JsonConvert.DeserializeObject<SendCommandToDeviceRequest>(resultStr5);
                var systemSettingInfo5 = DTOConverter.ConvertSystemSettingInfoDTOStringToSystemSettingInfo(obj5.Settings);
                string arg5 = string.Empty;
                if (systemSettingInfo5 != null)
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        XmlSerializer serializer = new XmlSerializer(systemSettingInfo5.GetType());
                        serializer.Serialize(memoryStream, systemSettingInfo5);
                        memoryStream.Position = 0;
                        StreamReader reader = new StreamReader(memoryStream);
                        arg5 = reader.ReadToEnd();
                        reader.Dispose();
                    }
                }
                list.Add(new AdditionParameter("Args", "string", arg5));
            }
            else if (sendCommandToDeviceNotification.ActionType == "Exit")
            {
                list.Add(new AdditionParameter("ActionType", "string", "Exit"));
                list.Add(new AdditionParameter("Args", "string", ""));
            }
            else if (sendCommandToDeviceNotification.ActionType == "TestVStation")
            {
                list.Add(new AdditionParameter("ActionType", "string", "TestVStation"));
                GetResultFromServerRequest getResultFromServerRequest6 = new GetResultFromServerRequest()
                {
                    ResultCode = sendCommandToDeviceNotification.ResultCode,
                    Token = _token,
                };

                var resultStr6 = JsonRpcHelper.GetResultFromServer(_deviceService, getResultFromServerRequest6);
                var obj6 = JsonConvert.DeserializeObject<SendCommandToDeviceRequest>(resultStr6);
                var systemSettingInfo6 = DTOConverter.ConvertSystemSettingInfoDTOStringToSystemSettingInfo(obj6.Settings);
                string arg6 = string.Empty;
                if (systemSettingInfo6 != null)
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        XmlSerializer serializer = new XmlSerializer(systemSettingInfo6.GetType());
                        serializer.Serialize(memoryStream, systemSettingInfo6);
                        memoryStream.Position = 0;
                        StreamReader reader = new StreamReader(memoryStream);
                        arg6 = reader.ReadToEnd();
                        reader.Dispose();
                    }
                }
                list.Add(new AdditionParameter("Args", "string", arg6));
            }
            else if (sendCommandToDeviceNotification.ActionType == "ClearRemedicalCache")
            {
                list.Add(new AdditionParameter("ActionType", "string", "ClearRemedicalCache"));
                GetResultFromServerRequest getResultFromServerRequest7 = new GetResultFromServerRequest()
                {
                    ResultCode = sendCommandToDeviceNotification.ResultCode,
                    Token = _token,
                };

                var resultStr7 = JsonRpcHelper.GetResultFromServer(_deviceService, getResultFromServerRequest7);
                var obj7 = JsonConvert.DeserializeObject<SendCommandToDeviceRequest>(resultStr7);
                var systemSettingInfo7 = DTOConverter.ConvertSystemSettingInfoDTOStringToSystemSettingInfo(obj7.Settings);
                string arg7 = string.Empty;
                if (systemSettingInfo7 != null)
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        XmlSerializer serializer = new XmlSerializer(systemSettingInfo7.GetType());
                        serializer.Serialize(memoryStream, systemSettingInfo7);
                        memoryStream.Position = 0;
                        StreamReader reader = new StreamReader(memoryStream);
                        arg7 = reader.ReadToEnd();
                        reader.Dispose();
                    }
                }
                list.Add(new AdditionParameter("Args", "string", arg7));
            }
            else
            {
                Logger.WriteLineError("HandleSendCommandToDeviceNotification Fail:Unknow ActionType " + sendCommandToDeviceNotification.ActionType);
                return;
            }
            // Appended after the action-specific pair, so every list this method raises has
            // ActionType, then Args, then IsNewServer.
            list.Add(new AdditionParameter("IsNewServer", "string", "true"));

            var info = new RemoteMaintenanceInfo(RemoteMaintenanceType.GetSystemSetting, _master?.UserId, list);
            OnRemoteMaintenanceEvent(info);
        }


        /// <summary>
        /// Turns a printer action into a DevicePrinterSetting event. Values are taken from
        /// Parameters by DevicePrinterParameterEnum, and the first match wins. A missing value
        /// becomes an empty string, except IsNormalSearchType, which defaults to "false".
        /// Parameters must be non-null for every action except GetInstalledPrinters, and
        /// DevicePrinter must be non-null for InstallPrinterDrive. An unlisted action raises
        /// nothing.
        /// </summary>
        private void HandleDevicePrinterRequestNotification(DevicePrinterRequestNotification devicePrinterRequestNotification)
        {

            Logger.WriteLineInfo("AfterSalesV2 DevicePrinterRequestNotification Receive");
            if (_master == null)
            {
                Logger.WriteLineError(
                    "HandleDevicePrinterRequestNotification Error,Current Master is Null");
                return;
            }
            // Saved before the switch so the device's later result can be labelled with this
            // action and parsed or skipped accordingly.
            _currentPrinterActionType = devicePrinterRequestNotification.SetPrinterEnum;
            switch (devicePrinterRequestNotification.SetPrinterEnum)
            {
                case DevicePrinterEnum.GetInstalledPrinters:
                    {
                        var list = new List<AdditionParameter>()
                        {
                            new AdditionParameter("ActionType", "string", "GetInstalledPrinters")
                        };
                        var info = new RemoteMaintenanceInfo(RemoteMaintenanceType.DevicePrinterSetting, _master?.UserId,
                            list);
                        OnRemoteMaintenanceEvent(info);
                        break;
                    }
                // Sent to the device as PrintTestPage. When the notification has no Name
                // parameter, the name left over from the previous printer request is used.
                case DevicePrinterEnum.SetDefautltPrinter:
                    {
                        if (devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.Name) != null)
                        {
                            _printerName = devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.Name).ParameterValue;
                        }
                        List<AdditionParameter> list =
                            new List<AdditionParameter>()
                            {
                            new AdditionParameter("ActionType","string","PrintTestPage"),
                            new AdditionParameter("PrinterName","string",_printerName)
                            };
                        var info = new RemoteMaintenanceInfo(RemoteMaintenanceType.DevicePrinterSetting, _master?.UserId,
                            list);
                        OnRemoteMaintenanceEvent(info);
                        break;
                    }
                case DevicePrinterEnum.UpdatePrinterConfiguration:
                    {
                        string pageSize = string.Empty;
                        string pageOrientation = string.Empty;
                        if (devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.Name) != null)
                        {
                            _printerName = devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.Name).ParameterValue;
                        }
                        // Page size and orientation are passed through unchanged as strings.
                        // Absent ones are sent as empty strings.
                        if (devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.PageSize) != null)
                        {
                            pageSize = devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.PageSize).ParameterValue;
                        }
                        if (devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.PageOrientation) != null)
                        {
                            pageOrientation = devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.PageOrientation).ParameterValue;
                        }
                        List<AdditionParameter> list =
                            new List<AdditionParameter>()
                            {
                            new AdditionParameter("ActionType","string","UpdatePrinterConfiguration"),
                            new AdditionParameter("PrinterName","string",_printerName),
                            new AdditionParameter("PageSize","string",pageSize),
                            new AdditionParameter("PageOrientation","string",pageOrientation)
                            };
                        var info = new RemoteMaintenanceInfo(RemoteMaintenanceType.DevicePrinterSetting, _master?.UserId,
                            list);
                        OnRemoteMaintenanceEvent(info);
                        break;
                    }
                // Both the Get and Refresh requests reach the device as GetUninstalledPrinters.
                // IsNormalSearchType is declared as "bool" but still carries the string value.
                case DevicePrinterEnum.GetUninstalledPrinters:
                case DevicePrinterEnum.RefreshUninstalledPrinters:
                    {
                        string isNormalSearchType = "false";
                        string ipAddress = string.Empty;
                        if (devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.IsNormalSearchType) != null)
                        {
                            isNormalSearchType = devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.IsNormalSearchType).ParameterValue;
                        }
                        if (devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.IP) != null)
                        {
                            ipAddress = devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.IP).ParameterValue;
                        }
                        List<AdditionParameter> list =
                            new List<AdditionParameter>()
                            {
                            new AdditionParameter("ActionType","string","GetUninstalledPrinters"),
                            new AdditionParameter("IsNormalSearchType","bool",isNormalSearchType),
                            new AdditionParameter("IPAddress","string",ipAddress),
                            };
                        var info = new RemoteMaintenanceInfo(RemoteMaintenanceType.DevicePrinterSetting, _master?.UserId,
                            list);
                        OnRemoteMaintenanceEvent(info);
                        break;
                    }
                // A single file gives the splitter plus its URL. Several files are first ordered
                // by PartNum and then numbered by position, not by PartNum. For example, files
                // with PartNum 2 (url B) and PartNum 1 (url A) give "0-" + splitter + A + ";" +
                // "1-" + splitter + B. With no files, FileToken stays null.
                case DevicePrinterEnum.InstallPrinterDrive:
                    {
                        string fileToken = null;
                        if (devicePrinterRequestNotification.DevicePrinter.FileUploadInfoList != null &&
                            devicePrinterRequestNotification.DevicePrinter.FileUploadInfoList.Count > 0)
                        {
                            if (devicePrinterRequestNotification.DevicePrinter.FileUploadInfoList.Count == 1)
                            {
                                fileToken = _tokenSplitor + devicePrinterRequestNotification.DevicePrinter
                                                .FileUploadInfoList.FirstOrDefault().FileUrl;
                            }
                            else
                            {
                                fileToken = string.Empty;
                                var files =
                                    devicePrinterRequestNotification.DevicePrinter.FileUploadInfoList.OrderBy(
                                        x => x.PartNum).ToList();
                                for (int i = 0; i < files.Count(); i++)
                                {
                                    if (i == files.Count - 1)
                                    {
                                        fileToken += i.ToString() + "-1!U$" + files[i].FileUrl;
                                    }
                                    else
                                    {
                                        fileToken += i.ToString() + "-1!U$" + files[i].FileUrl + ";";
                                    }
                                }
                            }
                        }

                        // Several driver model names are joined with ";", so ["M1","M2"] gives
                        // "M1;M2". A single name is sent unchanged, and no names give null.
                        string printerModel = null;
                        if (devicePrinterRequestNotification.DevicePrinter.PrinterModels != null &&
                            devicePrinterRequestNotification.DevicePrinter.PrinterModels.Count > 0)
                        {
                            if (devicePrinterRequestNotification.DevicePrinter.PrinterModels.Count == 1)
                            {
                                printerModel = devicePrinterRequestNotification.DevicePrinter.PrinterModels[0];
                            }
                            else
                            {
                                printerModel = string.Empty;
                                for (int i = 0; i < devicePrinterRequestNotification.DevicePrinter.PrinterModels.Count(); i++)
                                {
                                    if (i == devicePrinterRequestNotification.DevicePrinter.PrinterModels.Count - 1)
                                    {
                                        printerModel += devicePrinterRequestNotification.DevicePrinter.PrinterModels[i];
                                    }
                                    else
                                    {
                                        printerModel += devicePrinterRequestNotification.DevicePrinter.PrinterModels[i] + ";";
                                    }
                                }
                            }
                        }

                        // Reset first so a name from an earlier printer request cannot be sent
                        // with this install.
                        _printerName = "";
                        if (devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.Name) != null)
                        {
                            _printerName = devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.Name).ParameterValue;
                        }

                        string port = "";
                        if (devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.Port) != null)
                        {
                            port = devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.Port).ParameterValue;
                        }

                        string ipAddress = "";
                        if (devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.IP) != null)
                        {
                            ipAddress = devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.IP).ParameterValue;
                        }

                        string driverModelName = "";
                        // Empty or null model and file names are both sent as empty strings.
                        if (!string.IsNullOrEmpty(devicePrinterRequestNotification.DevicePrinter.DriveModelName))
                        {
                            driverModelName = devicePrinterRequestNotification.DevicePrinter.DriveModelName;
                        }

                        string driverFileName = "";
                        if (!string.IsNullOrEmpty(devicePrinterRequestNotification.DevicePrinter.Name))
                        {
                            driverFileName = devicePrinterRequestNotification.DevicePrinter.Name;
                        }

                        var list = new List<AdditionParameter>()
                        {
                            new AdditionParameter("ActionType","string","InstallPrinterDrive"),
                            new AdditionParameter("FileToken","string",fileToken),
                            new AdditionParameter("PrinterName","string",_printerName),
                            new AdditionParameter("DriveName","string",driverModelName),
                            new AdditionParameter("Port","string",port),
                            new AdditionParameter("IPAddress","string",ipAddress),
                            new AdditionParameter("AllDriveNames","string",printerModel),
                            new AdditionParameter("DriverFileName","string",driverFileName)
                        };
                        var info = new RemoteMaintenanceInfo(RemoteMaintenanceType.DevicePrinterSetting, _master?.UserId,
                            list);
                        OnRemoteMaintenanceEvent(info);

                        break;
                    }
                case DevicePrinterEnum.DeletePrinter:
                    {
                        // Reset so that a delete request without a Name parameter sends an empty
                        // name instead of the previous printer's.
                        _printerName = "";
                        if (devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.Name) != null)
                        {
                            _printerName = devicePrinterRequestNotification.Parameters.FirstOrDefault(
                                x => x.SetPrinterEnum == DevicePrinterParameterEnum.Name).ParameterValue;
                        }
                        var list = new List<AdditionParameter>()
                        {
                            new AdditionParameter("ActionType","string","DeletePrinter"),
                            new AdditionParameter("PrinterName","string",_printerName)
                        };
                        var info = new RemoteMaintenanceInfo(RemoteMaintenanceType.DevicePrinterSetting, _master?.UserId,
                            list);
                        OnRemoteMaintenanceEvent(info);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Starts a log collection. Both log cancel flags are cleared first so an earlier cancel
        /// cannot suppress this run's reports. The requested range is sent as two DateTime-typed
        /// parameters in 24-hour "yyyy-MM-dd HH:mm:ss" text. Dispatching LogAnalysis is also what
        /// allows a later cancel notification to be accepted.
        /// </summary>
        private void HandleGetRemoteLogToDeviceNotification(
            GetRemoteLogToDeviceNotification getRemoteLogToDeviceNotification)
        {
            Logger.WriteLineInfo("AfterSalesV2 GetRemoteLogToDeviceNotification Receive");
            if (_master == null)
            {
                Logger.WriteLineError(
                    "HandleGetRemoteLogToDeviceNotification Error,Current Master is Null");
                return;
            }
            _isGetLogCancelledByClient = false;
            _isGetLogCancelledByDevice = false;
            var list = new List<AdditionParameter>()
                       {
                           new AdditionParameter("BeginTime","DateTime",getRemoteLogToDeviceNotification.StartTime.ToString("yyyy-MM-dd HH:mm:ss")),
                           new AdditionParameter("EndTime","DateTime",getRemoteLogToDeviceNotification.EndTime.ToString("yyyy-MM-dd HH:mm:ss"))
                       };
            var info = new RemoteMaintenanceInfo(RemoteMaintenanceType.LogAnalysis, _master?.UserId,
                list);
            OnRemoteMaintenanceEvent(info);
        }


        /// <summary>
        /// PushPatchToDevice records the patch and clears both patch cancel flags. It forwards the
        /// file token when the patch matches this host; otherwise it immediately reports a
        /// device-side cancellation. CancelPushPatchToDevice only sets the client flag and tells
        /// the device to stop. Later reports are then held back, or turned into a failure when a
        /// result still arrives.
        /// </summary>
        private void HandlePushDevicePatchToDeviceNotification(
           PushDevicePatchToDeviceNotification pushDevicePatchToDeviceNotification)
        {
            Logger.WriteLineInfo("AfterSalesV2 PushDevicePatchToDeviceNotification Receive");
            if (_master == null)
            {
                Logger.WriteLineError(
                    "HandlePushDevicePatchToDeviceNotification Error,Current Master is Null");
                return;
            }
            switch (pushDevicePatchToDeviceNotification.PushEnum)
            {
                case PushDevicePatchEnum.PushPatchToDevice:
                    // Saved before validation, so that even an immediate CancelDownloadPatch
                    // reports against this patch.
                    _patchCode = pushDevicePatchToDeviceNotification.PatchCode;

                    //bSonopost和FIS.SDK只能升级相应类型的Patch包，其他的不支持,发送设备状态
                    //此处只处理Patch包，只要Sonopost和FIS.SDK的相应派发
                    _isPushPatchCancelledByClient = false;
                    _isPushPatchCancelledByDevice = false;
                    _currentPushPatchDeviceType = pushDevicePatchToDeviceNotification.DeviceType;


                    // A patch is accepted when its DeviceType equals this host's, or when it is a
                    // "FISSDK" patch and the host is not Sonopost. For example, a non-Sonopost
                    // host of type "X" accepts "FISSDK". A Sonopost host of type "X" rejects
                    // "FISSDK" and reports a cancellation.
                    if (_deviceType == pushDevicePatchToDeviceNotification.DeviceType || (!CommonParameter.Instance.IsSonopost && pushDevicePatchToDeviceNotification.DeviceType == "FISSDK"))
                    {
                        if (pushDevicePatchToDeviceNotification.DeviceFileInfoList == null ||
                            pushDevicePatchToDeviceNotification.DeviceFileInfoList.Count == 0)
                        {
                            Logger.WriteLineError(
                                "AfterSalesV2 Push Patch Failed because DeviceFileInfoList is null");
                            // A patch with no files is reported as cancelled by the device, and no
                            // event is raised.
                            CancelDownloadPatch();
                            return;
                        }
                        // Same token layout as the printer driver files: the splitter plus the URL
                        // for one part, or position-numbered parts ordered by PartNum and joined
                        // with ";".
                        string fileTokenStr = string.Empty;
                        if (pushDevicePatchToDeviceNotification.DeviceFileInfoList.Count == 1)
                        {
                            fileTokenStr = _tokenSplitor + pushDevicePatchToDeviceNotification.DeviceFileInfoList.FirstOrDefault().FileUrl;
                        }
                        else
                        {
                            fileTokenStr = string.Empty;
                            var files =
                                pushDevicePatchToDeviceNotification.DeviceFileInfoList.OrderBy(
                                    x => x.PartNum).ToList();
                            for (int i = 0; i < files.Count(); i++)
                            {
                                if (i == files.Count - 1)
                                {
                                    fileTokenStr += i.ToString() + "-1!U$" + files[i].FileUrl;
                                }
                                else
                                {
                                    fileTokenStr += i.ToString() + "-1!U$" + files[i].FileUrl + ";";
                                }
                            }
                        }
                        var list = new List<AdditionParameter>()
                        {
                            new AdditionParameter("FileToken","string",fileTokenStr),
                            new AdditionParameter("PatchName","string",pushDevicePatchToDeviceNotification.PatchName)
                        };
                        // Marks the patch so the device side handles it as an FISSDK package
                        // rather than a patch of its own type.
                        if (!CommonParameter.Instance.IsSonopost && pushDevicePatchToDeviceNotification.DeviceType == "FISSDK")
                        {
                            list.Add(new AdditionParameter("PatchType", "string", "FISSDK"));
                        }

                        var remoteMaintenanceInfo = new RemoteMaintenanceInfo(RemoteMaintenanceType.DevicePatch,
                            _master?.UserId, list);
                        OnRemoteMaintenanceEvent(remoteMaintenanceInfo);
                    }
                    else
                    {
                        Logger.WriteLineError(string.Format("Current Device Type is {0}, is not match for {1}", _deviceType
                                , pushDevicePatchToDeviceNotification.DeviceType));
                        CancelDownloadPatch();
                    }


                    break;
                // The patch code is left unchanged, so later reports still refer to the patch that
                // was cancelled.
                case PushDevicePatchEnum.CancelPushPatchToDevice:
                    _isPushPatchCancelledByClient = true;
                    var info = new ProcessInfo(0, ProgressStatus.Canceled, DetailType.None);
                    OnProcessChanged(info);

                    break;
            }
        }

        /// <summary>
        /// Reports CancelledByDevice with progress 0 and sets the device flag. Any later progress
        /// or success report for this push is then suppressed. A failed RPC is only logged.
        /// </summary>
        private void CancelDownloadPatch()
        {
            UploadDeviceDownloadPatchProgressToUserRequest uploadDeviceDownloadPatchProgressToUserRequest =
                new UploadDeviceDownloadPatchProgressToUserRequest
                {
                    Token = _token,
                    Progress = 0,
                    UserCode = _master?.UserId,
                    PatchCode = _patchCode,
                    RemoteDeviceState = RemoteDeviceStateEnum.CancelledByDevice
                };
            _isPushPatchCancelledByDevice = true;
            if (!JsonRpcHelper.UploadDeviceDownloadPatchProgressToUser(_deviceService, uploadDeviceDownloadPatchProgressToUserRequest))
            {
                Logger.WriteLineError("AfterSalesV2 UploadDeviceDownloadPatchProgressToUser Failed");
            }
        }

        /// <summary>
        /// Reports Passed at 100 unless either party has already cancelled, so a completion
        /// arriving after a cancel is not reported as a success.
        /// </summary>
        private void DownloadPatchSuccess()
        {
            if (_isPushPatchCancelledByDevice || _isPushPatchCancelledByClient)
            {
                return;
            }
            var request = new UploadDeviceDownloadPatchProgressToUserRequest
            {
                Token = _token,
                Progress = 100,
                UserCode = _master?.UserId,
                PatchCode = _patchCode,
                RemoteDeviceState = RemoteDeviceStateEnum.Passed
            };
            if (!JsonRpcHelper.UploadDeviceDownloadPatchProgressToUser(_deviceService, request))
            {
                Logger.WriteLineError("AfterSalesV2 UploadDeviceDownloadPatchProgressToUser Failed");
            }
        }
        /// <summary>
        /// Reports Failed at 0 and sets the device flag, so no progress for this push follows the
        /// failure.
        /// </summary>
        private void DownloadPatchFail()
        {
            UploadDeviceDownloadPatchProgressToUserRequest uploadDeviceDownloadPatchProgressToUserRequest =
                new UploadDeviceDownloadPatchProgressToUserRequest
                {
                    Token = _token,
                    Progress = 0,
                    UserCode = _master?.UserId,
                    PatchCode = _patchCode,
                    RemoteDeviceState = RemoteDeviceStateEnum.Failed
                };
            _isPushPatchCancelledByDevice = true;
            if (!JsonRpcHelper.UploadDeviceDownloadPatchProgressToUser(_deviceService, uploadDeviceDownloadPatchProgressToUserRequest))
            {
                Logger.WriteLineError("AfterSalesV2 UploadDeviceDownloadPatchProgressToUser Failed");
            }
        }
        /// <summary>
        /// Converts a fraction in 0..1 to a whole percent by truncation, so 0.456 is sent as 45.
        /// The state sent with each step is DownloadCompletedAndInstalling. Nothing is sent after a
        /// cancel or a failure.
        /// </summary>
        private void ChangeDownloadPatchProgress(double progress)
        {

            if (_isPushPatchCancelledByClient || _isPushPatchCancelledByDevice)
            {
                return;
            }
            var request = new UploadDeviceDownloadPatchProgressToUserRequest
            {
                Token = _token,
                Progress = (int)(progress * 100),
                UserCode = _master?.UserId,
                PatchCode = _patchCode,
                RemoteDeviceState = RemoteDeviceStateEnum.DownloadCompletedAndInstalling
            };
            if (!JsonRpcHelper.UploadDeviceDownloadPatchProgressToUser(_deviceService, request))
            {
                Logger.WriteLineError("AfterSalesV2 UploadDeviceDownloadPatchProgressToUser Failed");
            }
        }

        private void OnProcessChanged(ProcessInfo e)
        {
            ProcessChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Handled without a controlling user. For Connect, the acceptance goes to the
        /// live-consultation or the device service depending on TransactionType, carrying the
        /// requesting user's code, name and login source. Connect and Disconnect both clear the
        /// local master, stop the heartbeat and raise MasterChanged(null). After either, only
        /// UpdateAfterSalesInfo sets a controller again. Other ControlTypes are only logged.
        /// </summary>
        private void HandleConnectStatusToDeviceNotification(ConnectStatusToDeviceNotification connectStatusToDeviceNotification)
        {
            Logger.WriteLineInfo(string.Format("AfterSalesV2 ConnectStatusToDeviceNotification Receive,ControlType:{0},TransactionType:{1}", connectStatusToDeviceNotification.ControlType, connectStatusToDeviceNotification.TransactionType));


            var isLiveConsultation = connectStatusToDeviceNotification.TransactionType ==
                                     TransactionTypeEnum.LiveConsultation;
            switch (connectStatusToDeviceNotification.ControlType)
            {

                case ControlDeviceParameterEnum.Connect:
                    var resultConnectionRequest = new ControlDeviceResponseRequest
                    {
                        ControlType = ControlDeviceParameterEnum.Connect,
                        UserCode = connectStatusToDeviceNotification.ControlUserCode,
                        UserName = connectStatusToDeviceNotification.ControlUserName,
                        Token = _token,
                        LoginSource = connectStatusToDeviceNotification.LoginSource
                    };
                    // The RPC result is only logged. The local state is cleared the same way
                    // whether the call succeeded or not.
                    var isSuccess = isLiveConsultation
                            ? JsonRpcHelper.AcceptRemoteConnnectionInLiveConsultationService(
                                _liveConsultationService, resultConnectionRequest)
                            : JsonRpcHelper.AcceptRemoteConnnectionInDeviceService(
                                _deviceService, resultConnectionRequest);
                    if (!isSuccess)
                    {
                        Logger.WriteLineError("VCloudTerminalV2 End RemoteConnnection Failed");
                    }
                    _master = null;
                    StopHeartRateKeeper();
                    OnMasterChanged(_master);
                    break;
                case ControlDeviceParameterEnum.Disconnect:
                    _master = null;
                    StopHeartRateKeeper();
                    OnMasterChanged(_master);
                    break;
            }
        }
        /// <summary>
        /// ApplyProbeApplication and ExecuteProbeApplication forward the notification's parameters
        /// unchanged, or an empty list when there are none. They are sent as ProbeApplication and
        /// ExecuteApi respectively, addressed to the notification's ControlUserCode. ExecuteApi
        /// instead sends a fixed ProbeApplication request to the current master. All three clear
        /// both received flags, so SendMessage waits for fresh halves. Other ControlTypes are
        /// ignored.
        /// </summary>
        private void HandleDeviceControlledParametersNotification(DeviceControlledParametersNotification deviceControlledParametersNotification)
        {
            Logger.WriteLineInfo("AfterSalesV2 DeviceControlledParametersNotification Receive");
            if (_master == null)
            {
                Logger.WriteLineError("HandleDeviceControlledParametersNotification Error,Current Master is Null");
                return;
            }
            
            switch (deviceControlledParametersNotification.ControlType)
            {
                case ControlDeviceParameterEnum.ApplyProbeApplication:
                    _hasReceivedProbeApplicationInfo = false;
                    _hasReceivedApiInfo = false;
                    List<AdditionParameter> list = new List<AdditionParameter>();
                    if (deviceControlledParametersNotification.Parameters != null)
                    {
                        foreach (var item in deviceControlledParametersNotification.Parameters)
                        {
                            list.Add(new AdditionParameter(item.ParameterName, item.ParameterType, item.ParameterValue));
                        }
                    }
                    var info = new RemoteMaintenanceInfo(RemoteMaintenanceType.ProbeApplication, deviceControlledParametersNotification.ControlUserCode, list);
                    OnRemoteMaintenanceEvent(info);
                    break;
                case ControlDeviceParameterEnum.ExecuteProbeApplication:
                    _hasReceivedProbeApplicationInfo = false;
                    _hasReceivedApiInfo = false;
                    List<AdditionParameter> list2 = new List<AdditionParameter>();
                    if (deviceControlledParametersNotification.Parameters != null)
                    {
                        foreach (var item in deviceControlledParametersNotification.Parameters)
                        {
                            list2.Add(new AdditionParameter(item.ParameterName, item.ParameterType, item.ParameterValue));
                        }
                    }
                    var info2 = new RemoteMaintenanceInfo(RemoteMaintenanceType.ExecuteApi, deviceControlledParametersNotification.ControlUserCode, list2);
                    OnRemoteMaintenanceEvent(info2);
                    break;
                case ControlDeviceParameterEnum.ExecuteApi:
                    _hasReceivedProbeApplicationInfo = false;
                    _hasReceivedApiInfo = false;

                    var list3 =
                           new List<AdditionParameter>()
                           {
                                new AdditionParameter("Path","string",""),
                                new AdditionParameter("Args","string","0")
                           };

                    // Asks for probe application data first, with an empty Path and Args "0".
                    // SendMessage then requests the API data once this answer arrives.
                    var info3 = new RemoteMaintenanceInfo(RemoteMaintenanceType.ProbeApplication, _master?.UserId, list3);
                    OnRemoteMaintenanceEvent(info3);
                    break;
            }
        }
        /// <summary>
        /// Runs only when Dispose was never called. It can then perform the disconnect RPC and
        /// raise MasterChanged on the finalizer thread.
        /// </summary>
        ~AfterSalesV2()
        {
            Dispose();
        }


        /// <summary>
        /// Tears down in order: unsubscribe from the websocket, so no new notification can change
        /// state, then stop the heartbeat, then release any remaining controller. The server
        /// disconnect is attempted only while IsFeatureReleased is false. The local master is
        /// cleared and MasterChanged(null) is raised whatever that call returns. The disposed flag
        /// is set last.
        /// </summary>
        private void DoDispose()
        {
            if (!_disposed)
            {
                if (_websocket != null)
                {
                    _websocket.NotificationReceived -= OnNotificationReceived;
                }
                StopHeartRateKeeper();
                if (_master != null)
                {
                    if (!CommonParameter.Instance.IsFeatureReleased)
                    {
                        ForceDisconnect();
                    }
                    _master = null;
                    OnMasterChanged(null);
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            DoDispose();
            // Suppresses finalization after explicit disposal, so DoDispose is not queued again
            // from the finalizer.
            GC.SuppressFinalize(this);
        }

        private void OnMasterChanged(MasterInfo e)
        {
            MasterChanged?.Invoke(this, e);
        }


        /// <summary>
        /// Makes the given user the controller. An existing MasterInfo is updated in place, so
        /// receivers holding it from an earlier MasterChanged see the new values. The heartbeat is
        /// stopped and started again so a fresh keeper is created with the current configured
        /// interval. This call must come before the notification handlers act, because they return
        /// early while _master is null.
        /// </summary>
        public void UpdateAfterSalesInfo(string userId, string userName, LoginSource loginSource)
        {
            if (_master == null)
            {
                _master = new MasterInfo(userId, userName);
            }
            else
            {
                _master.UserId = userId;
                _master.UserName = userName;
            }
            _loginSource = loginSource;
            StopHeartRateKeeper();
            StartHeartRateKeeper();
            OnMasterChanged(_master);
        }

        /// <summary>
        /// Creates a keeper only when none exists, which is why UpdateAfterSalesInfo stops the old
        /// one first. The interval is read from the server configuration when the keeper is
        /// created.
        /// </summary>
        private void StartHeartRateKeeper()
        {
            if (_heartRateKeeper == null)
            {
                _heartRateKeeper = new AfterSalesHeartRateKeeperV2(_deviceService, _token,
                    vCloudServerConfig.Instance.RemoteControlHeartRateSeconds);
                _heartRateKeeper.Start();
            }
        }

        /// <summary>
        /// Records the type before raising the event. A subscriber that answers synchronously
        /// through SendMessage therefore already finds its ProcessReslut routed to the matching
        /// branch.
        /// </summary>
        private void OnRemoteMaintenanceEvent(RemoteMaintenanceInfo remoteMaintenanceInfo)
        {
            _currentRemoteMaintenanceType = remoteMaintenanceInfo.RemoteMaintenanceType;
            RemoteMaintenanceEvent?.Invoke(this, remoteMaintenanceInfo);
        }

        /// <summary>
        /// Ignored when no controller is set. A TerminalProcessResultRequest is handled by the type
        /// it carries. A ProcessReslut is handled by the last dispatched type. Each branch catches
        /// and logs its own errors, so nothing thrown by parsing or RPC reaches the caller.
        /// </summary>
        public void SendMessage(Message message)
        {
            if (_master == null)
            {
                return;
            }
            //处理MCloud发来的数据
            if (message is TerminalProcessResultRequest request)
            {
                switch (request.RemoteMaintenanceType)
                {
                    // Nothing is done with an ApplyApi result.
                    case RemoteMaintenanceType.ApplyApi:
                        break;
                    // Stores the probe application half of a control-parameter upload. If the API
                    // half is still missing, an ExecuteApi request is raised, which also changes
                    // the recorded type. Once both halves are present, they are converted and
                    // uploaded together. Example: ApplyProbeApplication gives flags (false,false);
                    // the ProbeApplication result gives (true,false) and raises ExecuteApi; that
                    // result gives (true,true) and uploads.
                    case RemoteMaintenanceType.ProbeApplication:
                        try
                        {
                            using (var reader = new MemoryStream(Encoding.UTF8.GetBytes(request.Content)))
                            {
                                XmlSerializer serializer = new XmlSerializer(typeof(ProbeApplicationInfo));
                                _probeApplicationInfo =
                                    (ProbeApplicationInfo)serializer.Deserialize(reader);
                            }
                            // Set only after deserialisation succeeds. On malformed XML the
                            // earlier object is kept, the flag stays false, and the missing-half
                            // logic below still runs.
                            _hasReceivedProbeApplicationInfo = true;
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError(string.Format("AfterSalesV2 SendMessage ExecuteProbeApplication Error:{0}", e));
                        }
                        if (!_hasReceivedApiInfo)
                        {
                            try
                            {
                                var info =
                                    new RemoteMaintenanceInfo(
                                        RemoteMaintenanceType.ExecuteApi, _master.UserId, new List<AdditionParameter>()
                                        {
                                    new AdditionParameter("Path","string",""),
                                    new AdditionParameter("Args","string",int.MaxValue.ToString()),
                                            new AdditionParameter("Loops","string","0")
                                        });
                                OnRemoteMaintenanceEvent(info);
                            }
                            catch (Exception e)
                            {
                                Logger.WriteLineError(string.Format("AfterSalesV2 OnRemoteMaintenanceEvent RunExecuteApi Error:{0}", e));
                            }
                        }
                        else
                        {
                            try
                            {
                                var controlParameterDto = DTOConverter.ConvertApiInfoToControlParameterDTO(_apiInfo);
                                var probeApplicationInfoDto =
                                    DTOConverter.ConvertProbeApplicationInfoToProbeApplicationInfoDTO(_probeApplicationInfo);

                                var sendControlParameterRequest = new SendControlParameterByDeviceRequest
                                {
                                    ControlUserCode = _master?.UserId,
                                    Parameter = controlParameterDto,
                                    ProbeApplication = probeApplicationInfoDto,
                                    Token = _token
                                };
                                var isSuccess = JsonRpcHelper.SendControlParameterByDevice(_deviceService, sendControlParameterRequest);
                                if (!isSuccess)
                                {
                                    Logger.WriteLineError("AfterSalesV2 SendControlParameterByDevice Failed");
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.WriteLineError(string.Format("AfterSalesV2 SendControlParameterByDevice error:{0}", e));
                            }
                        }

                        break;
                    // Mirror of the ProbeApplication branch. It stores the API half. If the probe
                    // half is missing, it asks for it with an empty Path and Args "0"; otherwise
                    // it uploads both halves.
                    case RemoteMaintenanceType.ExecuteApi:
                        try
                        {
                            using (var reader = new MemoryStream(Encoding.UTF8.GetBytes(request.Content)))
                            {
                                XmlSerializer serializer = new XmlSerializer(typeof(ApiInfo));
                                _apiInfo = (ApiInfo)serializer.Deserialize(reader);
                            }
                            _hasReceivedApiInfo = true;
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError(string.Format("AfterSalesV2 SendMessage RunExecuteApi Error:{0}", e));
                        }
                        if (!_hasReceivedProbeApplicationInfo)
                        {
                            try
                            {
                                var info =
                                                        new RemoteMaintenanceInfo(
                                                            RemoteMaintenanceType.ProbeApplication, _master.UserId, new List<AdditionParameter>()
                                                            {
                                                            new AdditionParameter("Path","string",""),
                                                            new AdditionParameter("Args","string","0")
                                                            });
                                OnRemoteMaintenanceEvent(info);
                            }
                            catch (Exception e)
                            {
                                Logger.WriteLineError(string.Format("AfterSalesV2 OnRemoteMaintenanceEvent ExecuteProbeApplication Error:{0}", e));
                            }
                        }
                        else
                        {
                            try
                            {
                                var controlParameterDto = DTOConverter.ConvertApiInfoToControlParameterDTO(_apiInfo);
                                var probeApplicationInfoDto =
                                    DTOConverter.ConvertProbeApplicationInfoToProbeApplicationInfoDTO(_probeApplicationInfo);

                                var sendControlParameterRequest = new SendControlParameterByDeviceRequest
                                {
                                    ControlUserCode = _master?.UserId,
                                    Parameter = controlParameterDto,
                                    ProbeApplication = probeApplicationInfoDto,
                                    Token = _token
                                };
                                var isSuccess = JsonRpcHelper.SendControlParameterByDevice(_deviceService, sendControlParameterRequest);
                                if (!isSuccess)
                                {
                                    Logger.WriteLineError("AfterSalesV2 SendControlParameterByDeviceAsync Failed");
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.WriteLineError(string.Format("AfterSalesV2 SendControlParameterByDeviceAsync error:{0}", e));
                            }
                        }

                        break;
                    // Reports the result of the last printer action. Content is parsed only for
                    // actions other than SetDefautltPrinter and DeletePrinter; for those two and
                    // for empty Content, a null setting goes to the converter. The device's
                    // IsSuccess becomes Passed or NotPassed. If the converter returns null,
                    // setting UserCode throws and the catch logs it.
                    case RemoteMaintenanceType.DevicePrinterSetting:
                        try
                        {
                            PrinterSettingInfo printerSettingInfo = null;
                            if (!(_currentPrinterActionType == DevicePrinterEnum.SetDefautltPrinter || _currentPrinterActionType == DevicePrinterEnum.DeletePrinter))
                            {
                                if (!string.IsNullOrEmpty(request.Content))
                                {
                                    using (var reader = new MemoryStream(Encoding.UTF8.GetBytes(request.Content)))
                                    {
                                        XmlSerializer serializer =
                                            new XmlSerializer(typeof(PrinterSettingInfo));
                                        printerSettingInfo =
                                            (PrinterSettingInfo)serializer.Deserialize(reader);
                                    }
                                }
                                else
                                {
                                    printerSettingInfo = null;
                                }


                            }
                            var requestDTO = DTOConverter.ConvertPrinterSettingInfoToUploadDevicePrinterRequest(printerSettingInfo);
                            requestDTO.UserCode = _master?.UserId;
                            requestDTO.Token = _token;
                            requestDTO.SetPrinterEnum = _currentPrinterActionType;
                            requestDTO.RemoteDeviceState = request.IsSuccess
                                ? RemoteDeviceStateEnum.Passed
                                : RemoteDeviceStateEnum.NotPassed;
                            if (!JsonRpcHelper.UploadDevicePrinter(_deviceService, requestDTO))
                            {
                                Logger.WriteLineError("AfterSalesV2 SendMessage UploadDevicePrinter Failed");
                            }
                            else
                            {
                                Logger.WriteLineError("AfterSalesV2 SendMessage UploadDevicePrinter Success");
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError(string.Format("AfterSalesV2 SendMessage UploadDevicePrinter Error:{0}", e));
                        }
                        break;

                    // Parses the device's XML settings, or uses null when Content is empty. The
                    // settings are converted and serialised to JSON for the client. A null or
                    // empty reply from SendResultToClient is logged as a failure.
                    case RemoteMaintenanceType.GetSystemSetting:
                        try
                        {
                            SystemSettingInfo systemSettingInfo = null;
                            if (!string.IsNullOrEmpty(request.Content))
                            {
                                using (var reader = new MemoryStream(Encoding.UTF8.GetBytes(request.Content)))
                                {
                                    XmlSerializer serializer =
                                        new XmlSerializer(typeof(SystemSettingInfo));
                                    systemSettingInfo = (SystemSettingInfo)serializer.Deserialize(reader);
                                }
                            }
                            else
                            {
                                systemSettingInfo = null;
                            }
                            var settingStr =
                                JsonConvert.SerializeObject(DTOConverter.ConvertSystemSettingInfoToSystemSettingInfoDTO(
                                    systemSettingInfo));
                            SendResultToClientRequest sendResultToClientRequest = new SendResultToClientRequest
                            {
                                Token = _token,
                                Settings = settingStr,
                                UserCode = _master?.UserId,
                            };
                            if (string.IsNullOrEmpty(JsonRpcHelper.SendResultToClient(_deviceService,
                                sendResultToClientRequest)))
                            {
                                Logger.WriteLineError("AfterSalesV2 SendMessage SendResultToClient Failed,The result is empty");
                            }

                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError(string.Format("AfterSalesV2 SendMessage SendResultToClient Error:{0}", e));
                        }
                        break;

                    // Returns the device's probe application setting, or null when Content is
                    // empty. It is sent together with the ControlType saved when the request
                    // arrived, so the client can tell a refresh answer from an apply answer.
                    case RemoteMaintenanceType.ProbeApplicationSetting:
                        try
                        {
                            ProbeApplicationSettingInfo probeApplicationSettingInfo = null;
                            if (!string.IsNullOrEmpty(request.Content))
                            {
                                using (var reader = new MemoryStream(Encoding.UTF8.GetBytes(request.Content)))
                                {
                                    XmlSerializer serializer =
                                        new XmlSerializer(typeof(ProbeApplicationSettingInfo));
                                    probeApplicationSettingInfo =
                                        (ProbeApplicationSettingInfo)serializer.Deserialize(reader);
                                }
                            }
                            else
                            {
                                probeApplicationSettingInfo = null;
                            }
                            var probeApplicationSetting =
                                DTOConverter.ConvertProbeApplicationSettingInfoToProbeApplicationSettingInfoDTO(
                                    probeApplicationSettingInfo);
                            ProbeApplicationSettingResultRequest probeApplicationSettingResultRequest = new ProbeApplicationSettingResultRequest
                            {
                                Token = _token,
                                UserCode = _master?.UserId,
                                ControlType = _currentProbeApplicationActionType,
                                ProbeApplicationSetting = probeApplicationSetting
                            };
                            if (!JsonRpcHelper.ResponseProbeApplicationSetting(_deviceService,
                                probeApplicationSettingResultRequest))
                            {
                                Logger.WriteLineError("AfterSalesV2 SendMessage ResponseProbeApplicationSetting Failed,The result is false");
                            }

                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError(string.Format("AfterSalesV2 SendMessage ResponseProbeApplicationSetting Error:{0}", e));
                        }
                        break;
                    default:
                        break;
                }
            }
            else if (message is ProcessReslut processReslut)
            {
                switch (_currentRemoteMaintenanceType)
                {
                    // Checks are ordered: a cloud cancel detail wins over any status. Processing
                    // and Completed are reported only while neither cancel flag is set. Every
                    // other case, including a Processing result after a cancel, goes to
                    // DownloadPatchFail. The Percent fraction is reported as a truncated whole
                    // percent.
                    case RemoteMaintenanceType.DevicePatch:

                        try
                        {
                            double progress = processReslut.Percent;
                            if (processReslut.Detail == DetailType.SyncTaskCanceledByCloud)
                            {

                                //上位机取消
                                CancelDownloadPatch();
                            }
                            else if (processReslut.RunTaskStatus == TaskStatus.Processing && !_isPushPatchCancelledByClient && !_isPushPatchCancelledByDevice)
                            {
                                ChangeDownloadPatchProgress(progress);
                            }
                            else if (processReslut.RunTaskStatus == TaskStatus.Completed && !_isPushPatchCancelledByClient && !_isPushPatchCancelledByDevice)
                            {
                                DownloadPatchSuccess();


                                // Only an FISSDK push whose FileToken names an existing directory
                                // installs files. Success has already been reported at this point.
                                // The package folder is deleted before the move so files from an
                                // older package cannot remain next to the new ones.
                                if (_currentPushPatchDeviceType == "FISSDK" && !string.IsNullOrEmpty(processReslut.FileToken) && Directory.Exists(processReslut.FileToken))
                                {
                                    DirectoryHelper.DeleteDirectory(_fisPackagePath);


                                    DirectoryHelper.MoveDirectoryContent(processReslut.FileToken, _fisPackagePath);

                                    FISSDKPatchDownloadFinished?.Invoke(this, EventArgs.Empty);
                                }
                            }
                            else
                            {
                                //处理服务器主动取消
                                DownloadPatchFail();
                            }


                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError(string.Format("AfterSalesV2 UploadDeviceDownloadPatchProgressToUser error:{0}", e));
                        }
                        break;
                    // A result whose Detail is UserCancelledPrinterDriver is treated as a log
                    // cancellation. If the remote user asked for it, CancelledByUser is reported
                    // with the file token; otherwise the server is asked to cancel on the device's
                    // behalf. Both set the device flag. Processing reports a whole-percent rate,
                    // Completed reports 100 with the file token, and anything else reports
                    // Abnormal unless a cancel is already flagged.
                    case RemoteMaintenanceType.LogAnalysis:

                        try
                        {
                            double progress = processReslut.Percent;
                            if (processReslut.Detail == DetailType.UserCancelledPrinterDriver)
                            {

                                //上位机取消
                                if (_isGetLogCancelledByClient)
                                {
                                    var logRequest = new RemoteLogResponseRequest
                                    {
                                        Token = _token,
                                        Rate = 0,
                                        UserCode = _master?.UserId,
                                        LogFileToken = processReslut.FileToken,
                                        RemoteDeviceState = RemoteDeviceStateEnum.CancelledByUser
                                    };
                                    _isGetLogCancelledByDevice = true;
                                    if (!JsonRpcHelper.ResponseRemoteLog(_deviceService, logRequest))
                                    {
                                        Logger.WriteLineError("AfterSalesV2 ResponseRemoteLog Failed");
                                    }
                                }
                                else
                                {
                                    DeivceCancelLogDownloadRequest deivceCancelLogDownloadRequest =
                                        new DeivceCancelLogDownloadRequest
                                        {
                                            Token = _token,
                                            UserCode = _master?.UserId
                                        };
                                    _isGetLogCancelledByDevice = true;
                                    if (!JsonRpcHelper.DeviceCancelLogDownload(_deviceService,
                                        deivceCancelLogDownloadRequest))
                                    {
                                        Logger.WriteLineError("AfterSalesV2 DeviceCancelLogDownload Failed");
                                    }
                                }
                            }
                            else if (processReslut.RunTaskStatus == TaskStatus.Processing)
                            {
                                var logRequest = new RemoteLogResponseRequest
                                {
                                    Token = _token,
                                    Rate = (int)(progress * 100),
                                    UserCode = _master?.UserId,
                                    LogFileToken = null,
                                    RemoteDeviceState = RemoteDeviceStateEnum.DownloadCompletedAndInstalling
                                };
                                if (!JsonRpcHelper.ResponseRemoteLog(_deviceService, logRequest))
                                {
                                    Logger.WriteLineError("AfterSalesV2 ResponseRemoteLog Failed");
                                }
                            }
                            else if (processReslut.RunTaskStatus == TaskStatus.Completed)
                            {
                                var logRequest = new RemoteLogResponseRequest
                                {
                                    Token = _token,
                                    Rate = 100,
                                    UserCode = _master?.UserId,
                                    LogFileToken = processReslut.FileToken,
                                    RemoteDeviceState = RemoteDeviceStateEnum.Passed
                                };
                                if (!JsonRpcHelper.ResponseRemoteLog(_deviceService, logRequest))
                                {
                                    Logger.WriteLineError("AfterSalesV2 ResponseRemoteLog Failed");
                                }
                            }
                            else
                            {
                                //处理服务器主动取消，或者其他异常
                                if (_isGetLogCancelledByClient || _isGetLogCancelledByDevice)
                                {
                                    // Returns from SendMessage entirely. The cancellation has
                                    // already been reported, so no Abnormal state follows it.
                                    return;
                                }

                                var logRequest = new RemoteLogResponseRequest
                                {
                                    Token = _token,
                                    Rate = 0,
                                    UserCode = _master?.UserId,
                                    LogFileToken = null,
                                    RemoteDeviceState = RemoteDeviceStateEnum.Abnormal
                                };
                                if (!JsonRpcHelper.ResponseRemoteLog(_deviceService, logRequest))
                                {
                                    Logger.WriteLineError("AfterSalesV2 ResponseRemoteLog Failed");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError(string.Format("AfterSalesV2 ResponseRemoteLog error:{0}", e));
                        }

                        break;
                    // Reports printer driver installation progress under
                    // InstallPrinterDriveProgress, with one entry named after the remembered
                    // printer. Processing and Completed both report Passed, at the truncated
                    // percent or at 100. A cancel detail switches the action to
                    // CancelledPrinterDriver with CancelledByDevice, and any other outcome reports
                    // Failed at 0.
                    case RemoteMaintenanceType.DevicePrinterSetting:


                        try
                        {
                            UploadDevicePrinterRequest printerRequest = new UploadDevicePrinterRequest
                            {
                                SetPrinterEnum = DevicePrinterEnum.InstallPrinterDriveProgress,
                                DevicePrinterList = new List<DevicePrinterParameterDTO>()
                                {
                                    new DevicePrinterParameterDTO
                                    {
                                        Name = _printerName
                                    }
                                },
                                Token = _token,
                                UserCode = _master?.UserId
                            };
                            double progress = processReslut.Percent;
                            if (processReslut.RunTaskStatus == TaskStatus.Processing)
                            {
                                printerRequest.DevicePrinterList.FirstOrDefault().InstallPrinterProgress = (int)(progress * 100);
                                printerRequest.RemoteDeviceState = RemoteDeviceStateEnum.Passed;
                            }
                            else if (processReslut.RunTaskStatus == TaskStatus.Completed)
                            {
                                printerRequest.DevicePrinterList.FirstOrDefault().InstallPrinterProgress = 100;
                                printerRequest.RemoteDeviceState = RemoteDeviceStateEnum.Passed;
                            }
                            else if (processReslut.Detail == DetailType.UserCancelledPrinterDriver)
                            {
                                printerRequest.DevicePrinterList.FirstOrDefault().InstallPrinterProgress = 0;
                                printerRequest.RemoteDeviceState = RemoteDeviceStateEnum.CancelledByDevice;
                                printerRequest.SetPrinterEnum = DevicePrinterEnum.CancelledPrinterDriver;

                            }
                            else
                            {
                                printerRequest.DevicePrinterList.FirstOrDefault().InstallPrinterProgress = 0;
                                printerRequest.RemoteDeviceState = RemoteDeviceStateEnum.Failed;
                            }
                            if (!JsonRpcHelper.UploadDevicePrinter(_deviceService, printerRequest))
                            {
                                Logger.WriteLineError("AfterSalesV2 SendMessage UploadDevicePrinter Failed");
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError(string.Format("AfterSalesV2 UploadDevicePrinter error:{0}", e));
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Asks the server to end remote control using the saved login source. _master is cleared
        /// only when the server confirms. The heartbeat is stopped either way, so after a failed
        /// call the controller remains set but no heartbeat runs. Nothing happens when no
        /// controller is set.
        /// </summary>
        public void ForceDisconnect()
        {
            if (_master == null)
            {
                return;
            }
            RemoteConnectStautsRequest remoteConnectStautsRequest = new RemoteConnectStautsRequest
            {
                UserCode = _master?.UserId,
                Token = _token,
                LoginSource = _loginSource
            };
            if (JsonRpcHelper.DisconnectRemoteControl(_deviceService, remoteConnectStautsRequest))
            {
                Logger.WriteLineInfo("AfterSalesV2 ForceDisconnect Success");
                _master = null;
            }
            else
            {
                Logger.WriteLineError("AfterSalesV2 ForceDisconnect Failed");
            }
            StopHeartRateKeeper();
        }

        /// <summary>
        /// Safe to call repeatedly. The null check and the reset to null make a second call do
        /// nothing.
        /// </summary>
        private void StopHeartRateKeeper()
        {
            if (_heartRateKeeper != null)
            {
                _heartRateKeeper.Stop();
                _heartRateKeeper = null;
            }
        }

        /// <summary>
        /// Direct pass-through to DownloadHelper. Progress, cancellation and errors behave exactly
        /// as that helper defines them.
        /// </summary>
        public void GetFile(string fileToken, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            DownloadHelper.GetFile(fileToken, filePath, progress, cancelTokenSource);
        }

        /// <summary>
        /// Each token is "&lt;index&gt;-&lt;real token&gt;": the text before the first dash is the
        /// part index, so "3-a-b" gives index 3 and token "a-b". Up to five parts download in
        /// parallel beside filePath, and a non-empty part already on disk is reused. The parts are
        /// then joined into filePath and deleted. Errors are logged, not thrown. When a callback is
        /// given, progress reaches 1 only after a successful join.
        /// </summary>
        public void GetLargeFile(List<string> fileTokenList, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            double[] progressList = null;
            List<string> files = null;
            try
            {
                files = new List<string>();

                progressList = new double[fileTokenList.Count];
                // Reports a small non-zero value before any part starts, so the callback fires
                // even when every part is already on disk.
                progress?.Invoke(0.0001);
                fileTokenList.AsParallel().WithDegreeOfParallelism(5).ForAll(token =>
                {
                    if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    // A token without a dash makes Substring throw. The exception escapes ForAll,
                    // is caught by the outer catch and logged, and nothing is joined.
                    var pre = token.Substring(0, token.IndexOf('-'));
                    var realToken = token.Substring(pre.Length + 1);
                    int index;
                    // A non-numeric prefix skips this part. The file count then falls short, and
                    // the join below is not attempted.
                    if (!int.TryParse(pre, out index))
                    {
                        Logger.WriteLineError("Token is invalid,Can't get the index:" + token);
                        return;
                    }

                    var info = new AfterSalesFileTokenInfo(realToken);

                    var path = Path.GetDirectoryName(filePath);
                    // The part file name starts with its index and a dash because CombineFiles
                    // parses the index back from the name. For example, index 3 with a token
                    // ending in "/part.bin" gives "3-part.bin" in the target folder.
                    var name = index.ToString() + "-" + realToken.Substring(realToken.LastIndexOf('/') + 1);
                    var file = Path.Combine(path, name);

                    bool isReDownLoad = false;
                    if (File.Exists(file))
                    {
                        // OpenOrCreate only opens here, because existence was checked above. A
                        // zero-length part is treated as unfinished and downloaded again.
                        using (FileStream fileStream = new FileStream(file, FileMode.OpenOrCreate))
                        {
                            if (fileStream.Length == 0)
                            {
                                isReDownLoad = true;
                            }
                        }

                    }

                    if (!File.Exists(file) || isReDownLoad)
                    {

                        DownloadHelper.GetFile(realToken, file, x =>
                        {
                            lock (_progressLock)
                            {
                                // The index must be below the token count because it addresses
                                // progressList. The download phase fills 0 to 0.9. For example, 4
                                // parts at 1, 1, 0.5 and 0 give 2.5 / 4 * 0.9 = 0.5625.
                                progressList[index] = x;
                                if (progress != null)
                                {
                                    double total = 0;
                                    foreach (var fileProgress in progressList)
                                    {
                                        total += fileProgress;
                                    }
                                    progress(total / fileTokenList.Count * 0.9);
                                }
                            }
                        }, cancelTokenSource);

                    }
                    else
                    {
                        lock (_progressLock)
                        {
                            // A reused part counts as fully downloaded in the same average.
                            progressList[index] = 1;
                            if (progress != null)
                            {
                                double total = 0;
                                foreach (var fileProgress in progressList)
                                {
                                    total += fileProgress;
                                }
                                progress(total / fileTokenList.Count * 0.9);
                            }
                        }
                    }
                    // A part is added to the finished list after GetFile returns unless
                    // cancellation was requested. A cancelled part therefore makes the counts
                    // differ below.
                    if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                    {
                        return;
                    }
                    lock (_progressLock)
                    {
                        files.Add(file);
                    }
                });
                // A missing part, from a bad index or cancellation, stops the join. Downloaded
                // parts stay on disk and a later call reuses them.
                if (files.Count != fileTokenList.Count)
                {
                    return;
                }
                if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                {
                    return;
                }
                if (CombineFiles(files, filePath, progress))
                {
                    if (progress != null)
                    {
                        progress(1);
                    }
                    // Parts are deleted only after a successful join, so a failed join can be
                    // retried without downloading again.
                    ClearFiles(files);
                }

            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("GetLargeFile Exception:{0}", e));
            }
        }


        /// <summary>
        /// Rebuilds the index-to-path map from the part file names, then writes parts 0 to count-1
        /// in order into combineFile, which FileMode.Create truncates first. A duplicate index
        /// makes Dictionary.Add throw and returns false. A gap in the indices leaves a null path,
        /// FileStream throws, and the outer catch returns false. Each part adds 0.1 divided by the
        /// part count above 0.9, so 4 parts report 0.925, 0.95, 0.975 and 1.0.
        /// </summary>
        private bool CombineFiles(List<string> filePaths, string combineFile, Action<double> progress = null)
        {
            try
            {
                Dictionary<int, string> fileNames = new Dictionary<int, string>();

                foreach (var item in filePaths)
                {
                    var name = Path.GetFileName(item);
                    var indexStr = name.Substring(0, name.IndexOf('-'));
                    try
                    {
                        var index = int.Parse(indexStr);
                        fileNames.Add(index, item);
                    }
                    catch (Exception e)
                    {
                        Logger.WriteLineError(string.Format("TryParse part error in {0},{1}", item, e));
                        return false;
                    }
                }

                int count = filePaths.Count();
                double totalProgress = 0;

                using (FileStream writeStream = new FileStream(combineFile, FileMode.Create))
                {
                    using (BinaryWriter writer = new BinaryWriter(writeStream))
                    {
                        for (int i = 0; i < count; i++)
                        {
                            var file = fileNames.FirstOrDefault(x => x.Key == i);

                            using (FileStream readStream = new FileStream(file.Value, FileMode.Open))
                            {
                                using (BinaryReader reader = new BinaryReader(readStream))
                                {
                                    // Each part is read into memory whole before it is written, so
                                    // a part's length must fit in an int.
                                    var buffer = reader.ReadBytes((int)readStream.Length);
                                    writer.Write(buffer);
                                };
                            }
                            totalProgress += (1d / count) * 0.1;

                            if (progress != null)
                            {
                                progress(totalProgress + 0.9);
                            }

                        }
                        return true;
                    }
                }

            }
            catch (Exception e)
            {
                Logger.WriteLineInfo(string.Format("CombineFiles exception:{0}", e));
                return false;
            }
        }


        /// <summary>
        /// If a delete throws, the remaining files are not deleted and the error is logged.
        /// </summary>
        private void ClearFiles(IList<string> files)
        {
            try
            {
                foreach (var file in files)
                {
                    FileHelper.DeleteFile(file);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLineError(string.Format("delete file ex:{0}", e));
            }
        }


        /// <summary>
        /// Gets storage authorization for the file's name with IsRechristen set, uploads to the
        /// returned StorageUrl, and returns that URL on success. A failed upload, missing
        /// authorization, or cancellation before or after the upload returns an empty string. The
        /// exceptions thrown inside serve only to reach the shared logging catch, so callers must
        /// check for an empty result.
        /// </summary>
        public string UploadFile(string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            try
            {
                if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                {
                    throw (new Exception("AfterSales UploadFile Canceled"));
                }
                string fileName = Path.GetFileName(filePath);


                var fileServiceRequest = new FileServiceRequest
                {
                    FileName = fileName,
                    IsRechristen = true,
                    Token = _token
                };


                StorageServiceSettingDTO authorizationInfo = JsonRpcHelper.GetAuthorization(_storageService, fileServiceRequest);
                if (authorizationInfo == null)
                {
                    throw (new Exception("GetAuthorization Error,AuthorizationInfo is null "));
                }

                var result = UploadFileHelper.UploadFile(authorizationInfo.StorageUrl, filePath, authorizationInfo.ContentType
                    , authorizationInfo.Authorization, progress, cancelTokenSource);

                // Checked again after the upload, so a cancellation requested during the transfer
                // returns empty even if the upload itself succeeded.
                if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                {
                    throw (new Exception("AfterSales UploadFile Canceled"));
                }

                if (result)
                {
                    return authorizationInfo.StorageUrl;
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("AfterSales UploadFile Error:{0}", ex));
                return string.Empty;
            }
        }
    }


}
