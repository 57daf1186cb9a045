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
