// Stands in for the maker's transport library: the base of every message.
using System;

namespace Alsaren.IUS.Common.Network.Transfer
{
    public class Message : IDisposable
    {
        // Set while the message waits in the pool, so a second Dispose does not pool it twice.
        internal bool InPool;

        public void Dispose()
        {
            MessagePool.Return(this);
        }
    }
}
