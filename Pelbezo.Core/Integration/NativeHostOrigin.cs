namespace Pelbezo.Core.Integration;

/// <summary>
/// Which browser extensions may start the native host. Chrome and Edge pass the caller's origin as the host's first
/// argument; Firefox passes the add-on's id. The same list goes into the host manifests as their allowed origins
/// (Chrome, Edge) and allowed extensions (Firefox), so the browser and the host agree on who may call.
/// </summary>
public static class NativeHostOrigin
{
    /// <summary>The PELBEZO extension: Chrome Web Store, Edge Add-ons, Firefox Add-ons.</summary>
    public static IReadOnlyList<string> AllowedOrigins { get; } =
    [
        "chrome-extension://offpgfbpijgpfliojdmbkecpeeikekim/",
        "chrome-extension://gaceafkhdipeedemolohbkdlgdaahlmc/",
        "pelbezo@product.example",
    ];

    /// <summary>Exact, case-sensitive match: an extension id is not a pattern.</summary>
    public static bool IsAllowed(string? origin) =>
        origin is not null && AllowedOrigins.Contains(origin, StringComparer.Ordinal);
}
