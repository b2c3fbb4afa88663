// Stands in for the maker's protocol library: terminal account registration and organization look-ups.
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.vCloud.Protocol.Messages.Client.AssignTerminal
{
    public class OrganizationInfo
    {
        public string Name { get; set; }
    }

    public class TerminalInfo
    {
        public string TerminalName { get; set; }

        public string OrganizationName { get; set; }
    }

    public class AddTerminalAccountRequest : ClientRequestMessage
    {
        public string TerminalName { get; set; }

        public string TerminalModel { get; set; }

        public string TerminalPassword { get; set; }

        public string OrganizationName { get; set; }

        public bool IsLive { get; set; }

        public static AddTerminalAccountRequest Convert(Message message) { return message as AddTerminalAccountRequest; }
    }

    public class UpdateTerminalOrganizationNameRequest : ClientRequestMessage
    {
        public string TerminalName { get; set; }

        public string OrganizationName { get; set; }

        public bool IsCreateNewOrganization { get; set; }

        public static UpdateTerminalOrganizationNameRequest Convert(Message message) { return message as UpdateTerminalOrganizationNameRequest; }
    }

    public class FindOrganizationByKeyWordRequest : ClientRequestMessage
    {
        public string KeyWord { get; set; }

        public static FindOrganizationByKeyWordRequest Convert(Message message) { return message as FindOrganizationByKeyWordRequest; }
    }

    public class FindOrganizationInfosResult : Message
    {
        public List<OrganizationInfo> OrganizationInfos { get; set; }

        public static FindOrganizationInfosResult Convert(Message message) { return message as FindOrganizationInfosResult; }
    }

    public class FindTerminalByNameRequest : ClientRequestMessage
    {
        public string TerminalName { get; set; }

        public static FindTerminalByNameRequest Convert(Message message) { return message as FindTerminalByNameRequest; }
    }

    public class FindTerminalByNameResult : Message
    {
        public TerminalInfo Termianl { get; set; }

        public static FindTerminalByNameResult Convert(Message message) { return message as FindTerminalByNameResult; }
    }
}
