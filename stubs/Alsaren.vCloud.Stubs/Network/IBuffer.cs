// Stands in for the maker's transport library: a block of bytes carried by a message.
namespace Alsaren.IUS.Common.Network.Transfer
{
    public interface IBuffer
    {
        byte[] GetBytes();
    }
}
