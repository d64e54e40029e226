/*
 * The format a stream decoder reports from the frames it has decoded: codec name, sample rate,
 * channel count and bitrate in kbit/s.
 */
namespace BraviVio.Core.Audio;

public sealed record AudioFormatInfo(string Codec, int SampleRate, int Channels, int BitrateKbps);
