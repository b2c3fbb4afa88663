// Stands in for the maker's transport library: hands out increasing message ids.
using System.Threading;

namespace Alsaren.IUS.Common.Network.Leaf
{
    public class LeafIdContext
    {
        private long _lastId;

        public long NextId()
        {
            return Interlocked.Increment(ref _lastId);
        }
    }
}
