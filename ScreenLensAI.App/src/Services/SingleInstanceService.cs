using System;
using System.Threading;

namespace ScreenLensAI.Services;

/// <summary>
/// Keeps one copy per user: the first copy owns a named mutex and waits on a named event, which a
/// later copy sets to reach it.
/// </summary>
internal sealed class SingleInstanceService : IDisposable
{
    private static readonly string MutexName = @"Local\ScreenLensAI-" + Environment.UserName;
    private static readonly string EventName = MutexName + "-activate";

    private readonly Mutex mutex;
    private readonly EventWaitHandle signal;
    private readonly RegisteredWaitHandle registration;

    private SingleInstanceService(Mutex mutex, Action onSignal)
    {
        this.mutex = mutex;
        signal = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        registration = ThreadPool.RegisterWaitForSingleObject(signal, (_, _) => onSignal(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>
    /// Null when another copy already runs.
    /// </summary>
    public static SingleInstanceService? TryStart(Action onSignal)
    {
        var mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return null;
        }

        return new SingleInstanceService(mutex, onSignal);
    }

    public static void NotifyExistingInstance()
    {
        if (EventWaitHandle.TryOpenExisting(EventName, out var existing))
        {
            using (existing)
            {
                existing.Set();
            }
        }
    }

    public void Dispose()
    {
        registration.Unregister(null);
        signal.Dispose();
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
