/*
 * Probes one host and port to learn which kind of server answers: the older leaf protocol over
 * TCP, or JSON-RPC over http or https. Select resets the shared state and starts three probes on
 * pool tasks. The first probe to succeed writes _testResult and sets the reset event, and Select
 * then cancels the token so the others stand down. The probes share _testResult, the event and the
 * token, and each keeps its own client field, which Dispose closes. If nothing answers within 5000
 * ms, Select returns whatever _testResult holds, which is NotSure unless a probe succeeded in the
 * meantime.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.vCloud.Common.FIS.Helper;
using WingInterfaceLibrary.Interface;
using JsonRpcLite.Network;
using JsonRpcLite.Rpc;
using JsonRpcClient = JsonRpcLite.Rpc.JsonRpcClient;

namespace Alsaren.vCloud.Common.FIS
{
    /// <summary>
    /// Server测试助手
    /// 连接后发现:是老的Server or 新的server
    /// 如果是新的,其使用http还是https
    /// </summary>
    public class vCloudServerSelector:IDisposable
    {
        /// <summary>
        /// 测试结果(未知/老的/新的http/新的https)
        /// </summary>
        private ServerTestResult _testResult;

        /// <summary>
        /// config.json里面配置的http/https(如果不是http/https开头,先添加http://开头的变量)
        /// </summary>
        private readonly string _prefix;

        /// <summary>
        /// 主机(域名/IP)
        /// </summary>
        private readonly string _host;

        /// <summary>
        /// 端口
        /// </summary>
        private readonly int _port;

        /// <summary>
        /// 使用Leaf测试老的服务器
        /// </summary>
        private ClientLeaf _leaf;

        /// <summary>
        /// 使用Http请求测试新的服务器
        /// </summary>
        private JsonRpcClient _clientForHttp;

        /// <summary>
        /// https的话则另外封装
        /// </summary>
        private JsonRpcClient _clientForHttps;

        #region 超时自动取消相关的变量
        /// <summary>
        /// 检查线程等待测试结果
        /// </summary>
        private readonly ManualResetEvent _manualResetEvent = new ManualResetEvent(false);
        /// <summary>
        /// 取消令牌
        /// </summary>
        private CancellationTokenSource _cts;
        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数(需要输入config里面的配置项)
        /// </summary>
        public vCloudServerSelector(string host,int port)
        {
            this._host = host;
            this._port = port;
        }
        #endregion

        #region 对外测试函数
        /// <summary>
        /// 使用线程开始并行测试(超时5秒为主线程会取消)
        /// </summary>
        public ServerTestResult Select()
        {
            // Each call starts fresh: the result goes back to NotSure, the token source is new,
            // and the event is reset so an earlier success does not end this wait at once.
            this._testResult = ServerTestResult.NotSure;
            this._cts = new CancellationTokenSource();
            this._manualResetEvent.Reset();
            try
            {
                //测试Leaf老的连接
                Task.Run(CheckLeaf);
                //测试JsonRpc(http)
                Task.Run(()=>CheckJsonRpc(false));
                //测试JsonRpc(https)
                Task.Run(()=>CheckJsonRpc(true));
                // WaitOne returns true as soon as any probe sets the event, so a fast answer on
                // one protocol ends the wait without waiting for the others.
                if (this._manualResetEvent.WaitOne(5000))
                {
                    Logger.WriteLineInfo($"vCloudServerSelector TestResult is {this._testResult}");
                }
                else
                {
                    Logger.WriteLineError($"vCloudServerSelector Test Timeout.The TestResult is {this._testResult}");
                }
                // Cancelling lets the probes that are still running skip their retry and discard
                // any connection they open later.
                this._cts.Cancel();
                return this._testResult;
            }
            catch(Exception e)
            {
                // On an exception the token is still cancelled so the probe tasks wind down, and
                // the current result is returned.
                Logger.WriteLineError($"vCloudServerSelector Test error:{e}");
                this._cts.Cancel();
                return this._testResult;
            }
        }
        #endregion

        #region 测试地址为新的还是老的Server
        /// <summary>
        /// Runs the leaf probe up to twice. The second attempt is made only when the first fails
        /// and Select has not yet cancelled. The outcome of each attempt is only logged here,
        /// because LeafTest records a success itself.
        /// </summary>
        private void CheckLeaf()
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            //获取Leaf结果
            var leafResult1 = this.LeafTest();
            stopWatch.Stop();
            Logger.WriteLineInfo($"LeafTest 1st Time Cost {stopWatch.ElapsedMilliseconds}ms,result is {leafResult1}");
            // A cancelled run skips the retry, since Select has already returned its result.
            if (this._cts.IsCancellationRequested)
            {
                Logger.WriteLineInfo($"LeafTest 2nd Time Cancelled");
                return;
            }
            //只有失败了才尝试第二次
            if (!leafResult1)
            {
                stopWatch.Restart();
                var leafResult2 = this.LeafTest();
                stopWatch.Stop();
                Logger.WriteLineInfo($"LeafTest 2nd Time Cost {stopWatch.ElapsedMilliseconds}ms,result is {leafResult2}");
            }
        }

        private bool LeafTest()
        {
            try
            {
                // Any leaf from an earlier attempt is closed first, so a selector keeps at most
                // one leaf open.
                this._leaf?.Close();
                this._leaf = null;
                var address = $"{this._host}:{this._port}";
                // Creates a persistent leaf over a TCP connection to host:port. Its Online flag,
                // read right after construction, tells whether the old protocol answered.
                this._leaf = new ClientLeaf(new LeafIdContext(), LeafMode.Persistent, new TcpCreator(address));
                // If Select has already cancelled, the new leaf is closed and the attempt counts
                // as failed without touching the result.
                if (this._cts.IsCancellationRequested)
                {
                    this._leaf?.Close();
                    this._leaf = null;
                    return false;
                }
                // On success the leaf stays open in _leaf until the next LeafTest or Dispose
                // closes it.
                if (this._leaf.Online)
                {
                    this._testResult = ServerTestResult.OldServer;
                    this._manualResetEvent.Set();
                    return true;
                }
                return false;
            }
            catch
            {
                // Any construction or connection error just means the old protocol did not answer.
                return false;
            }
        }

        /// <summary>
        /// Uses the same two-attempt pattern as CheckLeaf for a single scheme. isUseHttps picks the
        /// https or the http test, both attempts are timed and logged, and the retry is skipped
        /// after cancellation or after a first success.
        /// </summary>
        private void CheckJsonRpc(bool isUseHttps)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            var jsonRpcResult1 = isUseHttps ? this.JsonRpcTestWithHttps() : this.JsonRpcTestWithHttp();
            stopWatch.Stop();
            if (isUseHttps)
            {
                Logger.WriteLineInfo(
                    $"JsonRpcTest For Https 1st Time Cost {stopWatch.ElapsedMilliseconds}ms,result is {jsonRpcResult1}");
            }
            else
            {
                Logger.WriteLineInfo($"JsonRpcTest For Http 1st Time Cost {stopWatch.ElapsedMilliseconds}ms,result is {jsonRpcResult1}");
            }
            if (this._cts.IsCancellationRequested)
            {
                if (isUseHttps)
                {
                    Logger.WriteLineInfo($"JsonRpcTest For Https 2nd Time Cancelled");
                }
                else
                {
                    Logger.WriteLineInfo($"JsonRpcTest For Http 2nd Time Cancelled");
                }
                return;
            }
            if (!jsonRpcResult1)
            {
                stopWatch.Restart();
                var jsonRpcResult2 = isUseHttps ? this.JsonRpcTestWithHttps() : this.JsonRpcTestWithHttp();
                stopWatch.Stop();
                if (isUseHttps)
                {
                    Logger.WriteLineInfo(
                        $"JsonRpcTest For Https 2nd Time Cost {stopWatch.ElapsedMilliseconds}ms,result is {jsonRpcResult2}");
                }
                else
                {
                    Logger.WriteLineInfo(
                        $"JsonRpcTest For Http 2nd Time Cost {stopWatch.ElapsedMilliseconds}ms,result is {jsonRpcResult2}");
                }
            }
        }

        /// <summary>
        /// 返回值为false的情况有很多,可能是本来就不支持Http服务(Https和http端口不一样会报:A task was cancelled.)
        /// 也可能是网络错误(Https和Editlive在同一个端口,但是是老的服务器,会报网络错误)
        /// </summary>
        private bool JsonRpcTestWithHttp()
        {
            try
            {
                this._clientForHttp?.Dispose();
                this._clientForHttp = null;
                var uri = $"http://{this._host}:{this._port}";
                this._clientForHttp = new JsonRpcClient();
                var connection = new JsonRpcHttpClientEngine(uri);
                this._clientForHttp.UseEngine(connection);
                // The echo goes through a service proxy created with 5000 as its argument. Only a
                // non-null result with Code 0 counts as success.
                var serverResult = JsonRpcHelper.Echo(this._clientForHttp.CreateProxy<IAlsarenServerService>(5000));
                // A cancellation seen after the echo discards the client and reports failure,
                // leaving _testResult as another probe set it.
                if (this._cts.IsCancellationRequested)
                {
                    this._clientForHttp?.Dispose();
                    this._clientForHttp = null;
                    return false;
                }
                if (serverResult != null && serverResult.Code == 0)
                {
                    this._testResult = ServerTestResult.NewServerWithHttp;
                    this._manualResetEvent.Set();
                    return true;
                }
                return false;
            }
            catch
            {
                // Exceptions from engine setup or from the echo count as a failed probe.
                return false;
            }
        }

        /// <summary>
        /// Mirrors the http probe with an https URI and its own client field, so the two probes can
        /// run at the same time without sharing a client.
        /// </summary>
        private bool JsonRpcTestWithHttps()
        {
            try
            {
                this._clientForHttps?.Dispose();
                this._clientForHttps = null;
                var uri = $"https://{this._host}:{this._port}";
                this._clientForHttps = new JsonRpcClient();
                var connection = new JsonRpcHttpClientEngine(uri);
                this._clientForHttps.UseEngine(connection);
                var serverResult = JsonRpcHelper.Echo(this._clientForHttps.CreateProxy<IAlsarenServerService>(5000));
                if (this._cts.IsCancellationRequested)
                {
                    this._clientForHttps?.Dispose();
                    this._clientForHttps = null;
                    return false;
                }
                if (serverResult != null && serverResult.Code == 0)
                {
                    this._testResult = ServerTestResult.NewServerWithHttps;
                    this._manualResetEvent.Set();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Setting the event releases any Select still waiting, and cancelling tells
                // running probes to discard their results.
                this._manualResetEvent.Set();
                if (this._cts != null)
                {
                    this._cts.Cancel();
                }

                // Each client is disposed and its field cleared, so a second Dispose finds nothing
                // left to close.
                if (this._clientForHttp != null)
                {
                    this._clientForHttp.Dispose();
                    this._clientForHttp = null;
                }

                if (this._clientForHttps != null)
                {
                    this._clientForHttps.Dispose();
                    this._clientForHttps = null;
                }

                if (this._leaf != null)
                {
                    this._leaf.Close();
                    this._leaf = null;
                }
            }
            catch (Exception e)
            {
                // Failures while closing are logged rather than thrown, so Dispose does not raise.
                Logger.WriteLineError($"vCloudServerSelector Dispose Error:{e}");
            }
        }
    }
}
