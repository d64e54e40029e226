/*
 * Mirrors the history service's entries into an observable list for binding and rebuilds the whole
 * list whenever the service reports a change. IsEmpty and Recent are recomputed on every rebuild,
 * so they always match Items. Commands copy one title or all titles, or clear the history through
 * the service.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraviVio.App.Services;
using BraviVio.Core.Services;

namespace BraviVio.App.ViewModels;

/// <summary>Titelverlauf – vorne ist der aktuelle Titel.</summary>
public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly HistoryService _history;

    public ObservableCollection<HistoryItem> Items { get; } = new();

    [ObservableProperty]
    private bool _isEmpty = true;

    public HistoryViewModel(HistoryService history)
    {
        _history = history;
        // Every change report goes through Ui.Post before Reload runs, and the constructor then
        // fills the list once itself.
        _history.Changed += (_, _) => Ui.Post(Reload);
        Reload();
    }

    private void Reload()
    {
        Items.Clear();
        foreach (var entry in _history.Entries)
            Items.Add(new HistoryItem(entry));
        IsEmpty = Items.Count == 0;
        // Recent has no backing field, so its change is raised here by hand.
        OnPropertyChanged(nameof(Recent));
    }

    /// <summary>Die letzten gespielten Titel für die Startseite.</summary>
    public System.Collections.Generic.IEnumerable<HistoryItem> Recent => Items.Take(5);

    [RelayCommand]
    private void Copy(HistoryItem? item)
    {
        if (item != null && Ui.CopyText(item.DisplayText))
            App.Services?.ShowInfo($"Kopiert: {item.DisplayText}", true);
    }

    [RelayCommand]
    private void CopyAll()
    {
        // Each line is the time, two spaces, then the title, in list order.
        var lines = Items.Select(i => $"{i.TimeText}  {i.DisplayText}");
        if (Ui.CopyText(string.Join(System.Environment.NewLine, lines)))
            App.Services?.ShowInfo("Titelverlauf in die Zwischenablage kopiert.", true);
    }

    /// <summary>
    /// Items is not touched here; it empties only once the service raises Changed.
    /// </summary>
    [RelayCommand]
    private void Clear() => _history.Clear();
}
