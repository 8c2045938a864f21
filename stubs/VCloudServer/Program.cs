using System;
using System.IO;

namespace VCloudServer
{
    public static class Program
    {
        /// <summary>
        /// dotnet run --project stubs/VCloudServer -- [--vstation-port N] [--data DIR]
        /// </summary>
        public static int Main(string[] args)
        {
            var vStationPort = 9097;
            var data = Path.Combine(Path.GetTempPath(), "VCloudServer");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--vstation-port":
                        vStationPort = int.Parse(args[i + 1]);
                        break;
                    case "--data":
                        data = args[i + 1];
                        break;
                    default:
                        Console.Error.WriteLine($"unknown option {args[i]}");
                        return 2;
                }
            }
            using var server = new StandInServer(vStationPort, data);
            Console.WriteLine($"vStation box on 127.0.0.1:{server.VStation.Port}, data in {server.DataFolder}; end with Ctrl+D");
            while (Console.ReadLine() != null)
            {
            }
            return 0;
        }
    }
}
