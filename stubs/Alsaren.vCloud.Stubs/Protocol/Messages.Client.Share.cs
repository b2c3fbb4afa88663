// Stands in for the maker's protocol library: the shared report images of a patient.
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.vCloud.Protocol.Messages.Client.Share
{
    public class GetShareReportImageByPatientIdRequest : ClientRequestMessage
    {
        public string PatientId { get; set; }

        public static GetShareReportImageByPatientIdRequest Convert(Message message) { return message as GetShareReportImageByPatientIdRequest; }
    }

    public class GetShareReportImageByPatientIdResult : Message
    {
        public List<IBuffer> ReportImages { get; set; }

        public static GetShareReportImageByPatientIdResult Convert(Message message) { return message as GetShareReportImageByPatientIdResult; }
    }
}
