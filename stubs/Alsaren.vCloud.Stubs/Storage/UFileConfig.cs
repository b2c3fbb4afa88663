// Stands in for the maker's object storage library: the keys and base address of the object store.
namespace Alsaren.vCloud.ObjectStorage.Authorization
{
    public class UFileConfig
    {
        public string PublicKey { get; set; }

        public string PrivateKey { get; set; }

        // For example http://localhost:9091; an object's URL is this, '/', and its name.
        public string ObjectStoreUrl { get; set; }
    }
}
