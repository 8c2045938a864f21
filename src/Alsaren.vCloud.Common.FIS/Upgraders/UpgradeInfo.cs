/*
 * Mutable settings naming where an upgrade comes from: its URL, storage type, target platform and
 * upgrade type.
 */
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Upgrade;

namespace Alsaren.vCloud.Common.FIS.Upgraders
{
    public class UpgradeInfo
    {
        public string UpgradeUrl { get; set; }

        public StorageType StorageType { get; set; }

        public UpgradePlatform UpgradePlatform { get; set; }

        public UpgradeType UpgradeType { get; set; }
    }
}
