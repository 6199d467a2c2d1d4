using System.Media;
using System.Windows;
using System.Windows.Controls;

namespace Pelbezo.App.Views.Common;

/// <summary>Which row of buttons the dialog has.</summary>
public enum MessageButtons
{
    Ok,
    OkCancel,
    YesNo,
    YesNoCancel,
}

/// <summary>What the user chose.</summary>
public enum MessageChoice
{
    None,
    Ok,
    Cancel,
    Yes,
    No,
}

/// <summary>What the message is about, which decides the icon and its colour.</summary>
public enum MessageKind
{
    Info,
    Success,
    Warning,
    Error,
    Question,
    /// <summary>A question asking to go ahead; shown as <see cref="Question"/>.</summary>
    Confirm = Question,
}
