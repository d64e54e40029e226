/*
 * Loads events from the event service into item view models and drives three timers: a per-second
 * countdown, an eight-second banner rotation and a fifteen-minute reload. StartAsync must be
 * called once to run the first load and start the timers. Ids of events already seen persist in a
 * local JSON file, so new-event notices work across restarts.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraviVio.App.Services;
using BraviVio.Core.Config;
using BraviVio.Core.Models;
using BraviVio.Core.Util;

namespace BraviVio.App.ViewModels;

/// <summary>Eine einzelne Veranstaltung.</summary>
public sealed partial class EventItemViewModel : ObservableObject
{
    public EventItemViewModel(EventItem e)
    {
        Event = e;
    }

    public EventItem Event { get; }
    public string Title => Event.Title;
    public string Description => Event.Description;
    public string Banner => Event.BannerUrl;
    public string DateText => BraviVio.Core.Services.EventService.DateText(Event);

    /// <summary>
    /// Countdown stays empty until the first Tick; the events view model ticks every item after
    /// each load and then every second.
    /// </summary>
    public void Tick(DateTimeOffset now) => Countdown = BraviVio.Core.Services.EventService.Countdown(Event, now);

    [ObservableProperty]
    private string _countdown = "";
}

/// <summary>Veranstaltungen: Banner-Karussell + Liste.</summary>
public sealed partial class EventsViewModel : ObservableObject
{
    /// <summary>
    /// Holds the ids of events already seen; an empty list there is treated as the first run.
    /// </summary>
    private readonly string _knownFile = Path.Combine(AppPaths.LocalData, "known-events.json");
    private readonly BraviVio.Core.Services.EventService _service;
    private readonly AppConfig _config;
    private readonly System.Windows.Threading.DispatcherTimer _tick, _rotate, _reload;

    /// <summary>Neue, noch ungesehene Veranstaltung erkannt (für Hinweis).</summary>
    public event Action<EventItemViewModel?>? NewEvent;

    public EventsViewModel(BraviVio.Core.Services.EventService service, AppConfig config)
    {
        _service = service;
        _config = config;

        _tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) =>
        {
            var now = DateTimeOffset.Now;
            foreach (var ev in Events)
            {
                ev.Tick(now);
            }
        };
        _rotate = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _rotate.Tick += (_, _) => NextBanner();
        _reload = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        _reload.Tick += async (_, _) => await LoadAsync();
    }

    public ObservableCollection<EventItemViewModel> Events { get; } = new();

    [ObservableProperty]
    private EventItemViewModel? _current;

    [ObservableProperty]
    private int _currentIndex;

    [ObservableProperty]
    private bool _connected;

    [ObservableProperty]
    private string _statusText = "Veranstaltungen werden geladen …";

    [ObservableProperty]
    private bool _hasEvents;

    public async Task StartAsync()
    {
        await LoadAsync();
        _tick.Start();
        _rotate.Start();
        _reload.Start();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        var r = await _service.LoadAsync();
        // Cached results count as disconnected, so new-event detection only runs on live data.
        Connected = r.Connected && !r.FromCache;
        Events.Clear();
        foreach (var e in r.Events)
        {
            Events.Add(new EventItemViewModel(e));
        }
        // The items were just rebuilt, so they are ticked at once to avoid an empty countdown
        // until the next timer tick.
        var now = DateTimeOffset.Now;
        foreach (var ev in Events)
        {
            ev.Tick(now);
        }
        HasEvents = Events.Count > 0;
        CurrentIndex = 0;
        Current = Events.FirstOrDefault();

        // With no error the text is empty, or a notice when no events exist; with an error it is
        // the offline notice for cached results, otherwise the error text itself.
        StatusText = r.Error is null
            ? (Events.Count == 0 ? "Zurzeit sind keine Veranstaltungen geplant." : "")
            : (r.FromCache ? "Offline – zwischengespeicherte Veranstaltungen." : r.Error);

        if (Connected)
        {
            DetectNew(r.Events);
        }
    }

    private void DetectNew(List<EventItem> events)
    {
        var known = new HashSet<string>(JsonFile.Load(_knownFile, () => new List<string>()).Value);
        // On the first run all current events are recorded silently, so the user is not flooded
        // with notices.
        bool firstRun = known.Count == 0;
        foreach (var e in events.Where(e => !known.Contains(e.Id)))
        {
            known.Add(e.Id);
            if (!firstRun)
            {
                NewEvent?.Invoke(new EventItemViewModel(e));
            }
        }
        // The set is saved even when nothing changed, and ids of events that disappeared are never
        // removed.
        JsonFile.TrySave(_knownFile, known.ToList());
    }

    [RelayCommand]
    private void NextBanner()
    {
        if (Events.Count < 2)
        {
            return;
        }
        // Wraps around: with 3 events, index 2 advances to 0.
        CurrentIndex = (CurrentIndex + 1) % Events.Count;
        Current = Events[CurrentIndex];
    }

    [RelayCommand]
    private void PreviousBanner()
    {
        if (Events.Count < 2)
        {
            return;
        }
        // Adding Count keeps the operand non-negative: with 3 events, index 0 goes to (0 - 1 + 3)
        // % 3 = 2.
        CurrentIndex = (CurrentIndex - 1 + Events.Count) % Events.Count;
        Current = Events[CurrentIndex];
    }

    [RelayCommand]
    private void OpenEvent(EventItemViewModel? e)
    {
        var item = e ?? Current;
        // Falls back to the general events page when there is neither a parameter nor a current
        // banner, or when its link is null.
        Ui.OpenUrl(item?.Event.Link ?? _config.EventsPageUrl);
    }

    [RelayCommand]
    private void OpenEventsPage() => Ui.OpenUrl(_config.EventsPageUrl);
}
