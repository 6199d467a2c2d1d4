using Pelbezo.Core.Media;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>Everything the components page needs, as an interface so it can be driven without
/// the network or archives.</summary>
public interface IComponentsBackend
{
    ComponentStatus GetStatus(ComponentKind kind);
    string? InstalledYtDlpChannel { get; }

    /// <summary>
    /// Checks for a newer engine-module and installs one if the channel has it. Resolves to the
    /// channel that was installed, or to null when the one already installed is current.
    /// </summary>
    Task<string?> UpdateYtDlpAsync(IProgress<ComponentProgress> progress, CancellationToken ct);

    /// <summary>Reinstalls the engine-module the last update replaced.</summary>
    Task<bool> RollbackYtDlpAsync(CancellationToken ct);

    /// <summary>
    /// Downloads a component's archive, checks it, and unpacks it.
    /// </summary>
    Task InstallAsync(ComponentKind kind, IProgress<ComponentProgress> progress, CancellationToken ct);

    event Action<ComponentStatus>? StatusChanged;
}
