/*
 * What is known about the playing stream: codec and bitrate, the decoded rate and channels (0 until
 * the first frame), the ICY station name and genre, the content type and the address. It also
 * gives the German display texts of the player card.
 */
using System.Globalization;

namespace BraviVio.Core.Audio;

public sealed record StreamInfo(
    string Codec,
    int BitrateKbps,
    int SampleRate,
    int Channels,
    string? Name,
    string? Genre,
    string ContentType,
    string StreamUrl)
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>For example "MP3 · 44,1 kHz · Stereo"; only the codec while rate and channels are unknown.</summary>
    public string FormatText
    {
        get
        {
            var parts = new List<string> { Codec };
            if (SampleRate > 0) parts.Add((SampleRate / 1000.0).ToString("0.#", German) + " kHz");
            if (Channels > 0) parts.Add(Channels switch { 1 => "Mono", 2 => "Stereo", _ => $"{Channels} Kanäle" });
            return string.Join(" · ", parts);
        }
    }

    public string BitrateText => BitrateKbps > 0 ? $"{BitrateKbps} kbit/s" : "–";

    public string StationName => string.IsNullOrWhiteSpace(Name) ? "–" : Name.Trim();
}
