/*
 * Measures what the audio thread plays: RMS and peak of the left and right channel since the last
 * Take (a mono stream feeds both sides; further channels are not measured). The UI timer takes the
 * levels about 30 times a second and converts them to dB with Levels.ToDb.
 */
namespace BraviVio.Core.Audio;

public sealed class LevelMeter
{
    /// <summary>Linear levels, 0 to 1 (full scale).</summary>
    public readonly record struct Levels(float RmsLeft, float RmsRight, float PeakLeft, float PeakRight)
    {
        /// <summary>Level in dBFS; silence gives -120 dB instead of minus infinity.</summary>
        public static float ToDb(float level) => level <= 1e-6f ? -120f : 20f * MathF.Log10(level);
    }

    private readonly object _lock = new();
    private double _sumLeft, _sumRight;
    private float _peakLeft, _peakRight;
    private long _frames;

    /// <summary>Adds interleaved samples; called by the audio thread.</summary>
    public void Process(ReadOnlySpan<float> samples, int channels)
    {
        double sumL = 0, sumR = 0;
        float peakL = 0, peakR = 0;
        int right = channels > 1 ? 1 : 0;
        int frames = samples.Length / channels;
        for (int i = 0; i < frames; i++)
        {
            float l = samples[i * channels], r = samples[i * channels + right];
            sumL += l * l;
            sumR += r * r;
            peakL = Math.Max(peakL, Math.Abs(l));
            peakR = Math.Max(peakR, Math.Abs(r));
        }
        lock (_lock)
        {
            _sumLeft += sumL;
            _sumRight += sumR;
            _peakLeft = Math.Max(_peakLeft, peakL);
            _peakRight = Math.Max(_peakRight, peakR);
            _frames += frames;
        }
    }

    /// <summary>Levels since the last call, then starts a new measurement; all zero when nothing played.</summary>
    public Levels Take()
    {
        lock (_lock)
        {
            var levels = _frames == 0
                ? default
                : new Levels((float)Math.Sqrt(_sumLeft / _frames), (float)Math.Sqrt(_sumRight / _frames), _peakLeft, _peakRight);
            _sumLeft = _sumRight = 0;
            _peakLeft = _peakRight = 0;
            _frames = 0;
            return levels;
        }
    }
}
