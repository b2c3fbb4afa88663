// Stands in for the maker's protocol library: the data (images, movies) added to an exam record.
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Report;

namespace Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminalDatas
{
    public class AddRecordDataRequest1 : Message
    {
        public string TerminalRecordId { get; set; }

        public VidType DataType { get; set; }

        public string Application { get; set; }

        public string ImageFileToken { get; set; }

        public ReportPatientInfoMessage1 PatientInfo { get; set; }

        public static AddRecordDataRequest1 Convert(Message message) { return message as AddRecordDataRequest1; }
    }

    public class AddRecordDataSuccess : Message
    {
        public static AddRecordDataSuccess Convert(Message message) { return message as AddRecordDataSuccess; }
    }
}
