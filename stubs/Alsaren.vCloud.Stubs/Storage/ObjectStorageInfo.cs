// Stands in for the maker's storage library: the storage nodes known to the process.
using System.Collections.Generic;
using System.Linq;

namespace Alsaren.vCloud.Common.Storage
{
    public static class ObjectStorageInfo
    {
        public static StorageNodeMapping NodeMapping { get; } = new StorageNodeMapping();
    }

    public class StorageNodeMapping
    {
        private readonly object _locker = new object();
        private List<StorageNodeItem> _nodes = new List<StorageNodeItem>();

        // Replaces the known nodes; null clears them.
        public void NodeMappingInilization(List<StorageNodeItem> nodes)
        {
            lock (_locker)
            {
                _nodes = nodes == null ? new List<StorageNodeItem>() : nodes.Where(n => n != null).ToList();
            }
        }

        // Null when no node has that name.
        public StorageNodeItem GetNode(string name)
        {
            lock (_locker)
            {
                return _nodes.FirstOrDefault(n => n.Name == name);
            }
        }
    }
}
