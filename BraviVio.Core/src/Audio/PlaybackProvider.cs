/*
 * The sample provider the output device pulls from: it plays the PCM ring buffer through the
 * equalizer, the volume ramp and the level meter. It stays silent while prebuffering until the ring
 * holds the prebuffer target, then raises PlaybackStarted; when the ring runs dry it fills with
 * silence, raises Underrun and prebuffers again. RequestStop fades out briefly and then raises
 * FadeOutCompleted; from then on it gives only silence. It always returns the full count, because
 * an output stops when its provider returns less.
 */
using NAudio.Wave;

namespace BraviVio.Core.Audio;

public sealed class PlaybackProvider : ISampleProvider
{
    private const double FadeOutSeconds = 0.25;
    /// <summary>Time of a volume change from 0 to 100 %.</summary>
    private const double VolumeRampSeconds = 0.05;

    private readonly PcmRingBuffer _ring;
    private readonly int _sampleRate, _channels;
    private readonly Equalizer _equalizer;
    private readonly LevelMeter _meter;

    private volatile int _prebufferFloats;
    private volatile bool _prebuffering = true;
    private volatile float _targetGain = 1f;
    private volatile bool _stopRequested;
    private bool _fadedOut;
    /// <summary>Gain of the last sample played; audio thread only, except SnapVolume.</summary>
    private float _gain = 1f;

    public PlaybackProvider(PcmRingBuffer ring, int sampleRate, int channels, Equalizer equalizer, LevelMeter meter, double prebufferSeconds)
    {
        _ring = ring;
        _sampleRate = sampleRate;
        _channels = channels;
        _equalizer = equalizer;
        _meter = meter;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        SetPrebuffer(prebufferSeconds);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>Raised on the audio thread when prebuffering ends and audio starts.</summary>
    public event Action? PlaybackStarted;
    /// <summary>Raised on the audio thread when the ring ran dry while playing.</summary>
    public event Action? Underrun;
    /// <summary>Raised on the audio thread once the fade-out after RequestStop is complete.</summary>
    public event Action? FadeOutCompleted;

    public bool IsPrebuffering => _prebuffering;

    public double BufferedSeconds => _ring.Count / (double)(_sampleRate * _channels);

    /// <summary>Target for the next prebuffering, at most the ring's capacity.</summary>
    public void SetPrebuffer(double seconds) =>
        _prebufferFloats = (int)Math.Clamp(seconds * _sampleRate * _channels, _channels, _ring.Capacity);

    /// <summary>The gain moves to the new value within VolumeRampSeconds.</summary>
    public void SetVolume(int percent, bool muted) => _targetGain = muted ? 0f : Math.Clamp(percent, 0, 100) / 100f;

    /// <summary>Jumps to the target gain at once (for a new pipeline).</summary>
    public void SnapVolume() => _gain = _targetGain;

    public void RequestStop() => _stopRequested = true;

    public int Read(float[] buffer, int offset, int count)
    {
        var span = buffer.AsSpan(offset, count);
        if (_fadedOut) { span.Clear(); return count; }

        bool stopping = _stopRequested;
        if (_prebuffering && !stopping)
        {
            if (_ring.Count < _prebufferFloats)
            {
                span.Clear();
                return count;
            }
            _prebuffering = false;
            PlaybackStarted?.Invoke();
        }

        int n = _ring.Read(span);
        span[n..].Clear();
        if (n < count && !stopping)
        {
            _prebuffering = true;
            Underrun?.Invoke();
        }

        if (_equalizer.Enabled) _equalizer.Process(span, _sampleRate, _channels);

        // Linear ramp per frame: towards the volume, or down to zero while stopping.
        float target = stopping ? 0f : _targetGain;
        float step = (float)(1.0 / (_sampleRate * (stopping ? FadeOutSeconds : VolumeRampSeconds)));
        float gain = _gain;
        for (int i = 0; i < span.Length; i += _channels)
        {
            gain = gain < target ? Math.Min(target, gain + step) : Math.Max(target, gain - step);
            for (int c = 0; c < _channels && i + c < span.Length; c++) span[i + c] *= gain;
        }
        _gain = gain;
        _meter.Process(span, _channels);

        if (stopping && gain <= 0f)
        {
            _fadedOut = true;
            FadeOutCompleted?.Invoke();
        }
        return count;
    }
}
