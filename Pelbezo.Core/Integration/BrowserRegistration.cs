using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Integration;

/// <summary>
/// Tells Chrome, Edge and Firefox where PELBEZO's native messaging host is: a host manifest per browser family
/// in the data folder (the Chromium one names the allowed extension origins, Firefox's the allowed add-on ids,
/// both from <see cref="NativeHostOrigin"/>), and on Windows the per-user registry key each browser reads to find
/// its manifest.
/// </summary>
public sealed class BrowserRegistration
{
    /// <summary>The host's name as the extension calls <c>connectNative</c> with it.</summary>
    public const string HostName = "com.pelbezo.nativehost";

    private const string HostExeName = "PELBEZO.NativeHost.exe";

    private static readonly string[] ChromiumKeys =
    [
        @"Software\Google\Chrome\NativeMessagingHosts\" + HostName,
        @"Software\Microsoft\Edge\NativeMessagingHosts\" + HostName,
    ];

    private const string FirefoxKey = @"Software\Mozilla\NativeMessagingHosts\" + HostName;

    private readonly string _folder;

    public BrowserRegistration(AppPaths paths)
    {
        _folder = Path.Combine(paths.DataDir, "native-messaging");
    }

    /// <summary>The Chrome and Edge manifest.</summary>
    public string ChromiumManifest => Path.Combine(_folder, HostName + ".chromium.json");

    /// <summary>The Firefox manifest.</summary>
    public string FirefoxManifest => Path.Combine(_folder, HostName + ".firefox.json");

    /// <summary>The native host next to the app in <paramref name="exeDir"/>.</summary>
    public static string HostExePath(string exeDir) => Path.Combine(Path.GetFullPath(exeDir), HostExeName);

    /// <summary>Writes both manifests for the host in <paramref name="exeDir"/> and points the browsers at them.</summary>
    public void Register(string exeDir)
    {
        Directory.CreateDirectory(_folder);
        foreach (var (file, manifest) in Manifests(exeDir))
            File.WriteAllText(file, manifest.ToJsonString(JsonStore.Options));
        if (OperatingSystem.IsWindows()) WriteKeys();
    }

    /// <summary>Removes the manifests and the browsers' keys to them.</summary>
    public void Unregister(string exeDir)
    {
        if (OperatingSystem.IsWindows()) DeleteKeys();
        foreach (var (file, _) in Manifests(exeDir))
            if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>Whether every manifest names the host in <paramref name="exeDir"/> and today's allowed origins, and every key points at its manifest.</summary>
    public bool IsRegistered(string exeDir)
    {
        foreach (var (file, manifest) in Manifests(exeDir))
        {
            try
            {
                if (!File.Exists(file) || !JsonNode.DeepEquals(JsonNode.Parse(File.ReadAllText(file)), manifest)) return false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                Log.Warn("Reading a native messaging manifest failed", ex);
                return false;
            }
        }
        return !OperatingSystem.IsWindows() || KeysInPlace();
    }

    /// <summary>Registers again when anything is missing or stale. True when something was repaired.</summary>
    public bool EnsureRegistered(string exeDir)
    {
        if (IsRegistered(exeDir)) return false;
        Register(exeDir);
        return true;
    }

    private IEnumerable<(string File, JsonObject Manifest)> Manifests(string exeDir)
    {
        var host = HostExePath(exeDir);
        const string description = "PELBEZO Download Manager";
        var origins = NativeHostOrigin.AllowedOrigins;
        yield return (ChromiumManifest, new JsonObject
        {
            ["name"] = HostName,
            ["description"] = description,
            ["path"] = host,
            ["type"] = "stdio",
            ["allowed_origins"] = new JsonArray([.. origins.Where(o => o.StartsWith("chrome-extension://", StringComparison.Ordinal)).Select(o => (JsonNode?)o)]),
        });
        yield return (FirefoxManifest, new JsonObject
        {
            ["name"] = HostName,
            ["description"] = description,
            ["path"] = host,
            ["type"] = "stdio",
            ["allowed_extensions"] = new JsonArray([.. origins.Where(o => !o.Contains("://", StringComparison.Ordinal)).Select(o => (JsonNode?)o)]),
        });
    }

    [SupportedOSPlatform("windows")]
    private void WriteKeys()
    {
        foreach (var (key, manifest) in Keys())
        {
            using var k = Registry.CurrentUser.CreateSubKey(key, writable: true);
            k.SetValue(null, manifest, RegistryValueKind.String);
        }
    }

    [SupportedOSPlatform("windows")]
    private void DeleteKeys()
    {
        foreach (var (key, manifest) in Keys())
        {
            using (var k = Registry.CurrentUser.OpenSubKey(key))
            {
                // Another program's host under the same name is not ours to remove.
                if (k?.GetValue(null) is not string value || !string.Equals(value, manifest, StringComparison.OrdinalIgnoreCase)) continue;
            }
            Registry.CurrentUser.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
        }
    }

    [SupportedOSPlatform("windows")]
    private bool KeysInPlace() => Keys().All(pair =>
    {
        using var k = Registry.CurrentUser.OpenSubKey(pair.Key);
        return string.Equals(k?.GetValue(null) as string, pair.Manifest, StringComparison.OrdinalIgnoreCase);
    });

    private IEnumerable<(string Key, string Manifest)> Keys() =>
        ChromiumKeys.Select(k => (k, ChromiumManifest)).Append((FirefoxKey, FirefoxManifest));
}
