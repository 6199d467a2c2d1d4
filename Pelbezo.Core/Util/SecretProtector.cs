using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Pelbezo.Core.Util;

/// <summary>
/// Keeps secrets (the proxy password) out of settings.json as plain text. On Windows the value is protected with
/// DPAPI for the current user, so only that user on that machine can read it back. Elsewhere (tests, tools) it is
/// sealed with AES-GCM under a random key kept in a file only the current user can read.
/// </summary>
public static class SecretProtector
{
    private const string PortablePrefix = "aes1:";
    private static readonly byte[] Entropy = "PELBEZO.SecretProtector"u8.ToArray();
    private static readonly Lazy<byte[]> PortableKey = new(LoadOrCreateKey);

    /// <summary>Returns the protected form of <paramref name="plainText"/>, safe to store in settings.</summary>
    public static string Protect(string plainText)
    {
        ArgumentNullException.ThrowIfNull(plainText);
        byte[] data = Encoding.UTF8.GetBytes(plainText);
        if (OperatingSystem.IsWindows())
            return Convert.ToBase64String(ProtectWindows(data));

        byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        byte[] cipher = new byte[data.Length];
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using (AesGcm aes = new(PortableKey.Value, tag.Length))
            aes.Encrypt(nonce, data, cipher, tag, Entropy);
        return PortablePrefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <summary>Reads back what <see cref="Protect"/> returned. Throws FormatException for text that is not a
    /// protected value and CryptographicException for one another user or machine protected.</summary>
    public static string Unprotect(string protectedText)
    {
        ArgumentNullException.ThrowIfNull(protectedText);
        if (OperatingSystem.IsWindows() && !protectedText.StartsWith(PortablePrefix, StringComparison.Ordinal))
            return Encoding.UTF8.GetString(UnprotectWindows(Convert.FromBase64String(protectedText)));

        if (!protectedText.StartsWith(PortablePrefix, StringComparison.Ordinal))
            throw new FormatException("Not a protected value.");
        byte[] blob = Convert.FromBase64String(protectedText[PortablePrefix.Length..]);
        int nonceSize = AesGcm.NonceByteSizes.MaxSize, tagSize = AesGcm.TagByteSizes.MaxSize;
        if (blob.Length < nonceSize + tagSize)
            throw new FormatException("The protected value is truncated.");
        byte[] plain = new byte[blob.Length - nonceSize - tagSize];
        using (AesGcm aes = new(PortableKey.Value, tagSize))
            aes.Decrypt(blob.AsSpan(0, nonceSize), blob.AsSpan(nonceSize + tagSize), blob.AsSpan(nonceSize, tagSize), plain, Entropy);
        return Encoding.UTF8.GetString(plain);
    }

    [SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] data)
        => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectWindows(byte[] data)
        => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>The per-user key outside Windows: created once, readable by its owner only.</summary>
    private static byte[] LoadOrCreateKey()
    {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PELBEZO");
        string path = Path.Combine(directory, "secret.key");
        if (File.Exists(path))
        {
            byte[] existing = File.ReadAllBytes(path);
            if (existing.Length == 32)
                return existing;
        }

        Directory.CreateDirectory(directory);
        byte[] key = RandomNumberGenerator.GetBytes(32);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        FileStreamOptions options = new() { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (FileStream stream = new(temp, options))
            stream.Write(key);
        try
        {
            // Another process may have made the key meanwhile; the first one written wins.
            File.Move(temp, path, overwrite: false);
            return key;
        }
        catch (IOException)
        {
            File.Delete(temp);
            return File.ReadAllBytes(path);
        }
    }
}
