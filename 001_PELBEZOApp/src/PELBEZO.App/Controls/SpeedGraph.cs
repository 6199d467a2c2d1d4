using System.Windows;
using System.Windows.Media;

namespace Pelbezo.App.Controls;

/// <summary>
/// An area graph of a <see cref="SpeedHistory"/>: the newest sample at the right edge, scaled to the highest
/// sample shown, redrawn whenever the history changes.
/// </summary>
public sealed class SpeedGraph : FrameworkElement
{
    public static readonly DependencyProperty HistoryProperty = DependencyProperty.Register(
        nameof(History), typeof(SpeedHistory), typeof(SpeedGraph),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnHistoryChanged));

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(SpeedGraph),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(SpeedGraph),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    static SpeedGraph()
    {
        HeightProperty.OverrideMetadata(typeof(SpeedGraph), new FrameworkPropertyMetadata(48d));
    }

    public SpeedGraph()
    {
        SetResourceReference(StrokeProperty, "Accent");
        SetResourceReference(FillProperty, "Accent.Soft");
        // Listening only while shown keeps a closed window from being held alive by a long-lived history.
        Loaded += (_, _) => Listen(History, true);
        Unloaded += (_, _) => Listen(History, false);
    }

    public SpeedHistory? History
    {
        get => (SpeedHistory?)GetValue(HistoryProperty);
        set => SetValue(HistoryProperty, value);
    }

    public Brush? Stroke
    {
        get => (Brush?)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    private static void OnHistoryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var graph = (SpeedGraph)d;
        if (!graph.IsLoaded)
            return;
        graph.Listen(e.OldValue as SpeedHistory, false);
        graph.Listen(e.NewValue as SpeedHistory, true);
    }

    private void Listen(SpeedHistory? history, bool on)
    {
        if (history is null)
            return;
        history.Changed -= OnSamplesChanged;
        if (on)
            history.Changed += OnSamplesChanged;
    }

    private void OnSamplesChanged(object? sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess())
            InvalidateVisual();
        else
            Dispatcher.BeginInvoke(InvalidateVisual);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var history = History;
        var width = RenderSize.Width;
        var height = RenderSize.Height;
        if (history is null || width <= 0 || height <= 0)
            return;
        var samples = history.ToArray();
        if (samples.Length < 2)
            return;
        var max = samples.Max();
        if (max <= 0)
            max = 1;
        // The x step is set by the capacity, so a history that is still filling grows in from the right.
        var step = width / Math.Max(1, history.Capacity - 1);
        var x0 = width - step * (samples.Length - 1);
        var line = new StreamGeometry();
        var area = new StreamGeometry();
        using (var l = line.Open())
        using (var a = area.Open())
        {
            var first = new Point(x0, Y(samples[0]));
            l.BeginFigure(first, false, false);
            a.BeginFigure(new Point(x0, height), true, true);
            a.LineTo(first, false, false);
            for (var i = 1; i < samples.Length; i++)
            {
                var p = new Point(x0 + i * step, Y(samples[i]));
                l.LineTo(p, true, true);
                a.LineTo(p, false, false);
            }
            a.LineTo(new Point(width, height), false, false);
        }
        line.Freeze();
        area.Freeze();
        if (Fill is { } fill)
            dc.DrawGeometry(fill, null, area);
        if (Stroke is { } stroke)
        {
            var pen = new Pen(stroke, 1.5) { LineJoin = PenLineJoin.Round };
            pen.Freeze();
            dc.DrawGeometry(null, pen, line);
        }

        // A 1.5 px pen at the very top would be cut in half, so the peak sits just below the edge.
        double Y(double value) => 1 + (height - 2) * (1 - value / max);
    }
}
