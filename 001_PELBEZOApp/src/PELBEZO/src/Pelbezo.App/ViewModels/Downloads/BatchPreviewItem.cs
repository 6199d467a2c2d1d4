using Pelbezo.Core.Downloads;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>What one address of a pasted batch will name itself when the batch starts.</summary>
public sealed record BatchPreviewItem(string Url, string FileName, string Location)
{
    /// <summary>
    /// The file's name as the path gives it, and the path it sits at under the
    /// host. A batch doesn't ask the sites, so these are what the downloads
    /// would keep if the site offered no better name.
    /// </summary>
    public static BatchPreviewItem From(string url)
    {
        if (!DownloadUrl.TryNormalize(url, out Uri? uri))
        {
            return new BatchPreviewItem(url, url, "");
        }

        // Everything up to the last slash is the folder.
        string path = Uri.UnescapeDataString(uri.AbsolutePath);
        string folder = path[..(path.LastIndexOf('/') + 1)];

        string name = DownloadFileNames.FromUrl(uri) ?? uri.Host;

        return new BatchPreviewItem(url, name, uri.Host + folder);
    }
}
