/*
 * Reads and writes the program's JSON files with one set of serializer options (camelCase,
 * case-insensitive, enums as text). Load falls back to a fresh value for a missing file and moves
 * a corrupt file aside to a backup; TrySave writes a temporary file first and then replaces the
 * old one, so a failed save never leaves half a file behind.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BraviVio.Core.Logging;

namespace BraviVio.Core.Util;

/// <summary>
/// The loaded value; WasCorrupt is true when the file could not be read as JSON and was moved
/// to BackupPath (null when even that move failed).
/// </summary>
public sealed record JsonLoadResult<T>(T Value, bool WasCorrupt = false, string? BackupPath = null);

public static class JsonFile
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static JsonLoadResult<T> Load<T>(string path, Func<T> factory)
    {
        string text;
        try
        {
            if (!File.Exists(path)) return new JsonLoadResult<T>(factory());
            text = File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            // An unreadable (e.g. locked) file is left alone: it is not known to be broken.
            Log.Warn($"Datei konnte nicht gelesen werden: {path}", ex);
            return new JsonLoadResult<T>(factory());
        }
        try
        {
            var value = JsonSerializer.Deserialize<T>(text, Options);
            if (value is not null) return new JsonLoadResult<T>(value);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            Log.Warn($"Datei ist beschädigt: {path}", ex);
        }
        string? backup = $"{path}.{DateTime.Now:yyyyMMdd-HHmmss}.bak";
        try { File.Move(path, backup, overwrite: true); }
        catch (Exception ex) { Log.Warn($"Sicherung von {path} fehlgeschlagen.", ex); backup = null; }
        return new JsonLoadResult<T>(factory(), true, backup);
    }

    public static bool TrySave<T>(string path, T value)
    {
        var tmp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Datei konnte nicht gespeichert werden: {path}", ex);
            try { File.Delete(tmp); } catch { }
            return false;
        }
    }
}
