/*
 * Defines the contract the main window binds to: the download list, the category tree, the queues,
 * the status bar and taskbar readouts, the pane visibility switches and every menu and toolbar
 * command. Because it extends INotifyPropertyChanged, an implementation must raise PropertyChanged
 * when a getter's value changes for bound controls to update.
 */
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Shell;
using Pelbezo.App.Controls;

namespace Pelbezo.App.Views.Shell;

/// <summary>
/// The main window's view model: the three panes, the speed buttons under the toolbar and
/// the status bar. Dialogs, the clipboard and the window placement stay with the code-behind.
/// </summary>
public interface IMainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// A WPF ICollectionView can sort and filter what the list shows without changing the
    /// collection beneath it.
    /// </summary>
    ICollectionView Downloads { get; }
    IReadOnlyList<ICategoryNode> Categories { get; }
    ICategoryNode? SelectedCategory { get; set; }
    /// <summary>
    /// The selection is read-only here and is pushed in through SetSelection as a list, because a
    /// multi-select list's selected items cannot be bound two-way as one property.
    /// </summary>
    IDownloadRow? SelectedDownload { get; }
    void SetSelection(IReadOnlyList<IDownloadRow> rows);
    IReadOnlyList<IQueueItem> Queues { get; }

    string SearchText { get; set; }
    bool IsListEmpty { get; }
    bool HasAnyDownloads { get; }
    /// <summary>
    /// Both sort properties lack setters, so a view changes the ordering only through a command
    /// such as SortCommand.
    /// </summary>
    string SortColumn { get; }
    bool SortDescending { get; }

    string TotalSpeedText { get; }
    SpeedHistory TotalSpeedHistory { get; }
    string ActiveText { get; }
    string QueuedText { get; }
    string QueueStateText { get; }
    bool IsAnyQueueRunning { get; }
    string FreeSpaceText { get; }
    /// <summary>
    /// This is settable so a toggle can bind two-way, while SpeedLimiterText stays a read-only
    /// description beside it.
    /// </summary>
    bool IsSpeedLimiterOn { get; set; }
    string SpeedLimiterText { get; }
    ExtensionConnectionState ExtensionState { get; }
    string ExtensionStateText { get; }
    string LicenseText { get; }

    /// <summary>
    /// The four pane flags are settable for checkable menu items, but IsDropTargetVisible is not
    /// and is reached through ShowDropTargetCommand.
    /// </summary>
    bool IsToolbarVisible { get; set; }
    bool IsCategoriesVisible { get; set; }
    bool IsDetailsVisible { get; set; }
    bool IsStatusBarVisible { get; set; }
    bool IsDropTargetVisible { get; }
    string ThemeSetting { get; }
    string LanguageSetting { get; }

    /// <summary>
    /// These feed WPF's TaskbarItemInfo, whose ProgressValue runs from 0 to 1.
    /// </summary>
    TaskbarItemProgressState TaskbarProgressState { get; }
    double TaskbarProgressValue { get; }

    ICommand AddUrlCommand { get; }
    ICommand ResumeCommand { get; }
    ICommand StopCommand { get; }
    ICommand StopAllCommand { get; }
    ICommand DeleteCommand { get; }
    ICommand DeleteCompletedCommand { get; }
    ICommand OptionsCommand { get; }
    ICommand SchedulerCommand { get; }
    ICommand StartQueueCommand { get; }
    ICommand StopQueueCommand { get; }
    ICommand GrabberCommand { get; }
    ICommand DownloadVideoCommand { get; }
    ICommand BatchDownloadCommand { get; }
    ICommand BatchFromClipboardCommand { get; }
    ICommand ShowDropTargetCommand { get; }
    ICommand ImportTextCommand { get; }
    ICommand ImportExternalDownloadsCommand { get; }
    ICommand ExportTextCommand { get; }
    ICommand ExitCommand { get; }
    ICommand OpenCommand { get; }
    ICommand OpenWithCommand { get; }
    ICommand OpenFolderCommand { get; }
    ICommand MoveRenameCommand { get; }
    ICommand RedownloadCommand { get; }
    ICommand RefreshAddressCommand { get; }
    ICommand CopyAddressCommand { get; }
    ICommand PropertiesCommand { get; }
    ICommand ResumeAllCommand { get; }
    ICommand ToggleStartPauseCommand { get; }
    ICommand AddToQueueCommand { get; }
    ICommand RemoveFromQueueCommand { get; }
    ICommand SetSpeedLimitCommand { get; }
    ICommand ActivateCommand { get; }
    ICommand SortCommand { get; }
    ICommand AddUrlsCommand { get; }
    ICommand PasteUrlsCommand { get; }
    ICommand ClearSearchCommand { get; }
    ICommand SpeedLimiterSettingsCommand { get; }
    ICommand SetThemeCommand { get; }
    ICommand SetLanguageCommand { get; }
    ICommand HelpCommand { get; }
    ICommand KeyboardShortcutsCommand { get; }
    ICommand CheckUpdatesCommand { get; }
    ICommand ExtensionHelpCommand { get; }
    ICommand EnterLicenseCommand { get; }
    ICommand BuyCommand { get; }
    ICommand AboutCommand { get; }
}
