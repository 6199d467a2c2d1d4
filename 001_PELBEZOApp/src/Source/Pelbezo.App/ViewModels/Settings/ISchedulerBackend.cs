using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>Everything the scheduler needs from the main window, narrowed to the queue and
/// download operations it actually performs. The window's code-behind implements this over
/// its existing services; the view model never names any of those concrete classes.</summary>
public interface ISchedulerBackend
{
    IReadOnlyList<QueueDefinition> Queues { get; }
    bool IsRunning(string queueId);

    QueueDefinition CreateQueue(string name);
    void DeleteQueue(string queueId);
    void UpdateQueue(QueueDefinition queue);
    void StartQueue(string queueId);
    void StopQueue(string queueId);

    IReadOnlyList<DownloadItem> ItemsInQueue(string queueId);
    void Reorder(Guid downloadId, int index);
    void RemoveFromQueue(Guid downloadId);

    event Action? Changed;
}
