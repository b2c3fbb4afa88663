// Stands in for the maker's transport library: conversions called on a message.
namespace Alsaren.IUS.Common.Network.Transfer
{
    public static class MessageExtensions
    {
        public static ResultMessage Convert(this Message message)
        {
            return ResultMessage.Convert(message);
        }
    }
}
