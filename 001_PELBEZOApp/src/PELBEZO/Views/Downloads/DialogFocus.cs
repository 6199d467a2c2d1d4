using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Pelbezo.App.Views.Downloads;

/// <summary>Keyboard focus for the download dialogs: the target gets logical focus at once,
/// keyboard focus when the window is already active, and an optional select action runs on the
/// dispatcher afterwards.</summary>
internal static class DialogFocus
{
    /// <summary>Marks a text box whose focus hook is already attached.</summary>
    static readonly DependencyProperty ShowsStartProperty =
        DependencyProperty.RegisterAttached("ShowsStart", typeof(bool), typeof(DialogFocus), new PropertyMetadata(false));

    public static void Set(Window window, IInputElement target, Action? select = null)
    {
        FocusManager.SetFocusedElement(window, target);
        var active = window.IsActive;
        if (active) Keyboard.Focus(target);
        if (select != null) window.Dispatcher.BeginInvoke(select, DispatcherPriority.Loaded);

        // Still inactive: run the select again once the target really gets keyboard focus.
        if (!active && select != null && target is UIElement element)
        {
            KeyboardFocusChangedEventHandler? once = null;
            once = (_, _) => { element.GotKeyboardFocus -= once; element.Dispatcher.BeginInvoke(select, DispatcherPriority.Input); };
            element.GotKeyboardFocus += once;
        }
    }

    /// <summary>Selects all of a prefilled text box and scrolls back to the start of its text,
    /// now and on every later focus.</summary>
    public static void SelectAllShowingStart(TextBox box)
    {
        if (!(bool)box.GetValue(ShowsStartProperty))
        {
            box.SetValue(ShowsStartProperty, true);
            box.GotKeyboardFocus += (_, _) => ShowStartLater(box);
        }
        box.SelectAll();
        ShowStartLater(box);
    }

    static void ShowStartLater(TextBox box) =>
        box.Dispatcher.BeginInvoke(() =>
        {
            // Only while the whole text is still selected.
            if (box.Text.Length > 0 && box.SelectionStart == 0 && box.SelectionLength == box.Text.Length)
                box.ScrollToHome();
        }, DispatcherPriority.ContextIdle);
}
