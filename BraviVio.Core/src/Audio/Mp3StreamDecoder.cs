/*
 * Decodes the MP3 frames of an unseekable (ICY) stream: NAudio's Mp3Frame finds the next frame
 * header and reads the frame, NLayer decodes it into interleaved floats. Format follows the frames
 * read; a damaged frame is skipped. DecodeNext returns 0 at the end of the stream and throws
 * InvalidDataException when the stream holds no MP3 frames (an HTML page, a long run of garbage).
 */
using NAudio.Wave;
using NLayer;

namespace BraviVio.Core.Audio;

public sealed class Mp3StreamDecoder : IStreamDecoder
{
    /// <summary>Bytes read without a decodable frame before the stream counts as no MP3.</summary>
    private const int MaxScanBytes = 64 * 1024;

    private readonly MpegFrameDecoder _decoder = new();
    private FrameReader? _reader;
    private bool _decodedAny;

    public AudioFormatInfo Format { get; private set; } = new("MP3", 0, 0, 0);

    /// <summary>1152 samples per frame on two channels.</summary>
    public int MaxFrameSamples => 1152 * 2;

    public int DecodeNext(Stream source, float[] output)
    {
        if (_reader?.Source != source) _reader = new FrameReader(source);
        while (true)
        {
            Mp3Frame? frame;
            try { frame = Mp3Frame.LoadFromStream(_reader); }
            catch (EndOfStreamException) { frame = null; }   // the stream ended inside a frame
            if (frame is null)
            {
                if (!_decodedAny && _reader.Total > 0)
                    throw new InvalidDataException("Der Stream enthält keine MP3-Frames.");
                return 0;
            }

            int n;
            try { n = _decoder.DecodeFrame(new FrameAdapter(frame), output, 0); }
            catch (Exception)
            {
                // A damaged frame (e.g. where the station switched sources) is skipped and counts as
                // scanned bytes, so a stream of nothing but such frames still ends in InvalidDataException.
                _decoder.Reset();
                continue;
            }
            _reader.Scanned = 0;
            if (n <= 0) continue;   // the bit reservoir fills at the start of a stream
            _decodedAny = true;
            int channels = frame.ChannelMode == NAudio.Wave.ChannelMode.Mono ? 1 : 2;
            if (Format.SampleRate != frame.SampleRate || Format.Channels != channels || Format.BitrateKbps != frame.BitRate / 1000)
                Format = new AudioFormatInfo("MP3", frame.SampleRate, channels, frame.BitRate / 1000);
            return n;
        }
    }

    public void Dispose() { }

    /// <summary>
    /// Gives Mp3Frame what it expects of a file: reads that return the full count unless the stream
    /// ends, and a Position. It also stops the header search after MaxScanBytes.
    /// </summary>
    private sealed class FrameReader : Stream
    {
        public readonly Stream Source;
        /// <summary>Bytes read since the last frame that decoded.</summary>
        public int Scanned;
        public long Total;

        public FrameReader(Stream source) => Source = source;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (Scanned > MaxScanBytes) throw new InvalidDataException("Kein gültiger MP3-Frame gefunden.");
            int read = 0;
            while (read < count)
            {
                int n = Source.Read(buffer, offset + read, count - read);
                if (n <= 0) break;
                read += n;
            }
            Scanned += read;
            Total += read;
            return read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => 0; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>Shows an NAudio frame to NLayer: header fields and a bit reader over the frame's data.</summary>
    private sealed class FrameAdapter : IMpegFrame
    {
        private readonly Mp3Frame _frame;
        private int _offset;
        private ulong _bits;
        private int _bitCount;

        public FrameAdapter(Mp3Frame frame)
        {
            _frame = frame;
            Reset();
        }

        public int SampleRate => _frame.SampleRate;
        public int SampleRateIndex => (_frame.RawData[2] >> 2) & 0x03;
        public int FrameLength => _frame.FrameLength;
        public int BitRate => _frame.BitRate;
        public NLayer.MpegVersion Version => _frame.MpegVersion switch
        {
            NAudio.Wave.MpegVersion.Version1 => NLayer.MpegVersion.Version1,
            NAudio.Wave.MpegVersion.Version2 => NLayer.MpegVersion.Version2,
            NAudio.Wave.MpegVersion.Version25 => NLayer.MpegVersion.Version25,
            _ => NLayer.MpegVersion.Unknown,
        };
        public NLayer.MpegLayer Layer => _frame.MpegLayer switch
        {
            NAudio.Wave.MpegLayer.Layer1 => NLayer.MpegLayer.LayerI,
            NAudio.Wave.MpegLayer.Layer2 => NLayer.MpegLayer.LayerII,
            NAudio.Wave.MpegLayer.Layer3 => NLayer.MpegLayer.LayerIII,
            _ => NLayer.MpegLayer.Unknown,
        };
        // Both libraries number the modes alike: stereo, joint stereo, dual channel, mono.
        public MpegChannelMode ChannelMode => (MpegChannelMode)_frame.ChannelMode;
        public int ChannelModeExtension => _frame.ChannelExtension;
        public int SampleCount => _frame.SampleCount;
        public int BitRateIndex => _frame.BitRateIndex;
        public bool IsCopyrighted => _frame.Copyright;
        public bool HasCrc => _frame.CrcPresent;
        public bool IsCorrupted => false;

        /// <summary>Starts reading behind the 4-byte header and the CRC, if any.</summary>
        public void Reset()
        {
            _offset = HasCrc ? 6 : 4;
            _bits = 0;
            _bitCount = 0;
        }

        public int ReadBits(int bitCount)
        {
            while (_bitCount < bitCount)
            {
                if (_offset >= _frame.FrameLength) throw new EndOfStreamException();
                _bits = (_bits << 8) | _frame.RawData[_offset++];
                _bitCount += 8;
            }
            _bitCount -= bitCount;
            return (int)((_bits >> _bitCount) & ((1UL << bitCount) - 1));
        }
    }
}
