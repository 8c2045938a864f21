/*
 * Checks the remedical service used by the old TCP-based server in two timed steps. First it asks
 * the server, over the shared ClientLeaf, for the data target address and builds a TcpCreator from
 * it. Then it fetches storage settings and uploads a small text file. The storage step runs only
 * when the address step succeeded, and its failure result carries the port parsed in the first
 * step. Storage settings are fetched once and cached under a lock. The leaf comes from
 * VCloudServiceTest.GetvCloudLeaf, so the server connection item must have run earlier in the same
 * list.
 */
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Storage.ObjectStorageInfo;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.Protocol;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;
using System;
using System.IO;

namespace Alsaren.vCloud.Common.FIS.Test
{
    public class RemedicalServiceTest : VCloudTestItem
    {
        /// <summary>
        /// Reset at the start of every address check and set only when a TcpCreator could be built.
        /// </summary>
        private ITcpCreator _tcpCreator;
        /// <summary>
        /// Port parsed from the server-supplied address, defaulting to 80; Execute passes it as the
        /// parameter of the storage failure result.
        /// </summary>
        private int _port;

        /// <summary>
        /// Storage settings from the server, filled by GetRemedicalStorageInfo and guarded by
        /// _terminalStorageInfoLocker.
        /// </summary>
        private StorageInfo _terminalStorageInfo;

        public bool IsEnable => VCloudServiceTest.EnableRemedicalService;

        /// <summary>
        /// Error keys: 1 is returned when the service is disabled, 2 when no usable address came
        /// back, 3 when the upload failed.
        /// </summary>
        private readonly string _remedicalServiceTestError1 = "RemedicalServiceTestError1";

        private readonly string _remedicalServiceTestError2 = "RemedicalServiceTestError2";

        private readonly string _remedicalServiceTestError3 = "RemedicalServiceTestError3";

        private readonly object _terminalStorageInfoLocker = new object();

        public RemedicalServiceTest(VCloudServiceTest vCloudServiceTest) : base("RemedicalService", vCloudServiceTest)
        {
            
        }

        /// <summary>
        /// The finalizer clears the cached settings under the same lock that
        /// GetRemedicalStorageInfo uses.
        /// </summary>
        ~RemedicalServiceTest()
        {
            lock (_terminalStorageInfoLocker)
            {
                _terminalStorageInfo = null;
            }
        }

        public override VCloudServiceTestResult Execute()
        {
            // CanSkipped makes the runner stop after this item, like a failure, but with a
            // distinct status.
            if (!IsEnable)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.CanSkipped, _remedicalServiceTestError1,
                    "(201)");
            }

            // 5000 here and 10000 below are the limits passed to TimeoutExecute; a timeout and a
            // failure give different error keys and codes.
            var result = TimeoutExecute(CheckRemedicalServiceUrl, 5000);

            if (result == VCloudSubItemTestStatus.Timeout)
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(202)");
            if (result == VCloudSubItemTestStatus.Failed)
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _remedicalServiceTestError2,
                    "(203)");

            result = TimeoutExecute(CheckRemedicalStorageServer, 10000);

            if (result == VCloudSubItemTestStatus.Timeout)
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(204)");
            if (result == VCloudSubItemTestStatus.Failed)
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _remedicalServiceTestError3,
                    _port);

            return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestDone);
        }

        private VCloudSubItemTestStatus CheckRemedicalStorageServer()
        {
            // The test file is rewritten on every run in the shared working folder, replacing any
            // earlier copy.
            string filePath = Path.Combine(VCloudServiceTest.WorkingFolder, "RemedicalTest");
            File.WriteAllText(filePath, "Just test for remedical storage!");

            // UploadHelper returns a string; null or empty is taken as failure and anything else
            // as success.
            string result = UploadHelper.UploadFile(GetRemedicalStorageInfo(), filePath,
                string.Empty, null, null);

            if (string.IsNullOrEmpty(result))
                return VCloudSubItemTestStatus.Failed;

            return VCloudSubItemTestStatus.Successful;
        }

        private VCloudSubItemTestStatus CheckRemedicalServiceUrl()
        {
            // Cleared first so a failed run leaves no creator from an earlier run.
            _tcpCreator = null;
            string serverUrl = string.Empty;

            ClientLeaf leaf = VCloudServiceTest.GetvCloudLeaf();

            using (GetTerminalDataTargetUrlRequest req = MessagePool.GetMessage<GetTerminalDataTargetUrlRequest>())
            {
                var result = ClientLeafExtension.Send(leaf, req, 10000);
                // When Convert gives null, serverUrl stays empty and the check fails.
                var r = GetTerminalDataTargetUrlResult.Convert(result);

                if (r != null)
                    serverUrl = r.ServerUrl;
            }

            if (string.IsNullOrEmpty(serverUrl))
                return VCloudSubItemTestStatus.Failed;

            // The address is split on ':' and a second part is the port, e.g. "srv:8080" gives
            // host "srv" and port 8080, while "srv" keeps port 80; any other part count also keeps
            // 80 and uses the first part as host.
            string[] strs = serverUrl.Split(':');

            _port = 80;
            if (strs.Length == 2)
            {
                _port = int.Parse(strs[1]);
            }

            string host = strs[0];
            
            TcpCreator creator = null;

            try
            {
                // Building a TcpCreator is the success criterion; an exception from its
                // constructor is logged and turned into Failed.
                creator = new TcpCreator(host, _port);
            }
            catch (Exception ex)
            {
                Logger.WriteLineInfo($"RemedicalSericeTest - TcpCreator ex:{ex}");
            }

            if (creator == null)
                return VCloudSubItemTestStatus.Failed;

            _tcpCreator = creator;
            return VCloudSubItemTestStatus.Successful;
        }

        /// <summary>
        /// Returns the cached settings or asks the server for them; if the reply converts to null
        /// the field stays null, so null goes to the caller and the next call asks again.
        /// </summary>
        StorageInfo GetRemedicalStorageInfo()
        {
            lock (_terminalStorageInfoLocker)
            {
                if (_terminalStorageInfo == null)
                {
                    using (GetTerminalvCloudStorageInfoRequest req =
                        MessagePool.GetMessage<GetTerminalvCloudStorageInfoRequest>())
                    {
                        ClientLeaf leaf = VCloudServiceTest.GetvCloudLeaf();

                        // The terminal version is set on the request before it is sent with a
                        // limit of 10000.
                        req.TerminalVersion = VCloudServiceTest.TerminalVersion;
                        var r = ClientLeafExtension.Send(leaf, req, 10000);
                        var result = GetTerminalvCloudStorageInfoResult.Convert(r);

                        if (result != null)
                        {
                            string url = result.StorageServerUrl;
                            StorageType type = result.StorageType;
                            string config = result.CloudConfig;

                            _terminalStorageInfo = new StorageInfo
                            {
                                Url = url,
                                StorageType = type,
                                Config = config
                            };

                            // Node mapping is initialized from the new settings' StorageNodeItems,
                            // only when settings are first built.
                            NodeMapping.NodeMappingInilization(_terminalStorageInfo.StorageNodeItems);
                        }
                    }
                }

                return _terminalStorageInfo;
            }
        }
    }
}
