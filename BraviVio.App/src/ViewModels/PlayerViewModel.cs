/*
 * Turns the radio engine's events, server polling and user input into bindable player state for
 * the view. Engine events are wrapped in Services.Ui.Post before they touch any property. Stream
 * metadata and the server status poll both feed SetTrack. SetTrack drops repeats by their parsed
 * key, records history and starts a cover lookup that can be cancelled; its result raises
 * TrackChanged. A render-priority timer animates the level and peak meters while playing and while
 * the bars still fall, then stops itself. Volume and mute go straight to the engine and are saved
 * through the settings store.
 */
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraviVio.App.Controls;
using BraviVio.Core.Audio;
using BraviVio.Core.Config;
using BraviVio.Core.Logging;
using BraviVio.Core.Metadata;
using BraviVio.Core.Models;
using BraviVio.Core.Services;

namespace BraviVio.App.ViewModels;

/// <summary>
/// Player-Darstellung: Zustand, Titel, Cover, Pegel und Bedienung.
/// </summary>
public sealed partial class PlayerViewModel : ObservableObject
{
    private readonly RadioEngine _engine;
    private readonly AppConfig _config;
    private readonly SettingsStore _settings;
    private readonly HistoryService _history;
    private readonly CoverService _covers;
    private readonly ShoutcastStatusClient _status;

    private readonly DispatcherTimer _meterTimer;   // 30 Hz – nur aktiv, solange etwas passiert
    private readonly DispatcherTimer _statusTimer;  // Hörerzahl/aktueller Titel
    /// <summary>
    /// Timestamp of the previous meter tick, used to compute the real elapsed time per tick rather
    /// than assuming the nominal interval.
    /// </summary>
    private DateTime _lastMeterTick = DateTime.UtcNow;
    /// <summary>
    /// Time of the last fresh peak per channel; they start at the default DateTime, so the first
    /// hold counts as already expired.
    /// </summary>
    private DateTime _peakHoldL, _peakHoldR;
    /// <summary>
    /// One source per SetTrack call; cancelling it keeps a slower lookup for an older track from
    /// overwriting the cover of a newer one.
    /// </summary>
    private CancellationTokenSource? _coverCts;

    [ObservableProperty] private PlayerState _state = PlayerState.Stopped;
    [ObservableProperty] private string _stateText = "Gestoppt";
    [ObservableProperty] private ConnectionLevel _connection = ConnectionLevel.Off;
    [ObservableProperty] private string? _problem;

    [ObservableProperty] private string _artist = "";
    [ObservableProperty] private string _title = "BraviVio";
    [ObservableProperty] private string? _album;
    [ObservableProperty] private ImageSource? _cover;
    [ObservableProperty] private string? _coverPath;
    [ObservableProperty] private bool _hasTrack;
    [ObservableProperty] private string _trackHint = "Drücke Play, um BraviVio zu hören.";

    /// <summary>Kompakte Stream-Zeile (z. B. "128 kbit/s · MP3") – nur noch für Diagnose/Tooltip.</summary>
    [ObservableProperty] private string _formatText = "–";
    [ObservableProperty] private string _bitrateText = "–";
    [ObservableProperty] private string _stationName = "";
    /// <summary>Standardgerät – für Diagnose/Tooltip.</summary>
    [ObservableProperty] private string _deviceName = "Windows-Standardgerät";
    [ObservableProperty] private string _bufferText = "–";

    /// <summary>
    /// -1 means the listener count is not known yet.
    /// </summary>
    [ObservableProperty] private int _listeners = -1;
    /// <summary>"188" – oder "–", solange unbekannt. Eigene Eigenschaft statt Konverter:
    /// in XAML ohne Konverter wird ein -1 zu "-1".</summary>
    public string ListenersText => Listeners < 0 ? "–" : Listeners.ToString();

    // Level & Peaks als 0–1 – Audition-artig: echter RMS + hörbare Hold-Marken.
    [ObservableProperty] private double _levelLeft, _levelRight;
    [ObservableProperty] private double _peakLeft, _peakRight;

    [ObservableProperty] private bool _isLive;
    [ObservableProperty] private bool _isAutoDj;
    [ObservableProperty] private string _liveText = "";

    // ------------------------------------------------------------------ Bedienung

