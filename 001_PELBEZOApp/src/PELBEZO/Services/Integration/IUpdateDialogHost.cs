using System;
using System.Windows;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// The seam between the updater's orchestration and the window that shows it.
/// </summary>
internal interface IUpdateDialogHost
{
    void Show(Ui.UpdateViewModel vm, Window? owner, bool activate, Action closed);
    void Activate();
    void Close();
}
