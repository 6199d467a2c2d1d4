/*
 * Pins the rules behind media downloads by asserting on their outputs. MediaErrors maps a yt-dlp
 * error line to a MediaErrorReason and carries it through an exception. MediaQuality turns a
 * MediaInfo's format list into picker rows for a given container. MediaService.FormatFor builds
 * the yt-dlp format string for a MediaRequest, and the URL checks sort addresses into media pages,
 * playlists, video ids and stream manifests. Only the address test builds services, because
 * IsMediaPageUrl is an instance method of MediaService.
 */
using Pelbezo.Core.Engine;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;

namespace Pelbezo.Tests.Media;

/// <summary>The rules media downloads rest on: yt-dlp's errors to reasons, formats to picker rows and selectors, which addresses are media pages.</summary>
public sealed class MediaRulesTests
{
    // The picker's canned error samples (MediaSnapshots.ErrorSamples) and the reason each must give.
    [Theory]
    [InlineData("ERROR: [Reddit] 6rrwyj: Account authentication is required. Use --cookies-from-browser or --cookies for the authentication.", MediaErrorReason.NeedsSignIn)]
    [InlineData("ERROR: [youtube] _cMxraX_5RE: Sign in to confirm you’re not a bot. Use --cookies-from-browser or --cookies for the authentication.", MediaErrorReason.BotChecked)]
    [InlineData("ERROR: [youtube] _cMxraX_5RE: Sign in to confirm your age. This video may be inappropriate for some users.", MediaErrorReason.AgeRestricted)]
    [InlineData("ERROR: [youtube] _cMxraX_5RE: Private video. Sign in if you've been granted access to this video", MediaErrorReason.PrivateContent)]
    [InlineData("ERROR: [youtube] _cMxraX_5RE: Join this channel to get access to members-only content like this video, and other exclusive perks.", MediaErrorReason.MembersOnly)]
    [InlineData("ERROR: [youtube] _cMxraX_5RE: This video is only available for Premium members", MediaErrorReason.PremiumOnly)]
    [InlineData("ERROR: [TikTok] 6748451240264420610: Your IP address is blocked from accessing this post", MediaErrorReason.IpBlocked)]
    [InlineData("ERROR: [instagram] Chunk8-jurw: HTTP Error 429: Too Many Requests", MediaErrorReason.RateLimited)]
    [InlineData("ERROR: [vimeo] 76979871: This video is DRM protected", MediaErrorReason.ProtectedDrm)]
    [InlineData("ERROR: [dailymotion] x5kesuj: Video unavailable: The uploader has not made this video available in your country", MediaErrorReason.GeoBlocked)]
    [InlineData("ERROR: [youtube] _cMxraX_5RE: Premieres in 2 hours", MediaErrorReason.LiveStream)]
    [InlineData("ERROR: [youtube] BaW_jenozKc: This video is unavailable", MediaErrorReason.Unavailable)]
    [InlineData("ERROR: Unsupported URL: https://www.example-news.com/video/2026/10/storm-coverage", MediaErrorReason.Unsupported)]
    [InlineData("ERROR: [twitter] 643211948184596480: No video could be found in this tweet", MediaErrorReason.NoMedia)]
    [InlineData("ERROR: [youtube] _cMxraX_5RE: Unable to download webpage: <urlopen error [Errno 11001] getaddrinfo failed>", MediaErrorReason.Network)]
    [InlineData("ERROR: [generic] None: Unable to download webpage: <urlopen error [Errno 111] Connection refused>", MediaErrorReason.Network)]
    [InlineData("ERROR: [vimeo] 56015672: HTTP Error 403: Forbidden", MediaErrorReason.Forbidden)]
    [InlineData("ERROR: [generic] None: Unable to download webpage: HTTP Error 401: Unauthorized (caused by <HTTPError 401>)", MediaErrorReason.NeedsSignIn)]
    [InlineData("ERROR: [youtube] _cMxraX_5RE: Failed to extract any player response; please report this issue on https://github.com/yt-dlp/yt-dlp/issues", MediaErrorReason.ExtractorFailed)]
    [InlineData("ERROR: [site] x: something nobody has seen before", MediaErrorReason.Generic)]
    public void YtDlpErrorTextGivesTheReasonThePickerShows(string line, MediaErrorReason expected)
    {
        // Several rows share wording, so each expected reason pins which phrase wins. The bot and
        // age lines both start "Sign in to confirm", the private line also says "Sign in", and the
        // 401 line contains the same "Unable to download webpage" as the two Network rows yet must
        // give NeedsSignIn.
        var error = MediaErrors.FromYtDlp(line);
        // ToException has to give a DownloadException that still carries both the reason and the
        // raw line, as the next asserts check.
        var ex = error.ToException();

        Assert.Equal(expected, error.Reason);
        Assert.IsType<DownloadException>(ex);
        // ReasonOf finds the reason through an outer exception that holds the DownloadException as
        // its inner one, so wrapping the error on the way up does not lose it.
        Assert.Equal(expected, MediaErrors.ReasonOf(new InvalidOperationException("wrapped", ex)));
        // DetailOf gives back the full yt-dlp line untouched, not a shortened or reworded form.
        Assert.Equal(line, MediaErrors.DetailOf(ex));
    }

