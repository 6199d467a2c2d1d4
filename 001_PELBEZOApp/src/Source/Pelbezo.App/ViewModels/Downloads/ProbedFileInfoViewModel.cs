namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// Whether the probe for the resource behind a new download URL has finished, so the Add URL
/// dialog can show the file name and size.
/// </summary>
public enum ProbeState
{
    None,
    Probing,
    Ready,
    Failed,
}
