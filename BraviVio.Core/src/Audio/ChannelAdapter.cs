/*
 * Maps the stream's channels onto the device's when they differ: mono goes to every device
 * channel, a stream with more channels than a mono device is mixed down, and otherwise the common
 * channels are copied and extra device channels stay silent.
 */
using NAudio.Wave;

namespace BraviVio.Core.Audio;

public sealed class ChannelAdapter : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _in, _out;
    private float[] _buffer = Array.Empty<float>();

    public ChannelAdapter(ISampleProvider source, int channels)
    {
        _source = source;
        _in = source.WaveFormat.Channels;
        _out = channels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, channels);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        int frames = count / _out;
        if (_buffer.Length < frames * _in) _buffer = new float[frames * _in];
        frames = _source.Read(_buffer, 0, frames * _in) / _in;
        for (int f = 0; f < frames; f++)
        {
            int src = f * _in, dst = offset + f * _out;
            if (_in == 1)
                buffer.AsSpan(dst, _out).Fill(_buffer[src]);
            else if (_out == 1)
            {
                float sum = 0;
                for (int c = 0; c < _in; c++) sum += _buffer[src + c];
                buffer[dst] = sum / _in;
            }
            else
                for (int c = 0; c < _out; c++) buffer[dst + c] = c < _in ? _buffer[src + c] : 0f;
        }
        return frames * _out;
    }
}
