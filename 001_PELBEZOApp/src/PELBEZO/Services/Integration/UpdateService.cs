using System.Windows;
using Pelbezo.App.Views;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// Public entry point for "is there a new version of PELBEZO". A thin shim over <see cref="UpdateController"/> that gives
/// the rest of the app something static to call.
/// </summary>
public static class UpdateService
{
    private static UpdateController? _controller;

    internal static void Initialize(UpdateController? controller) => _controller = controller;

    /// <summary>No-op while no controller is set.</summary>
    public static Task CheckNowAsync(Window? owner, bool silent) =>
        _controller?.CheckAsync(owner, silent) ?? Task.CompletedTask;
}
