using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// The things the update flow needs from the outside world.
/// </summary>
internal interface IUpdateSource
{
    AppVersion CurrentVersion { get; }

    Task<UpdateManifest> FetchManifestAsync(CancellationToken ct);

    /// <summary>Downloads the installer and verifies it. Returns the downloaded file.</summary>
    Task<string> DownloadInstallerAsync(UpdateManifest manifest,
        IProgress<UpdateProgress> progress, Action onVerifying, CancellationToken ct);

    /// <summary>False when the process could not be started.</summary>
    bool Launch(string installer, string relaunchExe);

    /// <summary>Deletes installers other than <paramref name="keep"/>.</summary>
    void RemoveStaleInstallers(AppVersion? keep);
}
