/*
 * Mutable record describing an uploaded upgrade package: codes and name, version kept as a string,
 * description, token, size, uploader, and creation and update times.
 */
using System;

namespace Alsaren.vCloud.Common.FIS.Upgraders
{
    public class UpgradePackageInfo
    {
        public string PackageCode { get; set; }

        public string PackageName { get; set; }

        public string Version { get; set; }

        public string UniqueCode { get; set; }

        public string Description { get; set; }

        public string PackageToken { get; set; }

        public long PackageSize { get; set; }

        public string UploadUserCode { get; set; }

        public string UploadUserName { get; set; }

        public DateTime CreateTime { get; set; }

        public DateTime UpdateTime { get; set; }
    }
}
