using Pelbezo.App.Views.Common;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// The interaction a view model holds until a window takes it over: it has no owner, picks
/// nothing, creates nothing and answers every message with no choice.
/// </summary>
public sealed class NullInteraction : IDialogInteraction
{
    public static readonly NullInteraction Instance = new();

    public System.Windows.Window? Owner => null;

    public string? PickFolder(string? initialDirectory) => null;

    public MessageResult ShowMessage(string title, string message, MessageKind kind,
                                     MessageButtons buttons = MessageButtons.Ok,
                                     string? checkBoxText = null, bool checkBoxDefault = false,
                                     string? primaryText = null, string? secondaryText = null) =>
        new MessageResult(MessageChoice.None, checkBoxDefault);

    public Category? CreateCategory(string? suggestedExtension) => null;

    public void Close(bool? result)
    {
    }
}
