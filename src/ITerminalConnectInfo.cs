/*
 * Settable host, port and organization name for a terminal connection.
 */
namespace Alsaren.vCloud.Common.Terminal
{
    public interface ITerminalConnectInfo
    {
        string Host { get; set; }
        int Port { get; set; }
        string OrganizationName { get; set; }
    }
}
