/*
 * Keeps a push connection alive by sending a heartbeat request over its own TCP leaf every four
 * seconds, and raises Offlined when it judges the terminal lost. The constructor opens that leaf
 * from a host:port string and retries once. Start queues the first check on the thread pool, and
 * each check queues the next after waiting on _waitEvent; Stop sets that event to cut the wait
 * short. Loss is reported in two cases: a heartbeat fails while the separately supplied connected
 * leaf is also offline, or two connection timeouts happen in a row.
 */
using Newtonsoft.Json;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.FIS.LiveVideos;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    class PushHeartRateKeeper
    {
        private ClientLeaf _clientLeaf;
        private readonly string _terminalId;
        private readonly ManualResetEvent _waitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Seconds between heartbeats, passed to TimeSpan.FromSeconds.
        /// </summary>
        private readonly int _checkInterval = 4;
        private readonly string _liveServiceUrl;
        private volatile bool _stopped = false;
        /// <summary>
        /// A leaf owned by the caller; only its Online flag is read, to decide whether a failed
        /// heartbeat means the terminal is offline.
        /// </summary>
        private ClientLeaf _connectedLeaf;
        public event EventHandler Offlined;
        /// <summary>
        /// Set after a first ConnectionTimeoutException, so that an immediate retry which also
        /// times out stops the keeper; every other finished check clears it.
        /// </summary>
        private bool _isConnectionTimeout = false;

        public PushHeartRateKeeper(string terminalId,string liveServiceUrl, ClientLeaf connectedLeaf)
        {
            _liveServiceUrl = liveServiceUrl;
            _connectedLeaf = connectedLeaf;


            // The URL must be "host:port" with no scheme; for example "hostname:9000" gives host
            // "hostname" and port 9000. A missing port throws IndexOutOfRangeException and a
            // non-numeric port throws FormatException.
            var urlAr = liveServiceUrl.Split(':');
            var host = urlAr[0];
            var port = Convert.ToInt32(urlAr[1]);
            var tcpCreator = new TcpCreator(host, port);
            var retryCount = 0;

            Logger.WriteLineInfo("Start To Create Client Leaf for PusherHeartRateKeeper");
            _clientLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.UnCompress, tcpCreator, "Terminal.PushConnection:");
            Logger.WriteLineInfo("Create Client Leaf End for PusherHeartRateKeeper");

            // With a limit of 1, at most one retry happens: the offline leaf is closed, the thread
            // sleeps 10 ms, and a new leaf is built. A leaf that is still offline afterwards is
            // only logged, not thrown.
            while (!_clientLeaf.Online && retryCount < 1)
            {
                _clientLeaf.Close();
                Logger.WriteLineError(string.Format("Push HeartRateKeeper create leaf offline! url:{0}, Retry Count {1}", _liveServiceUrl, retryCount));
                retryCount++;

                Thread.Sleep(01 * 10);
                Logger.WriteLineInfo("Start To Create Client Leaf for PusherHeartRateKeeper");
                _clientLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.UnCompress, tcpCreator, "Terminal.PushConnection:");
                Logger.WriteLineInfo("Create Client Leaf End for PusherHeartRateKeeper");
            }

            if (!_clientLeaf.Online)
            {
                Logger.WriteLineError(string.Format("Push HeartRateKeeper create leaf offline! url:{0}, Retry Count {1}", _liveServiceUrl, retryCount));
            }
            else
            {
                Logger.WriteLineInfo(string.Format("Push HeartRateKeeper leaf online! url:{0}, Retry Count {1}", _liveServiceUrl, retryCount));
            }
            _terminalId = terminalId;
        }


        public void Start()
        {
            _stopped = false;

            Logger.WriteLineInfo("Push HeartRateKeeper is started url:" + _liveServiceUrl);
            // DoCheck itself calls Task.Run, so this queues a task that in turn queues the first
            // check.
            Task.Run((Action)DoCheck);
        }

        public void Stop()
        {
            _stopped = true;
            _waitEvent.Set();
            Logger.WriteLineInfo("Push HeartRateKeeper is stopped  url:" + _liveServiceUrl);


            // A check already in flight reads _clientLeaf through ?., so after this a null leaf
            // gives a null Send result there.
            if (_clientLeaf != null)
            {
                _clientLeaf.Close();
                _clientLeaf = null;
            }
        }

        void ExecuteDoCheck()
        {
            if (_stopped)
                return;
            bool isOffline = false;
            try
            {
                using (var request = new LiveHeartRateRequest())
                {
                    request.RoomId = _terminalId;
                    request.SubscriberId = _terminalId;
                    // Waits up to 5000 ms for the reply; a null result is counted as offline, the
                    // same as a non-OK result code.
                    var result = _clientLeaf?.Send(request, timeout: 5 * 1000);
                    if (result == null)
                    {
                        isOffline = true;
                        Logger.WriteLineError(string.Format("Push HeartRateKeeper Offlined occurred since result null"));
                    }
                    else
                    {
                        Logger.WriteLineInfo("Push HeartRateKeeper url：" + _liveServiceUrl);

                        if (ResultMessage.Convert(result) != CCR.OK)
                        {
                            isOffline = true;
                        }
                        else
                        {
                            isOffline = false;
                        }
                    }
                }
            }
            catch (ConnectionTimeoutException ex)
            {
                // Second timeout in a row: the keeper stops and raises Offlined whatever the
                // connected leaf's state is.
                if (_isConnectionTimeout)
                {
                    Logger.WriteLineError(string.Format("Push HeartRateKeeper error,Exception  Timeout Connection 2 ,retry timeout , to stop keeper， url：{0},ex:{1}", _liveServiceUrl, ex));
                    _stopped = true;
                    OnOfflined();
                }
                else
                {
                    // First timeout: set the flag and queue another check at once, skipping the
                    // interval wait and the offline test below. Returning here keeps the flag from
                    // being cleared further down.
                    isOffline = true;
                    _isConnectionTimeout = true;
                    Logger.WriteLineError(string.Format("Push HeartRateKeeper error,Exception  Timeout Connection 1,retry to send connection  url：{0},ex:{1}", _liveServiceUrl, ex));
                    DoCheck();
                    return;
                }
            }
            catch (Exception ex)
            {
                isOffline = true;
                Logger.WriteLineError(string.Format("Push HeartRateKeeper error,ConnectedLeaf Online:{0}， url：{1}, {2}", _connectedLeaf.Online, _liveServiceUrl, ex));
            }

            _isConnectionTimeout = false;
            if (_stopped == false)
            {
                // A failed heartbeat alone is tolerated while _connectedLeaf is online. Only when
                // both are down is the own leaf closed and Offlined raised, and checking still
                // continues after that.
                if (isOffline && !_connectedLeaf.Online)
                {
                    if (_clientLeaf != null && _clientLeaf.Online)
                    {
                        _clientLeaf.Close();
                    }
                    OnOfflined();
                }

                // Sleeps for the interval unless Stop sets the event. Once set, the event stays
                // signalled, so any later wait returns at once.
                _waitEvent.WaitOne(TimeSpan.FromSeconds(_checkInterval));

                if (_stopped == false)
                {
                    DoCheck();
                }
            }
        }

        void DoCheck()
        {
            // Each check runs as a fresh thread-pool task, so rescheduling from the end of
            // ExecuteDoCheck never deepens the call stack. It also means Offlined handlers run on
            // a pool thread.
            Task.Run(new Action(ExecuteDoCheck));
        }

        private void OnOfflined()
        {
            Offlined?.Invoke(this, EventArgs.Empty);
        }
    }
}
