// Stands in for the maker's protocol library: push stream replies, terminal info updates and the connection self-check.
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using vCloud.Server.ServerProtocol.Live;

namespace Alsaren.vCloud.Protocol.Messages.Terminal
{
    public class StopPushStreamResult : Message
    {
        public string TerminalId { get; set; }

        public static StopPushStreamResult Convert(Message message) { return message as StopPushStreamResult; }
    }

    public class StartPushStreamResult : Message
    {
        public string TerminalId { get; set; }

        public string UserId { get; set; }

        public LoginSource UserSource { get; set; }

        public LoginSource TerminalSource { get; set; }

        public List<PushStreamStatus> Statuses { get; set; }

        public static StartPushStreamResult Convert(Message message) { return message as StartPushStreamResult; }
    }

    public class UpdateTerminalRelatedInfoRequest2 : Message
    {
        public string TerminalName { get; set; }

        public bool IsMergeChannel { get; set; }

        public int TerminalWidth { get; set; }

        public int TerminalHeight { get; set; }

        public int CameraWidth { get; set; }

        public int CameraHeight { get; set; }

        public bool IsSupportRtc { get; set; }

        public static UpdateTerminalRelatedInfoRequest2 Convert(Message message) { return message as UpdateTerminalRelatedInfoRequest2; }
    }

    public class TerminalConnectionTestRequest : Message
    {
        public string TerminalName { get; set; }

        public static TerminalConnectionTestRequest Convert(Message message) { return message as TerminalConnectionTestRequest; }
    }

    public class TerminalConnectionTestResult : Message
    {
        public string RequriedUsVersion { get; set; }

        public static TerminalConnectionTestResult Convert(Message message) { return message as TerminalConnectionTestResult; }
    }

    public class TerminalConnectionTestRequest1 : Message
    {
        public string TerminalName { get; set; }

        public static TerminalConnectionTestRequest1 Convert(Message message) { return message as TerminalConnectionTestRequest1; }
    }

    public class TerminalConnectionTestResult1 : Message
    {
        public ServerNetWork ServerNetWork { get; set; }

        public static TerminalConnectionTestResult1 Convert(Message message) { return message as TerminalConnectionTestResult1; }
    }
}
