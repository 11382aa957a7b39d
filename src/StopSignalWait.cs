using System;
using System.Threading;

/// <summary>
/// Waits on a thread-pool thread for the stop handle, then only posts to the given context, so
/// stop runs on the UI thread. A callback still queued when the wait is disposed does nothing.
/// </summary>
internal sealed class StopSignalWait : IDisposable {
    private readonly RegisteredWaitHandle wait;
    private volatile bool disposed;

    internal StopSignalWait(WaitHandle handle, SynchronizationContext context, Action stop) {
        // Runs once: the handle is manual reset and would otherwise keep firing while it stays set.
        wait = ThreadPool.RegisterWaitForSingleObject(handle,
            delegate { context.Post(delegate { if (!disposed) stop(); }, null); }, null, Timeout.Infinite, true);
    }

    public void Dispose() {
        disposed = true;
        wait.Unregister(null);
    }
}
