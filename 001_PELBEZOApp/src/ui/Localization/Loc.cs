using System.Globalization;
using Pelbezo.Core.Localization;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Localization
{
  /// <summary>
  /// String resource lookup and locale-aware formatting for the interface.
  /// </summary>
  public static class Loc
  {
    /// <summary>The left-to-right mark.</summary>
    private const char Lrm = '\u200E';

    private static NumberStyle? _numberStyle;
    private static string? _numberStyleLanguage;

    /// <summary>
    /// Resolve a string resource by key. Falls back to the key itself when missing.
    /// </summary>
    public static string Get(string key)
    {
      // `FindResource` throws for a missing key, so probe for it instead.
      if (FindString(key) is string value)
        return value;

      // A key missing from every dictionary is shown as the key itself; worth a trace.
      Log.Debug($"Missing string resource '{key}'");
      return key;
    }

    /// <summary>Whether the key has a string behind it.</summary>
    public static bool Has(string key)
      => FindString(key) is string;

    /// <summary>Whether WPF can run at all: view models run in the tests on the bare .NET runtime off Windows, where
    /// every key reads as itself (WPF's assemblies may be there, but its Application cannot start).</summary>
    private static readonly bool HasWpf = OperatingSystem.IsWindows()
      && Type.GetType("System.Windows.Application, PresentationFramework") is not null;

    private static string? FindString(string key) => HasWpf ? FindInApplication(key) : null;

    // Kept apart so that no WPF type is resolved where WPF is missing.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string? FindInApplication(string key)
      => System.Windows.Application.Current?.TryFindResource(key) as string;

    /// <summary>Format a localized string with positional placeholders ({0}, {1}, ...).</summary>
    public static string Format(string key, params object[] args)
    {
      string format = Get(key);
      try
      {
        // In a right-to-left sentence, Latin values are wrapped in marks so they
        // keep their own order.
        if (LocalizationManager.IsRightToLeft)
        {
          var isolated = new object[args.Length];
          for (int i = 0; i < args.Length; i++)
            isolated[i] = IsolateLtr(args[i]);
          args = isolated;
        }
        return string.Format(CultureInfo.InvariantCulture, format, args);
      }
      catch (FormatException ex)
      {
        Log.Warn($"Bad format string for '{key}'", ex);
        return format;
      }
    }

    /// <summary>
    /// Wrap a value in LRM marks when it holds anything besides ASCII digits, commas
    /// and points – unless it holds a right-to-left letter, in which case it is left
    /// as it is.
    /// </summary>
    public static object? IsolateLtr(object? value)
    {
      if (value == null) return null;
      string text = (value as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? value.ToString() ?? string.Empty;
      bool latin = false;
      foreach (char ch in text)
      {
        if (IsRightToLeftLetter(ch)) return text;
        if (!char.IsAsciiDigit(ch) && ch is not ',' and not '.') latin = true;
      }
      return latin ? Lrm + text + Lrm : text;
    }

    /// <summary>Hebrew, Arabic and their presentation forms.</summary>
    private static bool IsRightToLeftLetter(char ch)
      => (ch >= '\u0590' && ch <= '\u08FF') // Hebrew through Arabic Extended-A.
      || (ch >= '\uFB1D' && ch <= '\uFDFF') // Presentation forms A.
      || (ch >= '\uFE70' && ch <= '\uFEFC'); // Presentation forms B.

    /// <summary>Fraction (0..1) as a percentage with no fractional part, in the local numerals.</summary>
    public static string Percent(double fraction)
    {
      string text = PercentText(fraction);
      return LocalizationManager.IsRightToLeft ? Lrm + text + Lrm : text;
    }

    /// <summary>Percentage text in the language's own numerals and separator, without
    /// bidi isolation — for values that sit inside their own placeholder, whose run
    /// joins the sentence's.</summary>
    public static string PercentText(double fraction)
      => Core.Util.Format.Percent(fraction, NumberStyle);

    /// <summary>Byte counts in the local numerals.</summary>
    public static string Bytes(long bytes) => Core.Util.Format.Bytes(bytes, NumberStyle);

    /// <summary>Transfer rates in the local numerals.</summary>
    public static string Speed(double bytesPerSecond) => Core.Util.Format.Speed(bytesPerSecond, NumberStyle);

    /// <summary>
    /// Rebuilt when the active language changes, so a switch is picked up
    /// without restarting.
    /// </summary>
    public static NumberStyle NumberStyle
    {
      get
      {
        string language = LocalizationManager.Language;
        if (_numberStyle is not null && _numberStyleLanguage == language)
          return _numberStyle;

        // A language without its own decimal separator uses the invariant style.
        if (!Has("S.Format.DecimalSeparator"))
          return NumberStyle.Invariant;

        _numberStyle = new NumberStyle(
          Get("S.Format.DecimalSeparator"),
          [
            Get("S.Format.Unit.B"), Get("S.Format.Unit.KB"), Get("S.Format.Unit.MB"),
            Get("S.Format.Unit.GB"), Get("S.Format.Unit.TB"), Get("S.Format.Unit.PB"),
          ],
          Get("S.Format.Speed"),
          Get("S.Format.Percent"));
        _numberStyleLanguage = language;
        return _numberStyle;
      }
    }

    /// <summary>An elapsed wait in the language's own words and numerals.</summary>
    public static string Duration(double seconds)
    {
      if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return string.Empty;
      var span = TimeSpan.FromSeconds(Math.Round(Math.Min(seconds, TimeSpan.MaxValue.TotalSeconds / 2)));

      if (span.TotalDays >= 1)
        return Format("S.Format.Duration.DayHour", (int)span.TotalDays, span.Hours.ToString("00", CultureInfo.InvariantCulture));
      if (span.TotalHours >= 1)
        return Format("S.Format.Duration.HourMin", (int)span.TotalHours, span.Minutes.ToString("00", CultureInfo.InvariantCulture));
      if (span.TotalMinutes >= 1)
        return Format("S.Format.Duration.MinSec", span.Minutes, span.Seconds.ToString("00", CultureInfo.InvariantCulture));
      return Format("S.Format.Duration.Sec", span.Seconds);
    }

    /// <summary>A date and time in the display language's culture, in local time.</summary>
    public static string DateTime(System.DateTime value)
    {
      var local = value.Kind == System.DateTimeKind.Utc ? value.ToLocalTime() : value;
      return local.ToString(Get("S.Format.DateTime"), LocalizationManager.FormattingCulture);
    }

    /// <summary>The day alone, in the display language's culture, in local time.</summary>
    public static string Date(System.DateTime value)
    {
      var local = value.Kind == System.DateTimeKind.Utc ? value.ToLocalTime() : value;
      return local.ToString(Get("S.Format.Date"), LocalizationManager.FormattingCulture);
    }
  }
}
