/*
 * Turns one segment snapshot into a connection row's display: bytes received, a status text and an
 * active flag, with each refresh going through Update.
 */
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Main;

/// <summary>
/// One row of the Connections tab: a segment of the downloaded file that receives (or
/// received) data on its behalf.
/// </summary>
public sealed class ConnectionRowViewModel : Observable, IConnectionRow
{
    private string _downloaded = "";
    private string _info = "";
    private bool _active;

    public ConnectionRowViewModel(int number)
    {
        Number = number;
    }

    public int Number { get; }
    public string DownloadedText => _downloaded;
    public string InfoText => _info;
    public bool IsActive => _active;

    internal void Update(in SegmentSnapshot segment)
    {
        // An End below zero means the segment's end is unknown, so its length is 0 and it never
        // counts as complete; Start 100 and End 199 give 100 bytes, complete once Downloaded
        // reaches 100.
        long length = segment.End >= 0 ? segment.End - segment.Start + 1 : 0;
        bool complete = segment.End >= 0 && segment.Downloaded >= length;
        // A negative Downloaded is shown as zero bytes.
        SetText(ref _downloaded, Format.Bytes(Math.Max(0, segment.Downloaded)), nameof(DownloadedText));
        // An active segment shows its speed only while that speed is above zero.
        string info = segment.Active
            ? (segment.Speed > 0 ? Loc.Format("S.Shell.Connection.ReceivingAt", Format.Speed(segment.Speed))
                                 : Loc.Get("S.Detail.Receiving"))
            : (complete ? Loc.Get("S.Status.Complete") : Loc.Get("S.Detail.Idle"));
        SetText(ref _info, info, nameof(InfoText));
        Set(ref _active, segment.Active, nameof(IsActive));
    }
}
