using Pelbezo.App.Localization;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// A queue choice for a per-category setting. Id identifies the queue; Name is the stored
/// custom name, used directly for a queue that has one.
/// </summary>
public sealed class QueueOption : ViewModelBase
{
    private string? _name;

    public QueueOption(string id, string? name)
    {
        _name = name;
        Id = id;
    }

    public string Id { get; }

    public override string ToString() => Label;

    /// <summary>
    /// The main and sync queues have translated names; a custom queue shows its own name, and
    /// one that hasn't been named yet reads as a new queue.
    /// </summary>
    public string Label => Id switch
    {
        "main" => Loc.Get("S.Queue.Main"),
        "sync" => Loc.Get("S.Queue.Sync"),
        _ => string.IsNullOrWhiteSpace(_name) ? Loc.Get("S.Queue.New") : _name,
    };

    public void Refresh() => Raise(nameof(Label));
}
