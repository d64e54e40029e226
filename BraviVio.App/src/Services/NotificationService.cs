/*
 * Shows Windows toast notifications and falls back to the tray balloon. A single flag is set when
 * registering the click handler fails or when any toast throws. From then on, every call of Show
 * on this instance goes straight to the balloon. Clicking a toast posts a request to bring the
 * main window to the front.
 */
using System.IO;
using Microsoft.Toolkit.Uwp.Notifications;
using BraviVio.Core.Logging;
using Windows.UI.Notifications;

namespace BraviVio.App.Services;

/// <summary>
/// Windows-Benachrichtigungen (Toasts) mit Logo.
/// Schlägt ein Toast einmal fehl, wird ab dann die Sprechblase im Infobereich verwendet.
/// </summary>
public sealed class NotificationService
{
    private readonly TrayService _tray;
    private bool _toastBroken;

    public NotificationService(TrayService tray)
    {
        _tray = tray;
        try
        {
            // Klick auf die Benachrichtigung holt das Fenster nach vorn.
            ToastNotificationManagerCompat.OnActivated += _ =>
                Ui.Post(() => App.Services?.ShowMainWindow());
        }
        catch (Exception ex)
        {
            _toastBroken = true;
            Log.Warn("Windows-Benachrichtigungen nicht verfügbar – Sprechblasen werden verwendet.", ex);
        }
    }

    public void Show(string title, string text, string imagePath = null, string tag = "rme")
    {
        // The flag is never cleared, so one failure switches this instance to balloons for good.
        if (!_toastBroken)
        {
            try
            {
                var builder = new ToastContentBuilder()
                    .AddArgument("action", "open")
                    .AddText(title, hintMaxLines: 1)
                    .AddText(text);

                // Eigenes App-Logo statt Windows-Standardglocke (Explorer-Symbol).
                var logo = imagePath is { } p && File.Exists(p) ? p : App.EmblemFile;
                // Uses the given image if its file exists, otherwise App.EmblemFile; when that is
                // null no override is added. The Uri constructor needs an absolute path here.
                if (logo is not null)
                    builder.AddAppLogoOverride(new Uri(logo), hintCrop: ToastGenericAppLogoCrop.Default);

                // All toasts share one group, and a new toast with the same tag replaces the
                // earlier one instead of stacking. Each toast expires ten minutes after it is
                // shown.
                builder.Show(t =>
                {
                    t.Tag = tag;
                    t.Group = "rme";
                    t.ExpirationTime = DateTimeOffset.Now.AddMinutes(10);
                });
                // Returning here skips the balloon after a toast was shown.
                return;
            }
            catch (Exception ex)
            {
                _toastBroken = true;
                Log.Warn("Toast-Benachrichtigung fehlgeschlagen – Sprechblase wird verwendet.", ex);
            }
        }

        // Reached when toasts already failed earlier or when this call's toast threw, so the
        // message that failed still appears as a balloon.
        _tray.ShowBalloon(title, text);
    }

    /// <summary>Meldet die App von Windows ab (z. B. bei der Deinstallation).</summary>
    public static void Uninstall()
    {
        // Errors are swallowed so that removing the registration never stops an uninstall.
        try { ToastNotificationManagerCompat.Uninstall(); } catch { }
    }
}
