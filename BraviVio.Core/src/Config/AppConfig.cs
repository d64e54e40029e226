/*
 * The station's addresses and texts. Load reads the install config that ships with the program
 * (BraviVio.config.json in the install folder) and then the user's own config file over it. A
 * missing install file, an unreadable file or an address that is not https adds a German warning
 * for the user, and the value read before stays in place.
 */
using System.Reflection;
using System.Text.Json;
using BraviVio.Core.Logging;
using BraviVio.Core.Util;

namespace BraviVio.Core.Config;

public sealed class AppConfig
{
    public const string InstallFileName = "BraviVio.config.json";

    public string StationName { get; set; } = "BraviVio";
    public string Slogan { get; set; } = "";
    public string StreamUrl { get; set; } = "";
    /// <summary>Tried in this order after StreamUrl.</summary>
    public List<string> FallbackStreamUrls { get; set; } = new();
    public string ShoutcastBaseUrl { get; set; } = "";
    public int ShoutcastStreamId { get; set; } = 1;
    public string ScheduleApiUrl { get; set; } = "";
    public string ScheduleHtmlUrl { get; set; } = "";
    public string SchedulePageUrl { get; set; } = "";
    public string EventsApiUrl { get; set; } = "";
    public string EventsPageUrl { get; set; } = "";
    public string WishboxStatusUrl { get; set; } = "";
    public string WishboxSubmitUrl { get; set; } = "";
    /// <summary>Sent as the X-RME-Client header to the station's APIs.</summary>
    public string ApiClientKey { get; set; } = "";
    public string UpdateManifestUrl { get; set; } = "";
    /// <summary>A format string; {0} receives the escaped "Artist Title".</summary>
    public string CoverLookupUrl { get; set; } = "";
    public string HomepageUrl { get; set; } = "";
    public string ImprintUrl { get; set; } = "";
    public string PrivacyUrl { get; set; } = "";
    /// <summary>The station's social media addresses, one button each on the social page.</summary>
    public List<string> SocialUrls { get; set; } = new();

    public static AppConfig Load(string installDirectory, string userConfigFile, ref List<string> warnings)
    {
        var config = new AppConfig();
        var installFile = Path.Combine(installDirectory, InstallFileName);
        if (File.Exists(installFile))
            Apply(config, installFile, "Die Programmkonfiguration", warnings);
        else
            warnings.Add($"Die Programmkonfiguration ({InstallFileName}) fehlt. Der Player verwendet Standardwerte.");
        if (File.Exists(userConfigFile))
            Apply(config, userConfigFile, "Die eigene Konfiguration", warnings);
        return config;
    }

    /// <summary>Sets every known property that the file names, ignoring case.</summary>
    private static void Apply(AppConfig config, string file, string label, List<string> warnings)
    {
        Dictionary<string, JsonElement>? values;
        try
        {
            values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file), JsonFile.Options);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"Konfiguration nicht lesbar: {file}", ex);
            warnings.Add($"{label} ({file}) ist nicht lesbar und wird nicht verwendet.");
            return;
        }
        foreach (var (name, element) in values ?? new())
        {
            var property = typeof(AppConfig).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property is null) continue;
            object? value;
            try { value = element.Deserialize(property.PropertyType, JsonFile.Options); }
            catch (JsonException)
            {
                warnings.Add($"{label}: Der Wert von \"{property.Name}\" ist ungültig und wird nicht verwendet.");
                continue;
            }
            if (value is null) continue;
            var addresses = value as List<string> ?? (property.Name.EndsWith("Url") ? new List<string> { (string)value } : null);
            if (addresses != null && addresses.Any(a => !Http.IsSecure(a)))
            {
                warnings.Add($"{label}: \"{property.Name}\" ist keine sichere https-Adresse und wird nicht verwendet.");
                continue;
            }
            property.SetValue(config, value);
        }
    }
}
