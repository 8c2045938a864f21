using System;
using System.IO;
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
