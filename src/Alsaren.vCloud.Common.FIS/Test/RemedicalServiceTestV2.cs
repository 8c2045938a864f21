/*
 * Checks the storage service of the newer JSON-RPC server in one timed step: it asks the server
 * for a test upload target and uploads a small text file to it. Storage settings come from the
 * IStorageService proxy on the client opened by the V2 connection item and are cached under a
 * lock. They supply the URL, content type and authorization for the upload. A disabled service
 * ends with CanSkipped, and an upload failure reports the server port as its parameter.
 */
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.Common.Storage.ObjectStorageInfo;
using Alsaren.vCloud.Common.Storage.Upload;
using System;
using System.IO;
using WingInterfaceLibrary.DTO.Storage;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.Request.Storage;

namespace Alsaren.vCloud.Common.FIS.Test
{
    public class RemedicalServiceTestV2 : VCloudTestItem
    {
        /// <summary>
        /// Upload target returned by the server for the test file name; filled by
        /// GetRemedicalStorageInfo and cleared by the finalizer.
        /// </summary>
        private StorageServiceSettingDTO _terminalStorageInfo;

        public bool IsEnable => VCloudServiceTest.EnableRemedicalService;

        private readonly string _remedicalServiceTestError1 = "RemedicalServiceTestError1";

        private readonly string _remedicalServiceTestError2 = "RemedicalServiceTestError2";

        private readonly string _remedicalServiceTestError3 = "RemedicalServiceTestError3";

        private readonly string _testFileName = "RemedicalTest";

        private readonly object _terminalStorageInfoLocker = new object();

        public RemedicalServiceTestV2(VCloudServiceTest vCloudServiceTest) : base("RemedicalService", vCloudServiceTest)
        {
            
        }

        ~RemedicalServiceTestV2()
        {
            lock (_terminalStorageInfoLocker)
            {
                _terminalStorageInfo = null;
            }
        }

        public override VCloudServiceTestResult Execute()
        {
            if (!IsEnable)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.CanSkipped, _remedicalServiceTestError1,
                    "(201)");
            }

            // There is no address step here, so error key 2 is never returned.
            var result = TimeoutExecute(CheckRemedicalStorageServer, 10000);

            if (result == VCloudSubItemTestStatus.Timeout)
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(204)");
            if (result == VCloudSubItemTestStatus.Failed)
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _remedicalServiceTestError3,
                    VCloudServiceTest.VCloudPort);

            return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestDone);
        }

        private VCloudSubItemTestStatus CheckRemedicalStorageServer()
        {
            string filePath = Path.Combine(VCloudServiceTest.WorkingFolder, _testFileName);
            File.WriteAllText(filePath, "Just test for remedical storage!");

            var setting = GetRemedicalStorageInfo();
            if (setting == null)
                return VCloudSubItemTestStatus.Failed;

            // The buffer is sized from the file length and filled by one Read call before the
            // upload.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                byte[] buffer = new byte[fs.Length];
                fs.Read(buffer, 0, buffer.Length);

                // The cached field is the same object just returned as setting, so it is non-null
                // here.
                if (UploadFileHelper.UploadFile(_terminalStorageInfo.StorageUrl, buffer,
                    _terminalStorageInfo.ContentType, _terminalStorageInfo.Authorization, null, null))
                    return VCloudSubItemTestStatus.Successful;
                return VCloudSubItemTestStatus.Failed;
            }
        }

        StorageServiceSettingDTO GetRemedicalStorageInfo()
        {
            lock (_terminalStorageInfoLocker)
            {
                try
                {
                    // A null cache, including one left by a failed earlier call, triggers a new
                    // request that names the test file.
                    if (_terminalStorageInfo == null)
                    {
                        var service = VCloudServiceTest.GetJsonRpcClient().CreateProxy<IStorageService>();
                        CheckStorageRequest req = new CheckStorageRequest
                        {
                            FileName = _testFileName
                        };

                        _terminalStorageInfo = JsonRpcHelper.GetStorageTestUrl(service, req);
                    }

                    return _terminalStorageInfo;
                }
                catch (Exception ex)
                {
                    Logger.WriteLineInfo($"RemedicalServiceTestV2 - GetRemdicalStorageInfo Error :{ex}");
                    return null;
                }
            }
        }
    }
}
