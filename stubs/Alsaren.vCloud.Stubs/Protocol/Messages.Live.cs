// Stands in for the maker's protocol library: live room signs, live heartbeats and the live test URL.
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.vCloud.Protocol.Messages.Live
{
    public class GetLiveRoomSignRequest : Message
    {
        public string RoomId { get; set; }

        public static GetLiveRoomSignRequest Convert(Message message) { return message as GetLiveRoomSignRequest; }
    }

    public class GetLiveRoomSignResult : Message
    {
        public string UserSign { get; set; }

        public int AppId { get; set; }

        public int IntegerRoomId { get; set; }

        public static GetLiveRoomSignResult Convert(Message message) { return message as GetLiveRoomSignResult; }
    }

    public class LiveHeartRateRequest : Message
    {
        public string RoomId { get; set; }

        public string SubscriberId { get; set; }

        public static LiveHeartRateRequest Convert(Message message) { return message as LiveHeartRateRequest; }
    }

    public class GetLiveServiceTestUrlRequest : Message
    {
        public string TerminalName { get; set; }

        public static GetLiveServiceTestUrlRequest Convert(Message message) { return message as GetLiveServiceTestUrlRequest; }
    }

    public class GetLiveServiceTestUrlResult : Message
    {
        public string LiveServiceUrl { get; set; }

        public static GetLiveServiceTestUrlResult Convert(Message message) { return message as GetLiveServiceTestUrlResult; }
    }
}