    public bool IsPlaying => State is not (PlayerState.Stopped or PlayerState.Stopping or PlayerState.Error);

    public string PlayButtonTip => IsPlaying ? "Radio stoppen (Leertaste)" : "Radio starten (Leertaste)";

    /// <summary>
    /// Example: Artist "X", Title "Y" gives "X – Y"; with a blank artist only the title shows;
    /// without a track the station name shows.
    /// </summary>
    public string DisplayText => !HasTrack ? "BraviVio"
        : string.IsNullOrWhiteSpace(Artist) ? Title : $"{Artist} – {Title}";

    /// <summary>
    /// DisplayText and ListenersText are computed, so changes to their inputs must raise their
    /// notifications by hand.
    /// </summary>
    partial void OnArtistChanged(string value) => OnPropertyChanged(nameof(DisplayText));
    partial void OnTitleChanged(string value) => OnPropertyChanged(nameof(DisplayText));
    partial void OnHasTrackChanged(bool value) => OnPropertyChanged(nameof(DisplayText));
    partial void OnListenersChanged(int value) => OnPropertyChanged(nameof(ListenersText));

    private int _volume;
    public int Volume
    {
        get => _volume;
        set
        {
            // Clamping makes VolumeUp at 98 land on 100 and VolumeDown at 3 land on 0.
            value = Math.Clamp(value, 0, 100);
            // SetProperty returns false when the value is unchanged, which skips the engine call
            // and the save.
            if (!SetProperty(ref _volume, value)) return;
            // Turning the volume up above zero ends mute; that setter already updates the engine,
            // and the next line applies the new level again.
            if (value > 0 && IsMuted) IsMuted = false;
            _engine.SetVolume(value, IsMuted);
            _settings.Current.Audio.Volume = value;
            // Volume and mute are stored on the current settings object and saving is requested
            // after each change.
            _settings.RequestSave();
            OnPropertyChanged(nameof(VolumeText));
        }
    }

    public string VolumeText => IsMuted ? "Stumm" : $"{Volume} %";

    private bool _isMuted;
    public bool IsMuted
    {
        get => _isMuted;
        set
        {
            // Unchanged mute state does nothing.
            if (!SetProperty(ref _isMuted, value)) return;
            _engine.SetVolume(Volume, value);
            _settings.Current.Audio.IsMuted = value;
            _settings.RequestSave();
            OnPropertyChanged(nameof(VolumeText));
            // Mute is shown in the tray, so the tray is told to refresh.
            StateChangedForTray?.Invoke();
        }
    }

    public event Action? StateChangedForTray;   // Tray-Menü/Tooltip nachziehen

    /// <summary>Neuer Titel, ggf. mit Album/Cover angereichert.</summary>
    public event Action<TrackInfo>? TrackChanged;

    /// <summary>Erste Problemmeldung einer Verbindung – für Reconnect-Toasts im Shell.</summary>
    public event Action<string>? ConnectionLost;

    [RelayCommand] public void TogglePlay()
    {
        if (IsPlaying) Stop(); else Play();
    }

    public void Play()
    {
        try
        {
            // The primary stream URL comes first and the configured fallbacks follow, passed to
            // the engine in that order.
            var urls = new List<string> { _config.StreamUrl };
            urls.AddRange(_config.FallbackStreamUrls);
            _engine.Play(urls);
        }
        catch (Exception ex)
        {
            // Only exceptions thrown while starting land here; later connection trouble arrives as
            // StatusMessage events.
            Log.Error("Wiedergabe konnte nicht gestartet werden.", ex);
            Problem = "Die Wiedergabe konnte nicht gestartet werden. Details stehen im Fehlerprotokoll.";
        }
    }

    /// <summary>
    /// The returned task is discarded; the resulting state changes come back through the engine's
    /// StateChanged event.
    /// </summary>
    public void Stop() => _engine.StopAsync();

    [RelayCommand] public void ToggleMute() => IsMuted = !IsMuted;
    /// <summary>
    /// Steps of 5; the Volume setter clamps to 0–100.
    /// </summary>
    [RelayCommand] private void VolumeUp() => Volume += 5;
    [RelayCommand] private void VolumeDown() => Volume -= 5;