    [Fact]
    public void FormatsBecomeOneRowPerHeightWithTheTracksTheContainerTakes()
    {
        // The list mixes a storyboard with neither codec, two audio-only tracks, one progressive
        // file and three video-only 1080p formats, which are the shapes BuildOptions must sort
        // out.
        var info = new MediaInfo { Duration = 100 };
        // With VCodec and ACodec both "none", the storyboard yields no row in either asserted
        // list.
        info.Formats.Add(new MediaFormat { FormatId = "sb0", Ext = "mhtml", VCodec = "none", ACodec = "none", Protocol = "mhtml" });
        info.Formats.Add(new MediaFormat { FormatId = "140", Ext = "m4a", VCodec = "none", ACodec = "mp4a.40.2", Abr = 129, FileSize = 1_600_000 });
        info.Formats.Add(new MediaFormat { FormatId = "251", Ext = "webm", VCodec = "none", ACodec = "opus", Abr = 141 });
        info.Formats.Add(new MediaFormat { FormatId = "18", Ext = "mp4", VCodec = "avc1.42001E", ACodec = "mp4a.40.2", Height = 360, Fps = 25, Tbr = 444 });
        info.Formats.Add(new MediaFormat { FormatId = "299", Ext = "mp4", VCodec = "avc1.64002a", ACodec = "none", Height = 1080, Fps = 60, Tbr = 5900, FileSize = 70_000_000 });
        info.Formats.Add(new MediaFormat { FormatId = "303", Ext = "webm", VCodec = "vp9", ACodec = "none", Height = 1080, Fps = 60, Tbr = 6300 });
        // The HDR10 DynamicRange keeps 337 on its own row, labelled "1080p60 HDR", instead of
        // folding it into the other 1080p60 row.
        info.Formats.Add(new MediaFormat { FormatId = "337", Ext = "webm", VCodec = "vp09.02.51.10", ACodec = "none", Height = 1080, Fps = 60, Tbr = 9000, DynamicRange = "HDR10" });

        // BuildOptions takes the container, so the same formats give different track choices per
        // container, as the webm call further down shows.
        var mp4 = MediaQuality.BuildOptions(info, "mp4");
        var video = mp4.Where(o => o.Kind == "video").ToList();
        var audio = mp4.Where(o => o.Kind == "audio").ToList();

        // Rows come highest first. 299 and 303 share one 1080p60 row, 337 takes the HDR row, and
        // the progressive 18 gives 360p.
        Assert.Equal(["1080p60", "1080p60 HDR", "360p"], video.Select(o => o.Label));
        // MP4 takes H.264 over the higher-rate VP9, with the M4A track; the exact sizes add up.
        Assert.Equal(("299", "140", false, 71_600_000L, false), (video[0].VideoFormatId, video[0].AudioFormatId, video[0].IsDirect, video[0].EstimatedSize, video[0].SizeIsApproximate));
        // The progressive 360p file needs no merge.
        Assert.Equal(("18", (string?)null, true), (video[2].VideoFormatId, video[2].AudioFormatId, video[2].IsDirect));
        // The audio rows are the two native tracks with bitrate 0, followed by three MP3
        // conversions at 320, 192 and 128 kbps.
        Assert.Equal(["m4a", "opus", "mp3", "mp3", "mp3"], audio.Select(o => o.AudioFormat));
        Assert.Equal([0, 0, 320, 192, 128], audio.Select(o => o.AudioBitrateKbps));

        var webm = MediaQuality.BuildOptions(info, "webm");
        // For WebM the top row takes the VP9 303 with the Opus 251 track, where MP4 took 299 with
        // 140.
        Assert.Equal(("303", "251"), (webm[0].VideoFormatId, webm[0].AudioFormatId));
        // With no 480p row, "480" falls to 360p rather than rising to 1080p, while "best" takes
        // the first, highest row.
        Assert.Equal("360p", MediaQuality.PickPreferred(video, "480")!.Label);
        Assert.Equal("1080p60", MediaQuality.PickPreferred(video, "best")!.Label);
    }

