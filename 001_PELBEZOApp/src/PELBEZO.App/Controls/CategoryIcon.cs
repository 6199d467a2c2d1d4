using System.Windows;

namespace Pelbezo.App.Controls;

/// <summary>
/// The icon of a node in the category tree: the <c>I.Cat.&lt;Kind&gt;</c> glyph in the folder hue, the queue hue
/// for queues, or the grabber's own hue. Both come from the theme, so the tree follows a theme switch.
/// </summary>
public sealed class CategoryIcon : Icon
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(CategoryIconKind), typeof(CategoryIcon),
        new FrameworkPropertyMetadata(CategoryIconKind.All, static (d, _) => ((CategoryIcon)d).ApplyKind()));

    public CategoryIcon() => ApplyKind();

    public CategoryIconKind Kind
    {
        get => (CategoryIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private void ApplyKind()
    {
        var kind = Kind;
        SetResourceReference(GlyphProperty, "I.Cat." + kind);
        SetResourceReference(ForegroundProperty, kind switch
        {
            CategoryIconKind.QueuesRoot or CategoryIconKind.MainQueue or CategoryIconKind.SyncQueue or CategoryIconKind.CustomQueue => "Hue.Queue",
            CategoryIconKind.Grabber => "Hue.Grabber",
            _ => "Hue.Folder",
        });
    }
}
