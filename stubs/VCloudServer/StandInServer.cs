// The stand-in vCloud server: a plain stand-in for the real vCloud server (and the local vStation box) that lets the
// SDK's own code run on 127.0.0.1. Tests start it in-process; Program.cs starts it from the command line.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace VCloudServer
{
    public class StandInServer : IDisposable
    {
        public string DataFolder { get; }

        public VStationBox VStation { get; }

        /// <param name="vStationPort">port of the stand-in vStation box, 0 for a free one</param>
        /// <param name="dataFolder">where the server keeps the files it is given</param>
        public StandInServer(int vStationPort, string dataFolder)
        {
            DataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            VStation = new VStationBox(vStationPort == 0 ? FreePort() : vStationPort, dataFolder);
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
            VStation.Dispose();
        }
    }
}
