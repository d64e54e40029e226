/*
 * Offers and fetches program updates, but only ones whose manifest carries a valid RSA signature.
 * CheckAsync downloads the manifest and validates its fields in ParseManifest. It then compares
 * versions with IsNewer and checks the signature over SignaturePayload with the stored public key.
 * DownloadAsync checks the signature again and streams the file into a ".download" temporary file
 * with progress reports. It then compares the SHA-256 and size with the signed manifest and only
 * then moves the file to its final name. Any failure removes the temporary file.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraviVio.Core.Config;
using BraviVio.Core.Logging;
using BraviVio.Core.Models;
using BraviVio.Core.Util;

namespace BraviVio.Core.Services;

/// <summary>
/// Updates: Manifest per HTTPS – Version, Download-URL, SHA-256-Prüfsumme
/// UND Signatur über allem. Signaturprüfung mit dem mitgelieferten
/// öffentlichen Schlüssel (RSA-Pkcs1-SHA256); ohne Schlüssel wird kein
/// Update angeboten. Kein stilles Nachladen, Benutzer bestätigt.
/// </summary>
public sealed class UpdateService
{
    private readonly AppConfig _config;
    private readonly HttpClient _http;
    /// <summary>
    /// If this key is null or blank, VerifySignature always returns false, so no update is ever
    /// offered or downloaded.
    /// </summary>
    private readonly string? _publicKeyPem;

    public Version CurrentVersion { get; }

    public UpdateService(AppConfig config, Version currentVersion, string? publicKeyPem, HttpClient? http = null)
    {
        _config = config;
        CurrentVersion = currentVersion;
        _publicKeyPem = publicKeyPem;
        // Without an injected client, a dedicated one is created with a ten-minute span, separate
        // from the shared client.
        _http = http ?? Http.Create(TimeSpan.FromMinutes(10));
    }

    /// <summary>Manifest abrufen und prüfen. Rückgabe: (Connected, UpdateInfo?, Message).</summary>
    public async Task<CheckResult> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // The manifest address goes through Http.RequireHttps before the request, and a
            // non-success status throws into the catch below.
            Uri uri = Http.RequireHttps(_config.UpdateManifestUrl, "den Updateserver");
            using var resp = await _http.GetAsync(uri, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var info = ParseManifest(json);
            // The version is compared before the signature is checked. A manifest that is not
            // newer therefore reports the current version even if its signature is bad.
            if (!IsNewer(info.Version, CurrentVersion))
            {
                return new CheckResult(true, null, "Du verwendest die aktuelle Version (" + CurrentVersion.ToString(3) + ").");
            }
            if (!VerifySignature(info, _publicKeyPem))
            {
                Log.Warn("Update " + info.Version + ": Signatur ungültig – Update wird nicht angeboten.");
                // Connected stays true: the server answered, but the update is withheld and
                // Available is null.
                return new CheckResult(true, null,
                    "Ein Update wurde gefunden, aber seine digitale Signatur ist ungültig. Aus Sicherheitsgründen wird es nicht installiert.");
            }
            return new CheckResult(true, info, "Version " + info.Version + " ist verfügbar.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Every other failure gives Connected false. A NotConnected error gets its own
            // message, and any other error uses the message built by ApiException.From.
            var ae = ApiException.From(ex, "Updateprüfung");
            return new CheckResult(false, null, ae.Kind == ApiErrorKind.NotConnected
                ? "Der Updateserver ist noch nicht eingerichtet (noch nicht verbunden)."
                : ae.Message);
        }
    }

    public static UpdateInfo ParseManifest(string json)
    {
        // A JSON "null" deserializes to null and throws InvalidData here. Any field check below
        // that fails throws the same kind.
        var info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonFile.Options)
            ?? throw new ApiException(ApiErrorKind.InvalidData, "Updateinformationen fehlen.");
        if (!Version.TryParse(info.Version, out _))
        {
            throw new ApiException(ApiErrorKind.InvalidData, "Ungültige Versionsnummer im Update.");
        }
        if (!Http.IsSecure(info.DownloadUrl))
        {
            throw new ApiException(ApiErrorKind.InvalidData, "Die Update-Datei muss per HTTPS geladen werden.");
        }
        // Only the length is checked: the hash must be exactly 64 characters, the length of a hex
        // SHA-256. Its content is compared later, in DownloadAsync.
        if (info.Sha256.Length != 64)
        {
            throw new ApiException(ApiErrorKind.InvalidData, "Prüfsumme des Updates fehlt.");
        }
        return info;
    }

    /// <summary>Vergleicht Versionen; fehlende Teile zählen als 0,
    /// "3.2" vergleicht also wie "3.2.0.0".</summary>
    public static bool IsNewer(string version, Version current)
        => Version.TryParse(version, out var v) && Normalize(v) > Normalize(current);

    private static Version Normalize(Version v)
        => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>Die signierte Nachricht: alles, was der Installer tut.</summary>
    public static string SignaturePayload(UpdateInfo i)
        => $"{i.Version.Trim()}\n{i.DownloadUrl.Trim()}\n{i.Sha256.Trim().ToLowerInvariant()}\n{i.Size}";

    /// <summary>
    /// The signature covers version, download URL, hash and size, so once it verifies, the values
    /// DownloadAsync checks against are the signed ones. The version, URL and hash are trimmed and
    /// the hash is lowercased before signing, so stray spaces or hex case in the manifest do not
    /// change the payload.
    /// </summary>
    public static bool VerifySignature(UpdateInfo info, string? publicKeyPem)
    {
        // A missing key or missing signature counts as invalid, not as "nothing to check".
        if (string.IsNullOrWhiteSpace(publicKeyPem) || string.IsNullOrWhiteSpace(info.Signature))
        {
            return false;
        }
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem.AsSpan());
            byte[] data = Encoding.UTF8.GetBytes(SignaturePayload(info));
            byte[] sig = Convert.FromBase64String(info.Signature);
            return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            // Bad PEM text, invalid Base64 or a key that cannot be imported is logged and treated
            // as an invalid signature. Other exception types are not caught here.
            Log.Warn("Updatesignatur konnte nicht geprüft werden.", ex);
            return false;
        }
    }

    /// <summary>
    /// Datei herunterladen, Prüfsumme prüfen, erst nach Erfolg in die
    /// Updates-Ablage verschieben (sonst verwerfen). Rückgabe: Pfad der Datei.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        // The signature is checked again because DownloadAsync can be called with any UpdateInfo,
        // not only one returned by CheckAsync.
        if (!VerifySignature(info, _publicKeyPem))
        {
            throw new ApiException(ApiErrorKind.Rejected, "Die Signatur des Updates ist ungültig.");
        }
        string target = Path.Combine(AppPaths.UpdateDirectory, "Stream-Player-Setup-" + info.Version + ".exe");
        // Data is written only to this side file. The target name never holds unchecked content,
        // and an earlier file for the same version is replaced only at the final move.
        string tmp = target + ".download";
        try
        {
            using var resp = await _http.GetAsync(Http.RequireHttps(info.DownloadUrl, "das Update"),
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            // The header length is preferred and Size is the fallback. If both are 0 or missing,
            // no progress is reported at all.
            long total = resp.Content.Headers.ContentLength ?? info.Size;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = File.Create(tmp))
            {
                var buffer = new byte[81_920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;
                    if (total > 0)
                    {
                        // Example: 40,960 of 81,920 bytes reports 0.5. Math.Min caps the value at
                        // 1.0 if more bytes arrive than announced.
                        progress?.Report(Math.Min(1.0, done / (double)total));
                    }
                    // The limit is checked after each chunk, so the file can exceed 500,000,000
                    // bytes by up to one buffer before the download stops.
                    if (done > 500_000_000)
                    {
                        throw new ApiException(ApiErrorKind.Rejected, "Die Update-Datei ist unerwartet groß.");
                    }
                }
            }

            string actual = await ComputeSha256Async(tmp, ct).ConfigureAwait(false);
            // The comparison ignores case and surrounding spaces, matching the lowercase hex from
            // ComputeSha256Async.
            if (!string.Equals(actual, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new ApiException(ApiErrorKind.Rejected, "Die Prüfsumme der heruntergeladenen Datei stimmt nicht. Das Update wurde verworfen.");
            }
            // A Size of 0 or less skips the length check. The hash check above still applies.
            if (info.Size > 0 && new FileInfo(tmp).Length != info.Size)
            {
                throw new ApiException(ApiErrorKind.Rejected, "Die Größe der heruntergeladenen Datei stimmt nicht. Das Update wurde verworfen.");
            }

            // The move happens only after the hash and size checks pass.
            File.Move(tmp, target, overwrite: true);
            Log.Info("Update " + info.Version + " heruntergeladen und geprüft: " + target);
            return target;
        }
        catch
        {
            // Cleanup runs for every failure, including cancellation and rejected checks, then the
            // original exception is rethrown. A failed delete is ignored so that it cannot hide
            // that exception.
            try { File.Delete(tmp); } catch { /* ignorieren */ }
            throw;
        }
    }

    /// <summary>SHA-256 einer Datei als Hex-Text in Kleinbuchstaben.</summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken ct = default)
    {
        await using var fs = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        // Convert.ToHexString gives uppercase hex, so the result is lowercased to match the form
        // used in SignaturePayload.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Connected tells whether the manifest was fetched and parsed. Available is non-null only for
    /// a newer, correctly signed update.
    /// </summary>
    public sealed record CheckResult(bool Connected, UpdateInfo? Available, string Message);
}
