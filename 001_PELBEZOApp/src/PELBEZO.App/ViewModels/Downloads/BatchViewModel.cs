using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Pelbezo.App.Localization;
using Pelbezo.Core.Grabber;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>A member of the batch preview.</summary>
/// <param name="Url">The address; this is what gets downloaded.</param>
/// <param name="Label">
/// What the row shows instead: the file name of a real address, the address itself when there is no
/// file name to speak of.
/// </param>
public sealed record BatchPreviewItem(string Url, string Label)
{
    /// <summary>The preview row for <paramref name="url"/>.</summary>
    public static BatchPreviewItem From(string url)
    {
        string file = Path.GetFileName(DownloadUrl.ToUri(url)?.LocalPath ?? url);
        return new(url, string.IsNullOrEmpty(file) ? url : file);
    }
}

/// <summary>
/// The batch addresses dialog: either one address a line, or a pattern that stands for many. The pattern
/// is turned into addresses as it is typed, and built into the downloads when they are added: one
/// request a member, all with the same category, save folder and extras.
/// </summary>
public sealed class BatchViewModel : ViewModelBase
{
    /// <summary>How many members the preview shows: the rest are listed as a count.</summary>
    public const int PreviewLimit = 500;

    private readonly IDownloadsServices _services;

    private bool _isPatternMode;
    private string _listText = "";
    private string _patternText = "";
    private IReadOnlyList<string> _urls = [];

    private string _error;
    private int _skippedLines;

    private CategoryOption _selectedCategory;
    private bool _isBusy;
    private string _addError;
    private bool _useLetters;
    private string _folder = "";
    private IReadOnlyList<CategoryOption> _categories;
    private IReadOnlyList<QueueOption> _queues;
    private IReadOnlyList<string> _recentFolders;
    private double _rangeFrom = 1;
    private double _rangeTo = 10;
    private double _digits = 1;
    private string _letterFrom = "a";
    private string _letterTo = "z";
    private string _addErrorDetail;

    /// <summary>The dialog's wiring.</summary>
    public IDialogInteraction Interaction { get; set; } = NullInteraction.Instance;

    /// <summary>The first <see cref="PreviewLimit"/> addresses, as the preview shows them.</summary>
    public IReadOnlyList<BatchPreviewItem> PreviewItems { get; private set; } = [];

    public RequestExtras Extras { get; } = new RequestExtras();

    public BatchViewModel(
        IDownloadsServices services, string initialText, Func<Action, Task> background = null)
    {
        _services = services;
        _categories = BuildCategories();
        _selectedCategory = _categories[0];
        _queues = DownloadOptions.Queues(services);
        _recentFolders = DownloadOptions.SettingsFolders(services, 10);
        RecentFoldersTask = LoadRecentFoldersAsync(background ?? (action => Task.Run(action)));

        Extras.Changed += (_, _) => { AddError = null; RefreshCommands(); };

        string text = initialText?.Trim() ?? "";
        if (text.Length > 0 && !text.Contains('\n') && IsPattern(text))
        {
            _isPatternMode = true;
            _patternText = text;
        }
        else
        {
            _listText = initialText ?? "";
        }

        StartCommand = new AsyncRelayCommand(() => AddAsync(null, start: true), () => CanAdd);
        AddToQueueCommand = new AsyncRelayCommand(p => AddAsync(QueueId(p), start: false), _ => CanAdd);
        CancelCommand = new RelayCommand(() => Interaction.Close(false));
        BrowseCommand = new RelayCommand(Browse);

        Recompute();
    }

    public AsyncRelayCommand StartCommand { get; }
    public AsyncRelayCommand AddToQueueCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand BrowseCommand { get; }

    /// <summary>One radio is pattern mode, the other is list mode; unchecking one checks the other.</summary>
    public bool IsPatternMode
    {
        get => _isPatternMode;
        set
        {
            if (!Set(ref _isPatternMode, value)) return;
            Raise(nameof(IsListMode));
            Recompute();
        }
    }

    public bool IsListMode
    {
        get => !_isPatternMode;
        set => IsPatternMode = !value;
    }

    /// <summary>The list mode's box: one or more web addresses a line.</summary>
    public string ListText
    {
        get => _listText;
        set
        {
            if (!Set(ref _listText, value ?? "")) return;
            if (IsListMode) Recompute();
        }
    }

    /// <summary>The pattern mode's box: one address with a range in it.</summary>
    public string PatternText
    {
        get => _patternText;
        set
        {
            if (!Set(ref _patternText, value ?? "")) return;
            if (IsPatternMode) Recompute();
        }
    }

