// Stands in for the maker's push library: the kinds of push source, mode, status and resolution.
namespace Alsaren.vCloud.Push.Configuration
{
    // Auto lets the pusher pick the capture size; the others ask for that many lines.
    public enum ResolutionMode
    {
        Auto,
        P480,
        P720,
        P1080
    }

    public enum PushDataSourceType
    {
        Screen,
        Camera,
        ScreenAndCammera
    }

    public enum PushMode
    {
        Screen,
        Camera,
        All
    }

    public enum LivePushStatus
    {
        Stopped,
        Pushing
    }
}
