/*
 * Turns ADTS-framed AAC frames into float samples through the Media Foundation AAC decoder
 * transform, one frame per Decode call. Decode builds the transform lazily through Create and
 * rebuilds it when the frame's sample rate or channel count changes. Create sets the input type,
 * asks SelectOutputType for a float or 16-bit PCM output, and then starts streaming. Each frame is
 * wrapped in a sample with a running timestamp and fed in, and all ready output is drained into
 * the caller's buffer. Media Foundation startup is shared across instances and runs once per
 * process.
 */
using System.Runtime.InteropServices;
using NAudio.MediaFoundation;
using BraviVio.Core.Audio;
using BraviVio.Core.Logging;

namespace BraviVio.Windows;

/// <summary>
/// Dekodiert AAC-Frames (ADTS) mit dem Windows-eigenen AAC-Decoder (Media Foundation).
/// </summary>
public sealed class MfAacDecoder : IAacFrameDecoder
{
    private static readonly Guid ClsidAacDecoder = new("32d186a7-218f-4c75-8876-dd77273a8999");
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    private const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    private static readonly object StartupLock = new();
    /// <summary>
    /// Shared by all instances and guarded by StartupLock, so Startup runs only once per process.
    /// </summary>
    private static bool _started;

    private IMFTransform? _mft;
    /// <summary>
    /// The rate and channel count the current transform was configured for. Decode compares each
    /// header against them to decide whether to rebuild.
    /// </summary>
    private int _inRate, _inChannels;
    private int _outRate, _outChannels;
    private bool _outFloat;
    /// <summary>
    /// Running sample timestamp in 100-ns units. Create resets it to 0, and each Decode advances it
    /// by one frame duration.
    /// </summary>
    private long _time;

    public static void EnsureStartup()
    {
        lock (StartupLock)
        {
            if (_started) return;
            MediaFoundationApi.Startup();
            _started = true;
        }
    }

    /// <summary>
    /// Returns how many float values were written into output. The reported rate and channel count
    /// come from the negotiated output type, which can differ from the input header.
    /// </summary>
    public int Decode(AdtsHeader h, ArraySegment<byte> frame, float[] output, out int sampleRate, out int channels)
    {
        if (_mft == null || h.SampleRate != _inRate || h.Channels != _inChannels)
            Create(h);

        var mft = _mft!;
        var inBuf = MediaFoundationApi.CreateMemoryBuffer(frame.Count);
        inBuf.Lock(out var p, out _, out _);
        Marshal.Copy(frame.Array!, frame.Offset, p, frame.Count);
        inBuf.Unlock();
        inBuf.SetCurrentLength(frame.Count);

        var inSample = MediaFoundationApi.CreateSample();
        inSample.AddBuffer(inBuf);
        // Treats each frame as 1024 samples. For example, at 44100 Hz, 10,240,000,000 / 44100
        // truncates to 232199 units, about 23.2 ms.
        long duration = 10_000_000L * 1024 / h.SampleRate;
        inSample.SetSampleTime(_time);
        inSample.SetSampleDuration(duration);
        _time += duration;

        try
        {
            // The COM buffer and sample are released in the finally block even when ProcessInput
            // throws.
            mft.ProcessInput(0, inSample, 0);
        }
        finally
        {
            Marshal.ReleaseComObject(inBuf);
            Marshal.ReleaseComObject(inSample);
        }

        int written = 0;
        // Drains the transform until it reports that it needs more input, so one input frame can
        // yield zero, one or several output blocks.
        while (true)
        {
            var outBuf = MediaFoundationApi.CreateMemoryBuffer(64 * 1024);
            var outSample = MediaFoundationApi.CreateSample();
            outSample.AddBuffer(outBuf);
            var db = new MFT_OUTPUT_DATA_BUFFER[1];
            db[0].pSample = outSample;
            try
            {
                var hr = mft.ProcessOutput(_MFT_PROCESS_OUTPUT_FLAGS.None, 1, db, out _);
                if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT) break;
                // On a stream change the output type must be chosen again before ProcessOutput can
                // succeed, so the loop retries after SelectOutputType.
                if (hr == MF_E_TRANSFORM_STREAM_CHANGE) { SelectOutputType(); continue; }
                if (hr != 0) Marshal.ThrowExceptionForHR(hr);

                db[0].pSample!.ConvertToContiguousBuffer(out var cb);
                cb.Lock(out var buf, out _, out int bytes);
                try
                {
                    if (_outFloat)
                    {
                        // Copies at most the space left in output. For example, 8192 bytes are
                        // 2048 floats.
                        int n = Math.Min(bytes / 4, output.Length - written);
                        Marshal.Copy(buf, output, written, n);
                        written += n;
                    }
                    else // 16 Bit Integer → Float
                    {
                        int n = Math.Min(bytes / 2, output.Length - written);
                        var tmp = new short[n];
                        Marshal.Copy(buf, tmp, 0, n);
                        // Dividing by 32768 maps -32768 to exactly -1 and 32767 to about 0.99997.
                        for (int i = 0; i < n; i++) output[written + i] = tmp[i] / 32768f;
                        written += n;
                    }
                }
                finally { cb.Unlock(); Marshal.ReleaseComObject(cb); }
            }
            finally
            {
                Marshal.ReleaseComObject(outBuf);
                Marshal.ReleaseComObject(outSample);
            }
        }

