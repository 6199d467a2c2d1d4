using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Settings;

namespace Pelbezo.App.Views;

/// <summary>
/// The main window. Its view model (an <see cref="IMainViewModel"/>) holds the downloads and the commands; the window
/// keeps the layout the user makes of it: the list's columns, the toolbar's buttons and the sizes of the panes, read
/// from and written to the window settings (<see cref="RestoreLayout"/>, <see cref="SaveLayout"/>).
/// </summary>
public partial class MainWindow : PelbezoWindow
{
    private readonly GridViewColumnManager _columns;
    private readonly ToolbarLayoutManager _toolbar;
    private IMainViewModel? _vm;

    // The panes' sizes while they are hidden (their grid track is then collapsed to nothing).
    private GridLength _categoriesWidth, _detailsHeight;

    public MainWindow()
    {
        InitializeComponent();
        LocalizationManager.ApplyToWindow(this);
        _categoriesWidth = CategoriesColumn.Width;
        _detailsHeight = DetailsRow.Height;

        _columns = new GridViewColumnManager(List, ListGrid);
        _columns.LayoutChanged += (_, _) => OnLayoutChanged();
        _toolbar = new ToolbarLayoutManager(Toolbar) { HideToolbar = () => { if (_vm is not null) _vm.IsToolbarVisible = false; } };
        _toolbar.LayoutChanged += (_, _) => OnLayoutChanged();

        DataContextChanged += (_, e) => Attach(e.NewValue as IMainViewModel);
        List.SelectionChanged += (_, _) => _vm?.SetSelection(List.SelectedItems.OfType<IDownloadRow>().ToArray());
        List.MouseDoubleClick += OnListDoubleClick;
        List.SizeChanged += (_, _) => _columns.FitToViewport(List.ActualWidth - SystemParameters.VerticalScrollBarWidth - 4);
        CategoryTree.SelectedItemChanged += (_, e) =>
        {
            if (_vm is not null && e.NewValue is ICategoryNode node) _vm.SelectedCategory = node;
        };
        CategoriesSplitter.DragCompleted += (_, _) => OnLayoutChanged();
        DetailsSplitter.DragCompleted += (_, _) => OnLayoutChanged();
        Drop += OnDrop;
        DragOver += OnDragOver;
        PreviewKeyDown += OnPreviewKeyDown;
        LocalizationManager.LanguageChanged += OnLanguageChanged;
        Closed += (_, _) => LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>The user changed the columns, the toolbar or a pane's size; the shell saves the layout a moment later.</summary>
    public event EventHandler? LayoutChanged;

    /// <summary>Puts the saved columns, toolbar and pane sizes back; the window's bounds are MainWindowLayout's.</summary>
    public void RestoreLayout(WindowSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.Columns.Count > 0)
            _columns.ApplyLayout(settings.Columns.Select(c => new ColumnLayout(c.Key, c.Width, c.Visible, c.Order)));
        if (settings.Toolbar is { Count: > 0 } toolbar)
            _toolbar.ApplyLayout(toolbar);
        if (settings.CategoriesWidth > 0)
            _categoriesWidth = new GridLength(settings.CategoriesWidth);
        if (settings.DetailsHeight > 0)
            _detailsHeight = new GridLength(settings.DetailsHeight);
        ApplyPanes();
    }

    /// <summary>Writes the columns, the toolbar (nothing when it is the designed one) and the pane sizes.</summary>
    public void SaveLayout(WindowSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Columns = _columns.GetLayout()
            .Select(c => new ColumnSettings { Key = c.Key, Width = c.Width, Visible = c.Visible, Order = c.Visible ? c.Order : 0 })
            .ToList();
        var toolbar = _toolbar.GetLayout();
        settings.Toolbar = toolbar.SequenceEqual(_toolbar.DefaultLayout) ? null : toolbar.ToList();
        KeepPaneSizes();
        settings.CategoriesWidth = Math.Round(_categoriesWidth.Value);
        settings.DetailsHeight = Math.Round(_detailsHeight.Value);
    }

    private void Attach(IMainViewModel? vm)
    {
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = vm;
        if (vm is null) return;
        _columns.Attach(vm);
        vm.PropertyChanged += OnVmPropertyChanged;
        ApplyPanes();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(IMainViewModel.IsCategoriesVisible) or nameof(IMainViewModel.IsDetailsVisible) or null or "")
        {
            KeepPaneSizes();
            ApplyPanes();
        }
    }

    /// <summary>Remembers the sizes the splitters left, while the panes are shown.</summary>
    private void KeepPaneSizes()
    {
        if (CategoriesColumn.ActualWidth > 0) _categoriesWidth = new GridLength(CategoriesColumn.ActualWidth);
        if (DetailsRow.ActualHeight > 0) _detailsHeight = new GridLength(DetailsRow.ActualHeight);
    }

    /// <summary>A hidden pane gives its room to the list.</summary>
    private void ApplyPanes()
    {
        CategoriesColumn.MinWidth = _vm?.IsCategoriesVisible != false ? 140 : 0;
        CategoriesColumn.Width = _vm?.IsCategoriesVisible != false ? _categoriesWidth : new GridLength(0);
        DetailsRow.Height = _vm?.IsDetailsVisible != false ? _detailsHeight : new GridLength(0);
    }

    private void OnLayoutChanged() => LayoutChanged?.Invoke(this, EventArgs.Empty);

    private void OnLanguageChanged(object? sender, EventArgs e) => _columns.UpdateHeaders();

    /// <summary>A double-click on a row (not on the header or the empty space under the rows) opens or shows it.</summary>
    private void OnListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || _vm is null) return;
        if (ItemsControl.ContainerFromElement(List, (DependencyObject)e.OriginalSource) is not ListViewItem { DataContext: IDownloadRow row })
            return;
        if (_vm.ActivateCommand.CanExecute(row)) _vm.ActivateCommand.Execute(row);
        e.Handled = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

    // Links dragged from a browser onto the window are added like those dropped on the drop target.
    private void OnDragOver(object sender, DragEventArgs e)
    {
        var accept = _vm is not null && DropHelper.CanAccept(e.Data) && _vm.AddUrlsCommand.CanExecute(null);
        e.Effects = accept ? DragDropEffects.Copy | DragDropEffects.Link : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (_vm is null) return;
        var urls = DropHelper.ExtractUrls(e.Data);
        if (urls.Count > 0 && _vm.AddUrlsCommand.CanExecute(urls)) _vm.AddUrlsCommand.Execute(urls);
    }
}
