// The stand-in server's answers to the V1 after-sales feature: where its files are stored, the engineer who holds a terminal
// (connect, disconnect, force disconnect) and what the terminal sends back to the engineer, kept so that it can be read.
using System.Collections.Concurrent;
using System.Linq;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages;
using Alsaren.vCloud.Protocol.Messages.Client.AfterSales;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;

namespace VCloudServer
{
    public partial class StandInServer
    {
        /// <summary>The engineer (user id) holding each terminal, once the terminal took the connection.</summary>
        public ConcurrentDictionary<string, string> Engineers { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>What each terminal sent to its engineer (progress, results, force disconnects), in order.</summary>
        public ConcurrentQueue<(string Terminal, Message Request)> AfterSalesReceived { get; } = new ConcurrentQueue<(string, Message)>();

        /// <summary>Pushes a notification to the terminal's connections; false when it has none.</summary>
        public bool PushAfterSales(string terminalName, Message notification)
        {
            var sessions = V1.SessionsOf(terminalName).ToList();
            sessions.ForEach(s => s.Push(notification));
            return sessions.Count > 0;
        }

        /// <summary>An engineer asks to take the terminal over; it is held once the terminal answers CONNECT.</summary>
        public bool ConnectEngineer(string terminalName, string userId, string userName)
        {
            return PushAfterSales(terminalName, new ConnectNotification { UserId = userId, UserName = userName });
        }

        /// <summary>The engineer leaves the terminal.</summary>
        public bool DisconnectEngineer(string terminalName)
        {
            Engineers.TryRemove(terminalName, out _);
            return PushAfterSales(terminalName, new DisconnectNotification());
        }

        partial void AddAfterSalesHandlers()
        {
            V1.Handle<GetAfterSalesStorageInfoRequest2>((session, request) => LoggedOn(request) == null ? Result(false)
                : new GetServiceStorageInfoResult { StorageServerUrl = Http.BaseUrl + "/storage", StorageType = StorageType.Local });
            V1.Handle<ProcessReslut>((session, request) => KeepAfterSales(request, request.TargetId, account =>
            {
                if (request.Detail == DetailType.CONNECT)
                {
                    Engineers[account] = request.TargetId;
                }
                else if (request.Detail == DetailType.DISCONNECT)
                {
                    Engineers.TryRemove(account, out _);
                }
            }));
            V1.Handle<TerminalForceDisconnectRequest>((session, request) => KeepAfterSales(request, null, account => Engineers.TryRemove(account, out _)));
            V1.Handle<UpdateRemoteMaintenanceResultRequest>((session, request) => KeepAfterSales(request, request.TargetId));
            V1.Handle<UpdateProbeApplicationRequest>((session, request) => KeepAfterSales(request, request.TargetId));
            V1.Handle<UpdateProbeApplicationSettingRequest>((session, request) => KeepAfterSales(request, request.TargetId));
            V1.Handle<UpdateSystemSettingRequest>((session, request) => KeepAfterSales(request, request.TargetId));
            V1.Handle<UpdateTerminalScreenShotRequest>((session, request) => KeepAfterSales(request, request.TargetId));
            V1.Handle<UpdateApiRequest>((session, request) => KeepAfterSales(request, request.TargetId));
        }

        /// <summary>Keeps a logged-on terminal's request; OK when it goes to the engineer holding the terminal (or to none named).</summary>
        private ResultMessage KeepAfterSales(ClientRequestMessage request, string targetId, System.Action<string> apply = null)
        {
            var account = LoggedOn(request);
            if (account == null)
            {
                return Result(false);
            }
            AfterSalesReceived.Enqueue((account.Name, request));
            apply?.Invoke(account.Name);
            return Result(targetId == null || Engineers.TryGetValue(account.Name, out var engineer) && engineer == targetId);
        }
    }
}
