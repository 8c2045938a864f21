// The stand-in server's answers to the V2 after-sales feature (the engineer's side of a remote-maintenance session) and to the
// V2 upgrade feature. A device is held by the engineer whose remote connection it accepted (its last answer was Start, see
// V2Terminal.cs) until it ends the session itself (DisconnectRemoteControl); what it sends to the engineer is kept in order and
// answered true when it goes to that engineer. Settings travel under result codes: the engineer's for GetResultFromServerAsync,
// the device's from SendResultToClientAsync. Packages come from the data folder as for V1 (V1UpgradeLogTeaching.cs):
// upgrades/<platform>/<source type: U50 or Patch>/<version>/<file> and packages/<unique code>/<version>/<file>, through storage.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using WingInterfaceLibrary.DTO.Package;
using WingInterfaceLibrary.DTO.RemoteParameters;
using WingInterfaceLibrary.DTO.Storage;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.Request;
using WingInterfaceLibrary.Request.Device;
using WingInterfaceLibrary.Request.Remote;
using WingInterfaceLibrary.Request.Storage;
using WingInterfaceLibrary.Request.Upgrade;
using WingInterfaceLibrary.Request.User;
using WingInterfaceLibrary.Result.Upgrade;

namespace VCloudServer
{
    public partial class StandInServer
    {
        private readonly ConcurrentDictionary<string, string> _settingResults = new ConcurrentDictionary<string, string>();

        /// <summary>What each V2 device sent to its engineer (heart rates, answers, progress, force disconnects), in order.</summary>
        public ConcurrentQueue<(string Terminal, TokenRequest Request)> V2AfterSalesReceived { get; } = new ConcurrentQueue<(string, TokenRequest)>();

        /// <summary>Each device's probe application settings as the engineer last set them or the device last reported them.</summary>
        public ConcurrentDictionary<string, ProbeApplicationSettingInfoDTO> ProbeApplicationSettings { get; } =
            new ConcurrentDictionary<string, ProbeApplicationSettingInfoDTO>();

        /// <summary>The engineer (user code) holding the device of this account, null when none.</summary>
        public string RemoteEngineer(string terminalName)
        {
            return RemoteConnectionAnswers.TryGetValue(terminalName, out var answer) && answer.ControlType == ControlDeviceParameterEnum.Start ? answer.UserCode : null;
        }

        /// <summary>Keeps system settings (SystemSettingInfoDTO JSON) under a new result code and gives the code.</summary>
        public string KeepSettingResult(string settings)
        {
            var code = Guid.NewGuid().ToString("N");
            _settingResults[code] = settings;
            return code;
        }

        /// <summary>Answers a device's message to its engineer: kept, true when it goes to the engineer holding the device.</summary>
        private void ToEngineer<T>(string method, Func<T, string> userCode, Action<string, T> apply = null) where T : TokenRequest
        {
            Http.Rpc<T>(nameof(IDeviceService), method, request =>
            {
                var name = V2Account(request.Token).Name;
                V2AfterSalesReceived.Enqueue((name, request));
                var held = RemoteEngineer(name) is string engineer && (userCode == null || userCode(request) == engineer);
                if (held)
                {
                    apply?.Invoke(name, request);
                }
                return held;
            });
        }

        partial void AddV2AfterSalesHandlers()
        {
            ToEngineer<RemoteConnectHeartRateRequest>("DeviceRemoteConnectHeartRateAsync", null);
            ToEngineer<RemoteConnectStautsRequest>("DisconnectRemoteControl", r => r.UserCode, (name, r) => RemoteConnectionAnswers[name] =
                new ControlDeviceResponseRequest { ControlType = ControlDeviceParameterEnum.Disconnect, UserCode = r.UserCode, Token = r.Token, LoginSource = r.LoginSource });
            ToEngineer<SendControlParameterByDeviceRequest>("SendControlParameterByDeviceAsync", r => r.ControlUserCode);
            ToEngineer<UploadDevicePrinterRequest>("UploadDevicePrinterAsync", r => r.UserCode);
            ToEngineer<UploadDeviceDownloadPatchProgressToUserRequest>("UploadDeviceDownloadPatchProgressToUserAsync", r => r.UserCode);
            ToEngineer<RemoteLogResponseRequest>("ResponseRemoteLogAsync", r => r.UserCode);
            ToEngineer<DeivceCancelLogDownloadRequest>("DeviceCancelLogDownloadAsync", r => r.UserCode);
            ToEngineer<ProbeApplicationSettingResultRequest>("ResponseProbeApplicationSettingAsync", r => r.UserCode,
                (name, r) => ProbeApplicationSettings[name] = r.ProbeApplicationSetting);
            Http.Rpc<SendResultToClientRequest>(nameof(IDeviceService), "SendResultToClientAsync", request =>
            {
                var name = V2Account(request.Token).Name;
                V2AfterSalesReceived.Enqueue((name, request));
                return RemoteEngineer(name) is string engineer && engineer == request.UserCode ? KeepSettingResult(request.Settings) : "";
            });
            Http.Rpc<GetResultFromServerRequest>(nameof(IDeviceService), "GetResultFromServerAsync", request =>
            {
                V2Account(request.Token);
                return _settingResults.TryGetValue(request.ResultCode ?? "", out var settings)
                    ? JsonSerializer.Serialize(new SendCommandToDeviceRequest { Settings = settings }) : throw new RpcError(-32602, "unknown result code");
            });
            Http.Rpc<GetControlParametersRequest>(nameof(IDeviceService), "GetProbeApplicationSettingAsync",
                request => ProbeApplicationSettings.GetValueOrDefault(V2Account(request.Token).Name));

            Http.Rpc<GetUpgradeInfoRequest>(nameof(IUpgradeService), "GetUpgradeInfoAsync", request =>
            {
                var (version, file) = LatestPackage("upgrades", request.Platform.ToString(), request.SourceType.ToString());
                var newer = file != null && (!Version.TryParse(request.CurrentVersion, out var current) || Version.Parse(version) > current);
                return new GetUpgradeInfoResult
                {
                    NewVersion = version, UpgradeType = newer ? UpgradeTypeEnum.Normal : UpgradeTypeEnum.None, UpgradeSourceUrl = newer ? PublishPackage(file) : ""
                };
            });
            Http.Rpc<GetPackageByUniquedCodeRequest>(nameof(IUserService), "GetPackageByUniquedCodeAsync", request =>
            {
                var (version, file) = LatestPackage("packages", Path.GetFileName(request.UniquedCode ?? ""));
                return file == null ? null : new PackagesDTO
                {
                    Name = Path.GetFileName(file), Version = version, UniquedCode = request.UniquedCode, FileUrl = PublishPackage(file),
                    FileSize = new FileInfo(file).Length, CreateTime = File.GetCreationTime(file), UpdateTime = File.GetLastWriteTime(file)
                };
            });
        }
    }
}
