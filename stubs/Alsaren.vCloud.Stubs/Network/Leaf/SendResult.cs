// Stands in for the maker's transport library: one reply handed to a send callback.
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.IUS.Common.Network.Leaf
{
    public class SendResult
    {
        public SendResult(Message result)
        {
            Result = result;
        }

        public Message Result { get; }
    }
}
