/*
 * Wraps a shared ClientLeaf connection to ask a server about upgrade versions, packages and FIS
 * patches, and downloads package files either through DownloadHelper or over a separate ClientLeaf
 * built from the package URL. The query methods fill a request, send it on the shared leaf with a
 * timeout argument of 10000, and copy the converted reply into an info object. They return null,
 * or an UpgradeInfo with an empty URL, when the reply does not convert. The chunked downloads ask
 * for data starting at the current file length and append it until the file reaches the size the
 * server reports. The constructor subscribes to the leaf's MessageArrived so that
 * ModifyFISNotification messages raise ForceUpgraded, and Dispose removes that handler.
 */
using System;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Network.Transfer.JsonProtocol;
using Alsaren.IUS.Common.Tools;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialLog;
using Alsaren.vCloud.Protocol.Messages.Upgrade;
using System.IO;
using Alsaren.vCloud.Common.Storage.Download;
namespace Alsaren.vCloud.Common.FIS.Upgraders
{
    /// <summary>
    /// 升级器
    /// </summary>
    internal class Upgraders : IUpgraders
    {
        /// <summary>
        /// Prefixes for download URLs; the DownloadPackage overloads with a progress callback add
        /// the first one when a URL begins with neither.
        /// </summary>
        private const string _tokenSplitor = "1!U$";
        private const string _tokenSplitor2 = "0!U$";
        /// <summary>
        /// Shared connection for queries and notifications; it is supplied by the caller and never
        /// closed here, unlike the leaves created per download.
        /// </summary>
        private readonly ClientLeaf _leaf;
        /// <summary>
        /// Guards DoDispose so the MessageArrived handler is removed only once, however often
        /// Dispose is called.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="leaf"></param>
        public Upgraders(ClientLeaf leaf)
        {
            _leaf = leaf;
            // From here on, every message arriving on the leaf passes through OnMessageArrived
            // until DoDispose removes the handler.
            _leaf.MessageArrived += OnMessageArrived;
        }
        /// <summary>
        /// 析构函数
        /// </summary>
        ~Upgraders()
        {
            // Runs only when Dispose was never called, because Dispose suppresses finalization.
            Dispose();
        }

        /// <summary>
        /// 获取最新升级版本
        /// </summary>
        /// <returns></returns>
        public PackageInfo GetUpgradeVersion(UpgradePlatform platform, UpgradeType upgradeType)
        {
            using (var msg = MessagePool.GetMessage<GetUpgradeVersionRequest>())
            {
                msg.Platform = platform;
                msg.Type = upgradeType;
                var result = GetUpgradeVersionResult.Convert(_leaf.Send(msg, 10000));
                // When the reply does not convert to GetUpgradeVersionResult, the method falls
                // through and returns null.
                if (null != result)
                {
                    string url = result.UpgradeUrl;
                    Version version = result.Version;
                    // The MD5 from the reply is handed to PackageInfo as the byte array produced
                    // by GetBytes.
                    var md5 = result.FileMD5.GetBytes();
                    return new PackageInfo(version, url, md5);
                }
            }
            return null;
        }

        /// <summary>
        /// Downloads over a new Sequence-mode leaf built from the URL. Each reply the Send callback
        /// receives that converts has its FileData appended to packagePath plus ".tmp", and the
        /// temp file then replaces the package.
        /// </summary>
        public void DownloadPackage(string url, string packagePath, UpgradePlatform platform, UpgradeType upgradeType)
        {
            var tcpCreator = new TcpCreator(url);
            using (var download = MessagePool.GetMessage<GetUpgradeFileDataRequest>())
            {
                download.Platform = platform;
                download.Type = upgradeType;
                string tempFile = packagePath + ".tmp";
                // File.Create truncates any earlier temp file, so every call writes from zero
                // bytes.
                using (System.IO.FileStream stream = System.IO.File.Create(tempFile))
                {
                    var leaf = new ClientLeaf(new LeafIdContext(), LeafMode.Sequence, tcpCreator);
                    try
                    {
                        leaf.Send(download, sendResult =>
                        {
                            var result = GetUpgradeFileDataResult.Convert(sendResult.Result);
                            if (result != null)
                            {
                                var buffer = result.FileData.GetBytes();
                                stream.Write(buffer, 0, buffer.Length);
                            }
                        });
                    }
                    finally
                    {
                        // Closing in finally releases the connection even when Send throws, and it
                        // happens before the stream is disposed.
                        leaf.Close();
                    }
                }
                // The target is deleted first because File.Move throws when the destination
                // exists; the move runs only after the stream is closed.
                FileHelper.DeleteFile(packagePath);
                System.IO.File.Move(tempFile, packagePath);
            }
        }

