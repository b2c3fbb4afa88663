// Stands in for the vCloud object store: objects over HTTP, each PUT checked against the signature UFileSign makes with the server's secret.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alsaren.vCloud.ObjectStorage.Authorization;
using Alsaren.vCloud.Protocol.Messages.Client.Storage;

namespace vCloudServer
{
    public partial class StandInServer
    {
        /// <summary>
        /// The public key that goes with the server's secret in signatures.
        /// </summary>
        public const string StorePublicKey = "vcloud-stand-in";

        private readonly Dictionary<string, byte[]> _objects = new Dictionary<string, byte[]>();
        private HttpListener _store;

        public int ObjectStorePort { get; private set; }

        public string ObjectStoreUrl => $"http://{Host}:{ObjectStorePort}";

        /// <summary>
        /// The key pair a terminal signs object requests with.
        /// </summary>
        public UFileConfig StoreConfig => new UFileConfig { PublicKey = StorePublicKey, PrivateKey = Data.Settings.StorageSecret, ObjectStoreUrl = ObjectStoreUrl };

        public byte[] GetObject(string name)
        {
            lock (_objects)
            {
                return _objects.TryGetValue(name ?? string.Empty, out var bytes) ? bytes : null;
            }
        }

        private void RegisterStore()
        {
            On<GetAuthorizationRequest>((connection, req) => new GetAuthorizationResult { Authorization = new UFileSign(StoreConfig).SignRequest("PUT", req.FileName) });
        }

        /// <summary>
        /// The object store listens on the port after the server's (9091 beside 9090), or on a
        /// free one when the server's port was picked free.
        /// </summary>
        partial void StartParts()
        {
            ObjectStorePort = _requestedPort == 0 ? FreePort() : _requestedPort + 1;
            _store = new HttpListener();
            _store.Prefixes.Add($"http://{Host}:{ObjectStorePort}/");
            _store.Start();
            new Thread(ServeObjects) { IsBackground = true, Name = "Object store" }.Start();
        }

        partial void StopParts()
        {
            _store?.Close();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void ServeObjects()
        {
            while (_store.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _store.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    ServeObject(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private void ServeObject(HttpListenerContext context)
        {
            var name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
            if (context.Request.HttpMethod == "PUT")
            {
                if (context.Request.Headers["Authorization"] != new UFileSign(StoreConfig).SignRequest("PUT", name))
                {
                    context.Response.StatusCode = 403;
                    return;
                }

                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                lock (_objects)
                {
                    _objects[name] = body.ToArray();
                }

                return;
            }

            var bytes = GetObject(name);
            if (context.Request.HttpMethod != "GET" || bytes == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            var range = context.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                var parts = range.Substring(6).Split('-');
                var start = int.Parse(parts[0]);
                var end = parts[1].Length == 0 ? bytes.Length - 1 : Math.Min(int.Parse(parts[1]), bytes.Length - 1);
                bytes = bytes.AsSpan(start, end - start + 1).ToArray();
                context.Response.StatusCode = 206;
            }

            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
