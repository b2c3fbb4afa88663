// Stands in for the vCloud storage server: block uploads and downloads over the leaf, and the records of files in the object store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Protocol.Messages.Client.Storage;

namespace vCloudServer
{
    public partial class StandInServer
    {
        // Stored files by token.
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        // Position-driven uploads in progress, by upload id.
        private readonly Dictionary<string, MemoryStream> _uploads = new Dictionary<string, MemoryStream>();

        // Numbered blocks received so far on a connection.
        private readonly Dictionary<LeafConnection, List<byte[]>> _storeBlocks = new Dictionary<LeafConnection, List<byte[]>>();

        // Object names in the object store, by file token.
        private readonly Dictionary<string, string> _objectFiles = new Dictionary<string, string>();

        partial void RegisterStorage()
        {
            On<UploadStoreFileRequest>((connection, req) => UploadBlock(req.ClientUploadStorageFileInfoMessage));
            On<StoreFileRequest>(StoreBlock);
            On<DownloadStorageFileRequest>((connection, req) =>
            {
                if (req.FileToken == null || !_files.TryGetValue(req.FileToken, out var bytes))
                {
                    return Error("Unknown file token " + req.FileToken);
                }
                if (req.FilePosition < 0 || req.FilePosition > bytes.Length)
                {
                    return Error($"Position {req.FilePosition} is outside the file.");
                }

                var count = Math.Min(Math.Max(req.BlockSize, 0), bytes.Length - req.FilePosition);
                return new DownloadStorageFileResult { FileData = new ByteBuffer(bytes.AsSpan(req.FilePosition, count).ToArray()), FileSize = bytes.Length };
            });
            On<SaveObjectStorageFileInfoRequest>((connection, req) =>
            {
                var info = req.ClientUploadObjectStorageFileInfoMessage;
                var bytes = GetObject(info?.FileName);
                if (bytes == null)
                {
                    return Error("No object named " + info?.FileName);
                }
                if (string.IsNullOrEmpty(info.Token) || !string.Equals(MD5.GetHashString(bytes), info.FileMd5, StringComparison.OrdinalIgnoreCase))
                {
                    return Error($"The object {info.FileName} does not match its MD5.");
                }

                _objectFiles[info.Token] = info.FileName;
                return new SaveObjectStorageFileInfoResult { FileToken = info.Token };
            });
            On<GetObjectStorageFileInfoRequest>((connection, req) => req.FileToken != null && _objectFiles.TryGetValue(req.FileToken, out var name)
                ? new GetObjectStorageFileInfoResult { FileUrl = ObjectStoreUrl + "/" + name }
                : Error("Unknown file token " + req.FileToken));
            _listener.Disconnected += connection =>
            {
                lock (Sync)
                {
                    _storeBlocks.Remove(connection);
                }
            };
        }

        /// <summary>
        /// Appends a block sent at the position the server last reported (others are dropped) and
        /// replies with the new position; the complete file must match its MD5 to get a token.
        /// </summary>
        private Message UploadBlock(ClientUploadStorageFileInfoMessage info)
        {
            if (info == null)
            {
                return Error("No file info.");
            }
            var id = string.IsNullOrEmpty(info.Id) ? Guid.NewGuid().ToString("N") : info.Id;
            if (!_uploads.TryGetValue(id, out var upload))
            {
                if (id == info.Id)
                {
                    return Error("Unknown upload " + info.Id);
                }
                upload = new MemoryStream();
                _uploads[id] = upload;
            }

            var data = info.FileData?.GetBytes() ?? new byte[0];
            if (info.FilePosition == upload.Length && upload.Length + data.Length <= info.FileSize)
            {
                upload.Write(data, 0, data.Length);
            }

            var reply = new ClientUploadStorageFileInfoMessage { Id = id, CacheFileName = id + ".tmp", FileMd5 = info.FileMd5, FileSize = info.FileSize, FilePosition = (int)upload.Length };
            if (upload.Length == info.FileSize)
            {
                _uploads.Remove(id);
                var bytes = upload.ToArray();
                if (!string.Equals(MD5.GetHashString(bytes), info.FileMd5, StringComparison.OrdinalIgnoreCase))
                {
                    return Error("The file does not match its MD5.");
                }
                reply.FileToken = KeepFile(bytes);
            }
            return new UploadStoreFileResult { ClientUploadStorageFileInfoMessage = reply };
        }

        /// <summary>
        /// A request without a count of two or more is the whole file; otherwise blocks must come
        /// in order from index 0 and the last one gets the token.
        /// </summary>
        private Message StoreBlock(LeafConnection connection, StoreFileRequest req)
        {
            var data = req.FileData?.GetBytes() ?? new byte[0];
            if (req.Count <= 1)
            {
                return new StoreFileSuccess { FileToken = KeepFile(data) };
            }
            if (req.Index == 0)
            {
                _storeBlocks[connection] = new List<byte[]>();
            }
            if (!_storeBlocks.TryGetValue(connection, out var blocks) || req.Index != blocks.Count || req.Index >= req.Count)
            {
                _storeBlocks.Remove(connection);
                return Error($"Block {req.Index} of {req.Count} is out of order.");
            }

            blocks.Add(data);
            if (blocks.Count < req.Count)
            {
                return new StoreFileSuccess();
            }
            _storeBlocks.Remove(connection);
            return new StoreFileSuccess { FileToken = KeepFile(blocks.SelectMany(b => b).ToArray()) };
        }

        private string KeepFile(byte[] bytes)
        {
            var token = "file-" + Guid.NewGuid().ToString("N");
            _files[token] = bytes;
            return token;
        }
    }
}
