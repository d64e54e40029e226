/*
 * One filled-in wish box form as it is checked and sent to the wish box endpoint.
 */
namespace BraviVio.Core.Models;

public sealed class WishRequest
{
    public string Name { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Title { get; set; } = "";
    public string Wish { get; set; } = "";
    public string Greetings { get; set; } = "";
    public string MessageToModerator { get; set; } = "";
    /// <summary>Honeypot field: hidden from people, so anything in it marks a bot.</summary>
    public string Website { get; set; } = "";
    /// <summary>Seconds spent filling in the form.</summary>
    public int FillSeconds { get; set; }
    /// <summary>The installation's id, set by WishboxService before sending.</summary>
    public string ClientId { get; set; } = "";
}
