/*
 * Immutable snapshot of a log-upload rule: whether uploading is on, a numeric rule type, and the
 * device log categories it covers, as built from a server reply or notification.
 */
using System.Collections.Generic;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.Log
{
    public class UploadLogRule
    {
        public bool UploadLogStatus { get; }
        public int RuleType { get; }
        
        public IEnumerable<DeviceLogCategory> LogCategories { get; }

        public UploadLogRule(bool uploadLogStatus, int ruleType, IEnumerable<DeviceLogCategory> logCategories)
        {
            UploadLogStatus = uploadLogStatus;
            RuleType = ruleType;
            LogCategories = logCategories;
        }
    }
}
