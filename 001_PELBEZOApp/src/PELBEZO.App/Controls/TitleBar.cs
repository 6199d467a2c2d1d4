namespace Pelbezo.App.Controls;

using System;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// A window's custom caption: icon, title, inline content and trailing
/// buttons, plus the window's minimize/maximize state. The visual is a
/// template taken from the style keyed by this type, so it can be themed
/// however it likes.
/// </summary>
[TemplatePart(Name = PartMaximize, Type = typeof(CaptionButton))]
[TemplatePart(Name = PartLayout, Type = typeof(TitleBarPanel))]
public sealed class TitleBar : Control
{
    /// <summary>Template part: the maximize/restore caption button.</summary>
    public const string PartMaximize = "PART_MaximizeButton";

    /// <summary>Template part: the panel laying out the bar's parts.</summary>
    public const string PartLayout = "PART_Layout";

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(""));

    public static readonly DependencyProperty ShowIconProperty =
        DependencyProperty.Register(nameof(ShowIcon), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowTitleProperty =
        DependencyProperty.Register(nameof(ShowTitle), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    /// <summary>
    /// Content that shares the bar's height between the title and the
    /// buttons. It gets what is left after the leading part and
    /// <see cref="TrailingMinWidth"/>, so it is never laid underneath
    /// <see cref="TrailingContent"/>.
    /// </summary>
    public static readonly DependencyProperty InlineContentProperty =
        DependencyProperty.Register(nameof(InlineContent), typeof(object), typeof(TitleBar), new PropertyMetadata((PropertyChangedCallback?)null));

    /// <summary>The buttons, laid out after the inline content.</summary>
    public static readonly DependencyProperty TrailingContentProperty =
        DependencyProperty.Register(nameof(TrailingContent), typeof(object), typeof(TitleBar), new PropertyMetadata((PropertyChangedCallback?)null));

    public static readonly DependencyProperty TrailingMinWidthProperty = TitleBarPanel.TrailingMinWidthProperty.AddOwner(typeof(TitleBar));

    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(TitleBar), new PropertyMetadata(false));

    public static readonly DependencyProperty CanMinimizeProperty =
        DependencyProperty.Register(nameof(CanMinimize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    public static readonly DependencyProperty CanMaximizeProperty =
        DependencyProperty.Register(nameof(CanMaximize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    public static readonly DependencyProperty IsMaximizedProperty =
        DependencyProperty.Register(nameof(IsMaximized), typeof(bool), typeof(TitleBar), new PropertyMetadata(false));

    public static readonly DependencyProperty IsWindowActiveProperty =
        DependencyProperty.Register(
            nameof(IsWindowActive),
            typeof(bool),
            typeof(TitleBar),
            new PropertyMetadata(true));

    static TitleBar()
    {
        // Focusable defaults to true on any Control: left that way, the first
        // click on the caption would steal focus from whatever input field the
        // user was typing in.
        FocusableProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(false));
    }

    public TitleBar()
    {
        SetResourceReference(StyleProperty, typeof(TitleBar));
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public bool ShowIcon
    {
        get => (bool)GetValue(ShowIconProperty);
        set => SetValue(ShowIconProperty, value);
    }

    public bool ShowTitle
    {
        get => (bool)GetValue(ShowTitleProperty);
        set => SetValue(ShowTitleProperty, value);
    }

    public object? InlineContent
    {
        get => GetValue(InlineContentProperty);
        set => SetValue(InlineContentProperty, value);
    }

    public object? TrailingContent
    {
        get => GetValue(TrailingContentProperty);
        set => SetValue(TrailingContentProperty, value);
    }

    public double TrailingMinWidth
    {
        get => (double)GetValue(TrailingMinWidthProperty);
        set => SetValue(TrailingMinWidthProperty, value);
    }

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    public bool CanMinimize
    {
        get => (bool)GetValue(CanMinimizeProperty);
        set => SetValue(CanMinimizeProperty, value);
    }

    public bool CanMaximize
    {
        get => (bool)GetValue(CanMaximizeProperty);
        set => SetValue(CanMaximizeProperty, value);
    }

    public bool IsMaximized
    {
        get => (bool)GetValue(IsMaximizedProperty);
        set => SetValue(IsMaximizedProperty, value);
    }

    /// <summary>
    /// Active/inactive as bindable state rather than read from the window;
    /// defaults to true.
    /// </summary>
    public bool IsWindowActive
    {
        get => (bool)GetValue(IsWindowActiveProperty);
        set => SetValue(IsWindowActiveProperty, value);
    }

    /// <summary>The maximize/restore button from the applied template, if any.</summary>
    public CaptionButton? MaximizeButton { get; private set; }

    /// <summary>The layout panel from the applied template, if any.</summary>
    public TitleBarPanel? Layout { get; private set; }

    /// <summary>Finds a named member of the applied template.</summary>
    public T? Part<T>(string name) where T : class
        => Template?.FindName(name, this) as T;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        MaximizeButton = GetTemplateChild(PartMaximize) as CaptionButton;
        Layout = GetTemplateChild(PartLayout) as TitleBarPanel;
    }
}
