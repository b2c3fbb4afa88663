/*
 * Keeps a separate push-service connection alive by sending a heartbeat request every few seconds,
 * and raises Offlined when heartbeats fail while the main connection is also offline. Start
 * launches a self-repeating chain: DoCheck queues ExecuteDoCheck on the thread pool, which sends
 * one heartbeat, waits on _waitEvent for the check interval and then calls DoCheck again. Stop
 * ends the chain by setting _stopped and the wait event, then closes and drops the push leaf so
 * the next Start builds a fresh one. Two connection timeouts in a row also end the chain, without
 * raising Offlined.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    class PushConnectionKeeper
    {
        /// <summary>
        /// Push服务链接间隔
        /// </summary>
        private readonly int _checkInterval=4;
        /// <summary>
        /// Stop sets this event so a pending wait ends at once; Start resets it.
        /// </summary>
        private readonly ManualResetEvent _waitEvent=new ManualResetEvent(false);
        /// <summary>
        /// Push-service leaf that carries the heartbeats; Stop sets it to null and Start recreates
        /// it, which is why ExecuteDoCheck sends through a null-conditional call.
        /// </summary>
        private ClientLeaf _clientLeaf;
        private readonly TcpCreator _tcpCreator;
        private volatile bool _stopped;
        /// <summary>
        /// The caller's main connection; it is only read, to decide whether failed heartbeats
        /// should raise Offlined.
        /// </summary>
        private ClientLeaf _connectedLeaf;
        private string _liveServiceUrl;
        private readonly string _terminalId;
        /// <summary>
        /// 连接响应超时
        /// </summary>
        private bool _isConnectionTimeout;

        public event EventHandler Offlined;

        public PushConnectionKeeper(string terminalId,string liveServiceUrl,ClientLeaf connectedLeaf)
        {
            _liveServiceUrl = liveServiceUrl;
            _connectedLeaf = connectedLeaf;
            // The URL must be host:port; for "name:9000" the parsed port is 9000, and a value
            // without a colon throws when arr[1] is read.
            var arr = liveServiceUrl.Split(':');
            var ip = arr[0];
            var port = Convert.ToInt32(arr[1]);
            _tcpCreator = new TcpCreator(ip,port);
            _clientLeaf=new ClientLeaf(new LeafIdContext(),LeafMode.Client,_tcpCreator, "Terminal.PushConnection:");
            // An offline leaf is only logged here, so construction still succeeds and the
            // heartbeat rounds decide what follows.
            if (!_clientLeaf.Online)
            {
                Logger.WriteLineError("Push connectionKeeper  create leaf offline url:"+_liveServiceUrl);
            }
            _terminalId = terminalId;
        }


       

        /// <summary>
        /// Each call starts a new chain of checks. Calling it twice without a Stop runs two chains
        /// side by side. After a Stop it connects a new leaf.
        /// </summary>
        public void Start()
        {
            _stopped = false;
            _waitEvent.Reset();
            if (_clientLeaf == null)
            {
                _clientLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Client, _tcpCreator, "Terminal.PushConnection:");
            }
            Logger.WriteLineInfo("Push connection keeper is started url:"+_liveServiceUrl);
            Task.Run(DoCheck);
        }

        public void Stop()
        {
            // Setting the flag before the event means a round woken from its wait already sees
            // _stopped and schedules no further check.
            _stopped = true;
            _waitEvent.Set();
            Logger.WriteLineInfo("Push connection keeper is stopped  url:" + _liveServiceUrl);
            if(_clientLeaf!=null)
            {
                _clientLeaf.Close();
                _clientLeaf = null;
            }
        }

        private void ExecuteDoCheck()
        {
            // A round queued before Stop exits here without sending.
            if (_stopped) return;
            var hasException = false;
            try
            {
                using (var message = new LiveHeartRateRequest())
                {
                    message.RoomId = _terminalId;
                    message.SubscriberId = _terminalId;
                    // Waits up to 5000 ms; a null leaf after Stop or a null reply counts as a
                    // failed heartbeat, and only a reply converting to CCR.OK counts as success.
                    var responseMsg = _clientLeaf?.Send(message, 5000);
                    if (responseMsg == null)
                        hasException = true;
                    else if (responseMsg.Convert() != CCR.OK)
                        hasException = true;
                    else
                        hasException = false;
                }
            }
            catch (ConnectionTimeoutException ex)
            {
                // _isConnectionTimeout marks that the previous round ended in a timeout; a second
                // timeout in a row sets _stopped, which ends the chain without raising Offlined.
                if (_isConnectionTimeout)
                {
                    Logger.WriteLineError($"Push ConnectionKeeper error,Exception  Timeout Connection 2 ,retry timeout , to stop keeper， url：{_liveServiceUrl},ex:{ex}");
                    _stopped = true;
                }
                else
                {
                    // On a first timeout the flag is set and a new round starts at once, skipping
                    // both the interval wait and the flag reset below.
                    hasException = true;
                    _isConnectionTimeout = true;
                    Logger.WriteLineError($"Push ConnectionKeeper error,Exception  Timeout Connection 1,retry to send connection  url：{_liveServiceUrl},ex:{ex}");
                    DoCheck();
                    return;
                }
            }
            catch (Exception exception)
            {
                hasException = true;
                Logger.WriteLineError($"Push ConnectionKeeper error,ConnectedLeaf " +
                                      $"Online:{_connectedLeaf.Online}， url：{_liveServiceUrl}, {exception}");
            }

            // Every round that reaches this point clears the flag, so only timeouts in consecutive
            // rounds stop the keeper.
            _isConnectionTimeout = false;

            if (!_stopped)
            {
                // Offlined fires only when the heartbeat failed and the main connection is offline
                // too; the chain keeps running afterwards, so it can fire again each interval
                // while both conditions hold.
                if (hasException && !_connectedLeaf.Online)
                {
                    if(_clientLeaf!=null&&_clientLeaf.Online)
                    {
                        _clientLeaf.Close();
                    }
                    OnOfflined();
                }
                // Waits up to four seconds; Stop sets the event so this returns early.
                _waitEvent.WaitOne(TimeSpan.FromSeconds(_checkInterval));
                if (!_stopped)
                {
                    DoCheck();
                }
            }
        }

        private void DoCheck()
        {
            Task.Run(ExecuteDoCheck);
        }

        private void OnOfflined()
        {
            Offlined?.Invoke(this, EventArgs.Empty);
        }
    }
}
