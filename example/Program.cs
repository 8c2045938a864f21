using System;
using System.IO;
using System.Linq;
using Alsaren.vCloud.Common.FIS;
using Alsaren.vCloud.FIS.CrossPlatform.Common;

namespace Example
{
    /// <summary>
    /// The host's part: dotnet run --project example -- v1|v2 &lt;host:port&gt; &lt;terminal name&gt; &lt;password&gt; [feature ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4 || (args[0] != "v1" && args[0] != "v2"))
            {
                Console.Error.WriteLine("usage: v1|v2 <host:port> <terminal name> <password> [feature ...]");
                return 2;
            }
            var features = args.Skip(4).Select(f => Enum.Parse<TerminalFeatureType>(f, true)).ToArray();
            var folder = Path.Combine(Path.GetTempPath(), "vCloudExample");
            Directory.CreateDirectory(folder);
            var connectionInfo = new ConnectionInfo
            {
                ServerUrl = args[1],
                Account = new AccountInfo { Name = args[2], Password = args[3] },
                DeviceMode = "Example",
                SerialNumber = "EX-0001",
                SoftwareVersion = "1.0.0",
                FISFolder = folder,
                EnabledFeatures = features,
                USScreenWidth = 640,
                USScreenHeight = 480
            };

            if (args[0] == "v2")
            {
                connectionInfo.Account.IsUserDefined = true;
                connectionInfo.DeviceType = "US";
                CommonParameter.Instance.MachineId = connectionInfo.SerialNumber;
                var terminalV2 = new vCloudTerminalBuilderV2().Connect(connectionInfo, false, false, "", "");
                terminalV2.StatusChanged += (s, e) => Console.WriteLine($"status: {terminalV2.Status}");
                Console.WriteLine($"status: {terminalV2.Status}, device code: {terminalV2.DeviceCode}, unique id: {terminalV2.UniqueId}");
                if (terminalV2.Status != TerminalStatus.Logon)
                {
                    terminalV2.Dispose();
                    return 1;
                }
                Console.WriteLine($"organization: {terminalV2.GetOrganizationName()}");
                terminalV2.Disconnect();
                return 0;
            }

            vCloudTerminalInitializer.Initialize();
            var terminal = new vCloudTerminalBuilder().Connect(connectionInfo);
            terminal.StatusChanged += (s, e) => Console.WriteLine($"status: {terminal.Status}");
            Console.WriteLine($"status: {terminal.Status}, device code: {terminal.DeviceCode}, unique id: {terminal.UniqueId}");
            if (terminal.Status != TerminalStatus.Logon)
            {
                return 1;
            }
            Console.WriteLine($"organization: {terminal.GetOrganizationName()}");
            terminal.Disconnect();
            return 0;
        }
    }
}
