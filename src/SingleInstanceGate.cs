/*
 * Keeps one copy of the app per session. The constructor asks for a named mutex, and IsFirst
 * records whether this copy created it. The first copy calls Attach so that it listens on a named
 * event, and a later copy calls ActivateExisting to set that event. Dispose unhooks the wait
 * before it releases the mutex.
 */
using System;
using System.Threading;
using System.Windows;

namespace Lorvotra;

/// <summary>Keeps one copy per user session; a second copy signals the first to come forward.</summary>
internal sealed class SingleInstanceGate : IDisposable
{
    private const string MutexName = @"Local\CYVOVAN.SingleInstance";
    private const string ActivateEventName = @"Local\CYVOVAN.Activate";
    private readonly Mutex mutex;
    private EventWaitHandle? activateEvent;
    private RegisteredWaitHandle? activateWait;

    public SingleInstanceGate()
    {
        // With initiallyOwned set, the mutex is owned only when it is newly created, so only a
        // first copy may call ReleaseMutex.
        mutex = new Mutex(true, MutexName, out var createdNew);
        IsFirst = createdNew;
    }

    public bool IsFirst { get; }

    public static void ActivateExisting()
    {
        // If no first copy has attached yet, the event does not exist and nothing is signalled.
        if (EventWaitHandle.TryOpenExisting(ActivateEventName, out var existing))
        {
            using (existing) { existing.Set(); }
        }
    }

    public void Attach(Window window, Action restore)
    {
        activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
        // The callback runs on a thread-pool thread, so restore is posted to the window's
        // dispatcher; executeOnlyOnce false keeps it answering every later signal.
        activateWait = ThreadPool.RegisterWaitForSingleObject(
            activateEvent, (_, _) => window.Dispatcher.BeginInvoke(restore), null, Timeout.Infinite, false);
    }

    public void Dispose()
    {
        activateWait?.Unregister(null);
        if (IsFirst) { mutex.ReleaseMutex(); }
        mutex.Dispose();
        activateEvent?.Dispose();
    }
}
