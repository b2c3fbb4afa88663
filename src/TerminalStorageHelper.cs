/*
 * Moves files between a terminal and a storage service in one of two ways, chosen by
 * UFileStorageInfo.StorageType. The Default type moves the data over a ClientLeaf TCP channel to
 * the storage server. The UFile type puts the data in an object store through UFileStorageSingle,
 * and the storage server only records and resolves the file's details. The public UploadFile
 * overloads switch on the storage type, log and swallow exceptions, and return a token, while the
 * public GetFile overloads switch the same way but let exceptions reach the caller. TCP downloads
 * ask for 4 MiB blocks, starting at the current length of a memory or .tmp stream, until
 * HandleDownloadFileResult sees the size the server reported. Every method that creates a
 * ClientLeaf closes it in a finally block, and the static cache folder is shared by all callers.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Alsaren.IUS.Common.IO;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.ObjectStorage.Authorization;
using Alsaren.vCloud.ObjectStorage.UFile;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Storage;
using Alsaren.vCloud.Protocol.Messages.Common;

namespace Alsaren.vCloud.Common.Terminal
{
    /// <summary>
    /// Apart from the static cache folder, nothing here keeps state; the only instance member is
    /// SetDownloadFileCacheFolder, which writes that static folder.
    /// </summary>
    public class TerminalStorageHelper
    {
        /// <summary>
        /// Used by CreateUploadRequest for a short block near the end of the file when more than
        /// this many bytes remain but less than a full block; because end positions are inclusive,
        /// the block it sends is one byte larger.
        /// </summary>
        private const int MinBlockSize = 1048576; // 1024 * 1024
        /// <summary>
        /// Block size asked for by every TCP download request and used for full TCP upload blocks;
        /// DefaultUploadFile(byte[]) also uses it to choose between a single request and indexed
        /// blocks.
        /// </summary>
        private const int BlockSize = 4194304;// 1024 * 1024 * 4

        /// <summary>
        /// Because the field is static, a value set through any instance applies to every later
        /// DefaultGetFile call in the process; while it is empty, an in-memory download that does
        /// not finish in its first block throws instead of spilling to a .tmp file.
        /// </summary>
        static string _downloadFileCacheFolder = string.Empty;
        
        /// <summary>
        /// The value is not checked here; DefaultGetFile creates the folder only when a download
        /// first needs it.
        /// </summary>
        public void SetDownloadFileCacheFolder(string downloadFileCacheFolder)
        {
            _downloadFileCacheFolder = downloadFileCacheFolder;
        }
        
        /// <summary>
        /// Any exception, including one from a null storage info, is logged and turned into an
        /// empty string, which is also what an unknown StorageType returns.
        /// </summary>
        public static string UploadFile(byte[] fileData, UFileStorageInfo terminalStorageInfo, Action<double> progress = null)
        {
            try
            {
                if (terminalStorageInfo.StorageType == StorageType.Default)
                {
                    var creator = new TcpCreator(terminalStorageInfo.StorageServerUrl);
                    return DefaultUploadFile(creator, fileData, progress);
                }
                if (terminalStorageInfo.StorageType == StorageType.UFile)
                {
                    // The object-store uploader reports progress from 0 to 100, so the lambda
                    // rescales it to the 0 to 1 range the TCP path uses; for example 25 becomes
                    // 0.25, and progress?. makes a null callback harmless.
                    return UFileUploadFile(fileData, terminalStorageInfo, (f) => { progress?.Invoke(f / 100.0); });
                }

                Logger.WriteLineError("StorageType error");
                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Upload file error {ex}");

                return string.Empty;
            }
        }
        /// <summary>
        /// The cancellation source is only honoured on the TCP path; the object-store branch passes
        /// the progress but no cancellation source.
        /// </summary>
        public static string UploadFile(string filePath, UFileStorageInfo terminalStorageInfo, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            // Same switch as the byte-array overload, but the Default branch streams the file
            // block by block with an empty account id, and a cancelled TCP upload returns null
            // rather than an empty string, while the UFile branch reads the whole file into memory
            // first.
            try
            {
                if (terminalStorageInfo.StorageType == StorageType.Default)
                {
                    var creator = new TcpCreator(terminalStorageInfo.StorageServerUrl);
                    return DefaultUploadFile(creator, filePath, string.Empty, progress, cancelTokenSource);
                }
                if (terminalStorageInfo.StorageType == StorageType.UFile)
                {
                    return UFileUploadFile(filePath, terminalStorageInfo, (f) => { progress?.Invoke(f / 100.0); });
                }
                Logger.WriteLineError("StorageType error");
                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Upload file error {ex}");

                return string.Empty;
            }
        }
        
        /// <summary>
        /// Unlike UploadFile there is no try/catch here, so connection, cancellation and server
        /// errors on the TCP path reach the caller; any other StorageType does nothing.
        /// </summary>
        public static void GetFile(string fileToken, string filePath, UFileStorageInfo terminalStorageInfo, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            if (terminalStorageInfo.StorageType == StorageType.Default)
            {
                var creator = new TcpCreator(terminalStorageInfo.StorageServerUrl);
                DefaultGetFile(creator, fileToken, filePath, progress, cancelTokenSource);
            }
            else if (terminalStorageInfo.StorageType == StorageType.UFile)
            {
                UFileGetFile(fileToken, filePath, terminalStorageInfo, progress, cancelTokenSource);
            }
        }
        
        /// <summary>
        /// Returns the downloaded buffer, or null when StorageType is neither Default nor UFile.
        /// </summary>
        public static IBuffer GetFile(string fileToken, UFileStorageInfo terminalStorageInfo, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            // On the TCP branch the result is a ByteBuffer when the file arrives in one response,
            // or a FileBuffer over a .tmp cache file otherwise, so callers may receive a
            // file-backed buffer.
            if (terminalStorageInfo.StorageType == StorageType.Default)
            {
                var creator = new TcpCreator(terminalStorageInfo.StorageServerUrl);
                return DefaultGetFile(creator, fileToken, progress, cancelTokenSource);
            }
            else if (terminalStorageInfo.StorageType == StorageType.UFile)
            {
                return UFileGetFile(fileToken, terminalStorageInfo, progress, cancelTokenSource);
            }
            return null;
        }

        #region UFile

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="fileData">字节流</param>
        /// <param name="terminalStorageInfo">终端文件储存地址相关信息</param>
        /// <param name="progress">进度</param>
        private static string UFileUploadFile(byte[] fileData, UFileStorageInfo terminalStorageInfo, Action<int> progress = null)
        {
            // Null or empty input is turned away before any hashing or network call and gives an
            // empty string, the same value used for failure.
            if (fileData == null || fileData.Length == 0) { return string.Empty; }
            try
            {
                // The MD5 of the content is used three times: inside the object name, as the
                // recorded checksum, and as the Token field sent to SaveObjectStorageFileInfo.
                var fileMd5 = MD5.GetHashString(fileData);
                var filePath = GetUFileStorageName(fileMd5);
                // The signer turns the object name into the full object URL and a PUT
                // authorization value; both come from the same name and go together into the
                // upload call.
                var uFileSign = new UFileSign(terminalStorageInfo.UFileConfig);
                var fileUrl = uFileSign.GetUrl(filePath);
                var authorization = uFileSign.SignRequest(HttpMethod.Put.Method, filePath);
                var type = MediaTypeHeaderValue.Parse("application/octet-stream");
                // The boolean result of the store upload decides whether the file is registered
                // with the storage server at all.
                var isOk = UFileStorageSingle.Instance.UploadFile(fileData, type, fileUrl, authorization, StorageOperateType.Persistence, progress);
                // After a successful store upload, the storage server gets the URL, name and MD5
                // and returns the token the caller keeps; if that registration returns null,
                // reading FileToken throws and the catch below turns it into an empty string.
                return isOk ? SaveObjectStorageFileInfo(terminalStorageInfo.StorageServerUrl, filePath, fileMd5, fileUrl).FileToken : string.Empty;
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"Ufile upload file error {e}");
            }
            return string.Empty;
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="terminalStorageInfo">终端文件储存地址相关信息</param>
        /// <param name="progress">进度</param>
        private static string UFileUploadFile(string filePath, UFileStorageInfo terminalStorageInfo, Action<int> progress = null)
        {
            // FileShare.ReadWrite lets other handles keep writing the file while it is read; the
            // content is loaded into one array sized from the stream length, so memory use equals
            // the file size.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var fileData = new byte[fileStream.Length];
                fileStream.Read(fileData, 0, fileData.Length);
                return UFileUploadFile(fileData, terminalStorageInfo, progress);
            }
        }

        #endregion

        #region Default

        /// <summary>
        /// 上传存储文件通过TCP
        /// </summary>
        /// <param name="creator">连接eMed的通道参数</param>
        /// <returns>文件缓冲区对象</returns>
        private static string DefaultUploadFile(ITcpCreator creator, string filePath, string accountId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            // Checked before any connection is built, because the leaf below needs the creator to
            // reach the server.
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            // Every leaf in this class uses a fresh LeafIdContext and LeafMode.Urgent; this one is
            // closed in the finally block whether the upload returns, is cancelled or throws.
            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Urgent, creator);

            try
            {
                // An offline leaf throws before the file is opened, so an unreachable server and a
                // missing file produce different exceptions.
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for upload file,url:" + creator.Url);
                }
                // With FileShare.Read the open fails if another handle already writes the file,
                // and no new writer can open it while the upload runs, so the size and MD5 taken
                // from the stream match the blocks sent.
                using (var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Logger.WriteLineInfo("UploadStoreFile:filePath" + filePath + " begin");
                    return UploadFileFromStream(fileStream, accountId, progress, storageLeaf, cancelTokenSource);
                }
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// Upload driven by the server: each request sends the block that starts at the position
        /// the server last reported, and the loop ends when a reply carries a FileToken.
        /// </summary>
        static string UploadFileFromStream(Stream stream,
                                           string accountId,
                                           Action<double> progress,
                                           ClientLeaf storageLeaf,
                                           CancellationTokenSource cancelTokenSource = null)
        {
            if (progress != null)
            {
                // Reports 0.01 so the upload shows as started before the MD5 pass and the first
                // round trip.
                progress(0.01);
            }
            // Positions and sizes in the upload messages are ints, so the stream length is cast
            // once here and reused for every block calculation.
            int fileSize = (int)stream.Length;
            // CreateUploadRequest sets Position before each read, so wherever the hashing leaves
            // the stream does not affect the blocks.
            string md5 = MD5.GetHashString(stream);
            // Id and CacheFileName start empty and are replaced from each server reply, then sent
            // back in the next request together with the MD5 and total size.
            var currentUploadFileInfo = new UploadStorageFileInfo
            {
                CacheFileName = string.Empty,
                FilePosition = 0,
                FileSize = fileSize,
                Id = string.Empty,
                MD5 = md5
            };
            // Loops until the server returns a FileToken. The server's FilePosition drives
            // progress, so the server decides what to resend.
            while (fileSize > currentUploadFileInfo.FilePosition)
            {
                // Cancellation is checked only between blocks, and it returns null instead of
                // throwing.
                if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested) { return null; }

                // A fresh token is applied for every block sent.
                var token = storageLeaf.ApplyToken();

                var request = CreateUploadRequest(stream, accountId, currentUploadFileInfo, fileSize);

                // 10000 is passed as the send timeout for each block; a reply that does not
                // convert to UploadStoreFileResult ends the upload with an exception.
                var result = UploadStoreFileResult.Convert(storageLeaf.Send(token, request, 10000));
                if (result != null)
                {
                    var uploadFileInfo = result.ClientUploadStorageFileInfoMessage;
                    currentUploadFileInfo.Id = uploadFileInfo.Id;
                    currentUploadFileInfo.CacheFileName = uploadFileInfo.CacheFileName;
                    // If the reply repeats the previous position, the next pass sends the same
                    // block again, because CreateUploadRequest reads from this position.
                    currentUploadFileInfo.FilePosition = uploadFileInfo.FilePosition;
                    if (!string.IsNullOrWhiteSpace(uploadFileInfo.FileToken))
                    {
                        currentUploadFileInfo.FileToken = uploadFileInfo.FileToken;
                        if (progress != null)
                        {
                            progress(1.0);
                        }
                        return currentUploadFileInfo.FileToken;
                    }
                    if (progress != null)
                    {
                        // For example, if the server reports 8388608 for a 10485760-byte file,
                        // progress is 0.8.
                        progress(((double)currentUploadFileInfo.FilePosition) / fileSize);
                    }
                }
                else
                {
                    throw new InvalidOperationException("Store file error");
                }
            }
            // Reached when the server's position reaches fileSize without a token, or at once for
            // an empty stream, in which case nothing is sent.
            return currentUploadFileInfo.FileToken;
        }

        /// <summary>
        /// Builds one upload message for the block that starts at the position the server reported;
        /// it is normally BlockSize bytes, with shorter blocks near the end of the file.
        /// </summary>
        static UploadStoreFileRequest CreateUploadRequest(Stream stream,
                                                          string accountId,
                                                          IUploadStorageFileInfo currentUploadFileInfo,
                                                          int fileSize)
        {
            Logger.WriteLineInfo("UploadStoreFile CreateUploadRequest begin");
            int filePosition = currentUploadFileInfo.FilePosition;
            // End positions are inclusive, hence the minus one here and the plus one when the size
            // is computed below.
            int blockEndPosition = filePosition + BlockSize - 1;

            int fileLastPosition = fileSize - 1;
            // Worked case for a 10485760-byte file at position 8388608: the full-block end
            // 12582911 passes the last byte 10485759, and the 2097151 bytes left exceed
            // MinBlockSize, so the end becomes 9437184 and 1048577 bytes are sent; once no more
            // than MinBlockSize remains, the block runs to the last byte.
            if (blockEndPosition > fileLastPosition)
            {
                if ((fileLastPosition - currentUploadFileInfo.FilePosition) > MinBlockSize)
                {
                    blockEndPosition = currentUploadFileInfo.FilePosition + MinBlockSize;
                }
                else
                {
                    blockEndPosition = fileLastPosition;
                }
            }
            var blockSize = blockEndPosition - filePosition + 1;

            // Seeking to the server's position makes each request independent of earlier reads,
            // which is what lets the same block be sent again.
            stream.Position = currentUploadFileInfo.FilePosition;

            var data = new byte[blockSize];
            stream.Read(data, 0, blockSize);

            var fileData = new ByteBuffer(data);
            Logger.WriteLineInfo($"UploadStoreFile blockSize: {blockSize} filePosition:{currentUploadFileInfo.FilePosition}");

            // Every block carries the upload's identity (Id, MD5, total size, cache name, current
            // token) along with its data and offset; a null accountId is sent as an empty string.
            var message = new ClientUploadStorageFileInfoMessage
            {
                FileData = fileData,
                Id = currentUploadFileInfo.Id,
                FileMd5 = currentUploadFileInfo.MD5,
                AccountId = accountId ?? string.Empty,
                FileSize = currentUploadFileInfo.FileSize,
                FilePosition = currentUploadFileInfo.FilePosition,
                FileToken = currentUploadFileInfo.FileToken,
                CacheFileName = currentUploadFileInfo.CacheFileName
            };

            return new UploadStoreFileRequest
            {
                ClientUploadStorageFileInfoMessage = message
            };
        }

        /// <summary>
        /// Fixed-block upload for in-memory data: the client numbers the blocks itself instead of
        /// following server positions, and each request gets its own applied token.
        /// </summary>
        private static string DefaultUploadFile(ITcpCreator creator, byte[] fileData, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Urgent, creator);

            try
            {
                // A null array makes the MemoryStream constructor throw ArgumentNullException
                // before any send, and UploadFile catches it.
                using (var stream = new MemoryStream(fileData))
                {
                    // Up to one BlockSize, including an empty array, goes as a single
                    // StoreFileRequest without Index or Count.
                    if (stream.Length <= BlockSize)
                    {
                        var length = (int)stream.Length;
                        var data = new byte[length];
                        stream.Read(data, 0, length);
                        var buffer = new ByteBuffer(data);

                        var token = storageLeaf.ApplyToken();
                        var success = StoreFileSuccess.Convert(storageLeaf.Send(token, new StoreFileRequest { FileData = buffer }, 10000));
                        // If the single-block reply does not convert, control falls out of the
                        // using block and the finally block, and ends in the exception at the
                        // bottom of the method.
                        if (success != null)
                        {
                            if (progress != null)
                            {
                                progress(1);
                            }
                            return success.FileToken;
                        }
                    }
                    else
                    {
                        var length = (int)stream.Length;
                        // count is the number of full blocks, and completeCount adds one for any
                        // remainder; for 10485760 bytes count is 2 and completeCount is 3, and for
                        // 8388608 bytes both are 2.
                        var count = length / BlockSize;
                        var completeCount = length % BlockSize != 0 ? count + 1 : count;

                        // Full blocks are sent in order with Index i and the total completeCount;
                        // cancellation is checked before each block and returns null.
                        for (var i = 0; i < count; i++)
                        {
                            if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                            {
                                return null;
                            }

                            var data = new byte[BlockSize];
                            stream.Read(data, 0, BlockSize);
                            var buffer = new ByteBuffer(data);

                            var token = storageLeaf.ApplyToken();
                            // Every full block must be acknowledged; a missing StoreFileSuccess
                            // throws, and the finally block still closes the leaf.
                            var success = StoreFileSuccess.Convert(storageLeaf.Send(token, new StoreFileRequest { FileData = buffer, Index = i, Count = completeCount }, 10000));
                            if (success == null)
                            {
                                throw new InvalidOperationException("Store file error");
                            }

                            if (progress != null)
                            {
                                // Progress counts blocks, not bytes: 1/3 and then 2/3 for the
                                // 10485760-byte example, before the last short block.
                                progress((i + 1.0) / completeCount);
                            }
                            // With no remainder, the reply to the last full block carries the
                            // final token, so the method returns here and skips the remainder
                            // step.
                            if (completeCount == count && i == (count - 1))
                            {
                                return success.FileToken;
                            }
                            // length holds the bytes not yet sent; after the loop it is the
                            // remainder, 2097152 in the example.
                            length -= BlockSize;
                        }

                        // The remainder goes out with the last index, completeCount - 1, and its
                        // reply supplies the token.
                        if (length > 0)
                        {
                            if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                            {
                                return null;
                            }

                            var data = new byte[length];
                            stream.Read(data, 0, length);
                            var buffer = new ByteBuffer(data);

                            var token = storageLeaf.ApplyToken();
                            var success = StoreFileSuccess.Convert(storageLeaf.Send(token, new StoreFileRequest { FileData = buffer, Index = completeCount - 1, Count = completeCount }, 10000));
                            if (success == null)
                            {
                                throw new InvalidOperationException("Store file error");
                            }

                            if (progress != null)
                            {
                                progress(1);
                            }
                            return success.FileToken;
                        }
                    }
                }
            }
            finally
            {
                storageLeaf.Close();
            }

            // Only the single-block branch can reach this point, when its reply did not convert;
            // every multi-block path returns or throws inside the loop.
            throw new InvalidOperationException("Store file failed.");
        }

        #endregion

        #region Get File

        /// <summary>
        /// The storage server turns the token into a URL, and GetByteBuffer fetches the whole
        /// object into memory.
        /// </summary>
        private static IBuffer UFileGetFile(string fileToken, UFileStorageInfo terminalStorageInfo, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, int timeout = 0)
        {
            return GetByteBuffer(fileToken, terminalStorageInfo.StorageServerUrl, progress);
        }

        /// <summary>
        /// If the lookup fails, GetObjectStorageFileInfo logs it and returns null, and this call
        /// then does nothing instead of throwing.
        /// </summary>
        private static void UFileGetFile(string fileToken, string filePath, UFileStorageInfo terminalStorageInfo, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            StartDownloadFile(fileToken, filePath, terminalStorageInfo.StorageServerUrl, progress);
        }

        /// <summary>
        /// 获取文件 byte流信息
        /// </summary>
        /// <param name="fileToken">文件标识</param>
        /// <param name="progress">进度</param>
        private static ByteBuffer GetByteBuffer(string fileToken, string storageUrl, Action<double> progress)
        {
            // A blank token is logged and returns null.
            if (string.IsNullOrWhiteSpace(fileToken))
            {
                Logger.WriteLineError("File token can't be null");
                return null;
            }

            var fileInfo = GetObjectStorageFileInfo(fileToken, storageUrl);

            if (fileInfo != null)
            {
                // The store client reports progress from 0 to 100, and the lambda rescales it to 0
                // to 1.
                var data = UFileStorageSingle.Instance.GetFile(fileInfo.FileUrl, -1, -1, (f) => { progress?.Invoke(f / 100.0); });
                return new ByteBuffer(data);
            }
            return null;
        }

        /// <summary>
        /// 下载文件到指定路径的文件夹
        /// </summary>
        /// <param name="fileToken">文件标识</param>
        /// <param name="filePath">本地文件路径</param>
        /// <param name="progress">下载进度</param>
        private static void StartDownloadFile(string fileToken, string filePath, string storageUrl, Action<double> progress)
        {
            // Both checks only log and return, so a bad argument leaves the destination untouched
            // and raises nothing.
            if (string.IsNullOrWhiteSpace(fileToken))
            {
                Logger.WriteLineError("File token can't be null");
                return;
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                Logger.WriteLineError("File path can't be null");
                return;
            }

            var fileInfo = GetObjectStorageFileInfo(fileToken, storageUrl);

            // When the lookup gives null, the download is skipped without any further message.
            if (fileInfo != null)
            {
                UFileStorageSingle.Instance.DownloadFile(filePath, fileInfo.FileUrl, (f) => { progress?.Invoke(f / 100.0); });
            }
        }

        /// <summary>
        /// 获取文件信息
        /// </summary>
        /// <param name="fileToken">文件标识</param>
        private static GetObjectStorageFileInfoResult GetObjectStorageFileInfo(string fileToken, string storageUrl)
        {
            // Each lookup opens its own leaf to the storage server URL and closes it in finally;
            // any exception while sending is logged and reported as null.
            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Urgent, new TcpCreator(storageUrl));

            try
            {
                var request = new GetObjectStorageFileInfoRequest
                {
                    FileToken = fileToken,
                    StorageNode = StorageNodeType.OperateSymbol
                };
                
                // Unlike the block transfers, this send uses no applied token; a reply that is not
                // a GetObjectStorageFileInfoResult gives null.
                var result = GetObjectStorageFileInfoResult.Convert(storageLeaf?.Send(request, 10000));

                if ((result != null) && (result.FileUrl.IndexOf("127.0.0.1:") > -1))
                {
                    result.FileUrl = string.Empty;
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Client send message error{ex}");
                return null;
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// TCP download into memory with a fallback: one request for the first block decides
        /// whether the whole file arrived, and if not, the rest goes into a .tmp file in the shared
        /// cache folder and a file-backed buffer is returned.
        /// </summary>
        public static IBuffer DefaultGetFile(ITcpCreator creator,
                                             string fileToken,
                                             Action<double> progress = null,
                                             CancellationTokenSource cancelTokenSource = null,
                                             int timeout = 0)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Urgent, creator);

            try
            {
                // An offline leaf throws before any request, with the token and server URL in the
                // message.
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file fileToken:" + fileToken + ",url:" + creator.Url);
                }

                var isOk = false;
                byte[] data;
                using (var stream = new MemoryStream())
                {
                    // The stream is new, so this is position 0, and the first request asks for the
                    // first BlockSize bytes.
                    var filePosition = (int)stream.Position;
                    var request = new DownloadStorageFileRequest
                    {
                        FileToken = fileToken,
                        FilePosition = filePosition,
                        BlockSize = BlockSize
                    };
                    // timeout goes straight to Send and defaults to 0; this first request applies
                    // no token, while the later ones do.
                    var result = storageLeaf.Send(request, timeout);
                    // HandleDownloadFileResult appends the block and returns true once the stream
                    // length reaches the FileSize the server reported; on an error reply it
                    // throws.
                    isOk = HandleDownloadFileResult(DownloadStorageFileResult.Convert(result), progress, stream, result);

                    data = stream.ToArray();
                }

                if (isOk)
                {
                    if (progress != null)
                    {
                        progress(1.0);
                    }
                    // A file that arrives in one response never touches the disk.
                    return new ByteBuffer(data);
                }
                else
                {
                    // Without a cache folder, an incomplete first response is an error, even
                    // though its block has already arrived.
                    if (!string.IsNullOrEmpty(_downloadFileCacheFolder))
                    {
                        if (!Directory.Exists(_downloadFileCacheFolder))
                        {
                            Directory.CreateDirectory(_downloadFileCacheFolder);
                        }
                        // The cache name comes from the token, so a later download of the same
                        // token finds the same .tmp file; if that file cannot be opened
                        // exclusively, a random id is used instead.
                        var cacheFilePath = Path.Combine(_downloadFileCacheFolder, $"{TokenConvertHelper.GetFileTokenValue(fileToken)}.tmp");
                        if (FileIsUsing(cacheFilePath))
                        {
                            var cacheFileName = IdHelper.Generate<string>();
                            cacheFilePath = Path.Combine(_downloadFileCacheFolder, $"{cacheFileName}.tmp");
                        }
                        // An existing cache file is kept as it is and the first block is not
                        // written into it; the resume loop then continues from that file's length.
                        if (!File.Exists(cacheFilePath))
                        {
                            using (var stream = File.Create(cacheFilePath))
                            {
                                stream.Write(data, 0, data.Length);
                            }
                        }
                        // The leaf is handed on and stays open until this method's finally block
                        // closes it, after the resume loop is done.
                        return DownloadFileToSaveTmpFile(fileToken, progress, cancelTokenSource, cacheFilePath, storageLeaf, timeout);
                    }
                    else
                    {
                        // Reached when the first response is incomplete and no cache folder has
                        // been set.
                        throw new Exception($"Get File error:cacheFolder is null  FileToken:{fileToken} when Get File large then{BlockSize}");
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                storageLeaf.Close();
            }
        }
        /// <summary>
        /// TCP download to a path: blocks go into a .tmp file named from the token beside the
        /// target, and the file is moved into place only when complete, so an interrupted run
        /// leaves a partial .tmp file that the next call resumes from.
        /// </summary>
        public static void DefaultGetFile(ITcpCreator creator,
                                          string fileToken,
                                          string filePath,
                                          Action<double> progress = null,
                                          CancellationTokenSource cancelTokenSource = null)
        {
            if (creator == null)
            {
                throw new Exception("ITcpCreator is null");
            }

            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Urgent, creator);

            try
            {
                if (!storageLeaf.Online)
                {
                    throw new Exception("storageLeaf is offline for get file fileToken:" + fileToken + ",url:" + creator.Url);
                }
                var cacheFilePath = GetCacheFilePath(fileToken, filePath);
                var isOk = false;
                // A cache file that cannot be opened exclusively is not shared; a name from a
                // random id is used instead, and that download starts from zero.
                if (FileIsUsing(cacheFilePath))
                {
                    cacheFilePath = GetCacheFilePath(IdHelper.Generate<string>(), filePath);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(cacheFilePath));
                // Opening an existing file without truncating it is what makes resuming work: the
                // next request starts at the file's current length.
                using (var stream = !File.Exists(cacheFilePath) ? File.Create(cacheFilePath) : File.Open(cacheFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // Each pass asks for BlockSize bytes from the file's current length, with a
                    // fresh token and a 10000 send timeout, until the reported FileSize is
                    // reached; cancellation throws instead of returning.
                    while (!isOk)
                    {
                        if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                        {
                            throw new InvalidOperationException("Process canceled");
                        }
                        var filePosition = (int)stream.Length;
                        var request = new DownloadStorageFileRequest
                        {
                            FileToken = fileToken,
                            FilePosition = filePosition,
                            BlockSize = BlockSize
                        };
                        var token = storageLeaf.ApplyToken();
                        var result = storageLeaf.Send(token, request, 10000);
                        isOk = HandleDownloadFileResult(DownloadStorageFileResult.Convert(result), progress, stream, result);
                    }
                }
                // The existing target is deleted first because File.Move does not overwrite; the
                // move runs after the using block has closed the cache stream.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                File.Move(cacheFilePath, filePath);
                if (progress != null)
                {
                    progress(1.0);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                storageLeaf.Close();
            }
        }
        /// <summary>
        /// Builds the path of the token-named .tmp file in the target's directory and creates that
        /// directory if needed; a path whose directory name is null, such as a root path, throws.
        /// </summary>
        private static string GetCacheFilePath(string fileToken, string filePath)
        {
            var directoryName = Path.GetDirectoryName(filePath);
            if (directoryName == null)
            {
                throw new InvalidOperationException($"filePath :{filePath} no found directory name");
            }
            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
            return Path.Combine(directoryName, $"{TokenConvertHelper.GetFileTokenValue(fileToken)}.tmp");
        }

        /// <summary>
        /// Resume loop for the in-memory path: it appends blocks to the cache file from its current
        /// length until the file is complete, then returns a FileBuffer over it, and the file stays
        /// in the cache folder.
        /// </summary>
        static FileBuffer DownloadFileToSaveTmpFile(string fileToken,
                                                    Action<double> progress,
                                                    CancellationTokenSource cancelTokenSource,
                                                    string cacheFilePath,
                                                    ClientLeaf storageLeaf,
                                                    int timeout = 0)
        {
            var isOk = false;
            using (var stream = !File.Exists(cacheFilePath) ? File.Create(cacheFilePath) : File.Open(cacheFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                while (!isOk)
                {
                    if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                    {
                        throw new InvalidOperationException("Process canceled");
                    }
                    // Because the position comes from the file length, the block DefaultGetFile
                    // already wrote is not asked for again.
                    var filePosition = (int)stream.Length;
                    var request = new DownloadStorageFileRequest
                    {
                        FileToken = fileToken,
                        FilePosition = filePosition,
                        BlockSize = BlockSize
                    };
                    var token = storageLeaf.ApplyToken();
                    // Unlike DefaultGetFile to a path, this uses the caller's timeout, 0 by
                    // default, instead of 10000.
                    var result = storageLeaf.Send(token, request, timeout);
                    isOk = HandleDownloadFileResult(DownloadStorageFileResult.Convert(result), progress, stream, result);
                }
            }
            if (progress != null)
            {
                progress(1.0);
            }
            return new FileBuffer(cacheFilePath);
        }
        /// <summary>
        /// A file counts as in use when it exists and cannot be opened for reading and writing with
        /// FileShare.None; any exception, access denied included, counts as in use, and a missing
        /// file counts as free.
        /// </summary>
        static bool FileIsUsing(string fileFullName)
        {
            if (!File.Exists(fileFullName))
            {
                return false;
            }
            FileStream stream = null;
            try
            {
                stream = File.Open(fileFullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                stream?.Close();
            }
            return false;
        }
        /// <summary>
        /// Used by the first in-memory request and by both block loops: it appends one block,
        /// reports progress against the FileSize the server reported, and returns whether the
        /// download is complete.
        /// </summary>
        static bool HandleDownloadFileResult(DownloadStorageFileResult downloadFileResult,
                                             Action<double> progress,
                                             Stream stream,
                                             Message result)
        {
            if (downloadFileResult != null)
            {
                // Blocks append at the end; a reopened cache file starts at 0.
                stream.Seek(0, SeekOrigin.End);
                // BufferSaver writes the block's data at the end of the stream.
                BufferSaver.Save(downloadFileResult.FileData, stream);

                // For a 10485760-byte file, the first 4194304-byte block gives progress 0.4 and
                // returns false.
                if (stream.Length >= downloadFileResult.FileSize)
                {
                    if (progress != null)
                    {
                        progress(1.0);
                    }
                    return true;
                }
                else
                {
                    if (progress != null)
                    {
                        progress((double)stream.Length / downloadFileResult.FileSize);
                    }
                }
            }
            else
            {
                // The raw message is read again as a ResultMessage to recover an error
                // description; when there is none, a generic failure is thrown.
                var resultMessage = ResultMessage.Convert(result);
                if (resultMessage != null)
                {
                    var error = ErrorResult.From(resultMessage);
                    if (error != null)
                    {
                        throw new InvalidOperationException(error.Description);
                    }
                }

                throw new InvalidOperationException("Get file failed.");
            }

            // false tells the caller to ask for the next block.
            return false;
        }

        #endregion

        /// <summary>
        /// 保存储文件信息
        /// </summary>
        /// <param name="fileName">文件名称（不包含路径）</param>
        /// <param name="fileMd5">文件MD5</param>
        /// <param name="fileUrl">文件完整路径</param>
        private static SaveObjectStorageFileInfoResult SaveObjectStorageFileInfo(string storageUrl, string fileName, string fileMd5, string fileUrl)
        {
            // Registers an uploaded object with the storage server over its own leaf; the MD5 is
            // sent both as the checksum and as the Token field, and any send exception is logged
            // and returned as null.
            var storageLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Urgent, new TcpCreator(storageUrl));

            try
            {
                var request = new SaveObjectStorageFileInfoRequest();
                request.ClientUploadObjectStorageFileInfoMessage = new ClientUploadObjectStorageFileInfoMessage
                {
                    FileUrl = fileUrl,
                    FileName = fileName,
                    FileMd5 = fileMd5,
                    Token = fileMd5
                };

                // A reply that does not convert gives null, which makes the caller's FileToken
                // read throw.
                return SaveObjectStorageFileInfoResult.Convert(storageLeaf?.Send(request, 10000));
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Client send message error{ex}");

                return null;
            }
            finally
            {
                storageLeaf.Close();
            }
        }

        /// <summary>
        /// 获取上传存储服务器的文件名
        /// </summary>
        /// <param name="fileMd5">文件md5</param>
        private static string GetUFileStorageName(string fileMd5)
        {
            // The object name is the UTC date as yyyyMMdd, an underscore, the UTC hour as HH,
            // another underscore, the MD5 and .dat, so the same content uploaded in another hour
            // gets a different name.
            return DateTime.UtcNow.ToString("yyyyMMdd") + "_" + DateTime.UtcNow.ToString("HH") + "_" + fileMd5 + ".dat";
        }
    }
}
