using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Pelbezo.App.Views.Settings;

/// <summary>
/// Wraps a Settings field's control and exposes the field's error as the control's automation help text.
/// </summary>
public sealed class FieldFrame : ContentControl
{
    public static readonly DependencyProperty ErrorProperty =
        DependencyProperty.Register(
            nameof(Error),
            typeof(string),
            typeof(FieldFrame),
            new PropertyMetadata(null, OnErrorChanged));

    private static readonly DependencyPropertyKey HasErrorPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasError),
            typeof(bool),
            typeof(FieldFrame),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasErrorProperty = HasErrorPropertyKey.DependencyProperty;

    public FieldFrame()
    {
        // Pick up the style keyed by this frame's type.
        SetResourceReference(StyleProperty, typeof(FieldFrame));

        // The frame is only a visual wrapper around the actual control, not a separate
        // interactive element, so keyboard navigation skips it.
        Focusable = false;
        IsTabStop = false;
    }

    /// <summary>
    /// When set, becomes the control's HelpText (plus HasError = true) so UIA readers announce the problem. Set to null to clear.
    /// </summary>
    public string? Error
    {
        get => (string?)GetValue(ErrorProperty);
        set => SetValue(ErrorProperty, value);
    }

    /// <summary>
    /// True while Error holds a non-empty message.
    /// </summary>
    public bool HasError
    {
        get => (bool)GetValue(HasErrorProperty);
    }

    protected override void OnContentChanged(object? oldContent, object? newContent)
    {
        base.OnContentChanged(oldContent, newContent);

        // Clear the help text on the detached content, then apply it to the new content.
        if (oldContent is DependencyObject oldDo)
        {
            oldDo.ClearValue(AutomationProperties.HelpTextProperty);
        }

        UpdateHelpText();
    }

    private static void OnErrorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var frame = (FieldFrame)d;
        frame.SetValue(HasErrorPropertyKey, !string.IsNullOrEmpty(e.NewValue as string));
        frame.UpdateHelpText();
    }

    private void UpdateHelpText()
    {
        if (Content is not DependencyObject target)
        {
            return;
        }

        if (HasError)
        {
            target.SetValue(AutomationProperties.HelpTextProperty, Error);
        }
        else
        {
            target.ClearValue(AutomationProperties.HelpTextProperty);
        }
    }
}
