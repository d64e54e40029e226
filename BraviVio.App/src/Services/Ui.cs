/*
 * Small helpers for the user interface: the application's dispatcher, posting work to the UI
 * thread, opening web addresses and folders, and copying text to the clipboard. Post drops the
 * action when no application dispatcher exists yet or when it is shutting down, so callers on any
 * thread can use it at any time.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using BraviVio.Core.Logging;
using BraviVio.Core.Util;

namespace BraviVio.App.Services;

public static class Ui
{
    public static Dispatcher Dispatcher => System.Windows.Application.Current.Dispatcher;

    /// <summary>Führt die Aktion später auf dem UI-Thread aus.</summary>
    public static void Post(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;
        dispatcher.BeginInvoke(action);
    }

    /// <summary>Öffnet eine https-Adresse im Browser; eine leere oder unsichere Adresse öffnet nichts.</summary>
    public static void OpenUrl(string? url)
    {
        if (!Http.IsSecure(url)) return;
        try { Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn($"Adresse konnte nicht geöffnet werden ({url}).", ex); }
    }

    public static void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Warn($"Ordner konnte nicht geöffnet werden ({path}).", ex); }
    }

    /// <summary>False, wenn die Zwischenablage gerade von einem anderen Programm blockiert ist.</summary>
    public static bool CopyText(string text)
    {
        try
        {
            System.Windows.Clipboard.SetText(text);
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug("Zwischenablage: " + ex.Message);
            return false;
        }
    }
}
