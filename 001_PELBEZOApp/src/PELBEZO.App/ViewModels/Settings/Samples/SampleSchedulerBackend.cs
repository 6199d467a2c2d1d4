/*
 * Builds the sample queues and files once in the constructor, then serves them through an
 * in-memory queue manager and download manager. Queue calls go to the queue manager, and the file
 * lists and their order come from the download manager. The managers' own events are not followed
 * here, so every changing call raises Changed itself once its work is done. Deleting a queue first
 * takes each of its files out of any queue, then deletes the queue.
 */
using Pelbezo.App.ViewModels.Main.Samples;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Settings.Samples;

/// <summary>
/// The scheduler's backend over the in-memory queues and download list, joined the way CoreSchedulerBackend joins
/// the real ones: the main queue with four files waiting, the synchronization queue with one, and a night queue on a
/// weekday timetable. <c>empty</c> is a first run: the two built-in queues, nothing timed and nothing in them.
/// </summary>
public sealed class SampleSchedulerBackend : ISchedulerBackend
{
    /// <summary>
    /// Each sample file's save directory is this folder plus its category name, e.g. "Video".
    /// </summary>
    private const string Downloads = @"C:\Users\Sam\Downloads";

    private readonly InMemoryQueueManager _queues;
    private readonly InMemoryDownloadManager _downloads;

    public SampleSchedulerBackend(bool empty = false)
    {
        // The two built-in queues come first; the empty branch reaches the synchronization queue
        // by index 1.
        List<QueueDefinition> queues =
        [
            new() { Id = QueueDefinition.MainQueueId, BuiltIn = true, MaxConcurrent = 2 },
            new() { Id = QueueDefinition.SynchronizationQueueId, BuiltIn = true,
                Schedule = new ScheduleDefinition { StartEnabled = true, StartTime = new TimeSpan(9, 0, 0), RepeatEveryMinutes = 120,
                    Days = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday] } },
        ];
        if (empty)
        {
            // A first run has nothing timed, so the synchronization queue's weekday schedule is
            // dropped.
            queues[1].Schedule = null;
            _queues = new InMemoryQueueManager(queues);
            _downloads = new InMemoryDownloadManager([]);
            // Returning here leaves both readonly fields set; the night queue and all files are
            // skipped.
            return;
        }

