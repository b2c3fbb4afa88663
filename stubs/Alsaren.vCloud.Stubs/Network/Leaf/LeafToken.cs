// Stands in for the maker's transport library: a message id reserved on a leaf before the send.
namespace Alsaren.IUS.Common.Network.Leaf
{
    public class LeafToken
    {
        public LeafToken(long id)
        {
            Id = id;
        }

        public long Id { get; }
    }
}
