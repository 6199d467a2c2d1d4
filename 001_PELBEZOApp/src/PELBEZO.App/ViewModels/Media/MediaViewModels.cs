/*
 * Turns media-extraction failures into user-facing error cards and builds the display rows for
 * download quality choices. PickerError maps an exception or a MediaErrorReason to a localized
 * title, message and severity, plus a flag set of actions that its Can* properties expose one by
 * one. QualityRowViewModel takes a QualityOption together with the MediaInfo it came from, looks
 * up the option's format ids in info.Formats, and works out labels and badges in its constructor.
 * SummaryPart and SummaryKind tag pieces of a row's summary line with shared priority numbers.
 */
using System.Linq;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Media;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>
/// Immutable error card: Title and Message are resolved through Loc when the record is built and
/// stored as plain strings, and Actions is a flag set from which every Can* and Has* property is
/// derived.
/// </summary>
public sealed record PickerError(
    MediaErrorReason Reason,
    InfoBarSeverity Severity,
    string Title,
    string Message,
    PickerErrorActions Actions,
    string Detail)
{
    /// <summary>
    /// Each Can* property tests a single flag with HasFlag, so a combined value such as Retry |
    /// SignIn makes both CanRetry and CanSignIn true.
    /// </summary>
    public bool CanRetry => Actions.HasFlag(PickerErrorActions.Retry);
    public bool CanSignIn => Actions.HasFlag(PickerErrorActions.SignIn);
    public bool CanConnectExtension => Actions.HasFlag(PickerErrorActions.ConnectExtension);
    public bool CanSetUp => Actions.HasFlag(PickerErrorActions.SetUp);
    public bool CanUseStreams => Actions.HasFlag(PickerErrorActions.UseStreams);
    public bool CanRegister => Actions.HasFlag(PickerErrorActions.Register);
    public bool CanOpenPage => Actions.HasFlag(PickerErrorActions.OpenPage);
    /// <summary>
    /// True as soon as any action flag is set.
    /// </summary>
    public bool HasActions => Actions != PickerErrorActions.None;
    /// <summary>
    /// A detail that is null, empty or only whitespace counts as no detail.
    /// </summary>
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

    /// <summary>
    /// Reasons where a signed-in session could change the outcome; From uses this test both to
    /// offer SignIn and to decide whether to add the note that sign-in was already tried.
    /// </summary>
    public static bool SignInMayHelp(MediaErrorReason reason) => reason is MediaErrorReason.NeedsSignIn
        or MediaErrorReason.RateLimited or MediaErrorReason.BotChecked or MediaErrorReason.AgeRestricted
        or MediaErrorReason.PrivateContent or MediaErrorReason.MembersOnly or MediaErrorReason.PremiumOnly
        or MediaErrorReason.IpBlocked;

    /// <summary>
    /// The exception's reason comes first from MediaErrors.ReasonOf, and a DownloadException's Kind
    /// fills it in only when that reason is Unknown. For example, a DownloadException with Kind
    /// Timeout becomes Network, which produces the network card with Retry, plus UseStreams when
    /// hasStreams is true.
    /// </summary>
    public static PickerError From(Exception ex, string site, bool signedIn, bool hasStreams, bool signInTurnedOn = false)
    {
        var reason = MediaErrors.ReasonOf(ex);
        if (reason == MediaErrorReason.Unknown && ex is DownloadException de)
            reason = de.Kind switch
            {
                DownloadErrorKind.Network => MediaErrorReason.Network,
                DownloadErrorKind.Timeout => MediaErrorReason.Network,
                DownloadErrorKind.NotFound => MediaErrorReason.Unavailable,
                DownloadErrorKind.Process => MediaErrorReason.Forbidden,
                DownloadErrorKind.Components => MediaErrorReason.ComponentsMissing,
                _ => MediaErrorReason.Unknown
            };

        // Prefers MediaErrors.DetailOf with its URLs redacted; if that gives null, a
        // DownloadException contributes its own Message, and any other exception gives a null
        // detail, so HasDetail is false.
        var detail = MediaErrors.DetailOf(ex) is { } u ? MediaErrors.RedactUrls(u) : ex is DownloadException ? ex.Message : null;
        return From(reason, site, signedIn, hasStreams, detail, signInTurnedOn);
    }

    public static PickerError From(MediaErrorReason reason, string site, bool signedIn, bool hasStreams = false,
                                   string? detail = null, bool signInTurnedOn = false)
    {
        // A blank site is replaced by the localized generic site name, the same rule that
        // SiteOrDefault applies.
        var s = string.IsNullOrWhiteSpace(site) ? Loc.Get("S.Media.TheSite") : site;
        var tryRetry = PickerErrorActions.Retry;
        // SignIn is offered only for a sign-in-related reason when the user is not signed in. For
        // example, RateLimited while signedIn is true yields Retry plus UseStreams when hasStreams
        // is set, and the message gains the already-tried note instead.
        var signInAction = SignInMayHelp(reason) && !signedIn ? PickerErrorActions.SignIn : PickerErrorActions.None;
        var streams = hasStreams ? PickerErrorActions.UseStreams : PickerErrorActions.None;
        var openPage = PickerErrorActions.OpenPage;

        // Chooses text, severity and actions per reason. IpBlocked puts the site in the title, not
        // the message; ProtectedDrm offers no action; ComponentsMissing offers only SetUp;
        // Unsupported and NoMedia add OpenPage; Timeout and ExtractorFailed offer Retry alone,
        // while every other reason, Unknown included, also adds UseStreams.
        var (title, message, severity, actions) = reason switch
        {
            MediaErrorReason.NeedsSignIn => (
                Loc.Get("S.Media.Err.SignIn.Title"), Loc.Format("S.Media.Err.SignIn.Msg", s),
                InfoBarSeverity.Warning, tryRetry | signInAction | streams),
            MediaErrorReason.BotChecked => (
                Loc.Format("S.Media.Err.Bot.Title", s), Loc.Format("S.Media.Err.Bot.Msg", s),
                InfoBarSeverity.Warning, tryRetry | signInAction | streams),
            MediaErrorReason.AgeRestricted => (
                Loc.Get("S.Media.Err.Age.Title"), Loc.Format("S.Media.Err.Age.Msg", s),
                InfoBarSeverity.Warning, tryRetry | signInAction | streams),
            MediaErrorReason.PrivateContent => (
                Loc.Get("S.Media.Err.Private.Title"), Loc.Format("S.Media.Err.Private.Msg", s),
                InfoBarSeverity.Warning, tryRetry | signInAction | streams),
            MediaErrorReason.MembersOnly => (
                Loc.Get("S.Media.Err.Members.Title"), Loc.Format("S.Media.Err.Members.Msg", s),
                InfoBarSeverity.Warning, tryRetry | signInAction | streams),
            MediaErrorReason.PremiumOnly => (
                Loc.Get("S.Media.Err.Premium.Title"), Loc.Format("S.Media.Err.Premium.Msg", s),
                InfoBarSeverity.Warning, tryRetry | signInAction | streams),
            MediaErrorReason.IpBlocked => (
                Loc.Format("S.Media.Err.Ip.Title", s), Loc.Get("S.Media.Err.Ip.Msg"),
                InfoBarSeverity.Warning, tryRetry | signInAction | streams),
            MediaErrorReason.RateLimited => (
                Loc.Get("S.Media.Err.Rate.Title"), Loc.Format("S.Media.Err.Rate.Msg", s),
                InfoBarSeverity.Warning, tryRetry | signInAction | streams),
            MediaErrorReason.ProtectedDrm => (
                Loc.Get("S.Media.Err.Drm.Title"), Loc.Get("S.Media.Err.Drm.Msg"),
                InfoBarSeverity.Error, PickerErrorActions.None),
            MediaErrorReason.GeoBlocked => (
                Loc.Get("S.Media.Err.Geo.Title"), Loc.Format("S.Media.Err.Geo.Msg", s),
                InfoBarSeverity.Warning, tryRetry | streams),
            MediaErrorReason.LiveStream => (
                Loc.Get("S.Media.Err.Live.Title"), Loc.Get("S.Media.Err.Live.Msg"),
                InfoBarSeverity.Informational, tryRetry),
            MediaErrorReason.Unavailable => (
                Loc.Get("S.Media.Err.Unavailable.Title"), Loc.Get("S.Media.Err.Unavailable.Msg"),
                InfoBarSeverity.Error, tryRetry | streams),
            MediaErrorReason.Unsupported => (
                Loc.Get("S.Media.Err.Unsupported.Title"), Loc.Get("S.Media.Err.Unsupported.Msg"),
                InfoBarSeverity.Warning, streams | openPage),
            MediaErrorReason.NoMedia => (
                Loc.Get("S.Media.Err.NoMedia.Title"), Loc.Get("S.Media.Err.NoMedia.Msg"),
                InfoBarSeverity.Warning, tryRetry | streams | openPage),
            MediaErrorReason.Network => (
                Loc.Get("S.Media.Err.Network.Title"), Loc.Format("S.Media.Err.Network.Msg", s),
                InfoBarSeverity.Error, tryRetry | streams),
            MediaErrorReason.Forbidden => (
                Loc.Get("S.Media.Err.Forbidden.Title"), Loc.Format("S.Media.Err.Forbidden.Msg", s),
                InfoBarSeverity.Error, tryRetry | streams),
            MediaErrorReason.ComponentsMissing => (
                Loc.Get("S.Media.Err.Components.Title"), Loc.Get("S.Media.Err.Components.Msg"),
                InfoBarSeverity.Warning, PickerErrorActions.SetUp),
            MediaErrorReason.Timeout or MediaErrorReason.ExtractorFailed => (
                Loc.Get("S.Media.Err.Generic.Title"), Loc.Get("S.Media.Err.Generic.Msg"),
                InfoBarSeverity.Error, tryRetry),

            _ => (
                Loc.Get("S.Media.Err.Generic.Title"), Loc.Get("S.Media.Err.Generic.Msg"),
                InfoBarSeverity.Error, tryRetry | streams)
        };

        // The turned-on note wins whatever the reason; the already-tried note is added only when
        // the user is signed in and sign-in could have helped.
        if (signInTurnedOn)
            message += " " + Loc.Get("S.Media.SignIn.TriedNowOn");
        else if (signedIn && SignInMayHelp(reason))
            message += " " + Loc.Get("S.Media.SignIn.Tried");

        return new PickerError(reason, severity, title, message, actions, detail);
    }

    /// <summary>
    /// Uses reason NeedsSignIn but Informational severity, and offers ConnectExtension in place of
    /// SignIn.
    /// </summary>
    public static PickerError NoExtension(string site, string? detail = null) => new(
        MediaErrorReason.NeedsSignIn,
        InfoBarSeverity.Informational,
        Loc.Get("S.Media.SignIn.NoExtension.Title"),
        Loc.Format("S.Media.SignIn.NoExtension.Msg", SiteOrDefault(site)),
        PickerErrorActions.Retry | PickerErrorActions.ConnectExtension, detail);

    /// <summary>
    /// Warning for a site with no usable sign-in; the site name appears in both the title and the
    /// message.
    /// </summary>
    public static PickerError NoCookies(string site, string? detail = null) => new(
        MediaErrorReason.NeedsSignIn,
        InfoBarSeverity.Warning,
        Loc.Format("S.Media.SignIn.None.Title", SiteOrDefault(site)),
        Loc.Format("S.Media.SignIn.None.Msg", SiteOrDefault(site)),
        PickerErrorActions.Retry | PickerErrorActions.SignIn, detail);

    /// <summary>
    /// Confirmation card with no actions; its message names the options page and its video section,
    /// both taken from Loc.
    /// </summary>
    public static PickerError SignInTurnedOn() => new(
        MediaErrorReason.Unknown,
        InfoBarSeverity.Informational,
        Loc.Get("S.Media.SignIn.On.Title"),
        Loc.Format("S.Media.SignIn.On.Msg", Loc.Get("S.Options.Title"), Loc.Get("S.Options.Nav.Video")),
        PickerErrorActions.None, null);

    /// <summary>
    /// Register is the only action offered.
    /// </summary>
    public static PickerError LicenseExpired() => new(
        MediaErrorReason.Unknown,
        InfoBarSeverity.Warning,
        Loc.Get("S.Media.Err.License.Title"),
        Loc.Get("S.Media.Err.License.Msg"),
        PickerErrorActions.Register, null);

    public static PickerError AddFailed(string detail) => new(MediaErrorReason.Unknown,
        InfoBarSeverity.Error, Loc.Get("S.Media.Err.Add.Title"), Loc.Get("S.Media.Err.Add.Msg"),
        PickerErrorActions.None, detail);

    /// <summary>
    /// Both counts are passed into the localized message, for example added 3 of total 5.
    /// </summary>
    public static PickerError AddPartlyFailed(int added, int total, string detail) => new(MediaErrorReason.Unknown,
        InfoBarSeverity.Warning, Loc.Get("S.Media.Err.AddSome.Title"),
        Loc.Format("S.Media.Err.AddSome.Msg", added, total), PickerErrorActions.None, detail);

    private static string SiteOrDefault(string site) => string.IsNullOrWhiteSpace(site) ? Loc.Get("S.Media.TheSite") : site;

    /// <summary>
    /// Goes through the general mapping with an empty site and signedIn false, which gives a
    /// Warning that offers only SetUp and has no detail.
    /// </summary>
    public static PickerError ComponentsMissing() => From(MediaErrorReason.ComponentsMissing, "", false, false);
}

