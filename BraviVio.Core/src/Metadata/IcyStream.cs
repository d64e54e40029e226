/*
 * A read-only stream over an ICY (Shoutcast/Icecast) connection: it passes the audio bytes through
 * and takes out the metadata block that follows every metaInt audio bytes. A block is one length
 * byte (times 16) and that many bytes of text; each non-empty block is raised as
 * MetadataReceived. A read may cross a block border and then returns the audio on both sides.
 * With metaInt 0 the stream carries no metadata and everything passes through.
 */
using System.Text;

namespace BraviVio.Core.Metadata;

public sealed class IcyStream : Stream
{
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    private readonly Stream _inner;
    private readonly int _metaInt;
    /// <summary>Audio bytes left until the next metadata block.</summary>
    private int _audioLeft;

    public IcyStream(Stream inner, int metaInt)
    {
        _inner = inner;
        _metaInt = Math.Max(0, metaInt);
        _audioLeft = _metaInt;
    }

    /// <summary>The text of each non-empty metadata block, trailing padding removed.</summary>
    public event Action<string>? MetadataReceived;

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (_metaInt == 0) return _inner.Read(buffer);
        var total = 0;
        while (buffer.Length > 0)
        {
            if (_audioLeft == 0)
            {
                if (!ReadMetadata()) break;
                _audioLeft = _metaInt;
            }
            var want = Math.Min(buffer.Length, _audioLeft);
            var n = _inner.Read(buffer[..want]);
            if (n <= 0) break;
            total += n;
            _audioLeft -= n;
            buffer = buffer[n..];
            // A short read means no more data is at hand yet: hand over what there is. Only a
            // read that stopped at a block border goes on behind the block.
            if (n < want) break;
        }
        return total;
    }

    /// <summary>Reads one metadata block; false at the end of the stream.</summary>
    private bool ReadMetadata()
    {
        var lengthByte = _inner.ReadByte();
        if (lengthByte < 0) return false;
        if (lengthByte == 0) return true;
        var block = new byte[lengthByte * 16];
        var read = 0;
        while (read < block.Length)
        {
            var n = _inner.Read(block, read, block.Length - read);
            if (n <= 0) return false;
            read += n;
        }
        string text;
        try { text = StrictUtf8.GetString(block); }
        catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(block); }
        text = text.TrimEnd('\0');
        if (text.Length > 0) MetadataReceived?.Invoke(text);
        return true;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}
