/*
 * Builds fixed sample downloads for a design-time Downloads page, one for each state the page
 * shows: active, paused, failed, processing, connecting, queued, completed and several failure
 * variants. It also supplies a speed-over-time series and a probe failure. Several factories start
 * from another factory's result and overwrite fields, such as BotCheck from Processing,
 * ComponentMissing from BotCheck, DiskFull from Downloading, and both completed variants from
 * Completed. This only works because each call builds a new object. SetSegments copies segment
 * snapshots from SampleDownloads.BuildSegments into the item's Transfer and sets DownloadedBytes
 * to their sum, so the byte count and segment bars agree.
 */
namespace Pelbezo.App.Views.Downloads.Design;

using System;
using System.Collections.Generic;
using System.Linq;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels.Design;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;

/// <summary>Rich, cross-referenced sample downloads for the Downloads page. Sample
/// <see cref="TransferState"/>s carry the segment progress of each sample.</summary>
public static class DownloadsSamples
{
    /// <summary>
    /// Fixed local-midnight anchor for every AddedAt, LastTryAt and CompletedAt, so sample times
    /// come out identical on every run instead of following the clock.
    /// </summary>
    private static readonly DateTime Today = new(2026, 10, 17, 0, 0, 0, DateTimeKind.Local);
    /// <summary>
    /// One binary megabyte, 1,048,576 bytes; for example Speed = 18.4 * MB is 19,293,798.4.
    /// </summary>
    private const long MB = 1024L * 1024;
    /// <summary>
    /// Base folder; each sample saves into a subfolder named after its Category.
    /// </summary>
    private const string Downloads = @"C:\Users\Dana\Downloads";

    // ---------------------------------------------------------------------- downloads

    public static DownloadItem Downloading()
    {
        var item = new DownloadItem
        {
            FileName = "ubuntu-24.04.3-desktop-amd64.iso",
            Url = "https://releases.ubuntu.com/24.04.3/ubuntu-24.04.3-desktop-amd64.iso",
            Referrer = "https://ubuntu.com/download/desktop",
            SaveDirectory = $@"{Downloads}\Compressed",
            Category = "Compressed",
            Description = "Ubuntu 24.04.3 LTS",
            Status = DownloadStatus.Downloading,
            TotalBytes = 6_345_887_744,
            Connections = 8,
            Speed = 18.4 * MB,
            EtaSeconds = 71,
            ActiveConnections = 6,
            AddedAt = Today.AddHours(14).AddMinutes(20),
            LastTryAt = Today.AddHours(14).AddMinutes(32),
        };
        // The 8 and 6 passed here match the item's Connections and ActiveConnections. live: true
        // also publishes the snapshots as LiveSegments and sets LiveDownloaded, which only this
        // running sample gets.
        SetSegments(item, SampleDownloads.BuildSegments(item.TotalBytes, 0.784, 8, 6, seed: 1), live: true);
        return item;
    }

    public static DownloadItem Paused()
    {
        var item = new DownloadItem
        {
            FileName = "محاضرة الذكاء الاصطناعي - الجزء الثالث.mkv",
            Url = "https://media.example-university.edu/ai/lecture-03.mkv",
            SaveDirectory = $@"{Downloads}\Video",
            Category = "Video",
            Description = "مقرر تعلم الآلة",
            Status = DownloadStatus.Paused,
            TotalBytes = 1_481_637_478,
            SpeedLimit = 512 * 1024,
            AddedAt = Today.AddDays(-1).AddHours(20).AddMinutes(40),
            LastTryAt = Today.AddDays(-1).AddHours(21).AddMinutes(8),
        };
        // live: false leaves LiveSegments untouched and LiveDownloaded at zero, as for a stopped
        // transfer; the item's SpeedLimit is 512 * 1024 = 524,288.
        SetSegments(item, SampleDownloads.BuildSegments(item.TotalBytes, 0.462, 8, 0, seed: 6), live: false);
        return item;
    }