/// <summary>
/// A piece of summary text with an integer priority; the constants below are the priority values,
/// and SummaryKind mirrors them.
/// </summary>
public sealed record SummaryPart(string Text, int Priority)
{
    public const int Count = 0;
    public const int Detail = 1;
    public const int Size = 2;
    public const int Quality = 3;

    /// <summary>
    /// Casts the kind to its number, so SummaryKind.Format gives priority 1, the same as
    /// SummaryPart.Detail.
    /// </summary>
    public SummaryPart(string text, SummaryKind kind) : this(text, (int)kind) { }

    /// <summary>
    /// Returns only Text, so joins and default formatting show the text without the priority.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>What a summary part names; each kind keeps the priority of its place in the line.</summary>
public enum SummaryKind { None = SummaryPart.Count, Format = SummaryPart.Detail, Info = SummaryPart.Size, Quality = SummaryPart.Quality }

/// <summary>
/// Every value except IsPreferred is computed once in the constructor and is read-only afterwards.
/// </summary>
public sealed class QualityRowViewModel : ViewModelBase
{
    public QualityRowViewModel(QualityOption option, MediaInfo info)
    {
        Option = option;
        // The kind is compared case-sensitively with the exact literal "audio".
        IsAudio = option.Kind == "audio";
        // An option with no format id, or an id missing from info.Formats, leaves the matching
        // format null.
        MediaFormat? video = option.VideoFormatId is { } vid
            ? info.Formats.FirstOrDefault(f => f.FormatId == vid) : null;
        MediaFormat? audio = option.AudioFormatId is { } aid
            ? info.Formats.FirstOrDefault(f => f.FormatId == aid) : null;

        // Audio rows skip every video badge, so IsHdr, IsPremium, IsUpscaled and HasNoAudio stay
        // false.
        if (IsAudio)
        {
            Label = MediaText.AudioLabel(option);
            Detail = MediaText.AudioDetail(option, audio);
        }
        else
        {
            Label = MediaText.VideoLabel(option);
            Detail = MediaText.VideoDetail(option);
            IsHdr = option.IsHdr;
            var note = video?.FormatNote ?? "";
            // The format note is matched case-insensitively, while the option label is matched
            // case-sensitively.
            IsPremium = note.Contains("Premium", StringComparison.OrdinalIgnoreCase) || option.Label.Contains("Premium", StringComparison.Ordinal);
            // A video format id ending in "-sr" also counts as upscaled, even when the note says
            // nothing.
            IsUpscaled = note.Contains("upscaled", StringComparison.OrdinalIgnoreCase) || (video?.FormatId.EndsWith("-sr", StringComparison.Ordinal) ?? false);
            // Only when no separate audio format is paired and the resolved video format has no
            // audio stream; if the video format cannot be resolved, this stays false.
            HasNoAudio = option.AudioFormatId is null && video is not null && !MediaQuality.HasAudioStream(video);
        }

        SizeText = MediaText.Size(option.EstimatedSize, option.SizeIsApproximate);
        IsFast = option.IsDirect;
        // A direct option is marked accelerated only when neither live flag is set; for instance,
        // a direct option on media whose LiveStatus is "is_live" gets IsFast true but
        // IsAccelerated false.
        IsAccelerated = IsFast && (!info.IsLive && info.LiveStatus != "is_live");
    }

