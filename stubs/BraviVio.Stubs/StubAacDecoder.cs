/*
 * Stand-in for the Windows Media Foundation AAC decoder (MfAacDecoder in BraviVio.Windows, which
 * needs Windows): for each ADTS frame it gives 1024 silent samples per channel at the rate and
 * channel count of the frame's header.
 */
using BraviVio.Core.Audio;

namespace BraviVio.Stubs;

public sealed class StubAacDecoder : IAacFrameDecoder
{
    public int Decode(AdtsHeader header, ArraySegment<byte> adtsFrame, float[] output, out int sampleRate, out int channels)
    {
        sampleRate = header.SampleRate;
        channels = header.Channels;
        int n = Math.Min(1024 * channels, output.Length);
        Array.Clear(output, 0, n);
        return n;
    }

    public void Dispose() { }
}
