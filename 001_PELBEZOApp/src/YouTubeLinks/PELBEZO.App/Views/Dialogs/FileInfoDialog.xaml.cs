using System.Media;
using System.Windows;
using Pelbezo.Core.Models;

namespace Pelbezo.App.Views.Dialogs;

/// <summary>
/// What the file information dialog resolved to when it closed.
/// </summary>
public enum FileInfoAction
{
    /// <summary>Escape or Cancel — nothing is started and no settings are changed.</summary>
    Cancel = 0,

    /// <summary>Start Now.</summary>
    StartNow = 1,

    /// <summary>Download Later, which files the download into the Main Queue unstarted.</summary>
    DownloadLater = 2,
}
