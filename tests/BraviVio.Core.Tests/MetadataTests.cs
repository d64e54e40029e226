/*
 * Tests of the stream metadata path: the title parser, the ICY stream that takes the metadata
 * blocks out of the audio, and the StreamTitle reader.
 */
using System.Text;
using BraviVio.Core.Metadata;
using BraviVio.Core.Models;

namespace BraviVio.Core.Tests;

public class MetadataTests
{
    [Fact]
    public void Parser_SplitsRepairsAndMarksStampsAndBlanks()
    {
        // The split happens at the en dash, which comes first; the later " - " stays inside the
        // title. The artist is repaired and trimmed while RawTitle keeps the input exactly.
        var t = TrackTitleParser.Parse(" MÃ¼ller – Don't Stop - Live ");
        Assert.Equal("Müller", t.Artist);
        Assert.Equal("Don't Stop - Live", t.Title);
        Assert.Equal(" MÃ¼ller – Don't Stop - Live ", t.RawTitle);
        Assert.False(t.NoTitle);

        var bare = TrackTitleParser.Parse("Nur ein Titel");
        // Without a separator the whole text becomes the title and the artist is the empty string,
        // not null.
        Assert.Equal(("", "Nur ein Titel"), (bare.Artist, bare.Title));

        // A date-time stamp is flagged NoTitle and shown as the fixed NoTitleText; a bare number
        // such as a year is not flagged.
        var stamp = TrackTitleParser.Parse("2024-05-01 12:34:56");
        Assert.True(stamp.NoTitle);
        Assert.Equal(TrackInfo.NoTitleText, stamp.Title);
        Assert.False(TrackTitleParser.Parse("1999").NoTitle);

        // Blank or null input returns the shared Empty instance itself.
        Assert.Same(TrackInfo.Empty, TrackTitleParser.Parse("  "));
        Assert.Same(TrackInfo.Empty, TrackTitleParser.Parse(null));
    }

    [Fact]
    public void IcyStream_TakesOutBlocksWhenReadsCrossBorders()
    {
        // Builds an ICY stream with a metadata interval of 4: four audio bytes, a length byte 2
        // meaning 2 × 16 = 32 metadata bytes (title padded with zeros), four audio bytes, a length
        // byte 0 for an empty block, then two audio bytes.
        var data = new MemoryStream();
        void Put(string s) => data.Write(Encoding.UTF8.GetBytes(s));
        Put("abcd");
        var block = Encoding.UTF8.GetBytes("StreamTitle='Ärzte';");
        data.WriteByte(2);
        data.Write(block);
        data.Write(new byte[32 - block.Length]);
        Put("efgh");
        data.WriteByte(0);
        Put("ij");
        data.Position = 0;

        var titles = new List<string>();
        using var icy = new IcyStream(data, 4);
        icy.MetadataReceived += titles.Add;
        var audio = new List<byte>();
        // A 7-byte buffer makes single reads span the borders between audio and metadata, yet each
        // read returns only audio bytes.
        var buffer = new byte[7];
        int n;
        while ((n = icy.Read(buffer, 0, buffer.Length)) > 0) audio.AddRange(buffer[..n]);

        Assert.Equal("abcdefghij", Encoding.ASCII.GetString(audio.ToArray()));
        // The event fires once, with the title text and without its zero padding; the empty block
        // raises nothing.
        Assert.Equal(["StreamTitle='Ärzte';"], titles);

        // An interval of 0 turns metadata off, so all three bytes pass through as audio.
        using var plain = new IcyStream(new MemoryStream([1, 0, 2]), 0);
        Assert.Equal(3, plain.Read(buffer, 0, buffer.Length));
    }

    [Fact]
    public void GetStreamTitle_KeepsApostrophesAndSemicolons()
    {
        // Inner apostrophes, and even "';" inside the title, are kept, while a following StreamUrl
        // field and NUL padding are cut off.
        Assert.Equal("Guns N' Roses - Don't Cry", IcyMetadata.GetStreamTitle("StreamTitle='Guns N' Roses - Don't Cry';StreamUrl='';"));
        Assert.Equal("A;B - C';D", IcyMetadata.GetStreamTitle("StreamTitle='A;B - C';D';\0\0"));
        // Without a StreamTitle field the result is null.
        Assert.Null(IcyMetadata.GetStreamTitle("StreamUrl='https://example.org';"));
    }
}
