/*
 * Keeps a leaf session alive by sending a HeartRateRequest for the session id on a background
 * task, once every heartRateCycle minutes. The first beat goes out only after one full cycle.
 * Failures are logged and the loop carries on. Stop signals the wait event, so the loop ends at
 * its next wait.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Messages.Client.Login;

namespace Alsaren.vCloud.Common.FIS
{
    internal class HeartRateKeeper
    {
        private readonly string _sessionId;

        private readonly ClientLeaf _leaf;

        private readonly int _heartRate;

        private readonly ManualResetEvent _waitEvent = new ManualResetEvent(false);

        public HeartRateKeeper(string sessionId, ClientLeaf leaf, int heartRateCycle)
        {
            this._sessionId = sessionId;
            this._leaf = leaf;
            _heartRate = heartRateCycle;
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
                while (!_waitEvent.WaitOne(TimeSpan.FromMinutes(this._heartRate)))
                {
                    try
                    {
                        using (var request = MessagePool.GetMessage<HeartRateRequest>())
                        {
                            request.AccountSessionId = _sessionId;
                            // The request is sent with a 10000 timeout argument, and the using
                            // block disposes the pooled message after each attempt.
                            var result = ResultMessage.Convert(_leaf.Send(request, 10000));
                            if (result == null || result.ResultCode != 0)
                            {
                                // A missing result or a non-zero ResultCode is thrown so that it
                                // reaches the same catch and is logged like a send error.
                                throw new InvalidDataException();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.WriteLineError($"HeartRateKeeper Do Heart Rate Error:{e}");
                    }
                }
            });
        }
    }
}
