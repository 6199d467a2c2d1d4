using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Brushes = System.Windows.Media.Brushes;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Icon = Pelbezo.App.Controls.Icon;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using Separator = System.Windows.Controls.Separator;
using ToolBar = System.Windows.Controls.ToolBar;

namespace Pelbezo.App.Views.Shell;

// The catalog is whatever XAML defined, the layout is whatever the player made
// of it. Buttons are moved, never copied: one Button can appear only once.
public sealed class ToolbarLayoutManager
{
    public event EventHandler? LayoutChanged;

    public Action? HideToolbar { get; set; }

    public IReadOnlyList<string> DefaultLayout => _default;

    // Every button in the catalog, shown or not.
    public IReadOnlyList<string> AllKeys => _catalogOrder;

    public IReadOnlyList<string> AvailableKeys
        => _catalogOrder.Where(k => !_layout.Contains(k)).ToArray();

    public ContextMenu ContextMenu => _menu;

    // Separators are not keys: they are stamped out as many times as the player
    // wants and live only in the layout, that is what Apply rebuilds them from.
    public const string SeparatorKey = "|";

    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(ToolbarLayoutManager));

    public static string? GetKey(DependencyObject d) => (string?)d.GetValue(KeyProperty);
    public static void SetKey(DependencyObject d, string? v) => d.SetValue(KeyProperty, v);

    // An optional button is in the toolbar and in the catalog, but off by
    // default.
    public static readonly DependencyProperty IsOptionalProperty =
        DependencyProperty.RegisterAttached("IsOptional", typeof(bool), typeof(ToolbarLayoutManager),
            new PropertyMetadata(false));

    public static bool GetIsOptional(DependencyObject d) => (bool)d.GetValue(IsOptionalProperty);
    public static void SetIsOptional(DependencyObject d, bool v) => d.SetValue(IsOptionalProperty, v);

    public ToolbarLayoutManager(ToolBar toolbar)
    {
        _toolbar = toolbar;

        var defaults = new List<string>();
        // A snapshot: Apply clears the toolbar's items.
        foreach (var item in toolbar.Items.Cast<object>().ToArray())
        {
            if (item is Separator)
            {
                defaults.Add(SeparatorKey);
            }
            else if (item is ButtonBase button &&
                     GetKey(button) is { Length: > 0 } key and not SeparatorKey)
            {
                if (!_catalog.TryAdd(key, button))
                    throw new InvalidOperationException("Duplicate toolbar key '" + key + "'.");

                _catalogOrder.Add(key);

                if (!GetIsOptional(button)) defaults.Add(key);
            }
            else
            {
                // A button with no key could never be saved: throw so the
                // template says so.
                throw new InvalidOperationException(
                    "Every toolbar item needs ToolbarLayoutManager.Key (or must be a Separator).");
            }
        }

        _default = Normalize(defaults).ToArray();

        if (!_default.Any(k => k != SeparatorKey))
            throw new InvalidOperationException("The default toolbar needs at least one button.");

        toolbar.ContextMenu = _menu;
        toolbar.ContextMenuOpening += OnContextMenuOpening;

        // Which items overflow is known only after the toolbar has been laid out.
        toolbar.LayoutUpdated += (_, _) => HideOrphanSeparators();

        Apply(_default, raise: false);
        PopulateMenu(null);
    }

    // The buttons in order, with a separator as SeparatorKey.
    public IReadOnlyList<string> GetLayout() => _layout.ToArray();

    public ButtonBase? GetButton(string key) => _catalog.GetValueOrDefault(key);

    // An empty layout, or one with nothing left but separators, gets the
    // default: a toolbar with no button cannot be reopened.
    public void ApplyLayout(IEnumerable<string> layout)
    {
        var normalized = Normalize(layout ?? []);

        Apply(normalized.Any(k => k != SeparatorKey) ? normalized : _default, raise: true);
    }

    public void ResetLayout() => Apply(_default, raise: true);

    public bool Add(string key, int index)
    {
        // Only a button that exists and is not on the toolbar yet can be added,
        // and two separators side by side say nothing more than one: Normalize
        // would drop the second one anyway.
        if (key != SeparatorKey && (!_catalog.ContainsKey(key) || _layout.Contains(key))) return false;

        var next = _layout.ToList();

        next.Insert(Math.Clamp(index, 0, next.Count), key);

        var normalized = Normalize(next);

        if (normalized.SequenceEqual(_layout)) return false;

        Apply(normalized, raise: true);

        return true;
    }

    // The last button is protected: a toolbar with nothing left on it cannot
    // be reopened.
    public bool CanRemove(int index) =>
        index >= 0 && index < _layout.Count &&
        (_layout[index] == SeparatorKey || _layout.Count(k => k != SeparatorKey) > 1);

    public bool Remove(int index)
    {
        if (!CanRemove(index)) return false;

        var next = _layout.ToList();

        next.RemoveAt(index);

        Apply(Normalize(next), raise: true);

        return true;
    }

    public bool CanMove(int index, int delta)
    {
        var target = index + delta;

        return delta != 0 &&
               index >= 0 && index < _layout.Count &&
               target >= 0 && target < _layout.Count;
    }

    public bool Move(int index, int delta)
    {
        if (!CanMove(index, delta)) return false;

        var next = _layout.ToList();

        var key = next[index];
        next.RemoveAt(index);
        next.Insert(index + delta, key);

        var normalized = Normalize(next);

        if (normalized.SequenceEqual(_layout)) return false;

        Apply(normalized, raise: true);

        return true;
    }

    // The position of the toolbar item that holds element, or -1 when there is none.
    public int IndexOfElement(DependencyObject? element)
    {
        for (var d = element; d is not null && d != _toolbar; d = Parent(d))
        {
            if (d is FrameworkElement fe && ItemsControl.ItemsControlFromItemContainer(fe) == _toolbar)
                return _toolbar.Items.IndexOf(fe);
        }

        return -1;
    }

    private static DependencyObject? Parent(DependencyObject d) =>
        (d is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d)
            : null) ??
        LogicalTreeHelper.GetParent(d);

    // A TextBlock header shows the label as it is: no underscore in it turns
    // into an access key.
    private static readonly DataTemplate PlainHeaderTemplate = CreatePlainHeaderTemplate();

    private static DataTemplate CreatePlainHeaderTemplate()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());

        var header = new DataTemplate { VisualTree = text };
        header.Seal();

        return header;
    }

    private MenuItem Command(string headerKey, string? glyphKey, bool enabled, Action action)
    {
        var item = new MenuItem { IsEnabled = enabled };

        item.SetResourceReference(HeaderedItemsControl.HeaderProperty, headerKey);

        if (glyphKey is not null && _toolbar.TryFindResource(glyphKey) is IconGlyph glyph)
            Ui.SetGlyph(item, glyph);

        item.Click += (_, _) => action();

        return item;
    }
    private static string Label(ButtonBase button) =>
        button.Content as string ?? GetKey(button) ?? "";

    // A plain string header would read a single underscore as an access key
    // mark and drop it.
    private static string EscapeAccessKeys(string text) => text.Replace("_", "__", StringComparison.Ordinal);

    public void PopulateMenu(int? targetIndex)
    {
        _menu.Items.Clear();

        var index = targetIndex is >= 0 and var i && i < _layout.Count ? i : (int?)null;

        var insertAt = index.HasValue ? index.Value + 1 : _layout.Count;

        var add = new MenuItem();
        add.SetResourceReference(HeaderedItemsControl.HeaderProperty, "S.Toolbar.Customize.Add");

        if (_toolbar.TryFindResource("I.Add") is IconGlyph addGlyph)
            Ui.SetGlyph(add, addGlyph);

        foreach (var key in AvailableKeys)
        {
            var button = _catalog[key];

            var item = new MenuItem { Header = Label(button), HeaderTemplate = PlainHeaderTemplate, Icon = new Icon { Glyph = Ui.GetGlyph(button), Size = 16, Foreground = Ui.GetHue(button) ?? Brushes.Gray } };

            item.Click += (_, _) => Add(key, insertAt);

            add.Items.Add(item);
        }

        if (add.Items.Count > 0) add.Items.Add(new Separator());

        // Only offered between two buttons: anywhere else Normalize would drop it.
        var separator = new MenuItem();
        separator.SetResourceReference(HeaderedItemsControl.HeaderProperty, "S.Toolbar.Customize.Separator");
        separator.IsEnabled = index is { } i2 && _layout[i2] != SeparatorKey && insertAt < _layout.Count &&
                              _layout[insertAt] != SeparatorKey;
        separator.Click += (_, _) => Add(SeparatorKey, insertAt);
        add.Items.Add(separator);

        _menu.Items.Add(add);

        if (index is { } at)
        {
            // A separator has no label to name, so it gets its own command.
            var isSeparator = _layout[at] == SeparatorKey;

            // Disabled on the toolbar's last button.
            var remove = new MenuItem { IsEnabled = CanRemove(at) };
            if (isSeparator)
            {
                remove.SetResourceReference(HeaderedItemsControl.HeaderProperty, "S.Toolbar.Customize.RemoveSeparator");
            }
            else
            {
                remove.Header = Loc.Format("S.Toolbar.Customize.Remove", EscapeAccessKeys(Label(_catalog[_layout[at]])));
            }

            if (_toolbar.TryFindResource("I.Remove") is IconGlyph removeGlyph)
                Ui.SetGlyph(remove, removeGlyph);

            remove.Click += (_, _) => Remove(at);

            _menu.Items.Add(remove);

            // A separator moves like any button.
            _menu.Items.Add(Command("S.Customize.MoveEarlier",
                "I.ChevronLeft",
                CanMove(at, -1),
                () => Move(at, -1)));

            _menu.Items.Add(Command("S.Customize.MoveLater",
                "I.ChevronRight",
                CanMove(at, +1),
                () => Move(at, +1)));
        }

        _menu.Items.Add(new Separator());

        _menu.Items.Add(Command("S.Toolbar.Customize.Reset",
            null,
            !_layout.SequenceEqual(_default),
            ResetLayout));

        if (HideToolbar is Action hide)
            _menu.Items.Add(Command("S.Toolbar.Customize.Hide", null, enabled: true, hide));
    }

    private readonly string[] _default;

    private readonly ToolBar _toolbar;

    private readonly Dictionary<string, ButtonBase> _catalog = new(StringComparer.Ordinal);
    private readonly List<string> _catalogOrder = [];
    private readonly ContextMenu _menu = new();

    private List<string> _layout = [];

    // Two separators side by side say nothing more than one, and unknown or
    // repeated keys are dropped.
    private List<string> Normalize(IEnumerable<string> keys)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var raw in keys)
        {
            var key = raw?.Trim();

            if (string.IsNullOrEmpty(key)) continue;

            if (key == SeparatorKey)
            {
                if (result.Count > 0 && result[^1] != SeparatorKey) result.Add(SeparatorKey);
            }
            else if (_catalog.ContainsKey(key) && seen.Add(key))
            {
                result.Add(key);
            }
        }

        // Trailing ones go too (Remove leaves the separator it emptied): the
        // layout has to end on a button.
        while (result.Count > 0 && result[^1] == SeparatorKey) result.RemoveAt(result.Count - 1);

        return result;
    }

    private void Apply(IReadOnlyList<string> layout, bool raise)
    {
        // Nothing to do when the toolbar already shows this layout.
        if (layout.SequenceEqual(_layout) && _toolbar.Items.Count == layout.Count) return;

        _toolbar.Items.Clear();

        foreach (var key in layout)
        {
            _toolbar.Items.Add(key == SeparatorKey
                ? new Separator()
                : _catalog[key]);
        }

        _layout = layout.ToList();

        // The menu is rebuilt for the new layout unless it is on screen.
        if (!_menu.IsOpen) PopulateMenu(null);

        if (raise) LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void HideOrphanSeparators()
    {
        // Scanned from the right: a separator on the strip with only overflowed
        // items after it has nothing to separate, and neither has the first
        // item of the overflow panel.
        var firstOverflowButton = true;
        var overflowButton = false;

        for (var i = _toolbar.Items.Count - 1; i >= 0; i--)
        {
            if (_toolbar.Items[i] is not UIElement item) continue;

            var isOverflowItem = ToolBar.GetIsOverflowItem(item);

            if (item is Separator separator)
            {
                var opacity = isOverflowItem
                    ? (IsFirstOverflowItem(i) ? 0.0 : 1.0)
                    : (firstOverflowButton && overflowButton ? 0.0 : 1.0);

                if (separator.Opacity != opacity) separator.Opacity = opacity;
            }
            else if (isOverflowItem)
            {
                overflowButton = true;
            }
            else
            {
                firstOverflowButton = false;
            }
        }
    }

    private bool IsFirstOverflowItem(int index)
    {
        for (var i = 0; i < index; i++)
        {
            if (_toolbar.Items[i] is UIElement item && ToolBar.GetIsOverflowItem(item)) return false;
        }

        return true;
    }

    private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var index = IndexOfElement(e.OriginalSource as DependencyObject);

        // With no item around the source, a menu opened by mouse falls back to
        // the pointer's position.
        if (index < 0 && e.CursorLeft >= 0) index = IndexAtPoint(Mouse.GetPosition(_toolbar));

        PopulateMenu(index < 0 ? null : index);
    }

    // The first visible item of the toolbar whose bounds hold the point, or -1.
    public int IndexAtPoint(Point point)
    {
        var presentation = PresentationSource.FromVisual(_toolbar);

        for (var i = 0; i < _toolbar.Items.Count; i++)
        {
            if (_toolbar.Items[i] is not FrameworkElement fe ||
                !fe.IsVisible ||
                PresentationSource.FromVisual(fe) != presentation ||
                !fe.IsDescendantOf(_toolbar))
                continue;

            // TranslatePoint needs a common ancestor, hence the checks above.
            var bounds = new Rect(fe.TranslatePoint(new Point(), _toolbar), fe.RenderSize);

            if (bounds.Contains(point)) return i;
        }

        return -1;
    }
}
