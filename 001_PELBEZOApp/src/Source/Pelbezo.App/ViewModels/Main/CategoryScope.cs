namespace Pelbezo.App.ViewModels.Main;

/// <summary>
/// Which subset of the download list a category of the tree on the left shows. Held by the
/// category itself rather than derived from its <see cref="CategoryViewModel.Key"/>, because
/// a family of queues or of storage categories shares one scope but differs by key.
/// </summary>
public enum CategoryScope
{
    All,
    /// <summary>All Downloads and the storage categories — everything that has not finished.</summary>
    Unfinished,
    Finished,
    /// <summary>All Queues and the queues themselves.</summary>
    Queues,
    /// <summary>One queue — <see cref="CategoryViewModel.QueueId"/> names its members.</summary>
    Queue,
    /// <summary>Grabber projects. No downloads of their own until one is started.</summary>
    Grabber,
}
