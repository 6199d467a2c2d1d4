namespace Pelbezo.Core.Downloads;

/// <summary>
/// When a queue's start or stop time comes round next. The Scheduler page's preview and
/// the queue manager's timer both ask here, so what the user is shown is what happens.
/// </summary>
public static class QueueSchedule
{
    /// <summary>
    /// The first moment after <paramref name="after"/> at which the wall clock of
    /// <paramref name="zone"/> reads <paramref name="timeOfDay"/> on one of
    /// <paramref name="days"/> (no days: on any day, the "once" schedule).
    /// </summary>
    /// <remarks>
    /// Worked out on the wall clock day by day, not by adding 24 hours, so a daily 09:00
    /// stays at 09:00 across a daylight-saving change. A time the clocks skip in spring
    /// (02:30 when they jump from 02:00 to 03:00) runs as late as the skip, at 03:30; a
    /// time that happens twice in autumn runs on the first pass only.
    /// </remarks>
    public static DateTimeOffset NextOccurrence(TimeSpan timeOfDay, DateTimeOffset after, TimeZoneInfo zone,
        IEnumerable<DayOfWeek> days)
    {
        var allowed = days.ToHashSet();
        var time = new TimeSpan(((timeOfDay.Ticks % TimeSpan.TicksPerDay) + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay);
        var firstDay = TimeZoneInfo.ConvertTime(after, zone).Date;

        // Eight days: today's time may already be past, and a single chosen day comes
        // round again a week later.
        for (var i = 0; i <= 7; i++)
        {
            var date = firstDay.AddDays(i);
            if (allowed.Count > 0 && !allowed.Contains(date.DayOfWeek)) continue;
            var candidate = AtWallClock(date + time, zone);
            if (candidate > after) return candidate;
        }
        // Only reached with a zone whose offsets jump by more than a day.
        return AtWallClock(firstDay.AddDays(8) + time, zone);
    }

    /// <summary>The moment the zone's clocks show <paramref name="wall"/>.</summary>
    private static DateTimeOffset AtWallClock(DateTime wall, TimeZoneInfo zone)
    {
        wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        TimeSpan offset;
        if (zone.IsInvalidTime(wall))
            offset = zone.GetUtcOffset(wall.AddDays(-1));           // the offset before the jump moves it past the gap
        else if (zone.IsAmbiguousTime(wall))
            offset = zone.GetAmbiguousTimeOffsets(wall).Max();      // the larger offset is the earlier pass
        else
            offset = zone.GetUtcOffset(wall);
        var utc = new DateTimeOffset(wall.Ticks - offset.Ticks, TimeSpan.Zero);
        return TimeZoneInfo.ConvertTime(utc, zone);
    }
}
