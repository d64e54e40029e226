/*
 * Mini player window: dragging moves it, one button returns to the main window (which closes the
 * mini player through AppHost.ShowMainWindow) and the other closes it; AppHost's Closed handler
 * then decides between tray and exit.
 */
using System.Windows;
using System.Windows.Input;

namespace BraviVio.App.Views;

/// <summary>Kleines Player-Fenster, immer im Vordergrund.</summary>
public partial class MiniPlayerWindow : Window
{
    public MiniPlayerWindow() => InitializeComponent();

    private void OnMainWindow(object sender, RoutedEventArgs e) => App.Services?.ShowMainWindow();
    private void OnClose(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// DragMove throws InvalidOperationException when the left button is no longer pressed; that
    /// case is ignored.
    /// </summary>
    private void OnDrag(object sender, MouseButtonEventArgs e) { try { DragMove(); } catch (InvalidOperationException) { } }
}
