// Stands in for the maker's transport library: no reply came within the time a send allowed.
using System;

namespace Alsaren.IUS.Common.Network
{
    public class ConnectionTimeoutException : Exception
    {
        public ConnectionTimeoutException(string message) : base(message)
        {
        }
    }
}
