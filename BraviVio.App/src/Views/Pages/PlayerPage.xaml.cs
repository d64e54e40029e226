/*
 * Player page whose only behaviour is toggling the mini player; it does nothing when no service
 * host exists.
 */
using System.Windows;
using System.Windows.Controls;
using BraviVio.App.Controls;
using BraviVio.App.ViewModels;

namespace BraviVio.App.Views.Pages;

public partial class PlayerPage : UserControl
{
    public PlayerPage()
    {
        InitializeComponent();
    }

    private void OnMiniPlayer(object sender, RoutedEventArgs e) => App.Services?.ToggleMiniPlayer();
}
