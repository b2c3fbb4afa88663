// Stands in for the maker's storage library: the storage server and object store a device program hands to TerminalStorageHelper.
using Alsaren.vCloud.ObjectStorage.Authorization;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.Storage
{
    public class UFileStorageInfo
    {
        public StorageType StorageType { get; set; }

        public string StorageServerUrl { get; set; }

        public UFileConfig UFileConfig { get; set; }
    }
}
