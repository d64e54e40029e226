/*
 * Decodes a stream into float samples, exposing its format and largest frame size.
 */
using System;
using System.IO;
namespace BraviVio.Core.Audio {
    public interface IStreamDecoder : IDisposable {
        AudioFormatInfo Format {get;}
        int DecodeNext(Stream source,float[] output);
        int MaxFrameSamples {get;}
    }
}