    public QualityOption Option { get; }
    public bool IsAudio { get; }
    public string Label { get; }
    public string Detail { get; }
    public string SizeText { get; }
    /// <summary>
    /// True whenever MediaText.Size returned any text at all.
    /// </summary>
    public bool HasSize => SizeText.Length > 0;
    public bool IsHdr { get; }
    public bool IsPremium { get; }
    public bool IsUpscaled { get; }
    public bool HasNoAudio { get; }
    public bool IsFast { get; }
    public bool IsAccelerated { get; }

    /// <summary>
    /// Joins the parts in list order with a middle dot, for example the label, then the uppercased
    /// container, then the size.
    /// </summary>
    public string Summary => string.Join(" · ", SummaryParts.Select(p => p.Text));

    public IReadOnlyList<SummaryPart> SummaryParts
    {
        get
        {
            // Rebuilt on every read in a fixed order: label, then the container for video rows
            // only, then the size when there is one.
            var parts = new List<SummaryPart> { new(Label, SummaryPart.Quality) };
            if (!IsAudio) parts.Add(new(Option.Container.ToUpperInvariant(), SummaryPart.Detail));
            if (HasSize) parts.Add(new(SizeText, SummaryPart.Size));
            return parts;
        }
    }

    private bool _isPreferred;
    /// <summary>
    /// The only mutable value on the row, assigned through ViewModelBase.Set; ToString reads it, so
    /// the preferred badge follows the current value.
    /// </summary>
    public bool IsPreferred { get => _isPreferred; set => Set(ref _isPreferred, value); }

    /// <summary>
    /// Comma-joined description; the badge words are fetched from Loc on each call, and empty
    /// entries such as a blank Detail are dropped.
    /// </summary>
    public override string ToString()
    {
        var parts = new List<string> { Label };
        if (IsHdr) parts.Add(Loc.Get("S.Media.Quality.Hdr"));
        if (IsPremium) parts.Add(Loc.Get("S.Media.Quality.Premium"));
        parts.Add(Detail);
        if (HasNoAudio) parts.Add(Loc.Get("S.Media.Quality.NoAudio"));
        if (IsUpscaled) parts.Add(Loc.Get("S.Media.Quality.Upscaled"));
        if (IsPreferred) parts.Add(Loc.Get("S.Media.Quality.Preferred"));
        if (IsAccelerated) parts.Add(Loc.Get("S.Media.Fast"));
        if (HasSize) parts.Add(SizeText);
        return string.Join(", ", parts.Where(p => p.Length > 0));
    }
}
