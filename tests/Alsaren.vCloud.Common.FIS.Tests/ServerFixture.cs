using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using VCloudServer;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    /// <summary>Starts the stand-in server on free loopback ports, once for all the tests.</summary>
    public class ServerFixture : IDisposable
    {
        public StandInServer Server { get; }

        public string WorkFolder { get; }

        public ServerFixture()
        {
            WorkFolder = Path.Combine(Path.GetTempPath(), "vCloudTests-" + Guid.NewGuid().ToString("N"));
            Server = new StandInServer(Path.Combine(WorkFolder, "server"));
            vCloudTerminalInitializer.Initialize();
        }

        /// <summary>What the host gives the V1 builder, pointing at the stand-in server.</summary>
        public ConnectionInfo V1ConnectionInfo(string name, string password, string organization = null, bool isUserDefined = false,
            params TerminalFeatureType[] features)
        {
            return new ConnectionInfo
            {
                ServerUrl = Server.V1Url,
                Account = new AccountInfo { Name = name, Password = password, IsUserDefined = isUserDefined },
                Organization = organization,
                DeviceMode = "US-1",
                SerialNumber = "SN-" + name,
                SoftwareVersion = "1.0.0",
                FISFolder = Path.Combine(WorkFolder, "fis-" + name),
                EnabledFeatures = features,
                USScreenWidth = 640,
                USScreenHeight = 480
            };
        }

        /// <summary>What the host gives the V2 builder (a user-defined password, a device type), pointing at the stand-in server's
        /// HTTP port; the host also sets its machine id.</summary>
        public ConnectionInfo V2ConnectionInfo(string name, string password, params TerminalFeatureType[] features)
        {
            CommonParameter.Instance.MachineId = "SN-" + name;
            var connectionInfo = V1ConnectionInfo(name, password, null, true, features);
            connectionInfo.ServerUrl = $"127.0.0.1:{Server.Http.Port}";
            connectionInfo.DeviceType = "US";
            return connectionInfo;
        }

        /// <summary>Logs a V2 device on through the builder, as the host does. WebSocket4Net's connect (SuperSocket.ClientEngine 0.9.0)
        /// drops a loopback connect that completes at once, and that notification socket never opens: such a device logs on again.</summary>
        public IvCloudTerminalV2 ConnectV2(ConnectionInfo connectionInfo)
        {
            for (var attempt = 0; ; attempt++)
            {
                var terminal = new vCloudTerminalBuilderV2().Connect(connectionInfo, false, false, "", "");
                if (attempt == 2 || terminal.Status != TerminalStatus.Logon || WaitFor(() =>
                    Server.V2Tokens.TryGetValue(connectionInfo.Account.Name, out var token) && Server.Http.IsNotificationConnected(token), 5))
                {
                    return terminal;
                }
                terminal.Disconnect();
            }
        }

        /// <summary>Polls until the condition holds or the seconds run out.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>True when the preview (each frame's first byte, the stand-in capture's frame number) stopped while a push
        /// started and runs again on one capture: after the frames seen before, its numbers start anew and then go up one by one.</summary>
        public static bool PreviewRestarted(ConcurrentQueue<byte> preview, int previewed)
        {
            if (!WaitFor(() => preview.Skip(previewed).Any(f => f < preview.ElementAt(previewed - 1)) && preview.Count > previewed + 10, 10))
            {
                return false;
            }
            var last = preview.TakeLast(5).ToArray();
            return last.SequenceEqual(Enumerable.Range(last[0], 5).Select(f => (byte)f));
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(WorkFolder, true);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