        // Starts at 01:30 and stops at 07:00, Sunday to Thursday, with three downloads at once and
        // the machine put to sleep when the queue completes.
        queues.Add(new QueueDefinition
        {
            Id = "night", Name = "Night downloads", MaxConcurrent = 3, OnComplete = CompletionAction.Sleep,
            Schedule = new ScheduleDefinition
            {
                StartEnabled = true, StartTime = new TimeSpan(1, 30, 0), StopEnabled = true, StopTime = new TimeSpan(7, 0, 0),
                Days = [DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday],
            },
        });
        _queues = new InMemoryQueueManager(queues);
        // QueueOrder counts from 0 within each queue: four files in main, one in sync, two in
        // night.
        _downloads = new InMemoryDownloadManager(
        [
            Waiting("main", 0, "node-v24.11.0-x64.msi", "https://nodejs.org/dist/v24.11.0/node-v24.11.0-x64.msi", 32_925_696L, "Programs"),
            Waiting("main", 1, "blender-4.5.3-windows-x64.zip", "https://download.blender.org/release/Blender4.5/blender-4.5.3-windows-x64.zip", 407_896_064L, "Compressed"),
            Waiting("main", 2, "release-notes-2026.pdf", "https://download.example.org/releases/2026/release-notes-2026.pdf", 2_480_000L, "Documents"),
            Waiting("main", 3, "محاضرة الذكاء الاصطناعي - الجزء الأول.mp4", "https://media.example-university.edu/ai/lecture-01.mp4", 1_480_000_000L, "Video"),
            Waiting("sync", 0, "SHA256SUMS.txt", "https://download.example.org/releases/2026/checksums/SHA256SUMS.txt", 1_200L, "Documents"),
            Waiting("night", 0, "The.Grand.Tour.S05E01.2160p.WEB.mkv", "https://media.example.net/tv/grand-tour/s05e01-2160p.mkv", 15_247_073_280L, "Video"),
            Waiting("night", 1, "ubuntu-24.04.3-desktop-amd64.iso", "https://releases.ubuntu.com/24.04.3/ubuntu-24.04.3-desktop-amd64.iso", 6_345_887_744L, "Compressed"),
        ]);
    }

    /// <summary>
    /// AddedAt is a fixed local time plus the order in minutes, e.g. order 2 gives 08:02, so the
    /// AddedAt tie-break in ItemsInQueue agrees with QueueOrder.
    /// </summary>
    private static DownloadItem Waiting(string queue, int order, string name, string url, long size, string category) => new()
    {
        FileName = name, Url = url, TotalBytes = size, Category = category, SaveDirectory = Downloads + "\\" + category,
        Status = DownloadStatus.Queued, QueueId = queue, QueueOrder = order,
        AddedAt = new DateTime(2026, 10, 17, 8, 0, 0, DateTimeKind.Local).AddMinutes(order),
    };

    public event Action? Changed;

    public IReadOnlyList<QueueDefinition> Queues => _queues.Queues;

    public bool IsRunning(string queueId) => _queues.IsRunning(queueId);

    /// <summary>
    /// Notify raises Changed after the queue exists and hands the new queue back.
    /// </summary>
    public QueueDefinition CreateQueue(string name) => Notify(_queues.CreateQueue(name));

    public void DeleteQueue(string queueId)
    {
        // ItemsInQueue returns a new list, so moving files out while looping does not change what
        // is being enumerated.
        foreach (var item in ItemsInQueue(queueId)) _downloads.MoveToQueue(item.Id, null);
        _queues.DeleteQueue(queueId);
        Changed?.Invoke();
    }

    public void UpdateQueue(QueueDefinition queue)
    {
        _queues.UpdateQueue(queue);
        Changed?.Invoke();
    }

    public void StartQueue(string queueId)
    {
        _queues.StartQueue(queueId);
        Changed?.Invoke();
    }

    public void StopQueue(string queueId)
    {
        _queues.StopQueue(queueId);
        Changed?.Invoke();
    }

    /// <summary>
    /// Sorted by QueueOrder, then by AddedAt for equal numbers; a queue with no files gives an
    /// empty list.
    /// </summary>
    public IReadOnlyList<DownloadItem> ItemsInQueue(string queueId) =>
        _downloads.Items.Where(i => i.QueueId == queueId).OrderBy(i => i.QueueOrder).ThenBy(i => i.AddedAt).ToList();

    /// <summary>Moves the download to place <paramref name="index"/> of its queue and numbers the queue afresh.</summary>
    public void Reorder(Guid downloadId, int index)
    {
        // An unknown id or a download in no queue changes nothing and raises no Changed.
        if (_downloads.Find(downloadId)?.QueueId is not { } queueId) return;
        var items = ItemsInQueue(queueId).ToList();
        var item = items.First(i => i.Id == downloadId);
        items.Remove(item);
        // The index is clamped to the list without the moved item. E.g. [A,B,C,D] with D moved to
        // 1: removing D leaves [A,B,C], and inserting at Math.Clamp(1,0,3)=1 gives [A,D,B,C].
        items.Insert(Math.Clamp(index, 0, items.Count), item);
        // Only items whose number differs are written; in the example A keeps 0, while D gets 1, B
        // gets 2 and C gets 3.
        for (var i = 0; i < items.Count; i++)
            if (items[i].QueueOrder != i) _downloads.Reorder(items[i].Id, i);
        Changed?.Invoke();
    }

    public void RemoveFromQueue(Guid downloadId)
    {
        // A null queue takes the file out of every queue rather than deleting the download.
        _downloads.MoveToQueue(downloadId, null);
        Changed?.Invoke();
    }

    private QueueDefinition Notify(QueueDefinition queue)
    {
        Changed?.Invoke();
        return queue;
    }
}
