/*
 * Decodes an ADTS-framed AAC stream: it searches the sync word, reads each whole frame and hands
 * it with its parsed header to the platform's frame decoder (Media Foundation on Windows). Format
 * takes the rate and channel count the frame decoder reports, which for HE-AAC is twice the rate
 * in the header. DecodeNext returns 0 at the end of the stream; Dispose disposes the frame decoder.
 */
namespace BraviVio.Core.Audio;

public sealed class AacStreamDecoder : IStreamDecoder
{
    /// <summary>Bytes searched for the next header before the stream counts as no AAC.</summary>
    private const int MaxScanBytes = 64 * 1024;

    private readonly IAacFrameDecoder _decoder;
    /// <summary>The frame length field has 13 bits, so no frame is longer.</summary>
    private readonly byte[] _frame = new byte[8191];

    public AacStreamDecoder(IAacFrameDecoder decoder) => _decoder = decoder;

    public AudioFormatInfo Format { get; private set; } = new("AAC", 0, 0, 0);

    /// <summary>2048 samples per frame (HE-AAC) on up to eight channels.</summary>
    public int MaxFrameSamples => 2048 * 8;

    public int DecodeNext(Stream source, float[] output)
    {
        while (true)
        {
            if (ReadFully(source, 0, AdtsHeader.MinLength) < AdtsHeader.MinLength) return 0;
            AdtsHeader header;
            int skipped = 0;
            while (!AdtsHeader.TryParse(_frame.AsSpan(0, AdtsHeader.MinLength), out header))
            {
                if (++skipped > MaxScanBytes) throw new InvalidDataException("Der Stream enthält keine AAC-Frames (ADTS).");
                Buffer.BlockCopy(_frame, 1, _frame, 0, AdtsHeader.MinLength - 1);
                if (ReadFully(source, AdtsHeader.MinLength - 1, 1) < 1) return 0;
            }
            int rest = header.FrameLength - AdtsHeader.MinLength;
            if (ReadFully(source, AdtsHeader.MinLength, rest) < rest) return 0;

            int n = _decoder.Decode(header, new ArraySegment<byte>(_frame, 0, header.FrameLength), output, out int rate, out int channels);
            if (n <= 0) continue;   // the decoder wants more frames first
            if (Format.SampleRate != rate || Format.Channels != channels)
            {
                // 1024 samples per frame at the header's rate, e.g. 372 bytes at 44100 Hz ≈ 128 kbit/s.
                int kbps = (int)((long)header.FrameLength * 8 * header.SampleRate / 1024 / 1000);
                Format = new AudioFormatInfo("AAC", rate, channels, kbps);
            }
            return n;
        }
    }

    public void Dispose() => _decoder.Dispose();

    private int ReadFully(Stream source, int offset, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = source.Read(_frame, offset + read, count - read);
            if (n <= 0) break;
            read += n;
        }
        return read;
    }
}
