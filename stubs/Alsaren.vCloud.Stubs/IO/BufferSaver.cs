// Stands in for the maker's IO library: writes a buffer's bytes to a stream.
using System.IO;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.IUS.Common.IO
{
    public static class BufferSaver
    {
        // Writes the block at the stream's current position.
        public static void Save(IBuffer data, Stream stream)
        {
            var bytes = data?.GetBytes();
            if (bytes == null || bytes.Length == 0)
            {
                return;
            }
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
