/*
 * Wraps remote JSON-RPC service calls for the device side in synchronous static methods, one per
 * remote operation, grouped by the service proxy each takes as its first argument. Every method
 * blocks on the proxy's task with GetAwaiter().GetResult(), so the task's own exception surfaces
 * unwrapped and the typed catch clauses can match it. Most methods first write an info log line,
 * often with the request serialized to JSON. Exceptions from the call are not rethrown: an
 * RpcException is logged with its error code and internal message, any other exception with its
 * text, and a fallback value is returned. The fallback depends on the return type (null, false, an
 * empty list or string, or a ResultInfo or out code carrying the reason), and the class holds no
 * state, so the calls need no particular order.
 */
using JsonRpcLite.Services;
using System;
using System.Collections.Generic;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.IUS.Common.Log;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.Request.Device;
using WingInterfaceLibrary.Result.Device;
using WingInterfaceLibrary.DTO.RemoteParameters;
using WingInterfaceLibrary.Request.Remote;
using WingInterfaceLibrary.Request.Examine;
using WingInterfaceLibrary.Request.Storage;
using WingInterfaceLibrary.Request;
using WingInterfaceLibrary.DTO.ServerInfo;
using WingInterfaceLibrary.Request.Organization;
using Newtonsoft.Json;
using WingInterfaceLibrary.Request.FastestServer;
using WingInterfaceLibrary.DTO.Device;
using WingInterfaceLibrary.DTO;
using WingInterfaceLibrary.LiveConsultation.Consultation;
using WingInterfaceLibrary.DTO.Package;
using WingInterfaceLibrary.DTO.User;
using WingInterfaceLibrary.DTO.Report;
using WingInterfaceLibrary.Request.Report;
using WingInterfaceLibrary.DTO.Consultation;
using System.Net.Http;
using WingInterfaceLibrary.DTO.Storage;
using WingInterfaceLibrary.Request.Upgrade;
using WingInterfaceLibrary.Result.Upgrade;
using WingInterfaceLibrary.Request.Education;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.DTO.Education;
using WingInterfaceLibrary.ResearchEdition;
using System.Text.Json;

