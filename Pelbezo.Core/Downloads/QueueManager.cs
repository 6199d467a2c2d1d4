using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Downloads;

/// <summary>
/// Runs the download queues kept in settings over the download manager. A running queue starts its files in
/// their queue order, no more than its MaxConcurrent at once, starts the next whenever one ends, gives a failed
/// file RetryFailed more tries, and when nothing is left raises <see cref="QueueCompleted"/> once with the
/// queue's completion action. A periodic queue instead goes round again after its RepeatEveryMinutes and runs
/// until it is stopped. A timer on the injected clock starts and stops queues at their scheduled times.
/// </summary>
public sealed class QueueManager : IQueueManager, IDisposable
{
    /// <summary>How often the schedules are looked at; a start runs at most this late.</summary>
    internal static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(15);

    private readonly IDownloadManager _downloads;
    private readonly SettingsService _settings;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private readonly Dictionary<string, QueueRun> _runs = new(StringComparer.Ordinal);
    private readonly ITimer _timer;
    private DateTimeOffset _lastCheck;
    private bool _disposed;

    /// <summary>One pass of a running queue.</summary>
    private sealed class QueueRun
    {
        /// <summary>Files this pass started that have not ended yet.</summary>
        public readonly HashSet<Guid> Started = [];

        /// <summary>Files picked whose Start call has not returned, so their old state is not read as a pause.</summary>
        public readonly HashSet<Guid> Pending = [];

        /// <summary>Files this pass is finished with: completed, out of tries, or paused by the user.</summary>
        public readonly HashSet<Guid> Done = [];

        public readonly Dictionary<Guid, int> Retries = [];

        /// <summary>Set while a periodic queue waits for its next pass.</summary>
        public DateTimeOffset? NextPass;
    }

    public QueueManager(IDownloadManager downloads, SettingsService settings, TimeProvider? clock = null)
    {
        _downloads = downloads;
        _settings = settings;
        _clock = clock ?? TimeProvider.System;
        // The first check looks back only to this moment, so start and stop times that passed
        // while the app was closed are not carried out late.
        _lastCheck = _clock.GetUtcNow();

        _downloads.ItemAdded += OnItemEvent;
        _downloads.ItemChanged += OnItemEvent;
        _downloads.ItemRemoved += OnItemEvent;
        _downloads.ItemCompleted += OnItemEvent;
        _downloads.ItemFailed += OnItemEvent;

        // A queue that was running when the app closed goes on where it was.
        foreach (var queue in Queues.Where(q => q.Running))
        {
            // Cleared first because StartQueue sets it again only when the queue has work, so a
            // queue with nothing left is no longer saved as running.
            queue.Running = false;
            StartQueue(queue.Id);
        }
        // Created after the restarts above, so the first tick comes one TickInterval after
        // construction.
        _timer = _clock.CreateTimer(_ => OnTick(), null, TickInterval, TickInterval);
    }

    public IReadOnlyList<QueueDefinition> Queues
    {
        // A copy of the list, so callers can enumerate it while queues are added or removed; the
        // definitions in it are the stored objects, not copies.
        get { lock (_gate) return [.. _settings.Current.Queues]; }
    }

    public event Action<QueueDefinition>? QueueStarted;
    public event Action<QueueDefinition>? QueueStopped;
    public event Action<QueueDefinition, CompletionAction>? QueueCompleted;

    public bool IsRunning(string queueId)
    {
        lock (_gate) return _runs.ContainsKey(queueId);
    }

    public void StartQueue(string queueId)
    {
        QueueDefinition queue;
        lock (_gate)
        {
            queue = Get(queueId);
            // An unknown id throws before this check; starting a queue that already runs does
            // nothing.
            if (_runs.ContainsKey(queueId)) return;
            var items = ItemsIn(queueId);
            // A periodic queue fetches finished files again, so any file counts as work; otherwise
            // only unfinished ones do.
            var hasWork = IsPeriodic(queue) ? items.Count > 0 : items.Any(i => !IsComplete(i));
            if (!hasWork)
            {
                Log.Info("Queue " + queueId + " has nothing to download and was not started");
                return;
            }
            _runs[queueId] = new QueueRun();
            queue.Running = true;
            queue.RunningSince = _clock.GetUtcNow().UtcDateTime;
        }
        // Save, the event and Pump run outside the lock, since Save raises the settings' Changed
        // event and handlers may call back in.
        Save();
        Log.Info("Queue " + queueId + " started");
        QueueStarted?.Invoke(queue);
        Pump(queueId);
    }

