/*
 * Allows one running copy per session through a named mutex and wakes that first copy through a
 * named auto-reset event. The first instance owns the mutex and registers a thread-pool wait that
 * runs the callback on every signal. Later instances only set the event and report IsFirst as
 * false. Dispose unregisters the wait and releases the mutex only in the first instance.
 */
namespace BraviVio.App.Services;

/// <summary>
/// Nur eine Instanz gleichzeitig: eine zweite Instanz beendet sich sofort, nachdem sie die
/// erste aufgeweckt hat. Mutex der Sitzung plus Event-Signal.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private const string MutexName = @"Local\BraviVio.Instance";
    private const string EventName = @"Local\BraviVio.Show";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _showEvent;
    private readonly RegisteredWaitHandle _wait;

    public bool IsFirst { get; }

    public SingleInstance(Action onShowRequested, bool waitForPrevious = false)
    {
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var isNewMutex);

        // Bei der Installation/Aktualisierung beendet sich die laufende Instanz und gibt den
        // Mutex erst dann frei – die neue Instanz wartet darauf, statt zu scheitern.
        if (!isNewMutex && waitForPrevious)
        {
            // Waits at most ten seconds. A mutex abandoned by a process that ended without
            // releasing it still gives this instance ownership.
            try { isNewMutex = _mutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { isNewMutex = true; }
        }
        IsFirst = isNewMutex;

        if (!isNewMutex)
        {
            // Failures are ignored, for example when the first instance has not created the event
            // yet.
            try { EventWaitHandle.OpenExisting(EventName).Set(); } catch { }
            return;
        }

        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        // The callback runs on a thread-pool thread, not the UI thread. The event resets itself,
        // so each Set causes exactly one call, and the wait stays registered after every signal.
        _wait = ThreadPool.RegisterWaitForSingleObject(
            _showEvent,
            (_, _) => onShowRequested(),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    public void Dispose()
    {
        _wait?.Unregister(null);
        _showEvent?.Dispose();
        // Only the owning instance releases the mutex; any error during release is ignored.
        if (IsFirst)
        {
            try { _mutex.ReleaseMutex(); } catch { }
        }
        _mutex.Dispose();
    }
}
