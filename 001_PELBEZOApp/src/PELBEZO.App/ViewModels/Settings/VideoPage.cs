/*
 * Backs the video settings page with five fixed choice lists, built once in the constructor, plus
 * fields for the current selection, the on/off flags, the subtitle text and the media folder.
 * OnLoad maps the stored media settings onto listed choices and fills the fields; WriteTo copies
 * them back, using fallback defaults for any selection that is still null; Validate only reports
 * errors and changes nothing. The choice fields stay null until OnLoad runs, so OnLoad is expected
 * before the properties are read. RefreshTexts has every choice in every list refresh its text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.Core.Settings;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// Video settings: quality, container, audio format and bitrate, subtitles, the yt-dlp
/// channel and the media folder. Values are read from and written back into
/// <c>AppSettings.Media</c>.
/// </summary>
public sealed class VideoPage : OptionsPage
{
    /// <summary>
    /// Null until OnLoad assigns them, despite the null-forgiving initializer, which is why WriteTo
    /// reads the selections with null-conditional access and defaults.
    /// </summary>
    private Choice<string> _quality = null!;
    private Choice<string> _container = null!;
    private Choice<string> _audioFormat = null!;
    private Choice<string> _channel = null!;
    private Choice<int> _bitrate = null!;
    private bool _alwaysAsk, _embedSubtitles, _embedThumbnail, _embedMetadata, _useCookies, _autoUpdate, _useDeno;
    private string _subtitleLanguages = "";
    private string _folder = "";
    private RelayCommand? _browse, _clearFolder;

    public VideoPage(OptionsViewModel owner)
        : base(owner, "video", "S.Options.Nav.Video", "I.Video", "youtube", "media")
    {
        Qualities = new[]
        {
            Choice<string>.Localized("best", "S.Options.Video.QualityBest"),
            Choice<string>.Literal("2160", "2160p (4K)"),
            Choice<string>.Literal("1440", "1440p"),
            Choice<string>.Literal("1080", "1080p"),
            Choice<string>.Literal("720", "720p"),
            Choice<string>.Literal("480", "480p"),
            Choice<string>.Literal("360", "360p"),
            Choice<string>.Localized("audio", "S.Options.Video.QualityAudio"),
        };
        Containers = new[]
        {
            Choice<string>.Localized("mp4", "S.Options.Video.ContainerMp4"),
            Choice<string>.Localized("mkv", "S.Options.Video.ContainerMkv"),
            Choice<string>.Localized("webm", "S.Options.Video.ContainerWebm"),
        };
        AudioFormats = new[]
        {
            Choice<string>.Literal("mp3", "MP3"),
            Choice<string>.Literal("m4a", "M4A (AAC)"),
            Choice<string>.Literal("opus", "Opus"),
            Choice<string>.Literal("flac", "FLAC"),
            Choice<string>.Literal("wav", "WAV"),
        };
        Bitrates = new[] { 128, 192, 256, 320 }
            .Select(k => Choice<int>.Literal(k, $"{k} kbps")).ToList();

        Channels = new[]
        {
            Choice<string>.Localized("nightly", "S.Options.ChannelNightly"),
            Choice<string>.Localized("stable", "S.Options.ChannelStable"),
        };
    }

    public IReadOnlyList<Choice<string>> Qualities { get; }
    public IReadOnlyList<Choice<string>> Containers { get; }
    public IReadOnlyList<Choice<string>> AudioFormats { get; }
    public IReadOnlyList<Choice<int>> Bitrates { get; }
    public IReadOnlyList<Choice<string>> Channels { get; }

    /// <summary>
    /// A null from the binding is ignored, so the field keeps its last choice instead of being
    /// cleared.
    /// </summary>
    public Choice<string> Quality { get => _quality; set { if (value is not null) Edit(ref _quality, value); } }
    public Choice<string> Container { get => _container; set { if (value is not null) Edit(ref _container, value); } }

    /// <summary>Changes which other controls are meaningful; those use <see cref="HasBitrate"/>.</summary>
    public Choice<string> AudioFormat
    {
        get => _audioFormat;
        // HasBitrate is raised only when Edit reports a real change, so picking the same format
        // again raises nothing extra.
        set { if (value is not null && Edit(ref _audioFormat, value)) Raise(nameof(HasBitrate)); }
    }

    /// <summary>Only MP3 and Opus take a bitrate; the others ignore it.</summary>
    public bool HasBitrate => _audioFormat?.Value is "mp3" or "opus";

    public Choice<int> Bitrate { get => _bitrate; set { if (value is not null) Edit(ref _bitrate, value); } }
    public Choice<string> Channel { get => _channel; set { if (value is not null) Edit(ref _channel, value); } }

    public bool AlwaysAskQuality { get => _alwaysAsk; set => Edit(ref _alwaysAsk, value); }
    public bool EmbedSubtitles { get => _embedSubtitles; set => Edit(ref _embedSubtitles, value); }
    public bool EmbedThumbnail { get => _embedThumbnail; set => Edit(ref _embedThumbnail, value); }
    public bool EmbedMetadata { get => _embedMetadata; set => Edit(ref _embedMetadata, value); }
    public bool UseBrowserCookies { get => _useCookies; set => Edit(ref _useCookies, value); }
    public bool AutoUpdateYtDlp { get => _autoUpdate; set => Edit(ref _autoUpdate, value); }
    public bool UseDeno { get => _useDeno; set => Edit(ref _useDeno, value); }

    /// <summary>Language codes as typed, separated by commas.</summary>
    public string SubtitleLanguages { get => _subtitleLanguages; set => Edit(ref _subtitleLanguages, value ?? ""); }

    public string MediaFolder
    {
        get => _folder;
        // The clear command's CanExecute refresh sits outside the if, so it runs on every
        // assignment, including ones that change nothing.
        set { if (Edit(ref _folder, value ?? "")) Raise(nameof(HasMediaFolder)); _clearFolder?.RaiseCanExecuteChanged(); }
    }

    public bool HasMediaFolder => !string.IsNullOrWhiteSpace(_folder);

    /// <summary>
    /// Created once on first access. The picker opens at the current folder only when the typed
    /// text passes IsFolderPath; otherwise it gets null. A null result leaves the folder unchanged.
    /// </summary>
    public ICommand BrowseFolderCommand => _browse ??= new RelayCommand(() =>
    {
        var picked = Owner.Shell.PickFolder(
            SettingsValidation.IsFolderPath(MediaFolder) ? MediaFolder : null,
            Loc.Get("S.Options.VideoFolder"));
        if (picked is not null) MediaFolder = picked;
    });

    /// <summary>
    /// Enabled only while the folder text has a non-whitespace character, matching HasMediaFolder.
    /// </summary>
    public ICommand ClearFolderCommand => _clearFolder ??= new RelayCommand(
        () => MediaFolder = "", () => HasMediaFolder);

    protected override void OnLoad(AppSettings s)
    {
        var v = s.Media;

        // An unknown stored value falls back to a listed choice, so the next write stores a
        // value the UI could have chosen.
        Quality = Qualities.FirstOrDefault(q => q.Value == v.PreferredQuality) ?? Qualities.First(q => q.Value == "1080");
        // The stored container is lower-cased before comparing, so a stored "MKV" selects "mkv". A
        // null or unlisted value selects the first entry, mp4.
        Container = Containers.FirstOrDefault(c => c.Value == v.PreferredContainer?.ToLowerInvariant()) ?? Containers[0];
        AudioFormat = AudioFormats.FirstOrDefault(a => a.Value == v.AudioFormat?.ToLowerInvariant()) ?? AudioFormats[0];
        // Picks the listed bitrate nearest the stored one. Stored 200 gives distances 72, 8, 56
        // and 120, so 192 wins. OrderBy is stable, so a tie keeps the earlier entry: stored 160 is
        // 32 from both 128 and 192, and 128 is chosen.
        Bitrate = Bitrates.OrderBy(b => System.Math.Abs(b.Value - v.AudioBitrateKbps)).First();
        Channel = Channels.FirstOrDefault(c => c.Value == v.YtDlpChannel) ?? Channels[0];

        AlwaysAskQuality = v.AlwaysAskQuality;
        EmbedSubtitles = v.EmbedSubtitles;
        EmbedThumbnail = v.EmbedThumbnail;
        EmbedMetadata = v.EmbedMetadata;
        UseBrowserCookies = v.UseBrowserCookies;
        AutoUpdateYtDlp = v.AutoUpdateYtDlp;
        UseDeno = v.UseDeno;
        // The stored list is shown joined with ", ". A null list shows as empty text.
        SubtitleLanguages = string.Join(", ", v.SubtitleLanguages ?? new List<string>());
        MediaFolder = v.Folder ?? "";
    }

    public override void WriteTo(AppSettings s)
    {
        var v = s.Media;
        // The fallbacks take effect only if a selection is still null, as when OnLoad has not run.
        // They use values that appear in the lists above.
        v.PreferredQuality = Quality?.Value ?? "1080";
        v.PreferredContainer = Container?.Value ?? "mp4";
        v.AudioFormat = AudioFormat?.Value ?? "mp3";
        v.AudioBitrateKbps = Bitrate?.Value ?? 320;
        v.YtDlpChannel = Channel?.Value ?? "nightly";

        v.AlwaysAskQuality = AlwaysAskQuality;
        v.EmbedSubtitles = EmbedSubtitles;
        v.EmbedThumbnail = EmbedThumbnail;
        v.EmbedMetadata = EmbedMetadata;
        v.UseBrowserCookies = UseBrowserCookies;
        v.AutoUpdateYtDlp = AutoUpdateYtDlp;
        v.UseDeno = UseDeno;

        // Ignored rather than blocked: a half-typed string must not stop the other options
        // from saving. Invalid tags are dropped; the rest are passed on unchanged.
        v.SubtitleLanguages = SettingsValidation.ParseLanguageCodes(SubtitleLanguages, out _);
        // Only surrounding whitespace is removed; an empty string is stored as is.
        v.Folder = MediaFolder.Trim();
    }

    public override void Validate(List<string> errors)
    {
        // Uses the same parse as WriteTo, so the codes reported here are the same ones WriteTo
        // drops. The message lists at most the first five, separated by spaces.
        SettingsValidation.ParseLanguageCodes(SubtitleLanguages, out var invalid);
        if (invalid.Count > 0)
            AddFieldError(errors, "Subtitles",
                Loc.Format("S.Options.Validation.Subtitles", string.Join(" ", invalid.Take(5))));

        // A blank folder is accepted. Only non-blank text has to pass IsFolderPath.
        if (HasMediaFolder && !SettingsValidation.IsFolderPath(MediaFolder))
            AddFieldError(errors, nameof(MediaFolder), Loc.Get("S.Options.Validation.VideoFolder"));
    }

    internal override void RefreshTexts()
    {
        base.RefreshTexts();
        foreach (var choice in Qualities.Concat(Containers).Concat(AudioFormats).Concat(Channels)) choice.Refresh();
        // Bitrates is handled in its own loop because Choice<int> and Choice<string> are different
        // types and cannot be joined with Concat.
        foreach (var choice in Bitrates) choice.Refresh();
    }
}
