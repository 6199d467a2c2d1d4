namespace Pelbezo.App.Services.Integration;

/// <summary>What the command line and environment say about this run, apart from the protocol handler's own URLs.</summary>
internal sealed class LaunchOptions
{
    /// <summary>Writes the native messaging manifests and exits.</summary>
    public const string RegisterHostSwitch = "--register-host";

    /// <summary>Removes the native messaging manifests and exits.</summary>
    public const string UnregisterHostSwitch = "--unregister-host";

    /// <summary>Names the named pipe this run listens on, instead of the installed one.</summary>
    public const string TestPipeSwitch = "--test-pipe=";

    /// <summary>Every <see cref="TestPipeSwitch"/> name must start with this, so a forwarding instance can never be pointed at the pipe an installed copy is listening on.</summary>
    public const string TestPipePrefix = "PELBEZO.Test.";

    /// <summary>Runs with no windows, no tray icon and no autostart.</summary>
    public const string HeadlessVariable = "PELBEZO_HEADLESS";

    public bool RegisterHost { get; private init; }

    public bool UnregisterHost { get; private init; }

    public string? TestPipe { get; private init; }

    public bool Headless { get; private init; }

    /// <summary>Whatever is left over, including local paths that would otherwise be treated as downloads, and <c>pelbezo:</c> URLs.</summary>
    public IReadOnlyList<string> Arguments { get; private init; } = [];

    /// <param name="environment">Reads an environment variable. <see cref="Environment.GetEnvironmentVariable(string)"/> in production; a map in the tests.</param>
    public static LaunchOptions Parse(IReadOnlyList<string> args, Func<string, string?> environment)
    {
        ArgumentNullException.ThrowIfNull(args);
        var headless = environment(HeadlessVariable) is { } raw &&
            (raw.Trim() == "1" || raw.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));

        // A protocol handler or the install path launches the executable by itself, and must behave exactly as before.
        if (args.Any(IsProtocolArgument)) return new LaunchOptions { Arguments = [.. args], Headless = headless };

        var registerHost = false;
        var unregisterHost = false;
        string? testPipe = null;
        var rest = new List<string>(args.Count);
        foreach (var arg in args)
        {
            var a = arg?.Trim() ?? "";
            if (a.Equals(RegisterHostSwitch, StringComparison.OrdinalIgnoreCase)) registerHost = true;
            else if (a.Equals(UnregisterHostSwitch, StringComparison.OrdinalIgnoreCase)) unregisterHost = true;
            else if (a.StartsWith(TestPipeSwitch, StringComparison.OrdinalIgnoreCase))
                testPipe = ValidTestPipe(a[TestPipeSwitch.Length..]) ?? testPipe;
            else rest.Add(arg ?? "");
        }
        return new LaunchOptions
        {
            RegisterHost = registerHost,
            // Registering and unregistering at once registers.
            UnregisterHost = unregisterHost && !registerHost,
            TestPipe = testPipe,
            Headless = headless,
            Arguments = rest,
        };
    }

    /// <summary>True for the protocol handler's own URLs, however Windows quoted them.</summary>
    private static bool IsProtocolArgument(string arg)
    {
        var a = arg?.Trim() ?? "";
        return a.Equals("--protocol", StringComparison.OrdinalIgnoreCase) ||
            a.StartsWith("pelbezo:", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ValidTestPipe(string name) =>
        name.Length > TestPipePrefix.Length && name.StartsWith(TestPipePrefix, StringComparison.Ordinal) &&
        name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            ? name
            : null;

    /// <summary>What every instance of this run agrees to share. In production the installed build's, so a second copy launched from
    /// somewhere else still hands its URL and its command line to the one the Browser Extension uses; under
    /// <see cref="TestPipe"/>, this run's own, so a release smoke test never touches the installed build at all.</summary>
    public string PipeName => TestPipe ?? Core.Product.PipeName;

    public string MutexName => TestPipe ?? "PELBEZO.DM.Running";

    /// <summary>True under <c>--test-pipe=</c>.</summary>
    public bool IsIsolatedTestInstance => TestPipe is not null;
}
