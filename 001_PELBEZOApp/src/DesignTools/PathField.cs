using System.Collections;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration.Ui;

/// <summary>
/// Shows a file path through the <see cref="TrimmedPathText"/> in its template, which keeps
/// the file name visible. The tooltip opens only when something was cut off, and Copy puts
/// the full path on the clipboard.
/// </summary>
internal sealed partial class PathField : Control
{
    public static readonly DependencyProperty PathProperty =
        DependencyProperty.Register(
            nameof(Path), typeof(string), typeof(PathField),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>The full path this represents.</summary>
    public string Path
    {
        get => (string)GetValue(PathProperty);
        set => SetValue(PathProperty, value);
    }

    /// <summary>Whether the path currently shown had to give something up.</summary>
    public bool IsTrimmed =>
        GetTemplateChild("PART_Text") is TrimmedPathText text && text.IsTrimmed;

    /// <summary>The text actually placed into the control.</summary>
    internal string? DisplayText => (GetTemplateChild("PART_Text") as TrimmedPathText)?.DisplayText;

    public PathField()
    {
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,
            (_, _) => Copy(),
            (_, e) => e.CanExecute = !string.IsNullOrEmpty(Path)));

        // Only worth showing when something was actually cut off.
        ToolTipOpening += (_, e) =>
        {
            if (!IsTrimmed)
                e.Handled = true;
        };
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);

        // A click anywhere on the control focuses it.
        if (Focusable && !IsKeyboardFocusWithin)
            Focus();
    }

    private void Copy()
    {
        try
        {
            Clipboard.SetText(Path);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            // The clipboard is busy — another program has it open at this instant.
            Log.Warn("Copying the path failed", ex);
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new PathFieldPeer(this);

    /// <summary>Exposes the control to automation as a read-only edit holding the full path.</summary>
    private sealed partial class PathFieldPeer : FrameworkElementAutomationPeer, IValueProvider
    {
        private PathField _owner;

        public PathFieldPeer(PathField owner) : base(owner) => _owner = owner;

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Edit;

        protected override string GetClassNameCore() => nameof(PathField);

        public override object? GetPattern(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Value ? this : base.GetPattern(patternInterface);

        public bool IsReadOnly => true;

        public string Value => _owner.Path ?? string.Empty;

        public void SetValue(string value) =>
            throw new ElementNotEnabledException();
    }
}

/// <summary>
/// Renders a path with its beginning and its file name, trimming its middle folders first.
/// The trimmed middle is shown as an ellipsis.
/// </summary>
internal sealed class TrimmedPathText : FrameworkElement
{
    /// <summary>Stands in for the trimmed middle.</summary>
    public const string Ellipsis = "…";

    public static readonly DependencyProperty PathProperty =
        DependencyProperty.Register(
            nameof(Path), typeof(string), typeof(TrimmedPathText),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure));

    private readonly TextBlock _text = new() { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };

    /// <summary>The path to show; may be wider than the space there is for it.</summary>
    public string Path
    {
        get => (string)GetValue(PathProperty);
        set => SetValue(PathProperty, value);
    }

    /// <summary>The text actually laid out.</summary>
    public string DisplayText => _text.Text;

    /// <summary>Whether anything of the path was given up to fit.</summary>
    public bool IsTrimmed { get; private set; }

    public TrimmedPathText()
    {
        AddVisualChild(_text);
        AddLogicalChild(_text);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
    {
        if (index != 0)
            throw new ArgumentOutOfRangeException(nameof(index));
        return _text;
    }

    protected override IEnumerator LogicalChildren => new[] { _text }.GetEnumerator();

    protected override Size MeasureOverride(Size availableSize)
    {
        var path = Path ?? string.Empty;
        var chosen = path;

        if (!double.IsInfinity(availableSize.Width))
        {
            foreach (var candidate in Candidates(path))
            {
                chosen = candidate;
                _text.Text = candidate;
                _text.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                if (_text.DesiredSize.Width <= availableSize.Width + 0.5)
                    break;
            }
        }

        _text.Text = chosen;
        _text.Measure(new Size(double.PositiveInfinity, availableSize.Height));
        IsTrimmed = chosen != path || _text.DesiredSize.Width > availableSize.Width + 0.5;

        // Measured once more within the space there is.
        _text.Measure(availableSize);
        return _text.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _text.Arrange(new Rect(finalSize));
        return finalSize;
    }

    /// <summary>
    /// Ever shorter versions of <paramref name="path"/>: the whole path, then fewer and fewer
    /// folders kept between the root and the file name with an ellipsis for the rest, and last
    /// only the file name after an ellipsis. Whatever still does not fit is cut by the text
    /// block's own ellipsis.
    /// </summary>
    internal static IEnumerable<string> Candidates(string path)
    {
        yield return path;
        if (string.IsNullOrEmpty(path))
            yield break;

        string root;
        try
        {
            root = System.IO.Path.GetPathRoot(path) ?? string.Empty;
        }
        catch (ArgumentException)
        {
            root = string.Empty;
        }

        var folders = path[root.Length..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        if (folders.Length < 2)
            yield break;

        var file = folders[^1];
        var dirs = folders[..^1];
        for (var kept = dirs.Length - 1; kept >= 0; kept--)
        {
            // Whole folders only, split between the start and the end of the path.
            var tail = kept == 0 ? 0 : Math.Max(1, kept / 2);
            var head = kept - tail;

            var text = new StringBuilder(root);
            if (root.Length > 0 && root[^1] is not ('/' or '\\'))
                text.Append('\\');
            foreach (var folder in dirs[..head])
                text.Append(folder).Append('\\');
            text.Append(Ellipsis).Append('\\');
            foreach (var folder in dirs[^tail..])
                text.Append(folder).Append('\\');
            text.Append(file);

            yield return text.ToString();
        }

        yield return Ellipsis + '\\' + file;
    }
}
