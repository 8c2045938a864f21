/*
 * Drives the AfterSales feature of a V1 terminal against the shared server. An engineer takes the
 * terminal over, server notifications turn into host events, host results go back as typed
 * requests, and files go up to and come back from the HTTP storage. Each test logs in under its
 * own account name and filters the server's AfterSalesReceived log by that name, because every
 * class in the collection shares one server. Connect comes first in each test: it returns only
 * once the server records the engineer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.FIS.AfterSales;
using Alsaren.vCloud.Common.FIS.AfterSales.Model;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.AfterSales;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    [Collection("server")]
    public class V1AfterSalesTests
    {
        private readonly ServerFixture _fixture;

        public V1AfterSalesTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>Logs a terminal with AfterSales on and lets engineer "eng" take it over.</summary>
        private IAfterSales Connect(string name, out IvCloudTerminal terminal, List<MasterInfo> masters = null)
        {
            _fixture.Server.AddAccount(name, "pw", "After-sales clinic");
            terminal = new vCloudTerminalBuilder().Connect(_fixture.V1ConnectionInfo(name, "pw", null, false, TerminalFeatureType.AfterSales));
            var afterSales = terminal.GetFeature<IAfterSales>(TerminalFeatureType.AfterSales);
            // masters is optional; the null-conditional lets tests without a list ignore
            // MasterChanged.
            afterSales.MasterChanged += (s, m) => masters?.Add(m);
            Assert.True(_fixture.Server.ConnectEngineer(name, "eng", "Engineer"));
            // ConnectEngineer only starts the takeover, so this polls for up to 10 seconds until
            // the server records "eng" for this terminal.
            Assert.True(ServerFixture.WaitFor(() => _fixture.Server.Engineers.TryGetValue(name, out var e) && e == "eng", 10));
            return afterSales;
        }

        [Fact]
        public void EngineerConnectsDisconnectsAndIsForcedOff()
        {
            var masters = new List<MasterInfo>();
            var afterSales = Connect("v1-as-connect", out var terminal, masters);
            // So far exactly one MasterChanged has been raised, carrying the engineer's user name.
            // The terminal answered with a ProcessReslut of DetailType.CONNECT aimed at "eng".
            Assert.Equal("Engineer", masters.Single().UserName);
            var reply = (ProcessReslut)_fixture.Server.AfterSalesReceived.Single(r => r.Terminal == "v1-as-connect").Request;
            Assert.Equal(("eng", DetailType.CONNECT), (reply.TargetId, reply.Detail));

            _fixture.Server.DisconnectEngineer("v1-as-connect");
            // A server-side disconnect raises MasterChanged a second time, with null as the new
            // master.
            Assert.True(ServerFixture.WaitFor(() => masters.Count == 2, 10));
            Assert.Null(masters[1]);

            _fixture.Server.ConnectEngineer("v1-as-connect", "eng2", "Second");
            Assert.True(ServerFixture.WaitFor(() => _fixture.Server.Engineers.ContainsKey("v1-as-connect"), 10));
            afterSales.ForceDisconnect();
            // No wait here: ForceDisconnect must have finished on the server before it returns,
            // leaving TerminalForceDisconnectRequest as this terminal's last logged request.
            Assert.False(_fixture.Server.Engineers.ContainsKey("v1-as-connect"));
            Assert.IsType<TerminalForceDisconnectRequest>(_fixture.Server.AfterSalesReceived.Last(r => r.Terminal == "v1-as-connect").Request);
            terminal.Disconnect();
        }

        [Fact]
        public void MaintenanceNotificationsRaiseTheirEvents()
        {
            var afterSales = Connect("v1-as-events", out var terminal);
            var infos = new List<RemoteMaintenanceInfo>();
            ProcessInfo process = null;
            var restarted = false;
            afterSales.RemoteMaintenanceEvent += (s, e) => infos.Add(e);
            afterSales.ProcessChanged += (s, e) => process = e;
            afterSales.RestartEventForSonopost += (s, e) => restarted = true;
            var parameters = new List<RemoteMaintenanceParameterMessage> { new RemoteMaintenanceParameterMessage { ParameterName = "Gain", ParameterType = "int", ParameterValue = "5" } };
            var start = new DateTime(2024, 3, 1, 8, 0, 0);
            // Seven notifications are pushed in a row with the restart last, so once its event
            // fires the earlier ones are expected to have been handled.
            foreach (var notification in new Message[]
            {
                new ClientRemoteMaintenanceNotification { RemoteMaintenanceType = RemoteMaintenanceType.ProbeApplication, SenderId = "eng-x", Parameters = parameters },
                new RunScriptNotification { ScriptName = "ExecuteSystemSettingScript", Parameters = parameters },
                new RunScriptNotification { ScriptName = "NoSuchScript", Parameters = parameters },
                new GetLogNotification { StartTime = start, EndTime = start.AddHours(2) },
                new PushPatchByNameNotification { FileToken = "0!U$patch", PatchName = "fix.zip" },
                new ProcessNotification { RunTaskStatus = TaskStatus.WaitingReturn },
                new RestartTerminalNotification()
            })
            {
                _fixture.Server.PushAfterSales("v1-as-events", notification);
            }
            Assert.True(ServerFixture.WaitFor(() => restarted, 10));
            // Only four events come out: the unknown script name raises none, the SystemSetting
            // script names "eng" as sender and adds IsNewServer=false, and the log request carries
            // its two-hour window as formatted times.
            Assert.Equal(new[] { "ProbeApplication eng-x Gain=5", "SystemSetting eng Gain=5 IsNewServer=false",
                "RequestLog eng BeginTime=2024-03-01 08:00:00 EndTime=2024-03-01 10:00:00", "PushPatchByName eng FileToken=0!U$patch PatchName=fix.zip" },
                infos.Select(i => $"{i.RemoteMaintenanceType} {i.SenderId} " + string.Join(" ", i.Parameters.Select(p => p.Name + "=" + p.Value))));
            // The WaitingReturn process notification reaches ProcessChanged as zero percent,
            // Canceled, DetailType.Default.
            Assert.Equal((0d, ProgressStatus.Canceled, DetailType.Default), (process.Percent, process.Status, process.DetailType));
            terminal.Disconnect();
        }

        [Fact]
        public void HostResultsReachTheServerAsTheirRequests()
        {
            var afterSales = Connect("v1-as-results", out var terminal);
            // Eight result types go out but only seven requests are expected, since RequestLog
            // produces none; PrinterSetting and UpdateMonitorRGB both map to
            // UpdateRemoteMaintenanceResultRequest.
            var types = new[] { RemoteMaintenanceType.PrinterSetting, RemoteMaintenanceType.UpdateMonitorRGB, RemoteMaintenanceType.ProbeApplication,
                RemoteMaintenanceType.ProbeApplicationSetting, RemoteMaintenanceType.SystemSetting, RemoteMaintenanceType.TerminalScreenShot,
                RemoteMaintenanceType.ExecuteApi, RemoteMaintenanceType.RequestLog };
            foreach (var type in types)
            {
                afterSales.SendMessage(new TerminalProcessResultRequest { RemoteMaintenanceType = type, TargetId = "eng", Content = type.ToString(),
                    IsSuccess = type != RemoteMaintenanceType.SystemSetting, FileData = new ByteBuffer { Data = new byte[] { 1, 2 } } });
            }
            // Skip(1) passes over the ProcessReslut that answered the engineer's connect in
            // Connect.
            var got = _fixture.Server.AfterSalesReceived.Where(r => r.Terminal == "v1-as-results").Skip(1).Select(r => r.Request).ToList();
            Assert.Equal(new[] { typeof(UpdateRemoteMaintenanceResultRequest), typeof(UpdateRemoteMaintenanceResultRequest), typeof(UpdateProbeApplicationRequest),
                typeof(UpdateProbeApplicationSettingRequest), typeof(UpdateSystemSettingRequest), typeof(UpdateTerminalScreenShotRequest), typeof(UpdateApiRequest) },
                got.Select(m => m.GetType()));
            Assert.Equal("UpdateMonitorRGB", ((UpdateRemoteMaintenanceResultRequest)got[1]).Content);
            // IsSuccess is false only for SystemSetting, so its request has Failed true while the
            // API one has Failed false.
            Assert.Equal(("SystemSetting", true), (((UpdateSystemSettingRequest)got[4]).Content, ((UpdateSystemSettingRequest)got[4]).Failed));
            Assert.Equal(new byte[] { 1, 2 }, ((UpdateTerminalScreenShotRequest)got[5]).FileData.Data);
            Assert.Equal(("ExecuteApi", false), (((UpdateApiRequest)got[6]).ApiContent, ((UpdateApiRequest)got[6]).Failed));
            terminal.Disconnect();
        }

        [Fact]
        public void UploadsAFileAndBringsFilesBack()
        {
            var afterSales = Connect("v1-as-files", out var terminal);
            var folder = Directory.CreateDirectory(Path.Combine(_fixture.WorkFolder, "as-files")).FullName;
            // 3000 bytes of i*7 cut to a byte, so an offset error would show: index 40 gives 280,
            // stored as 24.
            var bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            var whole = Path.Combine(folder, "log.zip");
            File.WriteAllBytes(whole, bytes);
            var token = afterSales.UploadFile(whole);
            // The storage key is the part of the token after its last '/', which is what
            // ReadStorage takes.
            Assert.Equal(bytes, _fixture.Server.Http.ReadStorage(token.Substring(token.LastIndexOf('/') + 1)));
            afterSales.GetFile(token, Path.Combine(folder, "back.zip"));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "back.zip")));

            var parts = new List<string>();
            // Three 1000-byte parts; Insert(0, ...) puts each new token first, so the list runs
            // part 2, part 1, part 0, yet the joined file must equal the original, so GetLargeFile
            // joins from the last token back to the first.
            for (var i = 0; i < 3; i++)
            {
                File.WriteAllBytes(whole + ".part" + i, bytes.Skip(i * 1000).Take(1000).ToArray());
                parts.Insert(0, afterSales.UploadFile(whole + ".part" + i));
            }
            File.WriteAllBytes(Path.Combine(folder, "joined.zip"), new byte[5000]); // an earlier, longer download
            // The result must be exactly 3000 bytes, so the tail of the older 5000-byte file must
            // not remain.
            afterSales.GetLargeFile(parts, Path.Combine(folder, "joined.zip"));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "joined.zip")));
            terminal.Disconnect();
        }
    }
}
