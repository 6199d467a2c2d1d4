using Pelbezo.App.DesignTools;
using Pelbezo.App.Views;

namespace Pelbezo.App.ViewModels.Main.Samples;

/// <summary>
/// The main window over the real view model and MainSamples' downloads, beside the design-model scenes of
/// BuiltInSnapshots: what the list, the tree and the status bar make of real items and queues.
/// </summary>
internal static class MainSnapshots
{
    [SnapshotProvider]
    internal static void Register()
    {
        SnapshotRegistry.Register("main.real", () => Window(MainSamples.CreatePopulated()), width: 1180, height: 720);
        SnapshotRegistry.Register("main.real.empty", () => Window(MainSamples.CreateEmpty()), width: 1180, height: 720);
    }

    /// <summary>The window owns the view model: closing it stops its clock and its subscriptions.</summary>
    private static MainWindow Window(MainViewModel vm)
    {
        var window = new MainWindow { DataContext = vm };
        window.Closed += (_, _) => vm.Dispose();
        return window;
    }
}