    [Theory]
    [InlineData("299", "140", false, null, "mp4", "299+140/bestvideo[vcodec^=avc1]+bestaudio[ext=m4a]/best[ext=mp4]/bestvideo+bestaudio/best")]
    [InlineData(null, null, false, "1080", "mkv", "bestvideo[height<=1080]+bestaudio/best[height<=1080]/best")]
    [InlineData(null, "251", true, null, "mp4", "251/bestaudio[ext=m4a]/bestaudio/best")]
    [InlineData(null, null, false, "audio", "webm", "bestaudio/best")]
    public void ARequestAsksYtDlpForItsChosenFormatsWithTheSelectorAsFallback(string? video, string? audio, bool audioOnly, string? quality, string container, string expected)
    {
        // Chosen ids come first, joined by + when video and audio must be merged, and the
        // selectors after each / are fallbacks yt-dlp tries in turn. With no ids, "1080" becomes a
        // height cap. An audio-only request with 251 tries 251, then m4a audio. "audio" with webm
        // puts no extension filter on bestaudio.
        var media = new MediaRequest { VideoFormatId = video, AudioFormatId = audio, AudioOnly = audioOnly, PreferredQuality = quality, Container = container };

        Assert.Equal(expected, MediaService.FormatFor(media));
    }

    [Theory]
    [InlineData("https://www.youtube.com/watch?v=_cMxraX_5RE&list=PLa1F2ddGya_-UvuAqHAksYnB0qL9yWDO6", true, true, "_cMxraX_5RE", false)]
    [InlineData("https://youtu.be/_cMxraX_5RE?t=10", true, false, "_cMxraX_5RE", false)]
    [InlineData("https://m.youtube.com/shorts/_cMxraX_5RE", true, false, "_cMxraX_5RE", false)]
    [InlineData("https://www.youtube.com/playlist?list=PLa1F2ddGya_-UvuAqHAksYnB0qL9yWDO6", true, true, null, false)]
    [InlineData("https://soundcloud.com/artist/sets/album", true, true, null, false)]
    [InlineData("https://cdn.example.com/live/master.m3u8?token=1", true, false, null, true)]
    [InlineData("https://downloads.example.com/setup.exe", false, false, null, false)]
    [InlineData("https://notyoutube.com/watch?v=_cMxraX_5RE", false, false, null, false)]
    [InlineData("not a url", false, false, null, false)]
    public void AddressesAreToldApart(string url, bool mediaPage, bool playlist, string? videoId, bool manifest)
    {
        // MediaService needs a ComponentManager and settings to be constructed, so they are built
        // over a temp path; only the classification calls are exercised.
        var paths = new AppPaths(Path.Combine(Path.GetTempPath(), "pelbezo-unused"));
        var settings = new SettingsService(paths);
        using var components = new ComponentManager(paths, settings);
        var media = new MediaService(components, settings);

        // Host matching is exact, so notyoutube.com is not YouTube. A list= on a watch link makes
        // it a playlist while the video id is still extracted, and a .m3u8 address counts as a
        // manifest despite its query string.
        Assert.Equal((mediaPage, playlist, videoId, manifest),
            (media.IsMediaPageUrl(url), MediaUrlClassifier.IsPlaylistUrl(url), MediaUrlClassifier.GetYouTubeVideoId(url), MediaUrlClassifier.IsStreamManifestUrl(url)));
    }
}
