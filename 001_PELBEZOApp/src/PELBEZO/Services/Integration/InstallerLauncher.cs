/*
 * Declares one call that starts an installer with arguments and a relaunch target.
 */
namespace Pelbezo.App.Services.Integration;

/// <summary>Starts the installer.</summary>
internal interface IInstallerLauncher
{
    bool Launch(string installer, string arguments, string relaunch);
}
