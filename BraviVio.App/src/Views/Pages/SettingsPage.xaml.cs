/*
 * Resets a single equalizer band to 0 dB on double-click, and refreshes the settings' device list
 * each time the page becomes visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraviVio.App.ViewModels;

namespace BraviVio.App.Views.Pages;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();

        // Doppelklick auf einen Equalizer-Regler setzt nur diesen Balken auf 0 dB zurück.
        AddHandler(Control.MouseDoubleClickEvent, new System.Windows.Input.MouseButtonEventHandler((s, e) =>
        {
            // The handler is registered for handled events too, so it still runs after the slider
            // has consumed the click.
            if (e.OriginalSource is not DependencyObject src)
            {
                return;
            }

            if (FindSlider(src)?.DataContext is EqBand band)
            {
                band.Gain = 0;
                e.Handled = true;
            }
        }), true);

        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is bool v && v && DataContext is MainViewModel vm)
            {
                vm.Settings.RefreshDevices();
            }
        };
    }

    private static Slider? FindSlider(DependencyObject d)
    {
        while (d is not null && d is not Slider)
        {
            // Visual elements are climbed through the visual tree and others, such as text
            // content, through the logical tree; the result is null if no Slider ancestor exists.
            d = d is System.Windows.Media.Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return d as Slider;
    }
}
