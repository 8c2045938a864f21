/*
 * Upgrade feature contract. It checks for packages and patches by platform, upgrade type, patch
 * type or OS type, and downloads packages by URL, by UpgradeInfo or by file token. ForceUpgraded
 * fires when a forced upgrade completes.
 */
using System;
using System.Threading;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Upgrade;

namespace Alsaren.vCloud.Common.FIS.Upgraders
{
    public interface IUpgraders : IFeature
    {
        PackageInfo GetUpgradeVersion(UpgradePlatform platform,UpgradeType upgradeType);

        /// <summary>
        /// Three DownloadPackage overloads exist. With only two strings, DownloadPackage("a", "b")
        /// binds to the file-token overload, because this URL overload needs platform and type as
        /// well.
        /// </summary>
        void DownloadPackage(string url,string packagePath,UpgradePlatform platform,UpgradeType upgradeType);

        /// <summary>
        /// Takes the same arguments as the URL overload of DownloadPackage, so the package path
        /// identifies the partial file to continue.
        /// </summary>
        void ResumeDownloadPackage(string url, string packagePath, UpgradePlatform platform, UpgradeType upgradeType);

        // 强制升级完成事件
        event EventHandler<UpgradePatchInfo> ForceUpgraded;

        UpgradePatchInfo GetLatestFISPatch(DevicePatchType patchType,ClientOSType osType);

        /// <summary>
        /// Returns UpgradeInfo, which can be passed straight to the UpgradeInfo overload of
        /// DownloadPackage.
        /// </summary>
        UpgradeInfo IsHasNewPackage(UpgradePlatform upgradePlatform, UpgradeType upgradeType, string version);

        /// <summary>
        /// Progress and cancellation are optional here, unlike the URL overloads, which offer
        /// neither.
        /// </summary>
        void DownloadPackage(string packagePath, UpgradeInfo upgradeInfo, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);

        /// <summary>
        /// 查询超声机升级包
        /// </summary>
        UpgradePackageInfo GetUltrasoundMachineLatestPackageInfo(string uniqueCode);

        void DownloadPackage(string fileToken, string packagePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
    }
}
