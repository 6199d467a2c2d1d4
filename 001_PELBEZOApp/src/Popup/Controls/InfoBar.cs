/*
 * Shows a themed message bar with severity, title, message and an optional close button. Setting
 * Message recomputes the read-only IsMessageAddress flag through IsAddress, so the template can
 * treat URL- or path-like messages differently. OnApplyTemplate wires the template's close button;
 * a click collapses the bar and then raises the bubbling Closed event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Pelbezo.App.Controls;

/// <summary>
/// The template may supply a ButtonBase named PART_Close; without one, nothing in the control hides
/// the bar.
/// </summary>
[TemplatePart(Name = PartClose, Type = typeof(ButtonBase))]
public sealed class InfoBar : ContentControl
{
    public static readonly DependencyProperty SeverityProperty =
        DependencyProperty.Register(nameof(Severity), typeof(InfoBarSeverity), typeof(InfoBar),
            new PropertyMetadata(InfoBarSeverity.Informational));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(InfoBar), new PropertyMetadata(null));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(InfoBar),
            new PropertyMetadata(null, (d, e) =>
                d.SetValue(IsMessageAddressPropertyKey, IsAddress(e.NewValue as string))));

    /// <summary>
    /// The key stays private so only this class can write the flag; outside code reads it through
    /// IsMessageAddressProperty.
    /// </summary>
    private static readonly DependencyPropertyKey IsMessageAddressPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsMessageAddress), typeof(bool), typeof(InfoBar),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsMessageAddressProperty =
        IsMessageAddressPropertyKey.DependencyProperty;

    public static readonly DependencyProperty IsClosableProperty =
        DependencyProperty.Register(nameof(IsClosable), typeof(bool), typeof(InfoBar), new PropertyMetadata(true));

    public static readonly DependencyProperty ActionPlacementProperty =
        DependencyProperty.Register(nameof(ActionPlacement), typeof(InfoBarActionPlacement), typeof(InfoBar),
            new PropertyMetadata(InfoBarActionPlacement.Trailing));

    public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent(nameof(Closed),
        RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(InfoBar));

    private const string PartClose = "PART_Close";
    private ButtonBase? _close;

    public InfoBar()
    {
        // Use the themed template — otherwise ControlTemplate inheritance
        // resolves to ContentControl's default template (no border, no icon).
        SetResourceReference(StyleProperty, typeof(InfoBar));
    }

    public InfoBarSeverity Severity { get => (InfoBarSeverity)GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }
    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Message { get => (string?)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public bool IsClosable { get => (bool)GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }

    public InfoBarActionPlacement ActionPlacement { get => (InfoBarActionPlacement)GetValue(ActionPlacementProperty); set => SetValue(ActionPlacementProperty, value); }

    /// <summary>True when <see cref="Message"/> looks like a URL or file path.</summary>
    public bool IsMessageAddress => (bool)GetValue(IsMessageAddressProperty);

    /// <summary>Heuristic: does <paramref name="text"/> look like a URL or a file/folder path?</summary>
    public static bool IsAddress(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Trimming first lets leading and trailing whitespace pass, while any whitespace inside
        // still rejects the text.
        var s = text.Trim();
        // A path/URL has no internal spaces ("Could not read: C:/path"
        // is not an address).
        if (s.Any(char.IsWhiteSpace)) return false;
        return s.Contains("://", StringComparison.Ordinal)
            || s.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("\\\\", StringComparison.Ordinal)                       // UNC
            || (s.Length >= 3 && char.IsAsciiLetter(s[0]) && s[1] == ':' && (s[2] == '/' || s[2] == '\\')); // C:\… or C:/…
    }

    public event RoutedEventHandler Closed
    {
        add => AddHandler(ClosedEvent, value);
        remove => RemoveHandler(ClosedEvent, value);
    }

    public override void OnApplyTemplate()
    {
        // Unhooking the previous part first means a re-applied template cannot leave an old button
        // still wired to close the bar.
        if (_close is not null) _close.Click -= OnClose;
        base.OnApplyTemplate();
        _close = GetTemplateChild(PartClose) as ButtonBase;
        if (_close is not null) _close.Click += OnClose;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // SetCurrentValue collapses the bar without replacing a binding or style setter on
        // Visibility with a local value.
        SetCurrentValue(VisibilityProperty, Visibility.Collapsed);
        RaiseEvent(new RoutedEventArgs(ClosedEvent, this));
    }
}
