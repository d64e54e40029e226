/*
 * The 7-byte (9 with CRC) header in front of every ADTS-framed AAC frame: TryParse checks the sync
 * word, layer, sample-rate index, channel configuration and frame length, and the header gives the
 * sample rate and channel count that the frame decoder is set up with.
 */
namespace BraviVio.Core.Audio;

public readonly record struct AdtsHeader(int Profile, int SampleRateIndex, int ChannelConfiguration, int FrameLength, bool HasCrc)
{
    /// <summary>Bytes that TryParse needs to look at.</summary>
    public const int MinLength = 7;

    private static readonly int[] Rates = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

    public int SampleRate => Rates[SampleRateIndex];

    /// <summary>Configuration 7 is 7.1, i.e. eight channels.</summary>
    public int Channels => ChannelConfiguration == 7 ? 8 : ChannelConfiguration;

    public int HeaderLength => HasCrc ? 9 : 7;

    /// <summary>
    /// False when the bytes are no valid ADTS header: no 0xFFF sync word, a layer other than 0, a
    /// reserved sample-rate index, channel configuration 0 (set by a program element, which is not
    /// supported here) or a frame shorter than its header.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> b, out AdtsHeader header)
    {
        header = default;
        if (b.Length < MinLength || b[0] != 0xFF || (b[1] & 0xF6) != 0xF0) return false;
        int rateIndex = (b[2] >> 2) & 0x0F;
        int channelConfig = ((b[2] & 0x01) << 2) | (b[3] >> 6);
        int frameLength = ((b[3] & 0x03) << 11) | (b[4] << 3) | (b[5] >> 5);
        bool hasCrc = (b[1] & 0x01) == 0;
        if (rateIndex >= Rates.Length || channelConfig == 0 || frameLength < (hasCrc ? 9 : 7)) return false;
        header = new AdtsHeader(b[2] >> 6, rateIndex, channelConfig, frameLength, hasCrc);
        return true;
    }
}
