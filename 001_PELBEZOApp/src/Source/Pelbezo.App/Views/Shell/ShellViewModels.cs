using Pelbezo.App.Controls;
using Pelbezo.Core.Models;
using System.ComponentModel;
using System.Windows.Input;

namespace Pelbezo.App.Views.Shell;

/// <summary>A download-pane row. A test fills these directly rather than producing them from
/// the engine's download items.</summary>
public interface IDownloadRow : INotifyPropertyChanged
{
    Guid Id { get; }
    string FileName { get; }
    bool IsMedia { get; }
    CategoryIconKind QueueIcon { get; }
    bool IsQueued { get; }
    /// <summary>Which queue the row is filed into, by name; empty when it is in none.</summary>
    string QueueName { get; }
    string SizeText { get; }
    DownloadStatus Status { get; }
    string StatusText { get; }
    string ErrorText { get; }
    double Progress { get; }
    ProgressVisualState ProgressState { get; }
    string TimeLeftText { get; }
    string TransferRateText { get; }
    string LastTryText { get; }
    string Description { get; }
    string Url { get; }
    string SaveDirectory { get; }
    string StatusDetail { get; }
    string DownloadedText { get; }
    string ResumeText { get; }
    string ConnectionsText { get; }
    string SpeedCardTitle { get; }
    string SpeedCardValue { get; }
    string SpeedCardNote { get; }
    long TotalBytes { get; }
    IReadOnlyList<SegmentSnapshot> Segments { get; }
    int SegmentsRevision { get; }
    SpeedHistory SpeedHistory { get; }
    IReadOnlyList<IConnectionRow> Connections { get; }
}

/// <summary>One connection card under a download's progress grid.</summary>
public interface IConnectionRow
{
    int Number { get; }
    string DownloadedText { get; }
    string InfoText { get; }
    bool IsActive { get; }
}

/// <summary>The category tree under <b>All Downloads</b>, in tree order.</summary>
public interface ICategoryNode : INotifyPropertyChanged
{
    string Key { get; }
    string Title { get; }
    CategoryIconKind IconKind { get; }
    string CountText { get; }
    bool IsExpanded { get; set; }
    bool IsSelected { get; set; }
    IReadOnlyList<ICategoryNode> Children { get; }
}

/// <summary>A save queue of the download window.</summary>
public interface IQueueItem
{
    string Id { get; }
    string Name { get; }
    bool IsRunning { get; }
    CategoryIconKind IconKind { get; }
}

/// <summary>How the browser extension is connected to the app, as the status bar shows it.</summary>
public enum ExtensionConnectionState
{
    NotInstalled,
    /// <summary>ExtensionBridge's word for NotInstalled: no extension has ever been seen.</summary>
    NotConnected = NotInstalled,
    Disconnected,
    Connected,
}
