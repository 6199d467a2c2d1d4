using Pelbezo.Core.Models;

namespace Pelbezo.Core.Integration;

/// <summary>One download a command line asked for, with the switches that came with it.</summary>
public sealed class CommandLineDownload
{
    public required string Url { get; init; }

    /// <summary>The folder <c>/p</c> named; <c>null</c> for the category's.</summary>
    public string? SaveDirectory { get; init; }

    /// <summary>The file name <c>/f</c> named; <c>null</c> for the server's.</summary>
    public string? FileName { get; init; }

    /// <summary>The page a <c>pelbezo:</c> link came from, when it said.</summary>
    public string? Referrer { get; init; }

    /// <summary><c>/h</c>: hang up the connection when done. Kept for scripts written for other download managers.</summary>
    public bool HangUp { get; init; }

    /// <summary><c>/q</c>: quit PELBEZO once this download is done.</summary>
    public bool QuitWhenDone { get; init; }

    /// <summary>False only for <c>/n</c> on a real command line; a <c>pelbezo:</c> link, which any web page can open, always asks.</summary>
    public bool RequiresConfirmation { get; init; } = true;

    /// <summary>Came from a <c>pelbezo:</c> link rather than a command line someone typed.</summary>
    public bool FromProtocol { get; init; }

    public NewDownloadRequest ToRequest() => new()
    {
        Url = Url,
        SaveDirectory = SaveDirectory,
        FileName = FileName,
        Referrer = Referrer,
        Source = FromProtocol ? "protocol" : "command-line",
    };
}
