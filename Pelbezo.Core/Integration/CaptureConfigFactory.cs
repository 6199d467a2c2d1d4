using System.Text.Json;
using System.Text.Json.Nodes;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;

namespace Pelbezo.Core.Integration;

/// <summary>Builds the extension's <see cref="CaptureConfig"/> from the settings, in the app and in the native host.</summary>
public static class CaptureConfigFactory
{
    /// <summary>The settings' capture part, copied in order so the same settings always serialize the same.</summary>
    public static CaptureConfig From(AppSettings settings)
    {
        CaptureSettings capture = settings.Capture;
        return new CaptureConfig
        {
            Enabled = capture.Enabled,
            FileTypes = [.. capture.FileTypes],
            MinSizeKb = capture.MinSizeKb,
            ExcludedSites = [.. capture.ExcludedSites ?? []],
            ShowVideoButton = capture.ShowVideoButton,
            ShowYouTubeButton = capture.ShowYouTubeButton,
        };
    }

    /// <summary>The native host reads settings.json itself to answer a ping while the app is not running; a missing
    /// or unreadable file gives the defaults, the same the app would start with.</summary>
    public static CaptureConfig Load(AppPaths paths) =>
        From(JsonStore.Load<AppSettings>(paths.SettingsFile) ?? new AppSettings());

    /// <summary>A ping's reply: whether the app itself answered, the product version and the capture configuration.</summary>
    public static JsonNode PingData(CaptureConfig config, bool appRunning) => new JsonObject
    {
        ["appRunning"] = appRunning,
        ["version"] = Product.Version,
        ["config"] = JsonSerializer.SerializeToNode(config, ProtocolJson.Options),
    };
}
