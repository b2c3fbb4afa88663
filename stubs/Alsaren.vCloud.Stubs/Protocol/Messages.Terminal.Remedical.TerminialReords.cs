// Stands in for the maker's protocol library: a terminal's exam records.
using System;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialReords
{
    public class AddRecordRequest : Message
    {
        public string TerminalId { get; set; }

        public string PatientId { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string ExamId { get; set; }

        public string WorkOrderId { get; set; }

        public DateTime? Birthday { get; set; }

        public GenderType Gender { get; set; }

        public static AddRecordRequest Convert(Message message) { return message as AddRecordRequest; }
    }

    public class AddRecordSuccess : Message
    {
        public string TerminalRecordId { get; set; }

        public static AddRecordSuccess Convert(Message message) { return message as AddRecordSuccess; }
    }

    public class GetRecordRequest : Message
    {
        public string TerminalRecordId { get; set; }

        public static GetRecordRequest Convert(Message message) { return message as GetRecordRequest; }
    }

    public class GetRecordSuccess : Message
    {
        public string TerminalRecordId { get; set; }

        public static GetRecordSuccess Convert(Message message) { return message as GetRecordSuccess; }
    }
}
