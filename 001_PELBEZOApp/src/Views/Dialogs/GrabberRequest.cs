using System.Collections.Generic;

namespace Pelbezo.App.Views.Dialogs;

/// <summary>
/// What the opened tab knew about the page it navigated: its address, title and links, and the
/// headers a download from it needs.
/// </summary>
public sealed class GrabberRequest
{
    /// <summary>The page loaded in the tab, exactly as its address bar reads.</summary>
    public string PageUrl { get; init; }

    /// <summary>The page's own title.</summary>
    public string? PageTitle { get; init; }

    /// <summary>
    /// Absolute URLs the page links to.
    /// </summary>
    public IReadOnlyList<string> Links { get; init; }

    /// <summary>
    /// The referrer sent with every file.
    /// </summary>
    public string? Referrer { get; init; }

    /// <summary>The site's cookies.</summary>
    public string? Cookies { get; init; }

    /// <summary>
    /// The user-agent sent with the downloads.
    /// </summary>
    public string? UserAgent { get; init; }
}
