/*
 * Declares the after-sales feature contract. It raises events for master, process and
 * remote-maintenance changes and a restart signal. It also offers calls to update the current
 * user, send a message, force a disconnect and move files. Each file transfer takes an optional
 * progress callback and an optional CancellationTokenSource, and UploadFile returns a string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.FIS.AfterSales.Model;

namespace Alsaren.vCloud.Common.FIS.AfterSales
{
    public interface IAfterSales : IFeature, IDisposable
    {
        event System.EventHandler<MasterInfo> MasterChanged;
        event System.EventHandler<ProcessInfo> ProcessChanged;
        event System.EventHandler<RemoteMaintenanceInfo> RemoteMaintenanceEvent;
        event EventHandler RestartEventForSonopost;

        void ForceDisconnect();
        void UpdateAfterSalesInfo(String userId, String userName);
        void GetFile(String fileToken, String filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
        void GetLargeFile(List<string> fileTokenList, String filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
        String UploadFile(String filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
        void SendMessage(Message message);

    }
}
