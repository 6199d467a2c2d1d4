/*
 * Provides third-party notice documents from a folder. List finds the .txt and .md files, turns
 * each name into a NoticeFile through ThirdPartyNoticesViewModel's Describe and Order helpers, and
 * Read returns a chosen file as text.
 */
namespace Pelbezo.App.ViewModels.Settings;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public sealed record NoticeFile(string Title, string FileName, string? Caption = null, bool IsProse = false)
{
    public override string ToString() => Caption != null ? Title + ", " + Caption : Title;
}

public sealed class FolderNoticesSource : INoticesSource
{
    public string FolderPath { get; }

    public FolderNoticesSource(string folder) => FolderPath = folder;

    /// <summary>
    /// A missing folder gives an empty list. Otherwise only the file names of .txt and .md files
    /// are passed on.
    /// </summary>
    public IReadOnlyList<NoticeFile> List() => !Directory.Exists(FolderPath)
        ? Array.Empty<NoticeFile>()
        : ThirdPartyNoticesViewModel.Order(Directory.EnumerateFiles(FolderPath)
            .Where(f => f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            .Select(f => Path.GetFileName(f))
            .ToList()
            .Select(ThirdPartyNoticesViewModel.Describe));

    public string Read(NoticeFile file)
    {
        var fi = new FileInfo(Path.Combine(FolderPath, file.FileName));
        using var s = fi.OpenRead();
        // At most 512 KiB is read, so a 2 MB file shows only its first 524288 bytes.
        var buffer = new byte[Math.Min(512 * 1024, fi.Length)];
        var read = s.ReadAtLeast(buffer, buffer.Length, false);
        // The bytes are decoded as UTF-8, and line endings become the platform newline.
        return Encoding.UTF8.GetString(buffer, 0, read).ReplaceLineEndings();
    }
}
