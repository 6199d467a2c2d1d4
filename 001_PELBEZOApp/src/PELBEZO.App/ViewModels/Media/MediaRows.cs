using System.Threading;
using System.Windows.Media;
using Pelbezo.App.Localization;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>One stream the browser caught on the page, offered when yt-dlp cannot read it.</summary>
public sealed class StreamRowViewModel : ViewModelBase
{
    public StreamRowViewModel(SniffedStream stream)
    {
        Stream = stream;
        IsAdaptive = stream.Kind is "hls" or "dash";
        Height = MediaText.StreamHeight(stream.Url);
        Quality = Height is { } h ? h + "p" : "";
        // A manifest is a list of streams, not a file of one container.
        Container = IsAdaptive ? "" : MediaText.StreamContainer(stream) ?? "";
        Address = MediaText.StreamAddress(stream.Url);
    }

    public SniffedStream Stream { get; }
    public string Url => Stream.Url;
    public string Kind => MediaText.StreamKind(Stream);
    public bool IsAdaptive { get; }
    public int? Height { get; }
    public string Quality { get; }
    public string Container { get; }
    public string SizeText => MediaText.Size(Stream.Size ?? 0, approximate: false);
    public string Address { get; }

    /// <summary>The kind and size are worded in the interface language.</summary>
    public void RaiseTexts() => RaiseAll();

    public override string ToString() => string.Join(" · ", new[] { Kind, Quality, Container, SizeText }.Where(p => p.Length > 0));
}

/// <summary>One subtitle track of a video, ticked to be downloaded with it.</summary>
public sealed class SubtitleRowViewModel : ViewModelBase
{
    public SubtitleRowViewModel(SubtitleTrack track)
    {
        Track = track;
        (Name, Caption) = MediaText.SubtitleNames(track);
        // The list groups written tracks apart from the site's automatic captions.
        Group = Loc.Get(track.IsAutomatic ? "S.Media.Subs.Group.Auto" : "S.Media.Subs.Group.Manual");
    }

    public SubtitleTrack Track { get; }
    public string Code => Track.Language;
    public bool IsAutomatic => Track.IsAutomatic;
    public string Name { get; }
    public string Caption { get; }
    public string Group { get; }

    private bool _isChecked;
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }

    /// <summary>The search box matches the label, the language line or the code.</summary>
    public bool Matches(string? search) => string.IsNullOrWhiteSpace(search)
        || Name.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)
        || Caption.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)
        || Code.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase);

    public override string ToString() => Name;
}

/// <summary>One video of a playlist; every row starts ticked.</summary>
public sealed class PlaylistRowViewModel : ViewModelBase
{
    private int _thumbnailClaimed;

    public PlaylistRowViewModel(PlaylistEntry entry, int position)
    {
        Entry = entry;
        Position = position;
    }

    public PlaylistEntry Entry { get; }
    /// <summary>1-based place in the list, as the range boxes count.</summary>
    public int Position { get; }
    public string Title => string.IsNullOrWhiteSpace(Entry.Title) ? Entry.Url : Entry.Title!;
    public string? Channel => Entry.Channel;
    public string DurationText => MediaText.Duration(Entry.Duration);

    private bool _isChecked = true;
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }

    private ImageSource? _thumbnail;
    public ImageSource? Thumbnail { get => _thumbnail; set => Set(ref _thumbnail, value); }

    /// <summary>True for the first caller only: a row scrolled into view again loads nothing twice.</summary>
    public bool ClaimThumbnailLoad() => Interlocked.Exchange(ref _thumbnailClaimed, 1) == 0;

    public override string ToString() => Title;
}

/// <summary>One video of a post that holds several, read on demand.</summary>
public sealed class EntryTileViewModel : ViewModelBase
{
    public EntryTileViewModel(int index) => Index = index;

    /// <summary>1-based, as yt-dlp numbers the entries.</summary>
    public int Index { get; }

    /// <summary>Set once the entry's read has begun, so it is never asked twice.</summary>
    public bool FetchStarted { get; set; }

    /// <summary>The file name typed while this entry was shown, carried back when it is shown again.</summary>
    public string? EditedFileName { get; set; }

    private MediaInfo? _info;
    public MediaInfo? Info { get => _info; set { if (Set(ref _info, value)) RaiseCaption(); } }

    /// <summary>The video's title, or "Video 3" until it is known.</summary>
    public string Caption => _info?.Title is { Length: > 0 } title ? title : Loc.Format("S.Media.Entries.Entry", Index);

    public void RaiseCaption() => Raise(nameof(Caption));

    private bool _isChecked;
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }

    private bool _isCurrent;
    public bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value); }

    private bool _isLoading = true;
    public bool IsLoading { get => _isLoading; set => Set(ref _isLoading, value); }

    private bool _hasNoVideo;
    public bool HasNoVideo { get => _hasNoVideo; set => Set(ref _hasNoVideo, value); }

    private string _durationText = "";
    public string DurationText { get => _durationText; set => Set(ref _durationText, value); }

    private ImageSource? _thumbnail;
    public ImageSource? Thumbnail { get => _thumbnail; set => Set(ref _thumbnail, value); }
}
