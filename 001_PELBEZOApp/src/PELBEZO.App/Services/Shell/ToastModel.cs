using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels.Main;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Shell;

/// <summary>
/// One in-app notification. Three of them exist and they are not interchangeable:
/// a finished file, a failed one, and a queue that has finished running. Each says
/// what happened, the file it is about, one detail line, and the affirmative action.
/// </summary>
public sealed partial class ToastModel
{
    public required ToastKind Kind { get; init; }

    public required Guid DownloadId { get; init; }

    /// <summary>Never for the two file toasts; set when Kind is QueueFinished.</summary>
    public string? QueueId { get; init; }

    public required string Title { get; init; }

    /// <summary>Empty when <see cref="HasFileName"/> is false — a queue has no file.</summary>
    public required string FileName { get; init; }

    public required string Detail { get; init; }

    public required string PrimaryText { get; init; }

    public ICommand? PrimaryCommand { get; init; }

    /// <summary>Null when there is no second action; omitted entirely rather than
    /// shown half-usable.</summary>
    public string? SecondaryText { get; init; }

    public ICommand? SecondaryCommand { get; init; }

    /// <summary>Run when the toast itself — not a button — is clicked.</summary>
    public ICommand? ActivateCommand { get; init; }

    public ICommand? CloseCommand { get; set; }

    /// <summary>The queue's own symbol, so a queue toast looks like the queue in the
    /// sidebar rather than carrying a generic completion tick.</summary>
    public CategoryIconKind QueueIcon { get; init; }

    public bool IsFailed => Kind == ToastKind.Failed;

    public bool IsQueue => Kind == ToastKind.QueueFinished;

    public bool HasFileName => FileName.Length > 0;

    public bool HasDetail => Detail.Length > 0;

    public bool HasSecondary => SecondaryText is not null;

    public string AppName => Loc.Get("S.App.Name");

    public string CloseText => Loc.Get("S.Toast.Dismiss");

    /// <summary>Size, and where the file landed — a known folder by its friendly
    /// name, anything else by its own name rather than the whole path.</summary>
    public static ToastModel Completed(
        DownloadItem item,
        IEnumerable<Category> categories,
        ICommand open,
        ICommand openFolder,
        ICommand activate) => new()
        {
            Kind = ToastKind.Completed,
            DownloadId = item.Id,
            Title = Loc.Get("S.Toast.Complete"),
            FileName = DownloadRowViewModel.DisplayName(item),
            Detail = CompletedDetail(item, categories),
            PrimaryText = Loc.Get("S.Toast.Open"),
            PrimaryCommand = open,
            SecondaryText = Loc.Get("S.Toast.OpenFolder"),
            SecondaryCommand = openFolder,
            ActivateCommand = activate,
        };

    /// <summary>A different command when the link itself has died. "Retry" would only
    /// fail the same way again; this one opens a dialog that asks for the link.</summary>
    public static ToastModel Failed(
        DownloadItem item,
        ICommand retry,
        ICommand? refreshAddress,
        ICommand activate)
    {
        var expired = refreshAddress is not null && IsExpiredLink(item);

        return new ToastModel
        {
            Kind = ToastKind.Failed,
            DownloadId = item.Id,
            Title = Loc.Get("S.Toast.Failed"),
            FileName = DownloadRowViewModel.DisplayName(item),
            Detail = expired ? ExpiredLinkText(item) : FirstLine(DownloadTexts.ErrorText(item)) ?? Loc.Get("S.Error.Unknown"),
            PrimaryText = Loc.Get("S.Toast.Retry"),
            PrimaryCommand = retry,
            SecondaryText = expired ? Loc.Get("S.Shell.Toast.RefreshAddress") : null,
            SecondaryCommand = expired ? refreshAddress : null,
            ActivateCommand = activate,
        };
    }

