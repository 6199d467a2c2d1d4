using System.Collections;
using System.Globalization;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Main;

/// <summary>
/// Sorts download rows by a column of the list. Text columns compare case-, kana- and
/// width-insensitively with numeric ordering, and empty texts sort last. The status column
/// sorts by a severity rank, then by progress. Ties break by the rows' original order, so
/// the order is stable.
/// </summary>
public sealed class DownloadRowComparer : IComparer
{
    public DownloadRowComparer(string column, bool descending)
    {
        Column = column;
        Descending = descending;
    }

    /// <summary>
    /// Every column of the list's header, in its order.
    /// </summary>
    public static readonly IReadOnlyList<string> Columns = new[]
    {
        "FileName", "Queue", "Size", "Status", "TimeLeft", "Rate", "LastTry", "Description",
    };

    public string Column { get; }
    public bool Descending { get; }

    /// <summary>
    /// Whether the column shows a value that changes while a download runs.
    /// </summary>
    public bool IsLive => Column is "Rate" or "TimeLeft" or "Status" or "Size";

    public int Compare(object? x, object? y)
    {
        if (ReferenceEquals(x, y))
            return 0;
        if (x is not DownloadRowViewModel a)
            return y is null ? 0 : -1;
        if (y is not DownloadRowViewModel b)
            return 1;

        int c = Column switch
        {
            "Size" => a.SizeBytes.CompareTo(b.SizeBytes),
            "Status" => StatusRank(a.Status).CompareTo(StatusRank(b.Status)) switch
            {
                // Equal severity: order by progress.
                0 => a.Progress.CompareTo(b.Progress),
                int order => order,
            },
            "TimeLeft" => EtaKey(a).CompareTo(EtaKey(b)),
            "Rate" => a.Speed.CompareTo(b.Speed),
            "LastTry" => Nullable.Compare(a.LastTryAt, b.LastTryAt),
            "Description" => CompareText(a.Description, b.Description),
            "Queue" => CompareText(a.QueueName, b.QueueName),
            _ => CompareText(a.FileName, b.FileName),
        };
        if (c == 0)
            c = a.Order.CompareTo(b.Order);
        return Descending ? -c : c;
    }

    private static int CompareText(string a, string b)
    {
        if (a.Length == 0)
            return b.Length == 0 ? 0 : 1;
        if (b.Length == 0)
            return -1;
        return Text.Compare(a, b, TextOptions);
    }

    /// <summary>
    /// Unknown finishes last either way.
    /// </summary>
    private static double EtaKey(DownloadRowViewModel row)
        => row.EtaSeconds >= 0 ? row.EtaSeconds : double.MaxValue;

    private static int StatusRank(DownloadStatus status) => status switch
    {
        DownloadStatus.Signaled => 0,
        DownloadStatus.Stopping => 1,
        DownloadStatus.Waiting => 2,
        DownloadStatus.Queued => 3,
        DownloadStatus.Paused => 4,
        DownloadStatus.Stalled => 5,
        DownloadStatus.Stopped => 6,
        _ => 7,
    };

    private static readonly CompareInfo Text = CultureInfo.InvariantCulture.CompareInfo;

    private const CompareOptions TextOptions = CompareOptions.IgnoreCase
        | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth | CompareOptions.NumericOrdering;
}
