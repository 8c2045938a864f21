/*
 * Picks a server host for the terminal, and opens or registers terminal sessions. GetFasterServer
 * reads a server list from FISServerSettings.conf beside the executable, or falls back to built-in
 * hosts. It pings every listed host in parallel through GetConnectServerSpeed and keeps the one
 * with the lowest average round trip, with a 5 ms allowance for one partner host. Connect and
 * Register are instance methods: each checks the account fields of a ConnectionInfo, builds a
 * vCloudTerminal from it, and logs rather than throws when the server call fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Threading;
using Alsaren.IUS.Common.Log;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Protocol.Initializers;
using WingInterfaceLibrary.DTO.ServerInfo;

namespace Alsaren.vCloud.Common.FIS
{
    public class vCloudTerminalBuilder
    {
        #region public method

        /// <summary>
        /// Returns null only when the base directory and filePath are both empty. Any exception
        /// inside, such as a malformed settings file, makes it return the built-in primary host on
        /// port 9096 instead.
        /// </summary>
        public static ServerInfo GetFasterServer(string filePath = null)
        {
            try
            {
                // 获取程序运行目录,连接组合
                var fisBasicFolder = AppDomain.CurrentDomain.BaseDirectory;
                // filePath is consulted only when the application base directory is empty;
                // otherwise it is ignored.
                if (string.IsNullOrEmpty(fisBasicFolder))
                {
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

                // The file is read as JSON into DefaultServerSettings. A missing file, or one that
                // deserializes to null, falls back to the three built-in hosts below.
                var tmpServerSettingFilePath = Path.Combine(fisBasicFolder, "FISServerSettings.conf");
                DefaultServerSettings defaultServerSettings = null;
                if (File.Exists(tmpServerSettingFilePath))
                {
                    defaultServerSettings =
                        JsonConvert.DeserializeObject<DefaultServerSettings>(File.ReadAllText(tmpServerSettingFilePath));
                }

                if (defaultServerSettings == null)
                {
                    defaultServerSettings = new DefaultServerSettings()
                    {
                        Servers = new List<ServerInfo>()
                        {
                        new ServerInfo(){ Host = "primary.service-a.example", Port = 9096 },
                        new ServerInfo(){ Host = "secondary.service-a.example", Port = 9096 },
                        new ServerInfo(){ Host = "partner.service-b.example", Port = 9096 }
                        },
                        MasterServer = new ServerInfo() { Host = "primary.service-a.example", Port = 9096 }
                    };
                }


                // Each host is timed on its own worker. Hosts whose speed test returns -1 are left
                // out, so speedResults holds only reachable hosts, keyed by their ServerInfo. With
                // four pings and a 3 s timeout each, one host can take about 12 s, and the loop
                // waits for every host before going on.
                Parallel.ForEach(defaultServerSettings.Servers, serverInfo =>
                {
                    int speed = GetConnectServerSpeed(serverInfo.Host);
                    if (speed != -1)
                    {
                        speedResults.TryAdd(serverInfo, speed);
                    }
                });

                // When no host answered, the configured MasterServer is used untested. If the
                // settings file left it null, the log line below throws, and the catch returns the
                // built-in default.
                if (speedResults.Count == 0)
                {
                    fastestServer = defaultServerSettings.MasterServer;
                }
                else
                {
                    // A linear scan for the minimum, where the first entry seeds the choice.
                    // Enumeration follows the ConcurrentDictionary, not the order of the settings
                    // list, so which of two equal averages wins depends on that order.
                    foreach (var item in speedResults)
                    {
                        if (fastestServer == null)
                        {
                            fastestServer = item.Key;
                            continue;
                        }

                        // When the partner host is the current pick, this branch switches only if
                        // the candidate is more than 5 ms faster. For example, partner 30 ms
                        // against candidate 24 ms gives 30 > 29 and the candidate is taken.
                        if (fastestServer.Host == "partner.service-b.example" && speedResults[fastestServer] > item.Value + 5)
                        {
                            fastestServer = item.Key;
                        }
                        else if (item.Key.Host == "partner.service-b.example" && speedResults[fastestServer] > item.Value - 5)
                        {
                            fastestServer = item.Key;
                        }
                        else if (speedResults[fastestServer] > item.Value)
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
                Host = "primary.service-a.example",
                Port = 9096,
            };
        }

        /// <summary>
        /// Returns null only when the account name or password is null or empty. Otherwise the
        /// terminal is returned whether or not its Connect call threw, because the exception is
        /// only logged.
        /// </summary>
        public IvCloudTerminal Connect(ConnectionInfo connectionInfo, bool isUseOldTerminalSdk = false, string uniqueId = "", string terminalId = "")
        {
            // 1 前验证参数是否完整
            if (string.IsNullOrEmpty(connectionInfo?.Account?.Name)
                || string.IsNullOrEmpty(connectionInfo?.Account?.Password))
            {
                return null;
            }

            var ret = new vCloudTerminal(connectionInfo, isUseOldTerminalSdk);

            // 2 链接服务器
            try
            {
                // uniqueId and terminalId are passed through unchanged; both default to empty
                // strings.
                ret.Connect(uniqueId, terminalId);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Termnial Login ex:{ex}");
            }

            return ret;
        }

        /// <summary>
        /// Requires account name, password and organization, and returns false when any is null or
        /// empty. It also returns false when registration throws, since the exception is logged
        /// rather than rethrown.
        /// </summary>
        public bool Register(ConnectionInfo connectionInfo)
        {
            if (string.IsNullOrEmpty(connectionInfo?.Account?.Name)
                || string.IsNullOrEmpty(connectionInfo?.Account?.Password)
                || string.IsNullOrEmpty(connectionInfo?.Organization))
            {
                return false;
            }

            // 连接服务器
            var ret = new vCloudTerminal(connectionInfo, false);

            // 2 注册账户到服务器
            try
            {
                // The terminal is built with the old-SDK flag off and used only for this
                // registration. It is disposed after Register returns and before the result is
                // handed back.
                var registerRet = ret.Register();
                ret.Dispose();

                return registerRet;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Termnial Register error, ex:{ex}");
            }

            return false;
        }

        #endregion public method

        #region private method

        /// <summary>
        /// Times a host by ICMP echo: four pings with a 3000 ms timeout each. The first reply is
        /// never counted, and the remaining successful round trips are averaged with integer
        /// division. For example, replies of 40, 30, 31 and 33 ms give (30+31+33)/3 = 31. Returns
        /// -1 when none of pings two to four succeed, or when creating or using the Ping throws
        /// outside the loop.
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

                            // A reply with any status other than Success, such as a timeout, is
                            // not counted. An exception from Send, for example for a host name
                            // that cannot be resolved, is logged and the loop moves on to the next
                            // attempt.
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

                    if (successTimes == 0)
                    {
                        Logger.WriteLineInfo("Connect serverUrl:" + serverUrl + " fail, the success times is 0");
                        return -1;
                    }

                    // successTimes is between 1 and 3 here, so the division cannot be by zero; any
                    // remainder is dropped.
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

        #endregion private method

        #region unused private method

        private static int Old_GetConnectServerSpeed(string serverUrl, bool isUseHttps = false)
        {
            try
            {
                // 第一次请求过慢，多尝试几次(InvokeTime=mid0*mid1)
                var httpClientHandler = new HttpClientHandler();
                using (var httpClient = new HttpClient(httpClientHandler))
                {
                    var watch = new Stopwatch();
                    httpClient.Timeout = TimeSpan.FromSeconds(3);
                    var http = "http://";
                    if (isUseHttps)
                    {
                        http = "https://";
                    }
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
                            var response = httpClient.GetAsync(http + serverUrl + "/HomePage/API/Connect.json").GetAwaiter().GetResult();
                            if (response != null)
                            {
                                var responseStr = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                watch.Stop();
                                if (response.IsSuccessStatusCode && responseStr.Length > 0 && i > 0)
                                {
                                    Logger.WriteLineInfo(string.Format("Connect serverUrl:{0}, spend time:{1}ms", serverUrl, watch.ElapsedMilliseconds));
                                    totalTime += (int)watch.ElapsedMilliseconds;
                                    successTimes++;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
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

        #endregion unused private method
    }
}
