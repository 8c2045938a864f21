/*
 * Immutable description of an upgrade package; only Description can be changed after construction.
 * The short constructor sets Version, Url and FileMD5 and leaves the rest at their defaults. The
 * long constructor sets everything except FileMD5, and when an upgrade config string is given it
 * builds a UFileSign from a UFileConfig parsed from that string.
 */
using System;
using Alsaren.vCloud.Common.Storage.ObjectStorageInfo.Authorization;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Upgrade;

namespace Alsaren.vCloud.Common.FIS.Upgraders
{
    public class PackageInfo
    {
        public Version Version { get; }

        public string Url { get; }

        public byte[] FileMD5 { get; }

        public string Description { get; set; }

        public UpgradeTypeEnum UpgadeType { get; }

        public bool IsIncrementalUpdate { get; }

        public string FileListUrl { get; }

        public StorageType StorageType { get; } 

        public UFileSign UpGradeUFileSign { get; }

        public PackageInfo(Version version, string url, byte[] fileMd5)
        {
            Version = version;
            Url = url;
            FileMD5 = fileMd5;
        }

        public PackageInfo(Version version, string url, string description, UpgradeTypeEnum upgadeType, bool isIncrementalUpdate, string fileListUrl, StorageType storageType,string upGradeConfig)
        {
            Version = version;
            Url = url;
            Description = description;
            UpgadeType = upgadeType;
            IsIncrementalUpdate = isIncrementalUpdate;
            FileListUrl = fileListUrl;
            StorageType = storageType;
            // With a null or empty config, UpGradeUFileSign stays null, so callers must check it
            // before use.
            if (!string.IsNullOrEmpty(upGradeConfig)) {
                var ufileConfig = new UFileConfig(upGradeConfig);
                if (ufileConfig != null) {
                    UpGradeUFileSign = new UFileSign(ufileConfig);
                }
            }
        }
    }
}
