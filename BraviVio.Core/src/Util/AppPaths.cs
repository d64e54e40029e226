/*
 * The program's folders and files: the install folder, a "BraviVio" folder in the user's local
 * and roaming application data, and the caches, logs and state files below them. Every path is
 * resolved on each access, and each folder is created before it is handed out.
 */
namespace BraviVio.Core.Util;

public static class AppPaths
{
    public static string InstallDirectory => AppContext.BaseDirectory;

    /// <summary>Caches, logs and other data that stay on this computer.</summary>
    public static string LocalData => Folder(UserFolder(Environment.SpecialFolder.LocalApplicationData), "BraviVio");

    /// <summary>The user's settings and configuration.</summary>
    public static string RoamingData => Folder(UserFolder(Environment.SpecialFolder.ApplicationData), "BraviVio");

    public static string LogDirectory => Folder(LocalData, "Logs");
    public static string CoverCache => Folder(LocalData, "Covers");
    public static string ImageCache => Folder(LocalData, "Images");
    public static string UpdateDirectory => Folder(LocalData, "Updates");

    public static string SettingsFile => Path.Combine(RoamingData, "settings.json");
    /// <summary>The user's overrides of the install config.</summary>
    public static string UserConfigFile => Path.Combine(RoamingData, "config.json");
    public static string EventsCacheFile => Path.Combine(LocalData, "events-cache.json");
    public static string WishboxStateFile => Path.Combine(LocalData, "wishbox-state.json");
    public static string ScheduleCacheFile => Path.Combine(LocalData, "schedule-cache.json");
    public static string HistoryFile => Path.Combine(LocalData, "history.json");

    /// <summary>Without Create, a folder that does not exist yet comes back as "".</summary>
    private static string UserFolder(Environment.SpecialFolder folder)
        => Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create);

    private static string Folder(string parent, string name)
    {
        var path = Path.Combine(parent, name);
        Directory.CreateDirectory(path);
        return path;
    }
}
