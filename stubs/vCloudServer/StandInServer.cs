// Stands in for the vCloud server: keeps everything in memory, starts from ServerData.json and computes every answer from what it is sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Initializers;

namespace vCloudServer
{
    /// <summary>
    /// The stand-in server. Each feature adds its requests and typed commands in its own part
    /// file through On, OnStream and Command.
    /// </summary>
    public partial class StandInServer : IDisposable
    {
        private readonly LeafListener _listener;
        private readonly Dictionary<Type, Func<LeafConnection, long, Message, Message>> _handlers = new Dictionary<Type, Func<LeafConnection, long, Message, Message>>();
        private readonly Dictionary<string, Action<string[]>> _commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _usages = new List<string>();
        private readonly int _requestedPort;

        // Every request is handled under this lock, so the parts keep plain collections.
        protected readonly object Sync = new object();

        /// <summary>
        /// The host name the server was started with; URLs it hands out use it.
        /// </summary>
        public string Host { get; }

        public int Port => _listener.Port;

        public ServerData Data { get; }

        /// <summary>
        /// Port 0 picks a free port; dataFile defaults to ServerData.json beside the program.
        /// </summary>
        public StandInServer(string host = "localhost", int port = 9090, string dataFile = null)
        {
            Host = host;
            _requestedPort = port;
            Data = ServerData.Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "ServerData.json"));
            SystemInitializer.Initialize();
            TerminalTagsInitializer.Initialize();
            ClientTagsInitializer.Initialize();
            _listener = new LeafListener(host, port);
            _listener.RequestHandler = Handle;
            _listener.Disconnected += OnDisconnected;

            RegisterTerminals();
            RegisterStore();
            RegisterRemedical();
            RegisterTeaching();
            RegisterLive();
            RegisterStorage();
            RegisterUpgrades();
            RegisterWorkOrders();
            RegisterAfterSales();
            RegisterSelfCheck();
        }

        partial void RegisterRemedical();
        partial void RegisterTeaching();
        partial void RegisterLive();
        partial void RegisterStorage();
        partial void RegisterUpgrades();
        partial void RegisterWorkOrders();
        partial void RegisterAfterSales();
        partial void RegisterSelfCheck();
        partial void StartParts();
        partial void StopParts();

        public void Start()
        {
            _listener.Start();
            StartParts();
        }

        public void Stop()
        {
            StopParts();
            _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Runs one typed command line and returns what it printed, or its usage when unknown.
        /// </summary>
        public string Execute(string line)
        {
            var words = (line ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !_commands.TryGetValue(words[0], out var command))
            {
                return "Commands:" + Environment.NewLine + string.Join(Environment.NewLine, _usages);
            }

            try
            {
                command(words.Skip(1).ToArray());
                return "ok";
            }
            catch (Exception ex)
            {
                return "error: " + ex.Message;
            }
        }

        protected void On<T>(Func<LeafConnection, T, Message> handler) where T : Message
        {
            _handlers[typeof(T)] = (connection, id, message) => handler(connection, (T)message);
        }

        /// <summary>
        /// For answers sent in several replies through LeafConnection.Reply; the handler returns
        /// the ResultMessage that ends the answer.
        /// </summary>
        protected void OnStream<T>(Func<LeafConnection, long, T, Message> handler) where T : Message
        {
            _handlers[typeof(T)] = (connection, id, message) => handler(connection, id, (T)message);
        }

        protected void Command(string usage, Action<string[]> action)
        {
            _commands[usage.Split(' ')[0]] = action;
            _usages.Add("  " + usage);
        }

        protected static ResultMessage Error(string description)
        {
            return new ResultMessage { ResultCode = 1, Description = description };
        }

        private Message Handle(LeafConnection connection, long id, Message message)
        {
            if (!_handlers.TryGetValue(message.GetType(), out var handler))
            {
                return Error("Unknown request " + message.GetType().Name);
            }

            lock (Sync)
            {
                return handler(connection, id, message);
            }
        }
    }
}
