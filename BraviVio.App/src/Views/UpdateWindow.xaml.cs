/*
 * Update window: shows the offered version with its changelog and leaves install, skip and
 * cancel to the UpdateViewModel's commands; closing (also after skipping) only hides the offer.
 */
using System.Windows;
using System.Windows.Input;

namespace BraviVio.App.Views;

/// <summary>Hinweis auf eine neue Version mit Download und Installation.</summary>
public partial class UpdateWindow : Window
{
    public UpdateWindow() => InitializeComponent();

    private void OnClose(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// DragMove throws InvalidOperationException when the left button is no longer pressed; that
    /// case is ignored.
    /// </summary>
    private void OnDrag(object sender, MouseButtonEventArgs e) { try { DragMove(); } catch (InvalidOperationException) { } }
}
