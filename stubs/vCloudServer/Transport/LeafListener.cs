// Stands in for the vCloud server's transport: accepts leaf connections and hands each request to a handler.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Transfer;

namespace vCloudServer
{
    public class LeafListener
    {
        private readonly IPAddress _address;
        private readonly int _requestedPort;
        private readonly object _lock = new object();
        private readonly List<LeafConnection> _connections = new List<LeafConnection>();
        private TcpListener _listener;

        // host "localhost" binds to loopback, an IP literal to that address, any other name to
        // every interface; port 0 picks a free port.
        public LeafListener(string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host) || host == "*" || host == "+")
            {
                _address = IPAddress.Any;
            }
            else if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                _address = IPAddress.Loopback;
            }
            else if (!IPAddress.TryParse(host, out _address))
            {
                _address = IPAddress.Any;
            }

            _requestedPort = port;
        }

        // Called once per request, in arrival order per connection, with the connection, the
        // request's id and the request. The returned message is sent as the reply (null sends
        // none); further replies to the same request go through LeafConnection.Reply. A handler
        // that throws gets a ResultMessage with code -1 and the error as description sent back.
        public Func<LeafConnection, long, Message, Message> RequestHandler { get; set; }

        public int Port { get; private set; }

        public event Action<LeafConnection> Disconnected;

        public void Start()
        {
            lock (_lock)
            {
                if (_listener != null)
                {
                    return;
                }

                var listener = new TcpListener(_address, _requestedPort);
                listener.Start();
                _listener = listener;
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "LeafListener accept" }.Start();
            }
        }

        public void Stop()
        {
            List<LeafConnection> connections;
            lock (_lock)
            {
                _listener?.Stop();
                _listener = null;
                connections = new List<LeafConnection>(_connections);
            }

            foreach (var connection in connections)
            {
                connection.Close();
            }
        }

        internal Message Handle(LeafConnection connection, long requestId, Message request)
        {
            var handler = RequestHandler;
            if (handler == null)
            {
                return null;
            }

            try
            {
                return handler(connection, requestId, request);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Handling {request.GetType().Name} failed: {ex}");
                return new ResultMessage { ResultCode = -1, Description = ex.Message };
            }
        }

        internal void OnDisconnected(LeafConnection connection)
        {
            lock (_lock)
            {
                _connections.Remove(connection);
            }

            try
            {
                Disconnected?.Invoke(connection);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"A Disconnected handler failed: {ex}");
            }
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                client.NoDelay = true;
                var connection = new LeafConnection(this, client);
                lock (_lock)
                {
                    if (_listener != listener)
                    {
                        client.Close();
                        return;
                    }

                    _connections.Add(connection);
                }

                connection.Start();
            }
        }
    }
}
