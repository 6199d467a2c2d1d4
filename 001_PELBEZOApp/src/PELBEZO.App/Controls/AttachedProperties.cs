/*
 * Holds attached properties and small behaviours for controls and their templates, plus enums for
 * the shell's visuals. Most properties only store values (glyph, brushes, corner radius,
 * placeholder, sort and progress state) for templates to read. Three property-changed callbacks
 * add behaviour: AutoText sets a TextBlock's text and flow direction from its first strong
 * character, TrimmedToolTip shows the text as a tooltip only when a detached probe measures it
 * wider than the block, and DropDown opens a ContextMenu below a button on click, F4 or Alt+Down.
 * The static constructor wires the Clear command for TextBox and PasswordBox, keeps a password
 * box's IsEmpty current, and scrolls selected tabs into view.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Pelbezo.App.Controls;

/// <summary>
/// Nothing in the static constructor is registered until some member of this class is first used,
/// such as XAML reading one of its attached properties.
/// </summary>
public static class Ui
{
    // Glyph
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached(
            "Glyph", typeof(IconGlyph), typeof(Ui), new FrameworkPropertyMetadata(null));

    /// <summary>
    /// An element that was never given a glyph reads the metadata default, null.
    /// </summary>
    public static IconGlyph GetGlyph(DependencyObject d)
        => (IconGlyph)d.GetValue(GlyphProperty);

    public static void SetGlyph(DependencyObject d, IconGlyph v)
        => d.SetValue(GlyphProperty, v);

    // Hue
    public static readonly DependencyProperty HueProperty =
        DependencyProperty.RegisterAttached(
            "Hue", typeof(Brush), typeof(Ui), new FrameworkPropertyMetadata(null));

    public static Brush? GetHue(DependencyObject d)
        => (Brush?)d.GetValue(HueProperty);

    public static void SetHue(DependencyObject d, Brush? v)
        => d.SetValue(HueProperty, v);

    // HoverBrush / PressedBrush
    public static readonly DependencyProperty HoverBrushProperty =
        DependencyProperty.RegisterAttached(
            "HoverBrush", typeof(Brush), typeof(Ui), new FrameworkPropertyMetadata(null));

    public static Brush? GetHoverBrush(DependencyObject d)
        => (Brush?)d.GetValue(HoverBrushProperty);

    public static void SetHoverBrush(DependencyObject d, Brush? v)
        => d.SetValue(HoverBrushProperty, v);

    public static readonly DependencyProperty PressedBrushProperty =
        DependencyProperty.RegisterAttached(
            "PressedBrush", typeof(Brush), typeof(Ui), new FrameworkPropertyMetadata(null));

    public static Brush? GetPressedBrush(DependencyObject d)
        => (Brush?)d.GetValue(PressedBrushProperty);

    public static void SetPressedBrush(DependencyObject d, Brush? v)
        => d.SetValue(PressedBrushProperty, v);

    // CornerRadius
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            "CornerRadius", typeof(CornerRadius), typeof(Ui),
            new FrameworkPropertyMetadata(new CornerRadius(4)));

    /// <summary>
    /// An element that never set a radius reads the metadata default, a uniform corner radius of 4.
    /// </summary>
    public static CornerRadius GetCornerRadius(DependencyObject d)
        => (CornerRadius)d.GetValue(CornerRadiusProperty);

    public static void SetCornerRadius(DependencyObject d, CornerRadius v)
        => d.SetValue(CornerRadiusProperty, v);

    // Placeholder / ShowClearButton / IsEmpty
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached(
            "Placeholder", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));

    public static string? GetPlaceholder(DependencyObject d)
        => (string?)d.GetValue(PlaceholderProperty);

    public static void SetPlaceholder(DependencyObject d, string? v)
        => d.SetValue(PlaceholderProperty, v);

    public static readonly DependencyProperty ShowClearButtonProperty =
        DependencyProperty.RegisterAttached(
            "ShowClearButton", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Defaults to false, so a clear button appears only where a template or style opts in.
    /// </summary>
    public static bool GetShowClearButton(DependencyObject d)
        => (bool)d.GetValue(ShowClearButtonProperty);

    public static void SetShowClearButton(DependencyObject d, bool v)
        => d.SetValue(ShowClearButtonProperty, v);

    // read-only
    private static readonly DependencyPropertyKey IsEmptyPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "IsEmpty", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(true));

    /// <summary>
    /// The public identifier can be read and bound, but only code holding the private key can write
    /// it.
    /// </summary>
    public static readonly DependencyProperty IsEmptyProperty =
        IsEmptyPropertyKey.DependencyProperty;

    /// <summary>
    /// Before the first PasswordChanged event the value is the metadata default, true.
    /// </summary>
    public static bool GetIsEmpty(DependencyObject d)
        => (bool)d.GetValue(IsEmptyProperty);

    // Clear command
    public static readonly RoutedCommand ClearCommand = new("Clear", typeof(Ui));

    // AutoText: direction follows the content, not the UI language.
    public static readonly DependencyProperty AutoTextProperty =
        DependencyProperty.RegisterAttached("AutoText", typeof(string), typeof(Ui),
            new FrameworkPropertyMetadata(null, OnAutoTextChanged));

    public static string? GetAutoText(DependencyObject d)
        => (string?)d.GetValue(AutoTextProperty);

    public static void SetAutoText(DependencyObject d, string? v)
        => d.SetValue(AutoTextProperty, v);

    /// <summary>The script of <paramref name="text"/>'s first strong character.</summary>
    public static FlowDirection DetectDirection(string? text)
    {
        // Null and empty text both lay out left to right.
        if (string.IsNullOrEmpty(text)) return FlowDirection.LeftToRight;
        foreach (char c in text)
        {
            // Each UTF-16 unit is tested on its own; a surrogate half falls in none of the ranges
            // and is not a letter, so characters outside the Basic Multilingual Plane are skipped.
            uint cp = c;
            // For "123 שלום" the digits and space are skipped, then ש (0x05E9) falls in the first
            // range and the result is right to left; for "abc שלום" the 'a' decides first.
            if ((cp is >= 0x0590 and <= 0x08FF)
                || (cp is >= 0xFB1D and <= 0xFDFF)
                || (cp is >= 0xFE70 and <= 0xFEFE))   // Hebrew, Arabic and presentation forms
                return FlowDirection.RightToLeft;

            // A letter outside the right-to-left ranges ends the scan as left to right.
            if (char.IsLetter(c)) return FlowDirection.LeftToRight;   // any other script
        }
        // Text with no letters at all, such as "42 %", falls through to left to right.
        return FlowDirection.LeftToRight;
    }

    private static void OnAutoTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Setting AutoText on any other element stores the value but changes nothing.
        if (d is not TextBlock tb) return;
        // A null value becomes an empty string, so Text is never set to null and the direction
        // resolves to left to right.
        string text = e.NewValue as string ?? "";

        // This replaces whatever Text held, so AutoText and a separate Text value on the same
        // block overwrite each other.
        tb.Text = text;
        tb.FlowDirection = DetectDirection(text);
    }

    // Shortcut
    public static readonly DependencyProperty ShortcutProperty =
        DependencyProperty.RegisterAttached(
            "Shortcut", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));

    public static string? GetShortcut(DependencyObject d)
        => (string?)d.GetValue(ShortcutProperty);

    public static void SetShortcut(DependencyObject d, string? v)
        => d.SetValue(ShortcutProperty, v);

    // TrimmedToolTip: the tooltip carries the text only when it was cut off
    public static readonly DependencyProperty TrimmedToolTipProperty =
        DependencyProperty.RegisterAttached("TrimmedToolTip", typeof(bool), typeof(Ui),
            new FrameworkPropertyMetadata(false, OnTrimmedToolTipChanged));

    public static bool GetTrimmedToolTip(DependencyObject d)
        => (bool)d.GetValue(TrimmedToolTipProperty);

    public static void SetTrimmedToolTip(DependencyObject d, bool v)
        => d.SetValue(TrimmedToolTipProperty, v);

    /// <summary>Whether the text needs more width than the block has.</summary>
    public static bool IsTextTrimmed(TextBlock text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Before layout ActualWidth is zero, so the check reports false and the tooltip stays
        // closed.
        if (string.IsNullOrEmpty(text.Text) || text.ActualWidth <= 0) return false;   // nothing drawn yet: no claim either way

        // The probe copies every property that changes the drawn width, and NoWrap keeps the text
        // on one line so its desired width is the full length of the text.
        var probe = new TextBlock
        {
            Text = text.Text,
            FontFamily = text.FontFamily, FontSize = text.FontSize,
            FontStyle = text.FontStyle, FontWeight = text.FontWeight, FontStretch = text.FontStretch,
            FlowDirection = text.FlowDirection,
            Language = text.Language,
            Padding = text.Padding,
            TextWrapping = TextWrapping.NoWrap,
        };
        // Numeral and capitals typography change glyph widths, so they are copied too.
        Typography.SetNumeralAlignment(probe, Typography.GetNumeralAlignment(text));
        Typography.SetNumeralStyle(probe, Typography.GetNumeralStyle(text));
        Typography.SetCapitals(probe, Typography.GetCapitals(text));

        // the probe sits in no tree, so it takes formatting mode and DPI from the measured block
        TextOptions.SetTextFormattingMode(probe, TextOptions.GetTextFormattingMode(text));
        VisualTreeHelper.SetRootDpi(probe, VisualTreeHelper.GetDpi(text));

        // Measuring with infinite space gives the text's natural width, with no trimming.
        probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The half-pixel margin absorbs rounding: text needing 100.3 in a block 100 wide counts as
        // fitting, while 100.6 counts as trimmed.
        return probe.DesiredSize.Width > text.ActualWidth + 0.5;
    }

    private static void OnTrimmedToolTipChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;

        // The handler is removed first so setting true repeatedly never attaches it twice.
        tb.ToolTipOpening -= OnTrimmedToolTipOpening;
        if ((bool)e.NewValue)
        {
            // The tooltip follows the block's own Text, so later text changes show up without
            // rebinding.
            tb.SetBinding(FrameworkElement.ToolTipProperty,
                new Binding("Text") { RelativeSource = RelativeSource.Self });
            tb.ToolTipOpening += OnTrimmedToolTipOpening;
        }
        else BindingOperations.ClearBinding(tb, FrameworkElement.ToolTipProperty);
    }

    private static void OnTrimmedToolTipOpening(object sender, ToolTipEventArgs e)
    {
        // Marking the event handled cancels the tooltip for this opening only; the check runs
        // again on the next hover.
        if (sender is TextBlock tb && !IsTextTrimmed(tb))
            e.Handled = true;                       // nothing hidden: the box stays closed
    }

    // Progress
    public static readonly DependencyProperty ProgressStateProperty =
        DependencyProperty.RegisterAttached(
            "ProgressState", typeof(ProgressVisualState), typeof(Ui),
            new FrameworkPropertyMetadata(ProgressVisualState.None));

    public static ProgressVisualState GetProgressState(DependencyObject d)
        => (ProgressVisualState)d.GetValue(ProgressStateProperty);

    public static void SetProgressState(DependencyObject d, ProgressVisualState v)
        => d.SetValue(ProgressStateProperty, v);

    // ---------------------------------------------------------- Drop-down button

    /// <summary>The menu a <see cref="ButtonBase"/> opens.</summary>
    public static readonly DependencyProperty DropDownProperty =
        DependencyProperty.RegisterAttached("DropDown", typeof(ContextMenu), typeof(Ui),
            new FrameworkPropertyMetadata(null, OnDropDownChanged));

    public static ContextMenu? GetDropDown(DependencyObject d) => (ContextMenu?)d.GetValue(DropDownProperty);
    public static void SetDropDown(DependencyObject d, ContextMenu? v) => d.SetValue(DropDownProperty, v);

    // ---------------------------------------------------------- Column header

    public static readonly DependencyProperty ColumnKeyProperty =
        DependencyProperty.RegisterAttached(
            "ColumnKey", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));

    public static string? GetColumnKey(DependencyObject d)
        => (string?)d.GetValue(ColumnKeyProperty);

    public static void SetColumnKey(DependencyObject d, string? v)
        => d.SetValue(ColumnKeyProperty, v);

    public static readonly DependencyProperty IsNumericProperty =
        DependencyProperty.RegisterAttached(
            "IsNumeric", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false));

    public static bool GetIsNumeric(DependencyObject d)
        => (bool)d.GetValue(IsNumericProperty);

    public static void SetIsNumeric(DependencyObject d, bool v)
        => d.SetValue(IsNumericProperty, v);

    public static readonly DependencyProperty SortDirectionProperty =
        DependencyProperty.RegisterAttached(
            "SortDirection", typeof(ListSortDirection?), typeof(Ui), new FrameworkPropertyMetadata(null));

    public static ListSortDirection? GetSortDirection(DependencyObject d)
        => (ListSortDirection?)d.GetValue(SortDirectionProperty);

    public static void SetSortDirection(DependencyObject d, ListSortDirection? v)
        => d.SetValue(SortDirectionProperty, v);

    private static void OnDropDownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only ButtonBase targets get behaviour; on any other element the menu is stored and
        // ignored.
        if (d is not ButtonBase button) return;

        // Both handlers are removed before the new value is looked at, so swapping menus never
        // double-subscribes and setting null just unhooks the button.
        button.Click -= OnDropDownClick;
        button.PreviewKeyDown -= OnDropDownKey;

        if (e.NewValue is ContextMenu menu)
        {
            button.Click += OnDropDownClick;
            button.PreviewKeyDown += OnDropDownKey;

            // Setting placement here lets the menu be positioned correctly even if opened by other
            // code before the first click.
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
        }
    }

    /// <summary>
    /// The cast holds because this handler is attached only to ButtonBase instances.
    /// </summary>
    private static void OnDropDownClick(object sender, RoutedEventArgs e)
        => OpenDropDown((ButtonBase)sender);

    private static void OnDropDownKey(object sender, KeyEventArgs e)
    {
        // With Alt held WPF reports the key as Key.System and puts the real key in SystemKey,
        // which is why Alt+Down is read from SystemKey.
        bool open = e.Key == Key.F4
                    || (e.SystemKey == Key.Down && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt));
        if (!open) return;

        OpenDropDown((ButtonBase)sender);
        // Handling the key stops F4 or Alt+Down from also reaching the button or its parents.
        e.Handled = true;
    }

    /// <summary>
    /// Open the button's menu below it, in the button's direction.
    /// </summary>
    public static void OpenDropDown(ButtonBase button)
    {
        // A button with no menu attached does nothing when asked to open.
        ContextMenu? menu = GetDropDown(button);
        if (menu is null) return;

        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        // Direction is copied on every open, so a button inside right-to-left content opens a
        // right-to-left menu.
        menu.FlowDirection = button.FlowDirection;

        // a menu without its own data context takes the button's
        if (menu.DataContext is null)
            menu.DataContext = button.DataContext;

        // Setting IsOpen shows the popup at the placement set just above.
        menu.IsOpen = true;
    }

    // ---------------------------------------------------------- Clear command

    private static void OnCanClear(object sender, CanExecuteRoutedEventArgs e)
    {
        // Read-only, disabled or empty boxes report false, so anything bound to the command greys
        // out; a PasswordBox is tested by SecurePassword length.
        if (sender is TextBox box)
            e.CanExecute = !box.IsReadOnly && box.IsEnabled && box.Text.Length > 0;
        else if (sender is PasswordBox pass)
            e.CanExecute = pass.IsEnabled && pass.SecurePassword.Length > 0;
        else e.CanExecute = false;

        // Marking the query handled ends the routing at this box.
        e.Handled = true;
    }

    private static void OnClear(object sender, ExecutedRoutedEventArgs e)
    {
        // Focus goes back to the box after clearing, so typing can resume at once.
        if (sender is TextBox box) { box.Clear(); box.Focus(); }
        else if (sender is PasswordBox pass) { pass.Clear(); pass.Focus(); }
        e.Handled = true;
    }

    /// <summary>
    /// Class handlers and class command bindings apply to every instance of the given type,
    /// including boxes created before this ran.
    /// </summary>
    static Ui()
    {
        // registered per class so every box answers the command, whatever its template
        CommandManager.RegisterClassCommandBinding(typeof(TextBox),
            new CommandBinding(ClearCommand, OnClear, OnCanClear));
        // Password boxes get the same Execute and CanExecute handlers as text boxes.
        CommandManager.RegisterClassCommandBinding(typeof(PasswordBox),
            new CommandBinding(ClearCommand, OnClear, OnCanClear));

        // IsEmpty follows every change of the password
        EventManager.RegisterClassHandler(typeof(PasswordBox), PasswordBox.PasswordChangedEvent,
            new RoutedEventHandler((s, _) =>
                ((DependencyObject)s).SetValue(IsEmptyPropertyKey, ((PasswordBox)s).SecurePassword.Length == 0)));

        // a selected tab is scrolled into view
        EventManager.RegisterClassHandler(typeof(TabItem), Selector.SelectedEvent,
            new RoutedEventHandler((s, _) => ((TabItem)s).BringIntoView()));
    }
}

#region Caption buttons

/// <summary>
/// Restore and Maximize are separate values, so a caption button can show whichever matches the
/// window state.
/// </summary>
public enum CaptionButtonKind { Minimize, Maximize, Restore, Close }

#endregion

#region Shared status system

/// <summary>
/// Informational is first and so is the value of an unset severity.
/// </summary>
public enum InfoBarSeverity { Informational, Success, Warning, Error }
public enum InfoBarActionPlacement { Trailing, Bottom }

/// <summary>
/// Default and Lime are aliases with the same values as Normal and Active, so a switch cannot hold
/// separate cases for them.
/// </summary>
public enum LogoVariant { Normal, Active, Glyph, Default = Normal, Lime = Active }

#endregion

#region Category icons

/// <summary>
/// Values run in declaration order from All as zero, so reordering the names changes their numbers.
/// </summary>
public enum CategoryIconKind
{
    All, General, Compressed, Documents, Music, Programs, Video,
    Unfinished, Finished,
    QueuesRoot, MainQueue, SyncQueue, CustomQueue, Grabber, Custom
}

#endregion

#region File kinds

/// <summary>
/// Generic is zero and is what an unset file kind holds.
/// </summary>
public enum FileKind { Generic, Video, Audio, Archive, Document, Program, Image }

#endregion
