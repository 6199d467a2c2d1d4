/*
 * Turns parsed yt-dlp JSON into MediaInfo, MediaFormat and PlaylistEntry objects. ParseInfo takes
 * a whole dump. A playlist or multi-video root is narrowed to one object entry, which is parsed
 * again by recursion and then given the root's count and page. A single video gathers its fields,
 * formats, subtitles and chapters. The small readers give null, or false, when a property is
 * missing or of another JSON kind, so odd input leaves fields empty instead of throwing.
 */
using System.Globalization;
using System.Text.Json;

namespace Pelbezo.Core.Media;

/// <summary>Reads yt-dlp's JSON (its info dictionary and flat playlist lines) into the media types.</summary>
internal static class MediaJson
{
    /// <summary>
    /// The info of a <c>-J</c> dump. A multi-video result (a post with several videos) yields the entry at
    /// <paramref name="entryIndex"/> (1-based; the first without one) with the entry count set.
    /// </summary>
    public static MediaInfo ParseInfo(JsonElement root, int? entryIndex)
    {
        // A playlist-typed root whose entries is missing or not an array falls through and is read
        // as a single video.
        if (Str(root, "_type") is "playlist" or "multi_video" && root.TryGetProperty("entries", out var entries) && entries.ValueKind == JsonValueKind.Array)
        {
            // Non-object entries are dropped before counting, so a list holding only nulls counts
            // as empty and throws NoMedia.
            var list = entries.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList();
            if (list.Count == 0) throw new MediaError(MediaErrorReason.NoMedia, "The page holds no video.", null).ToException();
            // With --playlist-items only the asked entry comes back; it knows its own place.
            var at = list.FindIndex(e => entryIndex is not null && Int(e, "playlist_index") == entryIndex);
            // Position fallback: asking for 5 of 3 entries clamps 4 into 0..2 and takes the last
            // entry; no index takes the first.
            var entry = list[at >= 0 ? at : Math.Clamp((entryIndex ?? 1) - 1, 0, list.Count - 1)];
            // Passing null keeps a nested entry from searching by the outer index again.
            var info = ParseInfo(entry, null);
            info.EntryIndex = entryIndex ?? Int(entry, "playlist_index") ?? 1;
            // With --playlist-items only one entry comes back, but a playlist_count of 7 still
            // makes EntryCount 7.
            info.EntryCount = Math.Max(list.Count, Int(root, "playlist_count") ?? 0);
            // The entry's own page wins; the root's page only fills a gap.
            info.WebpageUrl ??= Str(root, "webpage_url");
            return info;
        }

        var result = new MediaInfo
        {
            Id = Str(root, "id"),
            Title = Str(root, "title") ?? Str(root, "fulltitle"),
            Channel = Str(root, "channel"),
            Uploader = Str(root, "uploader"),
            Artist = Str(root, "artist") ?? Str(root, "creator"),
            ThumbnailUrl = Str(root, "thumbnail"),
            WebpageUrl = Str(root, "webpage_url"),
            Extractor = Str(root, "extractor_key") ?? Str(root, "extractor"),
            LiveStatus = Str(root, "live_status"),
            Duration = Num(root, "duration"),
            ViewCount = Long(root, "view_count"),
            UploadDate = DateTime.TryParseExact(Str(root, "upload_date"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
            IsLive = Bool(root, "is_live") || Str(root, "live_status") == "is_live",
            SectionStart = Num(root, "section_start"),
            SectionEnd = Num(root, "section_end"),
        };
        // A dump without a formats array but with its own url is treated as one format read from
        // the root itself.
        if (root.TryGetProperty("formats", out var formats) && formats.ValueKind == JsonValueKind.Array)
            result.Formats.AddRange(formats.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.Object).Select(ParseFormat));
        else if (Str(root, "url") is not null)
            result.Formats.Add(ParseFormat(root));
        // Manual tracks go in before automatic ones, so one language can appear twice, once of
        // each kind.
        AddSubtitles(result, root, "subtitles", automatic: false);
        AddSubtitles(result, root, "automatic_captions", automatic: true);
        if (root.TryGetProperty("chapters", out var chapters) && chapters.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in chapters.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.Object))
                result.Chapters.Add(new MediaChapter { StartTime = Num(c, "start_time") ?? 0, EndTime = Num(c, "end_time") ?? 0, Title = Str(c, "title") });
        }
        return result;
    }

    /// <summary>
    /// FormatId and Ext fall back to empty strings, never null. The chunk size is read at the top
    /// level first, then inside downloader_options.
    /// </summary>
    public static MediaFormat ParseFormat(JsonElement f) => new()
    {
        FormatId = Str(f, "format_id") ?? "",
        Ext = Str(f, "ext") ?? "",
        Container = Str(f, "container"),
        Protocol = Str(f, "protocol"),
        Url = Str(f, "url"),
        VCodec = Str(f, "vcodec"),
        ACodec = Str(f, "acodec"),
        DynamicRange = Str(f, "dynamic_range"),
        FormatNote = Str(f, "format_note"),
        Language = Str(f, "language"),
        Width = Int(f, "width"),
        Height = Int(f, "height"),
        Asr = Int(f, "asr"),
        AudioChannels = Int(f, "audio_channels"),
        LanguagePreference = Int(f, "language_preference"),
        Fps = Num(f, "fps"),
        Tbr = Num(f, "tbr"),
        Vbr = Num(f, "vbr"),
        Abr = Num(f, "abr"),
        FileSize = Long(f, "filesize"),
        FileSizeApprox = Long(f, "filesize_approx"),
        HttpChunkSize = Long(f, "http_chunk_size") ?? (f.TryGetProperty("downloader_options", out var d) && d.ValueKind == JsonValueKind.Object ? Long(d, "http_chunk_size") : null),
    };

    /// <summary>One line of <c>--flat-playlist -j</c>: a playlist entry; <paramref name="fallbackIndex"/> when it does not say its place.</summary>
    public static PlaylistEntry ParseEntry(JsonElement e, int fallbackIndex)
    {
        var thumbnail = Str(e, "thumbnail");
        // Without a single thumbnail, the last listed thumbnail that has a url is used, in array
        // order.
        if (thumbnail is null && e.TryGetProperty("thumbnails", out var thumbs) && thumbs.ValueKind == JsonValueKind.Array)
            thumbnail = thumbs.EnumerateArray().Where(t => t.ValueKind == JsonValueKind.Object).Select(t => Str(t, "url")).LastOrDefault(u => u is not null);
        // An empty Url is left for the caller; ExtractPlaylistAsync replaces it with the
        // playlist's own address.
        return new PlaylistEntry
        {
            Index = Int(e, "playlist_index") ?? fallbackIndex,
            Id = Str(e, "id") ?? "",
            // A flat entry points at its page with "url"; a full video's "url" is its media file, so its page is webpage_url.
            Url = (Str(e, "_type") is "url" or "url_transparent" ? Str(e, "url") : null)
                ?? Str(e, "webpage_url") ?? Str(e, "original_url") ?? Str(e, "url") ?? "",
            Title = Str(e, "title"),
            Duration = Num(e, "duration"),
            ThumbnailUrl = thumbnail,
            Channel = Str(e, "channel") ?? Str(e, "uploader"),
            ViewCount = Long(e, "view_count"),
        };
    }

    private static void AddSubtitles(MediaInfo info, JsonElement root, string name, bool automatic)
    {
        // A missing or non-object subtitle map adds no tracks.
        if (!root.TryGetProperty(name, out var subs) || subs.ValueKind != JsonValueKind.Object) return;
        foreach (var language in subs.EnumerateObject())
        {
            // yt-dlp lists live chat as a "subtitle"; it is not one anyone can embed.
            if (language.Name == "live_chat") continue;
            // A language with no object track leaves a default element of Undefined kind, so its
            // Name stays null.
            var first = language.Value.ValueKind == JsonValueKind.Array
                ? language.Value.EnumerateArray().FirstOrDefault(t => t.ValueKind == JsonValueKind.Object)
                : default;
            info.Subtitles.Add(new SubtitleTrack
            {
                Language = language.Name,
                Name = first.ValueKind == JsonValueKind.Object ? Str(first, "name") : null,
                IsAutomatic = automatic,
            });
        }
    }

    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only finite JSON numbers count; a string such as "12" reads as null.
    /// </summary>
    internal static double? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;

    /// <summary>
    /// Rounding uses .NET's default banker's rounding, so 29.97 gives 30 and 2.5 gives 2. Values
    /// outside the int range give null.
    /// </summary>
    internal static int? Int(JsonElement e, string name) => Num(e, name) is { } d && d is >= int.MinValue and <= int.MaxValue ? (int)Math.Round(d) : null;

    internal static long? Long(JsonElement e, string name) => Num(e, name) is { } d && d is >= long.MinValue and <= long.MaxValue ? (long)Math.Round(d) : null;

    /// <summary>
    /// Only a literal JSON true counts; the string "true" or the number 1 is false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
