// Stands in for the maker's IO library: writes a buffer's bytes to a stream.
using System.IO;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.IUS.Common.IO
{
    public static class BufferSaver
    {
        // Appends at the end of a seekable stream, whatever its position.
        public static void Save(IBuffer data, Stream stream)
        {
            var bytes = data?.GetBytes();
            if (bytes == null || bytes.Length == 0)
            {
                return;
            }
            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.End);
            }
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
