// Stands in for the maker's object storage library: object addresses and request signatures.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Alsaren.vCloud.ObjectStorage.Authorization
{
    public class UFileSign
    {
        private readonly UFileConfig _config;

        public UFileSign(UFileConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        // The object name is taken as given: no leading '/'.
        public string GetUrl(string objectName)
        {
            return (_config.ObjectStoreUrl ?? string.Empty).TrimEnd('/') + "/" + objectName;
        }

        // Authorization = "UFile " + PublicKey + ":" + Base64(HMAC-SHA1(key: UTF-8 of PrivateKey,
        // data: UTF-8 of httpMethod + "\n" + objectName)), the method as given (e.g. "PUT").
        public string SignRequest(string httpMethod, string objectName)
        {
            var stringToSign = httpMethod + "\n" + objectName;
            var key = Encoding.UTF8.GetBytes(_config.PrivateKey ?? string.Empty);
            var signature = Convert.ToBase64String(HMACSHA1.HashData(key, Encoding.UTF8.GetBytes(stringToSign)));
            return "UFile " + _config.PublicKey + ":" + signature;
        }
    }
}