    public void StopQueue(string queueId)
    {
        QueueDefinition queue;
        QueueRun? run;
        lock (_gate)
        {
            queue = Get(queueId);
            // Removing the run under the lock makes a second stop a no-op and makes any later Pump
            // of this queue return at once.
            if (!_runs.Remove(queueId, out run)) return;
            queue.Running = false;
            queue.RunningSince = null;
        }
        Save();
        // Pause also takes back a file still waiting in the manager for a free slot.
        foreach (var id in run.Started) _downloads.Pause(id);
        Log.Info("Queue " + queueId + " stopped");
        QueueStopped?.Invoke(queue);
    }

    public QueueDefinition CreateQueue(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A queue needs a name.", nameof(name));
        QueueDefinition queue;
        lock (_gate)
        {
            var queues = _settings.Current.Queues;
            string id;
            // Eight hex digits of a new GUID after "q"; on a clash with an existing id another is
            // drawn.
            do id = "q" + Guid.NewGuid().ToString("N")[..8];
            while (queues.Any(q => q.Id == id));
            queue = new QueueDefinition { Id = id, Name = name.Trim() };
            queues.Add(queue);
        }
        Save();
        return queue;
    }

    public void DeleteQueue(string queueId)
    {
        lock (_gate)
        {
            // Checked before StopQueue, so a built-in queue is not stopped either.
            if (Get(queueId).BuiltIn)
                throw new InvalidOperationException("The built-in queue " + queueId + " cannot be deleted.");
        }
        // Stopped first so its files are paused and the run is gone before the moves below report
        // them.
        StopQueue(queueId);
        // The files stay in the download list without a queue.
        foreach (var item in ItemsIn(queueId)) _downloads.MoveToQueue(item.Id, null);
        lock (_gate) _settings.Current.Queues.RemoveAll(q => q.Id == queueId);
        Save();
    }

    public void UpdateQueue(QueueDefinition queue)
    {
        lock (_gate)
        {
            var queues = _settings.Current.Queues;
            var index = queues.FindIndex(q => q.Id == queue.Id);
            if (index < 0) throw new ArgumentException("No queue " + queue.Id + ".", nameof(queue));
            var current = queues[index];
            if (!current.BuiltIn && string.IsNullOrWhiteSpace(queue.Name))
                throw new ArgumentException("A queue needs a name.", nameof(queue));
            // The stored definition is replaced by a new object, so a definition fetched earlier
            // no longer reflects the settings. Running, RunningSince and a built-in name always
            // come from the stored one, so a caller cannot change them. A MaxConcurrent of 0
            // becomes 1.
            queues[index] = new QueueDefinition
            {
                Id = current.Id,
                Name = current.BuiltIn ? current.Name : queue.Name.Trim(),
                BuiltIn = current.BuiltIn,
                MaxConcurrent = Math.Clamp(queue.MaxConcurrent, 1, SettingsService.MaxConnections),
                RetryFailed = Math.Clamp(queue.RetryFailed, 0, 100),
                OnComplete = queue.OnComplete,
                Running = current.Running,
                RunningSince = current.RunningSince,
                Schedule = queue.Schedule,
            };
        }
        Save();
        // A larger MaxConcurrent takes effect at once.
        Pump(queue.Id);
    }

    public void CheckSchedulesNow()
    {
        var now = _clock.GetUtcNow();
        DateTimeOffset from;
        lock (_gate)
        {
            // The window from the last check to now is taken and moved on under the lock, so the
            // timer and a manual call never both carry out the same time.
            if (_disposed) return;
            from = _lastCheck;
            _lastCheck = now;
        }
        var zone = _clock.LocalTimeZone;
        foreach (var queue in Queues)
        {
            // A failing schedule does not keep the other queues from being checked.
            try { CheckSchedule(queue, from, now, zone); }
            catch (Exception ex) { Log.Warn("The schedule of queue " + queue.Id + " could not be carried out", ex); }
        }
    }

