// Stands in for the maker's storage library: uploads a file to the object store with an authorization the server signed.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.ObjectStorage.UFile;

namespace Alsaren.vCloud.Common.Storage
{
    public static class UploadHelper
    {
        // Given an object name, returns the Authorization header value the server signed for a PUT
        // of that name (the same scheme as UFileSign.SignRequest("PUT", objectName)).
        public static Func<string, string> GetAuthorization { get; set; }

        // PUTs the file to storageInfo.Url + "/" + objectName, where objectName is
        // [prefix + "/"] + a new unique id + the file's extension, and returns objectName, the
        // object's token. A missing file throws FileNotFoundException. Any other failure, cancellation
        // included, returns an empty string, or throws when throwOnFailure is set. Progress runs
        // from 0 to 1.
        public static string UploadFile(StorageInfo storageInfo,
                                        string filePath,
                                        string objectNamePrefix = "",
                                        Action<double> progress = null,
                                        CancellationTokenSource cancelTokenSource = null,
                                        bool throwOnFailure = false)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The file to upload does not exist.", filePath);
            }

            try
            {
                if (storageInfo == null || string.IsNullOrWhiteSpace(storageInfo.Url))
                {
                    throw new InvalidOperationException("No storage address to upload to.");
                }
                var getAuthorization = GetAuthorization;
                if (getAuthorization == null)
                {
                    throw new InvalidOperationException("No way to obtain an upload authorization.");
                }
                var cancellationToken = cancelTokenSource?.Token ?? CancellationToken.None;
                cancellationToken.ThrowIfCancellationRequested();

                var objectName = CreateObjectName(objectNamePrefix, filePath);
                var authorization = getAuthorization(objectName);
                if (string.IsNullOrEmpty(authorization))
                {
                    throw new InvalidOperationException($"The server gave no authorization for {objectName}.");
                }

                var data = File.ReadAllBytes(filePath);
                var url = storageInfo.Url.TrimEnd('/') + "/" + objectName;
                var contentType = MediaTypeHeaderValue.Parse("application/octet-stream");
                var isOk = UFileStorageSingle.Instance.UploadFile(data, contentType, url, authorization, StorageOperateType.Persistence,
                    p => progress?.Invoke(p / 100.0), cancellationToken);
                if (!isOk)
                {
                    throw new HttpRequestException($"The object store refused {objectName}.");
                }
                return objectName;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Upload of {filePath} failed: {ex.Message}");
                if (throwOnFailure)
                {
                    throw;
                }
                return string.Empty;
            }
        }

        private static string CreateObjectName(string prefix, string filePath)
        {
            var name = Guid.NewGuid().ToString("N") + Path.GetExtension(filePath);
            var folder = (prefix ?? string.Empty).Trim('/');
            return folder.Length == 0 ? name : folder + "/" + name;
        }
    }
}
