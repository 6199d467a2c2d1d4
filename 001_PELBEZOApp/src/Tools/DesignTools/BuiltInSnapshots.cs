/*
 * Registers the built-in snapshot scenes with SnapshotRegistry: four main-window states at
 * different sizes, then four design-only pages. It runs when SnapshotRegistry.DiscoverProviders
 * finds and invokes the marked Register method.
 */
using Pelbezo.App.DesignTools.Pages;
using Pelbezo.App.ViewModels.Design;
using Pelbezo.App.Views;

namespace Pelbezo.App.DesignTools;

/// <summary>
/// The curated snapshot set for normal development runs.
/// </summary>
internal static class BuiltInSnapshots
{
    /// <summary>
    /// DiscoverProviders invokes this by reflection and throws if it takes parameters, so it must
    /// stay static and parameterless.
    /// </summary>
    [SnapshotProvider]
    internal static void Register()
    {
        // The factory runs once per render, so each snapshot gets a new window and view model.
        SnapshotRegistry.Register(
            "main",
            () => new MainWindow { DataContext = DesignMainViewModel.CreatePopulated() },
            width: 1180,
            height: 720);

        // Same size as "main", but with an empty view model, to capture the no-data state.
        SnapshotRegistry.Register(
            "main.empty",
            () => new MainWindow { DataContext = DesignMainViewModel.CreateEmpty() },
            width: 1180,
            height: 720);

        // A narrow window for language layout checks.
        SnapshotRegistry.Register(
            "main.narrow",
            () => new MainWindow { DataContext = DesignMainViewModel.CreatePopulated() },
            width: 860,
            height: 600);

        // 500 px wide, the narrowest main-window scene.
        SnapshotRegistry.Register(
            "main.compact",
            () => new MainWindow { DataContext = DesignMainViewModel.CreatePopulated() },
            width: 500,
            height: 640);

        // Design-tool-only pages. Tall pages are fit to their measured height.
        SnapshotRegistry.Register("controls", () => new ControlsGallery(), width: 1280, height: 1340, fitHeight: true);
        // Here width and height are passed with fitHeight set; the registry only stores the flag.
        SnapshotRegistry.Register("dialog.sample", () => new DialogSample(), width: 560, height: 300, fitHeight: true);
        SnapshotRegistry.Register("icons", () => new IconSheet(), width: 1180, height: 1760, fitHeight: true);
        SnapshotRegistry.Register("logo", () => new LogoSheet(), width: 1100, height: 1180, fitHeight: true);
    }
}
