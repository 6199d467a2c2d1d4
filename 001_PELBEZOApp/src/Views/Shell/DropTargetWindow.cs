using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Services.Shell;
using Pelbezo.App.ViewModels.Main;

namespace Pelbezo.App.Views.Shell;

/// <summary>
/// Tiny floating window holding the logo tile: it can be grabbed anywhere to move it,
/// and it brightens its ring when links are dragged over it. The tile shows activity
/// while a download is active; double-click asks for the main window, right-click opens
/// the tiny menu. Drops go to the view model's add-URLs command.
/// </summary>
public partial class DropTargetWindow : Window
{
    public event EventHandler? ShowMainWindowRequested;
    public event EventHandler? HideRequested;
    /// <summary>Raised after a user drag by the handle (never for the shell's own positioning).</summary>
    public event EventHandler? Moved;

    private IMainViewModel? _vm;
    // DragMove() drives its own message loop. _pressPoint records the position at
    // button-down; after the loop a changed position means a real user drag.
    private Point? _pressPoint;

    public DropTargetWindow()
    {
        InitializeComponent();
        LocalizationManager.ApplyToWindow(this);
        SourceInitialized += (_, _) => ShellNative.MakeToolWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        DataContextChanged += (_, e) => Attach(e.NewValue as IMainViewModel);
        DragEnter += OnDragOver;
        DragOver += OnDragOver;
        DragLeave += (_, _) => SetDropHighlight(false);
        Drop += OnDrop;
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseDoubleClick += (_, e) =>
        {
            if (e.ChangedButton != MouseButton.Left) return;
            ShowMainWindowRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        };
        Closed += (_, _) => Attach(null);
        ContextMenu = BuildMenu();
    }

    public void SetDropHighlight(bool on)
        => Tile.IsDropHighlighted = on;

    public bool ShowsActivity => Tile.IsActive;

    private void Attach(IMainViewModel? vm)
    {
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = vm;
        if (_vm is not null) _vm.PropertyChanged += OnVmPropertyChanged;
        UpdateActivity();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "ActiveText" or "ActiveCount"
            or null or "")
            UpdateActivity();
    }

    private void UpdateActivity()
        => Tile.IsActive = _vm is MainViewModel mvm && mvm.ActiveCount > 0;

    private void OnDragOver(object sender, DragEventArgs e)
    {
        bool accept = _vm is not null && DropHelper.CanAccept(e.Data) && _vm.AddUrlsCommand.CanExecute(null);
        e.Effects = accept ? DragDropEffects.Copy | DragDropEffects.Link : DragDropEffects.None;
        SetDropHighlight(accept);
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        SetDropHighlight(false);
        e.Handled = true;
        if (_vm is null) return;
        var urls = DropHelper.ExtractUrls(e.Data);
        if (urls.Count > 0 && _vm.AddUrlsCommand.CanExecute(urls))
            _vm.AddUrlsCommand.Execute(urls);
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount > 1) return; // double-click opens the main window (handled above)
        _pressPoint = new Point(Left, Top);
        try { DragMove(); } catch (InvalidOperationException) { } // not a drag (window closing etc.)
        if (_pressPoint is { } p && (Math.Abs(p.X - Left) > 0.5 || Math.Abs(p.Y - Top) > 0.5))
            Moved?.Invoke(this, EventArgs.Empty);
        _pressPoint = null;
    }

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();

        var open = new MenuItem { FontWeight = FontWeights.SemiBold };
        open.SetResourceReference(HeaderedItemsControl.HeaderProperty, "S.Tray.Open");
        open.Click += (_, _) => ShowMainWindowRequested?.Invoke(this, EventArgs.Empty);

        var addUrl = new MenuItem();
        addUrl.SetResourceReference(HeaderedItemsControl.HeaderProperty, "S.Tray.AddUrl");
        addUrl.SetBinding(MenuItem.CommandProperty, new Binding(nameof(IMainViewModel.AddUrlCommand)));
        if (TryFindResource("I.AddUrl") is IconGlyph add) Ui.SetGlyph(addUrl, add);

        var hide = new MenuItem();
        hide.SetResourceReference(HeaderedItemsControl.HeaderProperty, "S.Shell.DropTarget.Hide");
        hide.Click += (_, _) => HideRequested?.Invoke(this, EventArgs.Empty);
        if (TryFindResource("I.Close") is IconGlyph close) Ui.SetGlyph(hide, close);


        if (TryFindResource("I.PanelTop") is IconGlyph openGlyph) Ui.SetGlyph(open, openGlyph);

        menu.Items.Add(open);
        menu.Items.Add(addUrl);
        menu.Items.Add(new Separator());
        menu.Items.Add(hide);
        return menu;
    }
}
