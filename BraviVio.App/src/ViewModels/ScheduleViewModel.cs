/*
 * Turns the data from ScheduleService into view state: a list of eight day items (today plus
 * seven) holding ShowItem wrappers, plus the current and next show with a progress value and
 * remaining-time text. StartAsync loads once and then starts two DispatcherTimers. One ticks every
 * 15 seconds and recomputes the show on air; the other reloads every ReloadInterval. LoadAsync
 * rebuilds the day list only when a content signature of the entries or the station date changes,
 * so unchanged reloads keep the existing items and the selection. UpdateCurrent raises
 * CurrentChanged on every pass and ShowChanged when the running show switches, and it starts an
 * extra reload at that switch.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraviVio.Core.Models;
using BraviVio.Core.Services;
using BraviVio.Core.Util;

namespace BraviVio.App.ViewModels;

public sealed class ShowItem
{
    public ShowItem(ScheduleEntry e) { Entry = e; }
    public ScheduleEntry Entry { get; }
    public string Title => Entry.Title;
    public string Description => Entry.Description;
    /// <summary>
    /// With no moderator name, auto-DJ entries show "Auto-DJ" and all other entries show a dash.
    /// </summary>
    public string Moderator => !string.IsNullOrWhiteSpace(Entry.Moderator) ? Entry.Moderator
        : Entry.IsAutoDj ? "Auto-DJ" : "–";
    public string ModeratorImage => Entry.ModeratorImageUrl;
    /// <summary>
    /// Falls back to the moderator image when the entry has no show image.
    /// </summary>
    public string ShowImage => Entry.ShowImageUrl ?? Entry.ModeratorImageUrl;
    public string TimeRange => Entry.TimeRange + " Uhr";
    public bool IsAutoDj => Entry.IsAutoDj;
    public string Badge => Entry.IsAutoDj ? "AUTO-DJ" : "LIVE";
    /// <summary>
    /// Plain settable state without change notification; UpdateCurrent overwrites it on every pass.
    /// </summary>
    public bool IsRunning { get; set; }
    public string DayText => Entry.Start.ToString("dddd, dd.MM.", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
}

/// <summary>Sendungen je Tag (kann leer sein – dann gibt's keine/aktuell fehlende Planung).</summary>
public sealed class ScheduleDayItem
{
    public string Label { get; init; } = "";
    public string DateText { get; init; } = "";
    public DateOnly Date { get; init; }
    public List<ShowItem> Shows { get; init; } = new();
    public bool IsEmpty => Shows.Count == 0;
}

public sealed partial class ScheduleViewModel : ObservableObject
{
    private readonly ScheduleService _service;
    private readonly DispatcherTimer _tick;
    private readonly DispatcherTimer _reload;
    private ScheduleData _data = new();
    private string _signature = "";

    public static readonly TimeSpan ReloadInterval = TimeSpan.FromMinutes(2);

    /// <summary>Feste Liste (heute + 7 Tage), damit der Sendeplan immer nutzbar bleibt.</summary>
    public ObservableCollection<ScheduleDayItem> Days { get; } = new();
    [ObservableProperty] private ScheduleDayItem? _selectedDay;
    [ObservableProperty] private ShowItem? _current;
    [ObservableProperty] private ShowItem? _next;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _sourceText = "Sendeplan wird geladen …";
    [ObservableProperty] private bool _apiConnected;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasData;

    public event Action<ScheduleEntry?>? CurrentChanged;

    public ScheduleViewModel(ScheduleService service)
    {
        _service = service;
        // DispatcherTimer ticks run on the dispatcher thread, so changes to Days and to bound
        // properties happen there.
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _tick.Tick += (_, _) => UpdateCurrent();
        _reload = new DispatcherTimer { Interval = ReloadInterval };
        // Reloads that overlap a running load return at once through the IsLoading guard in
        // LoadAsync.
        _reload.Tick += async (_, _) => await LoadAsync();
    }

    public async Task StartAsync()
    {
        await LoadAsync();
        _tick.Start();
        _reload.Start();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Guards against overlapping calls from the reload timer, the command and UpdateCurrent; a
        // second call returns immediately and does not wait for the running load.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            var data = await _service.LoadAsync();
            _data = data;
            ApiConnected = data.Source == DataSourceKind.Api;
            SourceText = data.Source switch
            {
                DataSourceKind.Api => $"Quelle: Sendeplan-API · aktualisiert {data.FetchedAt:HH:mm} Uhr",
                DataSourceKind.Website => $"Quelle: Sendeplan der Homepage · aktualisiert {data.FetchedAt:HH:mm} Uhr · Sendeplan-API noch nicht verbunden",
                DataSourceKind.Cache => $"Offline – zwischengespeicherter Sendeplan vom {data.FetchedAt:dd.MM. HH:mm} Uhr",
                _ => "Der Sendeplan ist zurzeit nicht verfügbar (keine Verbindung zum Server)."
            };

            var sig = Signature(data);
            // Rebuilds when the content changed, when the station date moved past the date the
            // list was built for (for example after midnight), or when nothing has been built yet;
            // otherwise the existing items stay bound.
            if (sig != _signature || _builtFor != StationTime.Today || Days.Count == 0)
            {
                _signature = sig;
                _builtFor = StationTime.Today;
                BuildDays();
            }
            UpdateCurrent();
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Joins every UI-visible field of each entry, one entry per line, so any visible change yields
    /// a different string.
    /// </summary>
    private static string Signature(ScheduleData d) =>
        string.Join("\n", d.Entries.Select(e => $"{e.Start:O}|{e.End:O}|{e.Title}|{e.Moderator}|{e.Description}|{e.ShowImageUrl}|{e.ModeratorImageUrl}|{e.IsAutoDj}"));

    private DateOnly _builtFor;

    private void BuildDays()
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        var today = StationTime.Today;
        // The selected date is kept across the rebuild. If that date has left the eight-day
        // window, selection falls back to the first day.
        var selected = SelectedDay?.Date;
        Days.Clear();
        foreach (var d in _data.Days(today, 8))
        {
            Days.Add(new ScheduleDayItem
            {
                Date = d.Date,
                Label = d.Date == today ? "Heute"
                      : d.Date == today.AddDays(1) ? "Morgen"
                      : d.Date.ToString("dddd", culture),
                DateText = d.Date.ToString("dd.MM.", culture),
                Shows = d.Entries.Select(e => new ShowItem(e)).ToList()
            });
        }
        HasData = Days.Any(d => !d.IsEmpty);
        SelectedDay = Days.FirstOrDefault(d => selected != null && d.Date == selected) ?? Days.FirstOrDefault();
    }

    /// <summary>
    /// The entry from the previous UpdateCurrent pass, used to detect a change of show.
    /// </summary>
    private ScheduleEntry? _lastCurrent;

    /// <summary>
    /// The last show seen on air, kept through passes without a show, so the show after a gap
    /// still counts as a change.
    /// </summary>
    private ScheduleEntry? _lastShow;

    private void UpdateCurrent()
    {
        var now = DateTimeOffset.Now;
        var cur = _data.Current(now);
        var next = _data.Next(now);

        foreach (var day in Days)
            foreach (var s in day.Shows)
                s.IsRunning = s.Entry.IsRunning(now);

        // Current is replaced only when start, title or moderator differ, so a tick with the same
        // show raises no property change.
        if (cur?.Start != Current?.Entry.Start || cur?.Title != Current?.Title || cur?.Moderator != Current?.Entry.Moderator)
        {
            Current = cur == null ? null : new ShowItem(cur) { IsRunning = true };
        }
        if (next?.Start != Next?.Entry.Start || next?.Title != Next?.Title || next?.Moderator != Next?.Entry.Moderator)
        {
            Next = next == null ? null : new ShowItem(next);
        }

        Progress = cur?.Progress(now) ?? 0;
        if (cur != null)
        {
            // Example: 1 h 25 min 40 s left gives "noch 1 Std. 25 Min."; 4 min 10 s gives "noch 5
            // Min." because minutes round up, and zero or negative time still shows 1 Min.
            var left = cur.End - now;
            ProgressText = left.TotalHours >= 1
                ? $"noch {(int)left.TotalHours} Std. {left.Minutes} Min."
                : $"noch {Math.Max(1, (int)Math.Ceiling(left.TotalMinutes))} Min.";
        }
        else ProgressText = "";

        // Until a show has been seen on air _lastShow is null, so the first pass fires no ShowChanged.
        if (cur != null && _lastShow != null)
        {
            if (cur.Start != _lastShow.Start || cur.Title != _lastShow.Title)
                ShowChanged?.Invoke(new ShowItem(cur));
        }
        // Auto-DJ-Titel / Moderator kommen nur mit dem Sendeplan → bei einer neuen Sendung nachladen
        // (auch nach einer Lücke ohne Sendung); der erste Durchlauf läuft in LoadAsync.
        if (cur?.Start != _lastCurrent?.Start && !IsLoading)
            _ = LoadAsync();
        // Assigned only after both comparisons, which need the previous pass's entry.
        _lastCurrent = cur;
        _lastShow = cur ?? _lastShow;
        CurrentChanged?.Invoke(cur);
    }

    public event Action<ShowItem>? ShowChanged;
}
