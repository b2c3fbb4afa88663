// Stands in for the maker's transport library: what a leaf connects to.
namespace Alsaren.IUS.Common.Network.Tcp
{
    public interface ITcpCreator
    {
        string Url { get; }

        System.Net.Sockets.TcpClient Connect(int timeoutMilliseconds);
    }
}
