using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pelbezo.App.Controls;
using Pelbezo.App.ViewModels.Media;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Views.Media;

/// <summary>
/// The quality picker window.
/// </summary>
public partial class MediaPickerWindow : PelbezoWindow
{
    /// <summary>The width of the picker.</summary>
    internal const double PickerWidth = 760;

    /// <summary>The height of the picker.</summary>
    internal const double PickerHeight = 680;

    /// <summary>The minimum width of the picker.</summary>
    internal const double PickerMinWidth = 640;

    /// <summary>The minimum height of the picker.</summary>
    internal const double PickerMinHeight = 600;

    /// <summary>The width of the address window.</summary>
    internal const double AddressWidth = 540;

    /// <summary>The width of the error window.</summary>
    internal const double ErrorWidth = 600;

    /// <summary>The height below which the picker counts as short.</summary>
    internal const double ShortWindowHeight = 650;

    private static readonly DependencyPropertyKey IsShortWindowPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsShortWindow), typeof(bool), typeof(MediaPickerWindow),
            new PropertyMetadata(false));

    /// <summary>Identifies the IsShortWindow dependency property.</summary>
    public static readonly DependencyProperty IsShortWindowProperty = IsShortWindowPropertyKey.DependencyProperty;

    private readonly MediaPickerViewModel _vm;
    private readonly bool _autoStart;
    private PickerState? _layoutState;
    private Size? _pickerSize;
    private bool _closeAfterAdd;

    // The centre the window is held to on its next size change, and the work area
    // it is placed within.
    private Point? _pendingCenter;
    private Rect? _workArea;

    /// <summary>
    /// Creates a picker window.
    /// </summary>
    /// <param name="vm">The state the window shows.</param>
    /// <param name="autoStart">
    /// True to begin inspecting the media as soon as the window is shown; false when
    /// the model already holds a finished inspection.
    /// </param>
    public MediaPickerWindow(MediaPickerViewModel vm, bool autoStart = true)
    {
        _vm = vm;
        _autoStart = autoStart;
        DataContext = vm;
        InitializeComponent();

        // The selected format is kept in view when it changes, when the list is
        // shown again and when the list is first loaded.
        foreach (ListBox list in new[] { VideoList, AudioList })
        {
            list.SelectionChanged += (_, _) => KeepSelectionInView(list);
            list.IsVisibleChanged += (_, _) => KeepSelectionInView(list);
            list.Loaded += (_, _) => KeepSelectionInView(list);
        }

        // The folder boxes hold a path, and a path is a value to read left to right,
        // so their text editors are laid out left to right whatever the window's
        // direction is.
        foreach (ComboBox box in new[] { FolderBox, PlaylistFolderBox, StreamFolderBox })
        {
            box.Loaded += (_, _) => MakePathEditorLtr(box);
        }

        AddressBox.Loaded += (_, _) =>
        {
            if (!_vm.IsAddress)
            {
                return;
            }

            AddressBox.Focus();
            AddressBox.SelectAll();
        };

        // The window is sized to its starting state before it is shown.
        ApplyStateSize();

        _vm.CloseRequested += OnCloseRequested;
        _vm.PropertyChanged += OnViewModelChanged;
        ContentRendered += OnContentRendered;
        Closing += OnClosing;
        Closed += OnClosed;
    }

    /// <summary>The state the window shows.</summary>
    public MediaPickerViewModel ViewModel => _vm;

    /// <summary>
    /// Gets whether the picker is shorter than <see cref="ShortWindowHeight"/>; the
    /// small windows never count as short.
    /// </summary>
    public bool IsShortWindow => (bool)GetValue(IsShortWindowProperty);

    /// <summary>
    /// Places the window beside its owner, over that owner's own screen.
    /// </summary>
    /// <remarks>
    /// The window is placed now with the size it expects, and placed again around
    /// the same centre once its real size is known.
    /// </remarks>
    /// <param name="owner">The window the picker belongs to.</param>
    public void PlaceOver(Window owner)
    {
        var area = WindowPlacement.BoundsOf(owner);
        var center = new Point(area.Left + area.Width / 2, area.Top + area.Height / 2);
        var work = WindowPlacement.WorkAreaOf(owner) ?? SystemParameters.WorkArea;

        var size = new Size(Width, double.IsNaN(Height) ? 260 : Height);
        var target = WindowPlacement.CenterOver(area, size, work);

        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = target.X;
        Top = target.Y;

        _pendingCenter = center;
        _workArea = work;
    }

    /// <inheritdoc />
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);

        SetValue(IsShortWindowPropertyKey, !_vm.IsCompact && sizeInfo.NewSize.Height < ShortWindowHeight);

        // The first real size: hold the centre the window was placed around, so the
        // window does not run off the screen when its height becomes known.
        if (_pendingCenter is Point pending && WindowState == WindowState.Normal)
        {
            _pendingCenter = null;

            var size = new Size(ActualWidth, ActualHeight);
            var area = new Rect(pending, new Size(0, 0));
            var anchor = WindowPlacement.CenterOver(area, size, _workArea ?? WindowPlacement.WorkAreaOf(this) ?? SystemParameters.WorkArea);

            Left = anchor.X;
            Top = anchor.Y;
        }
    }

    /// <summary>
    /// Sizes the window to its state: the small windows are sized to their content,
    /// the picker is a window of its own size.
    /// </summary>
    private void ApplyStateSize()
    {
        var state = _vm.State;
        var compact = IsCompactState(state);

        var previous = _layoutState;
        _layoutState = state;

        // The same state, or a move between the picker's own states, keeps the size.
        if (previous == state
            || (previous is PickerState last && !IsCompactState(last) && !compact))
        {
            return;
        }

        // Only a size change with a window already on screen is held to its centre;
        // a window that has just been put in position is not moved.
        bool fromCompact = previous is PickerState before && IsCompactState(before);
        if (previous is not null && IsLoaded && WindowState == WindowState.Normal)
        {
            _pendingCenter = new Point(Left + ActualWidth / 2, Top + ActualHeight / 2);

            // Leaving the picker for a small window keeps the picker's size for
            // when it comes back.
            if (!fromCompact && compact)
            {
                _pickerSize = new Size(ActualWidth, ActualHeight);
            }
        }

        if (compact)
        {
            // A maximized window does not size to its content, so it is restored first.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }

            MinWidth = 460;
            MinHeight = 0;
            Width = state == PickerState.Error ? ErrorWidth : AddressWidth;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
        }
        else
        {
            SizeToContent = SizeToContent.Manual;
            ResizeMode = ResizeMode.CanResize;
            MinWidth = PickerMinWidth;
            MinHeight = PickerMinHeight;
            Width = Math.Max(PickerMinWidth, _pickerSize?.Width ?? PickerWidth);
            Height = Math.Max(PickerMinHeight, _pickerSize?.Height ?? PickerHeight);
        }
    }

    private static bool IsCompactState(PickerState state) =>
        state == PickerState.Address || state == PickerState.Error;

    private async void OnContentRendered(object? sender, EventArgs e)
    {
        ContentRendered -= OnContentRendered;

        if (!_autoStart)
        {
            return;
        }

        try
        {
            await _vm.StartAsync();
        }
        catch (Exception ex)
        {
            Log.Error("The quality picker failed to start", ex);
        }

        FocusForState();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MediaPickerViewModel.State)
            or nameof(MediaPickerViewModel.Mode))
        {
            ApplyStateSize();

            // Focus moves once the new state's controls have been brought up.
            Dispatcher.BeginInvoke(new Action(FocusForState), System.Windows.Threading.DispatcherPriority.Input);
        }
        else if (e.PropertyName == nameof(MediaPickerViewModel.IsAddingDownloads)
                 && !_vm.IsAddingDownloads && _closeAfterAdd)
        {
            // A close asked for while the downloads were being added happens now
            // that they are in, unless an error is being shown.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _closeAfterAdd = false;
                if (IsLoaded && !_vm.HasInlineError)
                {
                    Close();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Gives the keyboard to the part of the window a state asks for: the address
    /// field in the small windows, the first format in the picker. Only runs while
    /// the picker is the window in use, so an update that arrives after the user
    /// has gone elsewhere does not take the keyboard away from it.
    /// </summary>
    private void FocusForState()
    {
        if (!IsActive && !IsKeyboardFocusWithin)
        {
            return;
        }

        switch (_vm.State)
        {
            case PickerState.Address:
                AddressBox.Focus();
                AddressBox.SelectAll();
                break;

            case PickerState.Error:
                if (_vm.CanFindFormats)
                {
                    ErrorAddressBox.Focus();
                }
                else
                {
                    CloseButton.Focus();
                }
                break;

            case PickerState.Ready:
                if (_vm.IsSingle)
                {
                    // The selected format, else the download button.
                    var list = _vm.IsAudioTab ? AudioList : VideoList;
                    if (list.SelectedItem is { } selection
                        && list.ItemContainerGenerator.ContainerFromItem(selection) is ListBoxItem item)
                    {
                        item.Focus();
                    }
                    else
                    {
                        DownloadButton.Focus();
                    }
                }
                else if (_vm.IsPlaylist)
                {
                    PlaylistList.Focus();
                }
                else
                {
                    DownloadButton.Focus();
                }
                break;
        }
    }

    /// <summary>
    /// Keeps the selected format inside the list's scroll area after a selection,
    /// the list being shown again or loaded.
    /// </summary>
    private static void KeepSelectionInView(ListBox list)
    {
        if (!list.IsVisible || list.SelectedItem is not { } selection)
        {
            return;
        }

        list.ScrollIntoView(selection);
    }

    /// <summary>
    /// Lays the text editor of a path box out left to right, whatever the window's
    /// own direction is.
    /// </summary>
    private static void MakePathEditorLtr(ComboBox box)
    {
        if (box.Template?.FindName("PART_EditableTextBox", box) is TextBox editor)
        {
            editor.FlowDirection = FlowDirection.LeftToRight;
            editor.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
        }
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        _closeAfterAdd = false;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // While downloads are being added the window stays open, and it closes
        // once they are in.
        if (!_vm.IsAddingDownloads)
        {
            return;
        }

        e.Cancel = true;
        _closeAfterAdd = true;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _vm.CloseRequested -= OnCloseRequested;
        _vm.PropertyChanged -= OnViewModelChanged;
        _vm.Dispose();
    }

    private void OnInlineMessageClosed(object? sender, RoutedEventArgs e) =>
        _vm.DismissInlineError();

    /// <summary>
    /// Opens the entry whose tile was clicked, unless the click landed on a toggle
    /// inside the tile.
    /// </summary>
    private void OnEntryTileClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBoxItem { DataContext: EntryTileViewModel tile })
        {
            return;
        }

        // The toggle inside the tile handles its own click.
        var origin = e.OriginalSource as DependencyObject;
        while (origin is not null && origin != sender)
        {
            if (origin is System.Windows.Controls.Primitives.ToggleButton)
            {
                return;
            }

            origin = VisualTreeHelper.GetParent(origin);
        }

        _vm.OpenEntry(tile);
    }

    /// <summary>
    /// Toggles, with space, the entry of the tile the keyboard focus is on.
    /// </summary>
    private void OnEntryTileKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        if (sender is not FrameworkElement { DataContext: EntryTileViewModel tile })
        {
            return;
        }

        _vm.ToggleEntry(tile);
        e.Handled = true;
    }

    /// <summary>
    /// Checks, with space, the subtitle of the row the keyboard focus is on; a
    /// click on the check box does so as well.
    /// </summary>
    private void OnSubtitleRowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        if (sender is not FrameworkElement { DataContext: SubtitleRowViewModel row })
        {
            return;
        }

        row.IsChecked = !row.IsChecked;
        e.Handled = true;
    }

    /// <summary>
    /// Asks for the thumbnail of a playlist row when its container is loaded.
    /// </summary>
    private void OnPlaylistRowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PlaylistRowViewModel row })
        {
            _vm.RequestThumbnail(row);
        }
    }

    /// <summary>
    /// Passes the click on a playlist row's check box on to the model, telling it
    /// whether shift was held.
    /// </summary>
    private void OnPlaylistCheckClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PlaylistRowViewModel row })
        {
            _vm.OnRowToggled(row, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        }
    }

    /// <summary>
    /// Checks or unchecks, with space, the row the keyboard focus is on; a click on
    /// its own check box does so as well.
    /// </summary>
    private void OnPlaylistRowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space)
        {
            return;
        }

        if (sender is not FrameworkElement { DataContext: PlaylistRowViewModel row })
        {
            return;
        }

        row.IsChecked = !row.IsChecked;
        _vm.OnRowToggled(row, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        e.Handled = true;
    }

    private void OnRangeApplied(object sender, RoutedEventArgs e) =>
        RangeToggle.IsChecked = false;
}
