/*
 * Client side of the terminal log-upload exchange over a ClientLeaf, bound to one terminal id.
 * GetUploadLogRule and UploadDeviceLogs each send a pooled request carrying that id and wait for
 * the reply. The constructor subscribes to the leaf's incoming messages, so a server-pushed
 * UploadLogNotification raises UploadLogRuleChanged. Dispose removes that subscription, after
 * which no further rule changes are raised.
 */
using System.Collections.Generic;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialLog;

namespace Alsaren.vCloud.Common.FIS.Log
{
    internal class Log : ILog
    {
        private readonly string _terminalId;
        
        private readonly ClientLeaf _leaf;
        
        private bool _disposed = false;


        public event System.EventHandler<UploadLogRule> UploadLogRuleChanged;

        public Log(string terminalId, ClientLeaf leaf)
        {
            _terminalId = terminalId;
            _leaf = leaf;
            _leaf.MessageArrived += this.OnMessageArrived;
        }

        public UploadLogRule GetUploadLogRule()
        {
            // The request comes from MessagePool and is disposed when the method ends, through the
            // using declaration.
            using var request = MessagePool.GetMessage<GetUploadLogRuleRequest>();
            request.TerminalId = _terminalId;
            // Send is given a timeout argument of 10000. Convert yields null when no matching
            // result comes back, and the method then returns null.
            var result = GetUploadLogRuleResult.Convert(_leaf.Send(request, 10000));
            if (result != null)
            {
                List<DeviceLogCategory> deviceLogCategories = new List<DeviceLogCategory>();
                var logCategories = result.LogCategorys;
                foreach (var deviceUploadLogSubCategory in logCategories)
                {
                    // Category names that match no DeviceLogCategory member are dropped silently,
                    // so the returned list may be shorter than the server's, or empty.
                    if (System.Enum.TryParse(deviceUploadLogSubCategory.Name, out vCloud.Protocol.Infrastructures.DeviceLogCategory deviceLogCategory))
                    {
                        deviceLogCategories.Add(deviceLogCategory);
                    }
                }
                return new UploadLogRule(result.UploadLogStatus, result.RuleType, deviceLogCategories);
            }
            return null;
        }

        public bool UploadDeviceLogs(LogChannel deviceLogPlatform, IEnumerable<TerminalDeviceLogMessage> deviceLogs)
        {
            using var request = MessagePool.GetMessage<UploadDeviceLogsRequest>();
            request.TerminalId = _terminalId;
            request.DeviceLogPlatform = deviceLogPlatform;
            request.DeviceLogs = deviceLogs;
            var result = UploadDeviceLogsResult.Convert(_leaf.Send(request, 10000));
            // A null result and a reply with IsSuccess false both return false.
            if (result != null && result.IsSuccess)
            {
                return true;
            }
            return false;
        }

        private void OnMessageArrived(object sender, Message e)
        {
            // Every message from the leaf passes through here; only those that convert to
            // UploadLogNotification are acted on.
            UploadLogNotification uploadLogNotification = UploadLogNotification.Convert(e);
            if (uploadLogNotification != null)
            {
                HandleUploadLogNotification(uploadLogNotification);
            }
        }

        private void HandleUploadLogNotification(UploadLogNotification uploadLogNotification)
        {
            Logger.WriteLineInfo("UploadLogNotification Arrived ");
            // Raised with a null sender. The categories are passed as the notification carries
            // them, without the name parsing done in GetUploadLogRule.
            UploadLogRuleChanged?.Invoke(null, new UploadLogRule(uploadLogNotification.UploadLogStatus, uploadLogNotification.RuleType, uploadLogNotification.LogCategorys));
        }

        private void DoDispose()
        {
            if (!_disposed)
            {
                _leaf.MessageArrived -= this.OnMessageArrived;
                _disposed = true;
            }
        }

        public void Dispose()
        {
            this.DoDispose();
            System.GC.SuppressFinalize(this);
        }
    }
}
