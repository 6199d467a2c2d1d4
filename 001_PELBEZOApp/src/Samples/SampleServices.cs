/*
 * Two in-process implementations of the queue-manager and license-service interfaces keep all
 * their state in fields. The queue manager keeps queue definitions in a list and running ids in a
 * set, and raises started or stopped events only when that set actually changes. The license
 * service holds a current license and can hold a pending one, which is applied the next time
 * Current is read and fires Changed then.
 */
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Main.Samples;

public sealed class InMemoryQueueManager : IQueueManager
{
    private readonly List<QueueDefinition> _queues;
    /// <summary>
    /// The results of Add and Remove on this set decide whether a start or stop changes anything,
    /// so repeated calls raise no duplicate events.
    /// </summary>
    private readonly HashSet<string> _running = new(StringComparer.Ordinal);

    public InMemoryQueueManager(IEnumerable<QueueDefinition>? queues = null)
    {
        // With no queues given, it seeds two built-in queues, main and sync. A given sequence is
        // copied into a new list.
        _queues = queues is null
            ? [new() { Id = "main", BuiltIn = true }, new() { Id = "sync", BuiltIn = true }]
            : queues.ToList();
    }

    /// <summary>
    /// Returns an array copy, so callers can't change the list, though the QueueDefinition objects
    /// are shared.
    /// </summary>
    public IReadOnlyList<QueueDefinition> Queues => _queues.ToArray();

    public bool IsRunning(string queueId) => _running.Contains(queueId);

    public void StartQueue(string queueId)
    {
        var queue = _queues.FirstOrDefault(q => q.Id == queueId);
        // Unknown ids return silently, and so do queues already running, since Add returns false
        // for an id already present.
        if (queue is null || !_running.Add(queueId))
        {
            return;
        }

        queue.Running = true;
        QueueStarted?.Invoke(queue);
    }

    public void StopQueue(string queueId)
    {
        var queue = _queues.FirstOrDefault(q => q.Id == queueId);
        if (queue is null || !_running.Remove(queueId))
        {
            return;
        }

        queue.Running = false;
        QueueStopped?.Invoke(queue);
    }

    public QueueDefinition CreateQueue(string name)
    {
        // The id is "q" plus the first 8 hex digits of a dashless GUID, e.g. "q1a2b3c4d". It is
        // not checked against existing ids.
        var queue = new QueueDefinition { Id = "q" + Guid.NewGuid().ToString("N")[..8], Name = name };
        _queues.Add(queue);
        return queue;
    }

    public void DeleteQueue(string queueId)
    {
        // Built-in queues stay in the list, but the id is removed from the running set below
        // either way.
        _queues.RemoveAll(q => q.Id == queueId && !q.BuiltIn);
        _running.Remove(queueId);
    }

    public void UpdateQueue(QueueDefinition queue)
    {
        // Replaces the entry by id. An unknown id is ignored rather than added, and the running
        // set is left as it is.
        int index = _queues.FindIndex(q => q.Id == queue.Id);
        if (index >= 0)
        {
            _queues[index] = queue;
        }
    }

    public void CheckSchedulesNow()
    {
    }

    public event Action<QueueDefinition>? QueueStarted;
    public event Action<QueueDefinition>? QueueStopped;
    public event Action<QueueDefinition, CompletionAction>? QueueCompleted;
}

public sealed class FixedLicenseService : ILicenseService
{
    private LicenseInfo _current;
    private LicenseInfo? _next;

    public FixedLicenseService(LicenseInfo current) => _current = current;

    public static FixedLicenseService Trial(int daysLeft) => new(new LicenseInfo
    {
        State = LicenseState.Trial,
        TrialDaysLeft = daysLeft
    });

    public static FixedLicenseService Licensed() => new(new LicenseInfo
    {
        State = LicenseState.Licensed,
        LicensedTo = "Alex Morgan",
        Edition = "Lifetime"
    });

    public LicenseInfo Current
    {
        get
        {
            // The pending value is cleared before Set, so Changed handlers that read Current don't
            // apply it a second time.
            var next = _next;
            if (next is not null)
            {
                _next = null;
                Set(next);
            }
            return _current;
        }
    }

    public void ExpireAtNextRead(LicenseInfo next) => _next = next;

    /// <summary>
    /// Reads _current directly, so a pending license is not applied until Current is read.
    /// </summary>
    public bool CanDownload => _current.State != LicenseState.Expired;

    public string Activate(string key) => Localization.Loc.Get("S.License.Invalid");

    public void Deactivate()
    {
    }

    public void Set(LicenseInfo info)
    {
        _current = info;
        // Changed fires on every Set, even when the same info is set again.
        Changed?.Invoke(info);
    }

    public event Action<LicenseInfo>? Changed;
}
