using Pelbezo.App.Localization;
using Pelbezo.App.Services;
using Pelbezo.Core.Grabber;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Settings
{
    /// <summary>Property-grid choice for the extension filter: a concrete extension plus
    /// its count, or an "any" row.</summary>
    public sealed record ExtensionOption(string Extension, int Count, string Label)
    {
        public override string ToString() => Extension.Length > 0 ? Label : Loc.Get("S.Grabber.AnyExtension");
    }

    /// <summary>Category filter entry; <see cref="Key"/> is null for the "any" row.</summary>
    public sealed class CategoryOption(string? key, string label) : ViewModelBase
    {
        string _label = label;

        public string? Key { get; } = key;

        public string Label => Key is null ? Loc.Get("S.Grabber.CategoryAuto") : _label;

        public override string ToString() => Label;

        public void Refresh() => Raise(nameof(Label));
    }

    /// <summary>One harvested link with its on-disk presentation. <see cref="IsChecked"/>
    /// is the selection bit the toolbar's download command reads.</summary>
    public sealed class GrabbedRow : ViewModelBase
    {
        bool _isChecked;

        internal GrabbedRow(GrabbedLink link)
        {
            Link = link;

            // Everything but plain pages starts checked.
            _isChecked = link.Kind != GrabbedLinkKind.Page;
        }

        public GrabbedLink Link { get; }

        public string Url => Link.Url;

        /// <summary>The harvested address presented from its percent-encoding: %20 reads
        /// as the space it decodes to. Display only, <see cref="Url"/> stays the literal
        /// href.</summary>
        public string DisplayUrl => Readable(Link.Url);

        /// <summary>The page it was found on, readable the same way.</summary>
        public string DisplayFoundOn => Readable(Link.FoundOn);

        /// <summary>What the list's found-on column shows: a "this page" label for the row
        /// whose page is the start page itself, else the relative form, else the readable
        /// full address.</summary>
        public string FoundOnText => _foundOnIsStart ? Loc.Get("S.Grabber.ThisPage") : _foundOnRelative ?? DisplayFoundOn;

        bool _foundOnIsStart;
        string? _foundOnRelative;

        /// <summary>Hands the row the start page, so it can present
        /// <see cref="FoundOnText"/> relative to it. A found-on that is NOT on the start
        /// page's site stays as it is.</summary>
        internal void SetStartPage(System.Uri? start)
        {
            _foundOnIsStart = false;
            _foundOnRelative = null;
            if (start is not null
                && System.Uri.TryCreate(Link.FoundOn, UriKind.Absolute, out var foundOn)
                && string.Equals(foundOn.Scheme, start.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(foundOn.IdnHost, start.IdnHost, StringComparison.OrdinalIgnoreCase)
                && foundOn.Port == start.Port)
            {
                if (string.Equals(foundOn.PathAndQuery, start.PathAndQuery, StringComparison.Ordinal))
                {
                    // The start page itself.
                    _foundOnIsStart = true;
                }
                else
                {
                    var dir = start.AbsolutePath[..(start.AbsolutePath.LastIndexOf('/') + 1)];
                    var path = foundOn.PathAndQuery;
                    // Inside the start page's directory the shared directory prefix is
                    // dropped; outside it the full path is kept.
                    _foundOnRelative = Readable(path.StartsWith(dir, StringComparison.Ordinal) && path.Length > dir.Length
                        ? path[dir.Length..]
                        : path);
                }
            }

            Raise(nameof(FoundOnText));
        }

        /// <summary>Best file name available: the one the markup gave, else a name built
        /// from the address.</summary>
        public string FileName => string.IsNullOrWhiteSpace(Link.FileName) ? DisplayFromUrl(Link.Url) : Link.FileName;

        public string Extension => Link.Extension;

        /// <summary>The extension as the user reads it: upper-case.</summary>
        public string ExtensionText => string.IsNullOrEmpty(Link.Extension) ? "" : Link.Extension.ToUpperInvariant();

        public GrabbedLinkKind Kind => Link.Kind;

        public string FoundOn => Link.FoundOn;

        public string Text => Link.Text;

        public string KindText => Loc.Get(Link.Kind switch
        {
            GrabbedLinkKind.Video or GrabbedLinkKind.M3u8 => "S.Grabber.TypeVideo",
            GrabbedLinkKind.Audio => "S.Grabber.TypeAudio",
            GrabbedLinkKind.Image => "S.Grabber.TypeImages",
            GrabbedLinkKind.Archive => "S.Grabber.TypeArchives",
            GrabbedLinkKind.Document => "S.Grabber.TypeDocuments",
            GrabbedLinkKind.Program => "S.Grabber.TypePrograms",
            GrabbedLinkKind.Page => "S.Grabber.TypePage",
            _ => "S.Grabber.TypeOther"
        });

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (Set(ref _isChecked, value)) CheckedChanged?.Invoke();
            }
        }

        public long? Size
        {
            get => _size;
            internal set { if (Set(ref _size, value)) Raise(nameof(SizeText)); }
        }

        long? _size;

        public bool IsProbing
        {
            get => _isProbing;
            internal set { if (Set(ref _isProbing, value)) Raise(nameof(SizeText)); }
        }

        bool _isProbing;

        public string SizeText => _size is { } n ? Format.Bytes(n) : _isProbing ? "…" : "";

        /// <summary>Set by the section as it fills the visible rows' sizes; the section drains
        /// the flag into its probe queue.</summary>
        internal bool ProbeRequested { get; set; }

        /// <summary>Toolbar bookkeeping: recompute the command state when the selection changes.</summary>
        internal event System.Action? CheckedChanged;

        /// <summary>Re-reads the culture-dependent strings after a language change.</summary>
        public void Refresh() => Raise(nameof(KindText), nameof(FoundOnText));

        /// <summary>File name for a row whose markup gave none: the address's host and
        /// path, without a trailing slash.</summary>
        static string DisplayFromUrl(string url)
        {
            if (!System.Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;
            var tail = uri.Host + uri.AbsolutePath;
            return tail.TrimEnd('/');
        }

        /// <summary>An address with its percent-encoding undone, for showing. Decoding is
        /// skipped when it fails or when the result contains a control character; the
        /// address is then shown still encoded.</summary>
        internal static string Readable(string url)
        {
            if (string.IsNullOrEmpty(url) || !url.Contains('%')) return url ?? "";
            try
            {
                var decoded = System.Uri.UnescapeDataString(url);
                return decoded.Any(char.IsControl) ? url : decoded;
            }
            catch (Exception ex) when (ex is ArgumentException or UriFormatException)
            {
                return url;
            }
        }
    }
}
