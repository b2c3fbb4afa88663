// Stands in for the maker's IO library: a buffer whose bytes live in a file.
using System.IO;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.IUS.Common.IO
{
    public class FileBuffer : IBuffer
    {
        public FileBuffer(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }

        public byte[] GetBytes()
        {
            return File.ReadAllBytes(FilePath);
        }
    }
}
