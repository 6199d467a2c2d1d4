/*
 * Static entry points that forward each add-download call to one shared DownloadFlowCore, which
 * Initialize must set first.
 */
using Pelbezo.Core.Models;

namespace Pelbezo.App.Services.Integration;

public static class DownloadFlow
{
    private static DownloadFlowCore? _core;

    internal static void Initialize(DownloadFlowCore? core) => _core = core;

    /// <summary>
    /// Checked on every call, so passing null to Initialize makes later calls throw again.
    /// </summary>
    private static DownloadFlowCore Core =>
        _core ?? throw new InvalidOperationException("DownloadFlow was used before the app finished starting.");

    /// <summary>
    /// The last three core arguments are fixed here; callers can't choose them.
    /// </summary>
    public static Task<DownloadItem> AddAsync(NewDownloadRequest request, System.Windows.Window owner, bool silent = false) =>
        Core.AddAsync(request, owner, silent, false, null, true);

    public static DownloadItem AddChosen(NewDownloadRequest request, bool start) =>
        Core.AddChosen(request, start, null);

    public static Task<int> AddManyAsync(
        IReadOnlyList<NewDownloadRequest> requests,
        System.Windows.Window owner,
        string? queueId = null,
        bool start = true) => Core.AddManyAsync(requests, owner, queueId, start);
}
