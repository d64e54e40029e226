/*
 * A fixed-size ring of interleaved float samples between one writer (the network thread) and one
 * reader (the audio thread). Write and Read copy as much as fits or is there, wrapping around the
 * end of the array; WaitForSpace lets the writer block until the reader has made room.
 */
namespace BraviVio.Core.Audio;

public sealed class PcmRingBuffer
{
    private readonly float[] _buffer;
    private readonly object _lock = new();
    /// <summary>Set by every Read and Clear, so a waiting writer looks again.</summary>
    private readonly ManualResetEventSlim _spaceFreed = new(false);
    private int _readPos;
    private int _count;

    public PcmRingBuffer(int capacity) => _buffer = new float[Math.Max(1, capacity)];

    /// <summary>Capacity in floats.</summary>
    public int Capacity => _buffer.Length;

    /// <summary>Floats waiting to be read.</summary>
    public int Count => Volatile.Read(ref _count);

    /// <summary>Copies as many floats as there is room for and returns that number.</summary>
    public int Write(ReadOnlySpan<float> data)
    {
        lock (_lock)
        {
            int n = Math.Min(data.Length, _buffer.Length - _count);
            int start = (_readPos + _count) % _buffer.Length;
            int first = Math.Min(n, _buffer.Length - start);
            data[..first].CopyTo(_buffer.AsSpan(start));
            data[first..n].CopyTo(_buffer);
            _count += n;
            return n;
        }
    }

    /// <summary>Copies up to destination.Length floats out and returns how many there were.</summary>
    public int Read(Span<float> destination)
    {
        int n;
        lock (_lock)
        {
            n = Math.Min(destination.Length, _count);
            int first = Math.Min(n, _buffer.Length - _readPos);
            _buffer.AsSpan(_readPos, first).CopyTo(destination);
            _buffer.AsSpan(0, n - first).CopyTo(destination[first..]);
            _readPos = (_readPos + n) % _buffer.Length;
            _count -= n;
        }
        if (n > 0) _spaceFreed.Set();
        return n;
    }

    /// <summary>
    /// True as soon as there is room for <paramref name="floats"/> (at most the capacity); false
    /// after the timeout or when the token is canceled.
    /// </summary>
    public bool WaitForSpace(int floats, int timeoutMs, CancellationToken ct)
    {
        floats = Math.Min(floats, _buffer.Length);
        long deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            _spaceFreed.Reset();
            if (_buffer.Length - Count >= floats) return true;
            long left = deadline - Environment.TickCount64;
            if (left <= 0) return false;
            try { _spaceFreed.Wait((int)left, ct); }
            catch (OperationCanceledException) { return false; }
        }
    }

    /// <summary>Drops everything buffered.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _readPos = 0;
            _count = 0;
        }
        _spaceFreed.Set();
    }
}
