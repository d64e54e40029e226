/*
 * Shows a theme in the settings' theme list by its German name from ThemeService.DisplayName
 * instead of the enum name.
 */
using System.Globalization;
using System.Windows.Data;
using BraviVio.Core.Config;

namespace BraviVio.App.Services;

public sealed class ThemeNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is ThemeKind theme ? ThemeService.DisplayName(theme) : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
