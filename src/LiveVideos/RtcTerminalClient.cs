/*
 * Opens a dedicated client connection to an RTC server for one chat room, tells the server when an
 * account has joined that room, and reports when the connection drops. The constructor connects at
 * once and throws if the leaf is not online, then starts a ConnectionChecker on that leaf whose
 * Offlined event is re-raised as Disconnected carrying the room id. Dispose detaches and stops the
 * checker before closing the leaf.
 */
using System;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Rtc;

namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    class RtcTerminalClient:IDisposable
    {
        private ClientLeaf _clientLeaf;
        private ConnectionChecker _connectionKeeper;

        public event EventHandler<string> Disconnected;

        public string ChatRoomId { get; }

        /// <summary>
        /// Also false after Dispose, since Dispose sets the leaf to null.
        /// </summary>
        public bool ClientIsOnline => _clientLeaf!=null&&_clientLeaf.Online;

        public RtcTerminalClient(string url, string roomId)
        {
            ChatRoomId = roomId;
            var tcp = new TcpCreator(url);
            Logger.WriteLineInfo("RtcTerminalClient:"+tcp.Url);
            _clientLeaf=new ClientLeaf(new LeafIdContext(),LeafMode.Client,tcp);
            // The leaf is closed before throwing because the caller never receives an instance it
            // could dispose.
            if (!_clientLeaf.Online)
            {
                _clientLeaf.Close();
                throw new Exception("RtcClient not connect");
            }
           
            _connectionKeeper=new ConnectionChecker(_clientLeaf, 5);
            _connectionKeeper.Offlined += OnOfflined;
            _connectionKeeper.Start();
        }

        /// <summary>
        /// Returns nothing and throws nothing: an offline or closed leaf, a non-OK reply and any
        /// exception are only logged, and a null reply is ignored.
        /// </summary>
        public void NotifyServerJoinRoomSuccess(string roomId, string accountId,AccountType accountType)
        {
            try
            {
                Logger.WriteLineInfo("RequestRtcChatLive Start");
                if (!_clientLeaf.Online)
                {
                    Logger.WriteLineError("RtcTerminalClient is not online");
                    return;
                }
                if (_clientLeaf.IsClosed)
                {
                    Logger.WriteLineError("RtcTerminalClient is Closed");
                    return;
                }
                using (var msg = MessagePool.GetMessage<RtcChatRequest>())
                {
                    msg.RoomId = roomId;
                    msg.SubscriberId = accountId;
                    msg.SubscriberType = accountType;
                    // Waits up to 10000 ms for the reply.
                    var res = _clientLeaf?.Send(msg, 10000);
                    if (res != null)
                    {
                        if (res.Convert() != CCR.OK)
                        {
                            Logger.WriteLineError("RequestRtcChatLive Fail");
                        }
                        else
                        {
                            Logger.WriteLineInfo("RequestRtcChatLive Success");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"RequestRtcChatLive error:{e}");
            }
        }

        private void OnOfflined(object sender, EventArgs e)
        {
            // The sender passed on is the checker, not this client; the room id lets one handler
            // tell several clients apart.
            Disconnected?.Invoke(sender,ChatRoomId);
        }

        public void Dispose()
        {
            if (_connectionKeeper != null)
            {
                // Unsubscribing before Stop keeps anything the checker raises while stopping from
                // being forwarded as Disconnected; nulling both fields makes a second Dispose do
                // nothing.
                _connectionKeeper.Offlined -= OnOfflined;
                _connectionKeeper.Stop();
                _connectionKeeper = null;
            }
            if (_clientLeaf != null)
            {
                _clientLeaf.Close();
                _clientLeaf = null;
            }
        }
    }
}
