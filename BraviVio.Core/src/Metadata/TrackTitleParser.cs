/*
 * Turns a raw stream title into a TrackInfo: "Artist - Title" is split at the first " - " or
 * " – ", both parts trimmed and repaired; a text without separator is the title alone. A blank
 * title gives TrackInfo.Empty, and a title that is only a time or date stamp (which some encoders
 * send between songs) is marked NoTitle.
 */
using System.Text.RegularExpressions;
using BraviVio.Core.Models;
using BraviVio.Core.Util;

namespace BraviVio.Core.Metadata;

public static class TrackTitleParser
{
    /// <summary>
    /// A date ("2024-05-01", "01.05.2024", "01/05/24"), a time ("12:34", "12:34:56") or both.
    /// </summary>
    private static readonly Regex Stamp = new(
        @"^(?=.*\d)(\d{1,4}[-./]\d{1,2}[-./]\d{1,4})?[ T]?(\d{1,2}:\d{2}(:\d{2})?)?$",
        RegexOptions.Compiled);

    private static readonly string[] Separators = [" - ", " – "];

    public static TrackInfo Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return TrackInfo.Empty;
        var text = raw.Trim();
        if (Stamp.IsMatch(text))
            return new TrackInfo("", TrackInfo.NoTitleText, raw) { NoTitle = true };

        // The earliest of the separators decides, whichever dash it is.
        var at = -1;
        var length = 0;
        foreach (var separator in Separators)
        {
            var i = text.IndexOf(separator, StringComparison.Ordinal);
            if (i >= 0 && (at < 0 || i < at)) { at = i; length = separator.Length; }
        }
        if (at < 0) return new TrackInfo("", TextRepair.Fix(text) ?? "", raw);
        return new TrackInfo(TextRepair.Fix(text[..at].Trim()) ?? "", TextRepair.Fix(text[(at + length)..].Trim()) ?? "", raw);
    }
}
