/*
 * Fills the controls gallery page with fixed sample data once the XAML has loaded: segment bars in
 * several progress states, a 60-point speed graph, and the first rows of the populated design view
 * model.
 */
using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.Controls;
using Pelbezo.App.ViewModels.Design;
using Pelbezo.Core.Models;

namespace Pelbezo.App.DesignTools.Pages;

public partial class ControlsGallery
{
    public ControlsGallery()
    {
        InitializeComponent();
        SegActive.TotalBytes = 6_345_887_744;
        // All four sized bars share one total, so they differ only in the other arguments passed
        // to BuildSegments. The done bar passes 1.0 and 0 to show a finished transfer.
        SegActive.Segments = SampleDownloads.BuildSegments(6_345_887_744, 0.784, 8, 6, seed: 1);
        SegEarly.TotalBytes = 6_345_887_744;
        SegEarly.Segments = SampleDownloads.BuildSegments(6_345_887_744, 0.18, 32, 32, seed: 5);
        SegDense.TotalBytes = 6_345_887_744;
        SegDense.Segments = SampleDownloads.BuildSegments(6_345_887_744, 0.55, 2400, 24, seed: 9);
        SegDone.TotalBytes = 6_345_887_744;
        SegDone.Segments = SampleDownloads.BuildSegments(6_345_887_744, 1.0, 8, 0, seed: 3);
        SegUnknown.TotalBytes = -1;                  // unknown size
        SegUnknown.Segments = [new SegmentSnapshot(0, -1, 12_000_000, true, 1_000_000)];
        var history = new Controls.SpeedHistory(60);
        var rng = new Random(11);
        double speed = 9_000_000;
        for (var i = 0; i < 60; i++)
        {
            // Each step adds between -1.35 MB/s and +1.65 MB/s, so the walk drifts slightly
            // upward. It is clamped to 2–26 MB/s, and seed 11 redraws the same curve every time.
            speed = Math.Clamp(speed + (rng.NextDouble() - 0.45) * 3_000_000, 2_000_000, 26_000_000);
            history.Add(speed);
        }
        Graph.History = history;
        var rows = DesignMainViewModel.CreatePopulated().Rows;
        // Selecting index 1 shows the selected-row style next to unselected rows.
        SampleList.ItemsSource = rows.Take(5).ToArray();
        SampleList.SelectedIndex = 1;
    }
}
