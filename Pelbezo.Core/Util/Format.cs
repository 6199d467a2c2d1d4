using System.Globalization;

namespace Pelbezo.Core.Util;

/// <summary>Sizes, speeds, percentages and clock times as the UI shows them, in a language's <see cref="NumberStyle"/>
/// (invariant when none is given).</summary>
public static class Format
{
    /// <summary>"512 B", "1.5 KB", "12.3 MB", "650 GB": one decimal below 100 units, none above.</summary>
    public static string Bytes(long bytes, NumberStyle? style = null)
    {
        style ??= NumberStyle.Invariant;
        if (bytes < 0)
            bytes = 0;
        if (bytes < 1024)
            return bytes.ToString(CultureInfo.InvariantCulture) + " " + style.Units[0];

        double value = bytes;
        int unit = 0;
        while (value >= 1024 && unit < style.Units.Count - 1)
        {
            value /= 1024;
            unit++;
        }
        // 1023.96 KB would print as "1024 KB"; step up so the figure stays under the next unit.
        if (Math.Round(value, value < 100 ? 1 : 0) >= 1024 && unit < style.Units.Count - 1)
        {
            value /= 1024;
            unit++;
        }
        return Number(value, value < 100 ? "0.#" : "0", style) + " " + style.Units[unit];
    }

    /// <summary>A transfer rate in the style's speed pattern, e.g. "1.2 MB/s".</summary>
    public static string Speed(double bytesPerSecond, NumberStyle? style = null)
    {
        style ??= NumberStyle.Invariant;
        long rate = double.IsFinite(bytesPerSecond) && bytesPerSecond > 0 ? (long)Math.Round(bytesPerSecond) : 0;
        return string.Format(CultureInfo.InvariantCulture, style.SpeedFormat, Bytes(rate, style));
    }

    /// <summary>A 0..1 fraction as a percentage with at most one decimal. Rounded down, so an unfinished download
    /// never shows 100%.</summary>
    public static string Percent(double fraction, NumberStyle? style = null)
    {
        style ??= NumberStyle.Invariant;
        double percent = double.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) * 100 : 0;
        percent = Math.Floor(percent * 10) / 10;
        return string.Format(CultureInfo.InvariantCulture, style.PercentFormat, Number(percent, "0.#", style));
    }

    /// <summary>"m:ss", or "h:mm:ss" from an hour on.</summary>
    public static string Clock(double seconds)
    {
        long total = double.IsFinite(seconds) && seconds > 0 ? (long)Math.Floor(seconds) : 0;
        long hours = total / 3600, minutes = total % 3600 / 60, secs = total % 60;
        return hours > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{secs:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{minutes}:{secs:00}");
    }

    private static string Number(double value, string pattern, NumberStyle style)
    {
        string text = value.ToString(pattern, CultureInfo.InvariantCulture);
        return style.DecimalSeparator == "." ? text : text.Replace(".", style.DecimalSeparator, StringComparison.Ordinal);
    }
}
