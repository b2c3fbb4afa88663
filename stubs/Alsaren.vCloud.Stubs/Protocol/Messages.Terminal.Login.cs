// Stands in for the maker's protocol library: the newer terminal login and logoff.
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Terminal.Login
{
    public class NewTerminalLoginRequest4 : Message
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public bool SupportLive { get; set; }

        public string ClientId { get; set; }

        public bool IsUserDefinedAccount { get; set; }

        public LoginSource Source { get; set; }

        public string TerminalVersion { get; set; }

        public static NewTerminalLoginRequest4 Convert(Message message) { return message as NewTerminalLoginRequest4; }
    }

    public class NewTerminalLoginResult4 : Message
    {
        public LoginStatus Status { get; set; }

        public string TerminalUniqueId { get; set; }

        public StorageType StorageType { get; set; }

        public string AccountId { get; set; }

        public string AccountSessionId { get; set; }

        public static NewTerminalLoginResult4 Convert(Message message) { return message as NewTerminalLoginResult4; }
    }

    public class NewTerminalLogoffRequest : Message
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public LoginSource Source { get; set; }

        public bool IsUserDefinedAccount { get; set; }

        public static NewTerminalLogoffRequest Convert(Message message) { return message as NewTerminalLogoffRequest; }
    }
}
