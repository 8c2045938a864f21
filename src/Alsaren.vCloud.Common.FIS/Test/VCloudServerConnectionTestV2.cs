/*
 * Checks the newer server by building a JSON-RPC client over HTTP or HTTPS to the configured host
 * and port, then calling Echo on the IAlsarenServerService proxy. A reply with code 0 counts as
 * connected. The client stays in Client for later items, such as the V2 storage item, until Close
 * disposes it.
 */
using JsonRpcLite.Network;
using JsonRpcLite.Rpc;
using System;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Helper;
using WingInterfaceLibrary.Interface;

namespace Alsaren.vCloud.Common.FIS.Test
{
    public class VCloudServerConnectionTestV2 : VCloudTestItem
    {
        private readonly string _prefix;

        private JsonRpcHttpClientEngine _clientEngine;

        private IAlsarenServerService _alsarenServerService;

        public JsonRpcClient Client { get; private set; }

        private readonly string _vCloudServerConnectionTestError1 = "vCloudServerConnectionTestError1";
        private readonly string _vCloudServerConnectionTestError2 = "vCloudServerConnectionTestError2";

        public VCloudServerConnectionTestV2(VCloudServiceTest vCloudServiceTest, bool isUseHttps) :
            base("vCloudServerConnection", vCloudServiceTest)
        {
            _prefix = "http://";
            if (isUseHttps)
            {
                _prefix = "https://";
            }
        }

        public override VCloudServiceTestResult Execute()
        {
            var result = TimeoutExecute(CheckvCloudServerConnected, 5000);
            if (result == VCloudSubItemTestStatus.Timeout)
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(001)");
            if (result == VCloudSubItemTestStatus.Failed)
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed,
                    _vCloudServerConnectionTestError1, VCloudServiceTest.VCloudPort);

            return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestDone);
        }

        private VCloudSubItemTestStatus CheckvCloudServerConnected()
        {
            try
            {
                // A new client and engine are made on every check; the previous client is disposed
                // only through Close.
                Client = new JsonRpcClient();
                _clientEngine = new JsonRpcHttpClientEngine($"{_prefix}{VCloudServiceTest.VCloudHost}:{VCloudServiceTest.VCloudPort}");
                Client.UseEngine(_clientEngine);
                _alsarenServerService = Client.CreateProxy<IAlsarenServerService>(6000);

                var result = JsonRpcHelper.Echo(_alsarenServerService);
                // A null reply or any nonzero Code is a failure; exceptions from building the
                // client or from the call are logged and also give Failed.
                if (result == null || result.Code != 0)
                {
                    return VCloudSubItemTestStatus.Failed;
                }

                return VCloudSubItemTestStatus.Successful;
            }
            catch (Exception ex)
            {
                Logger.WriteLineInfo($"vCloudServiceTest - CheckvCloudServerConnected Error :{ex}");
                return VCloudSubItemTestStatus.Failed;
            }
        }

        public void Close()
        {
            // Acts only when a client exists, clearing the engine and proxy with it, so
            // GetJsonRpcClient returns null until the next check.
            if (Client != null)
            {
                Client.Dispose();
                Client = null;

                _clientEngine = null;
                _alsarenServerService = null;
            }
        }
    }
}