    public static DownloadItem Failed()
    {
        var item = new DownloadItem
        {
            FileName = "Adobe_Express_Installer.zip",
            Url = "https://cdn.example.com/files/Adobe_Express_Installer.zip?token=expired",
            Referrer = "https://www.example.com/express/download",
            SaveDirectory = $@"{Downloads}\Compressed",
            Category = "Compressed",
            Status = DownloadStatus.Failed,
            ErrorKind = DownloadErrorKind.Forbidden,
            ErrorMessage = "The server refused the download (HTTP 403).",
            TotalBytes = 162_529_280,
            AddedAt = Today.AddHours(10).AddMinutes(51),
            LastTryAt = Today.AddHours(11).AddMinutes(4),
        };
        // The failed sample keeps its partial segments, so the page can show how far it got before
        // the error.
        SetSegments(item, SampleDownloads.BuildSegments(item.TotalBytes, 0.215, 4, 0, seed: 7), live: false);
        return item;
    }

    /// <summary>A media download whose received stream is complete and which is now being
    /// processed — the detail panel says "Merging audio and video…".</summary>
    public static DownloadItem Processing()
    {
        // The stream's transfer is built by hand rather than through SetSegments. End is
        // inclusive, so one segment from 0 to 431,984,639 covers 431,984,640 bytes, and Downloaded
        // equal to TotalBytes marks it complete.
        var videoTransfer = new TransferState { TotalBytes = 431_984_640, ResumeSupported = true };
        videoTransfer.Segments.Add(new SegmentState
        {
            Start = 0,
            End = 431_984_639,
            Downloaded = 431_984_640,
        });

        // Byte progress is full while ProcessingProgress 0.64 tracks the separate processing step.
        // The item's own Transfer keeps its defaults, because this item's progress lives in the
        // stream's Transfer.
        return new DownloadItem
        {
            Kind = DownloadKind.Media,
            FileName = "Kyoto in 4K — Autumn Walk (HDR).mp4",
            Url = "https://www.youtube.com/watch?v=kY0t04kAut1",
            SaveDirectory = $@"{Downloads}\Video",
            Category = "Video",
            Description = "YouTube · 2160p60 · MP4",
            Status = DownloadStatus.Processing,
            StatusDetail = "Merging audio and video…",
            ProcessingProgress = 0.64,
            TotalBytes = 431_984_640,
            DownloadedBytes = 431_984_640,
            AddedAt = Today.AddHours(14).AddMinutes(25),
            LastTryAt = Today.AddHours(14).AddMinutes(30),
            Media = new MediaRequest
            {
                PageUrl = "https://www.youtube.com/watch?v=kY0t04kAut1",
                Title = "Kyoto in 4K — Autumn Walk (HDR)",
                QualityLabel = "2160p60 HDR · MP4 · VP9",
                Streams =
                [
                    new()
                    {
                        Role = "video",
                        Completed = true,
                        Transfer = videoTransfer,
                    },
                ],
            },
        };
    }

    /// <summary>
    /// Nothing has been received yet, so no TotalBytes or segments are set.
    /// </summary>
    public static DownloadItem Connecting() => new()
    {
        FileName = "android-studio-2025.2.1.8-windows.exe",
        Url = "https://redirector.gvt1.com/edgedl/android/studio/install/2025.2.1.8/android-studio-2025.2.1.8-windows.exe",
        SaveDirectory = $@"{Downloads}\Programs",
        Category = "Programs",
        Status = DownloadStatus.Connecting,
        StatusDetail = "Connecting…",
        Connections = 8,
        AddedAt = Today.AddHours(14).AddMinutes(33),
        LastTryAt = Today.AddHours(14).AddMinutes(33),
    };

    /// <summary>
    /// The nested initializer fills the item's existing Transfer object and adds no segments;
    /// QueueId names the queue it waits in.
    /// </summary>
    public static DownloadItem Queued() => new()
    {
        FileName = "The.Grand.Tour.S05E01.2160p.WEB.mkv",
        Url = "https://media.example.net/tv/grand-tour/s05e01-2160p.mkv",
        SaveDirectory = $@"{Downloads}\Video",
        Category = "Video",
        Status = DownloadStatus.Queued,
        QueueId = "night",
        TotalBytes = 15_247_073_280,
        AddedAt = Today.AddHours(8).AddMinutes(2),
        Transfer = { TotalBytes = 15_247_073_280, ResumeSupported = true },
    };

