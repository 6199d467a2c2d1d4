/*
 * Packs square bitmaps into an ICO byte stream, and reads an icon directory back. Write first
 * sorts the frames by size and validates each one. It converts each to Bgra32 and encodes it as
 * PNG at 256 px or as a bottom-up DIB below that. Only once every frame is encoded does it write
 * the 6-byte header, one 16-byte directory entry per frame, then the image data in the same order.
 * ReadDirectory parses that header and directory and checks each image for the PNG signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pelbezo.App.DesignTools;

/// <summary>
/// Packs square frames into a Windows ICO container. Frames under 256 px are written as
/// 32-bit DIBs (+ AND mask); the 256 px frame uses PNG.
/// </summary>
public static class IcoWriter
{
    public static void Write(Stream output, IReadOnlyList<BitmapSource> frames)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (frames.Count == 0)
        {
            throw new ArgumentException("At least one frame is required.", nameof(frames));
        }

        var encoded = new List<(int Size, byte[] Data)>();
        // Sorting by width puts the smallest frame first in the directory; frames of equal size
        // are all kept.
        foreach (BitmapSource frame in frames.OrderBy(static f => f.PixelWidth))
        {
            // Allowed sizes are 1 to 256, so only a 256 px frame takes the PNG branch.
            if (frame.PixelWidth != frame.PixelHeight || frame.PixelWidth is < 1 or > 256)
            {
                throw new ArgumentException(
                    $"Icon frames must be square and at most 256 px (got {frame.PixelWidth}x{frame.PixelHeight}).",
                    nameof(frames));
            }

            BitmapSource bgra = frame.Format == PixelFormats.Bgra32
                ? frame
                : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, destinationPalette: null, alphaThreshold: 0);

            // Each frame is encoded before any header bytes are written, because the directory
            // needs every data length up front to compute offsets.
            encoded.Add((frame.PixelWidth, frame.PixelWidth >= 256 ? EncodePng(bgra) : EncodeDib(bgra)));
        }

        using var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);
        writer.Write((ushort)0); // reserved
        writer.Write((ushort)1); // type: icon
        writer.Write((ushort)encoded.Count);

        // Data starts after the header and directory: with 3 frames, 6 + 48 = 54, and each later
        // frame's offset adds the previous frame's length.
        int offset = 6 + (16 * encoded.Count);
        foreach ((int Size, byte[] Data) entry in encoded)
        {
            int size = entry.Size;
            byte[] data = entry.Data;
            // A byte cannot hold 256, so 0 stands for 256 in the width and height fields.
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((byte)0); // palette colors (none)
            writer.Write((byte)0); // reserved
            writer.Write((ushort)1); // color planes
            writer.Write((ushort)32); // bits per pixel
            writer.Write(data.Length);
            writer.Write(offset);
            offset += data.Length;
        }
        // Data is written in directory order, which keeps the offsets computed above correct.
        foreach ((int _, byte[] data) in encoded)
        {
            writer.Write(data);
        }
    }

    /// <summary>Reads the directory back (verification by test, and tooling).</summary>
    public static IReadOnlyList<(int Width, int Height, int Bpp, bool Png)> ReadDirectory(Stream input)
    {
        using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
        // The reserved word must be 0 and the type must be 1, or the stream is rejected.
        if (reader.ReadUInt16() != 0 || reader.ReadUInt16() != 1)
        {
            throw new InvalidDataException("Not an icon file.");
        }

        int count = reader.ReadUInt16();
        var entries = new List<(int, int, int, int, int)>(); // width, height, bpp, size, offset
        for (int i = 0; i < count; i++)
        {
            int width = reader.ReadByte();
            int height = reader.ReadByte();
            reader.ReadByte();
            reader.ReadByte();
            reader.ReadUInt16();
            int bpp = reader.ReadUInt16();
            int size = reader.ReadInt32();
            int at = reader.ReadInt32();
            // Maps a stored 0 back to 256, the reverse of Write.
            entries.Add((width == 0 ? 256 : width, height == 0 ? 256 : height, bpp, size, at));
        }

        var result = new List<(int, int, int, bool)>();
        foreach ((int width, int height, int bpp, int size, int at) in entries)
        {
            // Jumps to each image's offset, so the input must be seekable.
            input.Position = at;
            byte[] head = reader.ReadBytes(Math.Min(8, size));
            // Checks the first four bytes of the PNG file signature; anything else is reported as
            // DIB.
            bool png = head.Length >= 4 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47;
            result.Add((width, height, bpp, png));
        }
        return result;
    }

    private static byte[] EncodePng(BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// A 32-bpp BITMAPINFOHEADER DIB: bottom-up pixels (alpha included) followed by an
    /// all-zero 1-bpp AND mask.
    /// </summary>
    private static byte[] EncodeDib(BitmapSource source)
    {
        int width = source.PixelWidth;
        int stride = width * 4;
        // Frames are square, so the buffer is stride × width bytes.
        var pixels = new byte[stride * width];
        source.CopyPixels(pixels, stride, 0);

        // AND-mask rows are 1 bit per pixel, padded to 32 bits: width 16 gives 4 bytes, width 48
        // gives 8.
        int maskStride = ((width + 31) / 32) * 4;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(40); // BITMAPINFOHEADER size
        writer.Write(width);
        writer.Write(width * 2); // DIB within an ICO entry is height * 2 (XOR + AND)
        writer.Write((ushort)1); // planes
        writer.Write((ushort)32); // bits per pixel
        writer.Write(0); // BI_RGB
        // Image size is the colour rows plus the mask: for width 32, 128 × 32 + 4 × 32 = 4224
        // bytes.
        writer.Write(stride * width + (maskStride * width));
        // Resolution and palette-count fields are left at zero.
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);

        // DIB rows are stored bottom-up, so the last source row is written first.
        for (int row = width - 1; row >= 0; row--)
        {
            writer.Write(pixels, row * stride, stride);
        }
        writer.Write(new byte[maskStride * width]); // AND mask: all zero
        // Flush before ToArray so every written byte is in the array.
        writer.Flush();
        return stream.ToArray();
    }
}
