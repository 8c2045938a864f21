/*
 * Immutable request record holding a maintenance type, a sender id and a sequence of
 * AdditionParameter values.
 */
using System.Collections.Generic;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    public class RemoteMaintenanceInfo
    {
        public RemoteMaintenanceType RemoteMaintenanceType { get; }
        public string SenderId { get; }
        public IEnumerable<AdditionParameter> Parameters { get; }
        public RemoteMaintenanceInfo(RemoteMaintenanceType remoteMaintenanceType, string senderId, IEnumerable<AdditionParameter> parameters)
        {
            RemoteMaintenanceType = remoteMaintenanceType;
            SenderId = senderId;
            // The sequence reference is stored as given, so a lazy sequence runs again each time
            // it is enumerated.
            Parameters = parameters;
        }
    }
}
