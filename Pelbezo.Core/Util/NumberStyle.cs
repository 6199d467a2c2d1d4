namespace Pelbezo.Core.Util;

/// <summary>How a language writes sizes, speeds and percentages: its decimal separator, its unit names (B..PB), and
/// the patterns a speed ("{0}/s") and a percentage ("{0}%") are put in.</summary>
public sealed class NumberStyle
{
    public NumberStyle(string decimalSeparator, IReadOnlyList<string> units, string speedFormat, string percentFormat)
    {
        ArgumentNullException.ThrowIfNull(units);
        if (units.Count < 6)
            throw new ArgumentException("Six units are needed: B, KB, MB, GB, TB, PB.", nameof(units));
        DecimalSeparator = string.IsNullOrEmpty(decimalSeparator) ? "." : decimalSeparator;
        Units = units;
        SpeedFormat = string.IsNullOrEmpty(speedFormat) ? "{0}/s" : speedFormat;
        PercentFormat = string.IsNullOrEmpty(percentFormat) ? "{0}%" : percentFormat;
    }

    /// <summary>English units and a point: what logs and languages without their own style use.</summary>
    public static NumberStyle Invariant { get; } = new(".", ["B", "KB", "MB", "GB", "TB", "PB"], "{0}/s", "{0}%");

    public string DecimalSeparator { get; }

    public IReadOnlyList<string> Units { get; }

    public string SpeedFormat { get; }

    public string PercentFormat { get; }
}
