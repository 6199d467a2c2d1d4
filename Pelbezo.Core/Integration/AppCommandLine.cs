using System.Web;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Integration;

/// <summary>
/// What a command line asks PELBEZO to do: downloads, starting the main queue, starting in the tray, or
/// closing. The download switches are the ones scripts written for other download managers use:
/// <c>/d URL</c> (or the bare URL), <c>/p folder</c>, <c>/f file name</c>, <c>/n</c> (no confirmation),
/// <c>/q</c> (quit when done), <c>/h</c> (hang up when done), <c>/s</c> (start the main queue). A
/// <c>pelbezo:</c> link (<c>pelbezo:URL</c>, <c>pelbezo://URL</c> or <c>pelbezo://download?url=…&amp;referrer=…</c>)
/// adds its download with a confirmation, whatever else the line says. Nothing here throws: what cannot be
/// understood is listed in <see cref="Errors"/> and the rest still runs.
/// </summary>
public sealed class AppCommandLine
{
    public const string TraySwitch = "--tray";
    public const string ExitSwitch = "--exit";
    public const string StartQueueSwitch = "--start-queue";
    public const string ProtocolSwitch = "--protocol";
    public const string ProtocolScheme = "pelbezo:";

    private AppCommandLine() { }

    public IReadOnlyList<string> Errors { get; private init; } = [];

    public bool Exit { get; private init; }

    public bool Tray { get; private init; }

    public bool StartQueue { get; private init; }

    public IReadOnlyList<CommandLineDownload> Downloads { get; private init; } = [];

    /// <summary>Nothing to do: a second instance started this way just brings the window forward.</summary>
    public bool IsEmpty => Downloads.Count == 0 && !Exit && !Tray && !StartQueue;

    public static AppCommandLine Parse(IReadOnlyList<string> args)
    {
        var errors = new List<string>();
        var downloads = new List<CommandLineDownload>();
        bool exit = false, tray = false, startQueue = false;
        var protocol = args.Any(a => IsSwitch(a, ProtocolSwitch) || a.Trim().StartsWith(ProtocolScheme, StringComparison.OrdinalIgnoreCase));
        Group? group = null;

        void Finish()
        {
            if (group is null) return;
            if (group.Url is { } url)
            {
                downloads.Add(new CommandLineDownload
                {
                    Url = url,
                    SaveDirectory = group.Folder,
                    FileName = group.FileName,
                    HangUp = group.HangUp,
                    QuitWhenDone = group.Quit,
                    RequiresConfirmation = !group.NoConfirm,
                });
            }
            else if (group.HasOptions) errors.Add("/p, /f, /n, /q and /h need a download (/d URL) to apply to");
            group = null;
        }

        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i]?.Trim() ?? "";
            if (arg.Length == 0) continue;

            if (arg.StartsWith(ProtocolScheme, StringComparison.OrdinalIgnoreCase))
            {
                if (FromProtocol(arg, out var error) is { } link) downloads.Add(link);
                else errors.Add(error!);
                continue;
            }
            if (IsSwitch(arg, ProtocolSwitch)) continue;
            if (protocol)
            {
                // A web page chose this command line: only its pelbezo: link counts.
                errors.Add($"'{Short(arg)}' is ignored on a pelbezo: link");
                continue;
            }

            if (IsSwitch(arg, TraySwitch)) { tray = true; continue; }
            if (IsSwitch(arg, ExitSwitch)) { exit = true; continue; }
            if (IsSwitch(arg, StartQueueSwitch) || IsIdmSwitch(arg, 's')) { startQueue = true; continue; }

            if (IsIdmSwitch(arg, 'd') || IsIdmSwitch(arg, 'p') || IsIdmSwitch(arg, 'f'))
            {
                var name = char.ToLowerInvariant(arg[1]);
                if (i + 1 >= args.Count || string.IsNullOrWhiteSpace(args[i + 1]))
                {
                    errors.Add($"/{name} needs a value");
                    continue;
                }
                var value = args[++i].Trim().Trim('"');
                if (name == 'd') AddUrl(value);
                else if (name == 'p') (group ??= new Group()).Folder = value;
                else (group ??= new Group()).FileName = value;
                continue;
            }
            if (IsIdmSwitch(arg, 'n')) { (group ??= new Group()).NoConfirm = true; continue; }
            if (IsIdmSwitch(arg, 'q')) { (group ??= new Group()).Quit = true; continue; }
            if (IsIdmSwitch(arg, 'h')) { (group ??= new Group()).HangUp = true; continue; }
            // /a ("add to the queue without starting") is accepted from scripts written for other download managers; the add dialog decides.
            if (IsIdmSwitch(arg, 'a')) continue;

            if (arg[0] == '-' || arg[0] == '/' && arg.IndexOfAny(['/', '\\'], 1) < 0)
            {
                errors.Add($"Unknown switch '{Short(arg)}'");
                continue;
            }
            AddUrl(arg);
        }
        Finish();
        return new AppCommandLine { Errors = errors, Exit = exit, Tray = tray, StartQueue = startQueue, Downloads = downloads };

        void AddUrl(string value)
        {
            if (!WebAddresses.TryParse(value, out _))
            {
                errors.Add(Path.IsPathRooted(value)
                    ? $"'{Short(value)}' is a local path, not a web address; /p names the folder to save to"
                    : $"'{Short(value)}' is not a web address");
                return;
            }
            if (group?.Url is not null) Finish();
            (group ??= new Group()).Url = value;
        }
    }

    /// <summary>A <c>pelbezo:</c> link's download; <c>null</c> with the reason when it names none.</summary>
    private static CommandLineDownload? FromProtocol(string link, out string? error)
    {
        error = null;
        var rest = link[ProtocolScheme.Length..].TrimStart('/');
        string? url, referrer = null;
        if (rest.StartsWith("download", StringComparison.OrdinalIgnoreCase) && rest.IndexOf('?') is var q and > 0 &&
            rest[..q].TrimEnd('/').Equals("download", StringComparison.OrdinalIgnoreCase))
        {
            var query = HttpUtility.ParseQueryString(rest[(q + 1)..]);
            url = query["url"];
            referrer = WebAddresses.TryParse(query["referrer"], out _) ? query["referrer"] : null;
        }
        else url = WebAddresses.TryParse(rest, out _) ? rest : Uri.UnescapeDataString(rest);

        if (!WebAddresses.TryParse(url, out _))
        {
            error = $"The pelbezo: link '{Short(link)}' holds no web address";
            return null;
        }
        return new CommandLineDownload { Url = url!, Referrer = referrer, FromProtocol = true, RequiresConfirmation = true };
    }

    private static bool IsSwitch(string arg, string name)
    {
        var a = arg.Trim();
        return a.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            a.Length > 1 && a[0] == '/' && a[1..].Equals(name[2..], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary><c>/x</c> or <c>-x</c>, the single-letter switches of other download managers.</summary>
    private static bool IsIdmSwitch(string arg, char letter) =>
        arg.Length == 2 && arg[0] is '/' or '-' && char.ToLowerInvariant(arg[1]) == letter;

    private static string Short(string text) => text.Length <= 80 ? text : text[..80] + "…";

    /// <summary>The switches gathered for one download, before and after its address.</summary>
    private sealed class Group
    {
        public string? Url, Folder, FileName;
        public bool NoConfirm, Quit, HangUp;
        public bool HasOptions => Folder is not null || FileName is not null || NoConfirm || Quit || HangUp;
    }
}
