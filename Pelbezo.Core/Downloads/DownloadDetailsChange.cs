namespace Pelbezo.Core.Downloads;

/// <summary>
/// What the Properties window changes in one go: where the file goes, the description, the request the server sees
/// and the integrity check. A null leaves the value as it is; an empty string clears it.
/// </summary>
public sealed class DownloadDetailsChange
{
    public string? FileName { get; set; }

    public string? SaveDirectory { get; set; }

    public string? Description { get; set; }

    public string? Referrer { get; set; }

    public string? UserAgent { get; set; }

    public string? Cookies { get; set; }

    /// <summary>Replaces the extra request headers.</summary>
    public Dictionary<string, string>? Headers { get; set; }

    /// <summary>Sign-in for the server, sent as HTTP basic authentication.</summary>
    public string? Username { get; set; }

    public string? Password { get; set; }

    /// <summary>"algo:hex", checked once the download completes.</summary>
    public string? ExpectedChecksum { get; set; }
}
