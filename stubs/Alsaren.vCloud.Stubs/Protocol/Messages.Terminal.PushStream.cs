// Stands in for the maker's protocol library: the server's commands to start or stop pushing a terminal's streams to a user.
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Terminal
{
    /// <summary>
    /// What both push-stream commands carry: the terminal, the user who asks and the two channels.
    /// </summary>
    public abstract class PushStreamRequest : Message
    {
        public string TerminalId { get; set; }

        public string UserId { get; set; }

        public LoginSource UserSource { get; set; }

        public LoginSource TerminalSource { get; set; }

        public string TerminalChannelId { get; set; }

        public string TerminalChannelUrl { get; set; }

        public string CameraChannelId { get; set; }

        public string CameraChannelUrl { get; set; }
    }

    public class StartPushStreamRequest : PushStreamRequest
    {
        public static StartPushStreamRequest Convert(Message message) { return message as StartPushStreamRequest; }
    }

    public class StopPushStreamRequest : PushStreamRequest
    {
        public static StopPushStreamRequest Convert(Message message) { return message as StopPushStreamRequest; }
    }
}
