/*
 * Smaller upgrade contract on IFeatureV2. It checks for a new package, downloads it by UpgradeInfo
 * or by file token with optional progress and cancellation, and looks up the ultrasound machine
 * package.
 */
using System;
using System.Threading;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Upgrade;

namespace Alsaren.vCloud.Common.FIS.Upgraders
{
    public interface IUpgradersV2 : IFeatureV2
    {
        UpgradeInfo IsHasNewPackage(UpgradePlatform platform, UpgradeType upgradeType, string version);

        void DownloadPackage(string packagePath, UpgradeInfo upgradeInfo, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);

        /// <summary>
        /// 查询超声机升级包
        /// </summary>
        UpgradePackageInfo GetUltrasoundMachineLatestPackageInfo(string uniqueCode, string ipAddress);

        void DownloadPackage(string fileToken, string packagePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
    }
}
