/*
 * Declares the contract for decoding one compressed frame, given its parsed header, into float
 * samples.
 */
using System;

namespace BraviVio.Core.Audio {
    /// <summary>
    /// Abstraction over a single-frame AAC decoder. Implementations
    /// consume one ADTS-wrapped frame
    /// and write decoded samples to the output buffer.
    /// </summary>
    public interface IAacFrameDecoder : IDisposable {
        /// <summary>
        /// Sample rate and channel count come back from every call rather than being fixed up
        /// front.
        /// </summary>
        int Decode(AdtsHeader header, ArraySegment<byte> adtsFrame, float[] output, out int sampleRate, out int channels);
    }
}
