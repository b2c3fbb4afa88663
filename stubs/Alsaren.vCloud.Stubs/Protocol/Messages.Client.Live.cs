// Stands in for the maker's protocol library: the live video requests and notifications between a terminal and the server.
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Client.Live
{
    public class ChangeTerminalLiveEnabledRequest : ClientRequestMessage
    {
        public bool TerminalLiveEnabled { get; set; }

        public string TerminalName { get; set; }

        public bool CameraLiveEnabled { get; set; }

        public static ChangeTerminalLiveEnabledRequest Convert(Message message) { return message as ChangeTerminalLiveEnabledRequest; }
    }

    public class UpdateTerminalLiveStateRequest : ClientRequestMessage
    {
        public string TerminalId { get; set; }

        public LiveStates State { get; set; }

        public static UpdateTerminalLiveStateRequest Convert(Message message) { return message as UpdateTerminalLiveStateRequest; }
    }

    public class CheckTerminalRoomRequest : ClientRequestMessage
    {
        public string TerminalId { get; set; }

        public static CheckTerminalRoomRequest Convert(Message message) { return message as CheckTerminalRoomRequest; }
    }

    public class CheckTerminalRoomResult : Message
    {
        public bool IsExist { get; set; }

        public static CheckTerminalRoomResult Convert(Message message) { return message as CheckTerminalRoomResult; }
    }

    public class GetLiveProtocolRequest : ClientRequestMessage
    {
        public static GetLiveProtocolRequest Convert(Message message) { return message as GetLiveProtocolRequest; }
    }

    public class GetLiveProtocolResult : Message
    {
        public LiveProtocol LiveProtocol { get; set; }

        public static GetLiveProtocolResult Convert(Message message) { return message as GetLiveProtocolResult; }
    }

    public class UpdateTerminalRelatedInfoRequest3 : ClientRequestMessage
    {
        public string TerminalName { get; set; }

        public bool IsMergeChannel { get; set; }

        public int TerminalWidth { get; set; }

        public int TerminalHeight { get; set; }

        public int CameraWidth { get; set; }

        public int CameraHeight { get; set; }

        public int RtcTerminalWidth { get; set; }

        public int RtcTerminalHeight { get; set; }

        public int RtcCameraWidth { get; set; }

        public int RtcCameraHeight { get; set; }

        public bool IsSupportRtc { get; set; }

        public static UpdateTerminalRelatedInfoRequest3 Convert(Message message) { return message as UpdateTerminalRelatedInfoRequest3; }
    }

    public class UpdateTerminalRelatedInfoRequest4 : ClientRequestMessage
    {
        public string TerminalName { get; set; }

        public bool IsMergeChannel { get; set; }

        public int TerminalWidth { get; set; }

        public int TerminalHeight { get; set; }

        public int CameraWidth { get; set; }

        public int CameraHeight { get; set; }

        public bool IsSupportRtc { get; set; }

        public string SerialNumber { get; set; }

        public string TerminalMode { get; set; }

        public string TerminalCPU { get; set; }

        public string TerminalOS { get; set; }

        public static UpdateTerminalRelatedInfoRequest4 Convert(Message message) { return message as UpdateTerminalRelatedInfoRequest4; }
    }

    public class StartLiveNotification : Message
    {
        public string TerminalPushUrl { get; set; }

        public LiveProtocol LiveProtocol { get; set; }

        public string LiveServiceUrl { get; set; }

        public int AppId { get; set; }

        public int IntegerRoomId { get; set; }

        public string TerminalId { get; set; }

        public string UserSign { get; set; }

        public static StartLiveNotification Convert(Message message) { return message as StartLiveNotification; }
    }

    public class CloseLiveNotification : Message
    {
        public static CloseLiveNotification Convert(Message message) { return message as CloseLiveNotification; }
    }
}
