/*
 * Asks the user to confirm before clearing the title history through the main view model's history
 * command.
 */
using System.Windows;
using System.Windows.Controls;
using BraviVio.App.ViewModels;

namespace BraviVio.App.Views.Pages;

public partial class HistoryPage : UserControl
{
    public HistoryPage()
    {
        InitializeComponent();
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // Without a service host the answer counts as no.
            if (App.Services?.Confirm("Soll der Titelverlauf wirklich geleert werden?") ?? false)
            {
                vm.History.ClearCommand.Execute(null);
            }
        }
    }
}
