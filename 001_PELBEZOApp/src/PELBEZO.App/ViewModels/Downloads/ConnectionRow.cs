using System.ComponentModel;
using Pelbezo.App.Localization;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// One connection (segment) of the progress window's list. Rows are reused from tick to tick
/// and dropped without ceremony, so they carry no language subscription of their own: the
/// texts are rebuilt on every update.
/// </summary>
public sealed class ConnectionRow : INotifyPropertyChanged
{
    public ConnectionRow(int index, SegmentSnapshot segment, DownloadStatus status)
    {
        Index = index;
        Update(segment, status);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>1-based, as the list numbers the connections.</summary>
    public int Index { get; }
    public string DownloadedText { get; private set; } = "";
    public string InfoText { get; private set; } = "";
    public bool IsActive { get; private set; }

    private SegmentSnapshot _segment;
    private DownloadStatus _status;

    /// <summary>Words the last figures again, after a language switch.</summary>
    public void Refresh() => Update(_segment, _status);

    public void Update(SegmentSnapshot segment, DownloadStatus status)
    {
        (_segment, _status) = (segment, status);
        long length = segment.End >= 0 ? segment.End - segment.Start + 1 : 0;
        bool complete = status == DownloadStatus.Completed || (segment.End >= 0 && segment.Downloaded >= length);
        DownloadedText = Format.Bytes(Math.Max(0, segment.Downloaded));
        IsActive = segment.Active;
        InfoText = segment.Active
            ? (segment.Speed > 0 ? Loc.Format("S.Shell.Connection.ReceivingAt", Format.Speed(segment.Speed)) : Loc.Get("S.Detail.Receiving"))
            : complete ? Loc.Get("S.Status.Complete") : Loc.Get("S.Detail.Idle");
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
