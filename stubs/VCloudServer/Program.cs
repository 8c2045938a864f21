// The console program of the stand-in vCloud server (see StandInServer.cs): starts it on 127.0.0.1 and reads push lines.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alsaren.IUS.Common.Network.Transfer;

namespace VCloudServer
{
    public static class Program
    {
        /// <summary>
        /// dotnet run --project stubs/VCloudServer -- [--v1-port N] [--http-port N] [--vstation-port N]
        ///     [--network-port N] [--data DIR] [--account name:password:organization]...
        /// Then lines on standard input: push &lt;terminal name&gt; &lt;notification type&gt; &lt;json&gt;, a V1 consultation line
        /// (StandInServer.Consult), or for a V2 consultation token &lt;account&gt; (prints a doctor token) and
        /// consultation &lt;device&gt; &lt;initiator&gt; &lt;patient&gt; (prints its code).
        /// </summary>
        public static int Main(string[] args)
        {
            int v1Port = 9096, httpPort = 9098, vStationPort = 9097, networkPort = 9090;
            var data = Path.Combine(Path.GetTempPath(), "VCloudServer");
            var accounts = args.Where((a, i) => i > 0 && args[i - 1] == "--account").ToList();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--v1-port":
                        v1Port = int.Parse(args[i + 1]);
                        break;
                    case "--http-port":
                        httpPort = int.Parse(args[i + 1]);
                        break;
                    case "--vstation-port":
                        vStationPort = int.Parse(args[i + 1]);
                        break;
                    case "--network-port":
                        networkPort = int.Parse(args[i + 1]);
                        break;
                    case "--data":
                        data = args[i + 1];
                        break;
                    case "--account":
                        break;
                    default:
                        Console.Error.WriteLine($"unknown option {args[i]}");
                        return 2;
                }
            }
            using var server = new StandInServer(data, v1Port, httpPort, vStationPort);
            // The self-test's network item (old server) connects to the host's TCP port 9090: accept and close.
            var network = new TcpListener(IPAddress.Loopback, networkPort);
            network.Start();
            new Thread(() => { while (true) network.AcceptTcpClient().Close(); }) { IsBackground = true }.Start();
            foreach (var account in accounts.Select(a => a.Split(':')))
            {
                server.AddAccount(account[0], account[1], account.Length > 2 ? account[2] : null);
            }
            Console.WriteLine($"V1 on 127.0.0.1:{server.V1.Port}, HTTP on {server.Http.BaseUrl}, vStation box on 127.0.0.1:{server.VStation.Port}, " +
                $"network check on 127.0.0.1:{networkPort}, " +
                $"data in {server.DataFolder}; end with Ctrl+D");
            Console.WriteLine($"live service (push heart rate) on {server.LiveServiceUrl}");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 1 && parts[0] == "token" && server.Accounts.ContainsKey(parts[1]))
                {
                    Console.WriteLine($"token {server.DoctorToken(parts[1])}");
                    continue;
                }
                if (parts.Length > 3 && parts[0] == "consultation")
                {
                    Console.WriteLine($"code {server.AddConsultation(parts[1], parts[3], parts[2]).Code}");
                    continue;
                }
                if (parts.Length < 3 || parts[0] != "push")
                {
                    Console.WriteLine(server.Consult(line) ?? "usage: push <terminal name> <notification type> <json>");
                    continue;
                }
                var json = parts.Length > 3 ? parts[3] : "{}";
                Console.WriteLine(server.Push(parts[1], parts[2], json) || server.PushV2(parts[1], parts[2], json) ? "pushed" : "not pushed");
            }
            return 0;
        }
    }
}
