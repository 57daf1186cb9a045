using System;
using System.Buffers.Binary;

namespace Peldelix.Textures;

/// The header at the front of a ".tex": 84 bytes, or 92 for the Fable 3
/// variant that begins with a magic word. It holds the dimensions, pixel
/// format, codec and up to twelve level offsets.
public sealed class TexHeader
{
    /// <summary>
    /// Read as a signed word, this has its sign bit set, so it also passes LooksLikeHeader.
    /// </summary>
    public const uint Fable3Magic = 0xABCBBBF3u;
    public const int Size = 84;
    public const int Fable3Size = 92;

    public int Version;
    public int HeaderSize = Size;
    public int PayloadSize;
    public int TextureKind;
    public int Flags;
    public int Width;
    public int Height;
    public int PixelFormat;
    public int LevelCount;
    public int CodecId;
    public int[] LevelOffsets = new int[12];

    public bool IsCompressed => (Flags & 0x10) != 0;
    public bool IsRaw => (Flags & 0x2) != 0;
    public bool IsLegacyV1 => (Flags & 0x1) != 0;
    public bool IsZlibWrapped => (Flags & 0x4) != 0;

    /// TextureKind 2 is a cube map.
    public bool IsCube => TextureKind == 2;

    /// Physical surface dimensions rounded up to whole 4x4 compressed blocks.
    public int BlocksWide => (Width + 3) / 4;
    public int BlocksHigh => (Height + 3) / 4;

    /// Bytes per compressed block: 16 for codecs 1 to 3, otherwise 8.
    public int BlockStride => (CodecId is 1 or 2 or 3) ? 16 : 8;

    /// The decoded format a pixel format stands for.
    public TexSurfaceFormat SurfaceFormat => PixelFormat switch
    {
        35 => TexSurfaceFormat.Bc1,
        39 => TexSurfaceFormat.Bc3,
        40 => TexSurfaceFormat.Bc5,
        100 => TexSurfaceFormat.Bc4,
        4 => TexSurfaceFormat.Rgba8,
        2 => TexSurfaceFormat.Rgba8,
        _ => TexSurfaceFormat.Unsupported,
    };

    /// The tiling unit in bytes: 8 or 16 for the block formats, 4 for the
    /// 32-bit ones, 0 for a pixel format that is not untiled here.
    public int TilingBlockBytes => PixelFormat switch
    {
        35 => 8,
        100 => 8,
        39 => 16,
        40 => 16,
        2 => 4,
        4 => 4,
        _ => 0,
    };

    /// <summary>
    /// A header begins with a negative big-endian word; the 84-byte layout stores its version
    /// negated.
    /// </summary>
    public static bool LooksLikeHeader(byte[] d)
        => d.Length >= Size && BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(0, 4)) < 0;

    public static bool IsFable3Header(byte[] d)
        => d.Length >= Fable3Size && BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(0, 4)) == Fable3Magic;

    /// Reads the header; fails when there is none or it declares no size.
    public static bool TryParse(byte[] d, out TexHeader? header, out string error)
    {
        int I32(int off) => BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(off, 4));

        header = null;
        error = string.Empty;
        if (!LooksLikeHeader(d))
        {
            error = "no .tex header";
            return false;
        }
        // The magic variant is checked first because it also satisfies LooksLikeHeader.
        if (IsFable3Header(d))
        {
            header = new TexHeader
            {
                Version = I32(4),
                HeaderSize = Fable3Size,
                PayloadSize = I32(8),
                TextureKind = I32(12),
                Flags = I32(16),
                Width = I32(20),
                Height = I32(24),
                PixelFormat = I32(28),
                CodecId = I32(32),
                LevelCount = I32(40),
            };
            // In the 92-byte layout the codec sits at 32 and the level count at 40. The offsets at
            // 44 to 91 end the header.
            for (int i = 0; i < 12; i++) header.LevelOffsets[i] = I32(44 + i * 4);
        }
        else
        {
            header = new TexHeader
            {
                Version = -I32(0),
                PayloadSize = I32(4),
                TextureKind = I32(8),
                Flags = I32(12),
                Width = I32(16),
                Height = I32(20),
                PixelFormat = I32(24),
                LevelCount = I32(28),
                CodecId = I32(80),
            };
            // In the 84-byte layout the offsets sit at 32 to 79 and the codec after them at 80.
            for (int i = 0; i < 12; i++) header.LevelOffsets[i] = I32(32 + i * 4);
        }
        // Only the dimensions are checked here. The level count and offsets may hold any value.
        if (header.Width <= 0 || header.Height <= 0)
        {
            error = $"header declares {header.Width}x{header.Height}";
            return false;
        }
        return true;
    }
}
