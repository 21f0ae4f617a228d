// Stand-in of the Windows platform (Windows.UI.Core) for running on Linux: the one UI thread and its queue.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.UI.Core
{
    public delegate void DispatchedHandler();

    public enum CoreDispatcherPriority { Low, Normal, High }

    public sealed class CoreDispatcher
    {
        readonly BlockingCollection<(DispatchedHandler Handler, TaskCompletionSource Done)> queue =
            new BlockingCollection<(DispatchedHandler, TaskCompletionSource)>();
        readonly Thread thread;

        // A background thread, so that it never keeps the process alive.
        internal CoreDispatcher()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "UI thread" };
            thread.Start();
        }

        // Always queued, also from the UI thread itself; the task completes once the handler has run.
        // A dispatcher that was shut down (its window replaced) drops the handler.
        public Task RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            try { queue.Add((agileCallback, done)); }
            catch (InvalidOperationException) { done.TrySetResult(); }
            return done.Task;
        }

        internal bool OnUiThread => Thread.CurrentThread == thread;

        // Runs the action on the UI thread and waits for it (inline when already there).
        internal void Invoke(Action action)
        {
            if (OnUiThread) action();
            else RunAsync(CoreDispatcherPriority.Normal, () => action()).Wait();
        }

        internal void Shutdown() => queue.CompleteAdding();

        void Loop()
        {
            // As in UWP, an await on the UI thread resumes on the UI thread.
            SynchronizationContext.SetSynchronizationContext(new UiContext(this));
            foreach (var (handler, done) in queue.GetConsumingEnumerable())
            {
                try { handler(); }
                catch (Exception e) { Console.Error.WriteLine("Unhandled exception on the UI thread: " + e); }
                done.TrySetResult();
            }
        }

        sealed class UiContext : SynchronizationContext
        {
            readonly CoreDispatcher dispatcher;
            public UiContext(CoreDispatcher dispatcher) { this.dispatcher = dispatcher; }
            public override void Post(SendOrPostCallback d, object state) => dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => d(state));
            public override void Send(SendOrPostCallback d, object state) => dispatcher.Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
