using System.Security.Cryptography;

namespace Pelbezo.Core.Util;

/// <summary>File hashes as "algo:hex" (md5, sha1, sha256, sha512), for the integrity check of a download and of an
/// update installer.</summary>
public static class Checksum
{
    private const int BufferSize = 1024 * 1024;

    /// <summary>Hashes the file at <paramref name="path"/> and returns lowercase hex. Progress goes 0..1.</summary>
    public static async Task<string> ComputeAsync(string path, string algorithm, IProgress<double>? progress, CancellationToken ct)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(AlgorithmName(algorithm));
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        long length = stream.Length, done = 0;
        byte[] buffer = new byte[BufferSize];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            done += read;
            if (length > 0)
                progress?.Report((double)done / length);
        }
        progress?.Report(1);
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>Whether the file matches <paramref name="expected"/> ("sha256:HEX", case and spaces ignored).
    /// Throws ArgumentException for an unknown algorithm or a value without one.</summary>
    public static async Task<bool> VerifyAsync(string path, string expected, IProgress<double>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        int colon = expected.IndexOf(':');
        if (colon <= 0)
            throw new ArgumentException("A checksum is written as algorithm:hex, e.g. sha256:…", nameof(expected));
        string algorithm = expected[..colon].Trim();
        string hex = string.Concat(expected[(colon + 1)..].Where(c => !char.IsWhiteSpace(c)));
        string actual = await ComputeAsync(path, algorithm, progress, ct).ConfigureAwait(false);
        return string.Equals(actual, hex, StringComparison.OrdinalIgnoreCase);
    }

    private static HashAlgorithmName AlgorithmName(string algorithm) => algorithm.Trim().Replace("-", "").ToLowerInvariant() switch
    {
        "md5" => HashAlgorithmName.MD5,
        "sha1" => HashAlgorithmName.SHA1,
        "sha256" => HashAlgorithmName.SHA256,
        "sha512" => HashAlgorithmName.SHA512,
        _ => throw new ArgumentException("Unknown checksum algorithm '" + algorithm + "'.", nameof(algorithm)),
    };
}
