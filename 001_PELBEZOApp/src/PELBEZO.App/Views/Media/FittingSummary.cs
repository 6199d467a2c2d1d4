using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.ViewModels.Media;

namespace Pelbezo.App.Views.Media;

/// <summary>
/// A summary line fitted to the width it is given: parts are dropped, lowest priority first,
/// until the rest fits, and the full line is shown as the tooltip when anything was dropped.
/// </summary>
/// <remarks>
/// It fits by MEASURING rather than estimating — the text is measured unbounded and the
/// parts drop one at a time until it fits the granted width.
/// </remarks>
public sealed class FittingSummary : Decorator
{
    public IEnumerable Parts
    {
        get => (IEnumerable)GetValue(PartsProperty);
        set => SetValue(PartsProperty, value);
    }

    public static readonly DependencyProperty PartsProperty = DependencyProperty.Register(
        nameof(Parts), typeof(IEnumerable), typeof(FittingSummary),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>The line as it was actually shown.</summary>
    internal string ShownText { get; private set; } = "";

    private const string Separator = " · ";

    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is not TextBlock text)
            return base.MeasureOverride(constraint);

        // Items that aren't SummaryPart, and parts with blank text, never take part in fitting.
        var parts = Parts?.OfType<SummaryPart>()
            .Where(p => !string.IsNullOrWhiteSpace(p.Text)).ToList() ?? [];

        // The whole line as asked for — kept for the tooltip when parts are dropped.
        var full = string.Join(Separator, parts.Select(p => p.Text));

        // Each pass drops the lowest-priority part still standing (the later one on a tie).
        var shown = new List<SummaryPart>(parts);
        // At least one part always stays, even when it alone is too wide. No parts give an empty
        // line and no tooltip. With priorities 2, 1, 1, the third part goes first and then the
        // second.
        while (shown.Count > 1 && !Fits(text, string.Join(Separator, shown.Select(p => p.Text)), constraint))
            shown.RemoveAt(shown.Select((p, i) => (p, i)).OrderBy(x => x.p.Priority)
                .ThenByDescending(x => x.i).First().i);

        var line = string.Join(Separator, shown.Select(p => p.Text));
        SetText(text, line);
        // Dropping parts only ever shortens the line, so a shorter line means something was
        // dropped. An equal length clears the tooltip.
        ToolTip = line.Length < full.Length ? full : null;
        ShownText = line;

        // Fits left the child measured at infinite width, so measuring again here makes its
        // desired size respect the granted constraint.
        text.Measure(constraint);
        return text.DesiredSize;
    }

    /// <summary>Whether the candidate line fits the width this element was granted. The
    /// height is ignored — the element is one line tall in every place it's used.</summary>
    private static bool Fits(TextBlock text, string candidate, Size constraint)
    {
        // An unbounded width fits anything.
        if (double.IsPositiveInfinity(constraint.Width)) return true;

        SetText(text, candidate);
        text.Measure(new Size(double.PositiveInfinity, constraint.Height));
        // A hair of slack for rounding in the measured width.
        return text.DesiredSize.Width <= constraint.Width + 0.01;
    }

    /// <summary>Sets only on a real change, and switches the flow direction when the text
    /// contains right-to-left characters.</summary>
    private static void SetText(TextBlock text, string value)
    {
        // Setting Text only on a change keeps the fitting loop from invalidating the TextBlock on
        // every pass.
        if (!string.Equals(text.Text, value, StringComparison.Ordinal))
            text.Text = value;
        // A single right-to-left character anywhere turns the whole line right-to-left.
        var flow = HasRightToLeft(value) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        if (text.FlowDirection != flow) text.FlowDirection = flow;
    }

    private static bool HasRightToLeft(string text)
    {
        foreach (var c in text)
            if (c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF')
                return true;
        return false;
    }
}
