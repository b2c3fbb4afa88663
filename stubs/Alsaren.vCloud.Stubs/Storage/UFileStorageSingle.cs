// Stands in for the maker's object storage library: PUTs and GETs objects over HTTP with progress in whole percent.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;

namespace Alsaren.vCloud.ObjectStorage.UFile
{
    public enum StorageOperateType
    {
        Persistence
    }

    public class UFileStorageSingle
    {
        private const int ChunkSize = 81920;
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        public static UFileStorageSingle Instance { get; } = new UFileStorageSingle();

        private UFileStorageSingle()
        {
        }

        // True when the store answers 2xx. The operate type travels as the X-Storage-Operate-Type header.
        public bool UploadFile(byte[] data, MediaTypeHeaderValue contentType, string url, string authorization, StorageOperateType type, Action<int> progress)
        {
            return UploadFile(data, contentType, url, authorization, type, progress, CancellationToken.None);
        }

        internal bool UploadFile(byte[] data, MediaTypeHeaderValue contentType, string url, string authorization, StorageOperateType type, Action<int> progress, CancellationToken cancellationToken)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Put, url))
                {
                    request.Content = new ProgressContent(data ?? new byte[0], progress);
                    request.Content.Headers.ContentType = contentType;
                    request.Headers.TryAddWithoutValidation("Authorization", authorization);
                    request.Headers.TryAddWithoutValidation("X-Storage-Operate-Type", type.ToString());
                    using (var response = _client.SendAsync(request, cancellationToken).GetAwaiter().GetResult())
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            Logger.WriteLineError($"Object upload to {url} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                            return false;
                        }
                        return true;
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Object upload to {url} failed: {ex.Message}");
                return false;
            }
        }

        // start/end: the byte range to fetch, end inclusive; a negative start fetches the whole
        // object, a negative end fetches to its end. Null on failure.
        public byte[] GetFile(string url, int start, int end, Action<int> progress)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    if (start >= 0)
                    {
                        request.Headers.Range = new RangeHeaderValue(start, end >= 0 ? end : (long?)null);
                    }
                    using (var response = _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            Logger.WriteLineError($"Object download from {url} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                            return null;
                        }
                        using (var memory = new MemoryStream())
                        {
                            CopyWithProgress(response, memory, progress);
                            return memory.ToArray();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Object download from {url} failed: {ex.Message}");
                return null;
            }
        }

        // Writes beside the target first and moves it into place once complete.
        public bool DownloadFile(string filePath, string url, Action<int> progress)
        {
            var partPath = filePath + ".part";
            try
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
                Directory.CreateDirectory(folder);
                using (var response = _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.WriteLineError($"Object download from {url} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                        return false;
                    }
                    using (var file = File.Create(partPath))
                    {
                        CopyWithProgress(response, file, progress);
                    }
                }
                File.Move(partPath, filePath, true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Object download from {url} failed: {ex.Message}");
                try
                {
                    if (File.Exists(partPath))
                    {
                        File.Delete(partPath);
                    }
                }
                catch (IOException)
                {
                }
                return false;
            }
        }

        private static void CopyWithProgress(HttpResponseMessage response, Stream target, Action<int> progress)
        {
            var total = response.Content.Headers.ContentLength;
            var reporter = new PercentReporter(progress);
            reporter.Report(0, total ?? 0);
            using (var source = response.Content.ReadAsStream())
            {
                var buffer = new byte[ChunkSize];
                long done = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    done += read;
                    if (total.HasValue)
                    {
                        reporter.Report(done, total.Value);
                    }
                }
            }
            reporter.Complete();
        }

        private class PercentReporter
        {
            private readonly Action<int> _progress;
            private int _last = -1;

            public PercentReporter(Action<int> progress)
            {
                _progress = progress;
            }

            public void Report(long done, long total)
            {
                var percent = total > 0 ? (int)(done * 100 / total) : 0;
                if (percent > _last)
                {
                    _last = percent;
                    _progress?.Invoke(percent);
                }
            }

            public void Complete()
            {
                Report(1, 1);
            }
        }

        private class ProgressContent : HttpContent
        {
            private readonly byte[] _data;
            private readonly Action<int> _progress;

            public ProgressContent(byte[] data, Action<int> progress)
            {
                _data = data;
                _progress = progress;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                var reporter = new PercentReporter(_progress);
                reporter.Report(0, _data.Length);
                for (var offset = 0; offset < _data.Length; offset += ChunkSize)
                {
                    var count = Math.Min(ChunkSize, _data.Length - offset);
                    await stream.WriteAsync(_data, offset, count);
                    reporter.Report(offset + count, _data.Length);
                }
                reporter.Complete();
            }

            protected override bool TryComputeLength(out long length)
            {
                length = _data.Length;
                return true;
            }
        }
    }
}
