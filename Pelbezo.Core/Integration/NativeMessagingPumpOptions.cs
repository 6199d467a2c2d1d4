namespace Pelbezo.Core.Integration;

/// <summary>What the native host knows beyond its streams.</summary>
public sealed class NativeMessagingPumpOptions
{
    /// <summary>Reads the capture settings to answer a ping while the app is not running.</summary>
    public Func<CaptureConfig>? CaptureConfig { get; init; }

    /// <summary>The extension that started the host, told to the app in hostHello.</summary>
    public string? Origin { get; init; }
}
