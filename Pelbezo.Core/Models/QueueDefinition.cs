namespace Pelbezo.Core.Models;

/// <summary>A download queue as stored in settings. The main and synchronization queues are built in and always
/// exist.</summary>
public sealed class QueueDefinition
{
    public const string MainQueueId = "main";
    public const string SynchronizationQueueId = "sync";

    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public bool BuiltIn { get; set; }

    /// <summary>Downloads the queue runs at once (1..32).</summary>
    public int MaxConcurrent { get; set; } = 1;

    /// <summary>How many times a failed download is retried before the queue moves on (0..100).</summary>
    public int RetryFailed { get; set; }

    public CompletionAction OnComplete { get; set; }

    public bool Running { get; set; }

    public DateTime? RunningSince { get; set; }

    public ScheduleDefinition? Schedule { get; set; }
}
