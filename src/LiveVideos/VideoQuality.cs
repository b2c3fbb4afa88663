/*
 * Three video quality levels numbered 0 to 2, low to high.
 */
namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    public enum VideoQuality
    {
        Low = 0,
        Middle = 1,
        High = 2
    }
}
