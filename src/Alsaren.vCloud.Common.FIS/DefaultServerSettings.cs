/*
 * Describes the monitored server list. Each ServerInfo is a host and port, and
 * DefaultServerSettings holds the list plus a master entry.
 */
using System.Collections.Generic;

namespace Alsaren.vCloud.Common.FIS
{
    /// <summary>
    /// ServerList.json的DTO对象
    /// </summary>
    public class ServerInfo
    {
        /// <summary>
        /// IP地址
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; }

        public override string ToString()
        {
            // Host "srv" with Port 8080 formats as "srv:8080".
            return $"{Host}:{Port}";
        }
    }
    /// <summary>
    /// Server监控列表
    /// </summary>
    public class DefaultServerSettings
    {
        public List<ServerInfo> Servers { get; set; }

        public ServerInfo MasterServer { get; set; }
    }
}
