/*
 * Plays a sample provider on one WASAPI device in shared mode, exposing the device's mix-format
 * rate, channel count and name. It raises Failed when playback stops on its own, but not after
 * Stop or Dispose.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using BraviVio.Core.Audio;
using BraviVio.Core.Logging;

namespace BraviVio.Windows;

/// <summary>
/// Ausgabe über WASAPI auf einem bestimmten Gerät.
/// </summary>
internal sealed class WasapiAudioOutput : IAudioOutput
{
    private readonly WasapiOut _out;
    /// <summary>
    /// Set before a deliberate Stop or Dispose, so that the PlaybackStopped event that follows is
    /// not reported as a failure.
    /// </summary>
    private bool _stopping;

    public int DeviceSampleRate { get; }
    public int DeviceChannels { get; }
    public string DeviceName { get; }
    public event Action<Exception?>? Failed;

    public WasapiAudioOutput(MMDevice device)
    {
        DeviceName = device.FriendlyName;
        var format = device.AudioClient.MixFormat;
        DeviceSampleRate = format.SampleRate;
        // Limits the reported channel count to the range 1 to 8. For example, a 10-channel mix
        // format is reported as 8.
        DeviceChannels = Math.Clamp(format.Channels, 1, 8);

        // shareMode Shared, eventCallback true, latency 120 ms
        _out = new WasapiOut(device, AudioClientShareMode.Shared, true, 120);
        // The exception may be null when playback ends without an error, and Failed still fires in
        // that case.
        _out.PlaybackStopped += (_, e) =>
        {
            if (_stopping) return;
            Failed?.Invoke(e.Exception);
        };
    }

    /// <summary>
    /// Init must run before Play, because WasapiOut needs a source before it can start.
    /// </summary>
    public void Init(ISampleProvider provider) => _out.Init(provider);
    public void Play() => _out.Play();
    public void Stop()
    {
        _stopping = true;
        try { _out.Stop(); } catch { }
    }
    public void Dispose()
    {
        _stopping = true;
        try { _out.Dispose(); } catch { }
    }
}
