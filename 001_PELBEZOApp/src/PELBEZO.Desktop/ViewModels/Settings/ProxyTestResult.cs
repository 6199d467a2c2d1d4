/*
 * Reports one proxy test: success, elapsed time, optional status code and a failure kind that
 * defaults to None.
 */
namespace Pelbezo.App.ViewModels.Settings;

public sealed record ProxyTestResult(bool Success, TimeSpan Elapsed, int? StatusCode, ProxyTestFailure Failure = ProxyTestFailure.None);
