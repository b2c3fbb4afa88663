// Stands in for the maker's transport library: opens plain TCP connections to "host:port".
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Alsaren.IUS.Common.Network.Tcp
{
    public class TcpCreator : ITcpCreator
    {
        private readonly string _host;
        private readonly int _port;

        public TcpCreator(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException("The url is empty.", nameof(url));
            }

            var text = url.Trim();
            var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd >= 0)
            {
                text = text.Substring(schemeEnd + 3);
            }

            text = text.TrimEnd('/');
            var colon = text.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(text.Substring(colon + 1), out var port))
            {
                throw new ArgumentException($"The url '{url}' is not host:port.", nameof(url));
            }

            _host = text.Substring(0, colon).Trim('[', ']');
            _port = CheckPort(port);
        }

        public TcpCreator(string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new ArgumentException("The host is empty.", nameof(host));
            }

            _host = host.Trim();
            _port = CheckPort(port);
        }

        public string Url
        {
            get { return _host.Contains(':') ? $"[{_host}]:{_port}" : $"{_host}:{_port}"; }
        }

        // Tries each address of the host, IPv4 first, within the time given; throws when none answers.
        public TcpClient Connect(int timeoutMilliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            var addresses = IPAddress.TryParse(_host, out var literal)
                ? new[] { literal }
                : Dns.GetHostAddresses(_host).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToArray();
            Exception lastError = new SocketException((int)SocketError.HostNotFound);
            foreach (var address in addresses)
            {
                var remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remaining <= 0)
                {
                    break;
                }

                var client = new TcpClient(address.AddressFamily);
                try
                {
                    using (var cancel = new CancellationTokenSource(remaining))
                    {
                        client.ConnectAsync(address, _port, cancel.Token).AsTask().GetAwaiter().GetResult();
                    }

                    client.NoDelay = true;
                    return client;
                }
                catch (Exception ex)
                {
                    client.Dispose();
                    lastError = ex is OperationCanceledException ? new TimeoutException($"Connecting to {Url} timed out.") : ex;
                }
            }

            throw lastError;
        }

        private static int CheckPort(int port)
        {
            if (port <= 0 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port), port, "The port must be 1 to 65535.");
            }

            return port;
        }
    }
}
