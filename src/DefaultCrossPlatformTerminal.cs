using System;
using System.Net.Sockets;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.vCloud.Common.Terminal.AfterSaleses;
using Alsaren.vCloud.Common.Terminal.Test;

namespace Alsaren.vCloud.Common.Terminal
{
    /// <summary>
    /// The library's own platform hooks, which CrossPlatformHelper holds until a device program
    /// sets its own.
    /// </summary>
    class DefaultCrossPlatformTerminal : ICrossPlatformTerminal
    {
        /// <summary>
        /// The push port when the URL gives none.
        /// </summary>
        internal const int DefaultPushPort = 1935;

        public IAfterSales CreateAfterSalesFeature(string terminalId, ClientLeaf leaf)
        {
            return new AfterSales(terminalId, leaf);
        }

        /// <summary>
        /// Successful when a TCP connection to the URL's host and port opens.
        /// </summary>
        public VCloudSubItemTestStatus CheckPushData(string liveUsServiceUrl)
        {
            try
            {
                var uri = new Uri(liveUsServiceUrl);
                using (var client = new TcpClient())
                {
                    client.Connect(uri.Host, uri.Port > 0 ? uri.Port : DefaultPushPort);
                }
                return VCloudSubItemTestStatus.Successful;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Check push data {liveUsServiceUrl} failed: {ex.Message}");
                return VCloudSubItemTestStatus.Failed;
            }
        }
    }
}
