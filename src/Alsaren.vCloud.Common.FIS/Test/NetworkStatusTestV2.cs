/*
 * Runs a shorter network check of the vCloud host. The OS must report an available network
 * interface, then the host name must resolve to an IPv4 address within 5 seconds. No connection to
 * the host is attempted, so a blocked port still passes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Alsaren.IUS.Common.Log;

namespace Alsaren.vCloud.Common.FIS.Test
{
    public class NetworkStatusTestV2 : VCloudTestItem
    {
        private readonly string _networkStatusTestError1 = "NetworkStatusTestError1";
        private readonly string _networkStatusTestError2 = "NetworkStatusTestError2";
        private readonly string _networkStatusTestError3 = "NetworkStatusTestError3";

        public NetworkStatusTestV2(VCloudServiceTest vCloudServiceTest)
            : base("NetworkStatus", vCloudServiceTest)
        {
        }


        /// <summary>
        /// Each failure returns TestFailed with a message key and a code string; a lookup failure
        /// uses key 3 with code (103).
        /// </summary>
        public override VCloudServiceTestResult Execute()
        {
            if (!CheckNetworkConnected())
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _networkStatusTestError1,
                                                   "(101)");
            }

            var subItemStatus = TimeoutExecute(CheckIfvCloudHostIpAvailable, 5 * 1000);

            if (subItemStatus == VCloudSubItemTestStatus.Timeout)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(102)");
            }

            if (subItemStatus == VCloudSubItemTestStatus.Failed)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _networkStatusTestError3,
                                                   "(103)");
            }
            return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestDone, null, null);
        }

        private VCloudSubItemTestStatus CheckIfvCloudHostIpAvailable()
        {
            var ipAddress = GetIpAddress(VCloudServiceTest.VCloudHost);
            return ipAddress != null ? VCloudSubItemTestStatus.Successful : VCloudSubItemTestStatus.Failed;
        }

        /// <summary>
        /// Only tells whether some network interface is up, not whether the host is reachable.
        /// </summary>
        private bool CheckNetworkConnected()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
                return false;

            return true;
        }


        /// <summary>
        /// Returns the first IPv4 address, or null when the lookup throws or yields only IPv6
        /// addresses. A null result makes the lookup step fail.
        /// </summary>
        private IPAddress GetIpAddress(string host)
        {
            IPAddress ipAddress = null;
            try
            {
                var ips = Dns.GetHostAddresses(host);
                ipAddress = ips?.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"TestNetworkStatus - Get hosts address from dns failed.{ex}");
            }
            return ipAddress;
        }
    }
}
