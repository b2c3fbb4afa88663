// Stands in for the maker's transport library: watches a leaf and reports once when it is down.
using System;
using System.Threading;

namespace Alsaren.IUS.Common.Network.Leaf
{
    public class ConnectionChecker
    {
        private readonly ClientLeaf _leaf;
        private readonly object _lock = new object();
        private ManualResetEventSlim _stopSignal;

        public ConnectionChecker(ClientLeaf leaf, int checkCycleSeconds)
        {
            _leaf = leaf ?? throw new ArgumentNullException(nameof(leaf));
            ConnectionCheckCycle = checkCycleSeconds;
        }

        public event EventHandler Offlined;

        // Seconds between checks; a change takes effect from the next wait.
        public int ConnectionCheckCycle { get; set; }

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
                new Thread(() => Run(stopSignal)) { IsBackground = true, Name = "ConnectionChecker" }.Start();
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
            while (!stopSignal.Wait(TimeSpan.FromSeconds(Math.Max(1, ConnectionCheckCycle))))
            {
                if (!_leaf.Online)
                {
                    lock (_lock)
                    {
                        if (_stopSignal == stopSignal)
                        {
                            _stopSignal = null;
                        }
                    }

                    Offlined?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }
        }
    }
}