    public static DownloadItem BotCheck()
    {
        // Starts from the processing media sample so the Media request and Kind carry over.
        var item = Processing();
        item.FileName = "Lo-fi beats to study to — 3 hour mix.mp4";
        // The chained assignment sets the page URL and the item URL to the same value; Media is
        // non-null because Processing always sets it.
        item.Url = item.Media!.PageUrl = "https://www.youtube.com/watch?v=jfKfPfyJRdk";
        item.Media.Title = "Lo-fi beats to study to — 3 hour mix";
        // Clearing the streams and StatusDetail removes the completed video stream and the
        // "Merging" text inherited from Processing.
        item.Media.Streams.Clear();
        item.Status = DownloadStatus.Failed;
        item.StatusDetail = null;
        item.ProcessingProgress = -1;
        item.ErrorKind = DownloadErrorKind.MediaSourceError;
        item.ErrorReason = MediaErrorReason.BotCheck;
        // TotalBytes goes back to -1 and DownloadedBytes to 0, so none of the inherited
        // 431,984,640 bytes remain.
        item.TotalBytes = -1;
        item.DownloadedBytes = 0;
        return item;
    }

    public static DownloadItem DiskFull()
    {
        // Reuses the active sample, then zeroes speed, connections and ETA, so only the failure
        // and its 92% progress show.
        var item = Downloading();
        item.Status = DownloadStatus.Failed;
        item.ErrorKind = DownloadErrorKind.DiskFull;
        item.Speed = 0;
        item.EtaSeconds = -1;
        item.ActiveConnections = 0;
        // New segments replace Downloading's; live: false resets LiveDownloaded to 0.
        SetSegments(item, SampleDownloads.BuildSegments(item.TotalBytes, 0.92, 8, 0, seed: 4), live: false);
        return item;
    }

    /// <summary>A media download whose component isn't installed.</summary>
    public static DownloadItem ComponentMissing()
    {
        // Reuses the failed media sample from BotCheck; ErrorReason is cleared because the
        // BotCheck reason does not apply to this error kind.
        var item = BotCheck();
        item.FileName = "Kyoto in 4K — Autumn Walk (HDR).mp4";
        item.Url = item.Media!.PageUrl = "https://www.youtube.com/watch?v=kY0t04kAut1";
        item.ErrorKind = DownloadErrorKind.ComponentMissing;
        item.ErrorReason = null;
        return item;
    }

    /// <summary>A finished media download missing two of its subtitle tracks.</summary>
    public static DownloadItem CompletedMissingSubtitles()
    {
        // Starts from the plain completed sample, keeping its times, then turns it into a media
        // download.
        var item = Completed();
        item.Kind = DownloadKind.Media;
        item.FileName = "Introduction to Machine Learning — Lecture 3.mp4";
        item.Url = "https://www.youtube.com/watch?v=ml-lecture-03";
        item.SaveDirectory = $@"{Downloads}\Video";
        item.Category = "Video";
        // The chained assignment keeps total and downloaded equal, so the item stays fully
        // downloaded.
        item.TotalBytes = item.DownloadedBytes = 287_309_824;
        item.Media = new MediaRequest
        {
            PageUrl = item.Url,
            Title = "Introduction to Machine Learning — Lecture 3",
            QualityLabel = "1080p · MP4",
            SubtitleLanguages = ["en", "ar", "fr"],
            MissingSubtitles = new Dictionary<string, string> { ["ar"] = "unavailable", ["fr"] = "unavailable" },
        };
        return item;
    }

