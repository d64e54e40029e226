/*
 * Turns launch at user login on or off through a value under the current user's Run key, and
 * reports whether that value is present. Registry errors are caught, so both methods return false
 * instead of throwing, and Set also logs the cause.
 */
using Microsoft.Win32;
using BraviVio.Core.Logging;

namespace BraviVio.Windows;

/// <summary>Autostart über den Run-Schlüssel der Benutzer-Registry (HKCU) – kein Administratorrecht nötig.</summary>
public static class Autostart
{
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    public const string ValueName = "BraviVioPlayer";

    public static bool IsEnabled()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            var v = k?.GetValue(ValueName) as string;
            // Counts as enabled only when the value exists as a non-empty string. A missing key, a
            // missing value or a value that is not a string all give false.
            return v is { Length: > 0 };
        }
        catch { return false; }
    }

    public static bool Set(bool enabled, string exePath)
    {
        try
        {
            // CreateSubKey opens the key for writing, or creates it if it is absent, so enabling
            // also works on a profile that has no Run key yet.
            using var k = Registry.CurrentUser.CreateSubKey(RunKey, true)!;
            // Quotes the path so spaces in it survive, and appends --autostart. Disabling deletes
            // the value and does not fail when it is already gone.
            if (enabled)
                k.SetValue(ValueName, $"\"{exePath}\" --autostart");
            else
                k.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex) { Log.Warn("Autostart konnte nicht geändert werden.", ex); return false; }
    }
}
