/*
 * Builds the icon sheet page entirely in code. SheetBuilder supplies the scrolling page, its
 * vertical stack, and the titles, sections, cards and labeled cells. Each section is a WrapPanel
 * of cells, and sections are appended to the stack in display order. Glyphs are looked up as
 * application resources by key and colored through resource references, so a theme switch recolors
 * them without rebuilding the page. The glyph section takes its keys from the icon dictionary, the
 * category section from the enum, and the badge section from sample file names.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.Controls;
using Pelbezo.App.Themes;

namespace Pelbezo.App.DesignTools.Pages;

/// <summary>The icon sheet: toolbar icons in normal, disabled and plate states, the glyph set at 20 and 16 px,
/// category icons and file-type badges.</summary>
public sealed class IconSheet : UserControl
{
    /// <summary>Toolbar glyph key with its hue resource key and label.</summary>
    private static readonly (string Key, string Hue, string Label)[] Toolbar =
    [
        ("I.AddUrl", "Hue.AddUrl", "Add URL"),
        ("I.Resume", "Hue.Resume", "Resume"),
        ("I.Stop", "Hue.Stop", "Stop"),
        ("I.StopAll", "Hue.StopAll", "Stop All"),
        ("I.Delete", "Hue.Delete", "Delete"),
        ("I.DeleteCompleted", "Hue.DeleteCompleted", "Delete Completed"),
        ("I.Options", "Hue.Options", "Options"),
        ("I.Scheduler", "Hue.Scheduler", "Scheduler"),
        ("I.StartQueue", "Hue.StartQueue", "Start Queue"),
        ("I.StopQueue", "Hue.StopQueue", "Stop Queue"),
        ("I.Grabber", "Hue.Grabber", "Grabber"),
        ("I.Video", "Hue.Video", "Video"),
        ("I.Batch", "Hue.Batch", "Batch"),
        ("I.SpeedLimiter", "Hue.SpeedLimiter", "Speed limiter"),
    ];

    /// <summary>
    /// Names whose extensions drive the file-type badges, one labeled cell per name.
    /// </summary>
    private static readonly string[] SampleFiles =
    [
        "movie.mp4", "song.mp3", "archive.zip", "report.pdf", "setup.exe", "photo.jpg",
        "notes.txt", "disk.iso", "clip.webm", "track.flac", "sheet.xlsx", "app.apk", "part.r01", "data.bin",
    ];

    public IconSheet()
    {
        // The builder returns the outer page and hands back, through the out parameter, the stack
        // that every section below is added to.
        var page = SheetBuilder.Page(out var stack);
        Content = page;
        stack.Children.Add(SheetBuilder.Title("PELBEZO icon set"));
        stack.Children.Add(SheetBuilder.Subtitle(
            "24-unit grid, 2 px padding, 1.75 round strokes, duotone tint. Toolbar hues follow PELBEZO's Neon set (RESEARCH §8.6)."));

        stack.Children.Add(SheetBuilder.Section("Toolbar · 28 px duotone"));
        var toolbar = new WrapPanel();
        foreach (var (key, hue, label) in Toolbar)
        {
            // FindResource throws when a key is missing, and the cast requires the resource to be
            // an IconGlyph, so a bad key fails the constructor.
            var icon = new Icon { Size = 28, Glyph = (IconGlyph)FindResource(key) };
            // A resource reference rather than a fixed brush keeps the foreground following the
            // hue for the current theme.
            icon.SetResourceReference(Icon.ForegroundProperty, hue);
            toolbar.Children.Add(SheetBuilder.Cell(icon, label, 84d));
        }
        stack.Children.Add(SheetBuilder.Card(toolbar));

        stack.Children.Add(SheetBuilder.Section("Disabled · plate variant"));
        var disabled = new WrapPanel();
        // The first six toolbar entries appear twice in this card. They are shown first in the
        // shared disabled hue, then in their own hue with the plate on and duotone off, giving
        // twelve cells.
        foreach (var (key, _, label) in Toolbar.Take(6))
        {
            var icon = new Icon { Size = 28, Glyph = (IconGlyph)FindResource(key) };
            icon.SetResourceReference(Icon.ForegroundProperty, "Hue.Disabled");
            disabled.Children.Add(SheetBuilder.Cell(icon, label, 84d));
        }
        foreach (var (key, hue, label) in Toolbar.Take(6))
        {
            var icon = new Icon { Size = 28, Glyph = (IconGlyph)FindResource(key), ShowPlate = true, Duotone = false };
            icon.SetResourceReference(Icon.ForegroundProperty, hue);
            disabled.Children.Add(SheetBuilder.Cell(icon, label, 84d));
        }
        stack.Children.Add(SheetBuilder.Card(disabled));

        stack.Children.Add(SheetBuilder.Section("Glyphs · 20 px and 16 px"));
        var glyphs = new WrapPanel();
        // Glyphs with the I.Cat. prefix are left out of this grid.
        foreach (var key in GlyphKeys().Where(static k => !k.StartsWith("I.Cat.", StringComparison.Ordinal)))
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var large = new Icon { Size = 20, Glyph = (IconGlyph)FindResource(key), Margin = new Thickness(0, 0, 8, 0) };
            // The 16 px copy uses a thicker stroke and sits on the bottom edge, lining up with the
            // base of the 20 px copy.
            var small = new Icon { Size = 16, Glyph = (IconGlyph)FindResource(key), StrokeThickness = 2, VerticalAlignment = VerticalAlignment.Bottom };
            large.SetResourceReference(Icon.ForegroundProperty, "Icon.Default");
            small.SetResourceReference(Icon.ForegroundProperty, "Icon.Default");
            panel.Children.Add(large);
            panel.Children.Add(small);
            // The label drops the first two characters, so I.Resume is shown as Resume.
            glyphs.Children.Add(SheetBuilder.Cell(panel, key[2..], 92d));
        }
        stack.Children.Add(SheetBuilder.Card(glyphs));

        stack.Children.Add(SheetBuilder.Section("Category tree · PELBEZO amber folders and queues"));
        var categories = new WrapPanel();
        // Every value of the enum gets a cell, shown at 32 px and at 18 px.
        foreach (var kind in Enum.GetValues<CategoryIconKind>())
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(new CategoryIcon { Kind = kind, Size = 32, Margin = new Thickness(0, 0, 8, 0) });
            panel.Children.Add(new CategoryIcon { Kind = kind, Size = 18, VerticalAlignment = VerticalAlignment.Bottom });
            categories.Children.Add(SheetBuilder.Cell(panel, kind.ToString(), 104d));
        }
        stack.Children.Add(SheetBuilder.Card(categories));

        stack.Children.Add(SheetBuilder.Section("File-type badges · 16 / 20 / 32 / 48 px"));
        var badges = new WrapPanel();
        foreach (var file in SampleFiles)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var size in new double[] { 16, 20, 32, 48 })
            {
                panel.Children.Add(new FileTypeIcon
                {
                    FileName = file, Size = size, Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Bottom,
                });
            }
            // Four badges need 16+20+32+48 = 116 px plus 4 × 6 px of right margin, 140 px in all,
            // which fits in the 150 px cell.
            badges.Children.Add(SheetBuilder.Cell(panel, file, 150d));
        }
        stack.Children.Add(SheetBuilder.Card(badges));
    }

    /// <summary>
    /// Searches only the top-level merged dictionaries of the application. It returns the string
    /// keys starting with I. from the first dictionary whose source ends in Icons.xaml, sorted
    /// ordinally. If no such dictionary exists, it returns an empty sequence and the glyph card is
    /// empty.
    /// </summary>
    private IEnumerable<string> GlyphKeys()
    {
        foreach (var dictionary in Application.Current.Resources.MergedDictionaries)
        {
            // A dictionary without a Source yields null, and null is not true, so it is skipped as
            // well.
            if (dictionary.Source?.OriginalString.EndsWith("Icons.xaml", StringComparison.OrdinalIgnoreCase) != true)
                continue;
            return dictionary.Keys.OfType<string>().Where(static k => k.StartsWith("I.", StringComparison.Ordinal))
                .Order(StringComparer.Ordinal).ToArray();
        }
        return [];
    }
}
