/*
 * Runs three network checks in order and stops at the first failure, reporting a code from 101 to
 * 105. The first check asks whether any network interface is up. The second asks whether the
 * server host name resolves to an IPv4 address, and the third tries a TCP connection to port 9090
 * on that host. The two server checks run through TimeoutExecute with 5000 ms limits, so a timeout
 * and a plain failure give different codes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using vCloud.Server.ServerProtocol.Live;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Initializers;
namespace Alsaren.vCloud.Common.Terminal.Test
{
    /// <summary>
    /// 网络状态的测试
    /// </summary>
    public class NetworkStatusTest : VCloudTestItem
    {
        private static readonly string NetworkStatusTestError1 = "NetworkStatusTestError1";
        private static readonly string NetworkStatusTestError2 = "NetworkStatusTestError2";
        private static readonly string NetworkStatusTestError3 = "NetworkStatusTestError3";

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="vCloudServiceTest">检测V云的服务</param>
        public NetworkStatusTest(VCloudServiceTest vCloudServiceTest)
           : base("NetworkStatus", vCloudServiceTest) { }

        /// <summary>
        /// 执行功能的测试
        /// </summary>
        public override VCloudServiceTestResult Execute()
        {
            // GetIsNetworkAvailable is true when any interface other than loopback or tunnel is
            // up, so passing this check does not mean the server can be reached.
            if (!CheckNetworkConnected())
                return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestFailed, NetworkStatusTestError1, "(101)");

            // v 云Host当前网络状态
            var checkIvCloudHostIpAvailableStatus = this.TimeoutExecute(CheckIfvCloudHostIpAvailable, 5000);
            if (checkIvCloudHostIpAvailableStatus == VCloudSubItemTestStatus.Timeout)
            {
                return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestFailed, VCloudTestItem.TimeoutError, "(102)");
            }

            if (checkIvCloudHostIpAvailableStatus == VCloudSubItemTestStatus.Failed)
            {
                return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestFailed, NetworkStatusTestError3, "(103)");
            }

            //检测访问v云的端口
            var checkIfAccessvCloudHostStatus = this.TimeoutExecute(CheckIfAccessvCloudHost, 5000);
            if (checkIfAccessvCloudHostStatus == VCloudSubItemTestStatus.Timeout)
            {
                return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestFailed, VCloudTestItem.TimeoutError, "(104)");
            }

            if (checkIfAccessvCloudHostStatus == VCloudSubItemTestStatus.Failed)
            {
                return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestFailed, NetworkStatusTestError2, "(105)");
            }
            return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestDone);
        }

        VCloudSubItemTestStatus CheckIfvCloudHostIpAvailable()
        {
            // GetIpAddress returns null both when resolution throws and when the host has no IPv4
            // address, and both cases become Failed.
            if (GetIpAddress(this.VCloudServiceTest.VCloudHost) == null)
            {
                return VCloudSubItemTestStatus.Failed;
            }
            return VCloudSubItemTestStatus.Successful;
        }

        VCloudSubItemTestStatus CheckIfAccessvCloudHost()
        {
            var result = VCloudSubItemTestStatus.Failed;
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                // Connect resolves the host itself and blocks until it connects or fails;
                // TimeoutExecute is what bounds the wait to 5000 ms.
                client.Connect(this.VCloudServiceTest.VCloudHost, 9090);
                if (client.Connected)
                {
                    result = VCloudSubItemTestStatus.Successful;
                }
            }
            catch (Exception ex)
            {
                // A refused or unreachable connection ends here, and the result stays Failed. The
                // exception is written only at info level.
                Logger.WriteLineInfo(string.Format("TestNetworkStatus - access {0}:9090 ex:{1}", this.VCloudServiceTest.VCloudHost, ex));
            }
            finally
            {
                // The client is closed on every path, so the probe never leaves the socket open.
                client?.Close();
            }
            return result;
        }
        bool CheckNetworkConnected()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }
            return true;
        }
        IPAddress GetIpAddress(string host)
        {
            IPAddress ip = null;
            try
            {
                var ips = Dns.GetHostAddresses(host);
                // Only the first IPv4 address is kept, so a host that resolves only to IPv6
                // addresses counts as unavailable.
                ip = ips?.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("TestNetworkStatus - Get hosts address from dns failed.{0}", ex));
            }
            return ip;
        }
    }
}
