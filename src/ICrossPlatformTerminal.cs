/*
 * Factory surface that builds an after-sales feature bound to a terminal id and an existing client
 * leaf, and runs CheckPushData against a live service URL.
 */
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Common.Terminal.AfterSaleses;
using Alsaren.vCloud.Common.Terminal.Test;

namespace Alsaren.vCloud.Common.Terminal
{
    public interface ICrossPlatformTerminal
    {
        IAfterSales CreateAfterSalesFeature(string terminalId,ClientLeaf leaf);
        VCloudSubItemTestStatus CheckPushData(string liveUsServiceUrl);
    }
}
