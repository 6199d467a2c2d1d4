using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>
/// Everything the media picker needs from the rest of the program, narrowed to the handful
/// of operations it actually performs. The window's code-behind implements this over its
/// existing services; the view model never names any of those concrete classes.
/// </summary>
public interface IMediaPickerBackend
{
    MediaSettings Media { get; }

    /// <summary>Reads the copy of the settings on disk again, applies the change to it and
    /// saves it back. Always against the disk copy, never against the snapshot this picker
    /// holds: otherwise a setting chosen while the picker is open would be silently undone
    /// when the picker's own next save wrote its older copy back over it.</summary>
    void UpdateMedia(Action<MediaSettings> update);

    /// <summary>Whether the current license (or a trial in progress) permits starting a
    /// download at all.</summary>
    bool LicenseAllowsDownloads { get; }

    bool ShowProgressWindow { get; }

    /// <summary>Where finished media is saved when the category has no folder of its own —
    /// the saving dialog's reset destination.</summary>
    string DefaultFolder(bool audioOnly);

    /// <summary>
    /// Whether the URL is already known to be a playlist or channel, so the answer is
    /// instant and needs no network round trip. Used to switch the window straight into
    /// its no-preview playlist layout without waiting for the probe.
    /// </summary>
    bool IsPlaylistUrl(string url);

    bool NamesSingleVideo(string url);
    Task<MediaInfo> ExtractAsync(string url, MediaExtractOptions options, int? entryIndex, CancellationToken ct);
    Task<PlaylistInfo> ExtractPlaylistAsync(
        string url, MediaExtractOptions options, Action<PlaylistEntry> onEntry, CancellationToken ct);
    IReadOnlyList<QualityOption> BuildQualityOptions(MediaInfo info, string container);
    string BuildFileName(MediaRequest request);

    /// <summary>Every category worth downloading into, General first. The others are the ones
    /// with a folder of their own, the way the main window's category list shows them.</summary>
    IReadOnlyList<CategoryChoice> Categories { get; }

    /// <summary>The resolved save folder of a category, for the breadcrumb.</summary>
    string CategoryFolder(string categoryKey);
    IReadOnlyList<string> RecentFolders { get; }

    /// <summary>Free bytes on the volume holding <paramref name="folder"/>, or null when the
    /// folder does not exist yet or its size cannot be read.</summary>
    Task<long?> FreeSpaceAsync(string folder, CancellationToken ct);

    /// <summary>
    /// Queues a finished download is offered — <see cref="QueueChoice.Loose"/> first, then
    /// the queues in the order the list shows them.
    /// </summary>
    IReadOnlyList<QueueChoice> Queues { get; }

    DownloadItem Add(NewDownloadRequest request, bool start);
    void StartQueue(string queueId);

    /// <summary>The provider the cookies step uses.</summary>
    Func<string, CancellationToken, Task<IReadOnlyList<NetscapeCookie>>> CookieProvider { get; }

    string WriteCookies(IReadOnlyList<NetscapeCookie> cookies);
    string? CloneCookies(string? source);
    void DeleteCookies(string? path);
}
