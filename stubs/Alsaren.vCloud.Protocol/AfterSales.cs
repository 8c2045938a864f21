// Stands in for the V1 after-sales (remote maintenance) messages of Alsaren.vCloud.Protocol.Messages.Client.AfterSales (the vCloud
// protocol library, not served by any registry): the fields that AfterSales, the host and the terminal send and read.
using System;
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Client.AfterSales
{
    /// <summary>An after-sales engineer connected to the terminal.</summary>
    public class ConnectNotification : Message<ConnectNotification>
    {
        public string UserId { get; set; }

        public string UserName { get; set; }
    }

    /// <summary>The after-sales engineer left the terminal.</summary>
    public class DisconnectNotification : Message<DisconnectNotification>
    {
    }

    public class ProcessNotification : Message<ProcessNotification>
    {
        public TaskStatus RunTaskStatus { get; set; }
    }

    public class RemoteMaintenanceParameterMessage
    {
        public string ParameterName { get; set; }

        public string ParameterType { get; set; }

        public string ParameterValue { get; set; }
    }

    public class ClientRemoteMaintenanceNotification : Message<ClientRemoteMaintenanceNotification>
    {
        public RemoteMaintenanceType RemoteMaintenanceType { get; set; }

        public string SenderId { get; set; }

        public List<RemoteMaintenanceParameterMessage> Parameters { get; set; }
    }

    public class RunScriptNotification : Message<RunScriptNotification>
    {
        public string ScriptName { get; set; }

        public List<RemoteMaintenanceParameterMessage> Parameters { get; set; }
    }

    public class GetLogNotification : Message<GetLogNotification>
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }

    public class PushPatchByNameNotification : Message<PushPatchByNameNotification>
    {
        public string FileToken { get; set; }

        public string PatchName { get; set; }
    }

    public class RestartTerminalNotification : Message<RestartTerminalNotification>
    {
    }

    /// <summary>The host's result of a remote-maintenance task; AfterSales sends it on as the request of its kind.</summary>
    public class TerminalProcessResultRequest : ClientRequestMessage<TerminalProcessResultRequest>
    {
        public RemoteMaintenanceType RemoteMaintenanceType { get; set; }

        public string TargetId { get; set; }

        public string Content { get; set; }

        public bool IsSuccess { get; set; }

        public RemoteMaintenanceActionType Result { get; set; }

        public ByteBuffer FileData { get; set; }
    }

    /// <summary>A result sent back to the engineer (TargetId) of a remote-maintenance task.</summary>
    public abstract class MaintenanceResultRequest<T> : ClientRequestMessage<T> where T : Message
    {
        public string TargetId { get; set; }

        public bool Failed { get; set; }
    }

    public class UpdateRemoteMaintenanceResultRequest : MaintenanceResultRequest<UpdateRemoteMaintenanceResultRequest>
    {
        public string Content { get; set; }

        public RemoteMaintenanceActionType RemoteMaintenanceActionType { get; set; }
    }

    public class UpdateProbeApplicationRequest : MaintenanceResultRequest<UpdateProbeApplicationRequest>
    {
        public string Content { get; set; }
    }

    public class UpdateProbeApplicationSettingRequest : MaintenanceResultRequest<UpdateProbeApplicationSettingRequest>
    {
        public string Content { get; set; }
    }

    public class UpdateSystemSettingRequest : MaintenanceResultRequest<UpdateSystemSettingRequest>
    {
        public string Content { get; set; }
    }

    public class UpdateTerminalScreenShotRequest : MaintenanceResultRequest<UpdateTerminalScreenShotRequest>
    {
        public ByteBuffer FileData { get; set; }
    }

    public class UpdateApiRequest : MaintenanceResultRequest<UpdateApiRequest>
    {
        public string ApiContent { get; set; }
    }

    /// <summary>The progress of a task, sent to the engineer (TargetId).</summary>
    public class ProcessReslut : ClientRequestMessage<ProcessReslut>
    {
        public string TargetId { get; set; }

        public TaskType RunTaskType { get; set; }

        public TaskStatus RunTaskStatus { get; set; }

        public DetailType Detail { get; set; }

        public double Percent { get; set; }

        public ProcessSource Source { get; set; }

        public string FileToken { get; set; }
    }

    /// <summary>Answered with a GetServiceStorageInfoResult (Messages.Terminal.Remedical).</summary>
    public class GetAfterSalesStorageInfoRequest2 : ClientRequestMessage<GetAfterSalesStorageInfoRequest2>
    {
    }

    public class TerminalForceDisconnectRequest : ClientRequestMessage<TerminalForceDisconnectRequest>
    {
    }
}
