namespace Pelbezo.Core.Engine;

/// <summary>Why a download or a component install failed, so the UI can offer the right way out. Names from several
/// generations of callers are declared once each; synonyms share a value.</summary>
public enum DownloadErrorKind
{
    None = 0,
    Unknown = 1,

    /// <summary>No connection could be made or it dropped.</summary>
    Network = 2,
    Connect = Network,

    Timeout = 3,
    Tls = 4,

    /// <summary>The server answered with an HTTP error; the message carries "HTTP nnn".</summary>
    Http = 5,
    HttpStatus = Http,
    ServerError = Http,
    Remote = Http,

    /// <summary>404/410: the file is no longer there.</summary>
    NotFound = 6,
    ServerMissing = NotFound,

    /// <summary>401/403: the server refuses this request (often an expired link).</summary>
    Forbidden = 7,
    ServerRejected = Forbidden,

    /// <summary>The address now redirects somewhere else.</summary>
    Redirected = 8,

    /// <summary>An HTML page came back instead of the file.</summary>
    WebPage = 9,

    /// <summary>The content is not what was asked for (wrong type or size).</summary>
    UnexpectedContent = 10,

    /// <summary>The server no longer serves the same file the part belongs to.</summary>
    ResumeMismatch = 11,

    DiskFull = 12,
    NoDiskSpace = DiskFull,

    FileAccess = 13,
    Access = FileAccess,

    ChecksumMismatch = 14,
    Verification = ChecksumMismatch,

    /// <summary>yt-dlp or ffmpeg is not installed.</summary>
    ComponentMissing = 15,
    MissingComponent = ComponentMissing,
    Components = ComponentMissing,

    /// <summary>A tool (yt-dlp, ffmpeg) ran and failed.</summary>
    ProcessingFailed = 16,
    Process = ProcessingFailed,

    /// <summary>The media site refused or failed (see MediaErrorReason).</summary>
    MediaSourceError = 17,

    /// <summary>A tool could not be started at all.</summary>
    Start = 18,
}