    /// <summary>
    /// Carries out what fell due between the last look and now. After sleep both a start and a stop time may
    /// have passed; the later one is what holds. A stop time applies every day, so a run that goes past
    /// midnight stops the next morning even when that is not one of the start days.
    /// </summary>
    private void CheckSchedule(QueueDefinition queue, DateTimeOffset from, DateTimeOffset now, TimeZoneInfo zone)
    {
        // A clock that did not move or went back gives an empty window, and nothing is due.
        if (queue.Schedule is { } s && now > from)
        {
            DateTimeOffset? start = s.StartEnabled ? QueueSchedule.NextOccurrence(s.StartTime, from, zone, s.Days) : null;
            // An empty day list makes the stop time apply every day.
            DateTimeOffset? stop = s.StopEnabled ? QueueSchedule.NextOccurrence(s.StopTime, from, zone, []) : null;
            // A next occurrence after now has not come yet, so nothing of that kind fell due in
            // the window.
            if (start > now) start = null;
            if (stop > now) stop = null;
            // When both fell due, the later one holds: a window from 08:00 to 18:00 with start
            // 09:00 and stop 17:00 stops the queue.
            if (start is not null && (stop is null || start > stop))
            {
                Log.Info("Queue " + queue.Id + " starts on its schedule");
                StartQueue(queue.Id);
                // No days means the schedule runs once.
                if (s.Days.Count == 0)
                {
                    // A schedule for once has had its turn.
                    lock (_gate) s.StartEnabled = false;
                    Save();
                }
                return;
            }
            // A stop time with no running queue changes nothing.
            if (stop is not null && IsRunning(queue.Id))
            {
                Log.Info("Queue " + queue.Id + " stops on its schedule");
                StopQueue(queue.Id);
                return;
            }
        }
        bool nextPass;
        lock (_gate)
        {
            // A run without NextPass never qualifies. A fresh QueueRun forgets Done and Retries,
            // so the next pass picks every file again.
            nextPass = _runs.TryGetValue(queue.Id, out var run) && run.NextPass <= now;
            if (nextPass) _runs[queue.Id] = new QueueRun();
        }
        if (nextPass) Pump(queue.Id);
    }

    private void OnTick()
    {
        // Nothing thrown by a check leaves the timer callback.
        try { CheckSchedulesNow(); }
        catch (Exception ex) { Log.Warn("Checking the queue schedules failed", ex); }
    }

    // ---------- the running queues ----------

    /// <summary>
    /// Every report of the download manager comes here: the file's state says what happened, so a report
    /// that arrives late (the file already restarted) changes nothing. A file the queue started ends as
    /// complete, failed (tried again while tries are left) or paused by the user, moved away or removed (this
    /// pass is done with it); a file of a running queue that is not running may be new work or free a slot.
    /// Progress reports of running files are passed over cheaply.
    /// </summary>
    private void OnItemEvent(DownloadItem item)
    {
        // Pumps are collected and run after the lock is released, since Pump calls into the
        // download manager.
        var pump = new List<string>();
        lock (_gate)
        {
            foreach (var (id, run) in _runs)
            {
                // While Start has not returned, the file still shows its old state, which would be
                // read as an end.
                if (run.Pending.Contains(item.Id)) continue;
                if (!run.Started.Contains(item.Id))
                {
                    if (item.QueueId == id && !item.IsActive) pump.Add(id);
                    continue;
                }
                // Removed from the list or moved to another queue.
                var gone = _downloads.Find(item.Id) is null || item.QueueId != id;
                // Still running, or waiting in the manager for a free slot.
                if (!gone && (item.IsActive || item.Status == DownloadStatus.Queued)) continue;
                run.Started.Remove(item.Id);
                var tries = run.Retries.GetValueOrDefault(item.Id);
                // Tries are counted per pass. With RetryFailed 2 a file that keeps failing is
                // started three times and is then done.
                if (!gone && IsFailed(item) && tries < RetryLimit(id))
                    run.Retries[item.Id] = tries + 1;   // stays pickable: the pump starts it again
                else
                    run.Done.Add(item.Id);
                pump.Add(id);
            }
        }
        foreach (var id in pump) Pump(id);
    }

