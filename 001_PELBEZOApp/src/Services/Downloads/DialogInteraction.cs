using System.Windows;
using Pelbezo.App.Views.Common;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// What a window must give a view-model so its commands can be tested
/// without a window being shown.
/// </summary>
public interface IDialogInteraction
{
    Window? Owner { get; }

    /// <summary>null when the operator declines.</summary>
    string? PickFolder(string? initialDirectory);

    MessageResult ShowMessage(
        string title, string message, MessageKind kind,
        MessageButtons buttons = MessageButtons.Ok,
        string? checkBoxText = null,
        bool checkBoxDefault = false,
        string? confirmText = null,
        string? secondaryText = null);

    /// <summary>
    /// Null when the operator cancels.
    /// </summary>
    Category? CreateCategory(string suggestedExtension);

    /// <summary>
    /// Close the window with the given result.
    /// </summary>
    void Close(bool? result);
}
