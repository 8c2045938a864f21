using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal;

namespace Alsaren.vCloud.Common.FIS.Test
{
    public class VCloudServerConnectionTest : VCloudTestItem
    {
        private readonly string _currentUsVersion;

        private string _requriedUsVersion;

        public ClientLeaf Leaf { get; private set; }

        private readonly string _vCloudServerConnectionTestError1 = "vCloudServerConnectionTestError1";
        private readonly string _vCloudServerConnectionTestError2 = "vCloudServerConnectionTestError2";

        public VCloudServerConnectionTest(VCloudServiceTest vCloudServiceTest, string currentUsVersion) :
            base("vCloudServerConnection", vCloudServiceTest)
        {
            _currentUsVersion = currentUsVersion;
        }

        public override VCloudServiceTestResult Execute()
        {
            var result = TimeoutExecute(CheckvCloudServerConnected, 5000);
            if (result == VCloudSubItemTestStatus.Timeout)
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(001)");
            if (result == VCloudSubItemTestStatus.Failed)
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed,
                    _vCloudServerConnectionTestError1, VCloudServiceTest.VCloudPort);

            result = TimeoutExecute(CheckCurrentUsMachineVersion, 5000);
            if (result != VCloudSubItemTestStatus.Successful)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed,
                    _vCloudServerConnectionTestError2, _requriedUsVersion);
            }

            return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestDone);
        }

        private VCloudSubItemTestStatus CheckCurrentUsMachineVersion()
        {
            if (string.IsNullOrWhiteSpace(_requriedUsVersion))
            {
                Logger.WriteLineError("required US software version is empty");
            }

            if (string.IsNullOrWhiteSpace(_currentUsVersion))
            {
                Logger.WriteLineError("Current US software version is empty");
                return VCloudSubItemTestStatus.Failed;
            }

            string[] cols = (_requriedUsVersion ?? string.Empty).Split('.');
            string[] cols2 = _currentUsVersion.Split('.');

            if (cols.Length >= cols2.Length)
            {
                for (int i = 0; i < cols.Length; i++)
                {
                    int mV2 = 0;
                    int mV1 = 0;
                    if (cols2.Length - 1 < i)
                    {
                        mV2 = 0;
                    }
                    else
                    {
                        int.TryParse(cols2[i], out mV2);
                    }

                    int.TryParse(cols[i], out mV1);
                    if (mV2 > mV1)
                    {
                        return VCloudSubItemTestStatus.Successful;
                    }

                    if (mV2 < mV1)
                    {
                        return VCloudSubItemTestStatus.Failed;
                    }
                }

                return VCloudSubItemTestStatus.Successful;
            }

            for (int i = 0; i < cols2.Length; i++)
            {
                int mV = 0;
                int mV2 = 0;
                if (cols.Length - 1 < i)
                {
                    mV2 = 0;
                }
                else
                {
                    int.TryParse(cols[i], out mV2);
                }

                int.TryParse(cols2[i], out mV);
                if (mV > mV2)
                {
                    return VCloudSubItemTestStatus.Successful;
                }

                if (mV < mV2)
                {
                    return VCloudSubItemTestStatus.Failed;
                }
            }

            return VCloudSubItemTestStatus.Successful;
        }

        private VCloudSubItemTestStatus CheckvCloudServerConnected()
        {
            _requriedUsVersion = string.Empty;
            int port = VCloudServiceTest.VCloudPort;
            string host = VCloudServiceTest.VCloudHost;

            Leaf = new ClientLeaf(new LeafIdContext(),
                LeafMode.KeepAlive, new TcpCreator(host, port));

            if (!Leaf.Online)
            {
                Leaf.Close();
                return VCloudSubItemTestStatus.Failed;
            }

            using (TerminalConnectionTestRequest req =
                MessagePool.GetMessage<TerminalConnectionTestRequest>())
            {
                req.TerminalName = VCloudServiceTest.TerminalName;
                var result = ClientLeafExtension.Send(Leaf, req, 10000);

                if (result == null) return VCloudSubItemTestStatus.Failed;

                TerminalConnectionTestResult vResult =
                    TerminalConnectionTestResult.Convert(result);

                if (vResult == null)
                    return VCloudSubItemTestStatus.Failed;

                _requriedUsVersion = vResult.RequriedUsVersion;
            }

            Logger.WriteLineInfo("vCloudServiceTest - Required US version is " + _requriedUsVersion);
            return VCloudSubItemTestStatus.Successful;
        }

        public void Close()
        {
            Leaf?.Close();

            Leaf = null;
        }
    }
}
