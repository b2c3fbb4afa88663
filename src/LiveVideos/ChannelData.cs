/*
 * Immutable pair of a channel ID and its URL, as read from a push-stream request.
 */
namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    public class ChannelData
    {
        public string ChannelId { get; }
        public string Url { get; }

        public ChannelData(string id, string url)
        {
            ChannelId = id;
            Url = url;
        }
    }
}
