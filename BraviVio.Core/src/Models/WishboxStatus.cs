/*
 * The wish box's state as the status endpoint reports it.
 */
namespace BraviVio.Core.Models;

public sealed class WishboxStatus
{
    public bool IsOpen { get; set; }
    /// <summary>A text from the station that replaces the program's own status line.</summary>
    public string? Message { get; set; }
    public string? Moderator { get; set; }
    public int MaxLength { get; set; } = 500;
}