        /// <summary>
        /// Continues a partial file at packagePath by requesting data from its current length and
        /// appending each chunk until the length reaches result.FileSize. For example, with a
        /// 100-byte file and FileSize 250, the first request sends FilePosition 100, and a 150-byte
        /// reply ends the loop at length 250.
        /// </summary>
        public void ResumeDownloadPackage(string url, string packagePath, UpgradePlatform platform, UpgradeType upgradeType)
        {
            var tcpCreator = new TcpCreator(url);
            var leaf = new ClientLeaf(new LeafIdContext(), LeafMode.Sequence, tcpCreator);
            try
            {
                // 从已有的部分继续下载
                using (var fileStream = File.Open(packagePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    while (true)
                    {
                        using (var download = MessagePool.GetMessage<BreakpointDownloadUpgradeFileDataRequest>())
                        {
                            download.Platform = platform;
                            download.Type = upgradeType;
                            // FilePosition is an int, so the offset is the stream length cast to
                            // int.
                            download.FilePosition = (int)fileStream.Length;
                            // A fresh token is applied for every chunk request on this leaf.
                            var result = BreakpointDownloadUpgradeFileDataResult.Convert(leaf.Send(leaf.ApplyToken(), download, 10000));
                            if (null == result)
                                return;
                            BufferSaver.Save(result.FileData, fileStream);
                            if (fileStream.Length >= result.FileSize)
                                return;
                        }
                    }
                }
            }
            finally
            {
                // Closing in finally covers both return paths as well as exceptions.
                leaf.Close();
            }
        }

        /// <summary>
        /// Looks up the latest package for a unique code and copies the reply fields into
        /// UpgradePackageInfo; it returns null when there is no reply or the reply does not
        /// convert.
        /// </summary>
        public UpgradePackageInfo GetUltrasoundMachineLatestPackageInfo(string uniqueCode)
        {
            using (var request = MessagePool.GetMessage<QueryLatestPackageRequest>())
            {
                request.UniquedCode = uniqueCode;
                var result = _leaf.Send(request, 10000);
                if (null == result)
                    return null;
                var package = GetPackageResult.Convert(result);
                if (null != package)
                {
                    string uploadName = package.CreateUserName;
                    string description = package.Description;
                    string fileName = package.FileName;
                    int fileSize = package.FileSize;
                    string fileToken = package.FileToken;
                    DateTime updateTime = package.UpdateTime;
                    string version = package.Version;
                    return new UpgradePackageInfo()
                    {
                        PackageName = fileName,
                        Version = version,
                        UniqueCode = uniqueCode,
                        Description = description,
                        PackageToken = fileToken,
                        PackageSize = fileSize,
                        UploadUserName = uploadName,
                        UpdateTime = updateTime
                    };
                }
            }
            return null;
        }

        public void DownloadPackage(string url, string packagePath, Action<double> progress = null, System.Threading.CancellationTokenSource cancelTokenSource = null)
        {
            // Any URL lacking both prefixes gets _tokenSplitor, so "abc" becomes "1!U$abc", while
            // a URL already starting with "0!U$" is passed unchanged.
            if (!url.StartsWith(_tokenSplitor) && !url.StartsWith(_tokenSplitor2))
            {
                url = _tokenSplitor + url;
            }

            DownloadHelper.GetFile(url, packagePath, progress, cancelTokenSource, true);

        }

        /// <summary>
        /// Applies the same prefix rule as the synchronous overload, then awaits GetFileAsync.
        /// </summary>
        public async System.Threading.Tasks.Task DownloadPackageAsync(string url, string packagePath, Action<double> progress = null, System.Threading.CancellationTokenSource cancelTokenSource = null)
        {
            if (!url.StartsWith(_tokenSplitor) && !url.StartsWith(_tokenSplitor2))
            {
                url = _tokenSplitor + url;
            }
            await DownloadHelper.GetFileAsync(url, packagePath, progress, cancelTokenSource);
        }

        /// <summary>
        /// Requests the latest FIS patch for the patch type and OS, also telling the server whether
        /// this client is a Sonopost through CommonParameter.Instance.
        /// </summary>
        public UpgradePatchInfo GetLatestFISPatch(DevicePatchType patchType, ClientOSType osType)
        {
            using (var request = MessagePool.GetMessage<GetPatchFISRequest>())
            {
                request.PatchType = patchType;
                request.FitPlatform = osType;
                request.IsSonopost = CommonParameter.Instance.IsSonopost;
                var message = _leaf.Send(request, 10000);
                var result = GetPatchFISResult.Convert(message);
                if (null != result)
                {
                    var patchT = result.PatchType;
                    var version = result.Version;
                    var fileUrl = result.FileUrl;
                    var description = result.Description;
                    return new UpgradePatchInfo(patchT, version, fileUrl, description);
                }
            }
            return null;
        }

        /// <summary>
        /// Only detaches the handler; the shared leaf stays open because the caller owns it.
        /// </summary>
        private void DoDispose()
        {
            if (!_disposed)
            {
                _leaf.MessageArrived -= OnMessageArrived;
                _disposed = true;
            }
        }

        /// <summary>
        /// Raised with a null sender, not this instance, whenever a ModifyFISNotification arrives
        /// on the shared leaf.
        /// </summary>
        public event EventHandler<UpgradePatchInfo> ForceUpgraded;

        private void OnMessageArrived(object sender, Message e)
        {
            // Every message on the shared leaf reaches this point, and those that do not convert
            // to ModifyFISNotification are ignored.
            var modify = ModifyFISNotification.Convert(e);
            if (null != modify)
            {
                HandleModifyFISNotification(modify);
            }
        }

        private void HandleModifyFISNotification(ModifyFISNotification modifyFISNotification)
        {
            ForceUpgraded?.Invoke(null, new UpgradePatchInfo(modifyFISNotification.PatchType, modifyFISNotification.Version, modifyFISNotification.FileUrl, modifyFISNotification.Description));
        }

        #region IFeature
        /// <summary>
        /// Returns an UpgradeInfo carrying the server's URL and storage type only for a real
        /// upgrade. In every other case, including exceptions, it returns one with an empty
        /// UpgradeUrl, so callers must test the URL rather than null.
        /// </summary>
        public UpgradeInfo IsHasNewPackage(UpgradePlatform platform, UpgradeType upgradeType, string version)
        {
            try
            {
                // Unlike the other queries, this request is created with new rather than taken
                // from MessagePool.
                using (var msg = new GetUpgradeInfoRequest())
                {
                    msg.Platform = platform;
                    msg.Type = upgradeType;
                    msg.CurrentVersion = version;

                    var currentVersion = new Version("1.0.0.0");
                    Version.TryParse(version, out currentVersion);
                    var result = GetUpgradeInfoResult.Convert(_leaf.Send(msg, 10000));
                    if (null != result)
                    {
                        var newVersion = new Version("1.0.0.0");
                        Version.TryParse(result.NewVersion, out newVersion);
                        Logger.WriteLineInfo(string.Format("The latest version is {0} in server", newVersion));
                        // Both conditions must hold, and Version compares component by component:
                        // a server version of 2.1.10 against a current 2.1.9 qualifies, but an
                        // equal version or an UpgadeType of None does not.
                        if (result.UpgadeType != UpgradeTypeEnum.None && newVersion > currentVersion)
                        {
                            string url = result.UpgradeUrl;
                            return new UpgradeInfo()
                            {
                                UpgradeUrl = url,
                                StorageType = result.StorageType,
                                UpgradeType = upgradeType,
                                UpgradePlatform = platform,
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("DownloadUFilePackage Error:{0}", ex));
            }

            return new UpgradeInfo()
            {
                UpgradeUrl = "",
                UpgradeType = upgradeType,
                UpgradePlatform = platform,
            };
        }
        /// <summary>
        /// Qiniu storage is fetched through DownloadHelper with the URL as given. Any other storage
        /// type is downloaded in chunks over a LongConnection leaf into a file with the extension
        /// changed to tmp, which is then moved to packagePath. Failures are only logged, so the
        /// method returns normally whether or not the file arrived.
        /// </summary>
        public void DownloadPackage(string packagePath, UpgradeInfo upgradeInfo, Action<double> progress = null, System.Threading.CancellationTokenSource cancelTokenSource = null)
        {
            try
            {
                if (upgradeInfo.StorageType == StorageType.Qiniu)
                {
                    DownloadHelper.GetFile(upgradeInfo.UpgradeUrl, packagePath, progress, cancelTokenSource, true);
                }
                else
                {
                    var tcpCreator = new TcpCreator(upgradeInfo.UpgradeUrl);
                    var leaf = new ClientLeaf(new LeafIdContext(), LeafMode.LongConnection, tcpCreator);
                    // 制作临时文件路径
                    string tempFile  = Path.ChangeExtension(packagePath, "tmp");
                    // 删除临时文件和目标文件
                    FileHelper.DeleteFile(packagePath);
                    // Starting from no files means the first chunk is requested from offset zero
                    // and the final Move does not meet an existing target.
                    FileHelper.DeleteFile(tempFile);

                    // 分块下载
                    bool downloadSucceed = false;
                    // FileMode.Create truncates the file, so the stream length starts at zero.
                    using (var fileStream = File.Open(tempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        while (!downloadSucceed)
                        {
                            // 是否取消下载
                            if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                            {
                                // Cancellation is checked only before each chunk request; a
                                // request already sent is allowed to finish.
                                FileHelper.DeleteFile(tempFile);
                                leaf.Close();
                                return;
                            }
                            // The saved length is the offset of the next chunk, so each request
                            // resumes right after the bytes already written.
                            var len = (int)fileStream.Length;
                            using (var download = MessagePool.GetMessage<BreakpointDownloadUpgradeFileDataRequest>())
                            {
                                download.Platform = upgradeInfo.UpgradePlatform;
                                download.Type = upgradeInfo.UpgradeType;
                                download.FilePosition = len;

                                // 分配令牌
                                var token = leaf.ApplyToken();
                                var message = leaf.Send(token, download, 10000);
                                var result = BreakpointDownloadUpgradeFileDataResult.Convert(message);
                                if (null != result)
                                {
                                    // 保存到临时文件中
                                    BufferSaver.Save(result.FileData, fileStream);
                                    // 报告进度
                                    if (fileStream.Length >= result.FileSize)
                                    {
                                        if (null != progress)
                                            progress(1.0);
                                        // 下载成功
                                        downloadSucceed = true;
                                    }
                                    else
                                    {
                                        // Progress is the saved fraction; for example, 300 of 1200
                                        // bytes reports 0.25.
                                        if (null != progress)
                                            progress(1.0 * fileStream.Length / result.FileSize);
                                    }

                                }
                                else
                                {
                                    // 服务器无应答，下载失败
                                    FileHelper.DeleteFile(tempFile);
                                    // A missing reply ends the download without a retry, after the
                                    // temp file is removed.
                                    leaf.Close();
                                    return;
                                }
                            }
                        }
                    }
                    // Reached only after a complete download; the leaf is closed before the temp
                    // file becomes the package.
                    leaf.Close();
                    File.Move(tempFile, packagePath);
                }
                
            }
            catch(Exception ex)
            {
                Logger.WriteLineError(string.Format("DownloadUFilePackage Error:{0}", ex));
            }
        }
        /// <summary>
        /// Detaches the handler and suppresses finalization so the finalizer does not repeat the
        /// work.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
