// Stands in for the maker's transport library: sends the session's heartbeat on a leaf every cycle.
using System;
using System.Threading;
using Alsaren.IUS.Common.Log;

namespace Alsaren.IUS.Common.Network.Leaf
{
    public class HeartRateKeeper
    {
        private const int HeartRateTimeout = 3000;

        private readonly string _accountSessionId;
        private readonly ClientLeaf _leaf;
        private readonly int _heartRateCycleSeconds;
        private readonly object _lock = new object();
        private ManualResetEventSlim _stopSignal;

        public HeartRateKeeper(string accountSessionId, ClientLeaf leaf, int heartRateCycleSeconds)
        {
            _accountSessionId = accountSessionId;
            _leaf = leaf ?? throw new ArgumentNullException(nameof(leaf));
            _heartRateCycleSeconds = Math.Max(1, heartRateCycleSeconds);
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_stopSignal != null)
                {
                    return;
                }

                var stopSignal = new ManualResetEventSlim(false);
                _stopSignal = stopSignal;
                new Thread(() => Run(stopSignal)) { IsBackground = true, Name = "HeartRateKeeper" }.Start();
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _stopSignal?.Set();
                _stopSignal = null;
            }
        }

        private void Run(ManualResetEventSlim stopSignal)
        {
            while (!stopSignal.Wait(TimeSpan.FromSeconds(_heartRateCycleSeconds)))
            {
                if (_leaf.IsClosed)
                {
                    return;
                }

                try
                {
                    using (var request = new HeartRateRequest { SessionId = _accountSessionId })
                    {
                        _leaf.Send(request, HeartRateTimeout);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"Heartbeat of session {_accountSessionId} failed: {ex.Message}");
                }
            }
        }
    }
}
