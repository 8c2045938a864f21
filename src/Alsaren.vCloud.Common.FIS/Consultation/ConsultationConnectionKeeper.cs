/*
 * Keeps a TCP leaf connection to the live service alive for one room and subscriber by sending a
 * heartbeat request about every 3 seconds on a thread-pool task. A null or non-OK reply closes the
 * leaf, raises Offlined and ends the loop. Exceptions draw down a small budget before Offlined or
 * ClientLeafClosed is raised. Start begins the loop, optionally after 5 seconds, and Stop ends it
 * by setting a flag, waking the pending wait and closing the leaf. Each check queues the next one
 * only after it finishes.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    internal class ConsultationConnectionKeeper
    {

        /// <summary>
        /// Replaced on retry in the constructor and set to null by Stop.
        /// </summary>
        private ClientLeaf _clientLeaf;
        private string _roomId;
        private string _accountId;
        private bool _stopped;
        /// <summary>
        /// Set to true by an OK heartbeat and to false by any failed reply or exception.
        /// </summary>
        private bool _heartBeatAlive;

        public event EventHandler Offlined;
        public event EventHandler ClientLeafClosed;

        public bool HeartBeatAlive => _heartBeatAlive;

        /// <summary>
        /// Budget for heartbeat exceptions. Each OK reply resets it to 2, and each exception while
        /// the leaf stays online decrements it.
        /// </summary>
        private int _heartBeatInterval = 2;
        /// <summary>
        /// Seconds to wait between checks.
        /// </summary>
        private double _checkInterval = 3;

        /// <summary>
        /// Signalled by Stop so a pending wait between checks returns at once instead of after the
        /// full interval.
        /// </summary>
        private readonly ManualResetEvent _waitEvent = new ManualResetEvent(false);
        public ConsultationConnectionKeeper(string roomId, string accountId, string liveServiceUrl)
        {

            if (string.IsNullOrEmpty(liveServiceUrl))
            {
                throw new ArgumentNullException("Url");
            }
            // Expects "ip:port"; only the first two colon-separated parts are used.
            var urlArray = liveServiceUrl.Split(':');
            string ip = urlArray[0];
            int port = Convert.ToInt32(urlArray[1]);
            var tcpCreator = new TcpCreator(ip, port);
            var retryCount = 0;
            Logger.WriteLineInfo("Start To Create Client Leaf for ConsultationConnectionKeeper");
            _clientLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Activate, tcpCreator, null);
            Logger.WriteLineInfo("Create Client Leaf End for ConsultationConnectionKeeper");
            // Allows at most one retry, because the loop runs only while retryCount is 0: it
            // closes the offline leaf and builds a new one after 10 ms. If the leaf is still
            // offline after that, this is only logged and the object is still constructed.
            while (!_clientLeaf.Online && retryCount < 1)
            {
                _clientLeaf.Close();
                Logger.WriteLineError($"Chat connectionKeeper create leaf offline! url:{liveServiceUrl}, Retry Count {retryCount}");
                retryCount++;
                Thread.Sleep(10);
                Logger.WriteLineInfo("Start To Create Client Leaf for ConsultationConnectionKeeper");
                _clientLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Activate, tcpCreator, null);
                Logger.WriteLineInfo("Create Client Leaf End for ConsultationConnectionKeeper");
            }
            if (_clientLeaf.Online == false)
            {
                Logger.WriteLineError($"Chat connectionKeeper create leaf offline! url:{liveServiceUrl}, Retry Count {retryCount}");
            }
            else
            {
                Logger.WriteLineInfo($"Chat connectionKeeper create leaf online! url:{liveServiceUrl}, Retry Count {retryCount}");
            }
            this._roomId = roomId;
            this._accountId = accountId;
        }

        /// <summary>
        /// Because this is async void, the caller cannot await it, and the optional 5 second delay
        /// runs after Start has returned.
        /// </summary>
        public async void Start(bool isDelay = true)
        {
            _stopped = false;
            Logger.WriteLineInfo($"Chat connection keeper is started for room: {_roomId}, isDelay{isDelay}");

            if (isDelay)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
            }

            DoCheck();
        }
        public void Stop()
        {
            _stopped = true;
            _waitEvent.Set();
            Logger.WriteLineInfo("Chat connection keeper is stopped for room: " + _roomId);

            if (_clientLeaf != null)
            {
                _clientLeaf.Close();
                _clientLeaf = null;
            }
        }

        private void DoCheck()
        {
            Task.Run(ExecuteDoCheck);
        }

        private void ExecuteDoCheck()
        {
            try
            {
                using (var request = new LiveHeartRateRequest())
                {
                    // 参数设置
                    request.RoomId = _roomId;
                    request.SubscriberId = _accountId;
                    // Sent with a timeout argument of 10000; a null result is treated like a lost
                    // connection.
                    var result = _clientLeaf.Send(request, 10000);
                    bool shouldStop = false;

                    if (result is null)
                    {
                        Logger.WriteLineError("ConsultationConnectionKeeper Offlined occurred since result null");
                        shouldStop = true;
                    }
                    else if (ResultMessage.Convert(result) == CCR.OK)
                    {
                        _heartBeatInterval = 2;
                        _heartBeatAlive = true;
                    }
                    else
                    {
                        Logger.WriteLineInfo($"ConsultationConnectionKeeper Offline occurred sinc none ok result.roomid: {_roomId}, subscriberid:{_accountId}, " +
                            $"message result: {result?.ToString()}, {result?.GetType()}");
                        shouldStop = true;
                    }
                    // Closes an online leaf and raises Offlined unless Stop was called. Returning
                    // here skips the rescheduling below, so the loop ends.
                    if (shouldStop)
                    {
                        if (_clientLeaf.Online)
                        {
                            _clientLeaf.Close();
                        }
                        if (!_stopped)
                        {
                            Logger.WriteLineInfo($"ConsultationConnectionKeeper Offlined called since shouldStop");
                            OnOfflined();
                        }
                        _heartBeatAlive = false;
                        return;
                    }

                }

            }
            catch (Exception e)
            {
                Logger.WriteLineError($"ChatConnection keeper ExecuteDoCheck error:{e}");
                _heartBeatAlive = false;
                if (_stopped == false && _clientLeaf != null)
                {
                    if (_clientLeaf.IsClosed || _clientLeaf.Online == false)
                    {
                        // _heartBeatInterval never rises above 2, so a closed or offline leaf
                        // raises ClientLeafClosed on its first exception and ends the loop.
                        if (_heartBeatInterval <= 2) //给2次心跳失败之后的异常
                        {
                            ClientLeafClosed.Invoke(this, null);
                            return;
                        }
                    }
                    else
                    {
                        // 达到阈值则停止发送
                        if (_heartBeatInterval <= 0)
                        {
                            // While the leaf stays online, exceptions at budget 2 and 1 only
                            // decrement it. The third in a row, at 0, raises Offlined and ends the
                            // loop unless an OK reply came in between.
                            OnOfflined();
                            return;
                        }
                    }
                    _heartBeatInterval--;

                }
            }
            // Reached after an OK reply or a counted exception. It waits up to _checkInterval
            // seconds, or less if Stop signals, then queues the next check on a new task.
            if (_stopped == false)
            {
                _waitEvent.WaitOne(TimeSpan.FromSeconds(_checkInterval));
                if (!_stopped)
                {
                    if (_checkInterval == 0)
                    {
                        _checkInterval = 3;
                    }
                    DoCheck();
                }
            }
        }

        private void OnOfflined()
        {
            Logger.WriteLineInfo("ChatConnection keeper is offline");
            Offlined?.Invoke(this, EventArgs.Empty);
        }
    }
}
