/*
 * Queries the radio server's status and play history over HTTPS and turns the JSON replies into
 * records. The two fetch methods build a URL from the configured base address and stream id,
 * download the text and pass it to the static parsers. The parsers can also be called on their
 * own. On a failed request or unreadable reply, GetStatusAsync returns null and GetPlayedAsync
 * returns an empty list, so callers never see that exception unless the token was cancelled.
 */
using System.Net.Http;
using System.Text.Json;
using BraviVio.Core.Config;
using BraviVio.Core.Logging;
using BraviVio.Core.Metadata;
using BraviVio.Core.Models;
using BraviVio.Core.Util;

namespace BraviVio.Core.Services;

/// <summary>
/// Frage direkt an den Radioserver. Nutzt die Shoutcast-Endpunkte
/// /stats?sid=…&amp;json=1 und /played?sid=…&amp;type=json.
/// </summary>
public sealed class ShoutcastStatusClient
{
    private readonly AppConfig _config;
    private readonly HttpClient _http;

    /// <summary>
    /// When no client is passed, the shared Http.Client is used, so requests from this class share
    /// that instance.
    /// </summary>
    public ShoutcastStatusClient(AppConfig config, HttpClient? http = null)
    {
        _config = config;
        _http = http ?? Http.Client;
    }

    /// <summary>Serverstatus oder null, wenn der Radioserver nichts liefert.</summary>
    public async Task<ServerStatus?> GetStatusAsync(CancellationToken ct = default)
    {
        try
        {
            // TrimEnd('/') stops a base address ending in a slash from producing a double slash
            // before "stats".
            string url = $"{_config.ShoutcastBaseUrl.TrimEnd('/')}/stats?sid={_config.ShoutcastStreamId}&json=1";
            var json = await _http.GetStringAsync(Http.RequireHttps(url, "den Serverstatus"), ct).ConfigureAwait(false);
            return ParseStats(json);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Any failure, including a JSON error thrown by ParseStats, becomes null. The filter
            // lets the exception pass through when the token was cancelled, so cancellation still
            // reaches the caller.
            Log.Debug("Shoutcast-Status nicht abrufbar: " + ex.Message);
            return null;
        }
    }

    /// <summary>Zuletzt gesendete Titel, leer bei Fehlern.</summary>
    public async Task<List<(DateTimeOffset PlayedAt, TrackInfo Track)>> GetPlayedAsync(CancellationToken ct = default)
    {
        try
        {
            string url = $"{_config.ShoutcastBaseUrl.TrimEnd('/')}/played?sid={_config.ShoutcastStreamId}&type=json";
            var json = await _http.GetStringAsync(Http.RequireHttps(url, "den Server-Titelverlauf"), ct).ConfigureAwait(false);
            return ParsePlayed(json);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // As in GetStatusAsync, an empty list stands for any failure except cancellation.
            Log.Debug("Shoutcast-Titelverlauf nicht abrufbar: " + ex.Message);
            return new List<(DateTimeOffset, TrackInfo)>();
        }
    }

    /// <summary>Verarbeitet eine Shoutcast-Statusantwort (v1- oder v2-JSON).</summary>
    public static ServerStatus? ParseStats(string json)
    {
        using var doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // v2 kapselt die Werte in "streams", v1 liegt flach.
        if (root.TryGetProperty("streams", out var streams) && streams.ValueKind == JsonValueKind.Array && streams.GetArrayLength() > 0)
        {
            // Only the first stream of a v2 reply is read. A missing, non-array or empty "streams"
            // leaves the flat v1 root in place.
            root = streams[0];
        }

        // Returns null for a missing property. A JSON string is returned as its text and any other
        // value as its raw JSON, so the number 128 comes back as "128".
        static string? Str(JsonElement el, string name)
        {
            if (!el.TryGetProperty(name, out var p)) return null;
            return p.ValueKind == JsonValueKind.String ? p.GetString() : p.GetRawText();
        }
        // A missing or non-numeric value reads as 0. Both 128 and "128" parse to 128.
        static int Int(JsonElement el, string name)
        {
            return int.TryParse(Str(el, name), out int v) ? v : 0;
        }

        string? songtitle = Str(root, "songtitle");
        // Online is false only when streamstatus is exactly "0". If the property is missing, Str
        // returns null and the server counts as online.
        return new ServerStatus(
            SongTitle: string.IsNullOrWhiteSpace(songtitle) ? null : songtitle,
            Listeners: Int(root, "currentlisteners"),
            Bitrate: Int(root, "bitrate"),
            Content: Str(root, "content"),
            ServerTitle: Str(root, "servertitle"),
            Online: Str(root, "streamstatus") != "0",
            SampleRate: Int(root, "samplerate"));
    }

    /// <summary>Verarbeitet die Shoutcast-played-Liste (JSON-Array mit title/playedat).</summary>
    public static List<(DateTimeOffset PlayedAt, TrackInfo Track)> ParsePlayed(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var result = new List<(DateTimeOffset, TrackInfo)>();
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
        {
            return result;
        }
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // Entries without a string title or an integer playedat are skipped silently rather
            // than failing the whole list.
            if (el.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String
                && el.TryGetProperty("playedat", out var at) && at.ValueKind == JsonValueKind.Number
                && at.TryGetInt64(out long unix))
            {
                var track = TrackTitleParser.Parse(t.GetString());
                if (!track.IsEmpty)
                {
                    // playedat is read as Unix seconds and converted to local time. Titles that
                    // TrackTitleParser reports as empty are dropped.
                    result.Add((DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime(), track));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Values from ParseStats: counts and rates are 0 when missing or unreadable, and text fields
    /// are null.
    /// </summary>
    public sealed record ServerStatus(
        string? SongTitle,
        int Listeners,
        int Bitrate,
        string? Content,
        string? ServerTitle,
        bool Online,
        int SampleRate);
}
