namespace Alsaren.vCloud.Common.Terminal
{
    /// <summary>
    /// Holds the platform hooks; a device program may replace CrossPlatformTerminal with its own.
    /// </summary>
    public class CrossPlatformHelper
    {
        public static CrossPlatformHelper Instance { get; } = new CrossPlatformHelper();

        public ICrossPlatformTerminal CrossPlatformTerminal { get; set; } = new DefaultCrossPlatformTerminal();
    }
}
