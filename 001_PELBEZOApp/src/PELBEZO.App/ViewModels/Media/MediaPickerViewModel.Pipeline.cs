using Pelbezo.App.Localization;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Media;

public sealed partial class MediaPickerViewModel
{
    /// <summary>One not-yet-added download and what to do once it was added.</summary>
    private sealed record PendingDownload(
        NewDownloadRequest Request, System.Action? MarkAdded = null);

    /// <summary>Partial add is allowed: every file that made it keeps going.</summary>
    private sealed record AddResult(
        List<(NewDownloadRequest Request, DownloadItem Item)> Added, Exception? Failure);
}
