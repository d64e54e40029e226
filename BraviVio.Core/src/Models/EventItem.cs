/*
 * One event of the station as read from the events API and kept in the offline copy.
 */
namespace BraviVio.Core.Models;

public sealed class EventItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public DateTimeOffset Start { get; set; }
    /// <summary>Null when the event has no end; it then counts as over six hours after its start.</summary>
    public DateTimeOffset? End { get; set; }
    public bool AllDay { get; set; }
    /// <summary>Only https addresses are kept.</summary>
    public string? BannerUrl { get; set; }
    public string? Link { get; set; }
}
