/*
 * Sends a token heartbeat through the device service on a background task every heartRate seconds.
 * A false result or an exception is logged and the loop continues. The first beat is sent only
 * after one full interval, and Stop ends the loop at its next wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Helper;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.Request;

namespace Alsaren.vCloud.Common.FIS
{
    internal class HeartRateKeeperV2
    {
        private readonly IDeviceService _deviceService;

        private readonly string _token;

        private readonly int _heartRate;

        private readonly ManualResetEvent _waitEvent = new ManualResetEvent(false);

        public HeartRateKeeperV2(IDeviceService deviceService, string token, int heartRate = 300)
        {
            this._deviceService = deviceService;
            // Zero or negative intervals fall back to 300, so passing 0 still gives a beat every
            // 300 seconds, which is every five minutes.
            if (heartRate <= 0)
            {
                heartRate = 300;
            }
            _heartRate = heartRate;
            this._token = token;
        }

        public void Start()
        {
            DoHeartRate();
        }

        public void Stop()
        {
            this._waitEvent.Set();
        }

        private void DoHeartRate()
        {
            Task.Run(() =>
            {
                while (!_waitEvent.WaitOne(TimeSpan.FromSeconds(this._heartRate)))
                {
                    try
                    {
                        // A new TokenRequest is built for each beat around the same token captured
                        // in the constructor.
                        var request = new TokenRequest
                        {
                            Token = this._token
                        };
                        var result = JsonRpcHelper.HeartRate(this._deviceService, request);
                        if (!result)
                        {
                            Logger.WriteLineError("HeartRateKeeperV2 HeartRate Fail,Result is false");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.WriteLineError($"HeartRateKeeperV2 Do HeartRate Error:{e}");
                    }
                }
            });
        }
    }
}
