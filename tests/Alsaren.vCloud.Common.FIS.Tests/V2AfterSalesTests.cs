/*
 * Exercises the V2 terminal's AfterSales and Upgrade features against the shared server, logging
 * on through ServerFixture.ConnectV2 with both features enabled. Connect first pushes a Start
 * session from engineer "eng", so each test begins with a master set. Server notifications are
 * then pushed with PushV2; the device raises MasterChanged or RemoteMaintenanceEvent, which fill
 * _masters and _infos, and the test plays the host by answering through SendMessage. The server
 * records every after-sales request per terminal, and Last<T> reads those records to check what
 * reached the engineer. Files move through the server's HTTP storage and are compared byte for
 * byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Alsaren.vCloud.Common.FIS.AfterSales;
using Alsaren.vCloud.Common.FIS.AfterSales.Model;
using Alsaren.vCloud.Common.FIS.Upgraders;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.AfterSales;
using Alsaren.vCloud.Protocol.Messages.Upgrade;
using WingInterfaceLibrary.DTO.RemoteParameters;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Notifications;
using WingInterfaceLibrary.Notifications.Live;
using WingInterfaceLibrary.Notifications.Remote;
using WingInterfaceLibrary.Request.Device;
using WingInterfaceLibrary.Request.Remote;
using Xunit;
using Type = WingInterfaceLibrary.Enum.NotificationEnum.NotificationTypeEnum;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    /// <summary>
    /// Shares the one ServerFixture of the "server" collection, whose tests xUnit does not run in
    /// parallel with each other.
    /// </summary>
    [Collection("server")]
    public class V2AfterSalesTests
    {
        private readonly ServerFixture _fixture;
        /// <summary>
        /// Each MasterChanged argument in arrival order, with null for a change that clears the
        /// master; xUnit builds a new instance per test, so the list starts empty in each test.
        /// </summary>
        private readonly List<MasterInfo> _masters = new List<MasterInfo>();
        /// <summary>
        /// Each RemoteMaintenanceEvent in arrival order; Raise indexes it by the count taken before
        /// a push.
        /// </summary>
        private readonly List<RemoteMaintenanceInfo> _infos = new List<RemoteMaintenanceInfo>();
        /// <summary>
        /// The current test's terminal name, which Push and Last&lt;T&gt; use to address and filter
        /// the server side.
        /// </summary>
        private string _name;
        private IAfterSalesV2 _afterSales;

        public V2AfterSalesTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>Logs a V2 device on with AfterSales and Upgrade (after-sales heart rate every second); engineer "eng" takes it over.</summary>
        private IvCloudTerminalV2 Connect(string name)
        {
            _name = name;
            _fixture.Server.AddAccount(name, "pw", "After-sales V2");
            // The heart rate is set to 1 second only for this logon and put back to 0 afterwards,
            // since V2Config belongs to the shared server.
            _fixture.Server.V2Config.RemoteControlHeartRateSeconds = 1;
            var terminal = _fixture.ConnectV2(_fixture.V2ConnectionInfo(name, "pw", TerminalFeatureType.AfterSales, TerminalFeatureType.Upgrade));
            _fixture.Server.V2Config.RemoteControlHeartRateSeconds = 0;
            _afterSales = terminal.GetFeature<IAfterSalesV2>(TerminalFeatureType.AfterSales);
            // The handlers are attached before the Start session, so its master change is the
            // first entry and must name "eng".
            _afterSales.MasterChanged += (s, m) => _masters.Add(m);
            _afterSales.RemoteMaintenanceEvent += (s, e) => _infos.Add(e);
            Session(ControlDeviceParameterEnum.Start, 1);
            Assert.Equal("eng", _masters[0].UserId);
            return terminal;
        }

        private void Push(Type type, object notification)
        {
            // Retries PushV2 until it returns true, for at most 10 seconds, and fails the test if
            // it never does.
            Assert.True(ServerFixture.WaitFor(() => _fixture.Server.PushV2(_name, type, notification), 10));
        }

        /// <summary>Pushes ConnectStatusToDevice from "eng" and waits for the master change it brings.</summary>
        private void Session(ControlDeviceParameterEnum controlType, int masterChanges)
        {
            Push(Type.ConnectStatusToDevice, new ConnectStatusToDeviceNotification
            {
                ControlType = controlType, TransactionType = TransactionTypeEnum.AFTER_SALES, ControlUserCode = "eng", ControlUserName = "Engineer"
            });
            // masterChanges is the total count expected after this push, not the number added:
            // Connect passes 1, and the next session in a test passes 2.
            Assert.True(ServerFixture.WaitFor(() => _masters.Count == masterChanges, 10));
        }

        /// <summary>Pushes a maintenance notification and gives the event it raised as "type sender name=value ...".</summary>
        private string Raise(Type type, object notification)
        {
            // Taking the count before the push picks out the first event the push raised, even if
            // more follow.
            var count = _infos.Count;
            Push(type, notification);
            Assert.True(ServerFixture.WaitFor(() => _infos.Count > count, 10));
            return Text(_infos[count]);
        }

        private static string Text(RemoteMaintenanceInfo info)
        {
            // For example, a GetSystemSetting event from "eng" with ActionType Update gives
            // "GetSystemSetting eng ActionType=Update Args=...".
            return $"{info.RemoteMaintenanceType} {info.SenderId} " + string.Join(" ", info.Parameters.Select(p => p.Name + "=" + p.Value));
        }

        /// <summary>
        /// Single fails if the latest event lacks the parameter or carries it twice.
        /// </summary>
        private string Arg(string name) => _infos.Last().Parameters.Single(p => p.Name == name).Value;

        private static T FromXml<T>(string xml) => (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));

        /// <summary>The host hands back the result of a maintenance event (content as UTF-8 XML, as the SDK writes it).</summary>
        private void Answer(RemoteMaintenanceType type, object content)
        {
            // Serializing to a stream writes UTF-8 with an XML declaration; the stream is rewound
            // so the reader gets the whole text.
            var stream = new MemoryStream();
            new XmlSerializer(content.GetType()).Serialize(stream, content);
            stream.Position = 0;
            _afterSales.SendMessage(new TerminalProcessResultRequest { RemoteMaintenanceType = type, Content = new StreamReader(stream).ReadToEnd(), IsSuccess = true });
        }

        /// <summary>The last request of this kind the device sent to its engineer.</summary>
        private T Last<T>() => _fixture.Server.V2AfterSalesReceived.Where(r => r.Terminal == _name).Select(r => r.Request).OfType<T>().LastOrDefault();

        /// <summary>
        /// Unlike the V1 package helper, the caller passes the full path; folders are created first
        /// and the random bytes are returned for later compares.
        /// </summary>
        private byte[] Write(string path, int size)
        {
            var bytes = RandomNumberGenerator.GetBytes(size);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        [Fact]
        public void RemoteSessionSetsAndClearsTheMasterWithHeartRateAndForceDisconnect()
        {
            var terminal = Connect("v2-as-session");
            // Because the heart rate was one second at logon, the device sends heart rate requests
            // tagged AFTER_SALES.
            Assert.True(ServerFixture.WaitFor(() => Last<RemoteConnectHeartRateRequest>()?.TransactionType == TransactionTypeEnum.AFTER_SALES, 10));
            // A Connect session clears the master, so the second entry is null, and the server
            // stores the device's answer with the Connect control type.
            Session(ControlDeviceParameterEnum.Connect, 2);
            Assert.Null(_masters[1]);
            Assert.Equal(ControlDeviceParameterEnum.Connect, _fixture.Server.RemoteConnectionAnswers[_name].ControlType);
            Session(ControlDeviceParameterEnum.Start, 3);
            // Disconnect clears the master as well; a later Start sets it again before
            // ForceDisconnect.
            Session(ControlDeviceParameterEnum.Disconnect, 4);
            Assert.Null(_masters[3]);
            Session(ControlDeviceParameterEnum.Start, 5);
            Assert.Equal("eng", _fixture.Server.RemoteEngineer(_name));
            // ForceDisconnect sends a connect-status request naming "eng", after which the server
            // has no engineer for this device.
            _afterSales.ForceDisconnect();
            Assert.Equal("eng", Last<RemoteConnectStautsRequest>().UserCode);
            Assert.Null(_fixture.Server.RemoteEngineer(_name));
            // With the session gone, the host's answer is not passed on, so no
            // SendResultToClientRequest is recorded.
            Answer(RemoteMaintenanceType.GetSystemSetting, new SystemSettingInfo());
            Assert.Null(Last<SendResultToClientRequest>());
            terminal.Disconnect();
        }

        [Fact]
        public void MaintenanceNotificationsRaiseEventsAndTheHostsAnswersReachTheServer()
        {
            var terminal = Connect("v2-as-maintain");
            ProcessInfo process = null;
            var (patched, restarted) = (false, false);
            _afterSales.ProcessChanged += (s, e) => process = e;
            _afterSales.FISSDKPatchDownloadFinished += (s, e) => patched = true;
            _afterSales.RestartEventForSonopost += (s, e) => restarted = true;
            (int, RemoteDeviceStateEnum, string) Log()
            {
                // Gives the latest log response as (rate, state, file token), so each step is a
                // single tuple compare.
                var r = Last<RemoteLogResponseRequest>();
                return (r.Rate, r.RemoteDeviceState, r.LogFileToken);
            }
            (int, RemoteDeviceStateEnum, string) Patch()
            {
                // Gives the latest patch progress as (progress, state, patch code), in the same
                // form as Log.
                var r = Last<UploadDeviceDownloadPatchProgressToUserRequest>();
                return (r.Progress, r.RemoteDeviceState, r.PatchCode);
            }

            // A probe-application control raises a ProbeApplication event carrying each controlled
            // parameter as Name=Value.
            Assert.Equal("ProbeApplication eng Gain=5", Raise(Type.SetDeviceControlledParameters, new DeviceControlledParametersNotification
            {
                ControlType = ControlDeviceParameterEnum.ApplyProbeApplication, ControlUserCode = "eng",
                Parameters = new List<DeviceControlledParameter> { new DeviceControlledParameter { ParameterName = "Gain", ParameterType = "int", ParameterValue = "5" } }
            }));
            Answer(RemoteMaintenanceType.ProbeApplication, new ProbeApplicationInfo { ActiveProbe = "C5-2", ActiveApplication = "Abdomen" });
            // Answering the probe application raises an ExecuteApi event with no push, having an
            // empty path and int.MaxValue args, so the last event is read directly.
            Assert.Equal($"ExecuteApi eng Path= Args={int.MaxValue} Loops=0", Text(_infos.Last()));
            Answer(RemoteMaintenanceType.ExecuteApi, new ApiInfo { Description = "Freeze", CanExecute = true });
            // Answering that ExecuteApi sends a single control request holding both answers: the
            // probe from the first and the API description from the second.
            var control = Last<SendControlParameterByDeviceRequest>();
            Assert.Equal(("C5-2", "Freeze"), (control.ProbeApplication.ActiveProbe, control.Parameter.Description));

            // Stores a settings JSON with one page, one group and a bool item Beep set to true,
            // and returns the code the command notification refers to.
            var code = _fixture.Server.KeepSettingResult("{\"SelectedListPageKey\":\"p\",\"ListPages\":[{\"Key\":\"p\",\"Name\":\"Page\",\"Groups\":[{\"Key\":\"g\"," +
                "\"Name\":\"Group\",\"Items\":[{\"Key\":\"Beep\",\"Name\":\"Beep\",\"Value\":true}]}]}]}");
            Assert.StartsWith("GetSystemSetting eng ActionType=Update Args=<?xml", Raise(Type.SendCommandToDevice, new SendCommandToDeviceNotification { ActionType = "Update", ResultCode = code }));
            // The event's Args holds the settings as XML, and IsNewServer is "true" for this V2
            // server.
            Assert.Equal("true", Arg("IsNewServer"));
            var settings = FromXml<SystemSettingInfo>(Arg("Args"));
            var beep = (BoolParameterInfo)settings.ListPages.Single().Groups.Single().Items.Single();
            Assert.True(beep.Value);
            // Turning Beep off and answering sends the settings back as JSON, which must carry the
            // changed value.
            beep.Value = false;
            Answer(RemoteMaintenanceType.GetSystemSetting, settings);
            Assert.Contains("{\"Value\":false,\"Key\":\"Beep\"", Last<SendResultToClientRequest>().Settings);

            // The settings the server returns for this device during the probe-setting push; the
            // device hands them to the host as XML in Args.
            _fixture.Server.ProbeApplicationSettings[_name] = new ProbeApplicationSettingInfoDTO
            {
                ActiveProbe = "C5-2", ActiveApplication = "Abdomen", MaxNumberForApplication = 8, Probes = new List<ProbeSettingInfoDTO>
                { new ProbeSettingInfoDTO { Name = "C5-2", Applications = new List<ApplicationSettingInfoDTO> { new ApplicationSettingInfoDTO { Id = "a1", Name = "Abdomen" } } } }
            };
            Assert.StartsWith("ProbeApplicationSetting eng ActionType=Update Args=<?xml", Raise(Type.ApplyProbeApplicationSetting,
                new ApplyProbeApplicationSettingNotification { ControlType = ControlDeviceParameterEnum.ApplyProbeApplicationSetting }));
            var probes = FromXml<ProbeApplicationSettingInfo>(Arg("Args"));
            Assert.Equal("Abdomen", probes.Probes.Single().Applications.Single().Name);
            // MaxNumberForApplication goes from 8 to 6 in the answer, and the server's stored
            // settings must show 6 once the result request is recorded.
            probes.MaxNumberForApplication = 6;
            Answer(RemoteMaintenanceType.ProbeApplicationSetting, probes);
            Assert.Equal(ControlDeviceParameterEnum.ApplyProbeApplicationSetting, Last<ProbeApplicationSettingResultRequest>().ControlType);
            Assert.Equal(6, _fixture.Server.ProbeApplicationSettings[_name].MaxNumberForApplication);

            // The printer request's enum value becomes the ActionType; the answer is uploaded as a
            // printer list with state Passed.
            Assert.Equal("DevicePrinterSetting eng ActionType=GetInstalledPrinters", Raise(Type.PrinterRequestToDevice,
                new DevicePrinterRequestNotification { SetPrinterEnum = DevicePrinterEnum.GetInstalledPrinters }));
            Answer(RemoteMaintenanceType.DevicePrinterSetting, new PrinterSettingInfo { Printers = new List<PrinterInfo> { new PrinterInfo { Name = "HP", PageSize = "A4" } } });
            var printers = Last<UploadDevicePrinterRequest>();
            Assert.Equal(("HP", "A4", DevicePrinterEnum.GetInstalledPrinters, RemoteDeviceStateEnum.Passed),
                (printers.DevicePrinterList.Single().Name, printers.DevicePrinterList.Single().PageSize, printers.SetPrinterEnum, printers.RemoteDeviceState));

            var start = new DateTime(2024, 3, 1, 8, 0, 0);
            var getLog = new GetRemoteLogToDeviceNotification { StartTime = start, EndTime = start.AddHours(2) };
            // The window is two hours, and the event shows both ends in the yyyy-MM-dd HH:mm:ss
            // form.
            Assert.Equal("LogAnalysis eng BeginTime=2024-03-01 08:00:00 EndTime=2024-03-01 10:00:00", Raise(Type.GetRemoteLogToDevice, getLog));
            var log = Path.Combine(_fixture.WorkFolder, "v2-device.log");
            File.WriteAllText(log, "log lines");
            // The storage URL returned by UploadFile serves as the file token in the log responses
            // below.
            var token = _afterSales.UploadFile(log);
            // A Processing result at Percent 0.5 is sent as rate 50 with state
            // DownloadCompletedAndInstalling and no file token yet.
            _afterSales.SendMessage(new ProcessReslut { RunTaskStatus = TaskStatus.Processing, Percent = 0.5 });
            Assert.Equal((50, RemoteDeviceStateEnum.DownloadCompletedAndInstalling, (string)null), Log());
            // CancelLogDownload makes the device raise ProcessChanged with Canceled; the host's
            // cancel result then goes out as rate 0, CancelledByUser, with the token.
            Push(Type.CancelLogDownload, new CancelLogDownloadNotification());
            Assert.True(ServerFixture.WaitFor(() => process?.Status == ProgressStatus.Canceled, 10));
            _afterSales.SendMessage(new ProcessReslut { Detail = DetailType.UserCancelledPrinterDriver, FileToken = token });
            Assert.Equal((0, RemoteDeviceStateEnum.CancelledByUser, token), Log());
            // A new log request starts another round, and a Completed result with the token goes
            // out as rate 100, Passed.
            Raise(Type.GetRemoteLogToDevice, getLog);
            _afterSales.SendMessage(new ProcessReslut { RunTaskStatus = TaskStatus.Completed, FileToken = token });
            Assert.Equal((100, RemoteDeviceStateEnum.Passed, token), Log());
            // The token's last segment names the stored file, which must hold the uploaded text.
            Assert.Equal("log lines", System.Text.Encoding.UTF8.GetString(_fixture.Server.Http.ReadStorage(token.Substring(token.LastIndexOf('/') + 1))));

            // The patch zip is written straight into the server's storage folder so that its
            // storage URL can go in the push.
            var patch = Write(Path.Combine(_fixture.Server.DataFolder, "storage", "v2-sdk-patch.zip"), 2000);
            var url = _fixture.Server.Http.StorageUrl("v2-sdk-patch.zip");
            // The event's FileToken is the file URL behind the 1!U$ prefix that GetFile takes, and
            // PatchType comes from the notification's DeviceType.
            Assert.Equal($"DevicePatch eng FileToken=1!U${url} PatchName=sdk.zip PatchType=FISSDK", Raise(Type.PushDevicePatchToDevice, new PushDevicePatchToDeviceNotification
            {
                PushEnum = PushDevicePatchEnum.PushPatchToDevice, PatchCode = "P1", DeviceType = "FISSDK", PatchName = "sdk.zip",
                DeviceFileInfoList = new List<UploadFileInfo> { new UploadFileInfo { FileUrl = url } }
            }));
            var unpacked = Path.Combine(_fixture.WorkFolder, "v2-sdk-patch", "sdk.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(unpacked));
            _afterSales.GetFile(Arg("FileToken"), unpacked);
            // Patch progress is scaled like log progress, so 0.4 becomes 40, tagged with the patch
            // code P1.
            _afterSales.SendMessage(new ProcessReslut { RunTaskStatus = TaskStatus.Processing, Percent = 0.4 });
            Assert.Equal((40, RemoteDeviceStateEnum.DownloadCompletedAndInstalling, "P1"), Patch());
            // For a patch, the Completed result's FileToken is the folder holding the downloaded
            // file; after it, sdk.dll must sit in FISPackage under this device's FIS folder and
            // FISSDKPatchDownloadFinished must have fired.
            _afterSales.SendMessage(new ProcessReslut { RunTaskStatus = TaskStatus.Completed, FileToken = Path.GetDirectoryName(unpacked) });
            Assert.Equal((100, RemoteDeviceStateEnum.Passed, "P1"), Patch());
            Assert.True(patched);
            Assert.Equal(patch, File.ReadAllBytes(Path.Combine(_fixture.WorkFolder, "fis-" + _name, "FISPackage", "sdk.dll")));

            // IsSonopost is process-wide, so it is turned on only for the restart push and
            // restored in finally.
            var sonopost = CommonParameter.Instance.IsSonopost;
            try
            {
                CommonParameter.Instance.IsSonopost = true;
                Push(Type.RestartDevice, new RestartDeviceNotification());
                Assert.True(ServerFixture.WaitFor(() => restarted, 10));
            }
            finally
            {
                CommonParameter.Instance.IsSonopost = sonopost;
            }
            // The restart also ends the session: a connect-status request names "eng", and the
            // server is left with no engineer for this device.
            Assert.Equal("eng", Last<RemoteConnectStautsRequest>().UserCode);
            Assert.Null(_fixture.Server.RemoteEngineer(_name));
            terminal.Disconnect();
        }

        [Fact]
        public void UploadsAFileAndBringsFilesBack()
        {
            var terminal = Connect("v2-as-files");
            var folder = Path.Combine(_fixture.WorkFolder, "v2-as-files");
            var bytes = Write(Path.Combine(folder, "log.zip"), 3000);
            var url = _afterSales.UploadFile(Path.Combine(folder, "log.zip"));
            // The returned URL's last segment names the file in the server's storage.
            Assert.Equal(bytes, _fixture.Server.Http.ReadStorage(url.Substring(url.LastIndexOf('/') + 1)));
            _afterSales.GetFile("1!U$" + url, Path.Combine(folder, "back.zip"));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "back.zip")));

            var parts = new List<string>();
            // Splits the 3000 bytes into three 1000-byte parts, each uploaded with a token of the
            // form index-1!U$url; Insert(0) leaves the list in reverse order, yet the joined file
            // must equal the original.
            for (var i = 0; i < 3; i++)
            {
                File.WriteAllBytes(Path.Combine(folder, "part" + i), bytes[(i * 1000)..((i + 1) * 1000)]);
                parts.Insert(0, $"{i}-1!U$" + _afterSales.UploadFile(Path.Combine(folder, "part" + i)));
            }
            var progress = new List<double>();
            _afterSales.GetLargeFile(parts, Path.Combine(folder, "joined.zip"), progress.Add);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "joined.zip")));
            Assert.Equal(1.0, progress.Last());
            // Once the join is done, the folder must hold no file whose name is one character and
            // then a dash.
            Assert.Empty(Directory.GetFiles(folder, "?-*"));
            terminal.Disconnect();
        }

        [Fact]
        public void OffersAndDownloadsUpgradesAndTheMachinesPackage()
        {
            // U50 has versions 2.1.0 and 1.5.0, Patch has 1.0.1, and US-9 has a machine package,
            // all written before logon.
            var bytes = Write(Path.Combine(_fixture.Server.DataFolder, "upgrades/Linux/U50/2.1.0/setup.bin"), 150000);
            Write(Path.Combine(_fixture.Server.DataFolder, "upgrades/Linux/U50/1.5.0/old.bin"), 10);
            Write(Path.Combine(_fixture.Server.DataFolder, "upgrades/Linux/Patch/1.0.1/fis.patch"), 10);
            var package = Write(Path.Combine(_fixture.Server.DataFolder, "packages/US-9/3.0.2/machine.pkg"), 5000);
            var terminal = Connect("v2-upgrade");
            var upgraders = terminal.GetFeature<IUpgradersV2>(TerminalFeatureType.Upgrade);
            Assert.Equal("", upgraders.IsHasNewPackage(UpgradePlatform.Linux, UpgradeType.U50, "2.1.0").UpgradeUrl);
            // An FIS query at version 1.0.0 must be offered a package.
            Assert.NotEqual("", upgraders.IsHasNewPackage(UpgradePlatform.Linux, UpgradeType.FIS, "1.0.0").UpgradeUrl);
            var info = upgraders.IsHasNewPackage(UpgradePlatform.Linux, UpgradeType.U50, "2.0.0");
            var progress = new List<double>();
            upgraders.DownloadPackage(Path.Combine(_fixture.WorkFolder, "v2-setup.bin"), info, progress.Add);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_fixture.WorkFolder, "v2-setup.bin")));
            Assert.Equal(1.0, progress.Last());

            var latest = upgraders.GetUltrasoundMachineLatestPackageInfo("US-9", "127.0.0.1");
            // UniqueCode must equal the device mode that was asked for, and an unknown mode gives
            // null.
            Assert.Equal(("machine.pkg", "3.0.2", 5000L, "US-9"), (latest.PackageName, latest.Version, latest.PackageSize, latest.UniqueCode));
            upgraders.DownloadPackage(latest.PackageToken, Path.Combine(_fixture.WorkFolder, "v2-machine.pkg"));
            Assert.Equal(package, File.ReadAllBytes(Path.Combine(_fixture.WorkFolder, "v2-machine.pkg")));
            Assert.Null(upgraders.GetUltrasoundMachineLatestPackageInfo("US-none", "127.0.0.1"));
            terminal.Disconnect();
        }
    }
}
