// Stand-in for the desktop Dispatcher (System.Windows.Threading): a per-thread work queue that Run drains on its
// own thread, with a synchronization context so awaits on that thread resume there.
using System.Collections.Concurrent;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        [ThreadStatic] private static Dispatcher _current;
        private readonly BlockingCollection<Action> _queue = new();

        public static Dispatcher CurrentDispatcher => _current ??= new Dispatcher();

        public void BeginInvoke(Delegate method, params object[] args) =>
            _queue.Add(method is Action action && args.Length == 0 ? action : () => method.DynamicInvoke(args));

        /// <summary>Runs queued work on the calling thread until InvokeShutdown.</summary>
        public static void Run()
        {
            var dispatcher = CurrentDispatcher;
            SynchronizationContext.SetSynchronizationContext(new Context(dispatcher));
            foreach (var work in dispatcher._queue.GetConsumingEnumerable()) work();
        }

        public void InvokeShutdown() => _queue.CompleteAdding();

        private sealed class Context(Dispatcher dispatcher) : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => dispatcher.BeginInvoke(new Action(() => d(state)));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
