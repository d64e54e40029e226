/*
 * Drives the update panel. CheckInternalAsync asks UpdateService for a result, stores it in
 * Available and raises UpdateFound, except when an automatic check returns the skipped version.
 * Setting Available triggers OnAvailableChanged, which refreshes ChangelogText and the Install
 * command's enabled state. InstallAsync asks for confirmation and then downloads the installer.
 * Download progress goes to DownloadProgress, and CancelDownload can cancel the download through
 * the token source. After the download it launches the installer and exits. A check returns early
 * while another check or an install holds IsBusy.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraviVio.Core.Config;
using BraviVio.Core.Logging;
using BraviVio.Core.Models;
using BraviVio.Core.Services;
using BraviVio.Core.Util;

namespace BraviVio.App.ViewModels;

/// <summary>Update-UI: prüfen, neue Version anzeigen, Download mit Fortschritt, Installieren.</summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    private readonly UpdateService _service;
    private readonly SettingsStore _settings;
    /// <summary>
    /// This is null until the first install run, so CancelDownload does nothing before then.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "Noch nicht geprüft.";
    [ObservableProperty] private UpdateInfo? _available;
    [ObservableProperty] private double _downloadProgress;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private DateTime? _lastCheck;

    /// <summary>Wird ausgelöst, wenn eine Version verfügbar ist (zeigt den Dialog).</summary>
    public event Action<UpdateInfo>? UpdateFound;

    public UpdateViewModel(UpdateService service, SettingsStore settings)
    {
        _service = service;
        _settings = settings;
    }

    public string CurrentVersion => _service.CurrentVersion.ToString(3);

    /// <summary>
    /// Each changelog entry becomes one bulleted line, so ["Fix", "New"] gives "• Fix", a newline,
    /// then "• New".
    /// </summary>
    public string ChangelogText => Available is null
        ? ""
        : string.Join(Environment.NewLine, Available.Changelog.Select(c => "• " + c));

    [RelayCommand]
    public async Task CheckAsync() => await CheckInternalAsync(manual: true);

    public async Task CheckInternalAsync(bool manual)
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            StatusText = "Suche nach Updates …";
            var result = await _service.CheckAsync();
            // Available is overwritten even when nothing is found, so a null result clears an
            // earlier version and disables Install.
            LastCheck = DateTime.Now;
            Available = result.Available;
            StatusText = result.Message;

            if (result.Available is null) return;
            // Bei automatischer Prüfung übersprungene Versionen nicht erneut anbieten.
            if (!manual && _settings.Current.General.SkippedUpdateVersion == result.Available.Version) return;
            UpdateFound?.Invoke(result.Available);
        }
        finally
        {
            // This runs in finally so a throwing check cannot leave IsBusy stuck; the exception
            // still reaches the caller.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Skip()
    {
        if (Available is null) return;
        // Only one skipped version is stored, and skipping a newer one replaces it.
        _settings.Current.General.SkippedUpdateVersion = Available.Version;
        _settings.RequestSave();
        StatusText = $"Version {Available.Version} wird übersprungen.";
    }

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        if (Available is null) return;

        if (!App.Services.Confirm(
                $"Version {Available.Version} jetzt herunterladen und installieren?\n\n" +
                "Der Player wird dafür kurz beendet und danach automatisch neu gestartet. " +
                "Deine Einstellungen bleiben erhalten."))
        {
            return;
        }

        IsDownloading = true;
        IsBusy = true;
        // Each install run gets a new source, and CancelDownload cancels the token of the latest
        // run.
        _cts = new CancellationTokenSource();
        try
        {
            StatusText = "Update wird heruntergeladen …";
            var installer = await _service.DownloadAsync(
                Available,
                new Progress<double>(p => DownloadProgress = p),
                _cts.Token);

            StatusText = "Prüfsumme und Signatur bestätigt. Installation wird gestartet …";
            Log.Info($"Starte Update-Installation: {installer}");

            // Stille Installation – danach beendet sich der Player selbst.
            var psi = new System.Diagnostics.ProcessStartInfo(installer,
                "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /UPDATE")
            { UseShellExecute = true };
            // The installer process is not awaited; the player exits right after starting it.
            System.Diagnostics.Process.Start(psi);

            App.Services.Exit();
        }
        catch (OperationCanceledException)
        {
            StatusText = "Download abgebrochen.";
        }
        catch (Exception ex)
        {
            Log.Warn("Update fehlgeschlagen.", ex);
            // ApiException messages are shown as they are, and any other error is wrapped in a
            // generic sentence.
            StatusText = ex is ApiException ? ex.Message :
                $"Das Update konnte nicht installiert werden: {ex.Message}";
        }
        finally
        {
            IsDownloading = false;
            IsBusy = false;
        }
    }

    private bool CanInstall() => Available is not null;

    [RelayCommand]
    private void CancelDownload() => _cts?.Cancel();

    partial void OnAvailableChanged(UpdateInfo? value)
    {
        OnPropertyChanged(nameof(ChangelogText));
        // CanInstall is only re-queried on request, so without this call the Install button would
        // keep its old enabled state.
        InstallCommand.NotifyCanExecuteChanged();
    }
}
