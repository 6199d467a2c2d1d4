namespace Pelbezo.Core.Models;

/// <summary>What one import of other programs' finished-download records brought in.</summary>
public sealed class ExternalDownloadImportResult
{
    public int Imported { get; init; }

    public int Skipped { get; init; }
}
