/*
 * Loads the station's programme. The schedule API comes first (with the X-RME-Client header), then
 * the public schedule of the homepage, which carries the same JSON shape; failing both, the last
 * good result that was saved on disk is returned as a cached copy, else an empty schedule. Only
 * cancellation of the caller's token escapes as an exception.
 *
 * The JSON shape of both sources: { "entries": [ { "title", "moderator", "start", "end" (ISO 8601
 * with offset), "description", "moderatorImageUrl", "showImageUrl", "isAutoDj" } ] }.
 */
using System.Text.Json;
using BraviVio.Core.Config;
using BraviVio.Core.Logging;
using BraviVio.Core.Models;
using BraviVio.Core.Util;

namespace BraviVio.Core.Services;

/// <summary>
/// Sendeplan: API → Homepage → zwischengespeicherte Kopie → leer.
/// </summary>
public sealed class ScheduleService
{
    private readonly AppConfig _config;
    private readonly HttpClient _http;

    public ScheduleService(AppConfig config, HttpClient? http = null)
    {
        _config = config;
        _http = http ?? Http.Client;
    }

    public async Task<ScheduleData> LoadAsync(CancellationToken ct = default)
    {
        var sources = new[]
        {
            (Url: _config.ScheduleApiUrl, Kind: DataSourceKind.Api, Context: "Sendeplan-API"),
            (Url: _config.ScheduleHtmlUrl, Kind: DataSourceKind.Website, Context: "Sendeplan der Homepage"),
        };
        foreach (var source in sources)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, Http.RequireHttps(source.Url, "den Sendeplan"));
                if (source.Kind == DataSourceKind.Api)
                    req.Headers.Add("X-RME-Client", _config.ApiClientKey);
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                var data = new ScheduleData
                {
                    Entries = Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)),
                    Source = source.Kind,
                    FetchedAt = DateTimeOffset.Now,
                };
                // Saved only after parsing succeeded, so a broken reply never replaces the copy.
                JsonFile.TrySave(AppPaths.ScheduleCacheFile, data);
                return data;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log.Warn(ApiException.From(ex, source.Context).Message);
            }
        }

        // The cached copy keeps the FetchedAt of the load that saved it, so its age can be shown.
        var cached = JsonFile.Load(AppPaths.ScheduleCacheFile, () => new ScheduleData()).Value;
        if (cached.Entries.Count > 0)
        {
            cached.Source = DataSourceKind.Cache;
            return cached;
        }
        return new ScheduleData { Source = DataSourceKind.None };
    }

    /// <summary>
    /// Reads the "entries" array; a missing array or an unreadable time throws, so the caller
    /// moves on to the next source.
    /// </summary>
    private static List<ScheduleEntry> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("entries", out var arr) || arr.ValueKind != JsonValueKind.Array)
            throw new ApiException(ApiErrorKind.InvalidData, "Sendeplan: Feld \"entries\" fehlt.");
        var entries = arr.Deserialize<List<ScheduleEntry>>(JsonFile.Options)!;
        foreach (var e in entries)
        {
            e.Title = TextRepair.Fix(e.Title) ?? "";
            e.Moderator = TextRepair.Fix(e.Moderator) ?? "";
            e.Description = TextRepair.Fix(e.Description)!;
            e.ModeratorImageUrl = HttpsOrNull(e.ModeratorImageUrl)!;
            e.ShowImageUrl = HttpsOrNull(e.ShowImageUrl)!;
        }
        return entries.OrderBy(e => e.Start).ToList();
    }

    /// <summary>Only https addresses are loaded or opened; anything else becomes null.</summary>
    public static string? HttpsOrNull(string? url) => Http.IsSecure(url) ? url : null;
}
