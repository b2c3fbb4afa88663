// Stands in for the maker's utility library: a work queue run one item at a time, in order, on its own thread.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Alsaren.IUS.Common.Log;

namespace Alsaren.IUS.Common.Utilities.Executors
{
    public class SequenceExecutor<T>
    {
        private readonly BlockingCollection<Tuple<Func<T, bool>, T>> _queue = new BlockingCollection<Tuple<Func<T, bool>, T>>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly Thread _thread;
        private readonly string _name;

        public SequenceExecutor(string name)
        {
            _name = name;
            _thread = new Thread(Run) { Name = name, IsBackground = true };
            _thread.Start();
        }

        public void Add(Func<T, bool> work, T item)
        {
            if (work == null)
            {
                throw new ArgumentNullException(nameof(work));
            }
            if (_queue.IsAddingCompleted)
            {
                throw new ObjectDisposedException(_name);
            }
            _queue.Add(Tuple.Create(work, item));
        }

        // Stops taking work; the item running now may finish within the given seconds, and items
        // still queued are dropped.
        public void Dispose(int timeoutSeconds)
        {
            if (_queue.IsAddingCompleted)
            {
                return;
            }
            _queue.CompleteAdding();
            _stop.Cancel();
            if (Thread.CurrentThread != _thread)
            {
                _thread.Join(TimeSpan.FromSeconds(Math.Max(0, timeoutSeconds)));
            }
        }

        private void Run()
        {
            try
            {
                foreach (var work in _queue.GetConsumingEnumerable(_stop.Token))
                {
                    try
                    {
                        if (!work.Item1(work.Item2))
                        {
                            Logger.WriteLineWarn($"{_name}: a work item reported failure");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError($"{_name}: a work item failed {ex}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
