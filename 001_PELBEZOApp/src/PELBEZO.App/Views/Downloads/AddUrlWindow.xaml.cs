using System.Windows.Controls;
using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

/// <summary>
/// The Add download dialog: one address, with the referrer, cookies, user agent and sign-in
/// folded away under Advanced. The view model builds the request; this window only moves
/// the focus to the field that failed and keeps the password box in step.
/// </summary>
public partial class AddUrlWindow
{
    private readonly AddUrlViewModel _vm;

    public AddUrlWindow(AddUrlViewModel vm, IDownloadsServices services)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        vm.Interaction = new WindowInteraction(this, services);
        vm.ValidationFailed += OnValidationFailed;
        vm.UserInfoRemoved += OnUserInfoRemoved;
        // A password that came inside the address is shown in its box, which doesn't bind.
        Extras.SetPassword(vm.Password);
        Loaded += (_, _) => DialogFocus.Set(this, UrlBox, () => DialogFocus.SelectAllShowingStart(UrlBox));
        Closed += (_, _) =>
        {
            vm.ValidationFailed -= OnValidationFailed;
            vm.UserInfoRemoved -= OnUserInfoRemoved;
        };
    }

    /// <summary>Focus goes to the first field that does not check out.</summary>
    private void OnValidationFailed(object? sender, string field)
    {
        TextBox box = field switch
        {
            nameof(AddUrlViewModel.Referrer) => Extras.ReferrerInput,
            nameof(AddUrlViewModel.UserName) => Extras.UserInput,
            _ => UrlBox
        };
        // Advanced has just been opened: the box exists only after the next layout pass.
        Dispatcher.BeginInvoke(() => DialogFocus.Set(this, box, box.SelectAll),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>The user name and password were lifted out of the typed address: the caret stays where they were.</summary>
    private void OnUserInfoRemoved(object? sender, (int Start, int Length) span)
    {
        Extras.SetPassword(_vm.Password);
        UrlBox.CaretIndex = Math.Min(span.Start, UrlBox.Text.Length);
    }
}
