// Stands in for the maker's server protocol library: the kind of network the live service sits on.
namespace vCloud.Server.ServerProtocol.Live
{
    public enum ServerNetWork
    {
        PublicNetwork,
        PrivateNetwork
    }
}
