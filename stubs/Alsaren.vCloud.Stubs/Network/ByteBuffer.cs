// Stands in for the maker's transport library: a buffer held in memory.
namespace Alsaren.IUS.Common.Network.Transfer
{
    public class ByteBuffer : IBuffer
    {
        private readonly byte[] _bytes;

        public ByteBuffer(byte[] bytes)
        {
            _bytes = bytes ?? new byte[0];
        }

        public byte[] GetBytes()
        {
            return _bytes;
        }
    }
}
