/*
 * Adds an album name and a cover picture to a track. It queries a configured search URL, picks a
 * result whose artist and title both match, and saves the image plus a sidecar album text file in
 * a cache directory. Lookups go through three layers in order: an in-memory dictionary keyed by
 * the track key, then files on disk named by a hash of that key, then the network. After each new
 * download the cache directory is trimmed to the newest 300 pictures.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraviVio.Core.Config;
using BraviVio.Core.Logging;
using BraviVio.Core.Models;
using BraviVio.Core.Util;

namespace BraviVio.Core.Services;

public sealed class CoverService
{
    private readonly AppConfig _config;
    private readonly HttpClient _http;
    private readonly string _cacheDir;
    /// <summary>
    /// Holds one result per track for the lifetime of this instance, including (null, null) for
    /// searches that got an error status or no matching result, so those are not requested again;
    /// exceptions are not recorded here, so they are retried on the next call.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string? album, string? path)> _memory = new();

    public CoverService(AppConfig config, HttpClient? http = null, string? cacheDir = null)
    {
        _config = config;
        _http = http ?? Http.Client;
        _cacheDir = cacheDir ?? AppPaths.CoverCache;
    }

    /// <summary>Ergänzt einen Titel um Album + Cover. Liefert immer ein Ergebnis (ggf. unverändert).</summary>
    public async Task<TrackInfo> EnrichAsync(TrackInfo track, CancellationToken ct = default)
    {
        if (track.IsEmpty || track.NoTitle || string.IsNullOrWhiteSpace(track.Artist))
            return track;

        // A remembered picture that the cache trim has deleted since is looked up again.
        if (_memory.TryGetValue(track.Key, out var cached) && (cached.path == null || File.Exists(cached.path)))
            return track with { Album = cached.album, CoverPath = cached.path };

        // The file name is the first 20 hex characters of the SHA-1 of the track key, and the
        // album name is stored beside it in a file with the extra ".album" suffix.
        var localFile = Path.Combine(_cacheDir, Hash(track.Key) + ".jpg");
        string meta = localFile + ".album";
        if (File.Exists(localFile))
        {
            // A picture without its sidecar file still counts as a hit, just with no album name.
            var album = File.Exists(meta) ? File.ReadAllText(meta) : null;
            _memory[track.Key] = (album, localFile);
            return track with { Album = string.IsNullOrWhiteSpace(album) ? null : album, CoverPath = localFile };
        }

        // Any failure below returns the track unchanged, but the filter on the catch lets
        // cancellation propagate to the caller.
        try
        {
            // The configured URL is a format string whose placeholder receives the escaped text
            // "Artist Title".
            var url = string.Format(_config.CoverLookupUrl, Uri.EscapeDataString(track.Artist + " " + track.Title));
            using var resp = await _http.GetAsync(Http.RequireHttps(url, "die Coversuche"), ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _memory[track.Key] = (null, null);
                return track;
            }

            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var match = PickBestMatch(json, track);
            if (match is null)
            {
                _memory[track.Key] = (null, null);
                return track;
            }

            // Cover laden + cachen (nur über gesicherte Verbindung)
            string? path = null;
            var coverUrl = match.Value.coverUrl;
            // Without a usable secure picture, the album is still returned with a null path and
            // nothing is written to disk.
            if (coverUrl != null && Http.IsSecure(coverUrl))
            {
                var bytes = await _http.GetByteArrayAsync(coverUrl, ct).ConfigureAwait(false);
                // Only downloads between 501 and 4,999,999 bytes are kept; anything else leaves
                // the cover path null.
                if (bytes.Length > 500 && bytes.Length < 5_000_000)
                {
                    await File.WriteAllBytesAsync(localFile, bytes, ct).ConfigureAwait(false);
                    await File.WriteAllTextAsync(meta, match.Value.album ?? "", ct).ConfigureAwait(false);
                    path = localFile;
                    TrimCache();
                }
            }

            _memory[track.Key] = (match.Value.album, path);
            return track with { Album = match.Value.album, CoverPath = path, CoverUrl = match.Value.coverUrl };
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Debug("Coversuche fehlgeschlagen: " + ex.Message);
            return track; // ohne Cover weiter — kein Stack-Trace beim Nutzer
        }
    }

    /// <summary>Wählt den besten Treffer: Interpret + Titel müssen (normalisiert) zusammenpassen.</summary>
    public static (string? album, string? coverUrl)? PickBestMatch(string json, TrackInfo track)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("results", out var results)) return null;

        string wantArtist = TrackInfo.Normalize(track.Artist);
        string wantTitle = TrackInfo.Normalize(StripExtras(track.Title));
        (string?, string?)? best = null;
        int bestScore = 0;

        foreach (var r in results.EnumerateArray())
        {
            string artist = TrackInfo.Normalize(r.TryGetProperty("artistName", out var a) ? a.GetString() ?? "" : "");
            string trackName = TrackInfo.Normalize(StripExtras(r.TryGetProperty("trackName", out var t) ? t.GetString() ?? "" : ""));
            int score = 0;
            // A result needs both artist and title to match by containment in either direction, so
            // only a score of 4 passes; a later result with the same score never replaces an
            // earlier one, so the first full match wins.
            if (artist.Length > 0 && (artist.Contains(wantArtist) || wantArtist.Contains(artist))) score += 2;
            if (trackName.Length > 0 && (trackName.Contains(wantTitle) || wantTitle.Contains(trackName))) score += 2;
            if (score < 4) continue;

            var album = r.TryGetProperty("collectionName", out var al) ? al.GetString() : null;
            var art = r.TryGetProperty("artworkUrl100", out var art100) ? art100.GetString() : null;
            // Rewrites the size segment of the artwork URL to request the larger picture.
            if (art != null) art = art.Replace("100x100bb", "600x600bb");
            if (score > bestScore) { best = (album, art); bestScore = score; }
        }
        return best;
    }

    /// <summary>Feat./Edit-Zusätze und Klammertexte für den Vergleich entfernen.</summary>
    private static string StripExtras(string s)
    {
        // Removes every bracketed part together with the whitespace before it, matching
        // non-greedily, so "Song (Radio Edit) [Live]" becomes "Song".
        s = Regex.Replace(s, @"\s*[\(\[].*?[\)\]]", "");
        int i = s.IndexOf(" feat", StringComparison.OrdinalIgnoreCase);
        // Cuts at the first " feat" in any letter case, so "Song feat. X" becomes "Song"; a match
        // at index 0 leaves the string unchanged.
        return i > 0 ? s[..i] : s;
    }

    private static string Hash(string s) =>
        Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(s))).Substring(0, 20).ToLowerInvariant();

    private void TrimCache()
    {
        try
        {
            var dir = new DirectoryInfo(_cacheDir);
            // Sorted newest first, every picture past the first 300 is deleted along with its
            // ".album" file.
            foreach (var f in dir.GetFiles("*.jpg").OrderByDescending(f => f.LastWriteTimeUtc).ToList().Skip(300))
            {
                f.Delete();
                File.Delete(f.FullName + ".album");
            }
        }
        catch { /* Cache ist nur ein Komfort */ }
    }
}
