// Stands in for the maker's transport library: the client end of a connection that sends requests and receives replies and notifications.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.IUS.Common.Network.Leaf
{
    public class ClientLeaf
    {
        public const int ConnectTimeout = 3000;
        public const int DefaultSendTimeout = 10000;

        private readonly LeafIdContext _idContext;
        private readonly ITcpCreator _creator;
        private readonly string _logPrefix;
        private readonly object _writeLock = new object();
        private readonly ConcurrentDictionary<long, BlockingCollection<Message>> _pending = new ConcurrentDictionary<long, BlockingCollection<Message>>();
        private readonly BlockingCollection<Message> _arrivals = new BlockingCollection<Message>();
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private Func<Message, Message> _setAccountData;
        private volatile bool _online;
        private volatile bool _closed;

        public ClientLeaf(LeafIdContext idContext, LeafMode mode, ITcpCreator creator)
            : this(idContext, mode, creator, string.Empty)
        {
        }

        public ClientLeaf(LeafIdContext idContext, LeafMode mode, ITcpCreator creator, string logPrefix)
        {
            _idContext = idContext ?? new LeafIdContext();
            _creator = creator ?? throw new ArgumentNullException(nameof(creator));
            _logPrefix = logPrefix ?? string.Empty;
            try
            {
                _client = _creator.Connect(ConnectTimeout);
                _stream = _client.GetStream();
                _online = true;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"{_logPrefix}cannot connect to {_creator.Url}: {ex.Message}");
                _arrivals.CompleteAdding();
                return;
            }

            new Thread(ReadLoop) { IsBackground = true, Name = "ClientLeaf read " + _creator.Url }.Start();
            new Thread(DispatchLoop) { IsBackground = true, Name = "ClientLeaf dispatch " + _creator.Url }.Start();
        }

        public event EventHandler<Message> MessageArrived;

        public bool Online
        {
            get { return _online; }
        }

        public bool IsClosed
        {
            get { return _closed; }
        }

        public void RegisterSetAccountDataMessageFunc(Func<Message, Message> func)
        {
            _setAccountData = func;
        }

        public LeafToken ApplyToken()
        {
            return new LeafToken(_idContext.NextId());
        }

        public Message Send(Message msg, int timeout = 0)
        {
            return Send(ApplyToken(), msg, timeout);
        }

        public Message Send(LeafToken token, Message msg, int timeout)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            var replies = Post(token.Id, msg);
            if (replies == null)
            {
                return null;
            }

            try
            {
                if (replies.TryTake(out var reply, timeout > 0 ? timeout : DefaultSendTimeout))
                {
                    return reply;
                }

                if (replies.IsAddingCompleted)
                {
                    return null;
                }

                throw new ConnectionTimeoutException($"{_logPrefix}no reply to {msg.GetType().Name} from {_creator.Url} in time.");
            }
            finally
            {
                _pending.TryRemove(token.Id, out _);
            }
        }

        public Task<Message> SendAsync(Message msg)
        {
            return Task.Run(() => Send(msg));
        }

        // Calls back with every reply to the message; a ResultMessage ends the answer, and so do
        // silence for the default timeout and the loss of the connection.
        public void Send(Message msg, Action<SendResult> callback)
        {
            var id = _idContext.NextId();
            var replies = Post(id, msg);
            if (replies == null)
            {
                return;
            }

            try
            {
                while (replies.TryTake(out var reply, DefaultSendTimeout))
                {
                    callback?.Invoke(new SendResult(reply));
                    if (reply is ResultMessage)
                    {
                        return;
                    }
                }
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        public void Close()
        {
            _closed = true;
            Disconnect();
        }

        // Registers the wait for replies and writes the frame; null when the leaf cannot send.
        private BlockingCollection<Message> Post(long id, Message msg)
        {
            if (msg == null)
            {
                throw new ArgumentNullException(nameof(msg));
            }

            if (!_online)
            {
                return null;
            }

            var func = _setAccountData;
            var outgoing = func != null ? func(msg) ?? msg : msg;
            var replies = new BlockingCollection<Message>();
            _pending[id] = replies;
            if (!_online)
            {
                _pending.TryRemove(id, out _);
                return null;
            }

            try
            {
                lock (_writeLock)
                {
                    MessageSerializer.WriteFrame(_stream, new MessageFrame { Id = id, Message = outgoing });
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                _pending.TryRemove(id, out _);
                Logger.WriteLineError($"{_logPrefix}sending to {_creator.Url} failed: {ex.Message}");
                Disconnect();
                return null;
            }

            return replies;
        }

        private void ReadLoop()
        {
            try
            {
                while (_online)
                {
                    var frame = MessageSerializer.ReadFrame(_stream);
                    if (frame == null)
                    {
                        break;
                    }

                    if (frame.AnswerTo != 0 && _pending.TryGetValue(frame.AnswerTo, out var replies) && TryAdd(replies, frame.Message))
                    {
                        continue;
                    }

                    TryAdd(_arrivals, frame.Message);
                }
            }
            catch (Exception ex)
            {
                if (_online)
                {
                    Logger.WriteLineError($"{_logPrefix}connection to {_creator.Url} lost: {ex.Message}");
                }
            }

            Disconnect();
        }

        private void DispatchLoop()
        {
            foreach (var message in _arrivals.GetConsumingEnumerable())
            {
                if (_closed)
                {
                    continue;
                }

                try
                {
                    MessageArrived?.Invoke(this, message);
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"{_logPrefix}a MessageArrived handler failed: {ex}");
                }
            }
        }

        private void Disconnect()
        {
            _online = false;
            try
            {
                _client?.Close();
            }
            catch (Exception)
            {
            }

            foreach (var replies in _pending.Values)
            {
                replies.CompleteAdding();
            }

            if (!_arrivals.IsAddingCompleted)
            {
                try
                {
                    _arrivals.CompleteAdding();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private static bool TryAdd(BlockingCollection<Message> collection, Message message)
        {
            try
            {
                return collection.TryAdd(message);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
