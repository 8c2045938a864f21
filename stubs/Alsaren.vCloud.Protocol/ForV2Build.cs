// Stands in for the after-sales messages of Alsaren.vCloud.Protocol (the vCloud protocol library, not served by any registry)
// that the V2 after-sales feature reads: what the host hands back to SendMessage. Written for [V2 build 1/2]; to be merged with
// the V1 after-sales messages (same classes, the V1 file adds what V1 reads).
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Infrastructures
{
    public enum TaskStatus
    {
        Processing,
        Completed
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.AfterSales
{
    /// <summary>The host's answer to a remote-maintenance request: the result as XML Content.</summary>
    public class TerminalProcessResultRequest : Message<TerminalProcessResultRequest>
    {
        public RemoteMaintenanceType RemoteMaintenanceType { get; set; }

        public string Content { get; set; }

        public bool IsSuccess { get; set; }
    }

    /// <summary>The host's progress of a long remote-maintenance task (patch download, log collection, printer driver install).</summary>
    public class ProcessReslut : Message<ProcessReslut>
    {
        public double Percent { get; set; }

        public DetailType Detail { get; set; }

        public TaskStatus RunTaskStatus { get; set; }

        public string FileToken { get; set; }
    }
}
