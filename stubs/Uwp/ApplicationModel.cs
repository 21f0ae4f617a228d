// Stand-in of the Windows platform (Windows.ApplicationModel) for running on Linux.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.ApplicationModel
{
    public delegate void SuspendingEventHandler(object sender, SuspendingEventArgs e);

    public sealed class SuspendingEventArgs
    {
        internal SuspendingEventArgs() { }
        public SuspendingOperation SuspendingOperation { get; } = new SuspendingOperation();
    }

    public sealed class SuspendingOperation
    {
        readonly List<SuspendingDeferral> deferrals = new List<SuspendingDeferral>();
        internal SuspendingOperation() { }

        public SuspendingDeferral GetDeferral()
        {
            var deferral = new SuspendingDeferral();
            lock (deferrals) deferrals.Add(deferral);
            return deferral;
        }

        // Waits until every deferral is complete, or the time is up (as Windows does).
        internal void WaitForDeferrals(TimeSpan timeout)
        {
            Task[] pending;
            lock (deferrals) pending = deferrals.Select(d => d.Completed.Task).ToArray();
            Task.WaitAll(pending, timeout);
        }
    }

    public sealed class SuspendingDeferral
    {
        internal readonly TaskCompletionSource Completed = new TaskCompletionSource();
        internal SuspendingDeferral() { }
        public void Complete() => Completed.TrySetResult();
    }
}

namespace Windows.ApplicationModel.Activation
{
    public sealed class LaunchActivatedEventArgs
    {
        internal LaunchActivatedEventArgs() { }
        public string Arguments { get; } = "";
    }
}