    /// <summary>
    /// The nested Transfer initializer adds to the existing Segments collection: one inclusive 0 to
    /// 10,385,263 segment holding all 10,385,264 bytes.
    /// </summary>
    public static DownloadItem Completed() => new()
    {
        FileName = "SumatraPDF-3.5.2-64-install.exe",
        Url = "https://www.sumatrapdfreader.org/dl/rel/3.5.2/SumatraPDF-3.5.2-64-install.exe",
        SaveDirectory = $@"{Downloads}\Programs",
        Category = "Programs",
        Status = DownloadStatus.Completed,
        TotalBytes = 10_385_264,
        DownloadedBytes = 10_385_264,
        AddedAt = Today.AddHours(9).AddMinutes(10),
        LastTryAt = Today.AddHours(9).AddMinutes(11),
        CompletedAt = Today.AddHours(9).AddMinutes(12),
        Transfer =
        {
            TotalBytes = 10_385_264,
            ResumeSupported = true,
            Segments = { new SegmentState { Start = 0, End = 10_385_263, Downloaded = 10_385_264 } },
        },
    };

    public static DownloadItem CompletedArabic()
    {
        // Only names, location and description change; sizes, status and times come from
        // Completed.
        var item = Completed();
        item.FileName = "تقرير المبيعات السنوي 2026.pdf";
        item.Url = "https://intranet.example.com/reports/annual-sales-2026.pdf";
        item.SaveDirectory = $@"{Downloads}\Documents";
        item.Category = "Documents";
        item.Description = "نسخة مجلس الإدارة";
        return item;
    }

    /// <summary>
    /// Converts the snapshots into new SegmentState objects so Transfer.Segments is a fresh list.
    /// It must run after TotalBytes is set, because that value is copied into the transfer.
    /// </summary>
    private static void SetSegments(DownloadItem item, SegmentSnapshot[] segments, bool live)
    {
        item.Transfer.TotalBytes = item.TotalBytes;
        item.Transfer.ResumeSupported = true;
        item.Transfer.Segments = segments
            .Select(s => new SegmentState { Start = s.Start, End = s.End, Downloaded = s.Downloaded })
            .ToList();
        if (live)
        {
            item.Transfer.LiveSegments = segments;
        }

        // DownloadedBytes is always the sum over segments; for example, segments holding 100 and
        // 50 bytes give 150. LiveDownloaded gets the same 150 when live, otherwise 0.
        var downloaded = segments.Sum(s => s.Downloaded);
        item.DownloadedBytes = downloaded;
        item.LiveDownloaded = live ? downloaded : 0;
    }

    /// <summary>A speed-over-time series for sample charts: a smooth, bounded
    /// random walk around the average.</summary>
    public static IEnumerable<double> SpeedSamples(double average, int seed)
    {
        // Seeding makes the same seed always give the same series.
        var rnd = new Random(seed);
        // The walk starts at 70% of the average, below it, so the curve visibly climbs.
        var value = average * 0.7;
        for (var i = 0; i < 120; i++)
        {
            // Each step is (r − 0.46) × 8% of the average with r in [0, 1). The mean step is
            // +0.0032 × average, a slight upward drift.
            value += (rnd.NextDouble() - 0.46) * average * 0.08;
            // With average 100, values stay between 55 and 125.
            value = Math.Clamp(value, average * 0.55, average * 1.25);
            // The first ten of the 120 points ramp up from the walk. At i = 0 the point is
            // value/11 and at i = 9 it is 10/11 of the value; from i = 10 the raw value is
            // returned.
            yield return i < 10 ? value * (i + 1) / 11.0 : value;
        }
    }

    // ------------------------------------------------------------------ probes / dialog

    public static ProbeResult Probe(string url, string fileName, long size, bool ranges = true, string contentType = "application/octet-stream")
        => new()
        {
            FinalUrl = new Uri(url),
            StatusCode = 206,
            TotalBytes = size,
            AcceptRanges = ranges,
            FileName = fileName,
            ContentType = contentType,
        };

    /// <summary>
    /// A Forbidden error with the localized message and status 403, the same error kind as the
    /// Failed sample.
    /// </summary>
    public static DownloadException ProbeFailure()
        => new(DownloadErrorKind.Forbidden, Loc.Get("S.Error.Forbidden"), 403);

}
