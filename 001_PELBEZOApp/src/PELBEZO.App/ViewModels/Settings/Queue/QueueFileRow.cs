/*
 * Shows one queued download as a row in the dialog. The constructor fixes the id, and Update
 * rewrites the name, position, size and status in place, each setter raising only when its value
 * differs. Status drives a localized word and a numeric tone, and StatusWords gives the distinct
 * words for measuring.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Pelbezo.App.Localization;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Settings;

/// One queued download with just what the dialog shows. The row carries the
/// download's id; `Update` refreshes it in place. `FileName` falls back to the URL.
public sealed class QueueFileRow : ViewModelBase
{
    public QueueFileRow(DownloadItem item, int position)
    {
        Id = item.Id;
        Update(item, position);
    }

    public Guid Id { get; }

    private string _fileName = "";
    public string FileName { get => _fileName; private set => Set(ref _fileName, value); }

    private string _positionText = "";
    public string PositionText { get => _positionText; private set => Set(ref _positionText, value); }

    private string _sizeText = "";
    public string SizeText { get => _sizeText; private set => Set(ref _sizeText, value); }

    private DownloadStatus _status;
    public DownloadStatus Status
    {
        get => _status;
        // A status change also raises the derived word and tone.
        private set { if (Set(ref _status, value)) Raise(nameof(StatusText), nameof(StatusTone)); }
    }

    internal void Update(DownloadItem item, int position)
    {
        // A blank file name shows the URL instead.
        FileName = string.IsNullOrWhiteSpace(item.FileName) ? item.Url : item.FileName;
        PositionText = position.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // An unknown size (0 or less) shows as empty rather than as zero bytes.
        SizeText = item.TotalBytes > 0 ? Format.Bytes(item.TotalBytes) : "";
        Status = item.Status;
    }

    /// <summary>
    /// Only the status word is raised again; the other texts are kept as they are.
    /// </summary>
    internal void Refresh() => Raise(nameof(StatusText));

    public string StatusText => Word(Status);

    /// Every status word, so the dialog can measure its widest once.
    public static IEnumerable<string> StatusWords() => Enum.GetValues<DownloadStatus>().Select(Word).Distinct();

    /// <summary>
    /// Any status not listed here, including Queued, uses the Queued word.
    /// </summary>
    private static string Word(DownloadStatus status) => status switch
    {
        DownloadStatus.Downloading => Loc.Get("S.Status.Downloading"),
        DownloadStatus.Connecting => Loc.Get("S.Status.Connecting"),
        DownloadStatus.Complete => Loc.Get("S.Status.Complete"),
        DownloadStatus.Error => Loc.Get("S.Status.Error"),
        DownloadStatus.Paused => Loc.Get("S.Status.Paused"),
        DownloadStatus.Merging => Loc.Get("S.Status.Merging"),
        DownloadStatus.NotStarted => Loc.Get("S.Status.NotStarted"),
        _ => Loc.Get("S.Status.Queued")
    };

    /// `0` neutral, `1` done, `2` paused, `3` failed, `4` active.
    public int StatusTone => Status switch
    {
        DownloadStatus.Complete => 1,
        DownloadStatus.Paused => 2,
        DownloadStatus.Error => 3,
        DownloadStatus.Connecting or DownloadStatus.Downloading or DownloadStatus.Merging => 4,
        _ => 0
    };
}
