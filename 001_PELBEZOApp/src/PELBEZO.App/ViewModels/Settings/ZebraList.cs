using System.Collections.ObjectModel;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// A fixed list of rows a page shows striped (alternating backgrounds, AlternationCount 2 in its view).
/// Read-only: striping is by position, and these rows never change once the page is built.
/// </summary>
public sealed class ZebraList<T> : ReadOnlyCollection<T>
{
    public ZebraList(IEnumerable<T> items)
        : base(items.ToList())
    {
    }
}