    /// <summary>
    /// Whether the pattern has the asterisk wildcard. Only while it is the only pattern character: a
    /// pattern that already has brackets has its range written in it, and needs no wildcard.
    /// </summary>
    public bool HasWildcard => PatternText.Count(c => c == '*') == 1 && !PatternText.Contains('[');

    /// <summary>The asterisk stands for a range of letters rather than numbers.</summary>
    public bool UseLetters
    {
        get => _useLetters;
        set
        {
            if (!Set(ref _useLetters, value)) return;
            Raise(nameof(UseNumbers));
            if (IsPatternMode) Recompute();
        }
    }

    public bool UseNumbers
    {
        get => !_useLetters;
        set => UseLetters = !value;
    }

    public double RangeFrom { get => _rangeFrom; set => SetRange(ref _rangeFrom, value); }
    public double RangeTo { get => _rangeTo; set => SetRange(ref _rangeTo, value); }

    /// <summary>How many numbers wide the range is; the narrower number is filled up with zeros.</summary>
    public double Digits
    {
        get => _digits;
        set { if (Set(ref _digits, Math.Clamp(double.IsNaN(value) ? 1 : Math.Round(value), 1, 10)) && IsPatternMode) Recompute(); }
    }

    /// <summary>
    /// The range's letters, as typed: the whole range is the pattern's business (a mixture of cases is
    /// an error there, not silently fixed here).
    /// </summary>
    public string LetterFrom
    {
        get => _letterFrom;
        set { if (Set(ref _letterFrom, (value ?? "").Trim()) && IsPatternMode) Recompute(); }
    }

    public string LetterTo
    {
        get => _letterTo;
        set { if (Set(ref _letterTo, (value ?? "").Trim()) && IsPatternMode) Recompute(); }
    }

    private void SetRange(ref double field, double value)
    {
        if (Set(ref field, Math.Clamp(double.IsNaN(value) ? 0 : Math.Round(value), 0, 999_999_999)) && IsPatternMode)
            Recompute();
    }

    /// <summary>
    /// The text handed to the expander: the pattern as typed, with the asterisk replaced by the range
    /// spelled the way the pattern knows it.
    /// </summary>
    internal string EffectivePattern
    {
        get
        {
            if (!HasWildcard) return PatternText;

            string range = UseLetters
                ? "[" + LetterFrom + "-" + LetterTo + "]"
                : "[" + ((long)RangeFrom).ToString(CultureInfo.InvariantCulture).PadLeft((int)Digits, '0')
                  + "-" + ((long)RangeTo).ToString(CultureInfo.InvariantCulture).PadLeft((int)Digits, '0') + "]";
            return PatternText.Replace("*", range, StringComparison.Ordinal);
        }
    }

    private static bool IsLetter(string s) => s.Length == 1 && char.IsAsciiLetter(s[0]);

    /// <summary>The addresses the current text stands for. Read after the OK only.</summary>
    public IReadOnlyList<string> Urls => _urls;

    public int Count => _urls.Count;
    public bool HasPreview => _urls.Count > 0;

    /// <summary>The counting line: the exact number, or what is missing from it.</summary>
    public string CountText => Count == 0
        ? Loc.Get("S.Dl.Batch.NoAddresses")
        : global::Pelbezo.App.Localization.Loc.Format("S.Dl.Batch.CountValue", Count.ToString("N0", CultureInfo.InvariantCulture));

    /// <summary>The preview holds the first <see cref="PreviewLimit"/> members; the total is on the count.</summary>
    public string PreviewNote => Count <= PreviewLimit
        ? null
        : global::Pelbezo.App.Localization.Loc.Format("S.Dl.Batch.PreviewCut", PreviewLimit.ToString("N0", CultureInfo.InvariantCulture));

    /// <summary>Why the text does not stand for anything, or <c>null</c>.</summary>
    public string Error => _error;
    public bool HasError => _error is not null;

    /// <summary>How many lines of the list were left out for holding no web address.</summary>
    public string SkippedText => IsListMode && _skippedLines > 0
        ? global::Pelbezo.App.Localization.Loc.Format("S.Dl.Batch.Skipped", _skippedLines)
        : null;

    public IReadOnlyList<CategoryOption> Categories => _categories;

    public CategoryOption SelectedCategory { get => _selectedCategory; set => Set(ref _selectedCategory, value); }

    /// <summary>The folder the downloads are saved in; empty: the settings' default for their category.</summary>
    public string Folder
    {
        get => _folder;
        set
        {
            if (!Set(ref _folder, value ?? "")) return;
            Raise(nameof(FolderError), nameof(HasFolderError), nameof(IsFolderEmpty));
            RefreshCommands();
        }
    }

