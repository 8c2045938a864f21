// Stands in for the device-log messages of Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialLog (the vCloud protocol
// library, not served by any registry): the fields that the SDK sends and reads.
using System;
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialLog
{
    /// <summary>One device log line, built by the host.</summary>
    public class TerminalDeviceLogMessage
    {
        public DateTime LogTime { get; set; }

        public string LogContent { get; set; }
    }

    public class DeviceUploadLogSubCategoryMessage
    {
        /// <summary>A DeviceLogCategory name.</summary>
        public string Name { get; set; }
    }

    public class GetUploadLogRuleRequest : ClientRequestMessage<GetUploadLogRuleRequest>
    {
        public string TerminalId { get; set; }
    }

    public class GetUploadLogRuleResult : Message<GetUploadLogRuleResult>
    {
        public bool UploadLogStatus { get; set; }

        public int RuleType { get; set; }

        public List<DeviceUploadLogSubCategoryMessage> LogCategorys { get; set; }
    }

    public class UploadLogNotification : Message<UploadLogNotification>
    {
        public bool UploadLogStatus { get; set; }

        public int RuleType { get; set; }

        public List<DeviceLogCategory> LogCategorys { get; set; }
    }

    public class UploadDeviceLogsRequest : ClientRequestMessage<UploadDeviceLogsRequest>
    {
        public string TerminalId { get; set; }

        public LogChannel DeviceLogPlatform { get; set; }

        public IEnumerable<TerminalDeviceLogMessage> DeviceLogs { get; set; }
    }

    public class UploadDeviceLogsResult : Message<UploadDeviceLogsResult>
    {
        public bool IsSuccess { get; set; }
    }
}
