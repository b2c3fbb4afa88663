// Stands in for the maker's protocol library: student logins on a terminal and the teaching captures they record.
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Terminal.Teaching
{
    public class TeachingScanSuccessNotification : Message
    {
        public string UniqueCode { get; set; }

        public LoginStatus Status { get; set; }

        public string AccountId { get; set; }

        public string AccountName { get; set; }

        public static TeachingScanSuccessNotification Convert(Message message) { return message as TeachingScanSuccessNotification; }
    }

    public class TeachingAccountReplacedNotification : Message
    {
        public string AccountId { get; set; }

        public static TeachingAccountReplacedNotification Convert(Message message) { return message as TeachingAccountReplacedNotification; }
    }

    public class TerminalTeachingLoginRequest : Message
    {
        public string TerminalId { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }

        public static TerminalTeachingLoginRequest Convert(Message message) { return message as TerminalTeachingLoginRequest; }
    }

    public class TerminalTeachingLoginResult : Message
    {
        public LoginStatus Status { get; set; }

        public string AccountId { get; set; }

        public static TerminalTeachingLoginResult Convert(Message message) { return message as TerminalTeachingLoginResult; }
    }

    public class TerminalTeachingLogoffRequest : Message
    {
        public string AccountId { get; set; }

        public static TerminalTeachingLogoffRequest Convert(Message message) { return message as TerminalTeachingLogoffRequest; }
    }

    public class TerminalTeachingLogoffResult : Message
    {
        public LogoffStatus Status { get; set; }

        public static TerminalTeachingLogoffResult Convert(Message message) { return message as TerminalTeachingLogoffResult; }
    }

    public class GetTeachingUniqueCodeRequest : Message
    {
        public string TerminalId { get; set; }

        public static GetTeachingUniqueCodeRequest Convert(Message message) { return message as GetTeachingUniqueCodeRequest; }
    }

    public class GetTeachingUniqueCodeResult : Message
    {
        public string UniqueCode { get; set; }

        public static GetTeachingUniqueCodeResult Convert(Message message) { return message as GetTeachingUniqueCodeResult; }
    }

    public class GetTerminalTeachingStorageInfoRequest2 : Message
    {
        public static GetTerminalTeachingStorageInfoRequest2 Convert(Message message) { return message as GetTerminalTeachingStorageInfoRequest2; }
    }

    public class AddTeachingRecordDatasRequest : Message
    {
        public string StudentId { get; set; }

        public VidType DataType { get; set; }

        public string Application { get; set; }

        public string ImageFileToken { get; set; }

        public static AddTeachingRecordDatasRequest Convert(Message message) { return message as AddTeachingRecordDatasRequest; }
    }

    public class AddTeachingRecordDataSuccess : Message
    {
        public static AddTeachingRecordDataSuccess Convert(Message message) { return message as AddTeachingRecordDataSuccess; }
    }
}
