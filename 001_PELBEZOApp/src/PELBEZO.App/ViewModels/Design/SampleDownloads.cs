using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Design;

/// <summary>
/// The sample downloads of the design preview, the controls gallery and the snapshot fixtures: repeatable
/// segment maps and speed curves from a seed, and the preview's rows in every state the list can show.
/// </summary>
public static class SampleDownloads
{
    private const long MB = 1024L * 1024;

    /// <summary>
    /// <paramref name="count"/> equal ranges of <paramref name="totalBytes"/> holding <paramref name="progress"/> of
    /// the file between them, unevenly the way parallel connections leave them; the first
    /// <paramref name="active"/> unfinished ranges are being received. The same seed gives the same map.
    /// </summary>
    public static SegmentSnapshot[] BuildSegments(long totalBytes, double progress, int count, int active, int seed)
    {
        if (totalBytes <= 0 || count <= 0) return [];
        count = (int)Math.Min(count, totalBytes);
        var rnd = new Random(seed * 7919 + count);
        var done = new long[count];
        var length = new long[count];
        long target = (long)(totalBytes * Math.Clamp(progress, 0, 1));
        long sum = 0;
        for (var i = 0; i < count; i++)
        {
            length[i] = totalBytes / count + (i < totalBytes % count ? 1 : 0);
            // Each connection is somewhat ahead of or behind the average.
            var share = Math.Clamp(progress * (0.55 + rnd.NextDouble() * 0.9), 0, 1);
            done[i] = (long)(length[i] * share);
            sum += done[i];
        }

        // Move the difference onto the ranges in order, so the bytes add up to the progress exactly.
        for (var i = 0; i < count && sum != target; i++)
        {
            var step = sum < target ? Math.Min(target - sum, length[i] - done[i]) : -Math.Min(sum - target, done[i]);
            done[i] += step;
            sum += step;
        }

        var segments = new SegmentSnapshot[count];
        long start = 0;
        for (var i = 0; i < count; i++)
        {
            var receiving = active > 0 && done[i] < length[i];
            if (receiving) active--;
            segments[i] = new SegmentSnapshot(start, start + length[i] - 1, done[i], receiving,
                receiving ? (0.6 + rnd.NextDouble() * 1.8) * MB : 0);
            start += length[i];
        }

        return segments;
    }

    /// <summary>
    /// The map after <paramref name="bytes"/> more arrived, shared out over the ranges being received. A range that
    /// fills up hands its connection to the next unfinished one, as the engine does.
    /// </summary>
    public static SegmentSnapshot[] AdvanceSegments(IReadOnlyList<SegmentSnapshot> segments, long totalBytes, double bytes)
    {
        var next = segments.ToArray();
        var receiving = next.Count(static s => s.Active);
        if (receiving == 0 || bytes <= 0) return next;
        var share = (long)Math.Ceiling(bytes / receiving);
        var freed = 0;
        for (var i = 0; i < next.Length; i++)
        {
            var s = next[i];
            if (!s.Active) continue;
            var length = s.End >= 0 ? s.End - s.Start + 1 : Math.Max(totalBytes, s.Downloaded + share);
            var downloaded = Math.Min(length, s.Downloaded + share);
            var finished = s.End >= 0 && downloaded >= length;
            if (finished) freed++;
            next[i] = s with { Downloaded = downloaded, Active = !finished, Speed = finished ? 0 : s.Speed };
        }

        for (var i = 0; i < next.Length && freed > 0; i++)
        {
            var s = next[i];
            if (s.Active || s.End < 0 || s.Downloaded >= s.End - s.Start + 1) continue;
            next[i] = s with { Active = true, Speed = bytes / receiving * 4 };
            freed--;
        }

        return next;
    }

    /// <summary>A minute of the total download speed, one sample a second, climbing to about 25 MB/s.</summary>
    public static IEnumerable<double> TotalSpeedSamples()
    {
        var rnd = new Random(20261017);
        var value = 14.0 * MB;
        for (var i = 0; i < 60; i++)
        {
            value = Math.Clamp(value + (rnd.NextDouble() - 0.4) * 2.4 * MB, 9 * MB, 31 * MB);
            yield return i < 6 ? value * (i + 1) / 7 : value;
        }
    }

