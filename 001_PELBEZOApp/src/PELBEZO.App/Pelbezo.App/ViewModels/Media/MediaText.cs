using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Pelbezo.App.Localization;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>
/// Copy for media inspection — counts, sizes, durations, quality labels and
/// details, all in the interface language.
/// <para>
/// Quality: a video kind reads by its height and frame rate (1080p60), an audio kind by
/// its format and bitrate ("Opus · 128 kbps").
/// </para>
/// </summary>
public static partial class MediaText
{
    private const string Sep = " · ";

    /// <summary>A page's host shortened to its site's name — "youtube.com" → "YouTube",
    /// "x.com" → "X" — for the big video corner badge. Unknown hosts come back shortened
    /// (`www.`/`m.` dropped); unparseable addresses yield nothing.</summary>
    public static string SiteName(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return "";
        string host = uri.Host.ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal))
            host = host[4..];
        else if (host.StartsWith("m.", StringComparison.Ordinal))
            host = host[2..];

        if (Host(host, "youtube.com", "youtu.be", "youtube-nocookie.com")) return "YouTube";
        if (Host(host, "x.com", "twitter.com")) return "X";
        if (Host(host, "instagram.com")) return "Instagram";
        if (Host(host, "facebook.com", "fb.watch")) return "Facebook";
        if (Host(host, "tiktok.com")) return "TikTok";
        if (Host(host, "reddit.com", "redd.it")) return "Reddit";
        if (Host(host, "vimeo.com")) return "Vimeo";
        if (Host(host, "dailymotion.com", "dai.ly")) return "Dailymotion";
        if (Host(host, "twitch.tv")) return "Twitch";
        if (Host(host, "soundcloud.com")) return "SoundCloud";
        if (Host(host, "bandcamp.com")) return "Bandcamp";
        if (Host(host, "bilibili.com", "b23.tv")) return "Bilibili";
        if (Host(host, "pinterest.com", "pin.it")) return "Pinterest";
        if (Host(host, "linkedin.com")) return "LinkedIn";
        if (Host(host, "threads.net", "threads.com")) return "Threads";
        if (Host(host, "tumblr.com")) return "Tumblr";
        if (Host(host, "vk.com", "vkvideo.ru")) return "VK";
        if (Host(host, "ok.ru")) return "OK.ru";
        if (Host(host, "t.me", "telegram.org")) return "Telegram";
        if (Host(host, "kick.com")) return "Kick";
        if (Host(host, "rumble.com")) return "Rumble";
        if (Host(host, "snapchat.com")) return "Snapchat";
        if (Host(host, "streamable.com")) return "Streamable";
        return host;
    }

    internal static bool Host(string host, params string[] domains)
        => Array.Exists(domains, d => host == d || host.EndsWith("." + d, StringComparison.Ordinal));

    /// <summary>How many people a number counts — 1234 → "1.2K", 12345 → "12K",
    /// 1234567 → "1.2M", in the active language's letters.</summary>
    public static string CompactCount(long value)
    {
        if (value < 1_000)
            return value.ToString(CultureInfo.InvariantCulture);

        (double n, string unit) = value switch
        {
            >= 1_000_000_000 => (value / 1e9, "S.Media.Count.Billion"),
            >= 1_000_000 => (value / 1e6, "S.Media.Count.Million"),
            _ => (value / 1e3, "S.Media.Count.Thousand")
        };
        // Three digits stay whole ("108K") and figures round DOWN — "1.5K views" must
        // mean at least 1,500.
        string shown = n >= 100
            ? Math.Floor(n).ToString("0", CultureInfo.InvariantCulture)
            : (Math.Floor(n * 10) / 10).ToString("0.#", CultureInfo.InvariantCulture);
        return Loc.Format(unit, shown);
    }

    /// <summary>A clip's view count — "1.2M views" — empty when the count is unknown.</summary>
    public static string Views(long? count)
        => count is >= 0 ? Loc.Format("S.Media.Views", CompactCount(count.Value)) : "";

    /// <summary>Bytes read as a size — empty for unknown/unmeasured; marked "≈" when
    /// <paramref name="approximate"/>.</summary>
    public static string Size(long bytes, bool approximate)
    {
        if (bytes <= 0) return "";
        string size = Format.Bytes(bytes);
        return approximate ? Loc.Format("S.Media.Size.Approx", size) : size;
    }

    /// <summary>A video kind's name — 1080p, plus its frame rate above 32 fps (1080p60).
    /// Without a height, a short all-letter label (" HDR"/" Premium" dropped) wins whole;
    /// otherwise the name is "Video", with any trailing "(id)" as "Video (id)".</summary>
    public static string VideoLabel(QualityOption option)
    {
        if (option.Height > 0)
        {
            string name = $"{option.Height}p";
            int fps = (int)Math.Round(option.Fps);
            if (fps > 32)
                name += fps.ToString(CultureInfo.InvariantCulture);
            return name;
        }

        string label = option.Label.Replace(" HDR", "", StringComparison.Ordinal)
                              .Replace(" Premium", "", StringComparison.Ordinal);
        if (label.Length > 0 && label.Length <= 4 && label.All(char.IsLetter))
            return label;
        Match match = SuffixId().Match(label);
        return match.Success ? Loc.Get("S.Media.Quality.Video") + " (" + match.Groups["id"].Value + ")"
                             : Loc.Get("S.Media.Quality.Video");
    }

    /// <summary>The secondary line of a video row — container, video codec, audio codec,
    /// each codec only when known.</summary>
    public static string VideoDetail(QualityOption option)
    {
        var parts = new System.Collections.Generic.List<string> { option.Container.ToUpperInvariant() };
        if (option.VideoCodec != null)
            parts.Add(option.VideoCodec);
        if (option.AudioCodec != null)
            parts.Add(option.AudioCodec);
        return string.Join(Sep, parts);
    }

    /// <summary>An audio kind's name — the format — with its target bitrate when one is
    /// known.</summary>
    public static string AudioLabel(QualityOption option)
    {
        string format = AudioFormatName(option.AudioFormat);
        return option.AudioBitrateKbps > 0 ? format + Sep + Kbps(option.AudioBitrateKbps) : format;
    }

    /// <summary>The secondary line below an audio kind's format headline: "original" when
    /// the download keeps the source's audio (M4A, Opus, or an MP3 source at its own
    /// rate), else which codec the source was converted from, with its rate when
    /// measured.</summary>
    public static string AudioDetail(QualityOption option, MediaFormat? source)
    {
        string? sourceType = source is null
            ? null
            : MediaQuality.CodecFamily(source.ACodec)
              ?? (source.Ext.Equals("mp3", StringComparison.OrdinalIgnoreCase) ? "MP3" : null);
        bool lossless = option.AudioFormat is "m4a" or "opus"
            || (option.AudioFormat == "mp3" && sourceType == "MP3"
                && option.AudioBitrateKbps == SourceKbps(source));
        if (lossless)
            return Loc.Get("S.Media.Audio.Original");
        if (sourceType is null)
            return Loc.Get("S.Media.Audio.ConvertedUnknown");
        int kbps = SourceKbps(source);
        return Loc.Format("S.Media.Audio.Converted", kbps > 0 ? $"{sourceType} {Kbps(kbps)}" : sourceType);
    }

    private static int SourceKbps(MediaFormat? f) => f is null
        ? 0
        : (int)Math.Round(f.Abr ?? (MediaQuality.HasVideoStream(f) ? 0 : f.Tbr ?? 0));

    /// <summary>Audio format → its usual spelling — codecs by their name ("Opus"),
    /// containers in caps ("M4A").</summary>
    public static string AudioFormatName(string? format) => format?.ToLowerInvariant() switch
    {
        "mp3" => "MP3",
        "m4a" => "M4A",
        "opus" => "Opus",
        "flac" => "FLAC",
        "wav" => "WAV",
        null or "" => "",
        var f => f.ToUpperInvariant()
    };

    /// <summary>A bitrate, as the app writes it.</summary>
    public static string Kbps(int kbps) => Loc.Format("S.Media.Audio.Kbps", kbps);

    /// <summary>A clip's runtime — mm:ss — empty for unknown/unmeasured.</summary>
    public static string Duration(double? seconds)
        => seconds is > 0 ? Format.Clock(seconds.Value) : "";

    /// <summary>A subtitle track's label and caption. The label is the language's native
    /// name, else the catalog's own name, else the raw code, wrapped as "… (original)" for
    /// an "-orig" track. The caption is the language's display name followed by the code
    /// when that name differs from the label's, else the code alone.</summary>
    public static (string Label, string Caption) SubtitleNames(SubtitleTrack track)
    {
        string raw = track.Language;
        bool isOriginal = raw.EndsWith("-orig", StringComparison.OrdinalIgnoreCase);
        var culture = KnownCulture(isOriginal ? raw[..^5] : raw);
        string? cultureNative = culture is null ? null : Capitalized(culture.NativeName);
        string label = cultureNative is { Length: > 0 } ? cultureNative
                     : !string.IsNullOrWhiteSpace(track.Name) ? track.Name.Trim() : raw;
        if (isOriginal)
            label = Loc.Format("S.Media.Subs.Original", label);
        var languageLine = culture is null ? null : Capitalized(culture.DisplayName);
        string caption = languageLine is { Length: > 0 }
                         && !string.Equals(languageLine, cultureNative, StringComparison.CurrentCultureIgnoreCase)
            ? languageLine + Sep + raw : raw;
        return (label, caption);
    }

    /// <summary>The track's language for a FILE NAME, where it must not depend on the UI
    /// language: the culture's English name, else the catalog's label, else null.</summary>
    public static string? EnglishLanguageName(SubtitleTrack track)
    {
        string raw = track.Language;
        string code = raw.EndsWith("-orig", StringComparison.OrdinalIgnoreCase)
            ? raw[..^5] : raw;
        if (KnownCulture(code) is { } culture)
            return culture.EnglishName;
        return !string.IsNullOrWhiteSpace(track.Name) ? track.Name.Trim() : null;
    }

    /// <summary>The culture a catalog code names, or null when the code is blank,
    /// invalid, or resolves only to an unknown language.</summary>
    private static CultureInfo? KnownCulture(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        try
        {
            var culture = CultureInfo.GetCultureInfo(code);
            return culture.EnglishName.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase)
                   || culture.ThreeLetterWindowsLanguageName == "ZZZ"
                ? null : culture;
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Labels begin with an upper case letter; some culture names don't.</summary>
    private static string Capitalized(string name) => name.Length == 0
        ? name : char.ToUpper(name[0], CultureInfo.InvariantCulture) + name[1..];

    /// <summary>A sniffed stream kind's friendly name; file links fall back to the
    /// localized "File" kind name.</summary>
    public static string StreamKind(SniffedStream stream) => stream.Kind switch
    {
        "hls" => "HLS",
        "dash" => "DASH",
        _ => Loc.Get("S.Media.Streams.File")
    };

    /// <summary>A height named in the stream URL's path ("…/720p/…", "…/1080p60/…"),
    /// matched only against the standard ladder of heights and never inside a longer
    /// number; the first match wins, and a path without one names nothing.</summary>
    public static int? StreamHeight(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return null;
        Match match = HeightInUrl().Match(uri.AbsolutePath);
        if (!match.Success)
            return null;
        int height = int.Parse(match.Groups["h"].Value, CultureInfo.InvariantCulture);
        return height is >= 144 and <= 4320 ? height : null;
    }

    /// <summary>A sniffed file's container: from the mime type when it names one, else
    /// the link's extension; nothing when neither is known.</summary>
    public static string? StreamContainer(SniffedStream stream)
    {
        string mime = stream.Mime?.ToLowerInvariant() ?? "";
        if (mime.Contains("mp4")) return "MP4";
        if (mime.Contains("webm")) return "WebM";
        if (mime.Contains("mpeg") && mime.StartsWith("audio", StringComparison.Ordinal)) return "MP3";
        if (mime.Contains("x-matroska")) return "MKV";
        if (Uri.TryCreate(stream.Url, UriKind.Absolute, out Uri? uri)
            && Path.GetExtension(uri.AbsolutePath).TrimStart('.').ToLowerInvariant() is { } ext and not "")
            return ext switch
            {
                "mp4" or "m4v" => "MP4",
                "webm" => "WebM",
                "mp3" => "MP3",
                "m4a" => "M4A",
                "mkv" => "MKV",
                "mov" => "MOV",
                "flv" => "FLV",
                "ts" => "TS",
                _ => null
            };
        return null;
    }

    /// <summary>A stream URL as host plus the file's own name — "media.site ›
    /// video.mp4" — so a clipped/tokenized URL is decipherable; unparseable
    /// URLs come back as-is.</summary>
    public static string StreamAddress(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return url;
        string name =(uri.Segments.Length > 0
                         ? Uri.UnescapeDataString(uri.Segments[^1].Trim('/')) : "");
        return name.Length > 0 ? uri.Host + " › " + name : uri.Host;
    }

    /// <summary>A standard height, not glued to other digits, with an optional "p".</summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?<![0-9])(?<h>144|240|360|480|540|576|720|1080|1440|2160|4320)p?(?![0-9])", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex HeightInUrl();

    /// <summary>The trailing id in parentheses: "Low (f234)" → "f234".</summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\((?<id>[^)]+)\\)\\s*$")]
    private static partial Regex SuffixId();
}
