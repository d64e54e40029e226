/*
 * The play history, newest first. Tracks from the stream are added as they change, cover and album
 * details are filled in later, and the station server's play list is merged in at start. The list
 * is kept in a JSON file under AppPaths between starts, capped to MaxEntries, and Changed is raised
 * after every change.
 */
using BraviVio.Core.Config;
using BraviVio.Core.Models;
using BraviVio.Core.Util;

namespace BraviVio.Core.Services;

/// <summary>
/// Titelverlauf: zuletzt gespielte Titel, über Neustarts hinweg gespeichert.
/// </summary>
public sealed class HistoryService
{
    private const int MaxEntries = 200;

    /// <summary>A server play this close to a local entry with the same Key is the same play.</summary>
    private static readonly TimeSpan SamePlayWindow = TimeSpan.FromMinutes(10);

    private readonly object _lock = new();
    private readonly List<HistoryEntry> _entries;

    public HistoryService(AppConfig config)
    {
        _entries = JsonFile.Load(AppPaths.HistoryFile, () => new List<HistoryEntry>()).Value;
    }

    public event EventHandler? Changed;

    /// <summary>A snapshot, newest first.</summary>
    public IReadOnlyList<HistoryEntry> Entries
    {
        get { lock (_lock) return _entries.ToList(); }
    }

    /// <summary>
    /// Empty and "no title" tracks are skipped, and so is a repeat of the newest entry.
    /// </summary>
    public void Add(TrackInfo track)
    {
        if (track.IsEmpty || track.NoTitle) return;
        lock (_lock)
        {
            if (_entries.Count > 0 && _entries[0].Key == track.Key) return;
            _entries.Insert(0, ToEntry(track, track.StartedAt));
        }
        Save();
    }

    /// <summary>Puts album and cover path onto the newest entry with the track's Key.</summary>
    public void UpdateDetails(TrackInfo track)
    {
        lock (_lock)
        {
            var entry = _entries.FirstOrDefault(e => e.Key == track.Key);
            if (entry is null) return;
            entry.Album = track.Album ?? entry.Album;
            entry.CoverPath = track.CoverPath ?? entry.CoverPath;
        }
        Save();
    }

    /// <summary>
    /// Adds the server's plays that the history lacks and keeps the list in time order.
    /// </summary>
    public void MergeServerHistory(List<(DateTimeOffset PlayedAt, TrackInfo Track)> played)
    {
        var added = false;
        lock (_lock)
        {
            foreach (var (at, track) in played)
            {
                if (track.IsEmpty || track.NoTitle) continue;
                if (_entries.Any(e => e.Key == track.Key && (e.PlayedAt - at).Duration() <= SamePlayWindow)) continue;
                _entries.Add(ToEntry(track, at));
                added = true;
            }
            if (!added) return;
            var sorted = _entries.OrderByDescending(e => e.PlayedAt).ToList();
            _entries.Clear();
            _entries.AddRange(sorted);
        }
        Save();
    }

    public void Clear()
    {
        lock (_lock) _entries.Clear();
        Save();
    }

    private static HistoryEntry ToEntry(TrackInfo track, DateTimeOffset playedAt) => new()
    {
        Artist = track.Artist,
        Title = track.Title,
        Album = track.Album,
        CoverPath = track.CoverPath,
        PlayedAt = playedAt,
    };

    /// <summary>Caps the list, writes the file and raises Changed (outside the lock).</summary>
    private void Save()
    {
        lock (_lock)
        {
            if (_entries.Count > MaxEntries) _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
            JsonFile.TrySave(AppPaths.HistoryFile, _entries);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
