// Stands in for the maker's protocol library: the storage server's upload, download, object-file and authorization messages.
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Client.Storage
{
    public interface IUploadStorageFileInfo
    {
        string Id { get; }

        string MD5 { get; }

        int FileSize { get; }

        int FilePosition { get; }

        string FileToken { get; }

        string CacheFileName { get; }
    }

    public class UploadStorageFileInfo : IUploadStorageFileInfo
    {
        public string Id { get; set; }

        public string MD5 { get; set; }

        public int FileSize { get; set; }

        public int FilePosition { get; set; }

        public string FileToken { get; set; }

        public string CacheFileName { get; set; }
    }

    public class GetAuthorizationRequest : ClientRequestMessage
    {
        public string FileName { get; set; }

        public static GetAuthorizationRequest Convert(Message message) { return message as GetAuthorizationRequest; }
    }

    public class GetAuthorizationResult : Message
    {
        public string Authorization { get; set; }

        public static GetAuthorizationResult Convert(Message message) { return message as GetAuthorizationResult; }
    }

    public class ClientUploadStorageFileInfoMessage : Message
    {
        public IBuffer FileData { get; set; }

        public string Id { get; set; }

        public string FileMd5 { get; set; }

        public string AccountId { get; set; }

        public int FileSize { get; set; }

        public int FilePosition { get; set; }

        public string FileToken { get; set; }

        public string CacheFileName { get; set; }

        public static ClientUploadStorageFileInfoMessage Convert(Message message) { return message as ClientUploadStorageFileInfoMessage; }
    }

    public class UploadStoreFileRequest : ClientRequestMessage
    {
        public ClientUploadStorageFileInfoMessage ClientUploadStorageFileInfoMessage { get; set; }

        public static UploadStoreFileRequest Convert(Message message) { return message as UploadStoreFileRequest; }
    }

    public class UploadStoreFileResult : Message
    {
        public ClientUploadStorageFileInfoMessage ClientUploadStorageFileInfoMessage { get; set; }

        public static UploadStoreFileResult Convert(Message message) { return message as UploadStoreFileResult; }
    }

    public class StoreFileRequest : ClientRequestMessage
    {
        public IBuffer FileData { get; set; }

        public int Index { get; set; }

        public int Count { get; set; }

        public static StoreFileRequest Convert(Message message) { return message as StoreFileRequest; }
    }

    public class StoreFileSuccess : Message
    {
        public string FileToken { get; set; }

        public static StoreFileSuccess Convert(Message message) { return message as StoreFileSuccess; }
    }

    public class GetObjectStorageFileInfoRequest : ClientRequestMessage
    {
        public string FileToken { get; set; }

        public StorageNodeType StorageNode { get; set; }

        public static GetObjectStorageFileInfoRequest Convert(Message message) { return message as GetObjectStorageFileInfoRequest; }
    }

    public class GetObjectStorageFileInfoResult : Message
    {
        public string FileUrl { get; set; }

        public static GetObjectStorageFileInfoResult Convert(Message message) { return message as GetObjectStorageFileInfoResult; }
    }

    public class DownloadStorageFileRequest : ClientRequestMessage
    {
        public string FileToken { get; set; }

        public int FilePosition { get; set; }

        public int BlockSize { get; set; }

        public static DownloadStorageFileRequest Convert(Message message) { return message as DownloadStorageFileRequest; }
    }

    public class DownloadStorageFileResult : Message
    {
        public IBuffer FileData { get; set; }

        public long FileSize { get; set; }

        public static DownloadStorageFileResult Convert(Message message) { return message as DownloadStorageFileResult; }
    }

    public class ClientUploadObjectStorageFileInfoMessage : Message
    {
        public string FileUrl { get; set; }

        public string FileName { get; set; }

        public string FileMd5 { get; set; }

        public string Token { get; set; }

        public static ClientUploadObjectStorageFileInfoMessage Convert(Message message) { return message as ClientUploadObjectStorageFileInfoMessage; }
    }

    public class SaveObjectStorageFileInfoRequest : ClientRequestMessage
    {
        public ClientUploadObjectStorageFileInfoMessage ClientUploadObjectStorageFileInfoMessage { get; set; }

        public static SaveObjectStorageFileInfoRequest Convert(Message message) { return message as SaveObjectStorageFileInfoRequest; }
    }

    public class SaveObjectStorageFileInfoResult : Message
    {
        public string FileToken { get; set; }

        public static SaveObjectStorageFileInfoResult Convert(Message message) { return message as SaveObjectStorageFileInfoResult; }
    }
}
