namespace Pelbezo.Core.Integration;

/// <summary>
/// The one framing of PELBEZO's messages: a 32-bit length in native byte order, then that many bytes of UTF-8 JSON.
/// It is Chrome's native-messaging framing, and the pipe between the native host and the app uses it as well, so the
/// host hands a browser message on as the bytes it received.
/// </summary>
internal static class MessageFrame
{
    /// <summary>Chrome drops a native host that sends it a message over 1 MB.</summary>
    public const int MaxToBrowser = 1024 * 1024;

    /// <summary>Chrome sends at most 64 MiB; a longer length is a broken stream, and reading it would only exhaust memory.</summary>
    public const int MaxLength = 64 * 1024 * 1024;

    /// <summary>Reads one frame's JSON bytes; null when the stream ends cleanly between frames. A stream that ends
    /// inside a frame or announces an oversize one throws InvalidDataException: the next frame cannot be found.</summary>
    public static async Task<byte[]?> ReadAsync(Stream stream, CancellationToken ct)
    {
        byte[] header = new byte[4];
        int read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        if (read == 0)
            return null;
        if (read < header.Length)
            throw new InvalidDataException($"The stream ended after {read} bytes of a frame's length");
        uint length = BitConverter.ToUInt32(header);
        if (length > MaxLength)
            throw new InvalidDataException($"A frame of {length} bytes is over the {MaxLength}-byte limit");
        byte[] body = new byte[length];
        read = await stream.ReadAtLeastAsync(body, body.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        if (read < body.Length)
            throw new InvalidDataException($"The stream ended {body.Length - read} bytes short of a {length}-byte frame");
        return body;
    }

    /// <summary>Writes one frame in a single write, so a reader never sees a length without its message. Callers
    /// serialize their writes to a stream.</summary>
    public static async Task WriteAsync(Stream stream, byte[] json, CancellationToken ct)
    {
        byte[] frame = new byte[4 + json.Length];
        BitConverter.TryWriteBytes(frame, (uint)json.Length);
        json.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
