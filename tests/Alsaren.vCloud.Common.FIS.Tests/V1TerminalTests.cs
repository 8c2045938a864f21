/*
 * Exercises the V1 terminal against the shared test server. Each test seeds accounts on the
 * fixture's server, connects through vCloudTerminalBuilder, and checks the resulting
 * TerminalStatus together with the server-side account state. The cases cover logon outcomes and
 * on-the-fly registration, reading and changing the organization, logoff and replacement by a
 * second logon, and reconnection after the V1 endpoint is stopped and restarted. All tests share
 * one ServerFixture, so every test uses its own account names to keep server state apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    /// <summary>
    /// xUnit runs tests in the same named collection one after another and hands them a single
    /// shared ServerFixture instance.
    /// </summary>
    [Collection("server")]
    public class V1TerminalTests
    {
        private readonly ServerFixture _fixture;

        public V1TerminalTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Connect returns the terminal whatever the logon outcome, which is why the tests below
        /// can read Status for WrongPassword and similar results without catching anything.
        /// </summary>
        private IvCloudTerminal Connect(string name, string password, string organization = null, bool isUserDefined = false)
        {
            return new vCloudTerminalBuilder().Connect(_fixture.V1ConnectionInfo(name, password, organization, isUserDefined));
        }

        [Fact]
        public void LogsOnAndRegistersAnUnknownAccount()
        {
            var account = _fixture.Server.AddAccount("v1-logon", "pw", "Clinic A");
            var changes = 0;
            var terminal = Connect("v1-logon", "pw");
            // The handler is attached after logon, so it counts only changes from Disconnect
            // onward; the assertion below needs Disconnect to raise at least one.
            terminal.StatusChanged += (s, e) => changes++;
            Assert.Equal(TerminalStatus.Logon, terminal.Status);
            Assert.Equal(account.Id, terminal.DeviceCode);
            Assert.Equal(account.UniqueId, terminal.UniqueId);
            terminal.Disconnect();
            Assert.True(changes > 0);

            Assert.Equal(TerminalStatus.WrongPassword, Connect("v1-logon", "bad").Status);
            // An unknown name with isUserDefined set gives WrongAccount. Without the flag and
            // without an organization it gives OrganizationMissing. The next block shows that the
            // same unknown-name case with an organization registers the account and logs on.
            Assert.Equal(TerminalStatus.WrongAccount, Connect("v1-nobody", "pw", isUserDefined: true).Status);
            Assert.Equal(TerminalStatus.OrganizationMissing, Connect("v1-nobody", "pw").Status);

            var registered = Connect("v1-new", "pw2", "Clinic B");
            Assert.Equal(TerminalStatus.Logon, registered.Status);
            Assert.Equal("Clinic B", _fixture.Server.Accounts["v1-new"].Organization);
            registered.Disconnect();
        }

        [Fact]
        public void RegistersAnAccountOnlyWithAnOrganization()
        {
            var builder = new vCloudTerminalBuilder();
            Assert.True(builder.Register(_fixture.V1ConnectionInfo("v1-register", "pw", "Clinic C")));
            Assert.Equal("pw", _fixture.Server.Accounts["v1-register"].Password);
            Assert.False(builder.Register(_fixture.V1ConnectionInfo("v1-register2", "pw", null)));
            Assert.False(_fixture.Server.Accounts.ContainsKey("v1-register2"));
        }

        [Fact]
        public void ReadsAndChangesItsOrganization()
        {
            _fixture.Server.AddAccount("v1-org", "pw", "Hospital North");
            _fixture.Server.AddAccount("v1-org-other", "pw", "Hospital South");
            var terminal = Connect("v1-org", "pw");
            Assert.Equal(new[] { "Hospital North", "Hospital South" }, terminal.GetOrganizations("Hospital").ToArray());
            Assert.Equal("Hospital North", terminal.GetOrganizationName());
            Assert.False(terminal.UpdatelTerminalOrganizationName("Hospital East", false));
            Assert.True(terminal.UpdatelTerminalOrganizationName("Hospital East", true));
            Assert.Equal("Hospital East", terminal.GetOrganizationName());
            Assert.False(terminal.IsTerminalOrganizationMissging());
            terminal.Disconnect();
        }

        [Fact]
        public void LogsOffAndIsReplacedByASecondLogOn()
        {
            var account = _fixture.Server.AddAccount("v1-logoff", "pw", "Clinic D");
            var terminal = Connect("v1-logoff", "pw");
            Assert.NotNull(account.SessionId);
            terminal.Disconnect();
            Assert.Equal(TerminalStatus.Logoff, terminal.Status);
            Assert.Null(account.SessionId);

            var first = Connect("v1-logoff", "pw");
            var second = Connect("v1-logoff", "pw");
            Assert.Equal(TerminalStatus.Logon, second.Status);
            // The first terminal learns of its replacement asynchronously, so its status is polled
            // with a bounded wait instead of being read once.
            Assert.True(ServerFixture.WaitFor(() => first.Status == TerminalStatus.ReplacedNotification, 10));
            second.Disconnect();
        }

        [Fact]
        public void ReconnectsWhenTheServerComesBack()
        {
            _fixture.Server.AddAccount("v1-reconnect", "pw", "Clinic E");
            var terminal = Connect("v1-reconnect", "pw");
            var seen = new List<TerminalStatus>();
            // The list is locked both here and in the read below, because the handler and the test
            // body can run on different threads.
            terminal.StatusChanged += (s, e) => { lock (seen) { seen.Add(terminal.Status); } };
            // Stopping only the V1 endpoint must drive the terminal to Offline. Restarting it must
            // bring the terminal back to Logon, with Reconnecting seen in between.
            _fixture.Server.StopV1();
            Assert.True(ServerFixture.WaitFor(() => terminal.Status == TerminalStatus.Offline, 30));
            _fixture.Server.StartV1();
            Assert.True(ServerFixture.WaitFor(() => terminal.Status == TerminalStatus.Logon, 40));
            lock (seen)
            {
                Assert.Contains(TerminalStatus.Reconnecting, seen);
            }
            terminal.Disconnect();
        }
    }
}
