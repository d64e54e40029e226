/*
 * Drives the song-request and greetings form. RefreshStatusAsync asks the service whether requests
 * are open and sets Connected, IsOpen, MaxLength and the status texts from the answer. SubmitAsync
 * sends the form fields together with the seconds spent in the form. CanEdit depends on Connected,
 * IsOpen and IsBusy, so the change handlers at the end raise it again whenever one of those three
 * changes. A change to IsBusy also re-checks whether the submit command may run.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraviVio.Core.Models;
using BraviVio.Core.Services;

namespace BraviVio.App.ViewModels;

/// <summary>Formular „Musikwunsch &amp; Grüße“ der schwebenden Wunschbox.</summary>
public sealed partial class WishboxViewModel : ObservableObject
{
    private readonly WishboxService _service;

    [ObservableProperty] private bool _connected;

    /// <summary>Die Wunschbox ist geöffnet.</summary>
    [ObservableProperty] private bool _isOpen;

    /// <summary>Wurde schon einmal nachgefragt?</summary>
    [ObservableProperty] private bool _statusKnown;

    [ObservableProperty] private string _statusDetail;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _resultText;
    [ObservableProperty] private bool _resultSuccess;

    /// <summary>
    /// This property is computed and has no backing field, so the generated setters never announce
    /// it; the partial handlers at the end raise its change instead.
    /// </summary>
    public bool CanEdit => Connected && IsOpen && !IsBusy;

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty] private string _artist = "";
    [ObservableProperty] private string _songTitle = "";
    [ObservableProperty] private string _greetings = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _website = "";

    /// <summary>Anzeige bzw. Fehlermeldung des Status.</summary>
    [ObservableProperty] private string _statusText = "Status wird geprüft …";

    [ObservableProperty] private int _maxLength = WishboxService.MaxFieldLength;

    public WishboxViewModel(WishboxService service)
    {
        _service = service;
        // Sets the field directly instead of Name, so no change notification fires during
        // construction; a null remembered name becomes an empty string.
        _name = service.LastUsedName ?? "";
    }

    /// <summary>Stoppuhr: Zeit im Formular, wird als Ausfüllzeit mitgeschickt.
    /// Wird nach jedem erfolgreichen Absenden zurückgesetzt.</summary>
    private readonly Stopwatch _formTimer = Stopwatch.StartNew();

    [RelayCommand]
    public async Task RefreshStatusAsync()
    {
        var result = await _service.GetStatusAsync();
        Connected = result.Connected;
        // Set to true even when the query failed, because it only records that one answer has
        // arrived.
        StatusKnown = true;

        if (!result.Connected)
        {
            // Without a connection the box counts as closed, and that also makes CanEdit false.
            IsOpen = false;
            StatusText = "Noch nicht verbunden";
            StatusDetail = result.Error;
            return;
        }

        IsOpen = result.Status.IsOpen;
        MaxLength = result.Status.MaxLength;
        StatusText = IsOpen
            ? "Die Wunschbox ist geöffnet"
            : "Die Wunschbox ist geschlossen";
        // A message from the server always wins. Otherwise an open box with a moderator gets a
        // greeting naming them, an open box without one gets a general invitation, and a closed
        // box gets a note about the live show.
        StatusDetail = result.Status.Message
            ?? (IsOpen
                ? (result.Status.Moderator is { } mod
                    ? $"{mod} freut sich auf deine Wünsche und Grüße!"
                    : "Sende deine Wünsche und Grüße direkt ins Studio.")
                : "Wünsche und Grüße sind möglich, sobald eine Live-Sendung läuft.");
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        // Setting busy before the first await disables the command through OnIsBusyChanged, so a
        // second click cannot start a parallel send.
        IsBusy = true;
        ResultText = null;
        try
        {
            // FillSeconds truncates the elapsed time, so 42.9 s is sent as 42. The timer starts at
            // construction and restarts only after a success, so failed attempts keep adding to
            // it.
            var request = new WishRequest
            {
                Name = Name, Artist = Artist, Title = SongTitle,
                Greetings = Greetings, MessageToModerator = Message, Website = Website,
                FillSeconds = (int)_formTimer.Elapsed.TotalSeconds,
            };
            var outcome = await _service.SubmitAsync(request);
            ResultSuccess = outcome.Success;
            ResultText = outcome.Message;

            if (outcome.Success)
            {
                // The chained assignment clears the four content fields, while Name and Website
                // keep their values for the next request.
                Artist = SongTitle = Greetings = Message = "";
                _formTimer.Restart();
            }
        }
        finally
        {
            // Runs even if the send throws, so the form never stays locked; the exception still
            // leaves the command.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only IsBusy is checked here; Connected and IsOpen are not part of this condition.
    /// </summary>
    private bool CanSubmit() => !IsBusy;

    partial void OnConnectedChanged(bool value) => OnPropertyChanged(nameof(CanEdit));
    partial void OnIsOpenChanged(bool value) => OnPropertyChanged(nameof(CanEdit));
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEdit));
        SubmitCommand.NotifyCanExecuteChanged();
    }
}