    public string FolderError => !string.IsNullOrWhiteSpace(Folder) && !FileInfoViewModel.IsValidFolder(Folder)
        ? Loc.Get("S.Dl.FileInfo.InvalidFolder")
        : null;

    public bool HasFolderError => FolderError is not null;

    public bool IsFolderEmpty => string.IsNullOrWhiteSpace(Folder);

    public IReadOnlyList<string> RecentFolders => _recentFolders;

    /// <summary>The pass that turns the settings' recent folders into<see cref="RecentFolders"/>.</summary>
    public Task RecentFoldersTask { get; }

    private async Task LoadRecentFoldersAsync(Func<Action, Task> background)
    {
        try
        {
            var recent = await DownloadOptions.RecentFoldersAsync(_services, background, 10);
            if (IsDisposed) return; // The dialog is gone: there is no one to show the list to.
            _recentFolders = recent;
            Raise(nameof(RecentFolders));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Log.Warn("The recent folders could not be read", ex);
        }
    }

    /// <summary>What the preview says while it is empty: a word is expected, not a wrong address.</summary>
    public string PreviewEmptyText => Loc.Get(HasError ? "S.Dl.Batch.PreviewFix" : "S.Dl.Batch.PreviewEmpty");

    public IReadOnlyList<QueueOption> Queues => _queues;

