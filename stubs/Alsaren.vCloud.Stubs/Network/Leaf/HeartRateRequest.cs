// Stands in for the maker's transport library: the heartbeat a logged-in leaf sends.
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.IUS.Common.Network.Leaf
{
    public class HeartRateRequest : Message
    {
        public string SessionId { get; set; }

        public static HeartRateRequest Convert(Message message)
        {
            return message as HeartRateRequest;
        }
    }
}
