/*
 * Defines a comparable four-part version with an optional pre-release tag, plus an exception that
 * carries an UpdateFailure code. Parsing strips a leading "v", drops build metadata and splits off
 * the tag. It then reads one to four dot-separated unsigned integers and fills any missing parts
 * with zero. Ordering compares the numeric parts first, ranks a release above its own pre-releases
 * and then compares tags identifier by identifier.
 */
namespace Pelbezo.App.Services.Integration;


// Up to four numeric parts with an optional pre-release tag; build metadata (+...) is dropped.
// A pre-release has lower precedence than the same release.
internal readonly record struct AppVersion(int Major, int Minor, int Patch, int Revision, string? PreRelease)
    : IComparable<AppVersion>
{
    public static bool TryParse(string? text, out AppVersion version)
    {
        version = default;
        var s = text?.Trim() ?? "";
        if (s.StartsWith('v') || s.StartsWith('V')) s = s[1..];
        var plus = s.IndexOf('+');
        if (plus >= 0) s = s[..plus];

        string? pre = null;
        var dash = s.IndexOf('-');
        if (dash >= 0)
        {
            pre = s[(dash + 1)..];
            s = s[..dash];
            // The tag starts after the first dash, so later dashes belong to it. An empty tag, or
            // any character other than ASCII letters, digits, '-' and '.', rejects the text.
            if (pre.Length == 0 || pre.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.'))
                return false;
        }

        var parts = s.Split('.');
        if (parts.Length is < 1 or > 4) return false;
        var nums = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None allows no sign, spaces or separators, so "", "-1" and " 2" fail.
            // Values above int.MaxValue fail too.
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out nums[i]))
                return false;
        }
        version = new AppVersion(nums[0], nums[1], nums[2], nums[3], pre);
        return true;
    }

    public int CompareTo(AppVersion other)
    {
        var c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Patch.CompareTo(other.Patch);
        if (c == 0) c = Revision.CompareTo(other.Revision);
        if (c != 0) return c;
        // Identical tags, including two nulls, compare equal under ordinal string equality.
        if (PreRelease == other.PreRelease) return 0;
        if (PreRelease is null) return 1; // release outranks same-core pre-release
        if (other.PreRelease is null) return -1;
        return ComparePreRelease(PreRelease, other.PreRelease);
    }

    private static int ComparePreRelease(string a, string b)
    {
        var ax = a.Split('.');
        var bx = b.Split('.');
        for (var i = 0; i < Math.Min(ax.Length, bx.Length); i++)
        {
            var an = int.TryParse(ax[i], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var aNum);
            var bn = int.TryParse(bx[i], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var bNum);
            // For each identifier: if both are numeric they compare as numbers, so "2" < "10". A
            // numeric identifier ranks below an alphanumeric one. Otherwise they compare as
            // ordinal text.
            var c = an && bn ? aNum.CompareTo(bNum) : an ? -1 : bn ? 1 : string.CompareOrdinal(ax[i], bx[i]);
            if (c != 0) return c;
        }
        // When all shared identifiers match, the longer tag ranks higher, so "beta" < "beta.1".
        return ax.Length.CompareTo(bx.Length);
    }

    public static bool operator <(AppVersion a, AppVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(AppVersion a, AppVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(AppVersion a, AppVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(AppVersion a, AppVersion b) => a.CompareTo(b) >= 0;

    public override string ToString()
    {
        var core = Revision > 0 ? $"{Major}.{Minor}.{Patch}.{Revision}" : $"{Major}.{Minor}.{Patch}";
        return PreRelease is null ? core : core + "-" + PreRelease;
    }
}

internal sealed class UpdateException(UpdateFailure failure, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// Callers log this code and pass it to the dialog to show which stage failed.
    /// </summary>
    public UpdateFailure Failure { get; } = failure;
}
