// Stands in for the maker's protocol library: where a terminal stores its exam data, and the data target URL.
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Terminal.Remedical
{
    public class GetRemedicalStorageInfoRequest : Message
    {
        public static GetRemedicalStorageInfoRequest Convert(Message message) { return message as GetRemedicalStorageInfoRequest; }
    }

    public class GetServiceStorageInfoResult : Message
    {
        public string StorageServerUrl { get; set; }

        public StorageType StorageType { get; set; }

        public string Config { get; set; }

        public static GetServiceStorageInfoResult Convert(Message message) { return message as GetServiceStorageInfoResult; }
    }

    public class GetTerminalDataTargetUrlRequest : Message
    {
        public static GetTerminalDataTargetUrlRequest Convert(Message message) { return message as GetTerminalDataTargetUrlRequest; }
    }

    public class GetTerminalDataTargetUrlResult : Message
    {
        public string ServerUrl { get; set; }

        public static GetTerminalDataTargetUrlResult Convert(Message message) { return message as GetTerminalDataTargetUrlResult; }
    }
}
