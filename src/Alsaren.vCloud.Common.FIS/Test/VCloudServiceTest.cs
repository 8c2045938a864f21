/*
 * Runs an ordered list of connection checks for a terminal against either the old TCP-based server
 * or the newer JSON-RPC server, chosen at construction. RunTest executes the items in turn, raises
 * TestStatusChanged before and after each one, and stops at the first failure or skippable result.
 * TestFinished is raised at the end of every run. The server connection item is held separately
 * because later items reach the server through the leaf or client it opens; Retry and Skip close
 * it so that it reconnects. Execute sets the flags and terminal name the items read, and Retry and
 * Skip keep the values from the last Execute.
 */
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Alsaren.vCloud.Common.FIS.Test
{
    public class VCloudServiceTest : IVCloudServiceTest
    {
        private readonly bool _isTestInOldMode;

        private readonly bool _isSonopost;

        /// <summary>
        /// Static, so every instance shares the folder set by the most recent constructor; test
        /// items write their upload file here.
        /// </summary>
        internal static string WorkingFolder { get; private set; }

        private VCloudTestItem _currentTestItem;

        /// <summary>
        /// Always the second entry of Items; its concrete type matches _isTestInOldMode, and the
        /// casts in Retry, Skip, Close and both getters rely on that.
        /// </summary>
        protected readonly VCloudTestItem _cloudServerConnectionTest;

        public event EventHandler<VCloudServiceTestResult> TestStatusChanged;

        public IList<VCloudTestItem> Items { get; }

        public bool EnableRemedicalService { get; private set; }

        public bool EnableLiveUsService { get; private set; }

        public string TerminalName { get; private set; }

        public string VCloudHost { get; private set; }

        public int VCloudPort { get; private set; }

        public string TerminalVersion { get; private set; }

        public VCloudServiceTest(bool isTestInOldServer, string vCloudHost, int vCloudPort,
            string currentUsVersion, string workingFolder, string terminalVersion, int screenWidth, int screenHeight, string usModel, string deviceType, bool isUseHttps, bool supportLiveVideo)
        {
            VCloudHost = vCloudHost;
            VCloudPort = vCloudPort;
            TerminalVersion = terminalVersion;

            _isTestInOldMode = isTestInOldServer;

            if (_isTestInOldMode)
            {
                _cloudServerConnectionTest = new VCloudServerConnectionTest(this, currentUsVersion);
                // Sonopost terminals get the same first three items but a different live video
                // item.
                if (!CommonParameter.Instance.IsSonopost)
                {
                    // The order matters: the remedical item sends over the leaf opened by the
                    // connection item before it.
                    Items = new List < VCloudTestItem> {
                        new NetworkStatusTest(this),
                        _cloudServerConnectionTest,
                        new RemedicalServiceTest(this)
                    };

                    if (supportLiveVideo)
                    {
                        Items.Add(new LiveUsServiceTest(this, screenWidth, screenHeight));
                    }
                }
                else
                {
                    Items = new List<VCloudTestItem>
                    {
                        new NetworkStatusTest(this),
                        _cloudServerConnectionTest,
                        new RemedicalServiceTest(this),
                    };

                    if (supportLiveVideo)
                    {
                        Items.Add(new LiveUsServiceTestForSonopost(this));
                    }
                }
            }
            else
            {
                _cloudServerConnectionTest = new VCloudServerConnectionTestV2(this, isUseHttps);
                Items = new List<VCloudTestItem>
                {
                    new NetworkStatusTestV2(this),
                    _cloudServerConnectionTest,
                    new RemedicalServiceTestV2(this)
                };

                if (supportLiveVideo)
                {
                    Items.Add(new LiveUsServiceTestV2(this, screenWidth, screenHeight, usModel, deviceType, currentUsVersion));
                }
            }

            // Path.Combine with one argument returns it unchanged; a null or empty folder falls
            // back to the application base directory.
            if (!string.IsNullOrEmpty(workingFolder))
            {
                WorkingFolder = Path.Combine(workingFolder);
            }
            else
            {
                WorkingFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory);
            }
        }

        public void Execute(CancellationTokenSource cancelTokenSource, bool enableRemedicalService, 
            bool enableLiveUsService, string terminalName = null)
        {
            EnableRemedicalService = enableRemedicalService;
            EnableLiveUsService = enableLiveUsService;
            TerminalName = terminalName ?? string.Empty;

            Logger.WriteLineInfo("vCloudServiceTest - Execute vCloud server test");

            RunTest(cancelTokenSource);
        }

        public void Retry(CancellationTokenSource cancelTokenSource)
        {
            // Closing the connection item first makes the rerun open a new connection.
            if (_isTestInOldMode)
                ((VCloudServerConnectionTest)_cloudServerConnectionTest).Close();
            else
                ((VCloudServerConnectionTestV2)_cloudServerConnectionTest).Close();

            Logger.WriteLineInfo("vCloudServiceTest - Retry vCloud server test");

            // Resetting every status to None makes RunTest run all items again, since it passes
            // over only TestDone and Skipped items.
            foreach (var testItem in Items)
                testItem.Status = VCloudTestItemStatus.None;

            RunTest(cancelTokenSource);
        }

        public void Skip(CancellationTokenSource cancelTokenSource)
        {
            if (_isTestInOldMode)
                ((VCloudServerConnectionTest)_cloudServerConnectionTest).Close();
            else
                ((VCloudServerConnectionTestV2)_cloudServerConnectionTest).Close();
            // The connection item is set to None before the current item is marked. It therefore
            // reconnects on the next run, and if it is itself the current item it ends as Skipped.
            _cloudServerConnectionTest.Status = VCloudTestItemStatus.None;

            Logger.WriteLineInfo("vCloudServiceTest - Skip current vCloud server test item");

            // The run then resumes with the items after the skipped one, passing over earlier
            // TestDone items.
            if (_currentTestItem != null)
                _currentTestItem.Status = VCloudTestItemStatus.Skipped;

            RunTest(cancelTokenSource);
        }

        public void Close()
        {
            if (_isTestInOldMode)
                ((VCloudServerConnectionTest)_cloudServerConnectionTest).Close();
            else
                ((VCloudServerConnectionTestV2)_cloudServerConnectionTest).Close();
        }

        private void RunTest(CancellationTokenSource cancelTokenSource)
        {
            try
            {
                if (cancelTokenSource.IsCancellationRequested) return;

                foreach (var testItem in Items)
                {
                    // Passed and skipped items are not rerun, which lets Skip and Retry resume the
                    // same list.
                    if (testItem.Status == VCloudTestItemStatus.TestDone || testItem.Status == VCloudTestItemStatus.Skipped)
                        continue;

                    if (cancelTokenSource.IsCancellationRequested) return;

                    _currentTestItem = testItem;

                    OnTestStatusChanged(
                        new VCloudServiceTestResult(testItem.Id, VCloudTestItemStatus.TestBeginned));

                    VCloudServiceTestResult result = testItem.Execute();

                    // The status is stored before the event so handlers find it on the item.
                    testItem.Status = result.Status;

                    OnTestStatusChanged(result);

                    if (cancelTokenSource.IsCancellationRequested) return;

                    // A failure or CanSkipped ends the run; the remaining items keep their
                    // statuses until Retry resets them.
                    if (testItem.Status == VCloudTestItemStatus.TestFailed || 
                        testItem.Status == VCloudTestItemStatus.CanSkipped)
                        break;

                    if (cancelTokenSource.IsCancellationRequested) return;
                }
            }
            catch (Exception ex)
            {
                // An exception from any item is logged and ends the loop; the finally block raises
                // TestFinished in this case and after any cancellation return.
                Logger.WriteLineError($"RunTest Error:{ex}");
            }
            finally 
            { 
                OnTestFinished(); 
            }
        }

        /// <summary>
        /// Returns null in V2 mode, and in old mode until the connection item has run or after it
        /// is closed.
        /// </summary>
        public ClientLeaf GetvCloudLeaf()
        {
            if (_isTestInOldMode)
            {
                return ((VCloudServerConnectionTest)_cloudServerConnectionTest).Leaf;
            }

            return null;
        }

        /// <summary>
        /// Returns null in old mode, and in V2 mode until the connection item has run or after it
        /// is closed.
        /// </summary>
        public JsonRpcLite.Rpc.JsonRpcClient GetJsonRpcClient()
        {
            if (!_isTestInOldMode)
            {
                return ((VCloudServerConnectionTestV2)_cloudServerConnectionTest).Client;
            }

            return null;
        }

        protected virtual void OnTestStatusChanged(VCloudServiceTestResult e)
        {
            TestStatusChanged?.Invoke(this, e);
        }

        public event EventHandler TestFinished;

        private void OnTestFinished()
        {
            TestFinished?.Invoke(this, EventArgs.Empty);
        }
    }
}
