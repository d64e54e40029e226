/*
 * Main window. It opens with the saved bounds and visual settings, and SaveBounds writes position,
 * size and the maximized state back to Settings.Current.Windows. Closing goes to the tray or ends
 * the program, following General.CloseToTray; minimizing goes to the tray when
 * General.MinimizeToTray is set. The Space key toggles play, and with Design.Animations each page
 * change fades the new page in.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using BraviVio.App.ViewModels;
using BraviVio.Core.Config;

namespace BraviVio.App.Views;

public partial class MainWindow : Window
{
    private bool _animations = true;
    /// <summary>
    /// Set once the window was opened with the saved bounds; before that SaveBounds keeps the
    /// saved values as they are.
    /// </summary>
    private bool _opened;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is MainViewModel vm) vm.PropertyChanged += OnViewModelChanged;
        };
    }

    /// <summary>
    /// Runs before the window first appears, after AppHost has been set, so the saved bounds and
    /// visual settings apply without a visible jump.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (App.Services is not { } host) return;
        _opened = true;
        var w = host.Settings.Current.Windows;
        Width = w.MainWidth;
        Height = w.MainHeight;
        // A saved position is used only while it still lies on one of the screens.
        if (w.MainLeft is double left && w.MainTop is double top &&
            new Rect(left, top, w.MainWidth, w.MainHeight).IntersectsWith(new Rect(SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight)))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }
        if (w.MainMaximized) WindowState = WindowState.Maximized;
        ApplyVisualSettings(host.Settings.Current.Design);
    }

    /// <summary>Position, Größe und Maximiert-Zustand in den Einstellungen ablegen (ohne Speichern).</summary>
    public void SaveBounds()
    {
        if (App.Services is not { } host || !_opened) return;
        var w = host.Settings.Current.Windows;
        // RestoreBounds holds the normal bounds while the window is maximized or minimized.
        var r = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        if (!r.IsEmpty && !double.IsNaN(r.Left) && !double.IsNaN(r.Top))
        {
            w.MainLeft = r.Left;
            w.MainTop = r.Top;
            w.MainWidth = r.Width;
            w.MainHeight = r.Height;
        }
        // Minimized keeps the last state, so a window minimized from maximized comes back maximized.
        if (WindowState != WindowState.Minimized) w.MainMaximized = WindowState == WindowState.Maximized;
    }

    public void ApplyVisualSettings(DesignSettings design)
    {
        _animations = design.Animations;
        Glow.Visibility = design.BackgroundEffects ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.CurrentPage) && _animations)
            PageHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // While the program ends (or without a host) the window really closes.
        if (App.Services is not { } host || host.IsExiting) return;
        e.Cancel = true;
        if (host.Settings.Current.General.CloseToTray) host.HideToTray();
        else host.Exit();
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && App.Services is { } host && host.Settings.Current.General.MinimizeToTray)
            host.HideToTray();
    }

    /// <summary>Leertaste: Wiedergabe starten/stoppen – außer beim Tippen in einem Textfeld.</summary>
    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Space && !e.Handled && DataContext is MainViewModel vm
            && e.OriginalSource is not System.Windows.Controls.Primitives.TextBoxBase)
        {
            vm.Player.TogglePlay();
            e.Handled = true;
        }
    }
}