    [RelayCommand]
    private void CopyTitle()
    {
        // Without a track DisplayText is only the station name, so there is nothing to copy.
        if (!HasTrack) return;
        if (Services.Ui.CopyText(DisplayText)) App.Services?.ShowInfo("Kopiert: " + DisplayText, true);
    }

    // ------------------------------------------------------------------ Engine

    public PlayerViewModel(RadioEngine engine, AppConfig config, SettingsStore settings,
                           HistoryService history, CoverService covers, ShoutcastStatusClient status)
    {
        _engine = engine;
        _config = config;
        _settings = settings;
        _history = history;
        _covers = covers;
        _status = status;

        var a = settings.Current.Audio;
        // Start volume is either the fixed setting or the last saved level; the backing fields are
        // set directly so that no save and no notifications are triggered during construction.
        _volume = a.StartVolumeMode == StartVolumeMode.Fixed ? a.FixedStartVolume : a.Volume;
        _isMuted = a.IsMuted;
        _engine.SetVolume(_volume, _isMuted);

        // Every engine event is posted to the UI dispatcher before any bound property is changed.
        _engine.StateChanged += s => Services.Ui.Post(() => OnEngineStateChanged(s));
        _engine.MetadataReceived += t => Services.Ui.Post(() => SetTrack(t, fromStream: true));
        _engine.StreamInfoChanged += i => Services.Ui.Post(() => OnStreamInfo(i));
        _engine.StatusMessage += (m, problem) => Services.Ui.Post(() => OnStatusMessage(m, problem));

        // Created here but not started; OnEngineStateChanged or ResetLevels starts it.
        _meterTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        _meterTimer.Tick += (_, _) => TickMeter();

        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // Runs for the whole lifetime, playing or not; PollServerStatusAsync catches its own
        // exceptions, so nothing escapes the async handler.
        _statusTimer.Tick += async (_, _) => await PollServerStatusAsync();
        _statusTimer.Start();

        Cover = RemoteImage.Fallback;
    }

    private void OnEngineStateChanged(PlayerState s)
    {
        // IsPlaying is derived from State and is notified at the end of this method.
        State = s;
        StateText = s switch
        {
            PlayerState.Stopped => "Gestoppt",
            PlayerState.Connecting => "Verbinde …",
            PlayerState.Buffering => "Puffere …",
            PlayerState.Playing => "Läuft",
            PlayerState.Reconnecting => "Verbindung wird wiederhergestellt …",
            PlayerState.Stopping => "Stoppe …",
            PlayerState.Error => "Fehler",
            _ => s.ToString()
        };

        // While connecting or buffering, an earlier status message that is still set keeps the dot
        // at Problem instead of Connecting.
        Connection = s switch
        {
            PlayerState.Playing => ConnectionLevel.Ok,
            PlayerState.Buffering or PlayerState.Connecting => Problem is null ? ConnectionLevel.Connecting : ConnectionLevel.Problem,
            PlayerState.Reconnecting or PlayerState.Error => ConnectionLevel.Problem,
            _ => ConnectionLevel.Off
        };
        // A stream that plays clears any earlier problem message.
        if (s == PlayerState.Playing) Problem = null;
        if (s == PlayerState.Stopped)
        {
            // Ein Problem gehört zur Verbindung, die gerade ging – nicht an einen
            // Stopp festgenagelt bleiben.
            Problem = null;
            ResetLevels();
            FormatText = "–"; BitrateText = "–"; BufferText = "–";
        }

        // Playing always restarts the meter timer if it had stopped itself.
        if (IsPlaying && !_meterTimer.IsEnabled) _meterTimer.Start();

        OnPropertyChanged(nameof(IsPlaying));
        OnPropertyChanged(nameof(PlayButtonTip));
        StateChangedForTray?.Invoke();
    }

    private void OnStreamInfo(StreamInfo i)
    {
        FormatText = i.FormatText;
        BitrateText = i.BitrateText;
        StationName = i.StationName;
    }

    private void OnStatusMessage(string message, bool problem)
    {
        // The previous Problem decides whether this is the first problem of a connection.
        var earlier = Problem;   // vor Überschreiben merken
        Problem = message;
        if (problem && message is not null)
        {
            Connection = ConnectionLevel.Problem;
            // Only the first problem raises ConnectionLost; later messages just replace the text
            // until Playing or Stopped clears Problem.
            if (earlier is null) ConnectionLost?.Invoke(message);   // nur der erste – Toast nicht fluten
        }
    }

