// Android host stand-in: the phone's main (UI) thread. One thread runs a work queue with its own
// SynchronizationContext, so UI work, the command loop and async continuations all run on it, as on
// Android's main looper; MAUI's IDispatcher / IDispatcherProvider are served from it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace PhoneHost;

/// <summary>The main thread's work queue and its SynchronizationContext.</summary>
public sealed class HostLoop : SynchronizationContext
{
    readonly BlockingCollection<(Action Work, bool Tick)> queue = new();
    int pendingOperations;

    public Thread? Thread { get; private set; }
    public bool IsOnLoop => Thread == System.Threading.Thread.CurrentThread;
    /// <summary>Async void methods (event handlers, OnStart) still running.</summary>
    public int PendingOperations => Volatile.Read(ref pendingOperations);
    /// <summary>Called when a work item throws (an unhandled exception on the main thread).</summary>
    public Action<Exception>? Unhandled { get; set; }

    /// <summary>Queues work; a tick (timer, delayed dispatch) does not count as the app being busy.</summary>
    public void Enqueue(Action work, bool tick = false) => queue.Add((work, tick));

    public override void Post(SendOrPostCallback d, object? state) => Enqueue(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsOnLoop) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Enqueue(() => { try { d(state); } finally { done.Set(); } });
        done.Wait();
    }

    public override SynchronizationContext CreateCopy() => this;
    public override void OperationStarted() => Interlocked.Increment(ref pendingOperations);
    public override void OperationCompleted() => Interlocked.Decrement(ref pendingOperations);

    /// <summary>Makes the calling thread the main thread.</summary>
    public void Attach()
    {
        Thread = System.Threading.Thread.CurrentThread;
        SetSynchronizationContext(this);
    }

    /// <summary>Runs one queued item if one arrives within the timeout; tells whether one ran and whether it was a tick.</summary>
    public bool RunOne(TimeSpan timeout, out bool tick)
    {
        tick = false;
        if (!queue.TryTake(out var item, timeout))
            return false;
        tick = item.Tick;
        try { item.Work(); }
        catch (Exception e) { if (Unhandled != null) Unhandled(e); else throw; }
        return true;
    }

    /// <summary>Runs queued work until the task completes (for start-up and tests).</summary>
    public T RunUntil<T>(Task<T> task)
    {
        while (!task.IsCompleted)
            RunOne(TimeSpan.FromMilliseconds(20), out _);
        return task.GetAwaiter().GetResult();
    }
}

public sealed class HostDispatcher(HostLoop loop) : IDispatcher
{
    public bool IsDispatchRequired => !loop.IsOnLoop;

    public bool Dispatch(Action action)
    {
        loop.Enqueue(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? timer = null;
        timer = new Timer(_ => { timer!.Dispose(); loop.Enqueue(action, tick: true); }, null, delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HostDispatcherTimer(loop);
}

sealed class HostDispatcherTimer(HostLoop loop) : IDispatcherTimer
{
    Timer? timer;

    public TimeSpan Interval { get; set; } = TimeSpan.FromMilliseconds(16);
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => timer != null;
    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        var interval = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
        timer = new Timer(_ => loop.Enqueue(() =>
        {
            if (timer == null) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }, tick: true), null, interval, IsRepeating ? interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }
}

public sealed class HostDispatcherProvider(HostLoop loop) : IDispatcherProvider
{
    readonly HostDispatcher dispatcher = new(loop);

    public IDispatcher? GetForCurrentThread() => loop.IsOnLoop ? dispatcher : null;
}
