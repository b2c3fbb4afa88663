// Stands in for the maker's protocol library: the client request base and the account data it carries.
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Client
{
    public abstract class ClientRequestMessage : Message
    {
        public ClientAccountMessage AccountData { get; set; }
    }

    public class ClientAccountMessage : Message
    {
        public string AccountId { get; set; }

        public string AccountName { get; set; }

        public string SessionId { get; set; }

        public LoginSource Source { get; set; }

        public static ClientAccountMessage Convert(Message message) { return message as ClientAccountMessage; }
    }
}
