using System;
using System.Collections.Generic;

using Pelbezo.Core.Integration;
using Pelbezo.Core.Models;

namespace Pelbezo.App.Views.Dialogs;

/// <summary>
/// Everything the picker needs to start on a given page: the page itself, the headers that must
/// travel with the request, and the streams observed on it when there are any.
///
/// Built two ways: <see cref="FromBrowser"/> for a request the browser forwarded, and an object
/// initializer with Source="ui" for what the window's own toolbar does.
/// </summary>
public sealed class MediaPickerRequest
{
    /// <summary>The page the links came from. Required.</summary>
    public required string PageUrl { get; init; }

    /// <summary>The page's title, if the browser still had one.</summary>
    public string? Title { get; init; }

    /// <summary>The referrer that travels with the request.</summary>
    public string? Referrer { get; init; }

    /// <summary>A browser's own User-Agent, forwarded with the request.</summary>
    public string? UserAgent { get; init; }

    /// <summary>
    /// The session's cookies, written where the download can read them.
    /// </summary>
    public string? CookiesFile { get; init; }

    /// <summary>
    /// What the page was observed to play. <c>null</c> when nothing was observed.
    /// </summary>
    public IReadOnlyList<SniffedStream>? Streams { get; init; }

    /// <summary>
    /// The extension asked for the audio only.
    /// </summary>
    public bool AudioOnly { get; init; }

    /// <summary>The quality the page was playing when the extension asked.</summary>
    public string? PreferredQuality { get; init; }

    /// <summary>
    /// Where the request came from: <c>"browser"</c> when the extension forwarded a page,
    /// <c>"ui"</c> when it came from this window's own toolbar.
    /// </summary>
    public string Source { get; init; } = "ui";

    /// <summary>
    /// Whether a progress window opens for each download as it is added.
    /// </summary>
    public bool ShowProgressWindow { get; init; } = true;

    /// <summary>
    /// Registers one picked format as a download.
    /// </summary>
    public Func<NewDownloadRequest, bool, DownloadItem>? AddDownload { get; init; }

    /// <summary>
    /// Called when the picker closes.
    /// </summary>
    public Action? Closed { get; init; }

    /// <summary>The selected video stream.</summary>
    public string? VideoFormatId { get; init; }

    /// <summary>The selected audio stream.</summary>
    public string? AudioFormatId { get; init; }

    /// <summary>The container the picked streams go into.</summary>
    public string? Container { get; init; }

    /// <summary>The label of the picked quality.</summary>
    public string? QualityLabel { get; init; }

    /// <summary>Extra headers that travel with the request.</summary>
    public IReadOnlyDictionary<string, string>? Headers { get; init; }

    /// <summary>
    /// Builds a picker request from media the browser extension handed off.
    /// </summary>
    public static MediaPickerRequest FromBrowser(BrowserMedia media, string? cookiesFile) =>
        new() {
            PageUrl = media.PageUrl,
            Title = media.Title,
            Referrer = media.Referrer,
            UserAgent = media.UserAgent,
            CookiesFile = cookiesFile,
            Streams = media.Streams.Count > 0 ? media.Streams : null,
            AudioOnly = media.AudioOnly,
            PreferredQuality = media.Quality,
            Source = "browser",
            VideoFormatId = media.VideoFormatId,
            AudioFormatId = media.AudioFormatId,
            Container = media.Container,
            QualityLabel = media.QualityLabel,
            Headers = media.Headers,
        };
}
