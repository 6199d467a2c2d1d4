using System.Diagnostics.CodeAnalysis;

namespace Pelbezo.Core.Util;

/// <summary>What counts as a web address wherever one comes in (command line, browser, clipboard, a new download):
/// an absolute http, https or ftp address with a host, so every entry point accepts and refuses the same text.</summary>
internal static class WebAddresses
{
    public static bool TryParse(string? text, [NotNullWhen(true)] out Uri? uri) =>
        Uri.TryCreate(text, UriKind.Absolute, out uri) && uri.Scheme is "http" or "https" or "ftp" && uri.Host.Length > 0;

    /// <summary>An absolute http or https address: what the HTTP engine fetches and what a media page can be.</summary>
    public static bool TryParseHttp(string? text, [NotNullWhen(true)] out Uri? uri) =>
        Uri.TryCreate(text, UriKind.Absolute, out uri) && uri.Scheme is "http" or "https";
}
