/*
 * Immutable record of one track from the stream metadata: the artist, the title and the raw title
 * string. It derives the display line and a normalized identity key from these. Record equality
 * also compares StartedAt and the other properties, so two plays of the same song compare as
 * different values; Key is what identifies the song itself.
 */
namespace BraviVio.Core.Models;

/// <summary>
/// One currently playing (or previously played) track, as reported by the
/// stream metadata.
///
/// Immutable and value-based: nothing may mutate a track after it has been
/// published.
/// </summary>
public sealed record TrackInfo(string Artist, string Title, string RawTitle)
{
    /// <summary>The value shown when the stream has no usable title (empty or a bare timestamp).</summary>
    public const string NoTitleText = "Kein Titel";

    public string Album { get; init; }

    /// <summary>Filesystem path of the cached cover image, when there is one.</summary>
    public string CoverPath { get; init; }

    public string CoverUrl { get; init; }

    /// <summary>
    /// Defaults to the local clock at construction; a with-expression copy keeps the original
    /// value.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>True when the stream delivered no meaningful title (empty or a bare timestamp).</summary>
    public bool NoTitle { get; init; }

    /// <summary>
    /// Depends only on RawTitle, so a track whose RawTitle is blank counts as empty even when
    /// Artist or Title are filled in.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(RawTitle);

    /// <summary>The line actually shown to listeners: "Artist – Title", or the title alone.</summary>
    public string DisplayText => string.IsNullOrWhiteSpace(Artist) ? Title : $"{Artist} – {Title}";

    /// <summary>
    /// Lower-cased, punctuation-free identity used to detect "the same song
    /// played again" regardless of how the stream formats the two fields.
    /// </summary>
    public string Key => Normalize(Artist) + "|" + Normalize(Title);

    public static readonly TrackInfo Empty = new("", "", "");

    /// <summary>
    /// Keeps only letters and digits after lower-casing: "AC/DC" becomes "acdc", and "Guns N'
    /// Roses" becomes "gunsnroses".
    /// </summary>
    internal static string Normalize(string s) =>
        new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
