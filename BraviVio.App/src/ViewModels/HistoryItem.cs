/*
 * Wraps a history entry with display texts for the history list: an artist fallback and a
 * played-at time formatted relative to today.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraviVio.Core.Models;
using BraviVio.Core.Services;

namespace BraviVio.App.ViewModels;

/// <summary>Eine Zeile des Titelverlaufs mit aufbereiteten Anzeigetexten.</summary>
public sealed class HistoryItem
{
    public HistoryItem(HistoryEntry e)
    {
        Entry = e;
    }

    public HistoryEntry Entry { get; }

    /// <summary>Kein leerer Interpret: „Unbekannter Interpret", wenn ARTIST fehlt.</summary>
    public string Artist => !string.IsNullOrWhiteSpace(Entry.Artist) ? Entry.Artist : "Unbekannter Interpret";

    public string Title => Entry.Title;
    public string Album => Entry.Album;
    public string? Cover => Entry.CoverPath;

    public string TimeText
    {
        get
        {
            // Conversion to local time happens before the comparison with today, so the day
            // boundary follows the local clock.
            var local = Entry.PlayedAt.ToLocalTime();
            // Entries from today show only the time; older ones also show day and month in de-DE
            // format.
            return local.Date == DateTime.Today
                ? local.ToString("HH:mm") + " Uhr"
                : local.ToString("dd.MM. HH:mm", CultureInfo.GetCultureInfo("de-DE")) + " Uhr";
        }
    }

    public string DisplayText => Entry.DisplayText;
}