    // ------------------------------------------------------------------ Titel / Cover

    public void SetTrack(string? raw, bool fromStream)
    {
        // Empty or unparsable titles are ignored and the current track stays.
        var t = TrackTitleParser.Parse(raw);
        if (t.IsEmpty) return;
        // The current track's key is rebuilt by parsing "Artist - Title" again, so the same song
        // reported by the stream and by the server poll compares equal and is not added twice.
        var currentKey = TrackTitleParser.Parse(HasTrack ? Artist + " - " + Title : "").Key;
        if (HasTrack && t.Key == currentKey) return;

        Artist = t.Artist;
        Title = t.Title;
        Album = null;
        CoverPath = null;
        Cover = RemoteImage.Fallback;
        HasTrack = true;
        TrackHint = fromStream ? "" : "Läuft gerade bei BraviVio";
        OnPropertyChanged(nameof(DisplayText));
        _history.Add(t);
        StateChangedForTray?.Invoke();

        // Any lookup still running for the previous track is cancelled before the new one starts.
        _coverCts?.Cancel();
        _coverCts = new CancellationTokenSource();
        // Fire-and-forget; the result arrives through properties and the TrackChanged event.
        _ = EnrichAndNotifyAsync(t, _coverCts.Token);
    }

    private async Task EnrichAndNotifyAsync(TrackInfo t, CancellationToken ct)
    {
        var enriched = t;
        if (_settings.Current.General.OnlineCoverLookup)
        {
            try
            {
                var task = _covers.EnrichAsync(t, ct);
                // The lookup gets at most 5 seconds; on timeout the plain track is used, and the
                // lookup task itself keeps running until it finishes or is cancelled.
                if (await Task.WhenAny(task, Task.Delay(5000, ct)) == task)   // nie länger warten
                    enriched = await task;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { Log.Debug("Cover: " + ex.Message); }
        }
        // A newer SetTrack has taken over, so this result must not touch the display.
        if (ct.IsCancellationRequested) return;

        // Only a lookup that found something replaces the fallback cover and updates the history
        // entry.
        if (enriched.Album is not null || enriched.CoverPath is not null)
        {
            Album = enriched.Album;
            CoverPath = enriched.CoverPath;
            if (enriched.CoverPath is not null)
                Cover = RemoteImage.Load(enriched.CoverPath, 600) ?? RemoteImage.Fallback;
            _history.UpdateDetails(enriched);
        }
        TrackChanged?.Invoke(enriched);   // immer: auch ohne Album muss in den Verlauf
    }

    // ------------------------------------------------------------------ Server

    private async Task PollServerStatusAsync()
    {
        try
        {
            // A null status is treated as no data, and the previous listener count is kept.
            var s = await _status.GetStatusAsync();
            // The status call can return null.
            if (s is null) return;
            Listeners = s.Listeners;
            // Nur übernehmen, wenn der Stream selbst nichts Genaueres meldet.
            if (!IsPlaying && s.SongTitle is not null) SetTrack(s.SongTitle, fromStream: false);
        }
        catch (Exception ex)
        {
            Log.Debug("Statusabfrage: " + ex.Message);
        }
    }

    /// <summary>Server-Verlauf einmal beim Start holen – frühe Songs gehen ohne ihn verloren.</summary>
    public async Task InitializeAsync()
    {
        // Listener count and, while stopped, the current title are set before the history merge.
        await PollServerStatusAsync();
        try
        {
            // Errors from the played list are swallowed; the local history is then used as it is.
            var played = await _status.GetPlayedAsync();
            if (played.Count > 0) _history.MergeServerHistory(played);
        }
        catch { }
    }

    public void UpdateShow(ScheduleEntry? current)
    {
        // No schedule entry clears both badges.
        if (current is null) { IsLive = IsAutoDj = false; LiveText = ""; return; }
        IsAutoDj = current.IsAutoDj;
        IsLive = !current.IsAutoDj;
        LiveText = current.IsAutoDj ? "AUTO-DJ" : "LIVE";
    }

    // ------------------------------------------------------------------ Meter

    public void RefreshDeviceName(string? name)
        => DeviceName = string.IsNullOrWhiteSpace(name) ? "Windows-Standardgerät" : name!;

    private void TickMeter()
    {
        // Maps the level in dB onto 0–1 over a 48 dB range: -48 dB or below gives 0, 0 dB gives 1,
        // and -12 dB gives 0.75.
        static double ToScale(float v) => Math.Clamp((LevelMeter.Levels.ToDb(v) + 48f) / 48d, 0, 1);   // 48 dB Range
        var now = DateTime.UtcNow;
        // Limited to 5–200 ms, so after a long gap such as a restart of the timer the bars fall at
        // most 0.1 in a single tick.
        var dt = Math.Clamp((now - _lastMeterTick).TotalSeconds, 0.005, 0.2);  // dt, nicht 1/30 – der Timer driftet
        _lastMeterTick = now;

        // Values are read only while playing; otherwise every target is 0, so bars and marks fall
        // to zero.
        var raw = _engine.Meter.Take();
        // RMS is multiplied by √2 so that a sine's RMS lands on the same scale as its peak.
        var l = IsPlaying ? ToScale(raw.RmsLeft * 1.4142f)  : 0;   // RMS (Peak ≈ RMS·√2 bei Sinus)
        var r = IsPlaying ? ToScale(raw.RmsRight * 1.4142f)  : 0;
        var pl = IsPlaying ? ToScale(raw.PeakLeft)  : 0;
        var pr = IsPlaying ? ToScale(raw.PeakRight) : 0;

        // --- Balkenhöhe: instant Attack, weicher linearer Fall (2 s von voll auf null),
        //     damit das Meter nicht springt. ---
        const double FallPerSecond = 0.5;
        // At 0.5 per second and a 33 ms tick the bar falls by about 0.0165 per tick.
        var step = FallPerSecond * dt;
        // A higher level sets the bar at once; a lower one lets it fall by step, but never below
        // the new level.
        LevelLeft  = l  > LevelLeft  ? l  : Math.Max(l,  LevelLeft  - step);
        LevelRight = r  > LevelRight ? r  : Math.Max(r,  LevelRight - step);

        // --- Peak-Hold: frischer Peak setzt Marke und Haltezeit; nach 1,2 s fällt die Marke
        //     langsam, aber nie unter den gemessenen Peak oder den Balken. ---
        if (pl >= PeakLeft) { PeakLeft = pl; _peakHoldL = now; }
        else if ((now - _peakHoldL).TotalSeconds > 1.2)
            PeakLeft = Math.Max(Math.Max(pl, LevelLeft), PeakLeft - 0.6 * dt);
        // The mark is held for 1.2 s after a fresh peak, then falls by 0.6 per second, but never
        // below the current peak or the bar.
        if (pr >= PeakRight) { PeakRight = pr; _peakHoldR = now; }
        else if ((now - _peakHoldR).TotalSeconds > 1.2)
            PeakRight = Math.Max(Math.Max(pr, LevelRight), PeakRight - 0.6 * dt);

        // The buffer text and the device name are refreshed only once per whole second, not on
        // every tick.
        if ((int)(now.Ticks / TimeSpan.TicksPerSecond) != _lastBufferSecond)
        {
            _lastBufferSecond = (int)(now.Ticks / TimeSpan.TicksPerSecond);
            BufferText = IsPlaying ? $"{_engine.BufferedSeconds:0.0} s (Ziel {_engine.PrebufferTargetSeconds:0} s)" : "–";
            if (_engine.CurrentDeviceName is not null) DeviceName = _engine.CurrentDeviceName;
        }

        // The timer stops only when the player is idle and all four values have reached zero.
        if (!IsPlaying && LevelLeft <= 0 && LevelRight <= 0 && PeakLeft <= 0 && PeakRight <= 0)
            _meterTimer.Stop();   // sobald nichts passiert, Timer stoppen – „kalte" App
    }
    /// <summary>
    /// Whole-second counter of the last buffer text update.
    /// </summary>
    private int _lastBufferSecond;

    private void ResetLevels()
    {
        // Does not zero the values; while stopped TickMeter feeds zeros, so the bars fall smoothly
        // and then the timer stops itself.
        if (!_meterTimer.IsEnabled) _meterTimer.Start();   // sanfter Fall bis null – dann stoppt der Timer wieder
    }
}