namespace Alsaren.vCloud.Common.FIS.Helper
{
    /// <summary>
    /// 帮助类：封装JsonRpcLite
    /// </summary>
    internal static class JsonRpcHelper
    {
        #region 终端服务
        #region IConnectService
        /// <summary>
        /// 连接
        /// </summary>
        internal static ConnectResultInfo Connect(IConnectService connectService, ConnectRequest connectRequest)
        {
            // Folds every outcome of the remote connect into a ConnectResultInfo, so callers test
            // its success flag and code instead of catching exceptions. A success carries code 0,
            // an RPC failure carries the server's error code, and any other failure carries -1.
            try
            {
                Logger.WriteLineInfo("IConnectService ConnectAsync");
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, which is what lets the RpcException catch below match. A
                // null reply still counts as success here: the null-conditional reads pass a null
                // unique code and token into the result.
                var connectResult = connectService.ConnectAsync(connectRequest).GetAwaiter().GetResult();
                return new ConnectResultInfo(true, 0, connectResult?.UniqueCode, connectResult?.Token);
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"ConnectAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
                // Example: a server rejection with ErrorCode 1001 yields (false, 1001, "", ""). On
                // this path the missing code and token are empty strings, whereas a null reply on
                // the success path gives nulls.
                return new ConnectResultInfo(false, ex.ErrorCode, string.Empty, string.Empty);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"ConnectAsync Error,ErrorMsg:{ex}");
                // -1 marks a failure that has no server error code. Interpolating the exception
                // writes its full text, stack trace included, to the log.
                return new ConnectResultInfo(false, -1, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// 根据Token获取设备
        /// </summary>
        internal static CacheDeviceDTO GetDeviceByToken(IConnectService connectService, TokenRequest tokenRequest)
        {
            // Returns the device record the server ties to the token. Only the method name is
            // logged; the token request itself is not written out.
            try
            {
                Logger.WriteLineInfo("IConnectService GetDeviceByTokenAsync");
                var getDeviceByTokenAsync = connectService.GetDeviceByTokenAsync(tokenRequest).GetAwaiter();
                return getDeviceByTokenAsync.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetDeviceByTokenAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetDeviceByTokenAsync Error,ErrorMsg:{ex}");
            }

            // Reached only through one of the catch blocks, because the try returns directly on
            // success. A server that replies with null also yields null, so the return value alone
            // cannot tell a missing device from a failed call.
            return null;
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        internal static bool Disconnect(IConnectService connectService, TokenRequest tokenRequest)
        {
            // Returns the server's bool reply. False covers both a refused disconnect and a call
            // that threw, and the failure reason is recorded only in the log.
            try
            {
                Logger.WriteLineInfo("IConnectService DisConnectAsync");
                var disConnectAsync = connectService.DisConnectAsync(tokenRequest).GetAwaiter();
                return disConnectAsync.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"DisConnectAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"DisConnectAsync Error,ErrorMsg:{ex}");
            }

            return false;
        }
        #endregion
        #region IDeviceService

        #region 同步的Socket通信API
        /// <summary>
        /// Sends the request through IConnectService even though it is grouped with the
        /// device-service wrappers. The server's bool reply is returned, or false if the call
        /// throws.
        /// </summary>
        internal static bool SetDeviceIsEncryptedShow(IConnectService connectService,
            SetDeviceIsEncryptedShowRequest setDeviceIsEncryptedShowRequest)
        {
            try
            {
                // The request is serialized with System.Text.Json, named in full because
                // Newtonsoft.Json is also imported and an unqualified JsonSerializer would be
                // ambiguous. The serialization runs inside the try, so if it throws the RPC is
                // never sent and the method falls through to its fallback.
                Logger.WriteLineInfo("IConnectService SetDeviceIsEncryptedShowAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(setDeviceIsEncryptedShowRequest));
                var future = connectService.SetDeviceIsEncryptedShowAsync(setDeviceIsEncryptedShowRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"SetDeviceIsEncryptedShowAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"SetDeviceIsEncryptedShowAsync Error,ErrorMsg:{ex}");
            }

            return false;
        }

        /// <summary>
        /// 获取同步服务器配置信息
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="tokenRequest"></param>
        /// <returns></returns>
        internal static WingInterfaceLibrary.Result.Languge.DeviceServerSettingResult QueryServerConfig(IDeviceService deviceService, TokenRequest tokenRequest)
        {
            // Returns the server-setting result, or null on any failure. As in the connect
            // wrappers, only the method name is logged and the token request is not.
            try
            {
                Logger.WriteLineInfo("IDeviceService QueryServerConfigAsync");
                var future = deviceService.QueryServerConfigAsync(tokenRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"QueryServerConfigAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"QueryServerConfigAsync Error,ErrorMsg:{ex}");
            }

            return null;
        }

        /// <summary>
        /// 上报设备心跳
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="reportLiveStateRequest"></param>
        /// <returns></returns>
        internal static bool ReportLiveState(IDeviceService deviceService, ReportLiveStateRequest reportLiveStateRequest)
        {
            // Returns the server's bool for the live-state report, or false if the call throws.
            // The whole request is serialized into the info log on every call.
            try
            {
                Logger.WriteLineInfo("IDeviceService ReportLiveStateAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(reportLiveStateRequest));
                var future = deviceService.ReportLiveStateAsync(reportLiveStateRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"ReportLiveStateAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"ReportLiveStateAsync Error,ErrorMsg:{ex}");
            }

            return false;
        }

        /// <summary>
        /// 创建视频通讯房间信息
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="createLiveRoomInfoRequest"></param>
        /// <returns></returns>
        internal static CreateLiveRoomInfoResult CreateLiveRoomInfo(IDeviceService deviceService, WingInterfaceLibrary.Request.Device.CreateLiveRoomInfoRequest createLiveRoomInfoRequest)
        {
            // Returns the created room result, or null when the call throws. Callers need a null
            // check before reading room fields, since no error code is passed back.
            try
            {
                Logger.WriteLineInfo("IDeviceService CreateLiveRoomInfoAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(createLiveRoomInfoRequest));
                var future = deviceService.CreateLiveRoomInfoAsync(createLiveRoomInfoRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"CreateLiveRoomInfoAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"CreateLiveRoomInfoAsync Error,ErrorMsg:{ex}");
            }

            return null;
        }

        /// <summary>
        /// 获取商标
        /// </summary>
        /// <param name="deviceService"></param>
        /// <returns></returns>
        internal static List<string> GetBrands(IDeviceService deviceService, GetBrandsRequest getBrandsRequest)
        {
            // Returns the server's brand list. A failure yields a new empty list, so callers can
            // iterate without a null check but cannot tell a failure from a server with no brands.
            // A null sent by the server itself is passed through unchanged.
            try
            {
                Logger.WriteLineInfo("IDeviceService GetBrandsAsync");
                var future = deviceService.GetBrandsAsync(getBrandsRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetBrandsAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetBrandsAsync Error,ErrorMsg:{ex}");
            }

            return new List<string>();
        }

        /// <summary>
        /// 获取型号
        /// </summary>
        /// <param name="getModelsRequest"></param>
        /// <returns></returns>
        internal static List<string> GetModels(IDeviceService deviceService, GetModelsRequest getModelsRequest)
        {
            // Same list contract as the brand query, except that the request is serialized into
            // the log here. A failed call returns a fresh empty list rather than null.
            try
            {
                Logger.WriteLineInfo("IDeviceService GetModelsAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(getModelsRequest));
                var future = deviceService.GetModelsAsync(getModelsRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetModelsAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetModelsAsync Error,ErrorMsg:{ex}");
            }

            return new List<string>();
        }

        /// <summary>
        /// 同步设备商标 / 型号 / OutputConfig
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="syncBrandModelOutputConfigRequest"></param>
        /// <returns></returns>
        internal static List<BrandModelOutputConfigDTO> SyncBrandModelOutputConfig(IDeviceService deviceService,
            SyncBrandModelOutputConfigRequest syncBrandModelOutputConfigRequest)
        {
            // Returns the synchronized brand, model and output-config entries. A failure returns
            // an empty list of the fully qualified DTO type, which is the same type named by the
            // using directives in the signature.
            try
            {
                Logger.WriteLineInfo("IDeviceService SyncBrandModelOutputConfigAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(syncBrandModelOutputConfigRequest));
                var future = deviceService.SyncBrandModelOutputConfigAsync(syncBrandModelOutputConfigRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"SyncBrandModelOutputConfigAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"SyncBrandModelOutputConfigAsync Error,ErrorMsg:{ex}");
            }

            return new List<WingInterfaceLibrary.DTO.Device.BrandModelOutputConfigDTO>();
        }

        /// <summary>
        /// 上报设备可视对讲信息
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="reportVideoDeviceInfoRequest"></param>
        /// <returns></returns>
        internal static WingInterfaceLibrary.LiveConsultation.ReportVideoDeviceInfoResult ReportVideoDeviceInfo(IDeviceService deviceService,
            WingInterfaceLibrary.LiveConsultation.ReportVideoDeviceInfoRequest reportVideoDeviceInfoRequest)
        {
            // Returns the server's result for the reported video-device info, or null when the
            // call throws. The request and result types are fully qualified to the
            // LiveConsultation namespace, which keeps them distinct from same-named types in the
            // other imported namespaces.
            try
            {
                Logger.WriteLineInfo("IDeviceService ReportVideoDeviceInfoAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(reportVideoDeviceInfoRequest));
                var future = deviceService.ReportVideoDeviceInfoAsync(reportVideoDeviceInfoRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"ReportVideoDeviceInfoAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"ReportVideoDeviceInfoAsync Error,ErrorMsg:{ex}");
            }

            return null;
        }

        /// <summary>
        /// 远程Controller控制Device设备
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="sendControlParameterByDeviceRequest"></param>
        /// <returns></returns>
        internal static bool SendControlParameterByDevice(IDeviceService deviceService, SendControlParameterByDeviceRequest sendControlParameterByDeviceRequest)
        {
            // Passes the control parameters to the device service and returns its bool reply. A
            // thrown call gives false, the same value the server can return, so the log is the
            // only place a transport failure shows up.
            try
            {
                Logger.WriteLineInfo("IDeviceService SendControlParameterByDeviceAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(sendControlParameterByDeviceRequest));
                var future = deviceService.SendControlParameterByDeviceAsync(sendControlParameterByDeviceRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"SendControlParameterByDeviceAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"SendControlParameterByDeviceAsync Error,ErrorMsg:{ex}");
            }

            return false;
        }

        /// <summary>
        /// 远程同意连接
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="controlDeviceResponseRequest"></param>
        /// <returns></returns>
        internal static bool AcceptRemoteConnnectionInDeviceService(IDeviceService deviceService,
            ControlDeviceResponseRequest controlDeviceResponseRequest)
        {
            // The InDeviceService suffix keeps this wrapper apart from the live-consultation
            // wrapper, which calls a method of the same name on ILiveConsultationService. The RPC
            // failure log uses the suffixed name and the general failure log uses the bare
            // operation name, so a log search needs both spellings.
            try
            {
                Logger.WriteLineInfo("IDeviceService AcceptRemoteConnnectionAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(controlDeviceResponseRequest));
                var future = deviceService.AcceptRemoteConnnectionAsync(controlDeviceResponseRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"AcceptRemoteConnnectionInDeviceService Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"AcceptRemoteConnnection Error,ErrorMsg:{ex}");
            }

            return false;
        }

        /// <summary>
        /// 断开远程控制连接
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="remoteConnectStautsRequest"></param>
        /// <returns></returns>
        internal static bool DisconnectRemoteControl(IDeviceService deviceService, RemoteConnectStautsRequest remoteConnectStautsRequest)
        {
            // The proxy method has no Async suffix but still returns an awaitable, which is
            // blocked on like the others. False is returned both for a server refusal and for a
            // thrown call.
            try
            {
                Logger.WriteLineInfo("IDeviceService DisconnectRemoteControl:" +
                    System.Text.Json.JsonSerializer.Serialize(remoteConnectStautsRequest));
                var future = deviceService.DisconnectRemoteControl(remoteConnectStautsRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"DisconnectRemoteControl Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"DisconnectRemoteControl Error,ErrorMsg:{ex}");
            }

            return false;
        }

        /// <summary>
        /// 设备上传下载补丁执行进度
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="uploadDeviceDownloadPatchProgressToUserRequest"></param>
        /// <returns></returns>
        internal static bool UploadDeviceDownloadPatchProgressToUser(IDeviceService deviceService,
            UploadDeviceDownloadPatchProgressToUserRequest uploadDeviceDownloadPatchProgressToUserRequest)
        {
            // Forwards patch download progress and returns the server's bool, or false on failure.
            // The request is serialized into the info log on each call, so frequent progress
            // reports add one log line each.
            try
            {
                Logger.WriteLineInfo("IDeviceService UploadDeviceDownloadPatchProgressToUserAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(uploadDeviceDownloadPatchProgressToUserRequest));
                var future = deviceService.UploadDeviceDownloadPatchProgressToUserAsync(uploadDeviceDownloadPatchProgressToUserRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"UploadDeviceDownloadPatchProgressToUserAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"UploadDeviceDownloadPatchProgressToUserAsync Error,ErrorMsg:{ex}");
            }

            return false;
        }

        /// <summary>
        /// 响应远程日志操作
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="remoteLogResponseRequest"></param>
        /// <returns></returns>
        internal static bool ResponseRemoteLog(IDeviceService deviceService, RemoteLogResponseRequest remoteLogResponseRequest)
        {
            // Returns the server's bool for the remote-log response. The RPC failure log is
            // labelled ResponseRemoteLog while the general failure log is labelled
            // ResponseRemoteLogAsync.
            try
            {
                Logger.WriteLineInfo("IDeviceService ResponseRemoteLogAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(remoteLogResponseRequest));
                var future = deviceService.ResponseRemoteLogAsync(remoteLogResponseRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"ResponseRemoteLog Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"ResponseRemoteLogAsync Error,ErrorMsg:{ex}");
            }

            return false;
        }

        /// <summary>
        /// 上传文件到打印驱动
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="uploadDevicePrinterRequest"></param>
        /// <returns></returns>
        internal static bool UploadDevicePrinter(IDeviceService deviceService, UploadDevicePrinterRequest uploadDevicePrinterRequest)
        {
            // Returns the server's bool for the printer upload, or false if the call throws. The
            // serialized request goes to the info log before the call, so whatever the request
            // carries appears there in full.
            try
            {
                Logger.WriteLineInfo("IDeviceService UploadDevicePrinterAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(uploadDevicePrinterRequest));
                var future = deviceService.UploadDevicePrinterAsync(uploadDevicePrinterRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"UploadDevicePrinterAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"UploadDevicePrinterAsync Error,ErrorMsg:{ex}");
            }

            return false;
        }

        /// <summary>
        /// 远程控制状态传递心率值
        /// </summary>
        /// <param name="remoteConnectHeartRateRequest"></param>
        internal static bool DeviceRemoteConnectHeartRate(IDeviceService deviceService,
            RemoteConnectHeartRateRequest remoteConnectHeartRateRequest)
        {
            // No info line is written before this call, unlike most wrappers here. Only failures
            // are logged, and every failure gives false.
            try
            {
                var future = deviceService.DeviceRemoteConnectHeartRateAsync(remoteConnectHeartRateRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"DeviceRemoteConnectHeartRateAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"DeviceRemoteConnectHeartRateAsync Error,ErrorMsg:{ex}");
            }

            return false;
        }

        /// <summary>
        /// 发送心跳
        /// </summary>
        internal static bool HeartRate(IDeviceService deviceService, TokenRequest tokenRequest)
        {
            // Device heartbeat on the device service, with no info log before the call. Three
            // catch paths all end in false: an RpcException with its code, a
            // System.Text.Json.JsonException, and any other exception.
            try
            {
                var future = deviceService.HeartRateAsync(tokenRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"HeartRateAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (System.Text.Json.JsonException)
            {
                // A JSON failure gets one short line with no exception text, and the method still
                // returns false. This catch must stay ahead of the general Exception catch,
                // because C# rejects a catch for a derived type placed after one for its base.
                Logger.WriteLineError("HeartRateAsync JsonException");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"HeartRateAsync Error:{ex}");
            }

            return false;
        }

        /// <summary>
        /// 向服务端传输测试结果
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="sendResultToClientRequest"></param>
        /// <returns></returns>
        internal static string SendResultToClient(IDeviceService deviceService, SendResultToClientRequest sendResultToClientRequest)
        {
            // Returns the server's string reply for the sent test result. A failure returns an
            // empty string rather than null, so callers checking for null will not see failures.
            try
            {
                Logger.WriteLineInfo("IDeviceService SendResultToClientAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(sendResultToClientRequest));
                var future = deviceService.SendResultToClientAsync(sendResultToClientRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"SendResultToClientAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"SendResultToClientAsync Error,ErrorMsg:{ex}");
            }

            // The empty string is the failure marker. It reaches callers only after a catch,
            // because success returns from inside the try.
            return "";
        }

        /// <summary>
        /// 在线测试查询服务端结果
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="getResultFromServerRequest"></param>
        /// <returns></returns>
        internal static string GetResultFromServer(IDeviceService deviceService, GetResultFromServerRequest getResultFromServerRequest)
        {
            // Queries the server for a test result and returns its string. Failure gives an empty
            // string, the same as in the send wrapper above, so the two calls share one failure
            // convention.
            try
            {
                Logger.WriteLineInfo("IDeviceService GetResultFromServerAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(getResultFromServerRequest));
                var future = deviceService.GetResultFromServerAsync(getResultFromServerRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetResultFromServerAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetResultFromServerAsync Error,ErrorMsg:{ex}");
            }

            return "";
        }

        /// <summary>
        /// 取消远程设备日志下载
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="deivceCancelLogDownloadRequest"></param>
        /// <returns></returns>
        internal static bool DeviceCancelLogDownload(IDeviceService deviceService, DeivceCancelLogDownloadRequest deivceCancelLogDownloadRequest)
        {
            // Returns the server's bool for cancelling a device log download, or false on failure.
            // The request is logged before the call, so a cancel that never reaches the server
            // still leaves an info line.
            try
            {
                Logger.WriteLineInfo("IDeviceService DeviceCancelLogDownloadAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(deivceCancelLogDownloadRequest));
                var future = deviceService.DeviceCancelLogDownloadAsync(deivceCancelLogDownloadRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"DeviceCancelLogDownloadAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"DeviceCancelLogDownloadAsync Error,ErrorMsg:{ex}");
            }

            return false;
        }

        /// <summary>
        /// 获取探头应用配置信息
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="getControlParametersRequest"></param>
        /// <returns></returns>
        internal static ProbeApplicationSettingInfoDTO GetProbeApplicationSetting(IDeviceService deviceService,
            GetControlParametersRequest getControlParametersRequest)
        {
            // The request type is GetControlParametersRequest although the call fetches probe
            // application settings. It is passed through unchanged, and the result, or null on
            // failure, comes straight from the server.
            try
            {
                Logger.WriteLineInfo("IDeviceService GetProbeApplicationSettingAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(getControlParametersRequest));
                var future = deviceService.GetProbeApplicationSettingAsync(getControlParametersRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetProbeApplicationSettingAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetProbeApplicationSettingAsync Error,ErrorMsg:{ex}");
            }

            return null;
        }

        /// <summary>
        /// 应答被动配置
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="probeApplicationSettingResultRequest"></param>
        /// <returns></returns>
        internal static bool ResponseProbeApplicationSetting(IDeviceService deviceService, ProbeApplicationSettingResultRequest probeApplicationSettingResultRequest)
        {
            // Sends the probe-setting response and returns the server's bool, or false if the call
            // throws. The request is serialized into the info log first.
            try
            {
                Logger.WriteLineInfo("IDeviceService ResponseProbeApplicationSettingAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(probeApplicationSettingResultRequest));
                var future = deviceService.ResponseProbeApplicationSettingAsync(probeApplicationSettingResultRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"ResponseProbeApplicationSettingAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"ResponseProbeApplicationSettingAsync Error,ErrorMsg:{ex}");
            }

            return false;
        }

        /// <summary>
        /// 获取设备自己的信息
        /// </summary>
        /// <param name="getDeviceRequest"></param>
        /// <returns></returns>
        internal static DeviceExtendInfoDTO GetDeviceInfo(IDeviceService deviceService, GetDeviceRequest getDeviceRequest)
        {
            // Returns the extended device info for the request, or null if the call throws. A null
            // reply from the server is indistinguishable from a failure here.
            try
            {
                Logger.WriteLineInfo("IDeviceService GetDeviceInfoAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(getDeviceRequest));
                var future = deviceService.GetDeviceInfoAsync(getDeviceRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetDeviceInfoAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetDeviceInfoAsync Error,ErrorMsg:{ex}");
            }

            return null;
        }

        /// <summary>
        /// 上传视频问诊记录
        /// </summary>
        /// <param name="deviceService"></param>
        /// <param name="uploadConsultationDataRequest"></param>
        /// <returns></returns>
        internal static bool UploadConsultationData(IDeviceService deviceService,
            WingInterfaceLibrary.LiveConsultation.UploadConsultationDataRequest uploadConsultationDataRequest)
        {
            try
            {
                // The info line is prefixed IRemedicalService even though the call goes to the
                // device service, so that is the prefix to search for in the log. The error lines
                // use the UploadConsultationDataAsync name.
                Logger.WriteLineInfo("IRemedicalService UploadConsultationData:" +
                    System.Text.Json.JsonSerializer.Serialize(uploadConsultationDataRequest));
                var future = deviceService.UploadConsultationDataAsync(uploadConsultationDataRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"UploadConsultationDataAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"UploadConsultationDataAsync Error,ErrorMsg:{ex}");
            }

            return false;
        }
        #endregion
        #endregion
        #region ILiveConsultationService
        /// <summary>
        /// 直播间远程同意连接
        /// </summary>
        /// <param name="liveConsultationService"></param>
        /// <param name="controlDeviceResponseRequest"></param>
        /// <returns></returns>
        internal static bool AcceptRemoteConnnectionInLiveConsultationService(ILiveConsultationService liveConsultationService,
            ControlDeviceResponseRequest controlDeviceResponseRequest)
        {
            // Same acceptance as the device-service wrapper, but routed to
            // ILiveConsultationService with the same request type. The server's bool is returned,
            // or false after either catch.
            try
            {
                Logger.WriteLineInfo("ILiveConsultationService AcceptRemoteConnnectionAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(controlDeviceResponseRequest));
                var future = liveConsultationService.AcceptRemoteConnnectionAsync(controlDeviceResponseRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"AcceptRemoteConnnectionInLiveConsultationService Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"AcceptRemoteConnnectionInLiveConsultationService Error,ErrorMsg:{ex}");
            }

            return false;
        }

        /// <summary>
        ///  Common实时问诊 心跳
        /// </summary>
        /// <param name="liveConsultationHeartRateRequest"></param>
        internal static Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo HeartRate(ILiveConsultationService liveConsultationService,
          LiveConsultationHeartRateRequest liveConsultationHeartRateRequest)
        {
            // Live consultation heartbeat that reports through a ResultInfo instead of a bool: 0
            // on success, -2 when the reply is missing or names another consultation, the server's
            // code on an RPC error, -3 for a JSON error, and -1 otherwise.
            try
            {
                var resultInfo = liveConsultationService.HeartRateAsync(liveConsultationHeartRateRequest).GetAwaiter().GetResult();
                // A reply counts as success only if it is non-null and echoes the request's
                // consultation code. Example: request code "A" with reply "A" gives (true, 0),
                // while reply "B" falls through, logs both codes and gives (false, -2).
                if (resultInfo != null && liveConsultationHeartRateRequest.ConsultationCode == resultInfo.ConsultationCode)
                {
                    return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(true, 0);
                }

                Logger.WriteLineError($"LiveConsultation HeartRateAsync Error," +
                    $"ConsultationCode:{liveConsultationHeartRateRequest?.ConsultationCode}," +
                    $"Result.ConsultationCode:{resultInfo?.ConsultationCode} ");
                // -2 separates a reply that arrived but did not match from the exception cases
                // below. The log line above prints both codes, and the null-conditional reads let
                // it print even when the reply is null.
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(false, -2);
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"LiveConsultation HeartRateAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
                // The server's error code is handed to the caller unchanged, so it must not
                // collide with the local codes -1, -2 and -3 for callers to tell them apart.
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(false, ex.ErrorCode);
            }
            catch (System.Text.Json.JsonException)
            {
                Logger.WriteLineError($"LiveConsultation HeartRateAsync JsonException");
                // -3 reports a System.Text.Json.JsonException from the call. Only a fixed message
                // is logged, without the exception text.
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(false, -3);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LiveConsultation HeartRateAsync Error:{ex}");
                // -1 covers every other exception, which is logged in full. The catches are
                // ordered from most to least specific, as C# requires.
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(false, -1);
            }
        }

        /// <summary>
        /// Common实时问诊 接诊
        /// </summary>
        /// <param name="acceptLiveConsultationRequest"></param>
        internal static AcceptLiveConsultationResult AcceptLiveConsultation(ILiveConsultationService liveConsultationService,
          AcceptLiveConsultationRequest acceptLiveConsultationRequest, out int errorCode)
        {
            // Returns the acceptance result and sets errorCode through the out parameter. The
            // server's code is set on an RPC failure, and -1 is set on any other failure.
            try
            {
                Logger.WriteLineInfo("ILiveConsultationService AcceptLiveConsultationAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(acceptLiveConsultationRequest));
                // An out parameter must be assigned on every path that returns, so it is set
                // before the call. After a successful call the caller still receives -1 alongside
                // a non-null result, so the result, not the code, shows success.
                errorCode = -1;
                var future = liveConsultationService.AcceptLiveConsultationAsync(acceptLiveConsultationRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"AcceptLiveConsultation Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
                // On an RPC failure the out value becomes the server's error code, and the method
                // then returns null from the end of the method.
                errorCode = ex.ErrorCode;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"AcceptLiveConsultation Error,ErrorMsg:{ex}");
                errorCode = -1;
            }

            // Null is returned only after a catch has set errorCode, so a null result always comes
            // with the code of the failure that caused it.
            return null;
        }
        /// <summary>
        /// Common实时问诊 发起问诊
        /// </summary>
        internal static InitiateLiveConsultationResult InitiateLiveConsultation(ILiveConsultationService liveConsultationService,
            InitiateLiveConsultationRequest initiateLiveConsultationRequest, out int errorCode)
        {
            // Follows the acceptance pattern: errorCode is preset to -1 before the call,
            // overwritten with the server's code on an RPC failure, and null is returned after any
            // failure.
            try
            {
                Logger.WriteLineInfo("ILiveConsultationService InitiateLiveConsultation:" +
                    System.Text.Json.JsonSerializer.Serialize(initiateLiveConsultationRequest));
                errorCode = -1;
                var future = liveConsultationService.InitiateLiveConsultationAsync(initiateLiveConsultationRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"InitiateLiveConsultation Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
                errorCode = ex.ErrorCode;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"InitiateLiveConsultation Error,ErrorMsg:{ex}");
                errorCode = -1;
            }
            return null;
        }

        /// <summary>
        /// Common实时问诊 加入问诊
        /// </summary>
        internal static JoinLiveConsultationResult JoinInLiveConsultation(ILiveConsultationService liveConsultationService,
            JoinLiveConsultationRequest joinLiveConsultationRequest, out int errorCode)
        {
            // Join counterpart of the initiate wrapper, with the same out-code contract. The
            // request is logged first, then the result is returned, or null with errorCode set.
            try
            {
                Logger.WriteLineInfo("ILiveConsultationService JoinInLiveConsultation:" +
                    System.Text.Json.JsonSerializer.Serialize(joinLiveConsultationRequest));
                errorCode = -1;
                var future = liveConsultationService.JoinInLiveConsultationAsync(joinLiveConsultationRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"JoinInLiveConsultation Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
                errorCode = ex.ErrorCode;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"JoinInLiveConsultation Error,ErrorMsg:{ex}");
                errorCode = -1;
            }
            return null;
        }
        /// <summary>
        /// Common实时问诊 离开问诊
        /// </summary>
        internal static LeaveLiveConsultationResult LeaveLiveConsultation(ILiveConsultationService liveConsultationService,
            LeaveLiveConsultationRequest leaveLiveConsultationRequest)
        {
            // Unlike the accept, initiate and join wrappers there is no out code, so a failure
            // appears to callers only as a null result.
            try
            {
                Logger.WriteLineInfo("ILiveConsultationService LeaveLiveConsultationAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(leaveLiveConsultationRequest));
                var future = liveConsultationService.LeaveLiveConsultationAsync(leaveLiveConsultationRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"LeaveLiveConsultation Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LeaveLiveConsultation Error,ErrorMsg:{ex}");
            }
            return null;
        }

        /// <summary>
        /// 视频问诊查询问诊单详情
        /// </summary>
        internal static ConsultationDetailDTO FindConsultationDetail(ILiveConsultationService liveConsultationService, FindConsultationDetailRequest findConsultationDetailRequest)
        {
            // The log lines use the request type name FindConsultationDetailRequest rather than
            // the proxy method name. The consultation detail is returned, or null on failure.
            try
            {
                Logger.WriteLineInfo("ILiveConsultationService FindConsultationDetailRequest:" +
                    System.Text.Json.JsonSerializer.Serialize(findConsultationDetailRequest));
                var future = liveConsultationService.FindConsultationDetailAsync(findConsultationDetailRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"FindConsultationDetailRequest Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"FindConsultationDetailRequest Error,ErrorMsg:{ex}");
            }
            return null;
        }

        /// <summary>
        /// 设备加入Common实时问诊
        /// </summary>
        internal static LiveConsultationMember DeviceJoinInLiveConsultation(ILiveConsultationService liveConsultationService,
            JoinLiveConsultationRequest joinLiveConsultationRequest)
        {
            // Takes the same JoinLiveConsultationRequest as JoinInLiveConsultation but calls the
            // device-specific proxy method and returns a LiveConsultationMember. There is no out
            // code; failure gives null.
            try
            {
                Logger.WriteLineInfo("ILiveConsultationService DeviceJoinInLiveConsultationAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(joinLiveConsultationRequest));
                var future = liveConsultationService.DeviceJoinInLiveConsultationAsync(joinLiveConsultationRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"DeviceJoinInLiveConsultationAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"DeviceJoinInLiveConsultationAsync Error,ErrorMsg:{ex}");
            }

            return null;
        }
        #endregion
        #region IRemedicalService
        /// <summary>
        /// 创建检查记录
        /// </summary>
        /// <param name="createExaminfoRequest"></param>
        internal static WingInterfaceLibrary.Result.Examine.CreateExaminfoResult CreateExamInfo(IRemedicalService remedicalService,
          CreateExaminfoRequest createExaminfoRequest)
        {
            // Returns the creation result for the exam record, or null when the call throws.
            // Callers receive no error code from this wrapper.
            try
            {
                Logger.WriteLineInfo("IRemedicalService CreateExamInfoAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(createExaminfoRequest));
                var future = remedicalService.CreateExamInfoAsync(createExaminfoRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"CreateExamInfoAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"CreateExamInfoAsync Error,ErrorMsg:{ex}");
            }

            return null;
        }

        /// <summary>
        /// 上传记录数据
        /// </summary>
        /// <param name="uploadExamDataRequest"></param>
        internal static Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo UploadExamData(IRemedicalService remedicalService,
          UploadExamDataRequest uploadExamDataRequest)
        {
            // Wraps the server's bool in a ResultInfo. Example: a server reply of false gives
            // (false, 0), an RPC error with code 2003 gives (false, 2003), and any other exception
            // gives (false, -1). So code 0 means the call completed, not that the upload was
            // accepted.
            try
            {
                Logger.WriteLineInfo("IRemedicalService UploadExamDataAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(uploadExamDataRequest));
                var future = remedicalService.UploadExamDataAsync(uploadExamDataRequest).GetAwaiter();
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(future.GetResult(), 0);
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"UploadExamDataAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(false, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"UploadExamDataAsync Error,ErrorMsg:{ex}");
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(false, -1);
            }
        }

        /// <summary>
        /// 检查结束(Device端主动结束)
        /// </summary>
        internal static bool DeviceFinishExam(IRemedicalService remedicalService, DeviceFinishExamRequest deviceFinishExamRequest)
        {
            // Returns the server's bool for the device-side exam finish, or false after either
            // catch. A false result does not say whether the server declined or the call failed.
            try
            {
                Logger.WriteLineInfo("IRemedicalService DeviceFinishExamAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(deviceFinishExamRequest));
                var future = remedicalService.DeviceFinishExamAsync(deviceFinishExamRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"DeviceFinishExamAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"DeviceFinishExamAsync Error,ErrorMsg:{ex}");
            }
            return false;
        }

        /// <summary>
        /// 分页条件查询检查记录列表
        /// </summary>
        internal static WingInterfaceLibrary.Result.PageResult<WingInterfaceLibrary.Result.Examine.QueryExamInfoResult> QueryExamList(IRemedicalService remedicalService,
            WingInterfaceLibrary.Request.Examine.QueryExamListRequest queryExamListRequest)
        {
            // Returns one page of exam records as the server's PageResult, or null on failure.
            // Callers must check for null before reading the page contents.
            try
            {
                Logger.WriteLineInfo("IRemedicalService QueryExamListAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(queryExamListRequest));
                var future = remedicalService.QueryExamListAsync(queryExamListRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"QueryExamListAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"QueryExamListAsync Error,ErrorMsg:{ex}");
            }
            return null;
        }

        /// <summary>
        /// 查询检查记录信息
        /// </summary>
        /// <param name="queryExamInfoRequest"></param>
        internal static WingInterfaceLibrary.Result.Examine.QueryExamInfoResult QueryExamInfo(IRemedicalService remedicalService,
            WingInterfaceLibrary.Request.Examine.QueryExamInfoRequest queryExamInfoRequest)
        {
            // Returns a single exam record result, or null if the call throws. The request type is
            // fully qualified so that it resolves to the Examine namespace.
            try
            {
                Logger.WriteLineInfo("IRemedicalService QueryExamInfoAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(queryExamInfoRequest));
                var future = remedicalService.QueryExamInfoAsync(queryExamInfoRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"QueryExamInfoAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"QueryExamInfoAsync Error,ErrorMsg:{ex}");
            }
            return null;
        }
        #endregion
        #region IOrganizationService
        /// <summary>
        /// 获取录入数据code
        /// </summary>
        /// <param name="tokenRequest"></param>
        internal static string GetCollcetingRecordCode(IRemedicalService remedicalService, TokenRequest tokenRequest)
        {
            // Calls the remedical service despite sitting in the organization group. A failure
            // returns null rather than an empty string, and the error lines carry a
            // LiveConsultation prefix.
            try
            {
                Logger.WriteLineInfo("IRemedicalService GetCollcetingRecordCodeAsync");
                var future = remedicalService.GetCollcetingRecordCodeAsync(tokenRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"LiveConsultation GetCollcetingRecordCodeAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LiveConsultation GetCollcetingRecordCodeAsync Error,ErrorMsg:{ex}");
            }
            return null;
        }

        /// <summary>
        /// 获取Organization配置信息
        /// </summary>
        /// <param name="getUserOrganizationSettingRequest"></param>
        internal static WingInterfaceLibrary.Result.Organization.OrganizationSettingResult GetOrganizationSetting(IRemedicalService remedicalService, GetUserOrganizationSettingRequest getUserOrganizationSettingRequest)
        {
            // Fetches the organization settings through the remedical service proxy and returns
            // them, or null on failure. The request is serialized into the info log first.
            try
            {
                Logger.WriteLineInfo("IRemedicalService GetOrganizationSettingAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(getUserOrganizationSettingRequest));
                var future = remedicalService.GetOrganizationSettingAsync(getUserOrganizationSettingRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"LiveConsultation GetOrganizationSettingAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LiveConsultation GetOrganizationSettingAsync Error,ErrorMsg:{ex}");
            }
            return null;
        }

        #endregion
        #region IAlsarenServerService
        /// <summary>
        /// 获取服务器列表数据
        /// </summary>
        /// <returns></returns>
        internal static List<ServerInfoDTO> GetServerInfoList(IAlsarenServerService alsarenServerService, QueryServerInfoRequest queryServerInfoRequest)
        {
            // Returns the server list. The request is not logged, and a failure returns a new
            // empty list, so an empty result may mean either no servers or a failed call.
            try
            {
                Logger.WriteLineInfo("IAlsarenServerService GetServerInfoListAsync");
                var future = alsarenServerService.GetServerInfoListAsync(queryServerInfoRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetServerInfoListAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetServerInfoListAsync Error,ErrorMsg:{ex}");
            }

            return new List<ServerInfoDTO>();
        }

        /// <summary>
        /// Echo操作
        /// </summary>
        /// <returns></returns>
        internal static EchoResult Echo(IAlsarenServerService alsarenServerService)
        {
            // Echo writes nothing before the call and returns the server's EchoResult, or null on
            // any failure. The catches log progressively less detail: the RPC code and message,
            // then a fixed HTTP line, then only the exception type.
            try
            {
                var future = alsarenServerService.EchoAsync().GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"EchoAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (System.Net.Http.HttpRequestException)
            {
                // An HttpRequestException is logged with a fixed message and no exception text.
                // This catch must precede the general Exception catch to be reachable.
                Logger.WriteLineError($"EchoAsync Error:HttpRequestException");
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged here, not its message or stack trace,
                // so diagnosing this path needs more than the log line.
                Logger.WriteLineError($"EchoAsync Error,ErrorType is {ex.GetType()}");
            }
            return null;
        }
        #endregion
        #region IStorageService
        /// <summary>
        /// 获取存储服务器配置
        /// </summary>
        /// <param name="storageService"></param>
        /// <param name="fileServiceRequest"></param>
        /// <returns></returns>
        internal static StorageServiceSettingDTO GetAuthorization(IStorageService storageService, FileServiceRequest fileServiceRequest)
        {
            // Returns the storage service setting for the file request, or null if the call
            // throws. The request is serialized into the info log before the call.
            try
            {
                Logger.WriteLineInfo("IStorageService GetAuthorizationAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(fileServiceRequest));
                var future = storageService.GetAuthorizationAsync(fileServiceRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetAuthorizationAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetAuthorizationAsync Error,ErrorMsg:{ex}");
            }
            return null;
        }

        /// <summary>
        /// 获取存储服务器测试地址信息
        /// </summary>
        /// <param name="storageService"></param>
        /// <param name="checkStorageRequest"></param>
        /// <returns></returns>
        internal static StorageServiceSettingDTO GetStorageTestUrl(IStorageService storageService, CheckStorageRequest checkStorageRequest)
        {
            // Returns the storage test setting, of the same DTO type as the authorization call, or
            // null on failure. The log lines use GetStorageTestUrl without the Async suffix.
            try
            {
                Logger.WriteLineInfo("IStorageService GetStorageTestUrlAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(checkStorageRequest));
                var future = storageService.GetStorageTestUrlAsync(checkStorageRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetStorageTestUrl Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetStorageTestUrl Error,ErrorMsg:{ex}");
            }

            return null;
        }
        #endregion

        #region IUpgradeService
        /// <summary>
        /// 获取设备的升级信息
        /// </summary>
        /// <param name="upgradeService"></param>
        /// <param name="getUpgradeInfoRequest"></param>
        /// <returns></returns>
        internal static GetUpgradeInfoResult GetUpgradeInfo(IUpgradeService upgradeService, GetUpgradeInfoRequest getUpgradeInfoRequest)
        {
            // Returns the upgrade info result for the device request, or null when the call
            // throws. Callers must treat null as "no information" and cannot tell a failure from
            // an empty reply.
            try
            {
                Logger.WriteLineInfo("IUpgradeService GetUpgradeInfoAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(getUpgradeInfoRequest));
                var future = upgradeService.GetUpgradeInfoAsync(getUpgradeInfoRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetUpgradeInfoAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetUpgradeInfoAsync Error,ErrorMsg:{ex}");
            }

            return null;
        }
        #endregion

        #region IEducationService
        /// <summary>
        /// 直播间心跳
        /// </summary>
        /// <param name="educationService"></param>
        /// <param name="liveHeartRateRequest"></param>
        /// <returns></returns>
        internal static Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo HeartRate(IEducationService educationService,
            LiveHeartRateRequest liveHeartRateRequest)
        {
            // Same ResultInfo codes as the live-consultation heartbeat (0, -2, server code, -3,
            // -1), but with a weaker success test on the reply.
            try
            {
                var resultInfo = educationService.HeartRateAsync(liveHeartRateRequest).GetAwaiter().GetResult();
                // Any non-null reply is a success: unlike the consultation heartbeat, the returned
                // LiveCode is not compared with the request's. Only a null reply leads to the -2
                // path below.
                if (resultInfo != null)
                {
                    return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(true, 0);
                }

                Logger.WriteLineError($"EducationService HeartRateAsync Error," +
                    $"LiveCode:{liveHeartRateRequest?.LiveCode}," +
                    $"Result.LiveCode:{resultInfo?.LiveCode} ");
                // Reached only when the reply is null, so the logged Result.LiveCode is always
                // empty here. The caller receives (false, -2).
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(false, -2);
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"EducationService HeartRateAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(false, ex.ErrorCode);
            }
            catch (System.Text.Json.JsonException)
            {
                Logger.WriteLineError($"EducationService HeartRateAsync JsonException");
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(false, -3);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"EducationService HeartRateAsync Error:{ex}");
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(false, -1);
            }
        }
        #endregion

        /// <summary>
        /// 根据代理商Code获取代理商信息
        /// </summary>
        /// <param name="organizationService"></param>
        /// <param name="getOrganizationByCodeRequest"></param>
        /// <returns></returns>
        internal static WingInterfaceLibrary.DTO.Organization.OrganizationDTO GetOrganizationByCode(IOrganizationService organizationService, WingInterfaceLibrary.Request.User.GetOrganizationByCodeRequest getOrganizationByCodeRequest)
        {
            // Sits outside any region but follows the same pattern. The organization DTO is
            // returned, or null on failure, and the error lines carry a LiveConsultation prefix.
            try
            {
                Logger.WriteLineInfo("IOrganizationService GetOrganizationByCodeAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(getOrganizationByCodeRequest));
                var future = organizationService.GetOrganizationByCodeAsync(getOrganizationByCodeRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"LiveConsultation GetOrganizationByCodeAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LiveConsultation GetOrganizationByCodeAsync Error,ErrorMsg:{ex}");
            }
            return null;
        }

        #region ILanguageService

        /// <summary>
        /// 获取Language配置信息
        /// </summary>
        /// <param name="tokenRequest"></param>
        internal static WingInterfaceLibrary.Result.Languge.ServerSettingResult GetServerSetting(IOrganizationService organizationService,
            TokenRequest tokenRequest)
        {
            // Calls the organization service proxy despite the region label. Only the method name
            // is logged, and null is returned on any failure.
            try
            {
                Logger.WriteLineInfo("IOrganizationService GetServerSettingAsync");
                var future = organizationService.GetServerSettingAsync(tokenRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"LiveConsultation GetServerSettingAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LiveConsultation GetServerSettingAsync Error,ErrorMsg:{ex}");
            }
            return null;
        }
        #endregion

        #region IUserService
        /// <summary>
        /// 获取用户信息
        /// </summary>
        /// <param name="userService"></param>
        /// <param name="getUserInfoRequest"></param>
        /// <returns></returns>
        internal static UserDTO GetUserInfo(IUserService userService, WingInterfaceLibrary.Request.User.GetUserInfoRequest getUserInfoRequest)
        {
            // Returns the user DTO for the request, or null if the call throws. The request is
            // fully qualified to the User namespace and serialized into the info log.
            try
            {
                Logger.WriteLineInfo("IUserService GetUserInfoAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(getUserInfoRequest));
                var future = userService.GetUserInfoAsync(getUserInfoRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetUserInfoAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetUserInfoAsync Error,ErrorMsg:{ex}");
            }

            return null;
        }

        #endregion

        #region 案例库
        /// <summary>
        /// 获取套餐卡
        /// </summary>
        /// <param name="userService"></param>
        /// <param name="getPackageByUniquedCodeRequest"></param>
        /// <returns></returns>
        internal static PackagesDTO GetPackageByUniquedCode(IUserService userService, WingInterfaceLibrary.Request.User.GetPackageByUniquedCodeRequest getPackageByUniquedCodeRequest)
        {
            // Returns the package DTO looked up by the request's code, or null after either catch.
            // The whole request is written to the info log first.
            try
            {
                Logger.WriteLineInfo("IUserService GetPackageByUniquedCodeAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(getPackageByUniquedCodeRequest));
                var future = userService.GetPackageByUniquedCodeAsync(getPackageByUniquedCodeRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetPackageByUniquedCodeAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetPackageByUniquedCodeAsync Error,ErrorMsg:{ex}");
            }

            return null;
        }

        #endregion

        #region IReportService
        /// <summary>
        /// 获取设备报告
        /// </summary>
        /// <param name="reportService"></param>
        /// <param name="getDeviceExamReportsRequest"></param>
        /// <returns></returns>
        internal static List<DeviceExamReportDTO> GetDeviceExamReports(IReportService reportService, GetDeviceExamReportsRequest getDeviceExamReportsRequest)
        {
            // Returns the device's exam reports. A failure gives a new empty list, so callers can
            // iterate the result but cannot tell a failure from a device with no reports.
            try
            {
                Logger.WriteLineInfo("IReportService GetDeviceExamReportsAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(getDeviceExamReportsRequest));
                var future = reportService.GetDeviceExamReportsAsync(getDeviceExamReportsRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetDeviceExamReportsAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetDeviceExamReportsAsync Error,ErrorMsg:{ex}");
            }

            return new List<DeviceExamReportDTO>();
        }

        /// <summary>
        /// 保存超声报告
        /// </summary>
        /// <param name="reportService"></param>
        /// <param name="saveUltrasonicReportRequest"></param>
        /// <returns></returns>
        internal static Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo SaveUltrasonicReport(IReportService reportService, SaveUltrasonicReportRequest saveUltrasonicReportRequest)
        {
            // Only the method name is logged, not the request. The server's bool is wrapped in a
            // ResultInfo with code 0, so a refused save gives (false, 0), an RPC error gives
            // (false, server code), and any other failure gives (false, -1).
            try
            {
                Logger.WriteLineInfo("IReportService SaveUltrasonicReportAsync");
                var future = reportService.SaveUltrasonicReportAsync(saveUltrasonicReportRequest).GetAwaiter();
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(future.GetResult(), 0);
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"SaveUltrasonicReportAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(false, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"SaveUltrasonicReportAsync Error,ErrorMsg:{ex}");
                return new Alsaren.vCloud.Common.FIS.Remedicals.ResultInfo(false, -1);
            }
        }

        #endregion

        #region IResearchEditionService
        /// <summary>
        /// 设备端获取研究版项目列表
        /// </summary>
        /// <param name="researchEditionService"></param>
        /// <param name="getDeviceResearchProjectListRequest"></param>
        /// <returns></returns>
        internal static IList<ResearchProjectBaseDTO> GetDeviceResearchProjectList(IResearchEditionService researchEditionService, GetDeviceResearchProjectListRequest getDeviceResearchProjectListRequest)
        {
            // Returns the research project list as an IList. There is no shared fallback after the
            // try: each catch returns its own empty List, so on failure callers receive an empty
            // collection rather than null.
            try
            {
                Logger.WriteLineInfo("IResearchEditionService GetDeviceResearchProjectListAsync:" +
                    System.Text.Json.JsonSerializer.Serialize(getDeviceResearchProjectListRequest));
                var future = researchEditionService.GetDeviceResearchProjectListAsync(getDeviceResearchProjectListRequest).GetAwaiter();
                return future.GetResult();
            }
            catch (RpcException ex)
            {
                Logger.WriteLineError($"GetDeviceResearchProjectListAsync Error,ErrorCode:{ex.ErrorCode},ErrorMsg:{ex.InternalMessage} ");

                // The empty list is returned right after logging the RPC error. Without this
                // return, the method would fall off the end of the catch, and C# would reject it
                // for not returning a value on every path.
                return new List<ResearchProjectBaseDTO>();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"GetDeviceResearchProjectListAsync Error,ErrorMsg:{ex}");

                return new List<ResearchProjectBaseDTO>();
            }
        }
        #endregion
        #endregion
    }
}
