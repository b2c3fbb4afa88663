// Stands in for the maker's push library: the one set of live push settings the live code sets and reads.
namespace Alsaren.vCloud.Push.Configuration
{
    public class CombineSmartPushConfiguration
    {
        public static CombineSmartPushConfiguration Instance { get; } = new CombineSmartPushConfiguration();

        protected CombineSmartPushConfiguration()
        {
            PushStatus = LivePushStatus.Stopped;
        }

        public string PushLogPath { get; private set; }

        public bool IsPushOnce { get; set; }

        public bool ShouldPushData { get; set; }

        public int AppId { get; set; }

        public uint RoomId { get; set; }

        public string TerminalId { get; set; }

        public string UserSign { get; set; }

        public ResolutionMode Resolution { get; set; }

        public ResolutionMode CameraResolution { get; set; }

        public PushDataSourceType PushDataSourceType { get; set; }

        public PushMode Mode { get; set; }

        public string LiveServiceUrl { get; set; }

        public string PushUrl { get; set; }

        public bool ShowPreviewImage { get; set; }

        public string CameraId { get; set; }

        public string AudioDevicePath { get; set; }

        public bool IsMute { get; set; }

        public LivePushStatus PushStatus { get; private set; }

        public void Initianlize(string pushLogPath)
        {
            PushLogPath = pushLogPath;
        }

        public void SetPushStatus(LivePushStatus status)
        {
            PushStatus = status;
        }
    }
}
