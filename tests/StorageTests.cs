/*
 * Tests upload and download of files and byte buffers through TerminalStorageHelper against a
 * TestServer, for both Default storage and the UFile store. Each test builds a UFileStorageInfo,
 * either from the storage type a logged-in terminal reports or directly as Default. It uploads
 * generated data to get a token, downloads by that token and compares the bytes. The download
 * cache folder is static state shared by every test, and larger buffer downloads need it set
 * first. Progress callbacks are gathered into lists to check that they report values strictly
 * between 0 and 1 and finish at exactly 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Protocol.Infrastructures;
using Xunit;

namespace Alsaren.vCloud.Common.Terminal.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose after it, so the cache folder
    /// reset below runs once per test.
    /// </summary>
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// Data sizes are built around this 4194304-byte unit (4 MiB): 2 * Block + 12345 gives two
        /// whole units and a 12345-byte remainder.
        /// </summary>
        private const int Block = 4194304;

        // The cache folder is process-wide: each test leaves it empty again.
        public void Dispose()
        {
            // Passing string.Empty returns to the state where a large buffer download throws
            // "cacheFolder is null", which the cache-folder test relies on.
            new TerminalStorageHelper().SetDownloadFileCacheFolder(string.Empty);
        }

        private static byte[] Bytes(int length)
        {
            var data = new byte[length];
            // Seeding Random with the length makes the content depend only on the size, so two
            // Bytes(100) calls give equal arrays and a fresh call can stand in for the expected
            // download.
            new Random(length).NextBytes(data);
            return data;
        }

        private static string WriteFile(TestServer server, byte[] data)
        {
            // A GUID in "N" form (32 hex digits, no dashes) keeps the files of one test apart
            // inside the server's working folder.
            var path = Path.Combine(server.WorkingFolder, Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// The storage info a device program makes from the storage type its login reports.
        /// </summary>
        private static UFileStorageInfo LoginStorage(TestServer server, StorageType type)
        {
            // The type is set on the server before connecting, so terminal.StorageType is what the
            // login reports, not the argument itself.
            server.Server.StorageType = type;
            using (var terminal = server.Builder("storage-device").Connect())
            {
                // The info is built before the using block disposes the terminal, and the
                // transfers that follow use only the info.
                return new UFileStorageInfo { StorageType = terminal.StorageType, StorageServerUrl = server.Url, UFileConfig = server.Server.StoreConfig };
            }
        }

        private static UFileStorageInfo Default(TestServer server)
        {
            // No UFileConfig is set here; the Default path is given only the server URL.
            return new UFileStorageInfo { StorageType = StorageType.Default, StorageServerUrl = server.Url };
        }

        [Theory]
        [InlineData(StorageType.Default)]
        [InlineData(StorageType.UFile)]
        public void FilePathRoundTripsWithProgress(StorageType type)
        {
            using (var server = new TestServer())
            {
                var info = LoginStorage(server, type);
                var data = Bytes(2 * Block + 12345);
                var uploaded = new List<double>();
                var token = TerminalStorageHelper.UploadFile(WriteFile(server, data), info, uploaded.Add);
                Assert.False(string.IsNullOrEmpty(token));
                // The upload's last progress report must be exactly 1.0.
                Assert.Equal(1.0, uploaded[uploaded.Count - 1]);

                var progress = new List<double>();
                var target = Path.Combine(server.WorkingFolder, "down", "copy.bin");
                TerminalStorageHelper.GetFile(token, target, info, progress.Add);
                Assert.Equal(data, File.ReadAllBytes(target));
                // At least one report strictly between 0 and 1 is required, so a download that
                // reports only completion fails this check.
                Assert.Contains(progress, p => p > 0 && p < 1);
                Assert.Equal(1.0, progress[progress.Count - 1]);
            }
        }

        [Theory]
        [InlineData(StorageType.Default)]
        [InlineData(StorageType.UFile)]
        public void BytesRoundTripThroughABufferWithProgress(StorageType type)
        {
            using (var server = new TestServer())
            {
                var info = LoginStorage(server, type);
                // Set before the buffer download, because a download of this size without a cache
                // folder throws.
                new TerminalStorageHelper().SetDownloadFileCacheFolder(Path.Combine(server.WorkingFolder, "cache"));
                var data = Bytes(2 * Block + 54321);
                var progress = new List<double>();
                var token = TerminalStorageHelper.UploadFile(data, info, progress.Add);
                Assert.False(string.IsNullOrEmpty(token));
                Assert.Contains(progress, p => p > 0 && p < 1);
                Assert.Equal(1.0, progress[progress.Count - 1]);

                // GetFile without a target path returns a buffer whose GetBytes gives the whole
                // content.
                Assert.Equal(data, TerminalStorageHelper.GetFile(token, info).GetBytes());
            }
        }

        /// <summary>
        /// Sizes where the last block is one byte, a short tail or exactly a whole block, through
        /// the position-driven upload (a path) and the numbered one (bytes).
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(1048578)]
        [InlineData(Block + 1048578)]
        [InlineData(2 * Block)]
        public void BlocksAreCutAtTheEndOfAFile(int size)
        {
            using (var server = new TestServer())
            {
                var info = Default(server);
                // DefaultGetFile takes a TcpCreator for the server URL instead of the storage
                // info.
                var creator = new TcpCreator(server.Url);
                new TerminalStorageHelper().SetDownloadFileCacheFolder(Path.Combine(server.WorkingFolder, "cache"));
                // Worked sizes: 1 is a single one-byte block, 1048578 a single short block, Block
                // + 1048578 one whole block plus a 1048578-byte tail, and 2 * Block ends exactly
                // on a block boundary with no tail.
                var data = Bytes(size);
                var fromPath = TerminalStorageHelper.UploadFile(WriteFile(server, data), info);
                // The same bytes go up once from a file and once from memory, giving two tokens,
                // so both upload routes are checked against the same data.
                var fromBytes = TerminalStorageHelper.UploadFile(data, info);

                Assert.Equal(data, TerminalStorageHelper.DefaultGetFile(creator, fromPath).GetBytes());
                Assert.Equal(data, TerminalStorageHelper.DefaultGetFile(creator, fromBytes).GetBytes());
            }
        }

        [Fact]
        public void BufferDownloadOfALargeFileGoesThroughTheCacheFolder()
        {
            using (var server = new TestServer())
            {
                var info = Default(server);
                var helper = new TerminalStorageHelper();
                var data = Bytes(Block + 4096);
                var token = TerminalStorageHelper.UploadFile(data, info);
                // A 100-byte upload shows that small buffers download with no cache folder set.
                var small = TerminalStorageHelper.UploadFile(Bytes(100), info);

                helper.SetDownloadFileCacheFolder(string.Empty);
                Assert.Equal(Bytes(100), TerminalStorageHelper.GetFile(small, info).GetBytes());
                // The exception is a plain Exception, not a subtype, and its message names the
                // missing cacheFolder.
                var error = Assert.Throws<Exception>(() => TerminalStorageHelper.GetFile(token, info));
                Assert.Contains("cacheFolder is null", error.Message);

                // A partial cache file left before is continued from its length.
                var folder = Path.Combine(server.WorkingFolder, "cache");
                helper.SetDownloadFileCacheFolder(folder);
                Directory.CreateDirectory(folder);
                // The cache file name is the token plus ".tmp" inside the cache folder; writing
                // its first 1000 bytes sets up a partial download.
                var cacheFile = Path.Combine(folder, token + ".tmp");
                File.WriteAllBytes(cacheFile, data.AsSpan(0, 1000).ToArray());
                Assert.Equal(data, TerminalStorageHelper.GetFile(token, info).GetBytes());

                // A cache file in use elsewhere is left alone for a new one.
                using (new FileStream(cacheFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    Assert.Equal(data, TerminalStorageHelper.GetFile(token, info).GetBytes());
                }
                // Once the handle closes, the first cache file holds all the data, so the earlier
                // resumed download completed it in place.
                Assert.Equal(data, File.ReadAllBytes(cacheFile));
                // Both .tmp files remain after the downloads: the resumed one and the one written
                // while the first was held open.
                Assert.Equal(2, Directory.GetFiles(folder, "*.tmp").Length);
            }
        }

        [Fact]
        public void CancelledTransfersStopAndADownloadResumes()
        {
            using (var server = new TestServer())
            {
                var info = Default(server);
                var data = Bytes(2 * Block + 7);
                var path = WriteFile(server, data);

                var cancelUpload = new CancellationTokenSource();
                // The callback cancels once progress passes 0.01; the cancelled upload returns
                // null instead of throwing.
                Assert.Null(TerminalStorageHelper.UploadFile(path, info, p => { if (p > 0.01) cancelUpload.Cancel(); }, cancelUpload));

                var token = TerminalStorageHelper.UploadFile(path, info);
                var target = Path.Combine(server.WorkingFolder, "down", "copy.bin");
                var cancelDownload = new CancellationTokenSource();
                // The download cancels at its first progress report and throws
                // InvalidOperationException with the message "Process canceled".
                var error = Assert.Throws<InvalidOperationException>(() => TerminalStorageHelper.GetFile(token, target, info, p => cancelDownload.Cancel(), cancelDownload));
                Assert.Equal("Process canceled", error.Message);
                Assert.False(File.Exists(target));

                // A later download with no token source still completes to the same target.
                TerminalStorageHelper.GetFile(token, target, info);
                Assert.Equal(data, File.ReadAllBytes(target));
            }
        }

        [Fact]
        public void AnUnknownTokenIsReported()
        {
            using (var server = new TestServer())
            {
                var target = Path.Combine(server.WorkingFolder, "none.bin");
                // Default storage reports an unknown token as InvalidOperationException, with the
                // token in the message.
                var error = Assert.Throws<InvalidOperationException>(() => TerminalStorageHelper.GetFile("no-such-token", target, Default(server)));
                Assert.Equal("Unknown file token no-such-token", error.Message);

                var objectStore = new UFileStorageInfo { StorageType = StorageType.UFile, StorageServerUrl = server.Url, UFileConfig = server.Server.StoreConfig };
                // The UFile store handles the same token without throwing: a buffer download
                // returns null and a path download writes no file.
                Assert.Null(TerminalStorageHelper.GetFile("no-such-token", objectStore));
                TerminalStorageHelper.GetFile("no-such-token", target, objectStore);
                Assert.False(File.Exists(target));
            }
        }
    }
}
