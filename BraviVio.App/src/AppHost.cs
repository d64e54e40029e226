/*
 * Builds and owns the whole running player: it loads configuration and settings, configures the
 * audio engine from the saved audio settings, and creates the view models, tray and main window.
 * Wire then connects tray clicks, player, schedule, event and update events, power and network
 * changes to notifications and UI actions. Start must run after construction: it shows the tray,
 * applies command-line arguments and starts playback and background loading. Exit, Restart and
 * Dispose share the _exiting flag so shutdown runs once and window-close handlers don't start a
 * second exit.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows;
using BraviVio.App.Services;
using BraviVio.App.ViewModels;
using BraviVio.App.Views;
using BraviVio.Core.Audio;
using BraviVio.Core.Config;
using BraviVio.Core.Logging;
using BraviVio.Core.Services;
using BraviVio.Core.Util;
using BraviVio.Windows;

namespace BraviVio.App;

/// <summary>
/// Zentrale Anwendungskomponente: haelt die Dienste, Fenster, Infobereich und
/// Leiste und verdrahtet alle Ereignisse. Single responsibility: Lebensdauer.
/// </summary>
public sealed class AppHost : IDisposable
{
    /// <summary>
    /// Raw command-line arguments, read in Start for "--seite=", "--minimized", "--autostart",
    /// "--show" and "--no-autoplay".
    /// </summary>
    private readonly string[] _args;
    private MiniPlayerWindow? _mini;
    private readonly WasapiOutputFactory _outputs;
    /// <summary>
    /// Filled by AppConfig.Load and later joined with spaces into Main.ConfigWarning in Start.
    /// </summary>
    private readonly List<string> _configWarnings = new();
    /// <summary>
    /// Set once shutdown begins; Exit returns early when it is set, and the mini player's Closed
    /// handler checks it so it neither saves nor exits again.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Makes HideToTray show its balloon only the first time in a session.
    /// </summary>
    private bool _trayHintShown;

    public AppConfig Config { get; }
    public SettingsStore Settings { get; }
    public RadioEngine Engine { get; }
    public MainViewModel Main { get; }
    public TrayService Tray { get; }
    public NotificationService Notifications { get; }
    public MainWindow Window { get; }
    public bool IsExiting => _exiting;
    /// <summary>
    /// Set only by Restart(true), so that Dispose skips Settings.Dispose.
    /// </summary>
    private bool _skipSave;

    public AppHost(string[] args)
    {
        _args = args;
        Config = AppConfig.Load(AppPaths.InstallDirectory, AppPaths.UserConfigFile, ref _configWarnings);

        Settings = new SettingsStore();
        ThemeService.Apply(Settings.Current.Design.Theme);
        _outputs = new WasapiOutputFactory();
        // The factory makes a new decoder on each call rather than sharing one instance.
        Engine = new RadioEngine(_outputs, () => new MfAacDecoder());
        // The engine gets buffer, reconnect, device and equalizer values from the saved audio
        // settings before any view model uses it.
        var a = Settings.Current.Audio;
        Engine.SetBuffer(a.BufferSeconds);
        Engine.AdaptiveBuffer = a.AdaptiveBuffer;
        Engine.AutoReconnect = a.AutoReconnect;
        Engine.SetDevice(a.DeviceId);
        Engine.Equalizer.SetGains(a.EqualizerGains);
        Engine.Equalizer.Enabled = a.EqualizerEnabled;

        // One HistoryService instance is shared by the player view model and the history view
        // model.
        var history = new HistoryService(Config);
        var player = new PlayerViewModel(Engine, Config, Settings, history, new CoverService(Config), new ShoutcastStatusClient(Config));
        Main = new MainViewModel(
            Config,
            player,
            new ScheduleViewModel(new ScheduleService(Config)),
            new EventsViewModel(new EventService(Config), Config),
            new HistoryViewModel(history),
            new WishboxViewModel(new WishboxService(Config)),
            new SettingsViewModel(Settings, Engine, Config),
            new UpdateViewModel(new UpdateService(Config, Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0), LoadPublicKey()), Settings));

        Tray = new TrayService();
        Notifications = new NotificationService(Tray);
        Window = new MainWindow { DataContext = Main };
        Wire();
    }

    // --- Verdrahtung ---
    private static string? LoadPublicKey()
    {
        try
        {
            // Returns null when the resource is missing or cannot be read; that null is passed on
            // to UpdateService.
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public-key.pem");
            return s == null ? null : new StreamReader(s).ReadToEnd();
        }
        catch { return null; }
    }

    private void Wire()
    {
        var p = Main.Player;
        // Tray clicks are not handled inline but queued through Ui.Post.
        Tray.PlayStopClicked += () => Ui.Post(p.TogglePlay);
        Tray.MuteClicked += () => Ui.Post(p.ToggleMute);
        Tray.OpenClicked += () => Ui.Post(ShowMainWindow);
        Tray.MiniPlayerClicked += () => Ui.Post(ToggleMiniPlayer);
        Tray.ExitClicked += () => Ui.Post(Exit);
        p.StateChangedForTray += () => Tray.Update(p.IsPlaying, p.IsMuted, p.HasTrack ? p.DisplayText : null);

        p.TrackChanged += t =>
        {
            // No popup when the track has no title, when track notifications are off, or when the
            // main window is visible, active and not minimized.
            if (t.NoTitle || !Settings.Current.Notifications.TrackChange || IsMainWindowActive) return;
            Notifications.Show(string.IsNullOrWhiteSpace(t.Artist) ? "BraviVio" : t.Artist,
                t.Title + (t.Album != null ? "\n" + t.Album : ""), t.CoverPath, "track");
        };
        p.ConnectionLost += msg =>
        {
            if (Settings.Current.Notifications.ConnectionLoss && !IsMainWindowActive)
                Notifications.Show("Verbindung unterbrochen", msg, null, "connection");
        };
        Main.Schedule.CurrentChanged += cur => p.UpdateShow(cur);
        Main.Schedule.ShowChanged += show =>
        {
            if (Settings.Current.Notifications.ShowChange)
                Notifications.Show("Jetzt: " + show.Title, $"{show.Badge} mit {show.Moderator} · {show.TimeRange}", null, "show");
        };
        Main.Events.NewEvent += ev =>
        {
            if (Settings.Current.Notifications.NewEvents)
                Notifications.Show("Neues Event: " + ev.Title, ev.DateText, null, "event");
        };
        Main.Update.UpdateFound += info =>
        {
            if (Settings.Current.Notifications.Updates)
                Notifications.Show("Update verf\u00fcgbar", "Version " + info.Version + " des BraviVio Players ist verf\u00fcgbar.", null, "update");
            // The update window always opens, even with update notifications off; it is owned by
            // the main window only while that window is visible.
            Ui.Post(() => new UpdateWindow { DataContext = Main.Update, Owner = Window.IsVisible ? Window : null }.Show());
        };

        // Energie und Netzwerk
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
        {
            Log.Info($"Energiestatus: {e.Mode}");
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                // After wake-up the engine is told to resume and the schedule is reloaded, because
                // the current show may have changed during sleep.
                Engine.OnSystemResume();
                Ui.Post(() => _ = Main.Schedule.LoadAsync());
            }
        };
        NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            Log.Info($"Netzwerk verf\u00fcgbar: {e.IsAvailable}");
            if (e.IsAvailable)
            {
                // When the network returns, schedule and events reload as well; losing it only
                // shows an info banner and leaves the engine alone.
                Engine.NotifyNetworkAvailable();
                Ui.Post(() => { _ = Main.Schedule.LoadAsync(); _ = Main.Events.LoadAsync(); });
            }
            else Ui.Post(() => ShowInfo("Keine Internetverbindung. Die Wiedergabe wird fortgesetzt, sobald das Netzwerk wieder verfügbar ist.", false));
        };

        ThemeService.ThemeChanged += ApplyVisualSettings;
    }

    /// <summary>Start: Infobereich, Hauptfenster, Wiedergabe starten.</summary>
    public void Start()
    {
        var gen = Settings.Current.General;

        // Infobereich zuerst, damit bei einem Fehler noch der Taskleisten-Fallback geht
        Tray.Show();
        Tray.Update(false, Main.Player.IsMuted, null);

        if (_configWarnings.Count > 0) Main.ConfigWarning = string.Join(" ", _configWarnings);
        // A corrupt settings file replaces any config warnings set just above, so only this
        // message is shown.
        if (Settings.WasCorrupt)
            Main.ConfigWarning = "Die Einstellungsdatei war besch\u00e4digt und wurde durch Standardwerte ersetzt." +
                (Settings.CorruptBackupPath != null ? " Sicherung: " + Settings.CorruptBackupPath : "");

        // Autostart-Zustand angleichen
        if (Settings.IsFirstRun && Autostart.IsEnabled()) gen.StartWithWindows = true;
        // Brings the autostart registration in line with the setting; on first run an existing
        // registration switches the setting on first. An unknown process path is passed as an
        // empty string.
        if (gen.StartWithWindows != Autostart.IsEnabled())
            Autostart.Set(gen.StartWithWindows, Environment.ProcessPath ?? "");

        // Navigation per Argument
        var pick = _args.FirstOrDefault(a => a.StartsWith("--seite="));
        // Strips the 8-character "--seite=" prefix, e.g. "--seite=history" gives "history", which
        // is matched against each nav item's key or label ignoring case.
        var page = pick?[8..];
        if (page != null)
        {
            var item = Main.NavItems.FirstOrDefault(n => n.Key.Equals(page, StringComparison.OrdinalIgnoreCase) || n.Label.Equals(page, StringComparison.OrdinalIgnoreCase));
            if (item != null) Main.CurrentPage = item.Key;
        }

        // Starts hidden with "--minimized", or with StartMinimized unless "--show" is given;
        // "--autostart" with StartMinimized still hides even together with "--show".
        bool hidden = _args.Contains("--minimized") || (_args.Contains("--autostart") && gen.StartMinimized) || (gen.StartMinimized && !_args.Contains("--show"));
        if (hidden)
            Log.Info("Start im Infobereich (minimiert).");
        else if (Settings.Current.Windows.MiniPlayerOpen)
            ToggleMiniPlayer();
        else ShowMainWindow();

        if (gen.AutoPlayOnStart && !_args.Contains("--no-autoplay"))
            Main.Player.Play();

        // Marks the first run as done, so the autostart adoption above only ever happens on first
        // start.
        gen.FirstRunCompleted = true;
        Settings.RequestSave();

        // Daten nachladen, Status und Updates im Hintergrund
        Ui.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Func<Task>(async () =>
        {
            // Schedule, events, player and wishbox initialise in parallel; the update check waits
            // for all of them and then another 20 seconds.
            await Task.WhenAll(Main.Schedule.StartAsync(), Main.Events.StartAsync(), Main.Player.InitializeAsync(), Main.Wishbox.RefreshStatusAsync());
            if (Settings.Current.General.AutoCheckUpdates)
            {
                await Task.Delay(TimeSpan.FromSeconds(20));
                await Main.Update.CheckInternalAsync(manual: false);
            }
        }));
    }

    // --- Fenster ---
    public bool IsMainWindowActive => Window.IsVisible && Window.IsActive && Window.WindowState != WindowState.Minimized;

    public void ShowMainWindow()
    {
        // A minimized window is restored to maximized or normal, following the saved MainMaximized
        // value.
        if (!Window.IsVisible) Window.Show();
        if (Window.WindowState == WindowState.Minimized)
            Window.WindowState = Settings.Current.Windows.MainMaximized ? WindowState.Maximized : WindowState.Normal;
        Window.Activate();
        // Switching Topmost on and off again brings the window in front of other applications
        // without keeping it on top.
        Window.Topmost = true; Window.Topmost = false;     // Fenster nach vorn holen
        Window.Focus();
        // Opening the main window always closes the mini player; its Closed handler then sees the
        // visible main window and neither hides to tray nor exits.
        _mini?.Close();
    }

    public void HideToTray()
    {
        Window.Hide();
        if (!_trayHintShown)
        {
            _trayHintShown = true;
            Tray.ShowBalloon("BraviVio läuft weiter", "Der Player ist jetzt im Infobereich. Rechtsklick auf das Symbol für das Menü.");
        }
    }

    public void ToggleMiniPlayer()
    {
        // Calling this while the mini player is visible switches back to the main window instead
        // of opening a second mini player.
        if (_mini is { IsVisible: true }) { ShowMainWindow(); return; }
        _mini = new MiniPlayerWindow { DataContext = Main.Player };
        _mini.Closed += (_, _) =>
        {
            _mini = null;
            if (_exiting) return;
            Settings.Current.Windows.MiniPlayerOpen = false;
            Settings.RequestSave();
            // With both windows closed, the app goes to the tray or exits, depending on
            // CloseToTray.
            if (!Window.IsVisible)
            {
                if (Settings.Current.General.CloseToTray) HideToTray();
                else Exit();
            }
        };
        _mini.Show();
        _mini.Activate();
        // Bounds are saved before hiding, so the main window can come back in the same position.
        if (Window.IsVisible) { Window.SaveBounds(); Window.Hide(); }
        Settings.Current.Windows.MiniPlayerOpen = true;
        Settings.RequestSave();
    }

    public void ShowInfo(string text, bool success = false)
        => Ui.Post(() => Main.ShowInfo(text, success));

    public bool Confirm(string text)
        => DialogWindow.Ask(text, Window.IsVisible ? Window : null);

    public void ApplyVisualSettings()
    {
        Window.ApplyVisualSettings(Settings.Current.Design);
    }

    // --- Beenden ---
    public void Exit()
    {
        // Guards against repeated calls, for example from both the tray menu and the mini player's
        // Closed handler.
        if (_exiting) return;
        _exiting = true;
        Log.Info("Programm wird beendet.");
        Window.SaveBounds();
        _mini?.Close();
        Settings.SaveNow();
        // Wiedergabe kurz ausklingen, dann beenden (bis zu 1 s)
        Task.WhenAny(Engine.StopAsync(), Task.Delay(1000)).ContinueWith(_ =>
            Ui.Post(() => System.Windows.Application.Current.Shutdown()));
    }

    public void Restart(bool skipSave)
    {
        // The new process gets "--show", which overrides StartMinimized in Start unless the user
        // setting also combines it with "--autostart" or "--minimized".
        try { Process.Start(Environment.ProcessPath!, "--show --restart"); } catch { }
        // With skipSave the regular Exit is bypassed: no bounds or settings are saved, the engine
        // is disposed at once and Dispose leaves Settings untouched.
        if (skipSave) { _exiting = true; _skipSave = true; Engine.Dispose(); System.Windows.Application.Current.Shutdown(); return; }
        Exit();
    }

    public void Dispose()
    {
        if (!_skipSave) Settings.Dispose();
        Engine.Dispose();
        Tray.Dispose();
        _outputs.Dispose();
    }
}