        sampleRate = _outRate;
        channels = _outChannels;
        return written;
    }

    private void Create(AdtsHeader h)
    {
        // Releases any previous transform first, so a format change never leaves two transforms
        // alive.
        Dispose();
        try
        {
            EnsureStartup();
            var t = Type.GetTypeFromCLSID(ClsidAacDecoder, throwOnError: true)!;
            _mft = (IMFTransform)Activator.CreateInstance(t)!;
        }
        catch (Exception ex)
        {
            // Any failure to create the COM object surfaces as NotSupportedException, with the
            // cause as the inner exception.
            throw new NotSupportedException("Der Windows-AAC-Decoder ist nicht verfügbar. Unter Windows N bitte das \"Media Feature Pack\" installieren.", ex);
        }

        var inType = MediaFoundationApi.CreateMediaType();
        inType.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Audio);
        inType.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, AudioSubtypes.MFAudioFormat_AAC);
        inType.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_SAMPLES_PER_SECOND, h.SampleRate);
        inType.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_NUM_CHANNELS, h.Channels);
        inType.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
        inType.SetUINT32(MediaFoundationAttributes.MF_MT_AAC_PAYLOAD_TYPE, 1); // 1 = ADTS
        inType.SetUINT32(MediaFoundationAttributes.MF_MT_AAC_AUDIO_PROFILE_LEVEL_INDICATION, 0x29);
        var userData = new byte[] { 0x01, 0x00, 0xFE, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
        inType.SetBlob(MediaFoundationAttributes.MF_MT_USER_DATA, userData, userData.Length);
        // The input type is set before the output types are enumerated, because Media Foundation
        // transforms generally offer output types only once the input is known.
        _mft.SetInputType(0, inType, 0);
        Marshal.ReleaseComObject(inType);

        SelectOutputType();

        // Streaming begins only after both types are set, so the transform is ready before the
        // first ProcessInput.
        _mft.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero);
        _mft.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero);
        _inRate = h.SampleRate; _inChannels = h.Channels; _time = 0;
        Log.Info($"AAC-Decoder bereit: {h.SampleRate} Hz, {h.Channels} Kanäle → {_outRate} Hz, {_outChannels} Kanäle ({(_outFloat ? "Float" : "PCM16")})");
    }

    private void SelectOutputType()
    {
        IMFMediaType? best = null;
        bool bestFloat = false;
        // Enumerates the offered types until GetOutputAvailableType throws, which ends the list.
        // The first float type wins at once. The first 16-bit PCM type is kept as a fallback while
        // the search continues, and every other type is released.
        for (int i = 0;; i++)
        {
            IMFMediaType t;
            try { _mft!.GetOutputAvailableType(0, i, out t); }
            catch (COMException) { break; }
            var mt = new MediaType(t);
            var sub = mt.SubType;
            if (sub == AudioSubtypes.MFAudioFormat_Float) { 
                if (best != null) Marshal.ReleaseComObject(best);
                best = t; bestFloat = true; break; 
            }
            if (sub == AudioSubtypes.MFAudioFormat_PCM && mt.BitsPerSample == 16 && best == null) { best = t; continue; }
            Marshal.ReleaseComObject(t);
        }
        // A decoder that offers neither float nor 16-bit PCM is rejected, and no output type is
        // set.
        if (best == null) throw new NotSupportedException("Der AAC-Decoder bietet kein passendes Ausgabeformat an.");
        _mft!.SetOutputType(0, best, 0);
        var bt = new MediaType(best);
        _outRate = bt.SampleRate; _outChannels = bt.ChannelCount; _outFloat = bestFloat;
        Marshal.ReleaseComObject(best);
    }

    public void Dispose()
    {
        // Returns early when no transform exists, so repeated Dispose calls do nothing. Errors
        // while ending the stream or releasing the object are swallowed.
        if (_mft == null) return;
        try { _mft.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_END_STREAMING, IntPtr.Zero); } catch { }
        try { Marshal.ReleaseComObject(_mft); } catch { }
        _mft = null;
    }
}
