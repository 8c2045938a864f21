// The stand-in vCloud server: a plain stand-in for the real vCloud server (and the local vStation box) that lets the
// SDK's own code run on 127.0.0.1. Tests start it in-process; Program.cs starts it from the command line. State is in memory;
// files go to the data folder.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Alsaren.vCloud.Protocol.Initializers;

namespace VCloudServer
{
    public class Account
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");

        public string UniqueId { get; } = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();

        public string Name { get; set; }

        public string Password { get; set; }

        public string Organization { get; set; }

        /// <summary>The session id of its current log on, null when logged off.</summary>
        public string SessionId { get; set; }

        public DateTime? LastHeartRate { get; set; }

        /// <summary>What the terminal told of its device (ChangeTerminalDeviceInfoRequest).</summary>
        public string DeviceInfo { get; set; }
    }

    public partial class StandInServer : IDisposable
    {
        private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);

        public string DataFolder { get; }

        public VStationBox VStation { get; }

        public V1Server V1 { get; private set; }

        public HttpServer Http { get; }

        public ConcurrentDictionary<string, Account> Accounts { get; } = new ConcurrentDictionary<string, Account>();

        public ConcurrentDictionary<string, bool> Organizations { get; } = new ConcurrentDictionary<string, bool>();

        /// <param name="dataFolder">where the server keeps the files it is given</param>
        /// <param name="v1Port">V1 TCP port, 0 for a free one</param>
        /// <param name="httpPort">V2 HTTP port (JSON-RPC, storage, notifications), 0 for a free one</param>
        /// <param name="vStationPort">port of the stand-in vStation box, 0 for a free one</param>
        public StandInServer(string dataFolder, int v1Port = 0, int httpPort = 0, int vStationPort = 0)
        {
            DataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            TerminalTagsInitializer.Initialize();
            SystemInitializer.Initialize();
            ClientTagsInitializer.Initialize();
            VStation = new VStationBox(vStationPort == 0 ? FreePort() : vStationPort, dataFolder);
            Http = new HttpServer(httpPort == 0 ? FreePort() : httpPort, dataFolder);
            Http.Authorize = (name, authorization) => authorization == Authorization(name);
            V1 = new V1Server(v1Port);
            AddV1Handlers();
            AddV2Handlers();
        }

        /// <summary>The answers of the V1 port, one partial method an area (each in its own file).</summary>
        private void AddV1Handlers()
        {
            AddTerminalHandlers();
            AddRemedicalHandlers();
            AddLiveHandlers();
            AddAfterSalesHandlers();
            AddUpgradeLogTeachingHandlers();
            AddConsultationHandlers();
            AddHostHelperHandlers();
        }

        partial void AddRemedicalHandlers();

        partial void AddLiveHandlers();

        partial void AddAfterSalesHandlers();

        partial void AddUpgradeLogTeachingHandlers();

        partial void AddConsultationHandlers();

        /// <summary>Closes the V1 port and every V1 connection, as a server that goes away.</summary>
        public void StopV1()
        {
            V1.Dispose();
        }

        /// <summary>Opens the V1 port again, as a server that comes back.</summary>
        public void StartV1()
        {
            V1 = new V1Server(V1.Port);
            AddV1Handlers();
        }

        /// <summary>Closes the HTTP port (JSON-RPC, storage, notifications), as a server that goes away; its answers stay.</summary>
        public void StopHttp()
        {
            Http.Stop();
        }

        /// <summary>Opens the HTTP port again, as a server that comes back.</summary>
        public void StartHttp()
        {
            Http.Start();
        }

        public string V1Url => $"127.0.0.1:{V1.Port}";

        public Account AddAccount(string name, string password, string organization)
        {
            if (!string.IsNullOrEmpty(organization))
            {
                Organizations[organization] = true;
            }
            return Accounts[name] = new Account { Name = name, Password = password, Organization = organization };
        }

        /// <summary>The Authorization header that storage takes for an object name.</summary>
        public string Authorization(string name)
        {
            return "vCloud " + Convert.ToBase64String(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(name)));
        }

        /// <summary>A free TCP port on the loopback address.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            V1.Dispose();
            LiveService?.Dispose();
            Http.Dispose();
            VStation.Dispose();
        }
    }
}
