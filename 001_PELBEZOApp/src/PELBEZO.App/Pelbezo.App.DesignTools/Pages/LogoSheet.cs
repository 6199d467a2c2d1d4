/*
 * Builds a scrolling review page of the logo mark: app-icon rows on two backgrounds, tray strips
 * on two taskbar colours, and exported installer bitmaps beside small and extension-size marks.
 * The constructor gets an empty panel from SheetBuilder.Page, appends each section top to bottom,
 * and only at the end sets the returned scroll viewer as Content. Row and TrayStrip each build one
 * swatch of LogoMark instances, and Bitmap frames an ImageSource from BrandExporter; none of them
 * keep state between calls.
 */
using Pelbezo.App.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pelbezo.App.DesignTools.Pages;

/// <summary>The PELBEZO mark in every role, size and background it is reviewed on.</summary>
public sealed class LogoSheet : UserControl
{
    /// <summary>
    /// Sizes for each app-icon row, smallest first so a row grows left to right; Row makes one
    /// bottom-aligned cell per entry.
    /// </summary>
    private static readonly double[] Sizes = [16, 20, 24, 32, 40, 48, 64, 96, 128, 192];

    public LogoSheet()
    {
        // Page hands back the inner panel through out; everything below is added to that panel,
        // while page itself is what becomes Content at the end.
        var page = SheetBuilder.Page(out var panel);

        panel.Children.Add(SheetBuilder.Title("PELBEZO mark"));
        panel.Children.Add(SheetBuilder.Subtitle("An upright bulbul (بلبل) whose tail becomes the download arrow, on an Accent-blue tile. Below 30 device pixels hand-hinted 16, 20 and 24 px frames are drawn on whole pixels."));

        panel.Children.Add(SheetBuilder.Section("App icon sizes"));
        panel.Children.Add(Row(new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF)), LogoVariant.Normal));
        // Empty fixed-height borders act as spacers between stacked swatches, and fixed-width ones
        // do the same inside horizontal rows.
        panel.Children.Add(new Border { Height = 10 });
        panel.Children.Add(Row(new SolidColorBrush(Color.FromRgb(0x1B, 0x1E, 0x24)), LogoVariant.Normal));

        panel.Children.Add(SheetBuilder.Section("Notification area · idle and downloading"));
        var tray = new StackPanel { Orientation = Orientation.Horizontal };
        tray.Children.Add(TrayStrip(Color.FromRgb(0xEE, 0xEE, 0xEE)));
        tray.Children.Add(new Border { Width = 16 });
        tray.Children.Add(TrayStrip(Color.FromRgb(0x20, 0x20, 0x20)));
        panel.Children.Add(tray);

        panel.Children.Add(SheetBuilder.Section("Installer (Inno Setup 7) · light and dynamic dark · browser extension"));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // Both wizard bitmaps are rendered at 202 by 386 and shown in a box of that same size,
        // differing only in the flag passed to the exporter.
        row.Children.Add(Bitmap(BrandExporter.RenderWizardImage(202, 386, false), 202, 386));
        row.Children.Add(new Border { Width = 12 });
        row.Children.Add(Bitmap(BrandExporter.RenderWizardImage(202, 386, true), 202, 386));
        row.Children.Add(new Border { Width = 24 });

        var small = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        small.Children.Add(SheetBuilder.Swatch(Brushes.White, new LogoMark { Size = 50 }, padding: 4));
        small.Children.Add(SheetBuilder.Caption("WizardSmallImage"));
        small.Children.Add(new Border { Height = 18 });

        var extension = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var size in (double[])[16, 32, 48, 128])
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Bottom };
            // The 128 entry is drawn as a 96 mark with 16 on every side, so its cell still takes
            // 16 + 96 + 16 = 128 across and down; other sizes use their own value and no margin.
            cell.Children.Add(new LogoMark { Size = size == 128 ? 96 : size, Margin = new Thickness(size == 128 ? 16 : 0) });
            cell.Children.Add(SheetBuilder.Caption($"{size:0}"));
            extension.Children.Add(cell);
        }
        small.Children.Add(extension);
        small.Children.Add(SheetBuilder.Caption("Extension icons"));
        row.Children.Add(small);
        panel.Children.Add(row);

        Content = page;
    }

    /// <summary>One row of sizes produced by the same control the product renders.</summary>
    private static UIElement Row(Brush background, LogoVariant variant)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var size in Sizes)
        {
            var cell = new StackPanel
            {
                Margin = new Thickness(0, 0, 18, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            cell.Children.Add(new LogoMark { Size = size, Variant = variant });
            var label = SheetBuilder.Caption($"{size:0}");
            // Caption colour is chosen by the red channel of a solid background: white (R 0xFF)
            // gets DimGray, the 0x1B row gets Gray, and a non-solid brush fails the pattern and
            // gets DimGray.
            label.Foreground = background is SolidColorBrush solid && solid.Color.R < 0x80
                ? Brushes.Gray : Brushes.DimGray;
            cell.Children.Add(label);
            row.Children.Add(cell);
        }
        return SheetBuilder.Swatch(background, row, padding: 18);
    }

    private static UIElement TrayStrip(Color taskbar)
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        // Eight marks per strip: Normal at 16, 20, 24 and 32, then Active at the same sizes,
        // centred vertically so the different heights share a middle line.
        foreach (var variant in (LogoVariant[])[LogoVariant.Normal, LogoVariant.Active])
            foreach (var size in (double[])[16, 20, 24, 32])
                strip.Children.Add(new LogoMark
                {
                    Size = size,
                    Variant = variant,
                    Margin = new Thickness(0, 0, 14, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });

        return SheetBuilder.Swatch(new SolidColorBrush(taskbar), strip, padding: 12);
    }

    /// <summary>A bitmap exactly as Windows or Chrome receive it, framed so its edge is visible.</summary>
    private static UIElement Bitmap(System.Windows.Media.ImageSource source, double w, double h)
    {
        // Stretch.Fill with explicit width and height pins the image to the given box; HighQuality
        // smooths any resampling when the source does not match that box.
        var image = new Image { Source = source, Width = w, Height = h, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        // The 1-unit light gray border outlines the bitmap so its edge shows against the swatch or
        // page behind it.
        return new Border
        {
            Child = image,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.LightGray,
        };
    }
}
