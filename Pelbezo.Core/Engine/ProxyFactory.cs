using System.Net;
using System.Text.RegularExpressions;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Engine;

/// <summary>
/// Turns the proxy options into what an HttpClient handler takes. "system" leaves the handler on the system proxy,
/// "none" goes direct, "http" and "socks5" use the given host with the bypass list and the stored credentials.
/// </summary>
public static class ProxyFactory
{
    /// <summary>The proxy to set on the handler (null = the handler's default) and, in
    /// <paramref name="useProxy"/>, whether the handler should use a proxy at all.</summary>
    public static IWebProxy? Create(ProxySettings settings, out bool useProxy)
    {
        ArgumentNullException.ThrowIfNull(settings);
        switch (settings.Mode)
        {
            case "none":
                useProxy = false;
                return null;
            case "http" or "socks5" when !string.IsNullOrWhiteSpace(settings.Host):
                useProxy = true;
                var proxy = new WebProxy(new Uri($"{settings.Mode}://{settings.Host.Trim()}:{Math.Clamp(settings.Port, 1, 65535)}"))
                {
                    BypassProxyOnLocal = settings.Bypass.Any(b => b.Trim() == "<local>"),
                    BypassList = settings.Bypass
                        .Select(b => b.Trim())
                        .Where(b => b.Length > 0 && b != "<local>")
                        .Select(b => "^" + Regex.Escape(b).Replace("\\*", ".*") + "$")
                        .ToArray(),
                };
                if (!string.IsNullOrEmpty(settings.Username))
                    proxy.Credentials = new NetworkCredential(settings.Username, Password(settings.ProtectedPassword));
                return proxy;
            default:
                // "system", or a manual proxy without a host: whatever Windows is set to.
                useProxy = true;
                return null;
        }
    }

    private static string Password(string? protectedPassword)
    {
        if (string.IsNullOrEmpty(protectedPassword))
            return "";
        try
        {
            return SecretProtector.Unprotect(protectedPassword);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
        {
            // Protected by another Windows user or another machine: the proxy then asks, and says so with a 407.
            Log.Warn("The proxy password could not be read", ex);
            return "";
        }
    }
}
