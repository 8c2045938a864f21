/*
 * Drives the V2 terminal client against a shared in-process test server from ServerFixture. Each
 * test registers its own account, connects through Connect, then compares the terminal's state
 * with the dictionaries the server records per account name. The tests cover logon results and a
 * server-stored encrypted-show flag, a pushed remote-connection notification reaching the
 * after-sales feature, and logoff plus recovery after the server's HTTP side stops and restarts.
 * Each test uses a distinct account name, so server state keyed by name does not clash across
 * tests sharing the fixture.
 */
using System.Collections.Generic;
using Alsaren.vCloud.Common.FIS.AfterSales;
using Alsaren.vCloud.Common.FIS.AfterSales.Model;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Notifications.Live;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share one ServerFixture instance and do not run in
    /// parallel with each other.
    /// </summary>
    [Collection("server")]
    public class V2TerminalTests
    {
        private readonly ServerFixture _fixture;

        public V2TerminalTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Omitting features passes an empty array, so the terminal connects with no optional
        /// features.
        /// </summary>
        private IvCloudTerminalV2 Connect(string name, string password, params TerminalFeatureType[] features)
        {
            return _fixture.ConnectV2(_fixture.V2ConnectionInfo(name, password, features));
        }

        [Fact]
        public void LogsOnWithItsDeviceSettingsAndOrganization()
        {
            var account = _fixture.Server.AddAccount("v2-logon", "pw", "Clinic V2");
            // Preset to true so the asserts below show that logon leaves both the terminal and the
            // server reading false before SetIsEncryptedShow writes true back.
            _fixture.Server.EncryptedShow["v2-logon"] = true;
            var terminal = Connect("v2-logon", "pw");
            Assert.Equal(TerminalStatus.Logon, terminal.Status);
            Assert.Equal(account.Id, terminal.DeviceCode);
            Assert.Equal(account.UniqueId, terminal.UniqueId);
            Assert.Contains("SN-v2-logon", account.DeviceInfo);
            Assert.False(terminal.IsEncryptedShow());
            Assert.False(_fixture.Server.EncryptedShow["v2-logon"]);
            Assert.True(terminal.SetIsEncryptedShow(true));
            Assert.True(_fixture.Server.EncryptedShow["v2-logon"]);
            Assert.Equal("Clinic V2", terminal.GetOrganizationName());
            terminal.Disconnect();

            // Failed logons still return a terminal carrying the failure status instead of
            // throwing; using disposes them.
            using var wrongAccount = Connect("v2-nobody", "pw");
            Assert.Equal(TerminalStatus.WrongAccount, wrongAccount.Status);
            using var wrongPassword = Connect("v2-logon", "bad");
            Assert.Equal(TerminalStatus.WrongPassword, wrongPassword.Status);
        }

        [Fact]
        public void AcceptsARemoteConnectionAndKeepsItsHeartRate()
        {
            var account = _fixture.Server.AddAccount("v2-notify", "pw", "Clinic V2");
            _fixture.Server.V2Config.HeartRateSeconds = 1;
            var terminal = Connect("v2-notify", "pw", TerminalFeatureType.AfterSales);
            _fixture.Server.V2Config.HeartRateSeconds = 0;
            MasterInfo master = null;
            // Subscribed before the push so the MasterChanged event cannot be missed.
            terminal.GetFeature<IAfterSalesV2>(TerminalFeatureType.AfterSales).MasterChanged += (s, e) => master = e;
            var notification = new ConnectStatusToDeviceNotification
            {
                ControlType = ControlDeviceParameterEnum.Start, TransactionType = TransactionTypeEnum.AFTER_SALES,
                ControlUserCode = "engineer-1", ControlUserName = "Engineer"
            };
            // The push is retried until PushV2 reports true or 10 runs out.
            Assert.True(ServerFixture.WaitFor(() => _fixture.Server.PushV2("v2-notify", NotificationEnum.NotificationTypeEnum.ConnectStatusToDevice,
                notification), 10));
            Assert.True(ServerFixture.WaitFor(() => master != null, 10));
            Assert.Equal("engineer-1", master.UserId);
            // The server stores the terminal's reply and expects it to echo the Start control
            // type.
            Assert.Equal(ControlDeviceParameterEnum.Start, _fixture.Server.RemoteConnectionAnswers["v2-notify"].ControlType);
            Assert.True(ServerFixture.WaitFor(() => account.LastHeartRate != null, 10));
            terminal.Disconnect();
        }

        [Fact]
        public void LogsOffAndReconnectsWhenTheServerComesBack()
        {
            _fixture.Server.AddAccount("v2-logoff", "pw", "Clinic V2");
            var terminal = Connect("v2-logoff", "pw");
            // The server holds a token while the account is logged on, and Disconnect removes it.
            Assert.True(_fixture.Server.V2Tokens.ContainsKey("v2-logoff"));
            terminal.Disconnect();
            Assert.Equal(TerminalStatus.Logoff, terminal.Status);
            Assert.False(_fixture.Server.V2Tokens.ContainsKey("v2-logoff"));

            terminal = Connect("v2-logoff", "pw");
            var seen = new List<TerminalStatus>();
            // Locked because StatusChanged may fire on another thread; Status is read at the
            // moment the event fires.
            terminal.StatusChanged += (s, e) => { lock (seen) { seen.Add(terminal.Status); } };
            // With HTTP stopped the terminal must fall to Offline, then pass through Reconnecting
            // on its way back to Logon after restart.
            _fixture.Server.StopHttp();
            Assert.True(ServerFixture.WaitFor(() => terminal.Status == TerminalStatus.Offline, 30));
            _fixture.Server.StartHttp();
            Assert.True(ServerFixture.WaitFor(() => terminal.Status == TerminalStatus.Logon, 40));
            lock (seen)
            {
                Assert.Contains(TerminalStatus.Reconnecting, seen);
            }
            terminal.Disconnect();
        }
    }
}
