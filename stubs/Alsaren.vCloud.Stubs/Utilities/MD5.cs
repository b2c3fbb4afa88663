// Stands in for the maker's utility library: MD5 hashes as lowercase hex.
using System;
using System.IO;

namespace Alsaren.IUS.Common.Utilities
{
    public static class MD5
    {
        public static string GetHashString(byte[] data)
        {
            return Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(data));
        }

        // Hashes from the stream's current position to its end.
        public static string GetHashString(Stream stream)
        {
            return Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(stream));
        }
    }
}
