/*
 * Modal dialog in the application's style, used for yes/no questions (Ask) and for plain notices
 * (Show), which hides the second button; both centre on the screen when no visible owner is given.
 */
using System.Windows;
using System.Windows.Input;

namespace BraviVio.App.Views;

/// <summary>JA/Nein und Hinweisdialoge im Anwendungsstil.</summary>
public partial class DialogWindow : Window
{
    public DialogWindow() => InitializeComponent();

    public static bool Ask(string text, Window? owner, string yes = "Ja", string no = "Abbrechen")
    {
        var d = new DialogWindow();
        d.MessageText.Text = text;
        d.YesButton.Content = yes;
        d.NoButton.Content = no;
        if (owner is { IsVisible: true }) d.Owner = owner; else d.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Ask returns true only for the yes button; the no button or closing the dialog otherwise
        // gives false.
        return d.ShowDialog() == true;
    }

    public static void Show(string text, Window? owner)
    {
        var d = new DialogWindow();
        d.MessageText.Text = text;
        d.NoButton.Visibility = Visibility.Collapsed;
        if (owner is { IsVisible: true }) d.Owner = owner; else d.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        d.ShowDialog();
    }

    private void OnYes(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnNo(object sender, RoutedEventArgs e) => DialogResult = false;
    /// <summary>
    /// DragMove throws InvalidOperationException when the left button is no longer pressed; that
    /// case is ignored.
    /// </summary>
    private void OnDrag(object sender, MouseButtonEventArgs e) { try { DragMove(); } catch (InvalidOperationException) { } }
}