    /// <summary>
    /// The preview's list: three downloads running, one being merged, one connecting, a paused and a failed one,
    /// one waiting in each of the first and last of <paramref name="queues"/>, and the finished ones.
    /// </summary>
    public static List<DesignDownloadRow> Create(IReadOnlyList<DesignQueueItem> queues)
    {
        var today = DateTime.Today;
        const string downloads = @"C:\Users\Alex\Downloads";
        return new List<DesignDownloadRow>
        {
            Running(new DesignDownloadRow("ubuntu-24.04.3-desktop-amd64.iso", 6_345_887_744L, DownloadStatus.Downloading, 0.784)
            {
                Url = "https://releases.ubuntu.com/24.04.3/ubuntu-24.04.3-desktop-amd64.iso",
                SaveDirectory = downloads + @"\Compressed", CategoryKey = "Compressed", Description = "Ubuntu 24.04.3 LTS",
                LastTry = today.AddHours(14).AddMinutes(32),
            }, speed: 18.4 * MB, segments: 8, active: 6, seed: 1),
            Running(new DesignDownloadRow("Kyoto in 4K — Autumn Walk (HDR).mp4", 431_984_640L, DownloadStatus.Downloading, 0.341)
            {
                Url = "https://www.youtube.com/watch?v=kY0t04kAut1", IsMedia = true, MaxConnections = 4,
                SaveDirectory = downloads + @"\Video", CategoryKey = "Video", Description = "YouTube · 2160p60 · MP4",
                LastTry = today.AddHours(14).AddMinutes(30),
            }, speed: 4.2 * MB, segments: 4, active: 4, seed: 2),
            Running(new DesignDownloadRow("blender-4.5.3-windows-x64.zip", 407_896_064L, DownloadStatus.Downloading, 0.126)
            {
                Url = "https://download.blender.org/release/Blender4.5/blender-4.5.3-windows-x64.zip",
                SaveDirectory = downloads + @"\Compressed", CategoryKey = "Compressed",
                LastTry = today.AddHours(14).AddMinutes(29),
            }, speed: 2.0 * MB, segments: 8, active: 8, seed: 3),
            new DesignDownloadRow("مراجعة شاملة لهاتف Galaxy S26 Ultra.mp4", 286_261_248L, DownloadStatus.Merging, 1)
            {
                Url = "https://www.youtube.com/watch?v=S26UltraReview", IsMedia = true,
                SaveDirectory = downloads + @"\Video", CategoryKey = "Video", Description = "YouTube · 1080p · MP4",
                LastTry = today.AddHours(14).AddMinutes(21), ProcessingProgress = 0.42, DetailKey = "S.Detail.Merging",
            },
            new DesignDownloadRow("android-studio-2025.2.1.8-windows.exe", 1_460_617_216L, DownloadStatus.Connecting, 0)
            {
                Url = "https://redirector.gvt1.com/edgedl/android/studio/install/2025.2.1.8/android-studio-2025.2.1.8-windows.exe",
                SaveDirectory = downloads + @"\Programs", CategoryKey = "Programs", LastTry = today.AddHours(14).AddMinutes(33),
            },
            Stopped(new DesignDownloadRow("محاضرة الذكاء الاصطناعي - الجزء الثالث.mkv", 1_481_637_478L, DownloadStatus.Paused, 0.462)
            {
                Url = "https://media.example-university.edu/ai/lecture-03.mkv",
                SaveDirectory = downloads + @"\Video", CategoryKey = "Video", Description = "مقرر تعلم الآلة",
                LastTry = today.AddDays(-1).AddHours(21).AddMinutes(8),
            }, segments: 8, seed: 6),
            Stopped(new DesignDownloadRow("Adobe_Express_Installer.zip", 162_529_280L, DownloadStatus.Failed, 0.215)
            {
                Url = "https://cdn.example.com/files/Adobe_Express_Installer.zip?token=expired",
                SaveDirectory = downloads + @"\Compressed", CategoryKey = "Compressed", ErrorKey = "S.Error.Forbidden",
                LastTry = today.AddHours(11).AddMinutes(4), MaxConnections = 4,
            }, segments: 4, seed: 7),
            new DesignDownloadRow("node-v24.11.0-x64.msi", 32_925_696L, DownloadStatus.Queued, 0)
            {
                Url = "https://nodejs.org/dist/v24.11.0/node-v24.11.0-x64.msi",
                SaveDirectory = downloads + @"\Programs", CategoryKey = "Programs", Queue = queues.FirstOrDefault(),
            },
            new DesignDownloadRow("The.Grand.Tour.S05E01.2160p.WEB.mkv", 15_247_073_280L, DownloadStatus.Queued, 0)
            {
                Url = "https://media.example.net/tv/grand-tour/s05e01-2160p.mkv",
                SaveDirectory = downloads + @"\Video", CategoryKey = "Video", Queue = queues.LastOrDefault(),
            },
            Done("تقرير المبيعات السنوي 2026.pdf", 13_002_342L, "Documents", "https://intranet.example.com/reports/annual-sales-2026.pdf",
                today.AddHours(9).AddMinutes(47), "نسخة مجلس الإدارة"),
            Done("VSCodeUserSetup-x64-1.105.1.exe", 109_051_904L, "Programs", "https://update.code.visualstudio.com/1.105.1/win32-x64-user/stable",
                today.AddHours(9).AddMinutes(12)),
            Done("مقام الصبا - عزف عود منفرد.mp3", 25_480_192L, "Music", "https://soundcloud.com/example/maqam-saba-oud",
                today.AddDays(-1).AddHours(18).AddMinutes(40), "MP3 · 320 kbps"),
            Done("dotnet-sdk-10.0.402-win-x64.exe", 228_589_568L, "Programs",
                "https://builds.dotnet.microsoft.com/dotnet/Sdk/10.0.402/dotnet-sdk-10.0.402-win-x64.exe", today.AddDays(-2).AddHours(16).AddMinutes(5)),
            Done("Annual_Report_2026_Final.docx", 2_516_582L, "Documents",
                "https://example.sharepoint.com/sites/finance/Annual_Report_2026_Final.docx", today.AddDays(-2).AddHours(10).AddMinutes(51)),
            Done("wallpaper-4k-wadi-rum.jpg", 10_276_044L, "General", "https://images.example.com/4k/wadi-rum.jpg",
                today.AddDays(-3).AddHours(7).AddMinutes(58)),
        };

        DesignDownloadRow Done(string name, long size, string category, string url, DateTime when, string description = "") =>
            new(name, size, DownloadStatus.Completed, 1)
            {
                Url = url, CategoryKey = category, Description = description, LastTry = when,
                SaveDirectory = category == "General" ? downloads : downloads + "\\" + category,
            };
    }

    /// <summary>A running row: its live numbers, its segment map and a minute of its speed.</summary>
    private static DesignDownloadRow Running(DesignDownloadRow row, double speed, int segments, int active, int seed)
    {
        row.SetLive(row.Progress, speed);
        row.SetSegments(BuildSegments(row.TotalBytes, row.Progress, segments, active, seed));
        var rnd = new Random(seed);
        var value = speed * 0.6;
        for (var i = 0; i < 60; i++)
        {
            value = Math.Clamp(value + (rnd.NextDouble() - 0.42) * speed * 0.18, speed * 0.35, speed * 1.3);
            row.SpeedHistory.Add(value);
        }
        return row;
    }

    /// <summary>A stopped row keeps the segment map it was stopped with.</summary>
    private static DesignDownloadRow Stopped(DesignDownloadRow row, int segments, int seed)
    {
        row.SetSegments(BuildSegments(row.TotalBytes, row.Progress, segments, 0, seed));
        return row;
    }
}