    /// <summary>Starts what the queue has room for, or ends the pass when nothing is left.</summary>
    private void Pump(string queueId)
    {
        var toStart = new List<(Guid Id, bool Again)>();
        QueueDefinition? completed = null;
        lock (_gate)
        {
            // A periodic queue waiting for its next pass starts nothing.
            if (_disposed || !_runs.TryGetValue(queueId, out var run) || run.NextPass is not null) return;
            var queue = Find(queueId);
            if (queue is null) return;
            var periodic = IsPeriodic(queue);
            var items = ItemsIn(queueId);
            // Files the queue handed over count even while the manager holds them for a free slot.
            var inFlight = items.Count(i => i.IsActive || run.Started.Contains(i.Id));
            foreach (var item in items)
            {
                // Items come in queue order, so the earliest files take the free slots.
                if (inFlight >= queue.MaxConcurrent) break;
                // A file already running, even one started outside the queue, takes a slot and is
                // not started again.
                if (run.Done.Contains(item.Id) || run.Started.Contains(item.Id) || item.IsActive) continue;
                if (IsComplete(item) && !periodic) continue;
                run.Started.Add(item.Id);
                run.Pending.Add(item.Id);
                // Again is true only for a completed file, which only a periodic queue picks.
                toStart.Add((item.Id, IsComplete(item)));
                inFlight++;
            }
            // The pass ends only when nothing runs and no started file is still waiting for its
            // report.
            if (inFlight == 0 && run.Started.Count == 0)
            {
                if (periodic)
                {
                    // IsPeriodic guarantees a schedule with RepeatEveryMinutes above 0.
                    run.NextPass = _clock.GetUtcNow().AddMinutes(queue.Schedule!.RepeatEveryMinutes);
                    Log.Info("Queue " + queueId + " goes round again at " + run.NextPass.Value.ToString("u"));
                }
                else
                {
                    // Removed before QueueCompleted is raised, so handlers see the queue as
                    // stopped and may start it again.
                    _runs.Remove(queueId);
                    queue.Running = false;
                    queue.RunningSince = null;
                    completed = queue;
                }
            }
        }
        foreach (var (id, again) in toStart)
        {
            try
            {
                // A periodic queue fetches its finished files again to pick up their new versions.
                if (again) _downloads.Redownload(id);
                else _downloads.Start(id);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
            {
                Log.Warn("Queue " + queueId + " could not start " + id, ex);
                lock (_gate)
                {
                    // A file that cannot start is done for this pass rather than picked again by
                    // the next Pump, which fills its slot.
                    if (_runs.TryGetValue(queueId, out var run) && run.Started.Remove(id)) run.Done.Add(id);
                }
                Pump(queueId);
            }
            finally
            {
                lock (_gate)
                {
                    // Runs on success and failure; from here on the file's reports are read
                    // normally.
                    if (_runs.TryGetValue(queueId, out var run)) run.Pending.Remove(id);
                }
            }
        }
        if (completed is not null)
        {
            // Raised once per pass, because only the call that removed the run under the lock gets
            // here.
            Save();
            Log.Info("Queue " + queueId + " completed");
            QueueCompleted?.Invoke(completed, completed.OnComplete);
        }
    }

    // ---------- helpers ----------

    private List<DownloadItem> ItemsIn(string queueId) =>
        [.. _downloads.Items.Where(i => i.QueueId == queueId).OrderBy(i => i.QueueOrder)];

    /// <summary>
    /// No schedule, or a repeat of 0 or less, means the queue runs once.
    /// </summary>
    private static bool IsPeriodic(QueueDefinition queue) => queue.Schedule is { RepeatEveryMinutes: > 0 };

    private static bool IsComplete(DownloadItem item) => item.Status == DownloadStatus.Completed;

    /// <summary>An Incomplete file (the server closed early) is tried again like a failed one.</summary>
    private static bool IsFailed(DownloadItem item) => item.Status is DownloadStatus.Failed or DownloadStatus.Incomplete;

    /// <summary>
    /// A deleted queue gives no retries.
    /// </summary>
    private int RetryLimit(string queueId) => Find(queueId)?.RetryFailed ?? 0;

    private QueueDefinition? Find(string queueId) =>
        _settings.Current.Queues.FirstOrDefault(q => q.Id == queueId);

    private QueueDefinition Get(string queueId) =>
        Find(queueId) ?? throw new ArgumentException("No queue " + queueId + ".", nameof(queueId));

    /// <summary>Called outside the lock, as Save raises the settings' Changed event. Queue state is kept in
    /// memory as well, so a settings file that cannot be written costs only the state after a restart.</summary>
    private void Save()
    {
        try { _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // InvalidOperationException: another thread changed the settings while they were written.
            Log.Warn("The queues could not be saved", ex);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Later ticks and pumps see the flag and return. Running queues are not stopped, so
            // they stay saved as running and resume at the next construction.
            _disposed = true;
        }
        _timer.Dispose();
        _downloads.ItemAdded -= OnItemEvent;
        _downloads.ItemChanged -= OnItemEvent;
        _downloads.ItemRemoved -= OnItemEvent;
        _downloads.ItemCompleted -= OnItemEvent;
        _downloads.ItemFailed -= OnItemEvent;
    }
}
