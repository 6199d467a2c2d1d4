using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pelbezo.App.Controls;
using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;

public partial class OptionsWindow : PelbezoWindow
{
    private readonly OptionsViewModel _vm;

    // Closed by a menu action (Save/Cancel): the action already decided the fate of
    // the preview, so Closing must not second-guess it. Every other way out of the
    // window — the title-bar X, Alt+F4 — goes through Closing and rolls the preview
    // back, exactly as Cancel does.
    private bool _closedByViewModel;

    public OptionsWindow(OptionsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        vm.CloseRequested += OnCloseRequested;
        vm.PropertyChanged += OnViewModelChanged;
        vm.FocusFieldRequested += OnFocusFieldRequested;

        // The menu takes focus first so the dialog can be operated without a mouse.
        Loaded += (_, _) => Nav.Focus();
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            vm.CloseRequested -= OnCloseRequested;
            vm.PropertyChanged -= OnViewModelChanged;
            vm.FocusFieldRequested -= OnFocusFieldRequested;
            vm.Dispose();
        };
    }

    public OptionsViewModel ViewModel => _vm;

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Switching pages always opens the new one from its first control: a page can be
        // scrolled far down, and landing mid-page would make the menu choice feel broken.
        if (e.PropertyName == nameof(OptionsViewModel.SelectedPage))
            PageScroller.ScrollToTop();
    }

    private void OnFocusFieldRequested(OptionsPage page, string field)
    {
        // Deferred to Loaded priority so focus lands after the navigation's own layout
        // and scroll changes, which would otherwise reclaim it.
        Dispatcher.BeginInvoke(new System.Func<bool>(() => FocusField(page, field)), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // The keyboard lands on what needs fixing instead of leaving it behind the errors.
    // A numeric box takes focus on its inner text box so what the user then types goes
    // into it rather than bumping the value with the arrow keys.
    internal bool FocusField(OptionsPage page, string field)
    {
        // A request for a page that is no longer shown is dropped.
        if (_vm.SelectedPage != page)
            return false;

        // A page switch only schedules layout, and sizes settle a pass later —
        // scrolling to a control not yet laid out would leave it below the viewport.
        PageHost.UpdateLayout();

        if (FindPageView(PageHost)?.FindName(field) is not FrameworkElement target)
            return false;

        target.BringIntoView();
        if (target is Pelbezo.App.Controls.NumericUpDown numeric)
            return numeric.FocusText();
        if (!target.Focus())
            return false;
        if (target is TextBox box)
            box.SelectAll(); // a keyboard landing opens the value for type-to-replace
        return true;
    }

    private static UserControl? FindPageView(DependencyObject root)
    {
        // The ContentControl host's template nests under the host itself, so only its
        // descendants are searched — the page view is the one UserControl inside.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is UserControl found)
                return found;
            if (FindPageView(child) is { } nested)
                return nested;
        }
        return null;
    }

    private void OnCloseRequested(bool ok)
    {
        _closedByViewModel = true;
        CloseDialog(ok);
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_closedByViewModel)
            _vm.RevertPreview();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key == Key.Tab && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Control+Tab / Control+Shift+Tab hop between the menu's pages from anywhere
            // in the dialog, the same way they switch tabs in a browser.
            var pages = _vm.Pages;
            var index = System.Linq.Enumerable.ToList(pages).IndexOf(_vm.SelectedPage);
            var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1;
            _vm.SelectedPage = pages[((index + step) % pages.Count + pages.Count) % pages.Count];
            e.Handled = true;
        }
    }
}
