// Stands in for the maker's protocol library: the request that tells the server someone joined an RTC room.
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Rtc
{
    public class RtcChatRequest : Message
    {
        public string RoomId { get; set; }

        public string SubscriberId { get; set; }

        public AccountType SubscriberType { get; set; }

        public static RtcChatRequest Convert(Message message) { return message as RtcChatRequest; }
    }
}
