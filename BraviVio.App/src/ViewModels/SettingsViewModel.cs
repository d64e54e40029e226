/*
 * Binds the settings screen to the persisted user settings and the running radio engine. Each
 * property reads from the store's current settings object and writes through one shared helper.
 * That helper stores the value, applies it to the engine or UI, requests a save and raises change
 * notification. Device selection and the ten-band equalizer keep extra state so that the device
 * list, band sliders and preset name stay consistent. Commands refresh devices, probe the
 * configured service URLs in parallel and reset everything by deleting the settings file and
 * restarting.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraviVio.App.Services;
using BraviVio.Core.Audio;
using BraviVio.Core.Config;
using BraviVio.Core.Logging;
using BraviVio.Core.Util;
using BraviVio.Windows;

namespace BraviVio.App.ViewModels;

/// <summary>Einstellungs-Verwaltung: liest/schreibt den Store und wendet Änderungen sofort an.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsStore _store;
    private readonly RadioEngine _engine;
    private readonly AppConfig _config;

    /// <summary>
    /// Always reads the store's current settings object instead of caching it, so every getter and
    /// setter works on the live instance.
    /// </summary>
    private UserSettings S => _store.Current;

    public ObservableCollection<DeviceOption> Devices { get; } = new();
    /// <summary>
    /// "Benutzerdefiniert" is appended to the preset keys but is not a key itself, so choosing it
    /// never loads gains in the preset setter.
    /// </summary>
    public IReadOnlyList<string> EqPresets { get; } = Equalizer.Presets.Keys.Append("Benutzerdefiniert").ToList();
    public IReadOnlyList<ThemeKind> Themes { get; } = Enum.GetValues<ThemeKind>();

    public SettingsViewModel(SettingsStore store, RadioEngine engine, AppConfig config)
    {
        _store = store;
        _engine = engine;
        _config = config;

        // One band per label, seeded from the saved gain at the same index, so the saved gains
        // array must have at least as many entries as there are labels.
        EqBands = new ObservableCollection<EqBand>(Equalizer.BandLabels.Select((l, i) =>
            new EqBand(l, S.Audio.EqualizerGains[i], OnEqChanged)));

        Checks = new ObservableCollection<ConnectionCheck>
        {
            new() { Name = "Radiostream",              Url = config.StreamUrl },
            new() { Name = "Shoutcast-Status",         Url = $"{config.ShoutcastBaseUrl}/stats?sid={config.ShoutcastStreamId}&json=1" },
            new() { Name = "Sendeplan-API",            Url = config.ScheduleApiUrl },
            new() { Name = "Sendeplan der Homepage",   Url = config.ScheduleHtmlUrl },
            new() { Name = "Veranstaltungs-API",       Url = config.EventsApiUrl },
            new() { Name = "Wunschbox-API",            Url = config.WishboxStatusUrl },
            new() { Name = "Updateserver",             Url = config.UpdateManifestUrl },
        };

        RefreshDevices();
    }

    /// <summary>Setzt eine Einstellung, speichert und ruft optional eine Aktion auf.</summary>
    private bool Set<T>(T current, T value, Action<T> assign, Action? apply = null, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // An unchanged value returns false without saving or notifying, and setters with side
        // effects such as the preset loader rely on this result.
        if (EqualityComparer<T>.Default.Equals(current, value)) return false;
        assign(value);
        // A failing apply step is only logged, and the new value is still saved and announced so
        // the stored setting and the UI stay in step.
        try { apply?.Invoke(); }
        catch (Exception ex) { Log.Warn($"Einstellung {name} konnte nicht angewendet werden.", ex); }
        _store.RequestSave();
        // The name comes from CallerMemberName, so it is the property whose setter called this
        // method.
        OnPropertyChanged(name);
        return true;
    }

    // ------------------------------- Allgemein -------------------------------
    public bool StartWithWindows
    {
        get => S.General.StartWithWindows;
        set => Set(S.General.StartWithWindows, value,
            v => S.General.StartWithWindows = v,
            () =>
            {
                if (!Autostart.Set(value, Environment.ProcessPath ?? "")) App.Services?.ShowInfo("Der Autostart konnte nicht geändert werden.", false);
            });
    }
    public bool AutoPlayOnStart { get => S.General.AutoPlayOnStart; set => Set(S.General.AutoPlayOnStart, value, v => S.General.AutoPlayOnStart = v); }
    public bool StartMinimized { get => S.General.StartMinimized; set => Set(S.General.StartMinimized, value, v => S.General.StartMinimized = v); }
    public bool CloseToTray { get => S.General.CloseToTray; set => Set(S.General.CloseToTray, value, v => S.General.CloseToTray = v); }
    public bool MinimizeToTray { get => S.General.MinimizeToTray; set => Set(S.General.MinimizeToTray, value, v => S.General.MinimizeToTray = v); }
    public bool AutoCheckUpdates { get => S.General.AutoCheckUpdates; set => Set(S.General.AutoCheckUpdates, value, v => S.General.AutoCheckUpdates = v); }
    public bool OnlineCoverLookup { get => S.General.OnlineCoverLookup; set => Set(S.General.OnlineCoverLookup, value, v => S.General.OnlineCoverLookup = v); }

    // ----------------------------------- Ton -----------------------------------
    private DeviceOption? _selectedDevice;
    public DeviceOption? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            // Null is ignored, and reselecting the same option stops at SetProperty.
            if (value is null || !SetProperty(ref _selectedDevice, value)) return;
            // No engine switch or save happens when the store already holds this device id.
            if (S.Audio.DeviceId == value.Id) return;
            S.Audio.DeviceId = value.Id;
            // The display name is kept only for a concrete device, so a later refresh can still
            // label it while it is disconnected.
            S.Audio.DeviceName = value.Id is null ? null : value.Name;
            _engine.SetDevice(value.Id);
            _store.RequestSave();
        }
    }

    [RelayCommand]
    public void RefreshDevices()
    {
        // Index 0 is always the default-device entry with a null id, which is also the fallback
        // selection.
        Devices.Clear();
        Devices.Add(new DeviceOption(null, "Windows-Standardgerät (folgt automatisch)"));
        foreach (var d in _engine.GetDevices())
            Devices.Add(new DeviceOption(d.Id, d.Name + (d.IsDefault ? "  (Standard)" : "")));

        var match = Devices.FirstOrDefault(d => d.Id == S.Audio.DeviceId);
        // A saved device the engine no longer reports is added as an extra entry, so the saved
        // choice stays visible instead of falling back to the default.
        if (match is null && S.Audio.DeviceId is not null)
        {
            // Gespeichertes (getrenntes) Gerät zusätzlich anzeigen.
            match = new DeviceOption(S.Audio.DeviceId, (S.Audio.DeviceName ?? "Gespeichertes Gerät") + "  (nicht verbunden)");
            Devices.Add(match);
        }
        // The backing field is assigned directly, bypassing the setter, so refreshing never calls
        // SetDevice or saves.
        _selectedDevice = match ?? Devices[0];
        OnPropertyChanged(nameof(SelectedDevice));
        OnPropertyChanged(nameof(NoDevices));
    }

    /// <summary>
    /// A count of one means only the default-device entry is present.
    /// </summary>
    public bool NoDevices => Devices.Count <= 1;

    public bool UseFixedStartVolume
    {
        get => S.Audio.StartVolumeMode == StartVolumeMode.Fixed;
        // The current value is the computed flag, not a stored field, so only a real mode change
        // saves.
        set => Set(UseFixedStartVolume, value, v => S.Audio.StartVolumeMode = v ? StartVolumeMode.Fixed : StartVolumeMode.LastUsed);
    }

    public int FixedStartVolume
    {
        get => S.Audio.FixedStartVolume;
        // Out-of-range input is clamped before comparison, so 130 is stored as 100.
        set => Set(S.Audio.FixedStartVolume, Math.Clamp(value, 0, 100), v => S.Audio.FixedStartVolume = v);
    }

    public int BufferSeconds
    {
        get => S.Audio.BufferSeconds;
        // Clamped to 1–15 seconds, so 0 becomes 1, and the engine receives the value after it has
        // been stored.
        set => Set(S.Audio.BufferSeconds, Math.Clamp(value, 1, 15), v => S.Audio.BufferSeconds = v, () => _engine.SetBuffer(S.Audio.BufferSeconds));
    }

    public bool AdaptiveBuffer
    {
        get => S.Audio.AdaptiveBuffer;
        set => Set(S.Audio.AdaptiveBuffer, value, v => S.Audio.AdaptiveBuffer = v, () => _engine.AdaptiveBuffer = value);
    }

    public bool AutoReconnect
    {
        get => S.Audio.AutoReconnect;
        set => Set(S.Audio.AutoReconnect, value, v => S.Audio.AutoReconnect = v, () => _engine.AutoReconnect = value);
    }

    // ------------------------------ Equalizer ------------------------------
    public bool EqualizerEnabled
    {
        get => S.Audio.EqualizerEnabled;
        set => Set(S.Audio.EqualizerEnabled, value, v => S.Audio.EqualizerEnabled = v, () => _engine.Equalizer.Enabled = value);
    }

    public string EqualizerPreset
    {
        get => S.Audio.EqualizerPreset;
        set
        {
            // Stops if the name did not change, and otherwise stores the new name before any gains
            // are touched.
            if (!Set(S.Audio.EqualizerPreset, value, v => S.Audio.EqualizerPreset = v)) return;
            // Unknown names, including the custom entry, keep the current band gains.
            if (!Equalizer.Presets.TryGetValue(value, out var gains)) return;   // „Benutzerdefiniert"
            // While this flag is set, any OnEqChanged call skips the custom-curve check, so
            // loading a preset cannot rename itself.
            _applyingPreset = true;
            for (var i = 0; i < 10; i++) EqBands[i].SetSilently(gains[i]);
            _applyingPreset = false;
            // Pushes all gains once after every band is set, and the check then finds the curve
            // equal to the preset, so the name stays.
            OnEqChanged();
        }
    }

    private bool _applyingPreset;

    public ObservableCollection<EqBand> EqBands { get; }

    /// <summary>
    /// Band callbacks and the preset loader both end here, where the full gain array is copied into
    /// the settings and the engine together.
    /// </summary>
    private void OnEqChanged()
    {
        var gains = EqBands.Select(b => (float)b.Gain).ToArray();
        S.Audio.EqualizerGains = gains;
        _engine.Equalizer.SetGains(gains);
        if (!_applyingPreset)
        {
            // Weicht die Kurve vom gerade gewählten Preset ab → Benutzerdefiniert.
            if (!(Equalizer.Presets.TryGetValue(S.Audio.EqualizerPreset, out var preset) && preset.SequenceEqual(gains)))
            {
                // Written directly rather than through Set, so no preset is reloaded and the band
                // gains stay as they are.
                S.Audio.EqualizerPreset = "Benutzerdefiniert";
                OnPropertyChanged(nameof(EqualizerPreset));
            }
        }
        _store.RequestSave();
    }

    [RelayCommand]
    private void ResetEqualizer() => EqualizerPreset = "Neutral";

    // --------------------------------- Design --------------------------------
    public ThemeKind Theme
    {
        get => S.Design.Theme;
        set => Set(S.Design.Theme, value, v => S.Design.Theme = v, () => ThemeService.Apply(value));
    }
    public bool Animations { get => S.Design.Animations; set => Set(S.Design.Animations, value, v => S.Design.Animations = v, () => App.Services?.ApplyVisualSettings()); }
    public bool BackgroundEffects { get => S.Design.BackgroundEffects; set => Set(S.Design.BackgroundEffects, value, v => S.Design.BackgroundEffects = v, () => App.Services?.ApplyVisualSettings()); }

    // -------------------------------- Benachrichtigungen --------------------------------
    public bool NotifyTrackChange { get => S.Notifications.TrackChange; set => Set(S.Notifications.TrackChange, value, v => S.Notifications.TrackChange = v); }
    public bool NotifyShowChange { get => S.Notifications.ShowChange; set => Set(S.Notifications.ShowChange, value, v => S.Notifications.ShowChange = v); }
    public bool NotifyNewEvents { get => S.Notifications.NewEvents; set => Set(S.Notifications.NewEvents, value, v => S.Notifications.NewEvents = v); }
    public bool NotifyConnectionLoss { get => S.Notifications.ConnectionLoss; set => Set(S.Notifications.ConnectionLoss, value, v => S.Notifications.ConnectionLoss = v); }
    public bool NotifyUpdates { get => S.Notifications.Updates; set => Set(S.Notifications.Updates, value, v => S.Notifications.Updates = v); }

    [RelayCommand]
    private void TestNotification() => App.Services?.Notifications?.Show("BraviVio", "So sehen Benachrichtigungen aus. Music is your life!", null, "rme");

    // --------------------------- Ordner / Verbindungen ---------------------------
    public string SettingsFolder => AppPaths.RoamingData;
    public string LogFolder => AppPaths.LogDirectory;

    public ObservableCollection<ConnectionCheck> Checks { get; }

    [ObservableProperty] private bool _isChecking;

    [RelayCommand]
    private void OpenLogFolder() => Services.Ui.OpenFolder(AppPaths.LogDirectory);

    [RelayCommand]
    private void OpenSettingsFolder() => Services.Ui.OpenFolder(AppPaths.RoamingData);

    [RelayCommand]
    private async Task CheckConnectionsAsync()
    {
        IsChecking = true;
        try
        {
            // All checks run at the same time, and each one catches its own errors, so one failing
            // service does not stop the others.
            await Task.WhenAll(Checks.Select(async c =>
            {
                c.Status = "Prüfe …"; c.Level = ConnectionLevel.Busy;
                try
                {
                    // Only the stream check adds the Icy-MetaData header, set to 0.
                    using var req = new HttpRequestMessage(HttpMethod.Get, c.Url);
                    if (c.Name == "Radiostream") req.Headers.Add("Icy-MetaData", "0");
                    // Each request has its own 12-second limit, and expiry ends up in the catch
                    // below.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                    // Completes once headers arrive, so the endless stream body is not read, and
                    // disposing the response closes it.
                    using var resp = await Http.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    if (resp.IsSuccessStatusCode)
                    {
                        c.Status = "Verbunden"; c.Level = ConnectionLevel.Ok;
                    }
                    else if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        c.Status = "Noch nicht verbunden (Schnittstelle nicht eingerichtet)"; c.Level = ConnectionLevel.Problem;
                    }
                    else
                    {
                        // Any other non-success status shows its number, for example 503 gives
                        // "Fehler 503".
                        c.Status = $"Fehler {(int)resp.StatusCode}"; c.Level = ConnectionLevel.Problem;
                    }
                }
                catch (Exception ex)
                {
                    // Leading colons and spaces are trimmed from the converted message.
                    c.Status = ApiException.From(ex, "").Message.TrimStart(':', ' ');
                    c.Level = ConnectionLevel.Problem;
                }
            }));
        }
        finally { IsChecking = false; }
    }

    [RelayCommand]
    private void ResetAll()
    {
        // Nothing is deleted unless the user confirms.
        if (!App.Services.Confirm("Alle Einstellungen auf die Standardwerte zurücksetzen? Das Programm wird danach neu gestartet."))
            return;
        // A failed delete is ignored, and the restart still happens.
        try { File.Delete(AppPaths.SettingsFile); } catch { }
        App.Services.Restart(true);
    }
}
