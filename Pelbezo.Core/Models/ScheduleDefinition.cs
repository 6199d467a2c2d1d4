namespace Pelbezo.Core.Models;

/// <summary>When a queue starts and stops by itself. No days means once; <see cref="RepeatEveryMinutes"/> above zero
/// makes the queue periodic (a synchronization queue re-checks its files).</summary>
public sealed class ScheduleDefinition
{
    public bool StartEnabled { get; set; }

    public TimeSpan StartTime { get; set; }

    public bool StopEnabled { get; set; }

    public TimeSpan StopTime { get; set; }

    public List<DayOfWeek> Days { get; set; } = [];

    /// <summary>0 = not periodic; otherwise 1..10080 minutes.</summary>
    public int RepeatEveryMinutes { get; set; }
}
