/*
 * The icon in the Windows notification area: a Windows Forms NotifyIcon with the emblem as its
 * picture and a menu for play/stop, mute, opening the main window, the mini player and exit. Each
 * menu entry only raises its event; a double-click on the icon opens the main window. Update sets
 * the menu texts and the tooltip, which Windows limits to 63 characters. The icon stays hidden
 * until Show.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BraviVio.Core.Logging;

namespace BraviVio.App.Services;

/// <summary>Symbol im Infobereich mit Menü, Tooltip und Sprechblasen.</summary>
public sealed class TrayService : IDisposable
{
    private const int MaxTooltip = 63;

    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _playStop;
    private readonly ToolStripMenuItem _mute;

    public event Action? PlayStopClicked;
    public event Action? MuteClicked;
    public event Action? OpenClicked;
    public event Action? MiniPlayerClicked;
    public event Action? ExitClicked;

    public TrayService()
    {
        _menu = new ContextMenuStrip();
        _playStop = new ToolStripMenuItem("Wiedergabe starten", null, (_, _) => PlayStopClicked?.Invoke());
        _mute = new ToolStripMenuItem("Stumm", null, (_, _) => MuteClicked?.Invoke());
        _menu.Items.Add(_playStop);
        _menu.Items.Add(_mute);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem("Öffnen", null, (_, _) => OpenClicked?.Invoke()));
        _menu.Items.Add(new ToolStripMenuItem("Mini-Player", null, (_, _) => MiniPlayerClicked?.Invoke()));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem("Beenden", null, (_, _) => ExitClicked?.Invoke()));

        _icon = new NotifyIcon { Icon = LoadIcon(), Text = "BraviVio", ContextMenuStrip = _menu };
        _icon.DoubleClick += (_, _) => OpenClicked?.Invoke();
    }

    /// <summary>
    /// The emblem PNG becomes an icon through a bitmap; without the file, the standard application
    /// icon is used.
    /// </summary>
    private static Icon LoadIcon()
    {
        try
        {
            if (App.EmblemFile is { } file && File.Exists(file))
            {
                using var bmp = new Bitmap(file);
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
        catch (Exception ex) { Log.Debug("Symbol für den Infobereich: " + ex.Message); }
        return SystemIcons.Application;
    }

    public void Show() => _icon.Visible = true;

    public void Update(bool isPlaying, bool isMuted, string? title)
    {
        _playStop.Text = isPlaying ? "Wiedergabe stoppen" : "Wiedergabe starten";
        _mute.Text = isMuted ? "Stummschaltung aufheben" : "Stumm";
        _mute.Checked = isMuted;
        string tip = "BraviVio" + (title is null ? "" : " – " + title) + (isMuted ? " (stumm)" : "");
        _icon.Text = tip.Length > MaxTooltip ? tip[..(MaxTooltip - 1)] + "…" : tip;
    }

    public void ShowBalloon(string title, string text)
        => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}
