/*
 * Declares the second version of the after-sales contract, built on IFeatureV2 instead of
 * IFeature. The older events are marked nullable, and a new event reports a finished FIS SDK patch
 * download. File transfer methods keep the same optional progress and cancellation parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.FIS.AfterSales.Model;

using WingInterfaceLibrary.Enum;

namespace Alsaren.vCloud.Common.FIS.AfterSales
{
    public interface IAfterSalesV2 : IFeatureV2, IDisposable
    {
        event System.EventHandler<MasterInfo>? MasterChanged;
        event System.EventHandler<ProcessInfo>? ProcessChanged;
        event System.EventHandler<RemoteMaintenanceInfo>? RemoteMaintenanceEvent;
        event EventHandler? RestartEventForSonopost;
        event EventHandler FISSDKPatchDownloadFinished;

        /// <summary>
        /// Takes the same user id and name as the first version, plus a LoginSource.
        /// </summary>
        void UpdateAfterSalesInfo(String userId, String userName, LoginSource loginSource);

        void SendMessage(Message message);

        void ForceDisconnect();

        void GetFile(String fileToken, String filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);

        void GetLargeFile(List<string> fileTokenList, String filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);

        String UploadFile(String filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
    }
}
