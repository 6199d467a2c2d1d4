namespace Pelbezo.Core.Util;

/// <summary>Log severities, ordered so a minimum level filters with a plain comparison.</summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}
