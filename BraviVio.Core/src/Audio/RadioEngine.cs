/*
 * Plays a live radio stream one session at a time. Play creates a Session and starts a background
 * thread running NetworkLoop, which connects over HTTP with ICY metadata, decodes MP3 or AAC
 * frames and pushes PCM into a ring buffer, blocking while the buffer is full. EnsurePipeline
 * builds the ring, the PlaybackProvider and the device output whenever the decoded rate or channel
 * count changes. CreateOutput, RestartOutput and OnOutputFailed rebuild only the output, always
 * under the session's OutputLock. Failed connections are retried with growing delays, rotating
 * through the URLs, and a WatchdogStream aborts reads that go silent. Callbacks first check that
 * their session is still current, so a replaced session cannot change engine state.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using BraviVio.Core.Logging;
using BraviVio.Core.Metadata;
using BraviVio.Core.Util;

namespace BraviVio.Core.Audio;

/// <summary>
/// Die Wiedergabe-Engine: lädt den Stream, dekodiert ihn, spielt ihn verzögerungsarm über ein
/// ausgewähltes Ausgabegerät und stabilisiert die Verbindung.
///
/// Architektur der Wiedergabe:
/// <code>
///   HTTP/S → IcyStream → MP3/AAC-Decoder → PCM-Ringpuffer → Equalizer → Fader → Mixer → WASAPI
/// </code>
///
/// <b>Threads:</b>
/// <list type="bullet">
///   <item><description>Netzwerk-Thread: baut die Verbindung auf, liest, dekodiert und schreibt PCM in den
///   Ringpuffer; wartet bei vollem Puffer (Backpressure).</description></item>
///   <item><description>Audio-Thread (MMCSS, WASAPI-Callback): zieht PCM aus dem Ringpuffer.</description></item>
///   <item><description>Heartbeat-Timer: wertet Positionsfortschritt und Empfangszeitpunkt aus.</description></item>
/// </list>
/// </summary>
public sealed class RadioEngine : IDisposable
{
    /// <summary>Verzögerungen zwischen Verbindungsversuchen in Sekunden.</summary>
    public static readonly int[] ReconnectDelaysSeconds = { 1, 2, 3, 5, 8, 13, 20, 30 };

    /// <summary>Puffergröße in Sekunden – etwas mehr als der maximale Vorpuffer.</summary>
    private const double RingSeconds = 20.0;

    /// <summary>Keine Daten innerhalb dieser Zeit → Verbindung gilt als tot und wird neu aufgebaut.</summary>
    private const int StallTimeoutMs = 15_000;

    /// <summary>
    /// Device factory whose DefaultDeviceChanged and DevicesChanged events are subscribed once in
    /// the constructor and stay subscribed for the engine's lifetime.
    /// </summary>
    private readonly IAudioOutputFactory _outputs;
    /// <summary>
    /// Null means AAC streams fail in CreateDecoder with NotSupportedException; otherwise the
    /// factory is called once per connection, so each connection gets its own decoder.
    /// </summary>
    private readonly Func<IAacFrameDecoder>? _aacFactory;

    /// <summary>Ein dauerhaft genutzter HttpClient (Verbindungs-Pooling); Streams sind unbegrenzt.</summary>
    private readonly HttpClient _http;

    /// <summary>Kurzer Sperrschutz für die Statusübergänge (Stopp vs. Verbindungsfehler).</summary>
    private readonly object _lock = new();

    /// <summary>Die aktuelle Wiedergabe-Sitzung; null wenn Stopp.</summary>
    private Session? _session;

    /// <summary>
    /// Guarded by _lock and changed only through SetState, so the rule that blocks most transitions
    /// during Stopping always applies.
    /// </summary>
    private PlayerState _state;
    private int _volume;
    private bool _muted;
    /// <summary>
    /// User setting, clamped to 1..15 by SetBuffer.
    /// </summary>
    private int _prebufferSeconds;
    /// <summary>
    /// Effective prebuffer for the running session: reset to _prebufferSeconds by Play and
    /// SetBuffer, and raised by OnUnderrun in steps of one second up to 15.
    /// </summary>
    private double _currentPrebuffer;

    /// <summary>
    /// Null follows the system default device, and only then does a default-device change restart
    /// the output.
    /// </summary>
    private string? _deviceId;

    /// <summary>Timer für erneute Versuche, die Audioausgabe zu öffnen.</summary>
    private Timer? _outputRetryTimer;

    public Equalizer Equalizer { get; } = new();
    public LevelMeter Meter { get; } = new();
    /// <summary>
    /// Read under the same lock that SetState writes under, so callers never see a half-finished
    /// transition.
    /// </summary>
    public PlayerState State { get { lock (_lock) return _state; } }
    public StreamInfo? StreamInfo { get; private set; }
    public string? CurrentStreamTitle { get; private set; }
    public string? CurrentDeviceName { get; private set; }
    /// <summary>Anzahl der audiblen Pufferunterläufe in dieser Sitzung.</summary>
    public int UnderrunCount { get; private set; }
    /// <summary>
    /// Zero while there is no session or while no pipeline has been built yet, which happens only
    /// after the first decoded frame.
    /// </summary>
    public double BufferedSeconds => _session?.Playback?.BufferedSeconds ?? 0;
    public double PrebufferTargetSeconds => _currentPrebuffer;

    /// <summary>Bei Verbindungsabbruch automatisch neu verbinden (Standard: an).</summary>
    public bool AutoReconnect { get; set; } = true;

    /// <summary>Puffergröße bei Unterläufen automatisch erhöhen (Standard: an).</summary>
    public bool AdaptiveBuffer { get; set; } = true;

    /// <summary>Zustandswechsel. Handler kehren sofort zurück.</summary>
    public event Action<PlayerState>? StateChanged;

    /// <summary>ICY-Sendungstitel für die Anzeige.</summary>
    public event Action<string>? MetadataReceived;

    /// <summary>Format-/Bitratenänderung des Streams.</summary>
    public event Action<StreamInfo>? StreamInfoChanged;

    /// <summary>Statusmeldung für die Anzeige (null = Meldung löschen).</summary>
    public event Action<string?, bool /*isWarning*/>? StatusMessage;

    /// <summary>
    /// The factory and AAC decoder factory are stored as given; the HttpClient is created here and
    /// is disposed only by Dispose.
    /// </summary>
    public RadioEngine(
        IAudioOutputFactory outputs,
        Func<IAacFrameDecoder>? aacFactory,
        HttpMessageHandler? handler = null)
    {
        _outputs = outputs;
        _aacFactory = aacFactory;
        // A caller-supplied handler replaces this default completely, so the connect timeout and
        // the disabled decompression then depend on that handler.
        var h = handler ?? new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            AutomaticDecompression = DecompressionMethods.None,  // ICY-Daten nicht anfassen
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };
        // An infinite client timeout is needed because a radio response body never ends;
        // NetworkLoop bounds the wait for headers per request, and WatchdogStream detects silent
        // connections.
        _http = new HttpClient(h) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(BraviVio.Core.Util.Http.UserAgent);

        // Standard-Gerätewechsel (z. B. weil per Klinkenstecker ein anderer Ausgang erkannt wird)
        _outputs.DefaultDeviceChanged += () => { if (_deviceId is null) RestartOutput("Standard-Audiogerät gewechselt"); };
        // Device-list changes only matter while a session has no open output; OnDevicesChanged
        // then tries to open one.
        _outputs.DevicesChanged += OnDevicesChanged;
    }

    /// <summary>Lautstärke in Prozent (wirkt sofort, wird geglättet).</summary>
    public void SetVolume(int percent, bool muted)
    {
        // Without a session the values are only stored, and EnsurePipeline applies them to every
        // new PlaybackProvider.
        _volume = Math.Clamp(percent, 0, 100);
        _muted = muted;
        _session?.Playback?.SetVolume(_volume, _muted);
    }

    /// <summary>Standard-Vorpuffer für den nächsten Start und ggf. die laufende Sitzung setzen.</summary>
    public void SetBuffer(int seconds)
    {
        // For example, SetBuffer(30) gives 15 and SetBuffer(0) gives 1; this also discards any
        // growth made by adaptive buffering.
        _prebufferSeconds = Math.Clamp(seconds, 1, 15);
        _currentPrebuffer = _prebufferSeconds;
        _session?.Playback?.SetPrebuffer(_currentPrebuffer);
    }

    /// <summary>Ausgabegerät setzen. Null = aktuelles Standard-Audiogerät.</summary>
    public void SetDevice(string? deviceId)
    {
        // Selecting the device that is already selected, including null twice, does not restart
        // the output.
        if (_deviceId == deviceId) return;
        _deviceId = deviceId;
        RestartOutput("Audioausgabegerät geändert");
    }

    /// <summary>Verbindung aufbauen und wiedergeben. <paramref name="urls"/> werden bei Fehlschlag durchprobiert.</summary>
    public void Play(IReadOnlyList<string> urls)
    {
        // An empty list is rejected because NetworkLoop indexes Urls modulo their count.
        if (urls.Count == 0) throw new ArgumentException("Keine Stream-Adresse angegeben.");

        Session? old;
        lock (_lock)
        {
            // Play is ignored while a session is connecting, buffering, playing or reconnecting;
            // it replaces only a stopped, stopping or failed session.
            if (_session is not null && _state is not (PlayerState.Stopped or PlayerState.Stopping or PlayerState.Error))
                return;
            old = _session;
            _session = new Session(urls);
            _currentPrebuffer = _prebufferSeconds;
            UnderrunCount = 0;
        }
        // The old session is disposed outside _lock because Session.Dispose takes OutputLock and
        // stops the output.
        old?.Dispose();

        // The session is captured in a local so the thread and its error handler keep referring to
        // this session even after _session is replaced.
        var s = _session;
        // SetState accepts Connecting even while Stopping, so a Play during a fade-out takes
        // effect at once.
        SetState(PlayerState.Connecting);
        s.NetworkThread = new Thread(() =>
        {
            try { NetworkLoop(s); }
            catch (Exception ex)
            {
                Log.Error("Unerwarteter Fehler im Stream-Thread.", ex);
                // Errors from a session that has already been replaced are logged but not shown,
                // so they cannot override the newer session's state.
                if (ReferenceEquals(_session, s))
                {
                    StatusMessage?.Invoke("Unerwarteter Fehler bei der Wiedergabe. Bitte erneut starten.", true);
                    SetState(PlayerState.Error);
                }
            }
        })
        {
            // As a background thread it never keeps the process alive; it ends when its session's
            // token is canceled.
            IsBackground = true,
            Name = "RME-Stream",
            // Der Download wird bevorzugt, damit der Puffer nicht leerläuft.
            Priority = ThreadPriority.AboveNormal,
        };
        s.NetworkThread.Start();
    }

    /// <summary>Wiedergabe beenden: erst ausklingen lassen, dann freigeben.</summary>
    public Task StopAsync()
    {
        // Returns a completed task when nothing plays or a stop is already running, so repeated
        // calls do not start a second teardown.
        Session? s;
        lock (_lock)
        {
            s = _session;
            if (s is null || _state is PlayerState.Stopped or PlayerState.Stopping)
                return Task.CompletedTask;
        }
        SetState(PlayerState.Stopping);

        return Task.Run(() =>
        {
            // Runs on the thread pool so the caller is not blocked by the fade-out wait or the
            // output disposal.
            var playback = s.Playback;
            // Ausblenden nur, wenn die Ausgabe noch läuft – andernfalls wartet FadedOut auf ein Ereignis,
            // das nie kommt, und der Stopp hinge die volle Zeit.
            if (playback is not null && s.Output is not null && !playback.IsPrebuffering)
            {
                // RequestStop starts the fade; EnsurePipeline wired FadeOutCompleted to set
                // FadedOut, and the wait gives up after 700 ms and tears down anyway.
                playback.RequestStop();
                s.FadedOut.Wait(700);
            }

            lock (_lock)
            {
                // Clears the field only if Play has not installed a new session during the fade.
                if (ReferenceEquals(_session, s)) _session = null;
            }
            // Disposing cancels the token and aborts the connection, which makes the network
            // thread leave its loop.
            s.Dispose();

            CurrentStreamTitle = null;
            // If a new session started during the fade, its Connecting state is kept and Stopped
            // is not announced.
            if (_session is null) SetState(PlayerState.Stopped);
            StatusMessage?.Invoke(null, false);
        });
    }

    /// <summary>Nutzeraktion: aktuelle Verbindung verwerfen und neu aufbauen.</summary>
    public void ForceReconnect(string reason)
    {
        // Works in two ways: if the loop is waiting between attempts, SkipDelay wakes it; if a
        // connection is open, AbortConnection breaks the read and marks the abort as requested,
        // which makes the next delay zero.
        var s = _session;
        // Does nothing without a session or after that session has been disposed.
        if (s is null || s.Cts.IsCancellationRequested) return;
        Log.Info("Neuverbindung angefordert: " + reason);
        s.SkipDelay.Set();
        s.AbortConnection();
    }

    /// <summary>Von der Plattform aufgerufen: Netzwerk ist wieder da. Laufende Wartezeit verkürzen.</summary>
    public void NotifyNetworkAvailable() => _session?.SkipDelay.Set();

    /// <summary>
    /// Nach Suspend/Energiesparen: WASAPI-Sitzung und Stream sind nach dem Aufwachen veraltet.
    /// Audioausgabe neu aufbauen und Stream neu verbinden.
    /// </summary>
    public void OnSystemResume()
    {
        // Without a session there is neither an output nor a connection to renew.
        if (_session is null) return;
        RestartOutput("Rückkehr aus dem Energiesparmodus");
        ForceReconnect("Rückkehr aus dem Energiesparmodus");
    }

    /// <summary>
    /// Device enumeration failures are logged and turned into an empty list, so callers never see
    /// the exception.
    /// </summary>
    public IReadOnlyList<AudioDevice> GetDevices()
    {
        try { return _outputs.GetDevices(); }
        catch (Exception ex) { Log.Warn("Audiogeräte konnten nicht ermittelt werden.", ex); return Array.Empty<AudioDevice>(); }
    }

    /// <summary>
    /// Unlike StopAsync this disposes at once without a fade-out and sends no state change.
    /// </summary>
    public void Dispose()
    {
        _session?.Dispose();
        _session = null;
        _outputRetryTimer?.Dispose();
        _http.Dispose();
    }

    // ───────────────────────────── Netzwerk-Thread ─────────────────────────────

    private void NetworkLoop(Session s)
    {
        // Every blocking step below observes this token, so disposing the session ends the loop.
        var ct = s.Cts.Token;
        int reconnectStep = 0;      // wächst bei jedem aufeinanderfolgenden Fehlschlag
        int urlIndex = 0;           // welcher Stream als nächstes probiert wird
        // Becomes true after the first decoded frame and selects Reconnecting instead of
        // Connecting for later attempts.
        bool wasConnected = false;

        float[] scratch = new float[32 * 1024];  // PCM-Zwischenpuffer je Decoder-Frame (wächst bei Bedarf)

        while (!ct.IsCancellationRequested)
        {
            // The modulo wraps the index, for example index 3 with two URLs picks the second URL.
            string url = s.Urls[urlIndex % s.Urls.Count];
            string? failureMessage = null;
            try
            {
                // The first attempt keeps the Connecting state set by Play; only after a working
                // connection is a new attempt shown as Reconnecting.
                if (wasConnected) SetState(PlayerState.Reconnecting);

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Asks the server to interleave ICY metadata into the audio bytes; the interval
                // comes back in icy-metaint, and 0 means no metadata.
                req.Headers.Add("Icy-MetaData", "1");
                req.Version = HttpVersion.Version11;

                // Limits the request to 15 seconds, and ResponseHeadersRead lets Send return as
                // soon as the headers arrive instead of waiting for the endless body.
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                connectCts.CancelAfter(TimeSpan.FromSeconds(15));
                using var resp = _http.Send(req, HttpCompletionOption.ResponseHeadersRead, connectCts.Token);

                // Non-success codes become StreamUnavailableException, which Describe turns into a
                // message with the code and which is logged without a stack trace.
                if (!resp.IsSuccessStatusCode)
                    throw new StreamUnavailableException((int)resp.StatusCode);

                int metaInt = HeaderInt(resp, "icy-metaint");
                // Falls back from the parsed Content-Type to the raw header and finally to
                // audio/mpeg, so a stream without a type is decoded as MP3.
                string contentType = resp.Content.Headers.ContentType?.MediaType
                                     ?? Header(resp, "content-type") ?? "audio/mpeg";
                // A first view built from the headers alone; rate and channels stay 0 until the
                // decoder has produced a frame.
                var info0 = new StreamInfo(
                    Codec: IsAac(contentType) ? "AAC" : "MP3",
                    BitrateKbps: HeaderInt(resp, "icy-br"),
                    SampleRate: 0, Channels: 0,
                    Name: Header(resp, "icy-name"),
                    Genre: Header(resp, "icy-genre"),
                    ContentType: contentType,
                    StreamUrl: url);
                PublishInfo(info0);

                // The watchdog sits under IcyStream so a silent connection is aborted after
                // StallTimeoutMs, and it is registered in the session so AbortConnection can
                // interrupt a blocking read.
                using var watchdog = new WatchdogStream(resp.Content.ReadAsStream(ct));
                s.SetConnection(watchdog);
                using var input = new IcyStream(watchdog, metaInt);
                // Every metadata block goes to OnMetadata with this session, so titles from a
                // replaced session are dropped there.
                input.MetadataReceived += b => OnMetadata(s, b);

                using IStreamDecoder decoder = CreateDecoder(contentType);

                // The scratch buffer only grows and is kept across reconnects, so switching to a
                // decoder with larger frames reallocates it once.
                if (scratch.Length < decoder.MaxFrameSamples) scratch = new float[decoder.MaxFrameSamples];

                Log.Info($"Verbunden mit {url} ({contentType}, metaint={metaInt}, {info0.BitrateKbps} kbit/s)");
                bool first = true;

                while (!ct.IsCancellationRequested)
                {
                    // Returns the number of floats written to scratch; zero or less is treated as
                    // end of stream and leads to a reconnect below.
                    int n = decoder.DecodeNext(input, scratch);
                    if (n <= 0) break;  // Stream-Ende

                    var fmt = decoder.Format;
                    // Only the first decoded frame counts as a successful connection: the backoff
                    // resets and the real format is published.
                    if (first)
                    {
                        first = false;
                        reconnectStep = 0;
                        wasConnected = true;
                        PublishInfo(info0 with
                        {
                            Codec = fmt.Codec,
                            SampleRate = fmt.SampleRate,
                            Channels = fmt.Channels,
                            BitrateKbps = info0.BitrateKbps > 0 ? info0.BitrateKbps : fmt.BitrateKbps,
                        });
                        StatusMessage?.Invoke(null, false);
                        // On a fresh session Playback is still null at this point, because
                        // EnsurePipeline runs after this block, so the state becomes Buffering;
                        // after a reconnect with a running pipeline it can go straight to Playing.
                        SetState(s.Playback?.IsPrebuffering == false && s.Output is not null
                            ? PlayerState.Playing : PlayerState.Buffering);
                    }

                    // Cheap when the format is unchanged; on a change it rebuilds the ring, so
                    // audio already buffered is dropped.
                    EnsurePipeline(s, fmt);
                    WriteWithBackpressure(s, scratch.AsSpan(0, n), ct);
                }

                // Leaving the loop without cancellation means the server ended the stream or the
                // watchdog or a user request aborted it; the message feeds the retry status.
                if (!ct.IsCancellationRequested)
                {
                    failureMessage = s.AbortedByRequest ? "Neuverbindung angefordert." : "Die Verbindung zum Radiostream wurde unterbrochen.";
                    Log.Warn($"Stream beendet ({url}): {failureMessage}", null);
                }
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                failureMessage = Describe(ex, s.AbortedByRequest);
                Log.Warn($"Stream-Fehler ({url}): {failureMessage}", ex is StreamUnavailableException ? null : ex);
                // Format nicht unterstützt (z. B. defekte/DRM-geschützte Katalogadresse) →
                // schneller zur nächsten Stream-Adresse desselben Senders wechseln (unten wird der
                // Schritt zum nächsten Vielfachen von 3, dem nächsten Schritt mit Adresswechsel)
                if (ex is NotSupportedException or InvalidDataException)
                    reconnectStep += 2 - reconnectStep % 3;
            }
            finally
            {
                // Clearing the connection in finally means AbortConnection between attempts finds
                // nothing and does not set AbortedByRequest.
                s.SetConnection(null);
            }
            if (ct.IsCancellationRequested) break;

            // The flag is read and reset together, so a requested abort affects only this one
            // retry.
            bool requested = s.AbortedByRequest;
            s.AbortedByRequest = false;
            // With automatic reconnect off, only a requested reconnect continues; any other end
            // leaves the session in Error and tears it down on the thread pool, clearing _session
            // only if it is still current.
            if (!AutoReconnect && !requested)
            {
                StatusMessage?.Invoke((failureMessage ?? "Verbindung beendet.") + " Die automatische Wiederverbindung ist ausgeschaltet.", true);
                SetState(PlayerState.Error);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    lock (_lock) { if (ReferenceEquals(_session, s)) _session = null; }
                    s.Dispose();
                });
                return;
            }

            // Requested reconnects do not count as failures and do not lengthen the backoff.
            if (!requested) reconnectStep++;
            // With several URLs the index advances at steps 3, 6, 9 and so on, so each address
            // gets three attempts in a row.
            if (reconnectStep > 0 && reconnectStep % 3 == 0 && s.Urls.Count > 1)
                urlIndex++;  // alle 3 Fehlschläge eine andere Adresse versuchen

            // Step 1 waits 1 s, step 2 waits 2 s, step 5 waits 8 s, and step 8 or higher stays at
            // 30 s; a requested reconnect waits 0 s.
            int delay = requested ? 0 : ReconnectDelaysSeconds[Math.Min(reconnectStep - 1, ReconnectDelaysSeconds.Length - 1)];
            if (!requested)
            {
                StatusMessage?.Invoke($"{failureMessage} Neuer Versuch in {delay} s …", true);
                SetState(wasConnected ? PlayerState.Reconnecting : PlayerState.Connecting);
            }

            // The reset before waiting means an earlier Set cannot skip this wait; WaitAny returns
            // early on cancellation or a new SkipDelay.
            s.SkipDelay.Reset();
            WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle, s.SkipDelay.WaitHandle },
                TimeSpan.FromSeconds(delay));
        }
    }

    private IStreamDecoder CreateDecoder(string contentType)
    {
        // Every content type that IsAac does not recognise goes to the MP3 decoder.
        if (!IsAac(contentType)) return new Mp3StreamDecoder();
        if (_aacFactory is null)
            throw new NotSupportedException("Für AAC-Streams ist auf diesem System kein Decoder verfügbar.");
        return new AacStreamDecoder(_aacFactory());
    }

    /// <summary>
    /// A substring match, so for example audio/aacp and audio/mp4 count as AAC.
    /// </summary>
    public static bool IsAac(string contentType) =>
        contentType.Contains("aac", StringComparison.OrdinalIgnoreCase)
        || contentType.Contains("mp4", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The order of checks matters: a requested abort overrides everything, and StallException is
    /// tested before IOException because it derives from it.
    /// </summary>
    private static string Describe(Exception ex, bool requested)
    {
        if (requested) return "Neuverbindung angefordert.";
        if (ex is StreamUnavailableException s)
            return $"Der Radiostream ist derzeit nicht erreichbar (Serverantwort {s.StatusCode}).";
        if (ex is NotSupportedException ns) return ns.Message;
        if (ex is InvalidDataException) return "Der Radiostream liefert ungültige Audiodaten.";
        if (ex is HttpRequestException)
        {
            // Distinguishes a missing local network from a server that cannot be reached, so the
            // message points to the right cause.
            if (!NetworkInterface.GetIsNetworkAvailable()) return "Keine Internetverbindung.";
            return ex.InnerException is System.Security.Authentication.AuthenticationException
                ? "Die sichere Verbindung (HTTPS) zum Radioserver konnte nicht hergestellt werden."
                : "Der Radioserver ist nicht erreichbar.";
        }
        // Reached mainly when the 15-second request limit fires, because a cancellation of the
        // session token was already handled before Describe is called.
        if (ex is TaskCanceledException or TimeoutException) return "Der Radioserver antwortet nicht.";
        if (ex is StallException) return "Der Radiostream liefert keine Daten mehr.";
        if (ex is IOException or ObjectDisposedException) return "Die Verbindung zum Radiostream wurde unterbrochen.";
        return "Unerwarteter Fehler beim Empfang (" + ex.GetType().Name + ").";
    }

    /// <summary>
    /// Schreibt PCM in den Ringpuffer und wartet, falls er voll ist. Blockiert bewusst den
    /// Netzwerk-Thread (Backpressure): so läuft der Server nie weiter als der Puffer und der
    /// Audiopfad braucht gar keinen Server-Zugriff.
    /// </summary>
    private void WriteWithBackpressure(Session s, ReadOnlySpan<float> data, CancellationToken ct)
    {
        var ring = s.Ring;
        int written = 0;
        int stalledMs = 0;
        while (written < data.Length && !ct.IsCancellationRequested)
        {
            // Write returns how many floats fit, so a full ring is filled partly and the rest
            // waits.
            written += ring.Write(data.Slice(written));
            if (written >= data.Length) break;

            // Waits for the smaller of the remainder and a quarter of the ring; at 44100 Hz stereo
            // the ring holds 1,764,000 floats, so a 2304-float remainder waits only for 2304.
            int need = Math.Min(data.Length - written, ring.Capacity / 4);
            if (!ring.WaitForSpace(need, 500, ct))
            {
                stalledMs += 500;
                // Kein Platz im Ringpuffer: meistens weil die Audioausgabe hängt. Kurz auf einen neuen
                // Geräte-Callback warten; ist danach weiterhin kein Platz → Ausgabe neu bauen
                if (s.Output is null || stalledMs >= 5_000)
                {
                    if (s.Output is not null) RestartOutput("Audioausgabe reagiert nicht");
                    ring.Clear();
                    stalledMs = 0;
                }
            }
            else stalledMs = 0;
        }
    }

    // ──────────────────────── Metadaten / Format → Anzeige ────────────────────────

    private void OnMetadata(Session s, string block)
    {
        // Blocks without a StreamTitle are ignored, so other metadata does not clear the shown
        // title.
        var title = IcyMetadata.GetStreamTitle(block);
        if (title is null) return;

        // Zeitgleich mit dem Wechsel hörbar werden: den Titel erst anzeigen, wenn das gepufferte Audio abgespielt ist.
        // Der Ringpuffer enthält noch Audio, das vor dem neuen Titel empfangen wurde.
        double delay;
        // The buffered seconds estimate how long the audio received before this block still needs
        // to play, which is when the new title becomes audible.
        var pb = s.Playback;
        if (pb is not null && pb.WaveFormat.SampleRate > 0)
            delay = Math.Max(0, pb.BufferedSeconds);
        else
            delay = 0;
        // Ausgabe noch nicht gestartet oder im Vorpuffer → es wird gerade noch das Audio des
        // vorigen Titels empfangen, der neue beginnt also erst am Ende des Puffers
        if (s.Output is null || (s.Playback?.IsPrebuffering ?? false))
        {
            // Without an output and outside prebuffering the delay is 0; while prebuffering the
            // buffered time is kept.
            delay = (s.Playback?.IsPrebuffering ?? false) ? Math.Max(delay, 0) : 0;
        }
        // Short delays and the first title of a session are shown at once.
        if (delay < 0.3 || CurrentStreamTitle is null)
        {
            Publish();
            return;
        }
        Timer? t = null;
        // A one-shot timer capped at RingSeconds that disposes itself after firing; tracking it
        // lets session disposal cancel titles that are still pending.
        t = new Timer(_ => { t?.Dispose(); Publish(); },
            null, TimeSpan.FromSeconds(Math.Min(delay, RingSeconds)), Timeout.InfiniteTimeSpan);
        s.Track(t);

        void Publish()
        {
            // Drops the title if the session was replaced or stopped while the timer ran, and
            // skips repeats of the title already shown.
            if (!ReferenceEquals(_session, s) || s.Cts.IsCancellationRequested) return;
            if (title == CurrentStreamTitle) return;
            CurrentStreamTitle = title;
            Log.Info("Titel: " + title);
            MetadataReceived?.Invoke(title);
        }
    }

    private void PublishInfo(StreamInfo info)
    {
        // StreamInfo is a record, so equal values raise no event even when a new instance was
        // built.
        if (info == StreamInfo) return;
        StreamInfo = info;
        StreamInfoChanged?.Invoke(info);
    }

    /// <summary>
    /// Looks in the response headers first, then in the content headers, and returns only the first
    /// value.
    /// </summary>
    private static string? Header(HttpResponseMessage r, string name)
    {
        if (r.Headers.TryGetValues(name, out var values)) return values.FirstOrDefault();
        return r.Content.Headers.TryGetValues(name, out var contentValues) ? contentValues.FirstOrDefault() : null;
    }

    /// <summary>
    /// Takes the first comma-separated part, for example 128,128 gives 128; a missing, invalid or
    /// negative value gives 0.
    /// </summary>
    private static int HeaderInt(HttpResponseMessage r, string name) =>
        int.TryParse(Header(r, name)?.Split(',')[0].Trim(), out var value) && value >= 0 ? value : 0;

    // ──────────────────────────────── Audiopipeline ────────────────────────────────

    /// <summary>Pipeline an das Stream-Format anpassen (beim Start und bei Formatwechseln).</summary>
    private void EnsurePipeline(Session s, AudioFormatInfo fmt)
    {
        var cur = s.Format;
        // A check outside the lock for the common case; a different rate or channel count goes on
        // to rebuild under OutputLock.
        if (cur is not null && cur.SampleRate == fmt.SampleRate && cur.Channels == fmt.Channels) return;

        lock (s.OutputLock)
        {
            // Checked after taking the lock because the session may have been disposed while this
            // thread waited.
            if (s.Cts.IsCancellationRequested) return;
            if (s.Format is not null)
                Log.Info($"Audioformat geändert: {s.Format.SampleRate}/{s.Format.Channels} → {fmt.SampleRate}/{fmt.Channels}");

            // The old output goes before the ring and provider are replaced, so the device never
            // reads from a ring that is being swapped.
            s.DisposeOutput();

            // Das Format kommt direkt vom Decoder (Samples/s und Kanäle).
            s.Format = fmt;
            // Capacity counts floats, not frames: 20 s at 48000 Hz stereo is 1,920,000.
            s.Ring = new PcmRingBuffer((int)(RingSeconds * fmt.SampleRate * fmt.Channels));
            var playback = new PlaybackProvider(s.Ring, fmt.SampleRate, fmt.Channels, Equalizer, Meter, _currentPrebuffer);
            playback.SetVolume(_volume, _muted);
            playback.SnapVolume();
            // FadeOutCompleted releases the wait in StopAsync, PlaybackStarted switches to Playing
            // only for the current session, and underruns go to OnUnderrun.
            playback.FadeOutCompleted += () => s.FadedOut.Set();
            playback.PlaybackStarted += () => { if (ReferenceEquals(_session, s)) SetState(PlayerState.Playing); };
            playback.Underrun += () => OnUnderrun(s);
            s.Playback = playback;

            // Called while still holding OutputLock, as CreateOutput requires.
            CreateOutput(s);
        }
    }

    /// <summary>Audioausgabe auf dem gewählten/Standard-Gerät öffnen und starten. Aufrufer hält OutputLock.</summary>
    private void CreateOutput(Session s)
    {
        // Does nothing before the pipeline exists or after disposal; EnsurePipeline calls it again
        // once a provider is there.
        if (s.Playback is null || s.Cts.IsCancellationRequested) return;
        IAudioOutput? output = null;
        try
        {
            // A null id opens the current default device.
            output = _outputs.Create(_deviceId);

            ISampleProvider provider = s.Playback;
            // Gerät kann abweichende Rate/Kanalzahl verlangen → anpassen
            if (output.DeviceSampleRate != s.Playback.WaveFormat.SampleRate)
                provider = new WdlResamplingSampleProvider(provider, output.DeviceSampleRate);
            if (output.DeviceChannels != provider.WaveFormat.Channels)
                provider = new ChannelAdapter(provider, output.DeviceChannels);

            // The handler captures this particular output, so OnOutputFailed can ignore failures
            // from outputs that have already been replaced.
            output.Failed += ex => OnOutputFailed(s, output, ex);
            output.Init(provider);
            output.Play();

            // Output is assigned only after Init and Play succeeded, so other code never sees a
            // half-opened device.
            s.Output = output;
            CurrentDeviceName = output.DeviceName;
            Log.Info($"Audioausgabe: {output.DeviceName} ({output.DeviceSampleRate} Hz, {output.DeviceChannels} Kanäle)");
            // A successful open after earlier failures stops the pending retry and clears the
            // error message.
            if (_outputRetryTimer is not null) { _outputRetryTimer.Dispose(); _outputRetryTimer = null; StatusMessage?.Invoke(null, false); }
        }
        catch (Exception ex)
        {
            try { output?.Dispose(); } catch { }
            s.Output = null;
            var msg = ex is NoAudioDeviceException
                ? "Kein Audioausgabegerät gefunden. Bitte Lautsprecher oder Kopfhörer anschließen – die Wiedergabe startet dann automatisch."
                : "Die Audioausgabe konnte nicht gestartet werden. Neuer Versuch in Kürze …";
            // Only the first failure of a session is logged as a warning with the exception;
            // repeats are logged at debug level.
            if (!s.OutputFailureLogged)
            {
                s.OutputFailureLogged = true;
                Log.Warn("Audioausgabe konnte nicht erstellt werden (weitere Versuche alle 3 s).", ex);
            }
            else Log.Debug("Audioausgabe weiterhin nicht verfügbar: " + ex.Message);
            StatusMessage?.Invoke(msg, true);

            // Nach 3 s erneut versuchen (z. B. wenn Kopfhörer eingesteckt wurden)
            _outputRetryTimer?.Dispose();
            // A one-shot retry after 3 s that runs under OutputLock and reschedules itself through
            // this catch path on each failure; it acts only while the session is current and still
            // has no output.
            _outputRetryTimer = new Timer(_ =>
            {
                lock (s.OutputLock)
                {
                    if (s.Output is null && ReferenceEquals(_session, s)) CreateOutput(s);
                }
            }, null, 3000, Timeout.Infinite);
        }
    }

    private void OnOutputFailed(Session s, IAudioOutput output, Exception ex)
    {
        // Ignores failures of outputs that were already replaced and of disposed sessions.
        if (!ReferenceEquals(s.Output, output) || s.Cts.IsCancellationRequested) return;
        Log.Warn("Audioausgabe unerwartet beendet (Gerät entfernt oder geändert?).", ex);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            Thread.Sleep(400);   // Windows Zeit geben, erst Geräte neu zu erkennen
            lock (s.OutputLock)
            {
                // Checked again under the lock because another path may have rebuilt the output
                // during the pause.
                if (!ReferenceEquals(s.Output, output)) return;
                s.DisposeOutput();
                CreateOutput(s);
            }
        });
    }

    /// <summary>
    /// Queued to the thread pool so the caller does not wait for OutputLock; it does nothing before
    /// the first pipeline exists, since EnsurePipeline opens the output then.
    /// </summary>
    private void RestartOutput(string reason)
    {
        var s = _session;
        if (s?.Playback is null) return;
        Log.Info("Audioausgabe wird neu aufgebaut: " + reason);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (s.OutputLock)
            {
                if (s.Cts.IsCancellationRequested) return;
                s.DisposeOutput();
                CreateOutput(s);
            }
        });
    }

    /// <summary>Geräteliste hat sich geändert: falls keine Ausgabe, erneut versuchen.</summary>
    private void OnDevicesChanged()
    {
        var s = _session;
        if (s is null) return;
        // Checked once cheaply and again under the lock, so two notifications do not open two
        // outputs.
        if (s.Output is null)
            lock (s.OutputLock) { if (s.Output is null) CreateOutput(s); }
    }

    /// <summary>
    /// Underruns of a replaced session are ignored.
    /// </summary>
    private void OnUnderrun(Session s)
    {
        if (!ReferenceEquals(_session, s)) return;
        UnderrunCount++;
        // For example, a 3 s prebuffer becomes 6 s after three underruns and never goes past 15 s.
        if (AdaptiveBuffer && _currentPrebuffer < 15)
        {
            _currentPrebuffer = Math.Min(15, _currentPrebuffer + 1);
            s.Playback?.SetPrebuffer(_currentPrebuffer);
            Log.Info($"Pufferunterlauf #{UnderrunCount} – Vorpuffer auf {_currentPrebuffer} s erhöht.");
        }
        if (State == PlayerState.Playing) SetState(PlayerState.Buffering);
    }

    /// <summary>
    /// The event is raised outside the lock, and repeating the current state raises nothing.
    /// </summary>
    private void SetState(PlayerState state)
    {
        lock (_lock)
        {
            if (_state == state) return;
            // Während des Stopps nur noch den Abschluss oder einen neuen Verbindungsaufbau zulassen
            if (_state == PlayerState.Stopping && state is not (PlayerState.Stopped or PlayerState.Connecting))
                return;
            _state = state;
        }
        Log.Debug($"Status: {state}");
        StateChanged?.Invoke(state);
    }

    // ──────────────────────────────── Sitzung ────────────────────────────────

    /// <summary>
    /// Alle zu einer Wiedergabe-Sitzung gehörenden Objekte. Ein neuer Start ersetzt sie vollständig –
    /// Reste alter Sitzungen beeinflussen keine neue.
    /// </summary>
    private sealed class Session : IDisposable
    {
        /// <summary>
        /// Fixed for the session's life; NetworkLoop rotates through it by index.
        /// </summary>
        public readonly IReadOnlyList<string> Urls;
        public readonly CancellationTokenSource Cts = new();
        /// <summary>Gesetzt, sobald die Ausgabe nach dem vollständigen Ausklingen gestoppt wurde.</summary>
        public readonly ManualResetEventSlim FadedOut = new(false);
        /// <summary>Gesetzt → Wartezeit abkürzen und sofort neu verbinden (Nutzer/Netzwerk-Ereignis).</summary>
        public readonly ManualResetEventSlim SkipDelay = new(false);

        /// <summary>
        /// The list of timers also serves as the lock for _connection.
        /// </summary>
        private readonly List<IDisposable> _timers = new();
        private WatchdogStream? _connection;
        public bool OutputFailureLogged;
        public Thread? NetworkThread;
        /// <summary>
        /// Ring, Playback and Format are replaced together in EnsurePipeline under OutputLock.
        /// </summary>
        public PcmRingBuffer? Ring;
        public PlaybackProvider? Playback;
        public IAudioOutput? Output;
        public readonly object OutputLock = new();
        public AudioFormatInfo? Format;
        /// <summary>True = die Verbindung wurde gezielt unterbrochen (Stopp/Neuverbindung) – kein Fehler.</summary>
        public volatile bool AbortedByRequest;

        public Session(IReadOnlyList<string> urls) => Urls = urls;

        public void SetConnection(WatchdogStream? c)
        {
            lock (_timers) _connection = c;
        }

        /// <summary>
        /// The flag is set only when a connection exists, so a request between attempts is not
        /// recorded as an abort.
        /// </summary>
        public void AbortConnection()
        {
            lock (_timers)
            {
                if (_connection is not null)
                {
                    AbortedByRequest = true;
                    _connection.Abort();
                }
            }
        }

        public void Track(IDisposable t)
        {
            lock (_timers) _timers.Add(t);
        }

        /// <summary>
        /// The field is cleared before stopping, so readers see null at once; errors from Stop and
        /// Dispose are swallowed so teardown always finishes.
        /// </summary>
        public void DisposeOutput()
        {
            var o = Output;
            Output = null;
            if (o is null) return;
            try { o.Stop(); } catch { }
            try { o.Dispose(); }
            catch (Exception ex) { Log.Debug("Ausgabe-Dispose: " + ex.Message); }
        }

        /// <summary>
        /// Runs once because the cancellation flag marks a disposed session; the order cancels
        /// waits first, then aborts a blocked read, then releases the output, timers and buffered
        /// audio.
        /// </summary>
        public void Dispose()
        {
            if (Cts.IsCancellationRequested) return;
            Cts.Cancel();
            AbortConnection();   // Blockierte Lesevorgänge des Streams beenden
            lock (OutputLock) DisposeOutput();
            lock (_timers)
            {
                foreach (var t in _timers) t.Dispose();
                _timers.Clear();
            }
            Ring?.Clear();
        }
    }

    /// <summary>
    /// Carries the HTTP status so Describe can include it in the message.
    /// </summary>
    private sealed class StreamUnavailableException : Exception
    {
        public int StatusCode { get; }
        public StreamUnavailableException(int code) : base($"HTTP {code}") => StatusCode = code;
    }

    /// <summary>
    /// Derives from IOException so generic I/O handling still applies, but Describe checks it first
    /// to give its own message.
    /// </summary>
    private sealed class StallException : IOException
    {
        public StallException() : base("Keine Daten empfangen.") { }
    }

    /// <summary>
    /// Deckt Lesevorgänge ab, die auf einer verlorenen Verbindung oder einem hängenden Server
    /// blockieren. Läuft unabhängig von der eigenen Lesestelle (eigener Timer) und bricht die Verbindung ab.
    /// Ein Abbruch wirkt sich auch auf blockierte Streamlesevorgänge aus.
    /// </summary>
    internal sealed class WatchdogStream : Stream
    {
        private readonly Stream _inner;
        private readonly Timer _timer;
        /// <summary>
        /// Tick count of the last successful read, starting at construction, so the timeout also
        /// covers a connection that never delivers data.
        /// </summary>
        private long _lastData = Environment.TickCount64;
        private volatile bool _stalled;
        private volatile bool _aborted;

        public WatchdogStream(Stream inner)
        {
            _inner = inner;
            // Checks every 2 s, so a stall is detected between 15 and about 17 s after the last
            // data.
            _timer = new Timer(_ =>
            {
                if (Environment.TickCount64 - Interlocked.Read(ref _lastData) > StallTimeoutMs)
                {
                    _stalled = true;
                    Abort();
                }
            }, null, 2000, 2000);
        }

        /// <summary>
        /// Disposing the inner stream makes a pending Read fail, and the flag lets Read turn that
        /// failure into an IOException.
        /// </summary>
        public void Abort()
        {
            _aborted = true;
            try { _inner.Dispose(); } catch { }
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            try
            {
                // Only reads that return data refresh the timestamp, so a read that keeps
                // returning zero still counts as silence.
                int n = _inner.Read(buffer);
                if (n > 0) Interlocked.Exchange(ref _lastData, Environment.TickCount64);
                return n;
            }
            catch (Exception) when (_stalled) { throw new StallException(); }
            catch (Exception ex) when (_aborted && ex is not StallException)
            {
                throw new IOException("Verbindung abgebrochen.", ex);
            }
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => 0; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();

        /// <summary>
        /// The timer is disposed first, so it cannot call Abort on a stream that is being disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                try { _inner.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
