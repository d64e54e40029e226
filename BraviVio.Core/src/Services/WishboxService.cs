/*
 * Checks song wishes, greetings and messages locally, then posts them as JSON to the wish box
 * endpoint. It also reads whether the box is open. Validate is the gate: SubmitAsync runs it
 * first, then attaches the persisted client id, trims the fields and sends. Only a send that both
 * the HTTP status and the body's "ok" flag confirm is recorded in the shared State. That record of
 * accepted timestamps drives the daily cap and the cool-down on later calls. Every failure is
 * turned into a result carrying a German end-user sentence; only cancellation of the caller's
 * token escapes as an exception.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraviVio.Core.Config;
using BraviVio.Core.Logging;
using BraviVio.Core.Models;
using BraviVio.Core.Util;

namespace BraviVio.Core.Services;

/// <summary>
/// Client for the "Wunschbox" (song wishes, greetings and messages to the
/// moderator), plus the on-device flood and spam protection.
///
/// The status request returns one JSON object ("open" / "message" /
/// "moderator" / "maxLength"); a submission is answered with "ok" and
/// "message" or "error". An HTTP 404 from the endpoint is reported as
/// "noch nicht verbunden" rather than as a malfunction.
/// </summary>
public sealed class WishboxService
{
    // The client-side flood guards.
    public const int MinSecondsBetweenWishes = 120;
    /// <summary>
    /// The daily cap works on a rolling 24-hour window of accepted submissions, not on a calendar
    /// day.
    /// </summary>
    public const int MaxWishesPerDay = 10;
    /// <summary>
    /// Compared with the caller-supplied WishRequest.FillSeconds, so a form sent in under four
    /// seconds is refused.
    /// </summary>
    public const int MinFillSeconds = 4;
    /// <summary>
    /// Also the fallback for WishboxStatus.MaxLength when the status reply lacks a usable
    /// "maxLength". Validate always checks against this constant, never against the server's value.
    /// </summary>
    public const int MaxFieldLength = 500;
    public const int MaxNameLength = 40;

    private readonly AppConfig _config;
    private readonly HttpClient _http;
    /// <summary>
    /// Injectable clock, read both when pruning and checking the window in Validate and when
    /// stamping an accepted submission.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly string _statePath;

    /// <summary>Purely local state, kept between launches.</summary>
    private readonly State _state;

    /// <summary>
    /// The state is loaded once here. The factory passed to JsonFile.Load builds a fresh State,
    /// whose ClientId is a new GUID.
    /// </summary>
    public WishboxService(AppConfig config, HttpClient? http = null, Func<DateTimeOffset>? now = null, string? statePath = null)
    {
        _config = config;
        _http = http ?? Http.Client;
        _now = now ?? (() => DateTimeOffset.Now);
        _statePath = statePath ?? AppPaths.WishboxStateFile;
        _state = JsonFile.Load(_statePath, () => new State()).Value;
    }

    /// <summary>The listener's last name, offered again next time.</summary>
    public string? LastUsedName => _state.LastName;

    /// <summary>Asks the endpoint whether the wish box is currently open.</summary>
    public async Task<StatusResult> GetStatusAsync(CancellationToken ct = default)
    {
        try
        {
            var uri = Http.RequireHttps(_config.WishboxStatusUrl, "die Wunschbox");
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            req.Headers.Add("X-RME-Client", _config.ApiClientKey);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // A non-2xx status throws here and lands in the catch, where ApiException.From
            // classifies it.
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;

            // "open" counts only as the JSON literal true, so a string "true" or 1 reads as
            // closed. A numeric maxLength is clamped: 30 becomes 50, 5000 becomes 2000, and a
            // missing or non-integer value gives 500.
            var status = new WishboxStatus
            {
                IsOpen = root.TryGetProperty("open", out var open) && open.ValueKind == JsonValueKind.True,
                Message = root.TryGetProperty("message", out var message) ? message.GetString() : null,
                Moderator = root.TryGetProperty("moderator", out var moderator) && moderator.ValueKind == JsonValueKind.String
                    ? moderator.GetString() : null,
                MaxLength = root.TryGetProperty("maxLength", out var maxLength) && maxLength.ValueKind == JsonValueKind.Number
                    && maxLength.TryGetInt32(out var length)
                    ? Math.Clamp(length, 50, 2000) : MaxFieldLength
            };
            return new StatusResult(true, status, null);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The filter lets an exception through only when the caller's token was cancelled; any
            // other failure becomes a result. NotConnected gets the fixed "not yet set up"
            // sentence instead of the exception's message.
            var api = ApiException.From(ex, "Wunschbox");
            return new StatusResult(false, null, api.Kind == ApiErrorKind.NotConnected
                ? "Die Wunschbox-Schnittstelle ist auf dem Server noch nicht eingerichtet (noch nicht verbunden)."
                : api.Message);
        }
    }

    /// <summary>
    /// Validate and send. The returned message is always an end-user sentence.
    /// </summary>
    public async Task<SubmitResult> SubmitAsync(WishRequest w, CancellationToken ct = default)
    {
        // Validation runs before anything is attached or trimmed. As a side effect it also prunes
        // the stored submission timestamps.
        var problem = Validate(w);
        if (problem is not null) return new SubmitResult(false, problem);

        // The same ClientId goes out with every submission from this installation, because it
        // lives in the persisted State.
        w.ClientId = _state.ClientId;
        Trim(w);

        try
        {
            var uri = Http.RequireHttps(_config.WishboxSubmitUrl, "die Wunschbox");
            using var req = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = JsonContent.Create(w, options: JsonFile.Options)
            };
            req.Headers.Add("X-RME-Client", _config.ApiClientKey);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read whatever the status, so that a server-written "error" text can be
            // shown even for a 429 or a 500.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // Prefer the message the endpoint authored over any local wording.
            string? serverMessage = null;
            var ok = false;
            try
            {
                using var doc = JsonDocument.Parse(body);
                ok = doc.RootElement.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                // On success the text comes from "message", on failure from "error". A missing
                // field leaves serverMessage null, so a local fallback sentence is used.
                serverMessage = doc.RootElement.TryGetProperty(ok ? "message" : "error", out var m)
                    ? m.GetString() : null;
            }
            catch (JsonException) { /* not JSON — fall through to status-code handling */ }

            // A 404 is checked first and always yields the fixed sentence, ignoring any text the
            // server sent.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new SubmitResult(false,
                    "Die Wunschbox-Schnittstelle ist auf dem Server noch nicht eingerichtet (noch nicht verbunden).");
            if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return new SubmitResult(false, serverMessage ?? "Zu viele Wünsche in kurzer Zeit. Bitte warte einen Moment.");
            // A 2xx reply without "ok": true still counts as a failure, as does an error status
            // with "ok": true.
            if (!resp.IsSuccessStatusCode || !ok)
                return new SubmitResult(false, serverMessage ?? $"Der Wunsch konnte nicht übermittelt werden (Serverfehler {(int)resp.StatusCode}).");

            // Only accepted wishes are recorded, so rejected or failed sends never count toward
            // the cap or the cool-down.
            _state.Submissions.Add(_now());
            _state.LastName = w.Name;
            JsonFile.TrySave(_statePath, _state);
            Log.Info("Wunsch erfolgreich übermittelt.");

            return new SubmitResult(true, serverMessage
                ?? "Vielen Dank! Dein Wunsch wurde an das Studio übermittelt.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            var api = ApiException.From(ex, "Wunschbox");
            Log.Warn("Wunsch konnte nicht gesendet werden.", ex);
            return new SubmitResult(false, api.Message);
        }
    }

    /// <summary>Local validation. Returns null when the wish may be sent.</summary>
    public string? Validate(WishRequest w)
    {
        // Honeypot: a human never fills this in.
        if (!string.IsNullOrEmpty(w.Website))
            return "Die Nachricht konnte nicht gesendet werden.";

        if (string.IsNullOrWhiteSpace(w.Name))
            return "Bitte gib deinen Namen ein.";
        // The length is measured after trimming, matching what Trim later sends. "  Anna  "
        // therefore counts as 4 characters.
        if (w.Name.Trim().Length > MaxNameLength)
            return $"Der Name darf höchstens {MaxNameLength} Zeichen lang sein.";
        // At least one of the five content fields must hold non-whitespace text; a name alone is
        // not enough.
        if (new[] { w.Artist, w.Title, w.Wish, w.Greetings, w.MessageToModerator }.All(string.IsNullOrWhiteSpace))
            return "Bitte gib einen Musikwunsch, Grüße oder eine Nachricht ein.";

        foreach (var (label, value) in new[]
                 {
                     ("Interpret", w.Artist), ("Titel", w.Title), ("Musikwunsch", w.Wish),
                     ("Grüße", w.Greetings), ("Nachricht", w.MessageToModerator)
                 })
        {
            // These lengths are taken on the untrimmed values, so surrounding spaces count toward
            // the 500.
            if (value.Length > MaxFieldLength)
                return $"Das Feld \"{label}\" ist zu lang (höchstens {MaxFieldLength} Zeichen).";
        }

        // Links are the single most abused vector in such a form. No field needs one.
        var all = string.Join(' ', w.Name, w.Artist, w.Title, w.Wish, w.Greetings, w.MessageToModerator);
        if (Regex.Matches(all, @"(https?://|www\.)", RegexOptions.IgnoreCase).Count > 0)
            return "Links sind in der Wunschbox nicht erlaubt.";

        if (w.FillSeconds < MinFillSeconds)
            return "Bitte nimm dir einen Moment Zeit zum Ausfüllen.";

        // Count every accepted submission of the last 24 h.
        var now = _now();
        // Timestamps older than 24 hours are dropped only in memory here; the file is rewritten
        // only after the next accepted submission.
        _state.Submissions.RemoveAll(t => t < now.AddDays(-1));

        // With 10 accepted wishes inside the window, the 11th is refused until the oldest one ages
        // out.
        if (_state.Submissions.Count >= MaxWishesPerDay)
            return "Du hast heute schon sehr viele Wünsche gesendet. Bitte versuche es morgen wieder.";

        // Counted from the newest accepted wish.
        var last = _state.Submissions.Count > 0 ? _state.Submissions.Max() : DateTimeOffset.MinValue;
        // Example: last accepted at 12:00:00 and now 12:01:30.2 gives a wait of 29.8 s, shown as
        // "30 Sekunden". With no submissions, MinValue makes the wait negative, so no cool-down
        // applies.
        var wait = last.AddSeconds(MinSecondsBetweenWishes) - now;
        if (wait > TimeSpan.Zero)
            return $"Bitte warte noch {Math.Ceiling(wait.TotalSeconds)} Sekunden bis zum nächsten Wunsch.";

        return null;
    }

    /// <summary>
    /// Runs only after Validate has passed, so the stored LastName and the sent JSON hold the
    /// trimmed values.
    /// </summary>
    private static void Trim(WishRequest w)
    {
        w.Name = w.Name.Trim();
        w.Artist = w.Artist.Trim();
        w.Title = w.Title.Trim();
        w.Wish = w.Wish.Trim();
        w.Greetings = w.Greetings.Trim();
        w.MessageToModerator = w.MessageToModerator.Trim();
    }

    /// <summary>
    /// Connected is false whenever Error is set and Status is null; a reachable but closed box is
    /// Connected with IsOpen false.
    /// </summary>
    public sealed record StatusResult(bool Connected, WishboxStatus? Status, string? Error);
    public sealed record SubmitResult(bool Success, string Message);

    /// <summary>
    /// The flood guards' memory. Kept between launches on purpose: the cap and the
    /// cool-down are the whole point.
    /// </summary>
    public sealed class State
    {
        public string? LastName { get; set; }
        /// <summary>
        /// Generated once when a new State is created. The "N" format gives 32 hex digits with no
        /// hyphens.
        /// </summary>
        public string ClientId { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Holds the times of accepted submissions only. Validate prunes it to the last 24 hours,
        /// and SubmitAsync appends to it.
        /// </summary>
        public List<DateTimeOffset> Submissions { get; set; } = new();
    }

}
