/*
 * Models the programme as timeslots with running-state and progress checks. ScheduleData holds the
 * fetched entries and their source, and answers which entry runs now and which comes next. It also
 * splits entries into per-day lists by their start date in the station's time zone.
 */
using BraviVio.Core.Util;

namespace BraviVio.Core.Models;

/// <summary>
/// One timeslot of the station's programme.
/// </summary>
public sealed class ScheduleEntry
{
    public string Title { get; set; } = "";
    public string Moderator { get; set; } = "";
    public DateTimeOffset Start { get; set; }
    public DateTimeOffset End { get; set; }

    public string Description { get; set; }
    public string ModeratorImageUrl { get; set; }
    public string ShowImageUrl { get; set; }

    /// <summary>True for the fallback programme rows the station runs itself ("AutoDJ").</summary>
    public bool IsAutoDj { get; set; }

    /// <summary>
    /// Half-open interval. When one show ends at 12:00 and the next starts at 12:00, only the
    /// second counts as running at 12:00.
    /// </summary>
    public bool IsRunning(DateTimeOffset now) => now >= Start && now < End;

    public double Progress(DateTimeOffset now)
    {
        var total = (End - Start).TotalSeconds;
        // A zero or negative length (End not after Start) reports 0 instead of dividing by zero.
        if (total <= 0) return 0;
        var elapsed = (now - Start).TotalSeconds;
        // Example: Start 10:00, End 12:00 and now 11:00 give 3600 / 7200 = 0.5. Before the start
        // the result is 0, after the end it is 1.
        return Math.Clamp(elapsed / total, 0, 1);
    }

    /// <summary>
    /// An End at exactly midnight after Start prints as "24:00", so 22:00 to the next day's 00:00
    /// shows "22:00 – 24:00". Both times use each value's own offset.
    /// </summary>
    public string TimeRange => $"{Start:HH:mm} – {(End.TimeOfDay == TimeSpan.Zero && End > Start ? "24:00" : End.ToString("HH:mm"))}";
}

/// <summary>
/// The programme of one calendar day, by date in the station's zone.
/// </summary>
public sealed class ScheduleDay
{
    public DateOnly Date { get; set; }
    public List<ScheduleEntry> Entries { get; set; } = new();
}

/// <summary>Parsed schedule with a fetch timestamp, so the UI can show its age.</summary>
public sealed class ScheduleData
{
    public List<ScheduleEntry> Entries { get; set; } = new();
    public DataSourceKind Source { get; set; }
    public DateTimeOffset FetchedAt { get; set; }

    /// <summary>The live programme: first entry running at <paramref name="now"/>, else null.</summary>
    public ScheduleEntry Current(DateTimeOffset now) => Entries.FirstOrDefault(e => e.IsRunning(now));

    /// <summary>The next upcoming programme (the first one starting after <paramref name="now"/>), else null.</summary>
    public ScheduleEntry Next(DateTimeOffset now) => Entries.Where(e => e.Start > now).OrderBy(e => e.Start).FirstOrDefault();

    /// <summary>
    /// Entries grouped per calendar day in the station's zone, for
    /// <paramref name="count"/> days starting at <paramref name="from"/>.
    /// An entry that crosses midnight belongs to the day on which it starts.
    /// </summary>
    public IReadOnlyList<ScheduleDay> Days(DateOnly from, int count)
    {
        var tz = StationTime.TimeZone;
        var days = new List<ScheduleDay>();
        for (var i = 0; i < count; i++)
        {
            var day = from.AddDays(i);
            // Each entry's Start is converted to the station zone before its date is taken. A show
            // starting at 23:30 station time lists under that day even if it runs past midnight. A
            // count of 0 or less returns an empty list, and every day scans all entries.
            days.Add(new ScheduleDay
            {
                Date = day,
                Entries = Entries
                    .Where(e => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(e.Start, tz).DateTime) == day)
                    .OrderBy(e => e.Start)
                    .ToList()
            });
        }
        return days;
    }
}
