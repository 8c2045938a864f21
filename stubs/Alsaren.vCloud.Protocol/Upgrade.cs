// Stands in for the upgrade messages of Alsaren.vCloud.Protocol.Messages.Upgrade (the vCloud protocol library, not served by
// any registry): the fields that the SDK sends and reads.
using System;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Upgrade
{
    public enum UpgradePlatform
    {
        Windows,
        Linux,
        Mac,
        Android
    }

    public enum UpgradeType
    {
        FIS,
        Sonopost,
        U50
    }

    /// <summary>None: no newer package; Normal: a newer one to offer.</summary>
    public enum UpgradeTypeEnum
    {
        None,
        Normal
    }

    public class GetUpgradeVersionRequest : ClientRequestMessage<GetUpgradeVersionRequest>
    {
        public UpgradePlatform Platform { get; set; }

        public UpgradeType Type { get; set; }
    }

    public class GetUpgradeVersionResult : Message<GetUpgradeVersionResult>
    {
        public string UpgradeUrl { get; set; }

        public Version Version { get; set; }

        public ByteBuffer FileMD5 { get; set; }
    }

    /// <summary>Answered on a connection to the UpgradeUrl by GetUpgradeFileDataResult chunks, ended by a ResultMessage.</summary>
    public class GetUpgradeFileDataRequest : ClientRequestMessage<GetUpgradeFileDataRequest>
    {
        public UpgradePlatform Platform { get; set; }

        public UpgradeType Type { get; set; }
    }

    public class GetUpgradeFileDataResult : Message<GetUpgradeFileDataResult>
    {
        public ByteBuffer FileData { get; set; }
    }

    public class BreakpointDownloadUpgradeFileDataRequest : ClientRequestMessage<BreakpointDownloadUpgradeFileDataRequest>
    {
        public UpgradePlatform Platform { get; set; }

        public UpgradeType Type { get; set; }

        public int FilePosition { get; set; }
    }

    public class BreakpointDownloadUpgradeFileDataResult : Message<BreakpointDownloadUpgradeFileDataResult>
    {
        public ByteBuffer FileData { get; set; }

        public long FileSize { get; set; }
    }

    public class QueryLatestPackageRequest : ClientRequestMessage<QueryLatestPackageRequest>
    {
        public string UniquedCode { get; set; }
    }

    public class GetPackageResult : Message<GetPackageResult>
    {
        public string CreateUserName { get; set; }

        public string Description { get; set; }

        public string FileName { get; set; }

        public int FileSize { get; set; }

        public string FileToken { get; set; }

        public DateTime UpdateTime { get; set; }

        public string Version { get; set; }
    }

    public class GetPatchFISRequest : ClientRequestMessage<GetPatchFISRequest>
    {
        public DevicePatchType PatchType { get; set; }

        public ClientOSType FitPlatform { get; set; }

        public bool IsSonopost { get; set; }
    }

    public class GetPatchFISResult : Message<GetPatchFISResult>
    {
        public DevicePatchType PatchType { get; set; }

        public string Version { get; set; }

        public string FileUrl { get; set; }

        public string Description { get; set; }
    }

    /// <summary>A forced patch, pushed by the server.</summary>
    public class ModifyFISNotification : Message<ModifyFISNotification>
    {
        public DevicePatchType PatchType { get; set; }

        public string Version { get; set; }

        public string FileUrl { get; set; }

        public string Description { get; set; }
    }

    public class GetUpgradeInfoRequest : ClientRequestMessage<GetUpgradeInfoRequest>
    {
        public UpgradePlatform Platform { get; set; }

        public UpgradeType Type { get; set; }

        public string CurrentVersion { get; set; }
    }

    public class GetUpgradeInfoResult : Message<GetUpgradeInfoResult>
    {
        public string NewVersion { get; set; }

        public UpgradeTypeEnum UpgadeType { get; set; }

        public string UpgradeUrl { get; set; }

        public StorageType StorageType { get; set; }
    }
}
