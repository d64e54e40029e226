/*
 * Reads the StreamTitle out of one ICY metadata block such as
 * "StreamTitle='Artist - Title';StreamUrl='';". The value ends at the "';" that closes the block
 * or comes before the next key, so a title holding an apostrophe or a semicolon comes out whole.
 */
using System.Text.RegularExpressions;

namespace BraviVio.Core.Metadata;

public static class IcyMetadata
{
    private static readonly Regex StreamTitle = new(
        @"StreamTitle='(.*?)'(?:;(?=\s*\w+=')|;?\s*$)",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>The StreamTitle value, or null when the block has none.</summary>
    public static string? GetStreamTitle(string block)
    {
        var match = StreamTitle.Match(block.TrimEnd('\0'));
        return match.Success ? match.Groups[1].Value : null;
    }
}
