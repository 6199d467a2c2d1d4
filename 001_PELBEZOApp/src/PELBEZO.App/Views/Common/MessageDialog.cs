using System.Windows;
using Pelbezo.App.Views.Shell;

namespace Pelbezo.App.Views.Common;

/// <summary>What the operator chose in a message dialog, with the state of its optional check box.</summary>
public readonly record struct MessageResult(MessageChoice Choice, bool IsChecked)
{
    /// <summary>True for OK or Yes, the answers that go ahead.</summary>
    public bool IsPositive => Choice is MessageChoice.Ok or MessageChoice.Yes;
}

/// <summary>One label and value line of a message dialog, e.g. a count the message refers to.</summary>
public sealed record MessageFact(string Label, string Value);

/// <summary>Everything a message dialog shows; MessageDialogWindow is built from one of these.</summary>
public sealed class MessageDialogOptions
{
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public MessageKind Kind { get; init; } = MessageKind.Info;
    public MessageButtons Buttons { get; init; } = MessageButtons.Ok;

    /// <summary>Bold line above the message; null for none.</summary>
    public string? Heading { get; init; }

    /// <summary>A file or folder path shown on a line of its own; null for none.</summary>
    public string? Path { get; init; }

    public IReadOnlyList<MessageFact>? Facts { get; init; }

    /// <summary>Advice under the message; null for none.</summary>
    public string? Note { get; init; }

    /// <summary>Caption of the optional check box; null hides it.</summary>
    public string? CheckBoxText { get; init; }
    public bool CheckBoxDefault { get; init; }

    /// <summary>Button captions; null for the buttons' usual words.</summary>
    public string? PrimaryText { get; init; }
    public string? SecondaryText { get; init; }
    public string? CancelText { get; init; }

    /// <summary>The button Enter presses; null for the primary one.</summary>
    public MessageChoice? DefaultChoice { get; init; }

    /// <summary>The primary button turns to the danger style while the check box is ticked.</summary>
    public bool DangerWhenChecked { get; init; }
}

/// <summary>Shows the themed message dialog modally, centred over its owner.</summary>
public static class MessageDialog
{
    public static MessageResult Show(Window? owner, string title, string message,
        MessageKind kind = MessageKind.Info, MessageButtons buttons = MessageButtons.Ok,
        string? checkBoxText = null, bool checkBoxDefault = false,
        string? primaryText = null, string? secondaryText = null) =>
        Show(owner, new MessageDialogOptions
        {
            Title = title, Message = message, Kind = kind, Buttons = buttons,
            CheckBoxText = checkBoxText, CheckBoxDefault = checkBoxDefault,
            PrimaryText = primaryText, SecondaryText = secondaryText,
        });

    public static MessageResult Show(Window? owner, MessageDialogOptions options)
    {
        var dialog = new MessageDialogWindow(options);
        // An owner that is hidden (in the tray) or not yet shown cannot own a modal window.
        if (owner is { IsVisible: true })
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        return dialog.Result;
    }
}
