using Pelbezo.Core.Models;

namespace Pelbezo.Core.Downloads;

/// <summary>
/// The download queues (CoreServices.Queues): kept in settings, started and stopped by hand, by the command
/// line and by their schedules. Events are raised off the UI thread.
/// </summary>
public interface IQueueManager
{
    /// <summary>A copy of the queues in settings order; the main queue is always there.</summary>
    IReadOnlyList<QueueDefinition> Queues { get; }

    bool IsRunning(string queueId);

    /// <summary>Starts the queue's downloads in their order. A queue with nothing to do does not start.</summary>
    void StartQueue(string queueId);

    /// <summary>Stops the queue and pauses the downloads it is running.</summary>
    void StopQueue(string queueId);

    QueueDefinition CreateQueue(string name);

    /// <summary>Deletes a queue of the user's; its downloads stay in the list, outside any queue.</summary>
    void DeleteQueue(string queueId);

    /// <summary>Saves a queue's edited settings and schedule.</summary>
    void UpdateQueue(QueueDefinition queue);

    /// <summary>Looks at the schedules at once, after the computer wakes or its clock is changed.</summary>
    void CheckSchedulesNow();

    event Action<QueueDefinition>? QueueStarted;
    event Action<QueueDefinition>? QueueStopped;

    /// <summary>A queue ran out of work; the action is what the user chose to happen then.</summary>
    event Action<QueueDefinition, CompletionAction>? QueueCompleted;
}
