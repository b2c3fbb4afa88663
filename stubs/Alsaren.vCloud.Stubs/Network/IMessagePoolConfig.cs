// Stands in for the maker's transport library: the settings the message pool honours.
using System.Collections.Generic;

namespace Alsaren.IUS.Common.Network.Transfer
{
    public interface IMessagePoolConfig
    {
        bool Enabled { get; }

        int MaximumNumberOfMessages { get; }

        Dictionary<string, int> CustomMessageCountDictionary { get; }
    }
}