    public static ToastModel QueueFinished(
        QueueDefinition queue,
        string name,
        int completed,
        ICommand show) => new()
        {
            Kind = ToastKind.QueueFinished,
            DownloadId = Guid.Empty,
            QueueId = queue.Id,
            Title = Loc.Format("S.Shell.Toast.QueueFinished", name),
            FileName = "",
            Detail = completed switch
            {
                <= 0 => "",
                1 => Loc.Get("S.Shell.Toast.QueueCompletedOne"),
                _ => Loc.Format("S.Shell.Toast.QueueCompleted", completed),
            },
            PrimaryText = Loc.Get("S.Shell.Toast.ShowQueue"),
            PrimaryCommand = show,
            ActivateCommand = show,
            QueueIcon = QueueItemViewModel.IconFor(queue.Id),
        };

    /// <summary>The part of a failure we can recover from without knowing anything
    /// about the server: the link itself died. That is a download in error with no
    /// specific reason whose request the server rejected, or answered with a 403 or
    /// 410.</summary>
    public static bool IsExpiredLink(DownloadItem item) =>
        item.Status == DownloadStatus.Error &&
        item.ErrorReason == null &&
        (item.ErrorKind == DownloadErrorKind.ServerRejected ||
            (item.ErrorKind == DownloadErrorKind.ServerError &&
                HttpStatusOf(item.ErrorMessage) is 403 or 410));

    private static string ExpiredLinkText(DownloadItem item) =>
        item.ErrorKind == DownloadErrorKind.ServerError && HttpStatusOf(item.ErrorMessage) is 410
            ? Loc.Get("S.Shell.Toast.LinkGone")
            : Loc.Get("S.Shell.Toast.LinkExpired");

    private static string CompletedDetail(DownloadItem item, IEnumerable<Category> categories)
    {
        var size = item.TotalBytes > 0 ? item.TotalBytes : item.CurrentDownloaded;
        var bytes = size > 0 ? Format.Bytes(size) : "";

        if (FolderLabel(item.SaveDirectory, categories) is not var (where, inCategory))
            return bytes;

        if (bytes.Length == 0)
            return where;

        return Loc.Format(inCategory ? "S.Shell.Toast.SizeInCategory" : "S.Shell.Toast.SizeInFolder", bytes, where);
    }

    /// <summary>A category wins over the folder's own name, so a file that landed in
    /// a category's folder is still filed as what it is. Anything unrecognised is
    /// shown by its last path component.</summary>
    internal static (string Label, bool Category)? FolderLabel(string? folder, IEnumerable<Category> categories)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return null;

        var normalized = Normalize(folder);
        foreach (var category in categories)
        {
            if (string.IsNullOrWhiteSpace(category.Folder) || !string.Equals(Normalize(category.Folder), normalized, StringComparison.OrdinalIgnoreCase))
                continue;

            if (CategoryName(category) is not { } name)
                break;

            return (name, true);
        }

        var leaf = Path.GetFileName(folder.TrimEnd('\\', '/'));
        return (leaf is { Length: > 0 } ? leaf : folder, false);
    }

    private static string? CategoryName(Category category)
    {
        if (!category.BuiltIn)
            return string.IsNullOrWhiteSpace(category.Name) ? null : category.Name;

        var key = string.Equals(category.Key, "General", StringComparison.OrdinalIgnoreCase) ? "S.Category.General" : "S.Category." + category.Key;
        return Loc.Has(key) ? Loc.Get(key) : null;
    }

    // GetFullPath keeps a trailing separator, so a folder written once with a
    // trailing backslash and once without would otherwise never match.
    private static string Normalize(string path)
    {
        try
        {
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path.TrimEnd('\\', '/');
        }
    }

    private static int? HttpStatusOf(string? message)
    {
        if (string.IsNullOrEmpty(message))
            return null;

        var match = HttpStatusRegex().Match(message);
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) ? code : null;
    }

    private static string? FirstLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var end = text.IndexOfAny(['\r', '\n']);
        return end < 0 ? text : text[..end];
    }

    [GeneratedRegex(@"HTTP (\d{3})", RegexOptions.CultureInvariant)]
    private static partial Regex HttpStatusRegex();
}
