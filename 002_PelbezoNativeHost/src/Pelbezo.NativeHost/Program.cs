using Pelbezo.Core;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.NativeHost;

/// <summary>
/// Native-messaging host for Chrome/Edge/Firefox. The browser launches this process; it bridges framed JSON
/// messages to the PELBEZO GUI over a named pipe.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // A native-messaging host must never use stdout for diagnostics: stdout is the browser transport.
        Console.SetOut(Console.Error);

        AppPaths paths = new();
        HostLog log = new(paths.LogsDir);
        void Log(LogLevel level, string message, Exception? ex) => log.Write(level, message, ex);

        // Chrome and Edge pass the caller's origin first; Firefox passes the host manifest's path, then the add-on's id.
        string? origin = args.Length > 1 && args[0].EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? args[1]
            : args.Length > 0 ? args[0] : null;
        if (!NativeHostOrigin.IsAllowed(origin))
        {
            Log(LogLevel.Warning, "Rejected caller origin '" + (origin ?? "(none)") + "'", null);
            Console.Error.WriteLine("PELBEZO.NativeHost is started by the PELBEZO browser extension and cannot be used directly.");
            return 1;
        }

        string pipeName = Product.PipeName;
        string? testPipe = TestPipeName(args);
        if (testPipe is not null)
        {
            pipeName = testPipe;
            Log(LogLevel.Warning, "Using test pipe '" + testPipe + "'", null);
        }

        CaptureConfig LoadConfig() => CaptureConfigFactory.Load(paths);
        string exePath = Path.Combine(AppContext.BaseDirectory, "PELBEZO.exe");
        PipeNativeHostApp app = new(
            pipeName,
            exePath,
            Log,
            publicPipe: pipeName == Product.PipeName);
        NativeMessagingPumpOptions options = new()
        {
            CaptureConfig = LoadConfig,
            Origin = origin,
        };

        try
        {
            await using Stream stdin = Console.OpenStandardInput();
            await using Stream stdout = Console.OpenStandardOutput();
            return await new NativeMessagingPump(stdin, stdout, app, options, Log).RunAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log(LogLevel.Error, "Native host crashed", ex);
            return 2;
        }
    }

    /// <summary>
    /// Test harnesses need to prove that a real host process reached the exact pipe it launched without
    /// collecting or killing the developer's public PELBEZO instance. Keep the switch undocumented and
    /// syntactically bounded; any malformed value falls back to the product pipe.
    /// </summary>
    internal const string TestPipeSwitch = "--test-pipe=";
    internal const string TestPipePrefix = "PELBEZO.Test.";

    private static string? TestPipeName(string[] args)
    {
        for (int i = 1; i < args.Length; i++)
        {
            if (!args[i].StartsWith(TestPipeSwitch, StringComparison.Ordinal))
                continue;
            string candidate = args[i][TestPipeSwitch.Length..];
            if (candidate.Length > TestPipePrefix.Length &&
                candidate.StartsWith(TestPipePrefix, StringComparison.Ordinal) &&
                candidate.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
                return candidate;
        }
        return null;
    }
}
