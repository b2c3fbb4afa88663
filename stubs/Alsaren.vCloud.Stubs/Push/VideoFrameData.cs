// Stands in for the maker's push library: one captured camera frame.
namespace Alsaren.vCloud.Push.Configuration
{
    public class VideoFrameData
    {
        public VideoFrameData()
        {
        }

        public VideoFrameData(int width, int height, byte[] data)
        {
            Width = width;
            Height = height;
            Data = data;
        }

        public int Width { get; set; }

        public int Height { get; set; }

        public byte[] Data { get; set; }
    }
}
