// Stands in for Alsaren.vCloud.Common.Storage (not served by any registry): where a feature's files are stored.
using System.Collections.Generic;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.Storage.Upload
{
    public class StorageInfo
    {
        /// <summary>Base URL of the object store ("http://host:port[/path]").</summary>
        public string Url { get; set; }

        public StorageType StorageType { get; set; }

        public string Config { get; set; }

        /// <summary>The store's nodes; a plain store has none.</summary>
        public List<string> StorageNodeItems { get; } = new List<string>();
    }
}

namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public static class NodeMapping
    {
        /// <summary>The nodes of the last storage the SDK was given.</summary>
        public static IReadOnlyList<string> Nodes { get; private set; } = new List<string>();

        public static void NodeMappingInilization(IEnumerable<string> storageNodeItems)
        {
            Nodes = new List<string>(storageNodeItems);
        }
    }
}

namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo.Authorization
{
    /// <summary>An upgrade package's storage configuration, as the server sends it.</summary>
    public class UFileConfig
    {
        public string Config { get; }

        public UFileConfig(string config)
        {
            Config = config;
        }
    }

    public class UFileSign
    {
        public UFileConfig Config { get; }

        public UFileSign(UFileConfig config)
        {
            Config = config;
        }
    }
}
