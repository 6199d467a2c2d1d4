/*
 * Builds fixed, fully populated media records for design-time previews, returning new objects on
 * each call. Video assembles the richest record: chapters, a storyboard, audio in two languages,
 * one muxed format, a video-only ladder, and manual plus automatic subtitles. Live starts from a
 * fresh Video result and changes it. Track, PostEntry, PlaylistEntries with Playlist, and Streams
 * cover the other result kinds. Visible text switches between two sample sets according to the
 * current layout direction, read at call time. The private helpers Format, VideoOnly, Audio and
 * StreamUrl fill the repeated format fields and derive byte sizes from bitrate times duration.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelbezo.App.Localization;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;

namespace Pelbezo.App.ViewModels.Media.Design;

/// <summary>
/// Realistic, fully-populated media descriptors for design-time previews.
/// </summary>
public static class SampleMedia
{
    /// <summary>
    /// VideoUrl, PlaylistUrl and PostUrl are also assigned as the WebpageUrl of the matching sample
    /// records below.
    /// </summary>
    public const string VideoUrl    = "https://www.youtube.com/watch?v=_cMxraX_5RE";
    public const string PlaylistUrl = "https://www.youtube.com/playlist?list=PLa1F2ddGya_-UvuAqHAksYnB0qL9yWDO6";
    public const string PostUrl     = "https://x.com/northwindmedia/status/1846211198822417408";
    public const string StreamsPageUrl = "https://www.example-news.com/video/2026/10/storm-coverage";

    /// <summary>
    /// Evaluated on every access, so each factory picks its text by the direction at call time;
    /// records built earlier keep their text after a language switch.
    /// </summary>
    private static bool Arabic => LocalizationManager.IsRightToLeft;

    /// <summary>
    /// The six chapters are contiguous and run from 0 to 629 seconds, matching Duration.
    /// </summary>
    public static MediaInfo Video()
    {
        var info = new MediaInfo
        {
            Id = "_cMxraX_5RE",
            Title = Arabic ? "رحلة إلى أعماق المحيط — فيلم وثائقي بدقة 4K" : "Sprite Fright — Blender Open Movie (4K HDR)",
            Channel = Arabic ? "عالم الطبيعة" : "Blender Studio",
            Uploader = Arabic ? "عالم الطبيعة" : "Blender Studio",
            Duration = 629, ViewCount = 7_412_893, UploadDate = new System.DateTime(2021, 10, 29),
            ThumbnailUrl = "https://img.example.com/thumb/0.jpg",
            WebpageUrl = VideoUrl, Extractor = "Youtube", LiveStatus = "not_live",
            Chapters =
            {
                new MediaChapter { StartTime = 0, EndTime = 74, Title = "Opening" },
                new MediaChapter { StartTime = 74, EndTime = 190, Title = "The forest" },
                new MediaChapter { StartTime = 190, EndTime = 335, Title = "Sprites" },
                new MediaChapter { StartTime = 335, EndTime = 470, Title = "The chase" },
                new MediaChapter { StartTime = 470, EndTime = 580, Title = "Showdown" },
                new MediaChapter { StartTime = 580, EndTime = 629, Title = "Credits" },
            },
        };

        // storyboard
        info.Formats.Add(new MediaFormat
        {
            FormatId = "sb0", Ext = "mhtml", VCodec = "none", ACodec = "none",
            Width = 320, Height = 180, Protocol = "mhtml", FormatNote = "storyboard", Url = StreamUrl("sb0"),
        });

        // audio tracks (original + one dubbed language)
        Audio(info, "140",   "m4a", "mp4a.40.2", 129.5, "en", 10, "English original (default), medium");
        // The "-1" suffixed ids carry the dubbed language with preference -1, below the 10 given
        // to the English original tracks.
        Audio(info, "140-1", "m4a", "mp4a.40.2", 129.4, "es", -1, "Spanish, medium");
        // Abr is in kbit/s; Audio turns it into bytes over 629 s, e.g. 141.2 × 1000 / 8 × 629 =
        // 11,101,850.
        Audio(info, "251",   "webm","opus",       141.2, "en", 10, "English original (default), medium");
        Audio(info, "251-1", "webm","opus",       140.8, "es", -1, "Spanish, medium");

        // combined (muxed) progressive format
        info.Formats.Add(new MediaFormat
        {
            FormatId = "18", Ext = "mp4", VCodec = "avc1.42001E", ACodec = "mp4a.40.2",
            Width = 640, Height = 360, Fps = 25, Tbr = 444.2, FileSizeApprox = 34_925_225,
            Protocol = "https", Url = StreamUrl("18"), DynamicRange = "SDR", FormatNote = "360p",
        });

        // video-only ladder: AVC, VP9, AV1, including HDR10
        VideoOnly(info, "134", "avc1.4d401e", 640,  360,  30, 610);
        VideoOnly(info, "135", "avc1.4d401f", 854,  480,  30, 1100);
        VideoOnly(info, "244", "vp9",         854,  480,  30, 780);
        VideoOnly(info, "298", "avc1.4d4020", 1280, 720,  60, 3400);
        VideoOnly(info, "302", "vp9",         1280, 720,  60, 2600);
        // The av01 codecs do not start with "vp", so these AV1 entries get the mp4 extension and
        // container.
        VideoOnly(info, "398", "av01.0.08M.08", 1280, 720,  60, 2300);
        VideoOnly(info, "299", "avc1.64002a", 1920, 1080, 60, 5900);
        VideoOnly(info, "303", "vp9",         1920, 1080, 60, 4300);
        VideoOnly(info, "399", "av01.0.09M.08", 1920, 1080, 60, 4000);
        // The optional range argument marks HDR entries; the note stays empty, so Format derives
        // "1080p60" from height and fps.
        VideoOnly(info, "335", "vp09.02.51.10.01.09.16.09.00", 1920, 1080, 60, 5800, "HDR10");          // VP9 HDR
        VideoOnly(info, "699", "av01.0.09M.10.0.110.09.16.09.0", 1920, 1080, 60, 5400, "HDR10");         // AV1 HDR10
        VideoOnly(info, "308", "vp9",         2560, 1440, 60, 13000);
        VideoOnly(info, "400", "av01.0.12M.08", 2560, 1440, 60, 11500);
        VideoOnly(info, "336", "vp09.02.51.10.01.09.16.09.00", 2560, 1440, 60, 16500, "HDR10");
        VideoOnly(info, "315", "vp9",         3840, 2160, 60, 26000);
        VideoOnly(info, "401", "av01.0.13M.08", 3840, 2160, 60, 23000);
        VideoOnly(info, "337", "vp09.02.51.10.01.09.16.09.00", 3840, 2160, 60, 32000, "HDR10");
        VideoOnly(info, "701", "av01.0.13M.10.0.110.09.16.09.0", 3840, 2160, 60, 29000, "HDR10");

        // subtitles — manual (CC) and automatic
        var manual = new[]
        {
            ("en","English"), ("ar","Arabic"), ("de-DE","German (Germany)"), ("ja","Japanese"),
            ("pt-BR","Portuguese (Brazil)"), ("es-419","Spanish (Latin America)"),
        };
        // Manual tracks leave IsAutomatic at its default; "en" and "ar" also appear in the
        // automatic list, so a track is identified by language together with IsAutomatic, not by
        // language alone.
        foreach (var (lang, name) in manual)
            info.Subtitles.Add(new SubtitleTrack { Language = lang, Name = name });

        // Automatic tracks are added after the manual ones, so consumers that keep list order see
        // manual tracks first.
        var auto = new[]
        {
            ("en-orig","English (Original)"), ("en","English"), ("ar","Arabic"), ("fr","French"),
            ("de","German"), ("es","Spanish"), ("it","Italian"), ("tr","Turkish"), ("fa","Persian"),
            ("ur","Urdu"), ("hi","Hindi"), ("id","Indonesian"), ("ru","Russian"), ("zh-Hans","Chinese (Simplified)"),
            ("ko","Korean"), ("nl","Dutch"), ("pl","Polish"),
        };
        foreach (var (lang, name) in auto)
            info.Subtitles.Add(new SubtitleTrack { Language = lang, Name = name, IsAutomatic = true });

        return info;
    }

    /// <summary>
    /// Audio-only record with two formats: one has only an approximate size and the other an exact
    /// FileSize, and they use HLS and plain HTTPS protocols respectively.
    /// </summary>
    public static MediaInfo Track()
    {
        return new MediaInfo
        {
            Id = "62986583",
            Title = Arabic ? "مقام الصبا — تقاسيم عود" : "Night Drive (Extended Mix)",
            Channel = Arabic ? "فرقة النغم" : "Lumen Arcade", Artist = Arabic ? "فرقة النغم" : "Lumen Arcade",
            Duration = 412, ViewCount = 36_291, UploadDate = new System.DateTime(2024, 3, 8),
            ThumbnailUrl = "https://img.example.com/square/4.jpg",
            WebpageUrl = "https://soundcloud.com/lumen-arcade/night-drive-extended", Extractor = "Soundcloud",
            Formats =
            {
                new MediaFormat
                {
                    // VCodec "none" marks the format as having no video stream; Abr and Tbr are
                    // equal because audio is the whole bitrate.
                    FormatId = "hls_aac_160k", Ext = "m4a", VCodec = "none", ACodec = "mp4a.40.2",
                    Abr = 160, Tbr = 160, FileSizeApprox = 8_240_000, Protocol = "m3u8_native", Url = StreamUrl("hls_aac_160k"),
                },
                new MediaFormat
                {
                    FormatId = "http_mp3_128", Ext = "mp3", VCodec = "none", ACodec = "mp3",
                    Abr = 128, Tbr = 128, FileSize = 6_592_000, Protocol = "https", Url = StreamUrl("http_mp3_128"),
                },
            },
        };
    }

    /// <summary>
    /// Reuses Video() so the live record keeps its format list and subtitles, then removes what a
    /// live stream cannot know in advance.
    /// </summary>
    public static MediaInfo Live()
    {
        var info = Video();
        info.Title = Arabic ? "بث مباشر: إطلاق المركبة الفضائية" : "Live: Starship launch coverage";
        info.Channel = info.Uploader = Arabic ? "قناة الفضاء" : "Orbit Live";
        info.IsLive = true;
        info.LiveStatus = "is_live";
        // No fixed length while live; chapters are cleared for the same reason.
        info.Duration = null;
        info.ViewCount = 48_210;
        info.Chapters.Clear();
        info.ThumbnailUrl = "https://img.example.com/thumb/3.jpg";
        // Both size fields are cleared on every format, so nothing derived from the 629 s video
        // sizes appears for the live record.
        foreach (var f in info.Formats)
        {
            f.FileSizeApprox = null;
            f.FileSize = null;
        }
        return info;
    }

    /// <summary>
    /// Index is 1-based and EntryCount is 4; at index 0 or below, the remainder in the duration
    /// lookup is negative and the array access throws IndexOutOfRangeException.
    /// </summary>
    public static MediaInfo PostEntry(int index)
    {
        // Cycles through four durations: index 1 → 31 s, 2 → 18.4 s, 4 → 12.6 s, and 5 wraps back
        // to 31 s.
        var dur = new[] { 31d, 18.4, 44d, 12.6 }[(index - 1) % 4];
        var info = new MediaInfo
        {
            Id = $"1846211198822417408-{index.ToString(CultureInfo.InvariantCulture)}",
            Title = Arabic ? "أبرز لقطات يوم الإطلاق" : "Launch day highlights",
            Channel = "Northwind Media", Uploader = "Northwind Media", Duration = dur,
            ViewCount = 128_400, UploadDate = new System.DateTime(2026, 10, 15),
            ThumbnailUrl = $"https://img.example.com/thumb/{index + 1}.jpg",
            WebpageUrl = PostUrl, Extractor = "Twitter", EntryCount = 4, EntryIndex = index,
        };
        // Approximate size is kbit/s × 1000 / 8 × duration; for index 1, 256 × 125 × 31 = 992,000
        // bytes.
        info.Formats.Add(new MediaFormat { FormatId = "http-256",  Ext = "mp4", Width = 480,  Height = 270, Tbr = 256,  FileSizeApprox = (long)(256 * 1000.0 / 8 * dur), Protocol = "https", Url = StreamUrl("http-256"),  DynamicRange = "SDR" });
        info.Formats.Add(new MediaFormat { FormatId = "http-832",  Ext = "mp4", Width = 640,  Height = 360, Tbr = 832,  FileSizeApprox = (long)(832 * 1000.0 / 8 * dur), Protocol = "https", Url = StreamUrl("http-832"),  DynamicRange = "SDR" });
        info.Formats.Add(new MediaFormat { FormatId = "http-2176", Ext = "mp4", Width = 1280, Height = 720, Tbr = 2176, FileSizeApprox = (long)(2176 * 1000.0 / 8 * dur), Protocol = "https", Url = StreamUrl("http-2176"), DynamicRange = "SDR" });
        // Only the third entry offers a 1080p format, so previews show entries with different
        // quality ladders.
        if (index == 3)
            info.Formats.Add(new MediaFormat { FormatId = "http-10368", Ext = "mp4", Width = 1920, Height = 1080, Tbr = 10368, FileSizeApprox = (long)(10368 * 1000.0 / 8 * dur), Protocol = "https", Url = StreamUrl("http-10368"), DynamicRange = "SDR" });
        // Audio-only HLS format with no size, so size totals for it remain unknown.
        info.Formats.Add(new MediaFormat { FormatId = "hls-audio-128000-Audio", Ext = "mp4", VCodec = "none", Tbr = 128, Protocol = "m3u8_native", Url = StreamUrl("hls-audio"), FormatNote = "Audio" });
        return info;
    }

    /// <summary>
    /// Titles and durations are paired by position, so both arrays must have the same length (12);
    /// a shorter durations array would throw inside the projection.
    /// </summary>
    public static IReadOnlyList<PlaylistEntry> PlaylistEntries()
    {
        var titles = Arabic ? new[]
        {
            "الدرس 1: مقدمة إلى بايثون", "الدرس 2: المتغيرات وأنواع البيانات", "الدرس 3: الشروط والحلقات",
            "الدرس 4: الدوال", "الدرس 5: القوائم والقواميس", "الدرس 6: التعامل مع الملفات",
            "الدرس 7: البرمجة كائنية التوجه", "الدرس 8: الوحدات والحزم", "الدرس 9: معالجة الأخطاء",
            "الدرس 10: مشروع تطبيقي — آلة حاسبة", "الدرس 11: واجهات برمجة التطبيقات", "الدرس 12: الخلاصة والخطوات التالية",
        } : new[]
        {
            "Sprite Fright — Blender Open Movie", "CHARGE — Blender Open Movie", "Coffee Run — Blender Open Movie",
            "Spring — Blender Open Movie", "Hero — Blender Grease Pencil Showcase", "Agent 327: Operation Barbershop",
            "Caminandes 3: Llamigos", "Cosmos Laundromat — First Cycle", "Glass Half — Blender Animated Cartoon",
            "Tears of Steel", "Sintel", "Big Buck Bunny",
        };
        // The leading 742d and 629d make each array double[], and the remaining integer literals
        // convert to double.
        var durations = Arabic
            ? new[] { 742d, 1021, 1288, 956, 1394, 1102, 1655, 874, 803, 2210, 1532, 615 }
            : new[] { 629d, 227, 184, 464, 233, 231, 150, 729, 190, 734, 888, 596 };
        // ToList runs the projection immediately. For example, i = 0 gives Index 1, Id "pl01" and
        // 100,000 views, and i = 11 gives Index 12, "pl12" and 507,000 views.
        return titles.Select((t, i) => new PlaylistEntry
        {
            Index = i + 1,
            Id = $"pl{(i + 1).ToString("00", CultureInfo.InvariantCulture)}",
            Title = t, Url = $"https://www.youtube.com/watch?v=sample{(i + 1).ToString("00", CultureInfo.InvariantCulture)}aaa",
            Duration = durations[i], ThumbnailUrl = $"https://img.example.com/thumb/{i}.jpg",
            Channel = Arabic ? "أكاديمية البرمجة" : "Blender Studio", ViewCount = 100_000 + i * 37_000,
        }).ToList();
    }

    /// <summary>
    /// TotalCount is taken from the given entries, and Entries is a new list copied from them, so
    /// later changes to the caller's list are not reflected.
    /// </summary>
    public static PlaylistInfo Playlist(IReadOnlyList<PlaylistEntry> entries) => new()
    {
        Id = "PLa1F2ddGya_-UvuAqHAksYnB0qL9yWDO6",
        Title = Arabic ? "سلسلة تعلّم بايثون للمبتدئين" : "Blender Open Movies",
        Uploader = Arabic ? "أكاديمية البرمجة" : "Blender Studio",
        WebpageUrl = PlaylistUrl, TotalCount = entries.Count, Extractor = "YoutubeTab",
        Entries = entries.ToList(),
    };

    /// <summary>
    /// Adaptive manifests have no known size, while the direct file clips carry exact byte counts.
    /// </summary>
    public static IReadOnlyList<SniffedStream> Streams() => new[]
    {
        new SniffedStream { Url = "https://cdn.example-news.com/hls/storm-coverage/master.m3u8", Kind = "hls",  Mime = "application/vnd.apple.mpegurl", Size = null },
        new SniffedStream { Url = "https://cdn.example-news.com/dash/storm-coverage/manifest.mpd", Kind = "dash", Mime = "application/dash+xml", Size = null },
        new SniffedStream { Url = "https://media.example-news.com/clips/storm-coverage_720p.mp4", Kind = "file", Mime = "video/mp4",  Size = 48_312_119 },
        new SniffedStream { Url = "https://media.example-news.com/clips/storm-coverage_360p.mp4", Kind = "file", Mime = "video/mp4",  Size = 14_955_002 },
    };

    /// <summary>
    /// Recomputed per access, like the other localized fields.
    /// </summary>
    public static string StreamsTitle => Arabic ? "نشرة المساء — تغطية العاصفة" : "Evening news — storm coverage";

    /// <summary>
    /// Vbr equals Tbr because these are video-only formats. An empty note becomes "{height}p", with
    /// the fps appended only above 30: 1080 at 60 gives "1080p60", while 720 at 30 gives "720p".
    /// </summary>
    private static MediaFormat Format(string id, string ext, string vcodec, string acodec, int w, int h, double fps, double tbr,
        double duration, string range, string note)
        => new()
        {
            FormatId = id, Ext = ext, VCodec = vcodec, ACodec = acodec,
            Width = w, Height = h, Fps = fps, Tbr = tbr, Vbr = tbr,
            FileSize = (long)(tbr * 1000 / 8 * duration), Protocol = "https", Url = StreamUrl(id),
            DynamicRange = range, FormatNote = note.Length > 0 ? note : $"{h}p{(fps > 30 ? fps.ToString("0", CultureInfo.InvariantCulture) : "")}",
            HttpChunkSize = 10485760,
            Container = $"{ext}_dash",
        };

    /// <summary>
    /// The format id is escaped with Uri.EscapeDataString before it is placed in the query string,
    /// so reserved characters cannot split the parameters.
    /// </summary>
    private static string StreamUrl(string id)
        => $"https://rr3---sn-example.googlevideo.com/videoplayback?itag={System.Uri.EscapeDataString(id)}&expire=1792000000";

    /// <summary>
    /// Duration is fixed at 629 s to match Video; for example, "302" at 2600 kbit/s gives 2600 ×
    /// 125 × 629 = 204,425,000 bytes.
    /// </summary>
    private static void VideoOnly(MediaInfo info, string id, string codec, int w, int h, double fps, double tbr, string range = "SDR", string note = "")
        => info.Formats.Add(Format(id, codec.StartsWith("vp", System.StringComparison.Ordinal) ? "webm" : "mp4", codec, "none", w, h, fps, tbr, 629, range, note));

    /// <summary>
    /// All audio tracks are 48 kHz stereo; Tbr equals Abr, and FileSize uses the same 629 s
    /// duration as the video formats.
    /// </summary>
    private static void Audio(MediaInfo info, string id, string ext, string codec, double abr, string language, int preference, string note)
        => info.Formats.Add(new MediaFormat
        {
            FormatId = id, Ext = ext, VCodec = "none", ACodec = codec, Abr = abr, Tbr = abr,
            Asr = 48000, AudioChannels = 2, FileSize = (long)(abr * 1000 / 8 * 629), Protocol = "https", Url = StreamUrl(id),
            Language = language, LanguagePreference = preference, FormatNote = note, HttpChunkSize = 10485760,
        });
}
