using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Godot;
using Godot.Collections;

namespace Peldelix.Textures;

public static class Engine_TexWriter
{
    private const int Texture2D = 0;
    private const int RawFlag = 1 << 1;

    /// <summary>
    /// Any format not listed maps to 0.
    /// </summary>
    private static int PixelFormatFor(TexSurfaceFormat format) => format switch
    {
        TexSurfaceFormat.Bc1 => 35, // BC1
        TexSurfaceFormat.Bc3 => 39, // BC3
        TexSurfaceFormat.Bc4 => 100, // BC4, one channel
        TexSurfaceFormat.Bc5 => 40, // BC5, two channels
        TexSurfaceFormat.Rgba8 => 2, // uncompressed RGBA
        _ => 0,
    };

    /// <summary>Pick a block codec for interleaved 8-bit RGBA pixels: BC3 when any pixel
    /// is not fully opaque, otherwise BC1.</summary>
    public static TexSurfaceFormat ChooseFormat(byte[] rgba, int width, int height)
    {
        // Only pixels wholly present in the buffer are read. For example, 4x4 with 60 bytes reads
        // 15 pixels. Empty or zero-sized input gives BC1.
        var count = Math.Min(width * height, rgba.Length / 4);
        for (var i = 0; i < count; i++)
        {
            if (rgba[i * 4 + 3] != 255)
                return TexSurfaceFormat.Bc3;
        }
        return TexSurfaceFormat.Bc1;
    }

    /// <summary>
    /// Writes interleaved 8-bit RGBA pixels as a raw retail .tex: the 84-byte header, the surface's
    /// byte count, then the surface tiled as the reader un-tiles it (blocks word-swapped, 32-bit
    /// pixels as ARGB).
    /// </summary>
    public static bool TryWrite(byte[] rgba, int width, int height, TexSurfaceFormat format, out byte[] tex, out string error)
    {
        tex = System.Array.Empty<byte>();
        error = string.Empty;
        if (width <= 0 || height <= 0 || rgba.Length < width * height * 4)
        {
            error = $"{rgba.Length} bytes do not hold a {width}x{height} RGBA image.";
            return false;
        }
        int pixelFormat = PixelFormatFor(format);
        if (pixelFormat == 0)
        {
            error = $"format {format} cannot be written.";
            return false;
        }

        byte[] surface;
        if (format == TexSurfaceFormat.Rgba8)
        {
            // RGBA to the ARGB the reader swizzles back.
            var argb = new byte[width * height * 4];
            for (int p = 0; p < argb.Length; p += 4)
            {
                argb[p] = rgba[p + 3];
                argb[p + 1] = rgba[p];
                argb[p + 2] = rgba[p + 1];
                argb[p + 3] = rgba[p + 2];
            }
            surface = Engine_Xbox360Tiling.Tile(argb, width, height, 4);
        }
        else
        {
            byte[]? blocks = Engine_BcEncoder.Encode(rgba, width, height, format);
            if (blocks == null)
            {
                error = $"the {format} encoder refused the {width}x{height} image.";
                return false;
            }
            int blockBytes = format is TexSurfaceFormat.Bc1 or TexSurfaceFormat.Bc4 ? 8 : 16;
            surface = Engine_Xbox360Tiling.Tile(blocks, Math.Max(1, (width + 3) / 4), Math.Max(1, (height + 3) / 4), blockBytes);
            Engine_Xbox360Tiling.SwapWords16(surface);
        }

        var header = new DXT5Header { header = new byte[TexHeader.Size] };
        // A negative first word marks the header; its negation is the version.
        WriteHeaderInt32(0, -1, ref header);
        WriteHeaderInt32(4, 4 + surface.Length, ref header);
        WriteHeaderInt32(8, Texture2D, ref header);
        WriteHeaderInt32(12, RawFlag, ref header);
        WriteHeaderInt32(16, width, ref header);
        WriteHeaderInt32(20, height, ref header);
        WriteHeaderInt32(24, pixelFormat, ref header);
        WriteHeaderInt32(28, 1, ref header);
        WriteHeaderInt32(32, TexHeader.Size, ref header);

        tex = new byte[TexHeader.Size + 4 + surface.Length];
        header.header.CopyTo(tex, 0);
        BinaryPrimitives.WriteInt32BigEndian(tex.AsSpan(TexHeader.Size, 4), surface.Length);
        surface.CopyTo(tex, TexHeader.Size + 4);
        return true;
    }

    // ---------- big-endian header ----------

    [StructLayout(LayoutKind.Auto)]
    private struct DXT5Header
    {
        public byte[] header;
    }

    private static void WriteHeaderInt32(int at, int value, ref DXT5Header target)
    {
        var h = target.header;
        // Writes four bytes big-endian at offset at. This throws if at + 4 runs past the header
        // array.
        BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(at, 4), value);
    }
}
