/*
 * Loads the user's settings from AppPaths.SettingsFile and saves them. A missing file gives the
 * defaults; a corrupt one is backed up and replaced by the defaults, which WasCorrupt and
 * CorruptBackupPath report. RequestSave saves on a timer thread shortly after the last request,
 * so a run of changes (a volume slider) writes once; SaveNow and Dispose write at once.
 */
using BraviVio.Core.Util;

namespace BraviVio.Core.Config;

public sealed class SettingsStore : IDisposable
{
    private static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(1);
    private readonly string _path = AppPaths.SettingsFile;
    private readonly object _gate = new();
    private readonly Timer _timer;
    private bool _pending;
    private bool _disposed;

    public SettingsStore()
    {
        var result = JsonFile.Load(_path, () => new UserSettings());
        Current = result.Value;
        WasCorrupt = result.WasCorrupt;
        CorruptBackupPath = result.BackupPath;
        IsFirstRun = !Current.General.FirstRunCompleted;
        _timer = new Timer(_ => SavePending());
    }

    public UserSettings Current { get; }

    /// <summary>True until a start has marked General.FirstRunCompleted and saved it.</summary>
    public bool IsFirstRun { get; }
    public bool WasCorrupt { get; }
    public string? CorruptBackupPath { get; }

    public void RequestSave()
    {
        lock (_gate)
        {
            _pending = true;
            if (!_disposed) _timer.Change(SaveDelay, Timeout.InfiniteTimeSpan);
        }
    }

    public void SaveNow()
    {
        lock (_gate)
        {
            _pending = false;
            JsonFile.TrySave(_path, Current);
        }
    }

    private void SavePending()
    {
        lock (_gate)
        {
            if (_pending) SaveNow();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _timer.Dispose();
            SavePending();
        }
    }
}
