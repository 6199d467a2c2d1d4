using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

/// <summary>
/// The modeless window that follows one transfer: progress, pieces, speed and the run log,
/// ticking once a quarter of a second while it is open. A non-modal <see cref="PelbezoWindow"/>,
/// so the main window stays fully usable and several of these may be open at once.
/// </summary>
public partial class ProgressWindow
{
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly Action<ProgressViewModel>? _onCompleted;
    private readonly Action<ProgressViewModel>? _onRefreshAddress;

    public ProgressWindow(
        ProgressViewModel vm,
        Action<ProgressViewModel>? onCompleted = null,
        Action<ProgressViewModel>? onRefresh = null,
        bool live = true)
    {
        ViewModel = vm;
        _onCompleted = onCompleted;
        _onRefreshAddress = onRefresh;
        InitializeComponent();
        DataContext = vm;
        vm.Interaction = new WindowInteraction(this);
        vm.Completed += OnCompleted;
        vm.Removed += OnCloseRequested;
        vm.CloseRequested += OnCloseRequested;
        vm.RefreshAddressRequested += OnRefreshAddress;
        vm.InstallComponentsRequested += OnInstallComponents;
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _timer.Tick += (_, _) => vm.Tick();
        // Only a live download ticks on the timer.
        if (live) Loaded += (_, _) =>
        {
            _timer.Start();
            Dispatcher.BeginInvoke(vm.Tick, System.Windows.Threading.DispatcherPriority.Background);
        };
        Loaded += (_, _) => DialogFocus.Set(this, PauseButton);
        Loaded += (_, _) => UpdateTitleDirection();
        vm.PropertyChanged += OnViewModelChanged;
        Closed += (_, _) =>
        {
            _timer.Stop();
            vm.Completed -= OnCompleted;
            vm.Removed -= OnCloseRequested;
            vm.CloseRequested -= OnCloseRequested;
            vm.RefreshAddressRequested -= OnRefreshAddress;
            vm.InstallComponentsRequested -= OnInstallComponents;
            vm.PropertyChanged -= OnViewModelChanged;
            vm.Dispose();
        };
    }

    /// <summary>The viewmodel this window follows; the host matches it against the open window.</summary>
    public ProgressViewModel ViewModel { get; }

    /// <summary>Return closes the window</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
        e.Handled = true;
        Close();
    }

    /// <summary>The transfer ended while the window was open: the host is told and the window closes.</summary>
    private void OnCompleted(object? sender, EventArgs e)
    {
        _timer.Stop();
        _onCompleted?.Invoke(ViewModel);
        Close();
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        Close();
    }

    private void OnRefreshAddress(object? sender, EventArgs e)
    {
        _onRefreshAddress?.Invoke(ViewModel);
    }

    // Watches the one property that can change the window's mirroring at runtime.
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ProgressViewModel.FileName) or "" or null)
            UpdateTitleDirection();
    }

    // A mirrored window hangs its title-bar glyphs off the wrong edge, so the title under them
    // follows the mirroring, and only then: an ordinary title keeps inheriting the window's own
    // direction like every other string on this surface.
    private void UpdateTitleDirection()
    {
        if (TitleBarPart?.Part<System.Windows.Controls.TextBlock>("TitleText") is not { } title) return;
        var wants = FlowDirection == FlowDirection.LeftToRight
            && Ui.DetectDirection(ViewModel.FileName) == FlowDirection.RightToLeft;
        if (wants && title.FlowDirection != FlowDirection.RightToLeft)
            title.FlowDirection = FlowDirection.RightToLeft;
        else if (!wants && title.ReadLocalValue(FrameworkElement.FlowDirectionProperty)
            != DependencyProperty.UnsetValue)
            title.ClearValue(FrameworkElement.FlowDirectionProperty);
    }

    private async void OnInstallComponents(object? sender, EventArgs e)
    {
        try
        {
            if (!await Dialogs.Dialogs.EnsureComponentsAsync(this,
                    Core.Media.ComponentKind.YtDlp, Core.Media.ComponentKind.Ffmpeg)) return;
            if (!IsLoaded) return; // components are app-wide: the window may have closed while they installed
            ViewModel.RetryCommand.Execute(null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Pelbezo.Core.Util.Log.Error("Installing the media components from the progress window failed", ex);
        }
    }
}
