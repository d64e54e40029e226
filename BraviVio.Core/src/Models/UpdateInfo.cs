/*
 * The update manifest: version, download address, SHA-256, size, signature and changelog. Strings
 * default to empty so that a manifest lacking a field fails UpdateService's checks instead of
 * passing them as null.
 */
namespace BraviVio.Core.Models;

public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    /// <summary>Hex SHA-256 of the installer.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>Size of the installer in bytes; 0 or less skips the size check.</summary>
    public long Size { get; set; }
    /// <summary>Base64 RSA-PKCS#1-SHA256 signature over UpdateService.SignaturePayload.</summary>
    public string Signature { get; set; } = "";
    public List<string> Changelog { get; set; } = new();
}
