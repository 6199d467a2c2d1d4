/*
 * Adapts a PelbezoWindow to IDialogInteraction, so a downloads viewmodel can show a folder picker,
 * messages and the category editor owned by that window, and close it with a result. Creating a
 * category needs the services given at construction; without them that call returns null.
 */
using System.IO;
using System.Windows;
using Pelbezo.Core.Models;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels.Downloads;
using Pelbezo.App.Views.Common;
using Microsoft.Win32;

namespace Pelbezo.App.Views.Downloads;

public sealed class WindowInteraction : IDialogInteraction
{
    private readonly PelbezoWindow _window;
    private readonly IDownloadsServices? _services;

    public WindowInteraction(PelbezoWindow window, IDownloadsServices? services = null)
    {
        _window = window;
        _services = services;
    }

    public Window Owner => _window;

    public string? PickFolder(string? initialDirectory)
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.Get("S.Dl.Common.ChooseFolder"),
            Multiselect = false
        };
        // The picker opens at the closest folder that exists, so a target whose last folders
        // aren't made yet still opens nearby; with none, the dialog keeps its own default.
        var initial = NearestExisting(initialDirectory);
        if (initial is not null) dialog.InitialDirectory = initial;
        return dialog.ShowDialog(_window) == true ? dialog.FolderName : null;
    }

    public MessageResult ShowMessage(string title, string message, MessageKind kind,
        MessageButtons buttons = MessageButtons.Ok, string? checkBoxText = null,
        bool checkBoxDefault = false, string? primaryText = null, string? secondaryText = null)
        => MessageDialog.Show(_window, title, message, kind, buttons, checkBoxText, checkBoxDefault, primaryText, secondaryText);

    public Category? CreateCategory(string suggestedExtension)
    {
        // Windows built without services cannot create a category, so the caller gets null as if
        // the editor was cancelled.
        if (_services is null) return null;
        var vm = new CategoryEditorViewModel(_services, suggestedExtension);
        new CategoryEditorWindow(vm) { Owner = _window }.ShowDialog();
        // Read after the modal editor has closed, so this is whatever the editor left there.
        return vm.Result;
    }

    public void Close(bool? result)
    {
        _window.CloseDialog(result);
    }

    /// <summary>
    /// The folder when it exists, otherwise its closest existing ancestor; null when there is
    /// none or the path cannot be used.
    /// </summary>
    private static string? NearestExisting(string? folder)
    {
        try
        {
            var d = string.IsNullOrWhiteSpace(folder) ? null : new DirectoryInfo(folder.Trim());
            // Walks up one parent at a time: with C:\a\b missing and C:\a present, it stops at
            // C:\a. Past the root, Parent is null, so a path with no existing ancestor ends as
            // null.
            for (; d is not null && !d.Exists; d = d.Parent)
            {
            }

            return d?.FullName;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A malformed or inaccessible path gives no starting folder instead of failing the
            // picker.
            return null;
        }
    }
}
