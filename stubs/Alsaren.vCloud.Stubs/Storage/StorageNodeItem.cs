// Stands in for the maker's storage library: one storage node named in a storage info's Config.
namespace Alsaren.vCloud.Common.Storage
{
    public class StorageNodeItem
    {
        public string Name { get; set; }

        public string Url { get; set; }
    }
}
