using Pelbezo.Core;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// The scheduler window's view of the real queues: definitions and schedules through the queue manager (which keeps
/// them in the settings), the files of each queue from the download list in their queue order. <see cref="Changed"/>
/// follows both, until the window disposes it.
/// </summary>
public sealed class CoreSchedulerBackend : ISchedulerBackend, IDisposable
{
    private readonly CoreServices _core;

    public CoreSchedulerBackend(CoreServices core)
    {
        _core = core;
        core.Queues.QueueStarted += OnQueue;
        core.Queues.QueueStopped += OnQueue;
        core.Downloads.ItemAdded += OnItem;
        core.Downloads.ItemRemoved += OnItem;
        core.Downloads.ItemChanged += OnItem;
    }

    public event Action? Changed;

    public IReadOnlyList<QueueDefinition> Queues => _core.Queues.Queues;

    public bool IsRunning(string queueId) => _core.Queues.IsRunning(queueId);

    public QueueDefinition CreateQueue(string name) => _core.Queues.CreateQueue(name);

    public void DeleteQueue(string queueId) => _core.Queues.DeleteQueue(queueId);

    public void UpdateQueue(QueueDefinition queue) => _core.Queues.UpdateQueue(queue);

    public void StartQueue(string queueId) => _core.Queues.StartQueue(queueId);

    public void StopQueue(string queueId) => _core.Queues.StopQueue(queueId);

    public IReadOnlyList<DownloadItem> ItemsInQueue(string queueId) =>
        _core.Downloads.Items.Where(i => i.QueueId == queueId).OrderBy(i => i.QueueOrder).ThenBy(i => i.AddedAt).ToList();

    /// <summary>Moves the download to place <paramref name="index"/> of its queue; the queue is numbered afresh so
    /// the order holds whatever numbers it had.</summary>
    public void Reorder(Guid downloadId, int index)
    {
        if (_core.Downloads.Find(downloadId)?.QueueId is not { } queueId) return;
        var items = ItemsInQueue(queueId).ToList();
        var item = items.First(i => i.Id == downloadId);
        items.Remove(item);
        items.Insert(Math.Clamp(index, 0, items.Count), item);
        for (var i = 0; i < items.Count; i++)
            if (items[i].QueueOrder != i) _core.Downloads.Reorder(items[i].Id, i);
    }

    public void RemoveFromQueue(Guid downloadId) => _core.Downloads.MoveToQueue(downloadId, null);

    private void OnQueue(QueueDefinition queue) => Changed?.Invoke();

    private void OnItem(DownloadItem item) => Changed?.Invoke();

    public void Dispose()
    {
        _core.Queues.QueueStarted -= OnQueue;
        _core.Queues.QueueStopped -= OnQueue;
        _core.Downloads.ItemAdded -= OnItem;
        _core.Downloads.ItemRemoved -= OnItem;
        _core.Downloads.ItemChanged -= OnItem;
    }
}
