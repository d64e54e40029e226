/*
 * Downloads the event list from the configured HTTPS address and turns it into event items sorted
 * by start. Each successful result is saved as an offline copy, which is used when the download or
 * parsing fails. An event counts as over once its end has passed, or six hours after its start
 * when no end is given; this applies to fresh and cached data alike. Static helpers format an
 * event's date range and a countdown to its start in German.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using BraviVio.Core.Config;
using BraviVio.Core.Models;
using BraviVio.Core.Util;

namespace BraviVio.Core.Services;

/// <summary>
/// Liest die Veranstaltungsliste von der API.
/// </summary>
public sealed class EventService
{
    private readonly AppConfig _config;
    private readonly HttpClient _http;

    public EventService(AppConfig config, HttpClient? http = null)
    {
        _config = config;
        _http = http ?? Http.Client;
    }

    /// <summary>
    /// FromCache is true only when the fallback found events, and Error holds the failure's message
    /// whenever the download or parsing failed.
    /// </summary>
    public sealed record Result(List<EventItem> Events, bool Connected, bool FromCache = false, string? Error = null);

    public async Task<Result> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            var url = Http.RequireHttps(_config.EventsApiUrl, "die Veranstaltungen");
            using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var list = Parse(json);
            // Saving happens only after parsing succeeded, so a malformed response never
            // overwrites the offline copy.
            JsonFile.TrySave(AppPaths.EventsCacheFile, list);
            return new Result(list, true);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            var api = ApiException.From(ex, "Veranstaltungs-API");
            // The cached list is filtered again because events may have ended since it was saved.
            var cached = JsonFile.Load(AppPaths.EventsCacheFile, () => new List<EventItem>()).Value
                .Where(e => (e.End ?? e.Start.AddHours(6)) > DateTimeOffset.Now).ToList();
            // After an error, Connected stays true only when the error was neither a missing
            // connection nor a timeout and the cache still has events.
            bool offline = api.Kind == ApiErrorKind.NotConnected || api.Kind == ApiErrorKind.Timeout;
            return new Result(cached, !offline && cached.Count > 0, cached.Count > 0, api.Message);
        }
    }

    public static List<EventItem> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing or non-array "events" field throws, which sends LoadAsync to its cache
        // fallback.
        if (!root.TryGetProperty("events", out var arr) || arr.ValueKind != JsonValueKind.Array)
            throw new ApiException(ApiErrorKind.InvalidData, "Veranstaltungs-API: Feld \"events\" fehlt.");

        var list = new List<EventItem>();
        foreach (var e in arr.EnumerateArray())
        {
            // Returns strings after TextRepair.Fix and numbers as their raw text, so an id of 42
            // becomes "42"; any other kind, or a missing field, gives null.
            string? Get(string n) => e.TryGetProperty(n, out var v)
                && (v.ValueKind == JsonValueKind.String || v.ValueKind == JsonValueKind.Number)
                    ? (v.ValueKind == JsonValueKind.String ? TextRepair.Fix(v.GetString()) : v.GetRawText())
                    : null;
            // Entries without a parsable start are dropped, and times without an offset are read
            // as local time.
            if (!DateTimeOffset.TryParse(Get("start"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out var start))
                continue;
            DateTimeOffset? end = DateTimeOffset.TryParse(Get("end"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var en) ? en : null;
            // nur https werden als Banner geladen / im Browser geöffnet
            string? banner = ScheduleService.HttpsOrNull(Get("banner"));
            string? link = ScheduleService.HttpsOrNull(Get("link"));

            list.Add(new EventItem
            {
                Id = Get("id") ?? Guid.NewGuid().ToString("N"),
                Title = Get("title") ?? "Veranstaltung",
                Description = Get("description"),
                Start = start,
                End = end,
                AllDay = e.TryGetProperty("allDay", out var d) && d.ValueKind == JsonValueKind.True,
                BannerUrl = banner,
                Link = link,
            });
        }
        var now = DateTimeOffset.Now;
        return list.Where(e => (e.End ?? e.Start.AddHours(6)) > now).OrderBy(e => e.Start).ToList();
    }

    public static string DateText(EventItem ev)
    {
        var de = CultureInfo.GetCultureInfo("de-DE");
        var start = ev.Start.ToLocalTime();
        var end = ev.End?.ToLocalTime();
        if (ev.AllDay)
        {
            // Mehrtägige Ganztagsveranstaltung: Anfang – Ende aus den Kalenderdaten
            if (end.HasValue && end.Value.Date > start.Date)
                return start.ToString("dddd, dd.MM.", de) + " – "
                    + end.Value.ToString("dddd, dd.MM.yyyy", de) + " · ganztägig";
            return start.ToString("dddd, dd. MMMM yyyy", de) + " · ganztägig";
        }
        var txt = start.ToString("dddd, dd. MMMM yyyy · HH:mm", de);
        if (end is null) return txt + " Uhr";
        // An end on the same day shows only its time, as in "… · 20:00 – 23:00 Uhr"; otherwise the
        // end's date and time follow.
        if (end.Value.Date == start.Date) return $"{txt} – {end.Value:HH:mm} Uhr";
        return txt + " Uhr – " + end.Value.ToString("dd.MM. HH:mm", de) + " Uhr";
    }

    public static string Countdown(EventItem e, DateTimeOffset now)
    {
        // Once started, an event without an end always shows as running.
        if (now >= e.Start)
            return !e.End.HasValue || now < e.End.Value ? "Läuft gerade!" : "Beendet";
        var left = e.Start - now;
        // The hh:mm:ss format shows only the part below one day, so whole days are written before
        // it: 1 day 3 h 5 min left gives "noch 1 Tag 03:05:00".
        return left.TotalDays >= 1
            ? $"noch {(int)left.TotalDays} {((int)left.TotalDays == 1 ? "Tag" : "Tage")} {left:hh\\:mm\\:ss}"
            : $"noch {left:hh\\:mm\\:ss}";
    }
}
