namespace Pelbezo.App.Services.Integration.Ui;

/// <summary>Where the update flow is up to, for the dialog to show.</summary>
internal enum UpdateStage
{
    Checking,
    UpToDate,
    Available,
    Downloading,
    Verifying,
    Ready,
    Failed,
}
