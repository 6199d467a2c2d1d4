using System.Reflection;

namespace Pelbezo.Core;

/// <summary>Product-wide constants shared by the app and the native host, so both ends agree on them.</summary>
public static class Product
{
    /// <summary>The public pipe between the native host and the app. Test pipes use the reserved "PELBEZO.Test." prefix,
    /// so this name must never start with it.</summary>
    public const string PipeName = "PELBEZO.Ipc";

    private static readonly Lazy<string> _version = new(ReadVersion);

    /// <summary>The product version from the assembly's informational version, without the "+commit" build suffix.</summary>
    public static string Version => _version.Value;

    private static string ReadVersion()
    {
        Assembly assembly = typeof(Product).Assembly;
        string? version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString();
        if (string.IsNullOrWhiteSpace(version))
            return "0.0.0";
        int plus = version.IndexOf('+');
        return plus >= 0 ? version[..plus] : version;
    }
}
