using System.Text.Json.Serialization;

namespace Pelbezo.Core.Licensing;

/// <summary>
/// What a licence key says about its owner. The JSON keeps its names short (<c>{"n":"Ahmad Ali"}</c>)
/// because the whole payload is part of the key the user types or pastes.
/// </summary>
public sealed class LicensePayload
{
    [JsonPropertyName("n")]
    public string? Name { get; init; }

    [JsonPropertyName("e")]
    public string? Email { get; init; }

    [JsonPropertyName("p")]
    public string? Edition { get; init; }

    [JsonPropertyName("i")]
    public DateTime? IssuedAtUtc { get; init; }

    /// <summary>When the licence ends; <c>null</c> for a lifetime licence.</summary>
    [JsonPropertyName("x")]
    public DateTime? ExpiresAtUtc { get; init; }
}
