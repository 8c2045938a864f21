/*
 * Immutable description of a device patch, set once through the constructor: its patch type,
 * version string, file URL and description.
 */
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.Upgraders
{
    public class UpgradePatchInfo
    {
        public DevicePatchType PatchType { get; }
        public string Version { get; }
        public string FileUrl { get; }
        public string Description { get; }  


        public UpgradePatchInfo(DevicePatchType patchType, string version,string fileUrl, string description)
        {
            PatchType = patchType;
            Version = version;
            FileUrl = fileUrl;
            Description = description;
        }
    }
}
