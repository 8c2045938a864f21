/*
 * Opens a keep-alive TCP ClientLeaf to the configured server, sends a connection test request with
 * the terminal name, and records the US software version the server requires. A second timed step
 * compares that required version with the version given at construction, part by part. Execute
 * runs the version step only after the connection step succeeds. The open leaf is exposed through
 * Leaf for later test items and stays open until Close.
 */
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
        /// <summary>
        /// Version of this machine, fixed at construction.
        /// </summary>
        private readonly string _currentUsVersion;

        /// <summary>
        /// Version demanded by the server; it is reset to empty at the start of each connection
        /// check and is the failure parameter of the version step.
        /// </summary>
        private string _requiredUsVersion;

        /// <summary>
        /// Connection left open after a check so other items can send over it; it is replaced on
        /// each check and released by Close.
        /// </summary>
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
            // Any status other than Successful, a timeout included, is reported with error key 2.
            if (result != VCloudSubItemTestStatus.Successful)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed,
                    _vCloudServerConnectionTestError2, _requiredUsVersion);
            }

            return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestDone);
        }

        private VCloudSubItemTestStatus CheckCurrentUsMachineVersion()
        {
            // An empty required version is only logged. Split as an empty string it gives one zero
            // part, so the check passes for any current version without negative parts.
            if (string.IsNullOrWhiteSpace(_requiredUsVersion))
            {
                Logger.WriteLineError("required US software version is empty");
            }

            if (string.IsNullOrWhiteSpace(_currentUsVersion))
            {
                Logger.WriteLineError("Current US software version is empty");
                return VCloudSubItemTestStatus.Failed;
            }

            string[] requiredVersionParts = (_requiredUsVersion ?? string.Empty).Split('.');
            string[] currentVersionParts = _currentUsVersion.Split('.');

            // Both branches walk the longer list and let the first differing part decide, with a
            // missing part counting as 0 and a non-numeric part as 0 through TryParse. For
            // example, required "1.2" against current "1.2.3" takes the second loop and passes at
            // 3 > 0. Required "2.0.1" against current "2.1" takes this loop and passes at 1 > 0.
            if (requiredVersionParts.Length >= currentVersionParts.Length)
            {
                for (int i = 0; i < requiredVersionParts.Length; i++)
                {
                    int currentPart = 0;
                    int requiredPart = 0;
                    if (currentVersionParts.Length - 1 < i)
                    {
                        currentPart = 0;
                    }
                    else
                    {
                        int.TryParse(currentVersionParts[i], out currentPart);
                    }

                    int.TryParse(requiredVersionParts[i], out requiredPart);
                    if (currentPart > requiredPart)
                    {
                        return VCloudSubItemTestStatus.Successful;
                    }

                    if (currentPart < requiredPart)
                    {
                        return VCloudSubItemTestStatus.Failed;
                    }
                }

                // All parts are equal, so the current version meets the requirement.
                return VCloudSubItemTestStatus.Successful;
            }

            for (int i = 0; i < currentVersionParts.Length; i++)
            {
                int currentPart = 0;
                int requiredPart = 0;
                if (requiredVersionParts.Length - 1 < i)
                {
                    requiredPart = 0;
                }
                else
                {
                    int.TryParse(requiredVersionParts[i], out requiredPart);
                }

                int.TryParse(currentVersionParts[i], out currentPart);
                if (currentPart > requiredPart)
                {
                    return VCloudSubItemTestStatus.Successful;
                }

                if (currentPart < requiredPart)
                {
                    return VCloudSubItemTestStatus.Failed;
                }
            }

            return VCloudSubItemTestStatus.Successful;
        }

        private VCloudSubItemTestStatus CheckvCloudServerConnected()
        {
            // Reset first so a failure or timeout here does not leave a version from an earlier
            // run.
            _requiredUsVersion = string.Empty;
            int port = VCloudServiceTest.VCloudPort;
            string host = VCloudServiceTest.VCloudHost;

            // A new leaf is made on every check; VCloudServiceTest calls Close before Retry and
            // Skip rerun the items.
            Leaf = new ClientLeaf(new LeafIdContext(),
                LeafMode.KeepAlive, new TcpCreator(host, port));

            // An offline leaf is closed but stays assigned to Leaf.
            if (!Leaf.Online)
            {
                Leaf.Close();
                return VCloudSubItemTestStatus.Failed;
            }

            using (TerminalConnectionTestRequest req =
                MessagePool.GetMessage<TerminalConnectionTestRequest>())
            {
                req.TerminalName = VCloudServiceTest.TerminalName;
                // 10000 is the limit passed to Send; a null reply, or one that does not convert,
                // counts as Failed.
                var result = ClientLeafExtension.Send(Leaf, req, 10000);

                if (result == null) return VCloudSubItemTestStatus.Failed;

                TerminalConnectionTestResult vResult =
                    TerminalConnectionTestResult.Convert(result);

                if (vResult == null)
                    return VCloudSubItemTestStatus.Failed;

                _requiredUsVersion = vResult.RequriedUsVersion;
            }

            Logger.WriteLineInfo("vCloudServiceTest - Required US version is " + _requiredUsVersion);
            return VCloudSubItemTestStatus.Successful;
        }

        /// <summary>
        /// Does nothing to a null Leaf and clears the property, so GetvCloudLeaf returns null
        /// afterwards.
        /// </summary>
        public void Close()
        {
            Leaf?.Close();

            Leaf = null;
        }
    }
}
