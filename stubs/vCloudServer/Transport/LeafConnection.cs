// Stands in for the vCloud server's transport: one accepted leaf, which reads requests and writes replies and notifications.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Transfer;

namespace vCloudServer
{
    public class LeafConnection
    {
        private readonly LeafListener _listener;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _writeLock = new object();
        private long _lastId;
        private int _closed;

        internal LeafConnection(LeafListener listener, TcpClient client)
        {
            _listener = listener;
            _client = client;
            _stream = client.GetStream();
        }

        public bool Connected
        {
            get { return Volatile.Read(ref _closed) == 0; }
        }

        // Whatever the server keeps for this connection (for example the logged-in account).
        public object State { get; set; }

        // Sends a frame that answers nothing.
        public void Notify(Message msg)
        {
            Write(0, msg);
        }

        // Sends one more reply to the request with this id.
        public void Reply(long requestId, Message reply)
        {
            Write(requestId, reply);
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
            {
                return;
            }

            try
            {
                _client.Close();
            }
            catch (Exception)
            {
            }

            _listener.OnDisconnected(this);
        }

        internal void Start()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "LeafConnection read" }.Start();
        }

        private void Write(long answerTo, Message msg)
        {
            if (msg == null)
            {
                throw new ArgumentNullException(nameof(msg));
            }

            if (!Connected)
            {
                return;
            }

            try
            {
                lock (_writeLock)
                {
                    MessageSerializer.WriteFrame(_stream, new MessageFrame { Id = Interlocked.Increment(ref _lastId), AnswerTo = answerTo, Message = msg });
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                Close();
            }
        }

        private void ReadLoop()
        {
            try
            {
                while (Connected)
                {
                    var frame = MessageSerializer.ReadFrame(_stream);
                    if (frame == null)
                    {
                        break;
                    }

                    var reply = _listener.Handle(this, frame.Id, frame.Message);
                    if (reply != null)
                    {
                        Reply(frame.Id, reply);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Connected)
                {
                    Logger.WriteLineError($"A leaf connection was lost: {ex.Message}");
                }
            }

            Close();
        }
    }
}
