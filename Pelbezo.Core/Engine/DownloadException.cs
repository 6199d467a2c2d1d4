namespace Pelbezo.Core.Engine;

/// <summary>
/// A download, probe or component install that failed for a reason the UI can name: the kind decides the message and
/// the recovery offered, the HTTP status (when there was one) is also written into the message as "HTTP 404" because
/// the list and the toasts read it from there.
/// </summary>
public sealed class DownloadException(DownloadErrorKind kind, string message, int? httpStatus = null, Exception? InnerException = null)
    : Exception(message, InnerException)
{
    public DownloadErrorKind Kind { get; } = kind;

    /// <summary>The server's status code when the failure was an HTTP answer.</summary>
    public int? HttpStatus { get; } = httpStatus;
}
