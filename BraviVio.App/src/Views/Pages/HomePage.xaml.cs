/*
 * Toggles the mini player, and opens the link of the shown event banner when it is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BraviVio.App.ViewModels;

namespace BraviVio.App.Views.Pages;

public partial class HomePage : UserControl
{
    public HomePage()
    {
        InitializeComponent();
    }

    private void OnMiniPlayer(object sender, RoutedEventArgs e) => App.Services?.ToggleMiniPlayer();

    private void OnEventBannerClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // A null parameter makes the command use the banner currently shown.
            vm.Events.OpenEventCommand.Execute(null);
        }
    }
}
