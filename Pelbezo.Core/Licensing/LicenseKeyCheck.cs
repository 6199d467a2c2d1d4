using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pelbezo.Core.Licensing;

/// <summary>
/// The verdict on one licence key. A key is <c>PELBEZO-</c> + base64url(JSON payload) + <c>.</c> +
/// base64url(ECDSA P-256 signature over the payload's bytes). Only the public half of the signing key is
/// here: nothing in the program can make a key, it can only check one.
/// </summary>
public sealed record LicenseKeyCheck(LicensePayload? Payload, LicenseKeyError Error)
{
    public const string Prefix = "PELBEZO-";

    /// <summary>The public key (SubjectPublicKeyInfo, P-256) the vendor's keys are signed against.</summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEVIxHjb7shwZeDG1cvkus/HRx1Ce54JMpAlFWDj4yvksopswYD9WI4rXTZOqBVrIO5hZoI+RSaW3oF6d1e/NZRQ==";

    /// <summary>Keys are short; anything much longer is pasted text, not a key.</summary>
    private const int MaxKeyLength = 4096;

    [MemberNotNullWhen(true, nameof(Payload))]
    public bool IsValid => Error == LicenseKeyError.None && Payload is not null;

    /// <summary>Checks a key the way the registration page shows the result: empty, not a key, malformed, bad signature.</summary>
    public static LicenseKeyCheck Verify(string? key)
    {
        var text = key?.Trim() ?? "";
        if (text.Length == 0) return Fail(LicenseKeyError.Empty);
        if (!text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return Fail(LicenseKeyError.NotAKey);

        var body = text[Prefix.Length..];
        var dot = body.IndexOf('.');
        if (dot <= 0 || dot == body.Length - 1 || text.Length > MaxKeyLength) return Fail(LicenseKeyError.Malformed);

        byte[] payloadBytes, signature;
        LicensePayload? payload;
        try
        {
            payloadBytes = FromBase64Url(body[..dot]);
            signature = FromBase64Url(body[(dot + 1)..]);
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return Fail(LicenseKeyError.Malformed);
        }
        if (payload is null) return Fail(LicenseKeyError.Malformed);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        return ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256)
            ? new LicenseKeyCheck(payload, LicenseKeyError.None)
            : Fail(LicenseKeyError.InvalidSignature);
    }

    private static LicenseKeyCheck Fail(LicenseKeyError error) => new(null, error);

    private static byte[] FromBase64Url(string text)
    {
        if (text.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '=')))
            throw new FormatException("Not base64url");
        var s = text.TrimEnd('=').Replace('-', '+').Replace('_', '/');
        s += (s.Length % 4) switch { 2 => "==", 3 => "=", 1 => throw new FormatException("Bad length"), _ => "" };
        return Convert.FromBase64String(s);
    }

}
