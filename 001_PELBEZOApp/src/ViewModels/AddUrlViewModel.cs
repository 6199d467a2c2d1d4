using System;
using System.Threading.Tasks;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// How a failed download can be recovered.
/// </summary>
public enum ErrorRecovery
{
    /// <summary>No special recovery; only the generic options apply.</summary>
    None,

    /// <summary>The stored address has expired; a fresh one must be captured.</summary>
    RefreshAddress,

    /// <summary>The host wants the operator to sign in in their browser.</summary>
    BrowserSignIn,

    /// <summary>A local file could not be written.</summary>
    OpenFolder,

    /// <summary>A helper component is missing.</summary>
    InstallComponents,
}

/// <summary>
/// What a completion needs from the app's UI.
/// </summary>
public interface ICompletionUi
{
    /// <param name="action">Runs on the UI thread shortly afterwards.</param>
    void Post(Action action);

    /// <summary>Shows the completion window for the download.</summary>
    void ShowComplete(Guid downloadId);

    /// <summary>True to proceed with the power action.</summary>
    Task<bool> ConfirmPowerActionAsync(CompletionAction action);
}
