/*
 * Root view model of the main window. It holds the page view models, tracks the current page by
 * key and drives three dispatcher timers. The clock timer refreshes the German-formatted time and
 * date every second. The info timer hides the banner five seconds after ShowInfo. The request
 * timer refreshes the request status every sixty seconds, only while the Wishbox page is current.
 * Changing CurrentPage raises ShowBottomPlayer, starts or stops the request timer and triggers
 * reloads for some pages, while Navigate sends the external entry to the homepage without changing
 * the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraviVio.App.Services;
using BraviVio.Core.Config;
using BraviVio.Core.Util;

namespace BraviVio.App.ViewModels;

/// <summary>Navigationsprofil eines Menüpunkts.</summary>
public sealed class NavItem
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Icon { get; init; } = "";
    public bool IsExternal { get; init; }
}

/// <summary>Hauptfenster-ViewModel: Navigation, Fußleiste, Info-Banner.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// A fixed German culture keeps weekday and month names the same whatever the system culture
    /// is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Started in the constructor and never stopped in this class.
    /// </summary>
    private readonly DispatcherTimer _clock;

    /// <summary>
    /// Works as a one-shot: ShowInfo restarts it, and its first tick clears the banner and stops
    /// it.
    /// </summary>
    private readonly DispatcherTimer _infoTimer;

    /// <summary>
    /// Created stopped, and runs only while CurrentPage is Wishbox.
    /// </summary>
    private readonly DispatcherTimer _wishboxTimer;

    public AppConfig Config { get; }
    public PlayerViewModel Player { get; }
    public ScheduleViewModel Schedule { get; }
    public EventsViewModel Events { get; }
    public HistoryViewModel History { get; }
    public WishboxViewModel Wishbox { get; }
    public SettingsViewModel Settings { get; }
    public UpdateViewModel Update { get; }

    /// <summary>
    /// Holds a NavItem key. The initial value does not run OnCurrentPageChanged, so Start gets no
    /// schedule load and the request timer stays off until the first page change.
    /// </summary>
    [ObservableProperty]
    private string _currentPage = "Start";

    [ObservableProperty]
    private bool _isCompact;

    [ObservableProperty]
    private string _timeText = "";

    [ObservableProperty]
    private string _dateText = "";

    [ObservableProperty]
    private string? _infoText;

    [ObservableProperty]
    private bool _infoSuccess;

    [ObservableProperty]
    private string? _configWarning;

    public MainViewModel(AppConfig config, PlayerViewModel player, ScheduleViewModel schedule,
        EventsViewModel events, HistoryViewModel history, WishboxViewModel wishbox,
        SettingsViewModel settings, UpdateViewModel update)
    {
        Config = config;
        Player = player;
        Schedule = schedule;
        Events = events;
        History = history;
        Wishbox = wishbox;
        Settings = settings;
        Update = update;

        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => UpdateClock();
        // Runs once before Start so the texts are filled at once instead of staying empty for the
        // first second.
        UpdateClock();
        _clock.Start();

        _infoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _infoTimer.Tick += (_, _) =>
        {
            // Stopping after clearing means each banner shows once, for about five seconds.
            InfoText = null;
            _infoTimer.Stop();
        };

        // Wunsch-Status regelmäßig aktualisieren – ein früh freigewordener
        // IP-Schutz soll auch ohne Seitenwechsel in der Anzeige ankommen.
        _wishboxTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _wishboxTimer.Tick += (_, _) =>
        {
            // Skipped while a refresh is busy so requests do not pile up; the call is not awaited.
            if (!Wishbox.IsBusy) Wishbox.RefreshStatusAsync();
        };
    }

    /// <summary>Sendezeit und Datum oben rechts – wie am Senderplayer.</summary>
    private void UpdateClock()
    {
        var now = DateTime.Now;
        // For example, five past nine and seven seconds in the morning gives 09:05:07.
        TimeText = now.ToString("HH:mm:ss", De);
        // Gives the German weekday, the day without a leading zero, the full month name and the
        // year.
        DateText = now.ToString("dddd, d. MMMM yyyy", De);
    }

    /// <summary>Version ohne die vierte Ziffer des Builds.</summary>
    public string Version { get; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>Einheitlicher Copyright-Zeitraum: fester Start, Ende immer aktuell.</summary>
    public static string CopyrightYears =>
        DateTime.Now.Year <= 2026 ? "2026" : $"2026–{DateTime.Now.Year}";

    public string CopyrightText => $"© {CopyrightYears} Torveren · BraviVio";
    public string CopyrightLong => $"© {CopyrightYears} Torveren für BraviVio. Alle Rechte vorbehalten.";

    /// <summary>Name & Slogan in der Kopfzeile.</summary>
    public string StationName => Config.StationName;
    /// <summary>
    /// StationName and Slogan read Config on each access and raise no change notification.
    /// </summary>
    public string Slogan => Config.Slogan;

    /// <summary>Die Fußleiste mit dem großen Player (Symbolleiste + Metadaten, wie am Senderplayer)
    /// gehört zu Start & Player – die anderen Seiten bekommen ihre Höhe zurück.</summary>
    public bool ShowBottomPlayer => CurrentPage is not ("Start" or "Player");

    /// <summary>Hauptnavigation – Reihenfolge und Texte gerafft wie am Senderplayer.</summary>
    public IReadOnlyList<NavItem> NavItems { get; } = new List<NavItem>
    {
        new() { Key = "Start", Label = "Startseite", Icon = "Icon.Home" },
        new() { Key = "Player", Label = "Radioplayer", Icon = "Icon.Radio" },
        new() { Key = "Schedule", Label = "Sendeplan", Icon = "Icon.Calendar" },
        new() { Key = "History", Label = "Titelverlauf", Icon = "Icon.History" },
        new() { Key = "Wishbox", Label = "Wunschbox", Icon = "Icon.Heart" },
        new() { Key = "Events", Label = "Events", Icon = "Icon.Star" },
        new() { Key = "Homepage", Label = "Homepage", Icon = "Icon.Globe", IsExternal = true },
        new() { Key = "Social", Label = "Social Media", Icon = "Icon.Share" },
        new() { Key = "Settings", Label = "Einstellungen", Icon = "Icon.Settings" },
        new() { Key = "About", Label = "Info & Rechtliches", Icon = "Icon.Info" },
    };

    /// <summary>Beim Seitenwechsel Fußleiste, Wunsch-Status, Geräte und Sendeplan nachziehen.</summary>
    partial void OnCurrentPageChanged(string value)
    {
        // ShowBottomPlayer is computed from CurrentPage, so its change has to be raised here: for
        // example, switching to History makes it true and switching to Player makes it false.
        OnPropertyChanged(nameof(ShowBottomPlayer));
        // Opening Wishbox refreshes the status and starts the timer, and any other page stops it,
        // so no polling happens elsewhere.
        if (value == "Wishbox")
        {
            Wishbox.RefreshStatusAsync(); // beim Öffnen sofort, danach im Takt
            _wishboxTimer.Start();
        }
        else _wishboxTimer.Stop();
        // The device list is rebuilt on every visit to Settings.
        if (value == "Settings") Settings.RefreshDevices();
        // The schedule reloads on every visit to these three pages, and the task is discarded
        // rather than awaited.
        if (value is "Schedule" or "Start" or "Player") _ = Schedule.LoadAsync();
    }

    [RelayCommand]
    public void Navigate(string key)
    {
        // A null or empty key is ignored.
        if (string.IsNullOrEmpty(key)) return;
        // Keys not found in NavItems are still set as the current page, and only a matching
        // external item is diverted.
        var item = NavItems.FirstOrDefault(n => n.Key == key);
        if (item is { IsExternal: true })
        {
            // Any external item opens Config.HomepageUrl, whatever its key.
            OpenHomepage();
            // Raising CurrentPage without changing it makes bound navigation controls select the
            // current page again.
            OnPropertyChanged(nameof(CurrentPage)); // Navigation bleibt auf der aktuellen Seite
            return;
        }
        // Setting the key that is already current does nothing, because the generated setter
        // raises the change and runs the hook only when the value really changes.
        CurrentPage = key;
    }

    [RelayCommand]
    private void OpenHomepage() => Ui.OpenUrl(Config.HomepageUrl);

    /// <summary>
    /// Takes the URL from the command parameter, which may be null, and passes it straight to
    /// Ui.OpenUrl.
    /// </summary>
    [RelayCommand]
    private void OpenUrl(string? url) => Ui.OpenUrl(url);

    [RelayCommand]
    private void OpenSchedulePage() => Ui.OpenUrl(Config.SchedulePageUrl);

    [RelayCommand]
    private void OpenImprint() => Ui.OpenUrl(Config.ImprintUrl);

    [RelayCommand]
    private void OpenPrivacy() => Ui.OpenUrl(Config.PrivacyUrl);

    [RelayCommand]
    private void OpenLogFolder() => Ui.OpenFolder(AppPaths.LogDirectory);

    /// <summary>Info-Banner unten links.</summary>
    public void ShowInfo(string text, bool success)
    {
        InfoSuccess = success;
        InfoText = text;
        // Stopping before starting restarts the countdown, so a second message within five seconds
        // gets its own full five seconds.
        _infoTimer.Stop();
        _infoTimer.Start();
    }

    [RelayCommand]
    private void CloseInfo() => InfoText = null;

    [RelayCommand]
    private void CloseConfigWarning() => ConfigWarning = null;
}
