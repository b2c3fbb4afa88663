// Stands in for the maker's protocol library: account checks, terminal login and logoff.
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Login
{
    public class AuthenticateAccountRequest : Message
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public LoginType Type { get; set; }

        public static AuthenticateAccountRequest Convert(Message message) { return message as AuthenticateAccountRequest; }
    }

    public class AuthenticateAccountResult : Message
    {
        public AuthenticateStatus Status { get; set; }

        public static AuthenticateAccountResult Convert(Message message) { return message as AuthenticateAccountResult; }
    }

    public class TerminalLoginRequest : Message
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public LoginSource Source { get; set; }

        public LoginType Type { get; set; }

        public bool Force { get; set; }

        public static TerminalLoginRequest Convert(Message message) { return message as TerminalLoginRequest; }
    }

    public class LoginResult : Message
    {
        public LoginStatus Status { get; set; }

        public string AccountId { get; set; }

        public string AccountSessionId { get; set; }

        public static LoginResult Convert(Message message) { return message as LoginResult; }
    }

    public class TerminalLogoffRequest : Message
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public LoginSource Source { get; set; }

        public static TerminalLogoffRequest Convert(Message message) { return message as TerminalLogoffRequest; }
    }

    public class LogoffResult : Message
    {
        public LogoffStatus Status { get; set; }

        public static LogoffResult Convert(Message message) { return message as LogoffResult; }
    }

    public class ConnectionReplacedNotification : Message
    {
        public static ConnectionReplacedNotification Convert(Message message) { return message as ConnectionReplacedNotification; }
    }
}
