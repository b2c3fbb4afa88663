// Stands in for the maker's vCloud common library: the operating system the program runs on.
using System;

namespace Alsaren.vCloud.Common.Utilities
{
    public enum Platform
    {
        Windows,
        Linux,
        MacOS
    }

    public static class vCloudEnvironment
    {
        // Any other Unix-like system counts as Linux.
        public static Platform Platform
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    return Platform.Windows;
                }
                if (OperatingSystem.IsMacOS())
                {
                    return Platform.MacOS;
                }
                return Platform.Linux;
            }
        }
    }
}
