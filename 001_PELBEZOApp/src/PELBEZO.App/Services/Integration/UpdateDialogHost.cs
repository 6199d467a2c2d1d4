using System.Windows;


namespace Pelbezo.App.Services.Integration;

/// <summary>Showing UpdateWindow.Owner = main can be refused if the main window isn't visible yet.</summary>
internal sealed class UpdateDialogHost : IUpdateDialogHost
{
    private Ui.UpdateWindow? _window;

    public void Show(Ui.UpdateViewModel vm, Window? owner, bool activate, Action closed)
    {
        var window = new Ui.UpdateWindow { DataContext = vm, ShowActivated = activate };
        if (owner is not null && owner.IsVisible) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Closed fires once however the window goes away. The check on _window guards against a newer
        // window that already replaced it.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_window, window)) _window = null;
            closed();
        };
        _window = window;
        window.Show();
    }

    public void Activate() => _window?.Activate();

    public void Close() => _window?.Close();
}
