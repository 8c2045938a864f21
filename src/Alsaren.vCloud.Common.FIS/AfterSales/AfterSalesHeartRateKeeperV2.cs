/*
 * Sends after-sales heartbeats for one token through the device service on a background task until
 * Stop is called. Start launches the loop, which waits the interval in seconds before each send,
 * so the first heartbeat comes one interval after Start. Failed results and exceptions are logged
 * and the loop continues. The stop signal is never reset, so calling Start after Stop ends at
 * once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Helper;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.Request.Remote;

namespace Alsaren.vCloud.Common.FIS.AfterSales
{
    internal class AfterSalesHeartRateKeeperV2
    {
        private readonly IDeviceService _deviceService;
        private readonly string _token;
        private readonly ManualResetEvent _waitEvent = new ManualResetEvent(false);
        private readonly int _heartRate;

        public AfterSalesHeartRateKeeperV2(IDeviceService deviceService, string token, int heartRate = 5)
        {
            _deviceService = deviceService;
            // Zero or negative intervals fall back to the default of five seconds.
            if (heartRate <= 0)
            {
                heartRate = 5;
            }
            _heartRate = heartRate;
            _token = token;
        }
        public void Start()
        {
            DoHeartRate();
        }

        public void Stop()
        {
            _waitEvent.Set();
        }

        /// <summary>
        /// 心跳
        /// </summary>
        private void DoHeartRate()
        {
            Task.Run(() =>
            {
                // WaitOne returns false on timeout, which triggers a heartbeat, and true once Stop
                // signals, which ends the loop.
                while (!_waitEvent.WaitOne(TimeSpan.FromSeconds(_heartRate)))
                {
                    try
                    {
                        var heartRateRequest = new RemoteConnectHeartRateRequest
                        {
                            Token = _token,
                            TransactionType = TransactionTypeEnum.AFTER_SALES
                        };
                        var res = JsonRpcHelper.DeviceRemoteConnectHeartRate(_deviceService, heartRateRequest);
                        if(!res)
                        {
                            Logger.WriteLineError("AfterSales HeartRateKeeperV2 error,The Result is False");
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError($"AfterSales HeartRateKeeperV2 Do HeartRate Error:{ex}");
                    }
                }
            });
        }
    }
}
