/*
 * The station's time zone (Europe/Berlin) and today's date there, so the programme's days are the
 * station's days wherever the listener is.
 */
namespace BraviVio.Core.Util;

public static class StationTime
{
    /// <summary>Found by its IANA id or its Windows id; the local zone when neither is known.</summary>
    public static TimeZoneInfo TimeZone { get; } = Find("Europe/Berlin", "W. Europe Standard Time");

    public static DateOnly Today => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZone).DateTime);

    private static TimeZoneInfo Find(params string[] ids)
    {
        foreach (var id in ids)
            if (TimeZoneInfo.TryFindSystemTimeZoneById(id, out var zone)) return zone;
        return TimeZoneInfo.Local;
    }
}
