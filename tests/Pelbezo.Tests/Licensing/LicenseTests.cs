/*
 * Checks how license keys are rejected and how the trial counts down, each against a fresh
 * LicenseService over its own temporary data folder. A new service over the same folder stands in
 * for an app restart. A hand-set clock moves time forward and back, showing that a clock set back
 * returns no trial days, across restarts too.
 */
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Storage;

namespace Pelbezo.Tests.Licensing;

public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so trial state one test writes is never read by
    /// another; Dispose removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pelbezo-license-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Every call builds a new service over the same folder, which is how the test simulates a
    /// restart.
    /// </summary>
    private LicenseService Service(TimeProvider? clock = null) => new(new AppPaths(_dir), clock);

    [Theory]
    [InlineData("", LicenseKeyError.Empty)]
    [InlineData("   ", LicenseKeyError.Empty)]
    [InlineData("ABCD-1234-EFGH", LicenseKeyError.NotAKey)]
    [InlineData("PEHILZR-wkHiJjfuTUgfCOJnQWkkMr8", LicenseKeyError.Malformed)]
    [InlineData("PELBEZO-eyJuIjoi.c2lnbmF0dXJl", LicenseKeyError.Malformed)]
    [InlineData("PELBEZO-bm90IGpzb24.c2lnbmF0dXJl", LicenseKeyError.Malformed)]
    [InlineData("PEHILZR-wkHiJjfuTUgfCOJnQWkkMr8.c2ln!!", LicenseKeyError.Malformed)]
    [InlineData("PEHILZR-wkHiJjfuTUgfCOJnQWkkMr8.c2lnbmF0dXJl", LicenseKeyError.InvalidSignature)]
    [InlineData(" pelbezo-eyJuIjoiQWhtYWQgQWxpIn0.c2lnbmF0dXJl ", LicenseKeyError.InvalidSignature)]
    public void Keys_are_checked_in_order(string key, LicenseKeyError expected)
    {
        // Every row is invalid, and the rows step through the checks in turn: emptiness, then the
        // prefix, then the token's shape, then the signature. The last row shows that surrounding
        // spaces and a lower-case prefix get as far as the signature check.
        var check = LicenseKeyCheck.Verify(key);
        Assert.Equal(expected, check.Error);
        Assert.False(check.IsValid);
    }

    [Fact]
    public void The_trial_counts_from_the_first_run_and_a_clock_set_back_gives_no_days_back()
    {
        var clock = new ManualClock { Now = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero) };
        var start = clock.Now;
        // The first service fixes the trial start at the clock's current time.
        var license = Service(clock);

        clock.Now = start.AddDays(10);
        // Ten days into a 30-day trial leaves 20.
        Assert.Equal(20, license.Current.TrialDaysLeft);

        // Forty days before the start, the count still uses the latest time seen (day 10), so it
        // stays at 20.
        clock.Now = start.AddDays(-40);
        Assert.Equal(20, license.Current.TrialDaysLeft);
        // A restart with the clock still wrong remembers the latest time it saw.
        Assert.Equal(20, Service(clock).Current.TrialDaysLeft);

        // Checked every few minutes, the latest time seen is still written down for the next start.
        for (var t = start.AddDays(10); t <= start.AddDays(12); t = t.AddMinutes(5))
        {
            clock.Now = t;
            // Reading Current is what records the time, so each read moves the saved latest time
            // forward.
            _ = license.Current;
        }
        clock.Now = start;
        // The last read was at day 12, so a restarted service with the clock back at the start
        // reports 30 − 12 = 18.
        Assert.Equal(18, Service(clock).Current.TrialDaysLeft);

        clock.Now = start.AddDays(29.5);
        // With 0.5 day left the count shows 1, so a part day counts as a whole one.
        Assert.Equal(1, license.Current.TrialDaysLeft);
        Assert.True(license.CanDownload);

        LicenseInfo? reported = null;
        license.Changed += info => reported = info;
        clock.Now = start.AddDays(30);
        // Reading CanDownload after the 30-day mark is what raises Changed with the Expired state.
        Assert.False(license.CanDownload);
        Assert.Equal(LicenseState.Expired, reported?.State);
        Assert.Equal(0, license.Current.TrialDaysLeft);
        Assert.False(Service(clock).CanDownload);
    }

    /// <summary>
    /// Only GetUtcNow is overridden; the rest of TimeProvider keeps its default behaviour.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; }

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