    #region Adding

    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) RefreshCommands(); } }

    public bool CanAdd => !IsBusy && Count > 0 && !HasError && !HasFolderError;

    /// <summary>What the save could not do, or <c>null</c>.</summary>
    public string AddError { get => _addError; private set { if (!Set(ref _addError, value)) return; if (value is null) _addErrorDetail = null; Raise(nameof(HasAddError), nameof(AddErrorDetail)); } }

    /// <summary>The technical part of <see cref="AddError"/>, for the message box's Details.</summary>
    public string AddErrorDetail => _addErrorDetail;

    /// <summary>Puts a title where the reason used to be: with its text, it was two things shouting at once.</summary>
    private void SetAddError(string title, string detail)
    {
        _addErrorDetail = detail;
        AddError = title;
        Raise(nameof(AddErrorDetail));
    }

    public bool HasAddError => _addError is not null;

    #endregion

    public IReadOnlyList<NewDownloadRequest> BuildRequests()
    {
        string category = SelectedCategory?.Key is { Length: > 0 } k ? k : null;
        string folder = string.IsNullOrWhiteSpace(Folder) ? null : Folder.Trim();
        return _urls.Select(u =>
        {
            var request = new NewDownloadRequest { Url = u, Category = category, SaveDirectory = folder, Source = "batch" };
            Extras.ApplyTo(request);
            return request;
        }).ToArray();
    }

    private async Task AddAsync(string queueId, bool start)
    {
        if (!CanAdd) return;
        if (!Extras.Validate()) return;
        IsBusy = true;
        AddError = null;
        try
        {
            if (await _services.AddManyAsync(BuildRequests(), Interaction.Owner, queueId, start) > 0)
                Interaction.Close(true);
            else SetAddError(Loc.Get("S.Dl.Batch.NothingAddedTitle"), Loc.Get("S.Dl.Batch.NothingAdded"));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Warn("Adding the batch downloads failed", e);
            SetAddError(Loc.Get("S.Dl.Batch.AddFailedTitle"), DownloadText.Error(e));
        }
        finally { IsBusy = false; }
    }

    private string QueueId(object parameter) =>
        (parameter is string { Length: > 0 } s ? s : parameter is QueueOption q ? q.Id : null) ??
        _queues.FirstOrDefault(q => q.IsMain)?.Id ?? _queues.FirstOrDefault()?.Id;

    private void Browse()
    {
        string folder = Interaction.PickFolder(
            FileInfoViewModel.IsValidFolder(Folder) ? Folder.Trim() : _services.Settings.Save.DefaultFolder);
        if (!string.IsNullOrWhiteSpace(folder)) Folder = folder;
    }

    #region Computing

    private void Recompute()
    {
        _error = null;
        _skippedLines = 0;
        AddError = null;
        if (IsPatternMode)
        {
            // The wildcard's range: read while the asterisk is what stands for the letters.
            if (HasWildcard && UseLetters && (!IsLetter(LetterFrom) || !IsLetter(LetterTo)))
            {
                _error = Loc.Get("S.Dl.Batch.LetterRange");
                _urls = [];
            }
            else _urls = ExpandPattern(EffectivePattern, out _error);
        }
        else
        {
            // Every line of the box: a blank line is ignored, a line that holds no web address is
            // counted as skipped, and an address another line already gave is dropped.
            var addresses = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var line in ListText.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                var links = ClipboardUrlParser.Extract(line);
                if (links.Count == 0) { _skippedLines++; continue; }

                foreach (var url in links)
                    if (seen.Add(url)) addresses.Add(url);
            }

            _urls = addresses;
        }

        PreviewItems = _urls.Take(PreviewLimit).Select(BatchPreviewItem.From).ToArray();
        Raise(nameof(Urls), nameof(PreviewItems), nameof(Count), nameof(HasPreview), nameof(CountText), nameof(PreviewNote),
              nameof(Error), nameof(HasError), nameof(PreviewEmptyText), nameof(SkippedText), nameof(HasWildcard));
        RefreshCommands();
    }

    /// <summary>
    /// Expands a pattern into its addresses, or says, in <paramref name="error"/>, why it stands for
    /// nothing; overlong patterns are refused before anything is produced, and so is a pattern with no
    /// range in it.
    /// </summary>
    internal static IReadOnlyList<string> ExpandPattern(string pattern, out string error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(pattern)) return [];

        // A bare address (no brackets, no asterisk) never counts as a batch. A bracketed pattern that
        // expands to exactly one address is still a real batch and stays accepted.
        try
        {
            if (BatchUrlExpander.Count(pattern) > 10000)
            {
                error = global::Pelbezo.App.Localization.Loc.Format("S.Batch.TooMany", 10000.ToString("N0", CultureInfo.InvariantCulture));
                return [];
            }

            var urls = BatchUrlExpander.Expand(pattern, 10000);
            if (urls.Count == 1 && !pattern.Contains('[') && !pattern.Contains('*'))
            {
                error = Loc.Get("S.Dl.Batch.NoRange");
                return [];
            }

            return urls;
        }
        catch (BatchPatternException e)
        {
            error = LocalizePatternError(e.Message);
            return [];
        }
    }

    /// <summary>
    /// Turns the expander's English into a line the user's own language carries: a message with its
    /// arguments in the middle is the wrong half translated.
    /// </summary>
    private static string LocalizePatternError(string message)
    {
        if (message.Contains("does not produce valid web addresses", StringComparison.Ordinal))
            return Loc.Get("S.Dl.Batch.InvalidAddress");
        if (message.StartsWith("Missing ']'", StringComparison.Ordinal))
            return Loc.Get("S.Dl.Batch.MissingBracket");
        if (message.StartsWith("Unexpected ']'", StringComparison.Ordinal))
            return Loc.Get("S.Dl.Batch.UnexpectedBracket");
        if (message.Contains("mixes upper and lower case", StringComparison.Ordinal))
            return Loc.Get("S.Dl.Batch.MixedCase");
        if (message.Contains("The step in", StringComparison.Ordinal))
            return Loc.Get("S.Dl.Batch.BadStep");
        if (message.Contains("too large", StringComparison.Ordinal))
            return Loc.Get("S.Dl.Batch.TooLarge");
        return Loc.Get("S.Dl.Batch.InvalidRange");
    }

    /// <summary>
    /// Whether the dialog's one box holds a pattern: an address with one asterisk standing in for the
    /// range, or a bracketed range whose expansion comes out as more than one address.
    /// </summary>
    private static bool IsPattern(string text)
    {
        if (text.Count(c => c == '*') == 1 && !text.Contains('['))
        {
            // A single asterisk in the text: the wildcard form, still refused when the surrounding
            // text is not an address at all.
            string s = text.Replace("*", "1", StringComparison.Ordinal);
            if (DownloadUrl.IsValid(s)) return true;
        }

        // Any other pattern with a range in it: the bracketed form, whose every range must hold.
        // A text that fails to parse is no pattern: the expander names the problem itself.
        try
        {
            return BatchUrlExpander.Count(text) > 1;
        }
        catch (BatchPatternException)
        {
            return false;
        }
    }

    #endregion

    private IReadOnlyList<CategoryOption> BuildCategories() =>
        new[] { new CategoryOption("", Loc.Get("S.Dl.Batch.AutoCategory")) }
            .Concat(DownloadOptions.Categories(_services)).ToArray();

    private void RefreshCommands()
    {
        StartCommand.RaiseCanExecuteChanged();
        AddToQueueCommand.RaiseCanExecuteChanged();
    }

    protected override void OnLanguageChanged()
    {
        string key = _selectedCategory?.Key;
        _categories = BuildCategories();
        _selectedCategory = _categories.FirstOrDefault(c => c.Key == key) ?? _categories[0];
        _queues = DownloadOptions.Queues(_services);
        Recompute(); // The two error messages are rebuilt in the new language with the rest.
        base.OnLanguageChanged();
    }

    protected override void OnDisposed()
    {
        Extras.Dispose();
    }
}
