/*
 * Offers the same upgrade operations over JSON-RPC proxies created from a shared JsonRpcClient.
 * IUpgradeService handles version checks and IUserService handles package lookup by unique code,
 * with each call made through JsonRpcHelper. Local platform and upgrade-type values are mapped to
 * the service's enums before a request is built. Any url or file token handed to DownloadHelper
 * first gets the token prefix unless it already has it. Dispose only sets a flag.
 */
using System;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.Request.Upgrade;
using JsonRpcLite.Rpc;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialLog;
using Alsaren.vCloud.Protocol.Messages.Upgrade;
using WingInterfaceLibrary.Request.User;
using Alsaren.vCloud.Common.Storage.Download;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Tools;
using System.Threading;

namespace Alsaren.vCloud.Common.FIS.Upgraders
{
    internal class UpgradersV2 : IUpgradersV2
    {
        private readonly JsonRpcClient _client;
        private readonly IUpgradeService _upgradeService;
        private readonly IUserService _userService;
        /// <summary>
        /// Prefix that every token passed to DownloadHelper from this class ends up starting with.
        /// </summary>
        private const string _tokenSplitor = "1!U$";
        private bool _disposed;
        public event EventHandler<UpgradePatchInfo> ForceUpgraded;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="client"></param>
        public UpgradersV2(JsonRpcClient client)
        {
            _client = client;
            // Both proxies are created once here and reused for all calls through the shared
            // client.
            _upgradeService = _client.CreateProxy<IUpgradeService>();
            _userService = _client.CreateProxy<IUserService>();
        }
        /// <summary>
        /// 析构函数
        /// </summary>
        ~UpgradersV2()
        {
            Dispose();
        }

        private void DoDispose()
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        #region IFeatureV2 预留
        /// <summary>
        /// Maps the platform and upgrade type to service enums; FIS and Sonopost both map to the
        /// Patch source type. Unmapped values are logged and get an empty-url UpgradeInfo, as do a
        /// null service result and any exception.
        /// </summary>
        public UpgradeInfo IsHasNewPackage(UpgradePlatform platform, UpgradeType upgradeType, string version)
        {
            try
            {
                UpgradePlatformEnum pl;
                if (platform == UpgradePlatform.Windows) //win
                {
                    pl = UpgradePlatformEnum.Windows;
                }
                else if (platform == UpgradePlatform.Linux)
                {
                    pl = UpgradePlatformEnum.Linux;
                }
                else if (platform == UpgradePlatform.Mac)
                {
                    pl = UpgradePlatformEnum.Mac;
                }
                else if (platform == UpgradePlatform.Android)
                {
                    pl = UpgradePlatformEnum.Android;
                }
                else
                {
                    Logger.WriteLineError(string.Format("IsHasNewPackage Error:Unsupport Platform:{0}", platform));
                    return new UpgradeInfo() { UpgradeUrl = "", UpgradeType = upgradeType, UpgradePlatform = platform };
                }

                UpgradeSourceTypeEnum up;
                if (upgradeType == UpgradeType.U50)
                {
                    up = UpgradeSourceTypeEnum.U50;
                }
                else if (upgradeType == UpgradeType.FIS || upgradeType == UpgradeType.Sonopost) //fis
                {
                    up = UpgradeSourceTypeEnum.Patch;
                }
                else
                {
                    Logger.WriteLineError(string.Format("IsHasNewPackage Error:Unsupport UpgradeType:{0}", upgradeType));
                    return new UpgradeInfo() { UpgradeUrl = "", UpgradeType = upgradeType, UpgradePlatform = platform };
                }

                // Request language is always "zh-CN".
                var request = new WingInterfaceLibrary.Request.Upgrade.GetUpgradeInfoRequest()
                {
                    CurrentVersion = version,
                    Platform = pl,
                    SourceType = up,
                    Language = "zh-CN",
                };
                var result = JsonRpcHelper.GetUpgradeInfo(_upgradeService, request);
                if (result == null)
                {
                    Logger.WriteLineError("IsHasNewPackage GetUpgradeInfo Error:result is null");
                    return new UpgradeInfo() { UpgradeUrl = "", UpgradeType = upgradeType, UpgradePlatform = platform };
                }

                var currentVersion = new Version("1.0.0.0");
                Version.TryParse(version, out currentVersion);

                var newVersion = new Version("1.0.0.0");
                Logger.WriteLineWarn("The Latest Version is " + result.NewVersion + " in server");
                Version.TryParse(result.NewVersion, out newVersion);

                if (result.UpgradeType != WingInterfaceLibrary.Enum.UpgradeTypeEnum.None && newVersion > currentVersion)
                {
                    return new UpgradeInfo()
                    {
                        UpgradeUrl = string.IsNullOrWhiteSpace(result.UpgradeCDNUrl) ? result.UpgradeSourceUrl : result.UpgradeCDNUrl,
                        UpgradeType = upgradeType,
                        UpgradePlatform = platform,
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("IsHasNewPackage Error:{0}", ex));
            }

            return new UpgradeInfo()
            {
                UpgradeUrl = "",
                UpgradeType = upgradeType,
                UpgradePlatform = platform,
            };
        }
        /// <summary>
        /// Downloads the url found by IsHasNewPackage through DownloadHelper after adding the token
        /// prefix when it is missing.
        /// </summary>
        public void DownloadPackage(string packagePath, UpgradeInfo upgradeInfo, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            var fileToken = upgradeInfo?.UpgradeUrl;
            if (!fileToken.StartsWith(_tokenSplitor))
            {
                fileToken = _tokenSplitor + fileToken;
            }

            DownloadHelper.GetFile(fileToken, packagePath, progress, cancelTokenSource, true);
        }
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }
        #endregion

        #region IFeature
        /// <summary>
        /// The machine's unique code and IP address go to the user service; a null package is
        /// logged and returns null.
        /// </summary>
        public UpgradePackageInfo GetUltrasoundMachineLatestPackageInfo(string uniqueCode, string ipAddress)
        {

            var request = new GetPackageByUniquedCodeRequest()
            {
                UniquedCode = uniqueCode,
                IpAddress = ipAddress,
            };
            var package = JsonRpcHelper.GetPackageByUniquedCode(_userService, request);
            if (package == null)
            {
                Logger.WriteLineError("UpgradeV2 GetPackageByUniquedCode Error,Result is null");
                return null;
            }
            var fileToken = package.FileUrl;
            // A blank FileUrl is passed through as it is; only a non-blank token without the
            // prefix gets it added.
            if (!string.IsNullOrWhiteSpace(fileToken) && !fileToken.StartsWith(_tokenSplitor))
            {
                fileToken = _tokenSplitor + fileToken;
            }

            return new UpgradePackageInfo()
            {
                Description = package.Description,
                UploadUserName = package.UploadUserName,
                CreateTime = package.CreateTime,
                PackageCode = package.Code,
                PackageName = package.Name,
                UniqueCode = package.UniquedCode,
                PackageSize = package.FileSize,
                PackageToken = fileToken,
                UpdateTime = package.UpdateTime,
                UploadUserCode = package.UploadUserCode,
                Version = package.Version
            };

        }
        /// <summary>
        /// Same prefixing and DownloadHelper call as the UpgradeInfo overload, but takes the file
        /// token directly.
        /// </summary>
        public void DownloadPackage(string fileToken, string packagePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            if (!fileToken.StartsWith(_tokenSplitor))
            {
                fileToken = _tokenSplitor + fileToken;
            }

            DownloadHelper.GetFile(fileToken, packagePath, progress, cancelTokenSource, true);
        }
        #endregion
    }
}
