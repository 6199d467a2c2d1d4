using Pelbezo.Core.Downloads;

namespace Pelbezo.Tests.Queues;

public sealed class QueueScheduleTests
{
    /// <summary>A Central-European zone made here, so the test does not depend on the machine's tz data:
    /// +1, +2 from the last Sunday of March 02:00 to the last Sunday of October 03:00.</summary>
    internal static readonly TimeZoneInfo Europe = TimeZoneInfo.CreateCustomTimeZone("Test/Europe", TimeSpan.FromHours(1),
        "Test Europe", "Test Europe", "Test Europe Summer",
        [
            TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday)),
        ]);

    private static readonly DayOfWeek[] Once = [];
    private static readonly DayOfWeek[] Daily = Enum.GetValues<DayOfWeek>();
    private static readonly DayOfWeek[] MonWed = [DayOfWeek.Monday, DayOfWeek.Wednesday];

    public static TheoryData<string, string, DayOfWeek[], string> Cases => new()
    {
        // once and daily: later today, or tomorrow once today's time has gone (Tue 10 Mar 2026, winter)
        { "02:00", "2026-03-10T01:00:00+01:00", Once, "2026-03-10T02:00:00+01:00" },
        { "02:00", "2026-03-10T02:00:00+01:00", Once, "2026-03-11T02:00:00+01:00" },
        { "23:30", "2026-03-10T23:45:00+01:00", Daily, "2026-03-11T23:30:00+01:00" },
        // chosen days: Tuesday goes to Wednesday, Wednesday after the time to next Monday
        { "08:00", "2026-03-10T12:00:00+01:00", MonWed, "2026-03-11T08:00:00+01:00" },
        { "08:00", "2026-03-11T09:00:00+01:00", MonWed, "2026-03-16T08:00:00+01:00" },
        // spring forward (Sun 29 Mar): 09:00 stays 09:00 on the new offset; 02:30 does not exist and runs at 03:30
        { "09:00", "2026-03-28T10:00:00+01:00", Daily, "2026-03-29T09:00:00+02:00" },
        { "02:30", "2026-03-29T00:00:00+01:00", Daily, "2026-03-29T03:30:00+02:00" },
        // fall back (Sun 25 Oct): 02:30 happens twice and runs on the first pass only
        { "02:30", "2026-10-25T00:00:00+02:00", Daily, "2026-10-25T02:30:00+02:00" },
        { "02:30", "2026-10-25T02:45:00+02:00", Daily, "2026-10-26T02:30:00+01:00" },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void NextOccurrence_follows_the_wall_clock(string time, string after, DayOfWeek[] days, string expected)
    {
        var next = QueueSchedule.NextOccurrence(TimeSpan.Parse(time), DateTimeOffset.Parse(after), Europe, days);

        Assert.Equal(DateTimeOffset.Parse(expected), next);
        Assert.Equal(DateTimeOffset.Parse(expected).Offset, next.Offset);
    }
}
