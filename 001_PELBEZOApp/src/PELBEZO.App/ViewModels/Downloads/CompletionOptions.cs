using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// What happens when a download finishes: each is one setting, and a value left at its default keeps
/// nothing.
/// </summary>
public sealed class CompletionOptions
{
    /// <summary>Whether the finished-download dialog is shown; <c>null</c>: as the settings say.</summary>
    public bool? ShowCompleteDialog { get; set; }

    /// <summary>Whether the finished file is opened on its own.</summary>
    public bool OpenWhenDone { get; set; }

    /// <summary>What a computer does once the downloads are done.</summary>
    public CompletionAction PowerAction { get; set; }

    /// <summary>Whether the action may be forced.</summary>
    public bool ForceTerminate { get; set; }

    /// <summary>Whether the transfer-speed limit in force now is kept.</summary>
    public bool RememberSpeedLimit { get; set; } = true;

    /// <summary>Whether it is the answer that keeps nothing.</summary>
    public bool IsDefault =>
        ShowCompleteDialog is null && !OpenWhenDone && PowerAction == CompletionAction.Nothing
        && RememberSpeedLimit;
}
