// Stands in for the maker's transport library: how a leaf connects (every mode is plain TCP here).
namespace Alsaren.IUS.Common.Network.Leaf
{
    public enum LeafMode
    {
        Default,
        Primary,
        Client,
        Urgent,
        Persistent,
        NoSSL
    }
}
