namespace Pelbezo.Core.Media;

/// <summary>Why a media site or yt-dlp refused a page or a download. Names from several generations of callers are
/// declared once each; synonyms share a value.</summary>
public enum MediaErrorReason
{
    Unknown = 0,
    Generic = Unknown,

    AccountRestricted = 1,
    AccountTerminated = 2,
    AgeRestricted = 3,

    BotCheck = 4,
    BotChecked = BotCheck,

    ComponentsMissing = 5,

    Drm = 6,
    ProtectedDrm = Drm,

    ExtractorFailed = 7,
    Forbidden = 8,

    GeoBlocked = 9,
    GeoRestricted = GeoBlocked,

    IpBlocked = 10,
    LiveStream = 11,

    LoginRequired = 12,
    NeedsSignIn = LoginRequired,
    SignInRequired = LoginRequired,

    MembersOnly = 13,
    SubscriberOnly = MembersOnly,

    PremiumOnly = 14,
    PaymentRequired = PremiumOnly,

    Private = 15,
    PrivateContent = Private,

    RateLimited = 16,

    Removed = 17,
    Unavailable = Removed,
    NotAvailable = Removed,

    Network = 18,
    Timeout = 19,

    NoDownloadableStreams = 20,
    NoFormats = NoDownloadableStreams,
    NoMedia = NoDownloadableStreams,

    Unsupported = 21,
    UnsupportedSite = Unsupported,
}
