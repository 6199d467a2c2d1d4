using System.Windows.Media;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>Loads the thumbnail behind a URL for the media picker's rows.</summary>
public interface IThumbnailLoader
{
    Task<ImageSource?> LoadAsync(string url, CancellationToken ct);
}
