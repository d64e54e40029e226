/*
 * Song wish page that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraviVio.App.Views.Pages;

public partial class WishboxPage : UserControl
{
    public WishboxPage()
    {
        InitializeComponent();
    }
}
