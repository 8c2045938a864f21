/*
 * Exercises the host-facing helpers against the shared server fixture. They pick the fastest
 * server from a settings file written beside the program, tell the V1 port from the HTTP one,
 * check an account, and run the connection self-test on either server kind. Every class in the
 * "server" collection shares one ServerFixture, so each test logs in under its own account name to
 * keep the server's records apart. The SelfTest helper drives one VCloudServiceTest through
 * Execute, Retry and Skip. It then compares the status events raised with each item's final
 * status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Alsaren.vCloud.Common.FIS.Test;
using VCloudServer;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    /// <summary>
    /// Joins the "server" collection, so xUnit hands in the one ServerFixture shared with the other
    /// test classes and runs those classes one after another rather than in parallel.
    /// </summary>
    [Collection("server")]
    public class HostHelpersTests
    {
        private readonly ServerFixture _fixture;

        public HostHelpersTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void GetFasterServerReadsTheSettingsBesideTheProgram()
        {
            // Probes loopback by ICMP first, so the expected host below can follow whether pings
            // work on this machine; a PingException counts as no answer.
            bool pings;
            using (var ping = new Ping())
            {
                try
                {
                    pings = ping.Send("127.0.0.1", 3000).Status == IPStatus.Success;
                }
                catch (PingException)
                {
                    pings = false;
                }
            }
            // Each case pairs a settings file with the port of the server kind it configures and
            // that builder's GetFasterServer.
            var cases = new (string File, int Port, Func<string, ServerInfo> Get)[]
            {
                ("FISServerSettings.conf", _fixture.Server.V1.Port, vCloudTerminalBuilder.GetFasterServer),
                ("FISServerSettingsV2.conf", _fixture.Server.Http.Port, vCloudTerminalBuilderV2.GetFasterServer)
            };
            foreach (var (file, port, get) in cases)
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
                File.WriteAllText(path, $"{{\"Servers\":[{{\"Host\":\"127.0.0.1\",\"Port\":{port}}}],\"MasterServer\":{{\"Host\":\"localhost\",\"Port\":{port}}}}}");
                try
                {
                    // The server that answers the ping; the master one when none does (ICMP may be barred here).
                    var server = get(null);
                    Assert.Equal(pings ? "127.0.0.1" : "localhost", server.Host);
                    Assert.Equal(port, server.Port);
                }
                finally
                {
                    // Deleted in finally so a failing assertion leaves no settings file beside the
                    // program for the next case.
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void SelectorTellsTheOldServerFromTheNewOne()
        {
            // The same selector class against the fixture's two listeners: the V1 port must read
            // as the old server, the HTTP port as the new server with HTTP.
            using (var selector = new vCloudServerSelector("127.0.0.1", _fixture.Server.V1.Port))
            {
                Assert.Equal(ServerTestResult.OldServer, selector.Select());
            }
            using (var selector = new vCloudServerSelector("127.0.0.1", _fixture.Server.Http.Port))
            {
                Assert.Equal(ServerTestResult.NewServerWithHttp, selector.Select());
            }
        }

        [Fact]
        public void TerminalTesterChecksTheAccount()
        {
            _fixture.Server.AddAccount("host-tester", "pw", "Clinic");
            var port = _fixture.Server.V1.Port;
            // One good login, then a wrong password and an unknown account, which both give
            // ErrorAccountOrPassword, then a free port where nothing listens, which gives
            // CanNotConnect.
            Assert.Equal(DeviceTestResult.Success, vCloudTerminalTester.Test("127.0.0.1", port, "host-tester", "pw"));
            Assert.Equal(DeviceTestResult.ErrorAccountOrPassword, vCloudTerminalTester.Test("127.0.0.1", port, "host-tester", "bad"));
            Assert.Equal(DeviceTestResult.ErrorAccountOrPassword, vCloudTerminalTester.Test("127.0.0.1", port, "host-nobody", "pw"));
            Assert.Equal(DeviceTestResult.CanNotConnect, vCloudTerminalTester.Test("127.0.0.1", StandInServer.FreePort(), "host-tester", "pw"));
        }

        [Fact]
        public void SelfTestOnTheOldServer()
        {
            // The host's terminal: the Remedical item's upload asks it for the storage authorization.
            _fixture.Server.AddAccount("host-selftest", "pw", "Clinic");
            // Stays connected for the whole self-test and is disconnected in finally, even when an
            // assertion fails.
            var terminal = new vCloudTerminalBuilder().Connect(_fixture.V1ConnectionInfo("host-selftest", "pw"));
            try
            {
                SelfTest(true, _fixture.Server.V1.Port, "host-selftest");
            }
            finally
            {
                terminal.Disconnect();
            }
        }

        [Fact]
        public void SelfTestOnTheV2Server()
        {
            SelfTest(false, _fixture.Server.Http.Port, "host-selftest-v2");
            // On the V2 server the Remedical item leaves a "RemedicalTest" object in the HTTP
            // storage, checked once the run is over.
            Assert.NotNull(_fixture.Server.Http.ReadStorage("RemedicalTest"));
        }

        private void SelfTest(bool oldServer, int port, string terminalName)
        {
            // One token source for every call, so Execute, Retry and Skip all share it.
            var cts = new CancellationTokenSource();
            var results = new List<VCloudServiceTestResult>();
            // runs counts each call expected to end in TestFinished, finished counts the events
            // actually raised; they must match after the first two runs.
            int runs = 0, finished = 0;
            var test = new VCloudServiceTest(oldServer, "127.0.0.1", port, "2.0.0", _fixture.WorkFolder, "1.0.0", 640, 480, "US-1", "US", false, true);
            // Events are appended in the order raised, so Reported gives each item's status
            // history in that order.
            test.TestStatusChanged += (s, e) => results.Add(e);
            test.TestFinished += (s, e) => finished++;
            VCloudTestItemStatus Status(string id) => test.Items.Single(i => i.Id == id).Status;
            IEnumerable<VCloudTestItemStatus> Reported(string id) => results.Where(r => r.TestItemId == id).Select(r => r.Status);
            // Wraps a call that ends in TestFinished; when the network item failed, skips it so
            // the remaining items still run, and counts that Skip as one more finished run.
            void Run(Action start)
            {
                start();
                runs++;
                // The network item stops the run where no network is up besides loopback, or (old server) nothing listens on
                // TCP port 9090 of the host: then the host skips it.
                if (Status("NetworkStatus") == VCloudTestItemStatus.TestFailed)
                {
                    test.Skip(cts);
                    runs++;
                }
            }
            // The items after the network one; the item list must be exactly NetworkStatus
            // followed by these three, in this order.
            var after = new[] { "vCloudServerConnection", "RemedicalService", "LiveUsService" };
            Assert.Equal(new[] { "NetworkStatus" }.Concat(after), test.Items.Select(i => i.Id));

            Run(() => test.Execute(cts, true, true, terminalName));
            Assert.All(after, id => Assert.Equal(new[] { VCloudTestItemStatus.TestBeginned, VCloudTestItemStatus.TestDone }, Reported(id)));
            Run(() => test.Retry(cts));
            // Retry repeats the whole run, so each history becomes TestBeginned, TestDone,
            // TestBeginned, TestDone.
            Assert.All(after, id => Assert.Equal(Enumerable.Repeat(new[] { VCloudTestItemStatus.TestBeginned, VCloudTestItemStatus.TestDone }, 2)
                .SelectMany(x => x), Reported(id)));
            Assert.Equal(runs, finished);

            // The host turns the Remedical service off and tests again: its item can be skipped, the items after it still run.
            test.Execute(cts, false, true, terminalName);
            // With the Remedical service off, Retry leaves RemedicalService at CanSkipped; the
            // Skip then marks it Skipped while LiveUsService still ends TestDone.
            Run(() => test.Retry(cts));
            Assert.Equal(VCloudTestItemStatus.CanSkipped, Status("RemedicalService"));
            test.Skip(cts);
            Assert.Equal(VCloudTestItemStatus.Skipped, Status("RemedicalService"));
            Assert.Equal(VCloudTestItemStatus.TestDone, Status("LiveUsService"));
            test.Close();
        }
    }
}
