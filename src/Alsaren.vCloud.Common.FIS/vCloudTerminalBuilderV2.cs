/*
 * Picks a server host for the V2 terminal and opens V2 terminal sessions. GetFasterServer follows
 * the same path as the first builder, with three differences: it reads FISServerSettingsV2.conf,
 * its defaults are three hosts on port 443, and it takes the host with the lowest average ping
 * with no host favoured. Connect validates the account fields of a ConnectionInfo, then builds a
 * vCloudTerminalV2 carrying the HTTPS and old-SDK flags. When connecting fails it logs rather than
 * throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using JsonRpcLite.Network;
using JsonRpcLite.Rpc;
using Newtonsoft.Json;
using Alsaren.vCloud.Common.FIS.Helper;
using WingInterfaceLibrary.DTO.ServerInfo;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.Request.FastestServer;

namespace Alsaren.vCloud.Common.FIS
{
    public class vCloudTerminalBuilderV2
    {
        #region public method

        /// <summary>
        /// Returns null only when the base directory and filePath are both empty. Any exception,
        /// such as a malformed settings file or a null server list, yields the built-in south host
        /// on port 443.
        /// </summary>
        public static ServerInfo GetFasterServer(string filePath = null)
        {
            try
            {
                // 获取程序运行目录,连接组合
                var fisBasicFolder = AppDomain.CurrentDomain.BaseDirectory;
                if (string.IsNullOrEmpty(fisBasicFolder))
                {
                    // filePath matters only when the application base directory is empty.
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        fisBasicFolder = filePath;
                    }
                    else
                    {
                        return null;
                    }
                }

                var fastestServer = default(ServerInfo);

                //多线程执行test函数
                var speedResults = new ConcurrentDictionary<ServerInfo, int>();

                // The settings come from JSON next to the executable. A missing file, or one that
                // deserializes to null, gives the three built-in hosts, with the south host as
                // master.
                var tmpServerSettingFilePath = Path.Combine(fisBasicFolder, "FISServerSettingsV2.conf");
                DefaultServerSettings defaultServerSettings = null;
                if (defaultServerSettings == null)
                {
                    if (File.Exists(tmpServerSettingFilePath))
                    {
                        defaultServerSettings = JsonConvert.DeserializeObject<DefaultServerSettings>(File.ReadAllText(tmpServerSettingFilePath));
                    }
                    if (defaultServerSettings == null)
                    {
                        defaultServerSettings = new DefaultServerSettings()
                        {
                            Servers = new List<ServerInfo>()
                            {
                                new ServerInfo() { Host = "north.service-a.example", Port = 443 },
                                new ServerInfo() { Host = "south.service-a.example", Port = 443 },
                                new ServerInfo() { Host = "europe.service-a.example", Port = 443 },
                            },
                            MasterServer = new ServerInfo() { Host = "south.service-a.example", Port = 443 },
                        };
                    }
                }

                // Hosts are pinged concurrently, and only hosts with a non-negative average are
                // recorded. The loop blocks until every host finishes, which can be up to about 12
                // s for a host that never answers.
                Parallel.ForEach(defaultServerSettings.Servers, serverInfo =>
                    {
                        int speed = GetConnectServerSpeed(serverInfo.Host);
                        if (speed != -1)
                        {
                            speedResults.TryAdd(serverInfo, speed);
                        }
                    }
                );

                // With no reachable host, MasterServer is returned untested. A settings file
                // without one makes the log line below throw, so the catch hands back the built-in
                // default.
                if (speedResults.Count == 0)
                {
                    fastestServer = defaultServerSettings.MasterServer;
                }
                else
                {
                    // Keeps the strictly lowest average. With 40, 25 and 31 ms, the pick ends on
                    // the 25 ms host in any visiting order. Between equal averages the first one
                    // visited stays, and that order comes from the ConcurrentDictionary, not the
                    // settings list.
                    foreach (var item in speedResults)
                    {
                        if (fastestServer == null)
                        {
                            fastestServer = item.Key;
                            continue;
                        }

                        if (speedResults[fastestServer] > item.Value)
                        {
                            fastestServer = item.Key;
                        }
                    }
                }

                Logger.WriteLineInfo($"Get faster server is {fastestServer.Host}:{fastestServer.Port}");
                return fastestServer;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Get faster server error: {ex}");
            }

            return new ServerInfo()
            {
                Host = "south.service-a.example",
                Port = 443
            };
        }

        private static DefaultServerSettings GetFasterServerList(bool isUseHttps = true)
        {
            try
            {
                var http = "http://";
                if (isUseHttps)
                {
                    http = "https://";
                }

                using (var client = new JsonRpcClient())
                {
                    var engine = new JsonRpcHttpClientEngine(http + "south.service-a.example" + ":" + 443); // 连接远程JsonRpcServer
                    client.UseEngine(engine);
                    var svr = client.CreateProxy<IAlsarenServerService>(6000);
                    var req = new QueryServerInfoRequest();
                    var serverInfoList = JsonRpcHelper.GetServerInfoList(svr, req);
                    if (serverInfoList == null || serverInfoList.Count == 0)
                    {
                        return null;
                    }
                    string domain;
                    int port = 443;
                    var defaultServerSettings = new DefaultServerSettings
                    {
                        Servers = new List<ServerInfo>()
                    };
                    foreach (var serverItem in serverInfoList)
                    {
                        var hostAndPort = serverItem.Host.Split(':');
                        if (hostAndPort.Length == 1)
                        {
                            domain = hostAndPort[0];
                        }
                        else if (hostAndPort.Length == 2)
                        {
                            domain = hostAndPort[0];
                            int.TryParse(hostAndPort[1], out port);
                        }
                        else
                        {
                            throw new Exception("Server Info Format is invalid:" + serverItem.Host);
                        }

                        var serverInfo = new ServerInfo()
                        {
                            Host = domain,
                            Port = port,
                        };
                        if (defaultServerSettings.MasterServer == null)
                        {
                            defaultServerSettings.MasterServer = serverInfo;
                        }
                        defaultServerSettings.Servers.Add(serverInfo);
                    }

                    return defaultServerSettings;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"vCloudTerminalBuilder2 GetFasterServerList Error:{ex}");
                return null;
            }
        }

        /// <summary>
        /// Returns null only when the account name or password is null or empty. Otherwise the new
        /// terminal is returned even if its Connect threw, since the exception is only logged.
        /// isUseHttps and isUseOldTerminalSdk go to the terminal's constructor; uniqueId and
        /// terminalId go to its Connect call.
        /// </summary>
        public IvCloudTerminalV2 Connect(ConnectionInfo connectionInfo, bool isUseHttps, bool isUseOldTerminalSdk, string uniqueId,
                                         string terminalId)
        {
            // 1 前验证参数是否完整
            if (string.IsNullOrEmpty(connectionInfo?.Account?.Name)
                || string.IsNullOrEmpty(connectionInfo?.Account?.Password))
            {
                return null;
            }

            // 连接服务器
            var ret = new vCloudTerminalV2(connectionInfo, isUseHttps, isUseOldTerminalSdk);

            // 2 链接服务器
            try
            {
                ret.Connect(uniqueId, terminalId);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Termnial Login ex:{ex}");
            }

            return ret;
        }

        public bool Register(ConnectionInfo connectionInfo)
        {
            return false;
        }

        #endregion public method

        #region private method

        /// <summary>
        /// Four ICMP pings with a 3000 ms timeout each; the first is never counted. The successful
        /// round trips among the last three are averaged with integer division. For example,
        /// replies of 50, 20, timeout and 25 ms give (20+25)/2 = 22.
        /// </summary>
        private static int GetConnectServerSpeed(string serverUrl)
        {
            try
            {
                using (Ping pingSender = new Ping())
                {
                    int successTimes = 0;
                    int totalTime = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        try
                        {
                            PingReply reply = pingSender.Send(serverUrl, 3000);

                            // Non-Success replies are skipped, and exceptions from Send are logged
                            // per attempt, so one failed ping does not end the test.
                            if (reply.Status == IPStatus.Success && i > 0)
                            {
                                Logger.WriteLineInfo(string.Format("Connect serverUrl:{0}, spend time:{1}ms", serverUrl, reply.RoundtripTime));
                                totalTime += (int)reply.RoundtripTime;
                                successTimes++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLineError(string.Format("Connect serverUrl:{0} error, Exception:{1}", serverUrl, ex.ToString()));
                        }
                    }

                    // -1 is the value GetFasterServer uses to leave a host out of the ranking.
                    if (successTimes == 0)
                    {
                        Logger.WriteLineInfo("Connect serverUrl:" + serverUrl + " fail, the success times is 0");
                        return -1;
                    }

                    // successTimes is at least 1 here, so the division is safe; the fractional
                    // part is dropped.
                    int totalTimeAverageValue = totalTime / successTimes;
                    Logger.WriteLineInfo(string.Format("Connect serverUrl:{0},successTimes:{1},spend time averageValue:{2}ms", serverUrl, successTimes, totalTimeAverageValue));

                    return totalTimeAverageValue;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Connect Server:{0}, SpeedTest exception:{1}", serverUrl, ex.ToString()));
                return -1;
            }
        }

        private static int OldGetConnectServerSpeed(string serverUrl, bool isUseHttps = true)
        {
            try
            {
                // 第一次请求过慢，多尝试几次(InvokeTime=mid0*mid1)
                var http = "http://";
                if (isUseHttps)
                {
                    http = "https://";
                }

                using (var client = new JsonRpcClient())
                {
                    var engine = new JsonRpcHttpClientEngine(http + serverUrl); // 连接远程JsonRpcServer
                    client.UseEngine(engine);
                    var svr = client.CreateProxy<IAlsarenServerService>(5000);
                    var watch = new Stopwatch();

                    var successTimes = 0;
                    var totalTime = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        if (i > 0)
                        {
                            Thread.Sleep(1000);
                        }

                        watch.Restart();
                        try
                        {
                            var response = JsonRpcHelper.Echo(svr);
                            watch.Stop();
                            if (response != null && response.Code == 0 && i > 0)
                            {
                                Logger.WriteLineInfo(string.Format("Connect serverUrl:{0}, spend time:{1}ms", serverUrl, watch.ElapsedMilliseconds));
                                totalTime += (int)watch.ElapsedMilliseconds;
                                successTimes++;
                            }
                        }
                        catch (Exception ex)
                        {
                            watch.Stop();
                            Logger.WriteLineError(string.Format("Connect serverUrl:{0} error, Exception:{1}", serverUrl, ex.ToString()));
                        }
                    }

                    if (successTimes == 0)
                    {
                        Logger.WriteLineInfo("Connect serverUrl:" + serverUrl + " fail, the success times is 0");
                        return -1;
                    }

                    var totalTimeAverageValue = totalTime / successTimes;
                    Logger.WriteLineInfo(string.Format("Connect serverUrl:{0},successTimes:{1},spend time averageValue:{2}ms", serverUrl, successTimes, totalTimeAverageValue));

                    return totalTimeAverageValue;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Connect Server:{0}, SpeedTest exception:{1}", serverUrl, ex.ToString()));
                return -1;
            }
        }

        #endregion private method
    }
}
