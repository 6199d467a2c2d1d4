using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels;

namespace Pelbezo.App.Views.Shell;

/// <summary>
/// Column-level control of any ListView's GridView. State is width, view order and
/// visibility per column, so it serializes trivially. Every column must carry
/// a Key via Ui.ColumnKey.
/// </summary>
public sealed class GridViewColumnManager
{
    /// <summary>
    /// Range enforced by SetWidth and used to filter stored layouts.
    /// </summary>
    public const double MinColumnWidth = 24;
    public const double MaxColumnWidth = 2000;
    private readonly ListView _list;
    private readonly GridView _view;
    private readonly List<GridViewColumn> _all;
    private readonly Dictionary<string, double> _defaultWidths = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _hiddenWidths = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _fitPreferred = new(StringComparer.Ordinal);
    private readonly ContextMenu _headerMenu = new();
    private IMainViewModel? _vm;
    private double _viewport = double.PositiveInfinity;
    private bool _applyingFit;

    public GridViewColumnManager(ListView list, GridView view)
    {
        _list = list;
        _view = view;
        // Default prompt owned by the list's window; callers may replace it.
        WidthPrompt = (title, width) => ColumnWidthDialog.Prompt(Window.GetWindow(_list), title, width);
        _all = view.Columns.ToList();
        foreach (GridViewColumn c in _all)
        {
            // Every column needs a key up front; the rest of the class dereferences keys with !.
            string key = Ui.GetColumnKey(c) ?? throw new InvalidOperationException("Every column needs Ui.ColumnKey.");
            _defaultWidths[key] = c.Width;
            ((INotifyPropertyChanged)c).PropertyChanged += (_, e) =>
            {
                // A width change that fit did not make is the user's own, so it becomes the new
                // preferred width. _applyingFit keeps fit's own writes from dropping the stored
                // value.
                if (e.PropertyName == nameof(c.Width) && !_applyingFit)
                    _fitPreferred.Remove(key);
            };
        }

        list.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnHeaderClick));
        // handledEventsToo so the menu is rebuilt even when an inner element already handled the
        // event.
        list.AddHandler(FrameworkElement.ContextMenuOpeningEvent, new ContextMenuEventHandler(OnContextMenuOpening), handledEventsToo: true);
        _view.Columns.CollectionChanged += OnColumnsChanged;
        _view.ColumnHeaderContextMenu = _headerMenu;
        UpdateHeaders();
    }

    /// <summary>Fires after any view-changing operation; persistence hangs off this.</summary>
    public event EventHandler? LayoutChanged;

    public Func<string, double, double?>? WidthPrompt { get; set; }

    /// <summary>Keys in current view order, for persistence.</summary>
    public IReadOnlyList<string> VisibleKeys => _view.Columns.Select(c => Ui.GetColumnKey(c)!).ToArray();

    /// <summary>The header menu (attached to the GridView).</summary>
    public ContextMenu HeaderMenu => _headerMenu;

    public void Attach(IMainViewModel vm)
    {
        // Unsubscribe the previous view model so it cannot update glyphs any more.
        if (_vm != null)
            _vm.PropertyChanged -= OnVmChanged;
        _vm = vm;
        if (_vm != null)
            _vm.PropertyChanged += OnVmChanged;
        UpdateSortGlyphs();
    }

    /// <summary>Call after a language change so headers retranslate.</summary>
    public void UpdateHeaders()
    {
        foreach (GridViewColumn c in _all)
        {
            c.Header = Title(Ui.GetColumnKey(c)!);
            // ??= keeps a header template that was set elsewhere.
            c.HeaderTemplate ??= TrimmedHeaderTemplate;
        }
        PopulateMenu(_headerMenu, null);
    }

    internal static readonly DataTemplate TrimmedHeaderTemplate = CreateTrimmedHeaderTemplate();

    private static DataTemplate CreateTrimmedHeaderTemplate()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetValue(Ui.TrimmedToolTipProperty, true);
        var template = new DataTemplate { VisualTree = text };
        // Sealed because one static instance is shared by every column.
        template.Seal();
        return template;
    }

    public bool IsVisible(string key) => _view.Columns.Any(c => Ui.GetColumnKey(c) == key);

    public void SetVisible(string key, bool visible)
    {
        GridViewColumn? column = Find(key);
        if (column == null || visible == _view.Columns.Contains(column))
            return;
        if (visible)
        {
            // Original design position relative to the visible columns, not the end;
            // clamp because the column set may have shrunk since.
            int target = 0;
            // Target is one past the last visible column that precedes this one in design order.
            // With design A,B,C,D and view D,A, showing C gives index 2, so the view becomes
            // D,A,C.
            foreach (GridViewColumn c in _all)
            {
                if (c == column)
                    break;
                if (_view.Columns.Contains(c))
                    target = _view.Columns.IndexOf(c) + 1;
            }
            // Undo the fit before the column set changes. The collection change then re-runs fit
            // against the restored widths.
            ClearFit();
            if (_hiddenWidths.Remove(key, out double hiddenWidth))
                column.Width = hiddenWidth;
            _view.Columns.Insert(Math.Min(target, _view.Columns.Count), column);
        }
        else
        {
            if (_view.Columns.Count <= 1)
                return; // a GridView with no columns is a crash the moment anything opens it
            ClearFit();
            // Runs after ClearFit, so the remembered width is the preferred one, not the fitted
            // one.
            _hiddenWidths[key] = CurrentWidth(column);
            _view.Columns.Remove(column);
        }
    }

    public bool CanMove(string key, int delta)
    {
        GridViewColumn? column = Find(key);
        int i = column != null ? _view.Columns.IndexOf(column) : -1;
        int j = i + delta;
        // i >= 0 also means the column is visible; zero moves are refused.
        return i >= 0 && delta != 0 && j >= 0 && j < _view.Columns.Count;
    }

    public void Move(string key, int delta)
    {
        if (!CanMove(key, delta))
            return;
        int i = _view.Columns.IndexOf(Find(key)!);
        _view.Columns.Move(i, i + delta);
    }

    /// <summary>
    /// The effective width (fit column included). For a hidden column this is the
    /// width remembered for when it is shown again — distinct from GetShownWidth,
    /// which is 0 there.
    /// </summary>
    public double GetWidth(string key)
    {
        GridViewColumn column = Find(key) ?? throw new ArgumentException($"Unknown column '{key}'.", nameof(key));
        // A hidden column with no remembered width reports its column Width.
        return _view.Columns.Contains(column) ? PreferredWidth(column) : _hiddenWidths.GetValueOrDefault(key, column.Width);
    }

    /// <summary>How wide the column actually draws right now; 0 when hidden.</summary>
    public double GetShownWidth(string key)
    {
        GridViewColumn column = Find(key) ?? throw new ArgumentException($"Unknown column '{key}'.", nameof(key));
        return _view.Columns.Contains(column) ? CurrentWidth(column) : 0;
    }

    public const double FitMinFileName = 140;
    public const double FitMinStatus = 112;

    /// <summary>
    /// Columns tried in turn until the width deficit is paid in full. Fit never
    /// widens a column.
    /// </summary>
    private static readonly string[] FitShrinkOrder = ["FileName", "Status"];
    /// <summary>
    /// Any key other than FileName gets the Status minimum.
    /// </summary>
    private static double FitMinWidth(string key) => key == "FileName" ? FitMinFileName : FitMinStatus;

    /// <summary>
    /// Shrinks the columns up to and including Status so their total fits the
    /// viewport width; a non-positive or infinite viewport removes the fit.
    /// </summary>
    public void FitToViewport(double viewport)
    {
        // Stored so later layout changes can re-fit without a new viewport.
        _viewport = viewport > 0 && double.IsFinite(viewport) ? viewport : double.PositiveInfinity;
        var target = new Dictionary<string, double>(StringComparer.Ordinal);
        List<GridViewColumn> visible = _view.Columns.ToList();
        int statusIndex = visible.FindIndex(c => Ui.GetColumnKey(c) == "Status");
        if (statusIndex >= 0 && double.IsFinite(_viewport))
        {
            // Deficit is the preferred width of every visible column up to and including Status,
            // minus the viewport. With FileName 300, Size 80, Status 150 and a 400 viewport, the
            // deficit is 130, so FileName alone pays it and drops to 170.
            double deficit = visible.Take(statusIndex + 1).Sum(PreferredWidth) - _viewport;
            foreach (string key in FitShrinkOrder)
            {
                // Half-pixel tolerance so rounding leftovers do not shrink a further column.
                if (deficit <= 0.5)
                    break;
                int i = visible.FindIndex(c => Ui.GetColumnKey(c) == key);
                // Only columns up to and including Status take part.
                if (i < 0 || i > statusIndex)
                    continue;
                double current = PreferredWidth(visible[i]);
                // A column gives at most what it has above its fit minimum, never a negative
                // amount.
                double take = Math.Min(deficit, Math.Max(0, current - FitMinWidth(key)));
                if (take > 0)
                {
                    // Floor so fractional widths never push the fitted total past the viewport.
                    target[key] = Math.Floor(current - take);
                    deficit -= take;
                }
            }
        }

        _applyingFit = true;
        try
        {
            // Columns no longer fitted go back to their preferred width.
            foreach ((string key, double width) in _fitPreferred.ToArray())
            {
                if (!target.ContainsKey(key))
                {
                    _fitPreferred.Remove(key);
                    GridViewColumn? column = Find(key);
                    if (column != null)
                        column.Width = width;
                }
            }
            foreach ((string key, double width) in target)
            {
                GridViewColumn? column = Find(key);
                // The preferred width is captured only on the first fit of a column. Re-fitting an
                // already shrunk column must not overwrite it with the shrunk width.
                if (!_fitPreferred.ContainsKey(key))
                    _fitPreferred[key] = CurrentWidth(column!);
                // Skip sub-pixel differences to avoid needless width writes.
                if (Math.Abs(CurrentWidth(column!) - width) > 0.5)
                    column!.Width = width;
            }
        }
        finally
        {
            _applyingFit = false;
        }
    }

    /// <summary>True while fitted columns come from the viewport width deficit.</summary>
    public bool IsFitted => _fitPreferred.Count > 0;

    /// <summary>
    /// Restores every fitted column to its preferred width and forgets the fit.
    /// </summary>
    private void ClearFit()
    {
        if (_fitPreferred.Count == 0)
            return;
        _applyingFit = true;
        try
        {
            foreach ((string key, double width) in _fitPreferred)
            {
                GridViewColumn? column = Find(key);
                if (column != null)
                    column.Width = width;
            }
            _fitPreferred.Clear();
        }
        finally
        {
            _applyingFit = false;
        }
    }

    /// <summary>
    /// The column's preferred width, which fit substitutes a transiently smaller
    /// value for. Persistence, width prompts, and the fit algorithm all work from
    /// this rather than the currently drawn width.
    /// </summary>
    private double PreferredWidth(GridViewColumn column) =>
        _fitPreferred.TryGetValue(Ui.GetColumnKey(column)!, out double width) ? width : CurrentWidth(column);

    public void SetWidth(string key, double width)
    {
        GridViewColumn? column = Find(key);
        if (column == null || double.IsNaN(width) || double.IsInfinity(width))
            return;
        ClearFit();
        // NaN and infinities were rejected above because Clamp would let NaN through. The result
        // is a whole number within the allowed range.
        width = Math.Round(Math.Clamp(width, MinColumnWidth, MaxColumnWidth));
        if (_view.Columns.Contains(column))
            column.Width = width;
        else
            _hiddenWidths[key] = width;
        // A width change is not a collection change, so the event is raised here explicitly.
        RaiseLayoutChanged();
    }

    public IReadOnlyList<ColumnLayout> GetLayout()
    {
        var result = new List<ColumnLayout>();
        foreach (GridViewColumn c in _all)
        {
            string key = Ui.GetColumnKey(c)!;
            int index = _view.Columns.IndexOf(c);
            double width = index >= 0
                ? PreferredWidth(c)
                : _hiddenWidths.GetValueOrDefault(key, c.Width);
            // Hidden columns get int.MaxValue as order so they sort after all visible ones.
            result.Add(new ColumnLayout(key, Math.Round(width), index >= 0, index >= 0 ? index : int.MaxValue));
        }
        return result;
    }

    /// <summary>
    /// Unknown keys are ignored and missing columns keep their defaults after the
    /// listed ones, so an old or foreign layout cannot break this list.
    /// </summary>
    public void ApplyLayout(IEnumerable<ColumnLayout> layout)
    {
        ClearFit();
        // Duplicate keys: the last entry wins.
        var map = layout.GroupBy(l => l.Key).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        var ordered = _all
            .Select((c, i) => (c, key: Ui.GetColumnKey(c)!, design: i))
            .Select(x => (x.c, x.key, layout: map.GetValueOrDefault(x.key), x.design))
            .OrderBy(x => x.layout?.Visible == false ? int.MaxValue : (x.layout?.Order ?? x.design))
            .ThenBy(x => x.design)
            .ToList();

        // Detached so that Clear and each Add do not raise LayoutChanged one by one. A single
        // raise follows the rebuild.
        _view.Columns.CollectionChanged -= OnColumnsChanged;
        try
        {
            _view.Columns.Clear();
            _hiddenWidths.Clear();
            foreach ((GridViewColumn c, string key, ColumnLayout? l, _) in ordered)
            {
                // Out-of-range widths are ignored, and so is NaN, because its comparisons are
                // false. The column keeps its current width.
                if (l != null && l.Width >= MinColumnWidth && l.Width <= MaxColumnWidth)
                    c.Width = l.Width;
                if (l?.Visible == false)
                    _hiddenWidths[key] = c.Width;
                else
                    _view.Columns.Add(c);
            }
            // Every column was marked hidden, so the first design column is forced visible, as
            // SetVisible never allows zero columns.
            if (_view.Columns.Count == 0)
            {
                _hiddenWidths.Remove(Ui.GetColumnKey(_all[0])!);
                _view.Columns.Add(_all[0]);
            }
        }
        finally
        {
            _view.Columns.CollectionChanged += OnColumnsChanged;
        }
        RaiseLayoutChanged();
    }

    public void ResetLayout()
    {
        // Restores the widths captured in the constructor, with all columns visible in design
        // order.
        ApplyLayout(_all.Select((c, i) => new ColumnLayout(Ui.GetColumnKey(c)!, _defaultWidths[Ui.GetColumnKey(c)!], true, i)));
        LayoutReset?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Fires after ResetLayout so the owner can put grouping back too.</summary>
    public event EventHandler? LayoutReset;

    /// <summary>The width a column was designed with, before any user or fit change.</summary>
    public double DesignWidth(string key) => _defaultWidths[key];

    /// <summary>
    /// Rebuilds the shared menu; with a target key also offers move and width for
    /// that column.
    /// </summary>
    public void PopulateMenu(ItemsControl menu, string? targetKey)
    {
        menu.Items.Clear();
        // Hidden entries all share int.MaxValue, so design order breaks the tie.
        foreach (ColumnLayout l in GetLayout().OrderBy(l => l.Order).ThenBy(l => _all.FindIndex(c => Ui.GetColumnKey(c) == l.Key)))
        {
            string key = l.Key;
            var item = new MenuItem { Header = Title(key), IsCheckable = true, IsChecked = l.Visible, StaysOpenOnClick = true };
            // The only visible column cannot be hidden.
            item.IsEnabled = !l.Visible || _view.Columns.Count != 1;
            // Plain text header, no icon.
            item.HeaderTemplate = PlainHeaderTemplate;
            item.Click += (_, _) => SetVisible(key, item.IsChecked);
            menu.Items.Add(item);
        }

        if (targetKey != null && Find(targetKey) != null && IsVisible(targetKey))
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(CommandItem("S.Customize.MoveEarlier", "I.ChevronLeft", CanMove(targetKey, -1), () => Move(targetKey, -1)));
            menu.Items.Add(CommandItem("S.Customize.MoveLater", "I.ChevronRight", CanMove(targetKey, 1), () => Move(targetKey, 1)));
            menu.Items.Add(CommandItem("S.Column.Width", "I.Columns", true, () => PromptWidth(targetKey)));
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(CommandItem("S.Column.Reset", null, true, ResetLayout));
    }

    /// <summary>Prompts for an exact width; false when cancelled.</summary>
    public bool PromptWidth(string key)
    {
        if (Find(key) == null)
            return false;
        // Offers the rounded preferred width, so a temporary fit never shows up in the prompt.
        double? width = WidthPrompt!.Invoke(Title(key), Math.Round(GetWidth(key)));
        if (width is not { } typed)
            return false;
        SetWidth(key, typed);
        return true;
    }

    private static readonly DataTemplate PlainHeaderTemplate = CreatePlainHeaderTemplate();

    private static DataTemplate CreatePlainHeaderTemplate()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        var template = new DataTemplate { VisualTree = text };
        template.Seal();
        return template;
    }

    private MenuItem CommandItem(string headerKey, string? glyphKey, bool enabled, Action action)
    {
        var item = new MenuItem { IsEnabled = enabled };
        // DynamicResource: survives a language or theme switch while the menu is open.
        item.SetResourceReference(HeaderedItemsControl.HeaderProperty, headerKey);
        if (glyphKey != null && _list.TryFindResource(glyphKey) is IconGlyph glyph)
            Ui.SetGlyph(item, glyph);
        item.Click += (_, _) => action();
        return item;
    }

    private GridViewColumn? Find(string key) => _all.FirstOrDefault(c => Ui.GetColumnKey(c) == key);

    /// <summary>
    /// A NaN Width means auto-size, and then the drawn ActualWidth is used.
    /// </summary>
    private static double CurrentWidth(GridViewColumn c) => double.IsNaN(c.Width) ? c.ActualWidth : c.Width;
    private static string Title(string key) => Loc.Get("S.Column." + key);

    private void OnColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e) => RaiseLayoutChanged();

    private void RaiseLayoutChanged()
    {
        // An open header menu is not rebuilt under the pointer.
        if (!_headerMenu.IsOpen)
            PopulateMenu(_headerMenu, null);
        // Re-fit after every layout change, using the last viewport passed in.
        FitToViewport(_viewport);
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Rebuilds the menu for the header under the pointer; outside a header the
    /// menu is left as it is.
    /// </summary>
    private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        GridViewColumnHeader? header = FindHeader(e.OriginalSource as DependencyObject);
        if (header == null)
            return;
        // A padding header or a header without a column gets no key. The menu then lacks the move
        // and width items.
        string? key = header is { Role: GridViewColumnHeaderRole.Normal, Column: { } c } ? Ui.GetColumnKey(c) : null;
        PopulateMenu(_headerMenu, key);
    }

    /// <summary>
    /// Nearest GridViewColumnHeader above d, stopping at the owning ListView so a
    /// click on a row cell does not resolve to the header above the first row.
    /// </summary>
    private static GridViewColumnHeader? FindHeader(DependencyObject? d)
    {
        while (d != null)
        {
            if (d is GridViewColumnHeader header)
                return header;
            if (d is ListViewItem or ListView)
                return null;
            // Content elements are not Visuals and VisualTreeHelper rejects them, so the walk
            // continues through the logical tree there.
            d = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    private void OnHeaderClick(object sender, RoutedEventArgs e)
    {
        // The padding header is the filler past the last column and never sorts.
        if (e.OriginalSource is not GridViewColumnHeader header || header.Column is not { } c
            || header.Role == GridViewColumnHeaderRole.Padding)
            return;
        string? key = Ui.GetColumnKey(c);
        if (key == null || _vm == null)
            return;
        if (_vm.SortCommand.CanExecute(key))
            _vm.SortCommand.Execute(key);
        // Marked handled for any keyed header click, even when sorting was refused.
        e.Handled = true;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property may have changed.
        if (e.PropertyName is nameof(IMainViewModel.SortColumn) or nameof(IMainViewModel.SortDescending) or null or "")
            UpdateSortGlyphs();
    }

    private void UpdateSortGlyphs()
    {
        foreach (GridViewColumn c in _all)
        {
            string? key = Ui.GetColumnKey(c);
            // Only the current sort column gets a direction; null clears the glyph on all others.
            Ui.SetSortDirection(c, _vm != null && key == _vm.SortColumn ? (_vm.SortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending) : null);
        }
    }
}
