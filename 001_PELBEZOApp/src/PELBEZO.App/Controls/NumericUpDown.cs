/*
 * A WPF spinner control that holds a double Value kept inside Minimum..Maximum and shows it in a
 * templated text box. Input from the up and down buttons, arrow and page keys, the mouse wheel and
 * typed text all ends as an assignment to Value. Typed text passes through ParseText and rounding
 * in Commit first. Coercion clamps every assignment to the range, and range changes re-run that
 * coercion. Each effective change resyncs the text and raises the bubbling ValueChanged event, and
 * a nested automation peer reports value and range to UI Automation.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Pelbezo.App.Controls;

/// <summary>
/// A numeric box: keyboard Up/Down arrows step by <see cref="Increment"/>,
/// typed text is committed on Enter or focus loss, mouse wheel steps when the control has
/// keyboard focus. Exposes UIA <see cref="IRangeValueProvider"/> so screen readers see a
/// spinner with its current value and range.
/// </summary>
[TemplatePart(Name = PartText, Type = typeof(TextBox))]
[TemplatePart(Name = PartUp, Type = typeof(ButtonBase))]
[TemplatePart(Name = PartDown, Type = typeof(ButtonBase))]
public sealed class NumericUpDown : Control
{
    private const string PartText = "PART_Text";
    private const string PartUp = "PART_Up";
    private const string PartDown = "PART_Down";

    /// <summary>
    /// Every assignment runs through CoerceValue first, and OnValueChanged fires only when the
    /// coerced result differs from the stored one; for example, with range 0..100, setting 150
    /// stores 100.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(NumericUpDown),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

    /// <summary>
    /// Changing either bound re-coerces Value through OnRangeChanged. The bounds themselves are not
    /// checked against each other.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(double), typeof(NumericUpDown),
        new PropertyMetadata(0d, OnRangeChanged));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(NumericUpDown),
        new PropertyMetadata(100d, OnRangeChanged));

    /// <summary>
    /// Increment is not validated: zero makes steps do nothing, and a negative value makes StepUp
    /// decrease Value.
    /// </summary>
    public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
        nameof(Increment), typeof(double), typeof(NumericUpDown),
        new PropertyMetadata(1d));

    /// <summary>
    /// A change here only reformats the text; Value is not re-rounded until the next step or
    /// commit. Values outside 0..6 are clamped wherever they are used.
    /// </summary>
    public static readonly DependencyProperty DecimalPlacesProperty = DependencyProperty.Register(
        nameof(DecimalPlaces), typeof(int), typeof(NumericUpDown),
        new PropertyMetadata(0, (d, _) => ((NumericUpDown)d).SyncText()));

    public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(
        nameof(Unit), typeof(string), typeof(NumericUpDown), new PropertyMetadata(null));

    public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(ValueChanged), RoutingStrategy.Bubble,
        typeof(RoutedPropertyChangedEventHandler<double>), typeof(NumericUpDown));

    public NumericUpDown()
    {
        // Binds Style to the resource keyed by this type, so a style defined for NumericUpDown in
        // resources is applied.
        SetResourceReference(StyleProperty, typeof(NumericUpDown));
    }

    static NumericUpDown()
    {
        // Focusable false: the control is a container; Tab focus flows to the inner textbox
        // and the buttons. Arrow keys are handled while the textbox has focus (OnTextKeyDown).
        UIElement.FocusableProperty.OverrideMetadata(
            typeof(NumericUpDown), new FrameworkPropertyMetadata(false));
        // With Local mode, the TabIndex values of the inner text box and buttons are ordered
        // within this control rather than across the whole window.
        KeyboardNavigation.TabNavigationProperty.OverrideMetadata(
            typeof(NumericUpDown), new FrameworkPropertyMetadata(KeyboardNavigationMode.Local));
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double Increment
    {
        get => (double)GetValue(IncrementProperty);
        set => SetValue(IncrementProperty, value);
    }

    public int DecimalPlaces
    {
        get => (int)GetValue(DecimalPlacesProperty);
        set => SetValue(DecimalPlacesProperty, value);
    }

    public string? Unit
    {
        get => (string?)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    /// <summary>Fired after every committed value change.</summary>
    public event RoutedPropertyChangedEventHandler<double> ValueChanged
    {
        add => AddHandler(ValueChangedEvent, value);
        remove => RemoveHandler(ValueChangedEvent, value);
    }

    /// <summary>Format a value as the control displays it.</summary>
    public string FormatValue(double v) =>
        v.ToString("F" + Math.Clamp(DecimalPlaces, 0, 6).ToString(), CultureInfo.InvariantCulture);

    /// <summary>Parse typed text. Accepts a decimal comma and surrounding whitespace.</summary>
    public static double? ParseText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Turning commas into periods makes "1,5" read as 1.5. Text with thousands separators such
        // as "1,000.5" becomes "1.000.5" and fails to parse.
        var normalized = text.Trim().Replace(',', '.');
        // The invariant culture parses "Infinity", "NaN" and overflowing input such as "1e400" to
        // non-finite values, so those are rejected here along with unparsable text.
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
               && !double.IsNaN(v) && !double.IsInfinity(v)
            ? v
            : null;
    }

    /// <summary>
    /// Rounding to the displayed precision keeps repeated additions from drifting, e.g. 0.1 + 0.2
    /// with one decimal place gives 0.3. Coercion then holds the result at Maximum.
    /// </summary>
    public void StepUp() => Value = Math.Round(Value + Increment, Math.Clamp(DecimalPlaces, 0, 6));

    public void StepDown() => Value = Math.Round(Value - Increment, Math.Clamp(DecimalPlaces, 0, 6));

    /// <summary>Focus the text box and select all.</summary>
    public bool FocusText()
    {
        // Applying the template first ensures _text exists even before layout. The method returns
        // false when the template has no text part or focus is refused.
        ApplyTemplate();
        if (_text != null && _text.Focus())
        {
            _text.SelectAll();
            return true;
        }

        return false;
    }

    /// <summary>Re-read the typed text and commit it (Enter-equivalent).</summary>
    public void CommitText() => Commit();

    private TextBox? _text;
    private ButtonBase? _up;
    private ButtonBase? _down;

    public override void OnApplyTemplate()
    {
        // Handlers are detached from the previous template's parts so a re-templated control
        // doesn't stay wired to the old ones.
        if (_text != null)
        {
            _text.LostKeyboardFocus -= OnTextLostFocus;
            _text.PreviewKeyDown -= OnTextKeyDown;
            _text.PreviewMouseWheel -= OnTextWheel;
        }

        if (_up != null)
        {
            _up.Click -= OnUp;
        }

        if (_down != null)
        {
            _down.Click -= OnDown;
        }

        base.OnApplyTemplate();
        // Each part is optional; a missing or mistyped part yields null and that input path stays
        // inactive.
        _text = GetTemplateChild(PartText) as TextBox;
        _up = GetTemplateChild(PartUp) as ButtonBase;
        _down = GetTemplateChild(PartDown) as ButtonBase;

        if (_text != null)
        {
            _text.LostKeyboardFocus += OnTextLostFocus;
            _text.PreviewKeyDown += OnTextKeyDown;
            _text.PreviewMouseWheel += OnTextWheel;
        }

        if (_up != null)
        {
            _up.Click += OnUp;
        }

        if (_down != null)
        {
            _down.Click += OnDown;
        }

        SyncText();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new NumericUpDownAutomationPeer(this);

    private void OnUp(object sender, RoutedEventArgs e) => StepUp();

    private void OnDown(object sender, RoutedEventArgs e) => StepDown();

    /// <summary>
    /// Preview (tunneling) lets these keys be seen before the TextBox moves its caret. Step keys
    /// commit first, so typing 7 and pressing Up with Increment 1 gives 8 rather than stepping the
    /// old value.
    /// </summary>
    private void OnTextKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                Commit();
                StepUp();
                e.Handled = true;
                break;
            case Key.Down:
                Commit();
                StepDown();
                e.Handled = true;
                break;
            case Key.PageUp:
                Commit();
                // Page keys move ten increments without the rounding StepUp applies; coercion
                // still clamps.
                Value += Increment * 10;
                e.Handled = true;
                break;
            case Key.PageDown:
                Commit();
                Value -= Increment * 10;
                e.Handled = true;
                break;
            // Enter is not marked handled, so the key continues routing after the commit.
            case Key.Enter:
                Commit();
                _text?.SelectAll();
                break;
            case Key.Escape:
                // Escape discards typed text by rewriting it from the current Value.
                SyncText(); // revert typed text
                _text?.SelectAll();
                break;
        }
    }

    private void OnTextWheel(object sender, MouseWheelEventArgs e)
    {
        if (_text is not { IsKeyboardFocusWithin: true })
        {
            return; // without focus the wheel scrolls the surrounding layout
        }

        Commit();
        // Each wheel event moves one step whatever the delta size, and zero counts as down.
        if (e.Delta > 0)
        {
            StepUp();
        }
        else
        {
            StepDown();
        }

        e.Handled = true;
    }

    private void OnTextLostFocus(object sender, KeyboardFocusChangedEventArgs e) => Commit();

    /// <summary>
    /// Empty or unparsable text leaves Value untouched and SyncText restores it, so "abc" reverts.
    /// Parsed input is rounded and then coerced, e.g. 250 with Maximum 100 becomes 100.
    /// </summary>
    private void Commit()
    {
        if (_text == null)
        {
            return;
        }

        var parsed = ParseText(_text.Text);
        if (parsed is { } v)
        {
            Value = Math.Round(v, Math.Clamp(DecimalPlaces, 0, 6));
        }

        // This runs unconditionally because OnValueChanged won't fire when the value is unchanged;
        // typing "5.0" with Value 5 and no decimals still redisplays "5".
        SyncText(); // normalize displayed text
    }

    private void SyncText()
    {
        if (_text == null)
        {
            return;
        }

        var formatted = FormatValue(Value);
        // Skipping an identical assignment avoids resetting the text box's caret and selection.
        if (_text.Text != formatted)
        {
            _text.Text = formatted;
        }
    }

    private static object CoerceValue(DependencyObject d, object baseValue)
    {
        var n = (NumericUpDown)d;
        var v = (double)baseValue;
        // NaN or infinity falls back to Minimum.
        if (double.IsNaN(v) || double.IsInfinity(v))
        {
            v = n.Minimum;
        }

        // Using Math.Max as the upper bound avoids the exception Math.Clamp throws when min
        // exceeds max; with Minimum 10 and Maximum 5 the value pins to 10.
        return Math.Clamp(v, n.Minimum, Math.Max(n.Minimum, n.Maximum));
    }

    private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.CoerceValue(ValueProperty);
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var n = (NumericUpDown)d;
        n.SyncText();
        // Old and new values are the coerced ones, raised on this control and bubbling to
        // ancestors.
        n.RaiseEvent(new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue, ValueChangedEvent));
    }

    /// <summary>
    /// UIA <see cref="IRangeValueProvider"/> so assistive technology sees the control
    /// as a spinner with value, range and step sizes.
    /// </summary>
    private sealed class NumericUpDownAutomationPeer : FrameworkElementAutomationPeer, IRangeValueProvider
    {
        /// <summary>
        /// Reports the owning control's state on demand and forwards automation writes to it.
        /// </summary>
        public NumericUpDownAutomationPeer(NumericUpDown owner) : base(owner)
        {
        }

        private NumericUpDown UpDown => (NumericUpDown)Owner;

        protected override string GetClassNameCore() => "NumericUpDown";

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Spinner;

        /// <summary>
        /// Returning itself for RangeValue exposes the members below as that pattern.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.RangeValue ? this : base.GetPattern(patternInterface);

        public double Value => UpDown.Value;

        /// <summary>
        /// Read-only status follows IsEnabled only.
        /// </summary>
        public bool IsReadOnly => !UpDown.IsEnabled;

        public double Maximum => UpDown.Maximum;

        public double Minimum => UpDown.Minimum;

        /// <summary>
        /// Matches the ten increments of PageUp and PageDown.
        /// </summary>
        public double LargeChange => UpDown.Increment * 10;

        public double SmallChange => UpDown.Increment;

        /// <summary>
        /// The write goes through Value's coercion, so out-of-range requests are clamped rather
        /// than rejected.
        /// </summary>
        public void SetValue(double value) => UpDown.Value = value;
    }
}
