// Stands in for the maker's push library: the terminal screen and camera sizes of a device.
namespace Alsaren.vCloud.Push.Configuration
{
    public class DeviceResolutions
    {
        public int TerminalWidth { get; set; }

        public int TerminalHeight { get; set; }

        public int CameraWidth { get; set; }

        public int CameraHeight { get; set; }

        public override string ToString()
        {
            return $"Terminal {TerminalWidth}x{TerminalHeight}, Camera {CameraWidth}x{CameraHeight}";
        }
    }
}
