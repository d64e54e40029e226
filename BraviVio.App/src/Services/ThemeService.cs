/*
 * Loads a theme dictionary named after the enum value and keeps it in the first slot of the
 * application's merged dictionaries. It then records the theme and raises ThemeChanged. If
 * anything fails, the error is logged and Current stays as it was.
 */
using System.Windows;
using BraviVio.Core.Config;
using BraviVio.Core.Logging;

namespace BraviVio.App.Services;

/// <summary>
/// Tauscht das Wörterbuch der aktuell aktiven Design-Datei am ERSTEN Platz der
/// Ressourcen aus. Alles, was {DynamicResource} nutzt, folgt der Änderung sofort.
/// </summary>
public static class ThemeService
{
    public static ThemeKind Current { get; private set; }

    public static event Action ThemeChanged;

    /// <summary>
    /// Values not listed here fall back to the enum name.
    /// </summary>
    public static string DisplayName(ThemeKind t) => t switch
    {
        ThemeKind.Mystic => "Mystic-Lila",
        ThemeKind.Dark => "Dark Mode",
        ThemeKind.Light => "Light Mode",
        ThemeKind.Christmas => "Weihnachten",
        ThemeKind.Halloween => "Halloween",
        _ => t.ToString(),
    };

    public static void Apply(ThemeKind theme)
    {
        try
        {
            // The file name is the enum name, so Dark loads /Themes/Dark.xaml. A missing file
            // throws here, before the resources change.
            var dict = new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/Themes/{theme}.xaml", UriKind.Absolute),
            };
            // Slot 0 counts as a theme only if it contains the key "Theme.Name"; otherwise the new
            // dictionary is inserted in front and pushes the others back. Each theme file
            // therefore needs that key, or every switch inserts another dictionary.
            var merged = Application.Current.Resources.MergedDictionaries;
            // Nur das aktive Design halten – ein alter Eintrag bleibt nicht liegen.
            if (merged.Count > 0 && merged[0].Contains("Theme.Name"))
                merged[0] = dict;
            else
                merged.Insert(0, dict);

            Current = theme;
            // Handlers run on the calling thread. If one throws, the catch below logs it as a
            // failed theme load, although the new theme is already set.
            ThemeChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error($"Design {theme} konnte nicht geladen werden.", ex);
        }
    }
}
