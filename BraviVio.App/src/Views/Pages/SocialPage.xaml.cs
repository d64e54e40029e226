/*
 * Social links page with no behaviour beyond loading its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using BraviVio.App.ViewModels;

namespace BraviVio.App.Views.Pages;

public partial class SocialPage : UserControl
{
    public SocialPage()
    {
        InitializeComponent();
    }
}
