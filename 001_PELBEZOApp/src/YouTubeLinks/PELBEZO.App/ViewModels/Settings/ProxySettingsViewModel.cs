using System.Net.Http;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>How a proxy test ended — the meaning kept for deciding what to say about it,
/// separate from its display text so the two can be checked independently.</summary>
public enum ProxyTestFailure
{
    None,
    AuthRequired,
    HostNotFound,
    Refused,
    Timeout,
    Tunnel,
    Network,
}

/// <summary>How a schedule repeats.</summary>
public enum ScheduleRecurrence
{
    Once,
    Daily,
    Weekly,
}
