namespace Pelbezo.App.ViewModels.Settings;

public enum ProxyTestFailure
{
    None,
    Network,
    Timeout,
    StatusCode,
}

public sealed record ProxyTestResult(bool Success, TimeSpan Elapsed, int? StatusCode, ProxyTestFailure Failure = ProxyTestFailure.None);
