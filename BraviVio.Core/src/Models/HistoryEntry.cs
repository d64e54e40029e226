/*
 * Mutable, serializable play-history item with the same DisplayText and Key rules as TrackInfo.
 * This lets a history row be matched against a playing track through the shared Normalize.
 */
namespace BraviVio.Core.Models;

/// <summary>
/// One item of the play history. Plain and serialisable.
/// </summary>
public sealed class HistoryEntry
{
    public string Artist { get; set; } = "";
    public string Title { get; set; } = "";
    public string Album { get; set; }
    public string CoverPath { get; set; }
    public DateTimeOffset PlayedAt { get; set; }

    public string DisplayText => string.IsNullOrWhiteSpace(Artist) ? Title : $"{Artist} – {Title}";
    public string Key => TrackInfo.Normalize(Artist) + "|" + TrackInfo.Normalize(Title);
}
