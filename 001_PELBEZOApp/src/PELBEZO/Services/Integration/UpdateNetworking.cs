namespace Pelbezo.App.Services.Integration;

/// <summary>Why an update failed.</summary>
internal enum UpdateFailure
{
    Network,
    Server,
    InvalidManifest,
    Damaged,
    Disk,
    Launch,
}
