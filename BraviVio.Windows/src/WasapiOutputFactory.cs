/*
 * Picks a WASAPI render device and builds outputs on it: the requested device if it is active,
 * otherwise the system default for multimedia. It lists active devices with the default marked.
 * All device access runs on an MTA thread through RunMta. A notification client registered at
 * construction reports device changes through a 500 ms debounce, and reports default-device
 * changes at once on the thread pool.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using BraviVio.Core.Audio;
using BraviVio.Core.Logging;

namespace BraviVio.Windows;

/// <summary>
/// Wählt das Wiedergabegerät: das gewählte Gerät, sofern aktiv, sonst das Windows-Standardgerät.
/// Meldet Geräteänderungen und Wechsel des Standardgeräts.
/// </summary>
public sealed class WasapiOutputFactory : IAudioOutputFactory, IDisposable
{
    private MMDeviceEnumerator? _notifyEnumerator;
    private NotificationClient? _client;

    public event Action? DevicesChanged;
    public event Action? DefaultDeviceChanged;

    public WasapiOutputFactory()
    {
        // Den Enumerator zentral im MTA anlegen (COM-Benachrichtigungen);
        // Task.Run vermeidet einen Thread mit Apartment-State Unknown.
        Task.Run(() =>
        {
            // Construction waits at most 3 seconds for registration. A failure is only logged, and
            // the factory still works without change events.
            try
            {
                _notifyEnumerator = new MMDeviceEnumerator();
                _client = new NotificationClient(this);
                _notifyEnumerator.RegisterEndpointNotificationCallback(_client);
            }
            catch (Exception ex) { Log.Warn("Geräte-Benachrichtigungen nicht verfügbar.", ex); }
        }).Wait(3000);
    }

    public IReadOnlyList<AudioDevice> GetDevices()
        => RunMta(() =>
        {
            using var en = new MMDeviceEnumerator();
            string? defaultId = null;
            try
            {
                // The default device's ID is used only to flag that entry in the list. If the
                // query fails, no entry is flagged.
                if (en.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                {
                    using var def = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    defaultId = def.ID;
                }
            }
            catch { }

            var list = new List<AudioDevice>();
            foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                // A device whose properties cannot be read is skipped, so one broken endpoint does
                // not empty the list.
                using (d)
                {
                    try { list.Add(new AudioDevice(d.ID, d.FriendlyName, d.ID == defaultId)); }
                    catch (Exception ex) { Log.Debug("Gerät übersprungen: " + ex.Message); }
                }
            }
            return list;
        });

    public IAudioOutput Create(string? deviceId)
        => RunMta(() =>
        {
            using var en = new MMDeviceEnumerator();
            MMDevice? device = null;
            // A null ID, an unknown ID or an inactive device all fall back to the default device,
            // and the last two are logged.
            if (deviceId != null)
            {
                try
                {
                    var d = en.GetDevice(deviceId);
                    if (d.State == DeviceState.Active) device = d;
                    else Log.Warn($"Gewähltes Audiogerät ist nicht aktiv ({d.FriendlyName}) – Standardgerät wird verwendet.");
                }
                catch (Exception ex) { Log.Warn("Gewähltes Audiogerät nicht gefunden – Standardgerät wird verwendet.", ex); }
            }
            if (device == null)
            {
                bool has;
                // Throws NoAudioDeviceException when the audio service cannot be queried or no
                // default render device exists.
                try { has = en.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia); }
                catch (Exception ex) { throw new NoAudioDeviceException("Audiodienst nicht verfügbar.", ex); }
                if (!has) throw new NoAudioDeviceException("Kein Audioausgabegerät vorhanden.");
                device = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
            return new WasapiAudioOutput(device);
        });

    /// <summary>
    /// Runs f directly when the caller is already on an MTA thread. Otherwise it runs f on the
    /// thread pool and blocks until the result, or an exception, comes back.
    /// </summary>
    private static T RunMta<T>(Func<T> f)
    {
        if (System.Threading.Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.MTA)
            return f();
        return Task.Run(f).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Unregisters before disposing the enumerator, so no callback arrives on a released
        // client. Unregister errors are ignored.
        try { if (_client != null) _notifyEnumerator?.UnregisterEndpointNotificationCallback(_client); } catch { }
        _notifyEnumerator?.Dispose();
    }

    private sealed class NotificationClient : IMMNotificationClient
    {
        private readonly WasapiOutputFactory _factory;
        private Timer? _debounce;
        public NotificationClient(WasapiOutputFactory factory) => _factory = factory;

        /// <summary>
        /// Each call cancels the pending timer and starts a new one. A burst of events spaced less
        /// than 500 ms apart therefore raises DevicesChanged once, 500 ms after the last event.
        /// </summary>
        private void Changed()
        {
            // The swap is atomic, so calls on several notification threads leave one timer.
            Interlocked.Exchange(ref _debounce, new Timer(_ =>
            {
                try { _factory.DevicesChanged?.Invoke(); }
                catch (Exception ex) { Log.Warn("DevicesChanged", ex); }
            }, null, 500, Timeout.Infinite))?.Dispose();
        }

        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => Changed();
        public void OnDeviceAdded(string pwstrDeviceId) => Changed();
        public void OnDeviceRemoved(string deviceId) => Changed();
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            // Only the multimedia render default matters here. Changes for capture or other roles
            // are ignored.
            if (flow != DataFlow.Render || role != Role.Multimedia) return;
            Log.Info("Windows-Standardgerät für Wiedergabe geändert.");
            // Nicht synchron im COM-Benachrichtigungsthread feuern, sondern im Thread-Pool.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try { _factory.DefaultDeviceChanged?.Invoke(); }
                catch (Exception ex) { Log.Warn("DefaultDeviceChanged", ex); }
            });
            // A new default also changes the default flags in the device list, so the debounced
            // DevicesChanged fires as well.
            Changed();
        }
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }
}
