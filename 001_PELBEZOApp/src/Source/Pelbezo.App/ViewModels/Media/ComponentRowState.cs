namespace Pelbezo.App.ViewModels.Media;

/// <summary>Where one component's row stands while it is set up.</summary>
public enum ComponentRowState
{
    NotInstalled,
    Waiting,
    Connecting,
    Downloading,
    Unpacking,
    Verifying,
    Installed,
    Failed,
    Cancelled,
}
