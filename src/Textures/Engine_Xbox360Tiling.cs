using System;
using System.Numerics;

namespace Peldelix.Textures;

/// <summary>
/// Xbox 360 tiled surface layout: converts between linear block order and tiled
/// block order, and swaps the byte order of 16- and 32-bit words.
/// </summary>
public static class Engine_Xbox360Tiling
{
    /// <summary>Restore linear block order from a tiled surface.
    /// <paramref name="widthBlocks"/>/<paramref name="heightBlocks"/> are the extents
    /// in blocks; tiled blocks beyond the source data stay zero.</summary>
    public static byte[] Untile(ReadOnlySpan<byte> tiled, int widthBlocks, int heightBlocks, int blockBytes)
    {
        if (widthBlocks <= 0 || heightBlocks <= 0)
            return Array.Empty<byte>();
        // A power of two lets TrailingZeroCount give an exact log2. For example, 8 gives 3.
        if (blockBytes is not (1 or 2 or 4 or 8 or 16))
            throw new ArgumentOutOfRangeException(nameof(blockBytes), blockBytes,
                "block size must be a power of two from 1 to 16");

        var log2Block = BitOperations.TrailingZeroCount((uint)blockBytes);
        // Width rounded up to a multiple of 32 blocks. For example, 40 becomes 64.
        var alignedWidth = (widthBlocks + 31) & ~31;
        // The output is always exactly width × height × blockBytes, whatever the tiled length.
        var linear = new byte[widthBlocks * heightBlocks * blockBytes];

        for (var y = 0; y < heightBlocks; y++)
        {
            for (var x = 0; x < widthBlocks; x++)
            {
                var src = TiledBlockIndex(x, y, alignedWidth, log2Block) * blockBytes;
                var dst = (y * widthBlocks + x) * blockBytes;
                // Blocks whose tiled position falls outside the source stay zero instead of
                // throwing.
                if (src >= 0 && src + blockBytes <= tiled.Length)
                    tiled.Slice(src, blockBytes).CopyTo(linear.AsSpan(dst, blockBytes));
            }
        }
        return linear;
    }

    /// <summary>Pack linear blocks into tiled order. Inverse of <see cref="Untile"/>.
    /// The result is sized to the furthest tiled block; blocks beyond the source stay
    /// zero.</summary>
    public static byte[] Tile(ReadOnlySpan<byte> linear, int widthBlocks, int heightBlocks, int blockBytes)
    {
        if (widthBlocks <= 0 || heightBlocks <= 0)
            return Array.Empty<byte>();
        if (blockBytes is not (1 or 2 or 4 or 8 or 16))
            throw new ArgumentOutOfRangeException(nameof(blockBytes), blockBytes,
                "block size must be a power of two from 1 to 16");

        var log2Block = BitOperations.TrailingZeroCount((uint)blockBytes);
        var alignedWidth = (widthBlocks + 31) & ~31;

        // Size the output to the end of the furthest tiled block.
        var maxEnd = 0;
        for (var y = 0; y < heightBlocks; y++)
        {
            for (var x = 0; x < widthBlocks; x++)
            {
                var end = (TiledBlockIndex(x, y, alignedWidth, log2Block) + 1) * blockBytes;
                if (end > maxEnd)
                    maxEnd = end;
            }
        }

        var tiled = new byte[maxEnd];
        for (var y = 0; y < heightBlocks; y++)
        {
            for (var x = 0; x < widthBlocks; x++)
            {
                var dst = TiledBlockIndex(x, y, alignedWidth, log2Block) * blockBytes;
                var src = (y * widthBlocks + x) * blockBytes;
                // A short linear source leaves the remaining tiled blocks zero.
                if (src + blockBytes <= linear.Length)
                    linear.Slice(src, blockBytes).CopyTo(tiled.AsSpan(dst, blockBytes));
            }
        }
        return tiled;
    }

    // ---------- per-word byte swap of tiled data on disk ----------

    /// <summary>Byte-swap each 16-bit word - the on-disk endianness correction a
    /// big-endian container needs.</summary>
    public static void SwapWords16(Span<byte> data)
    {
        // An odd trailing byte is left as is.
        for (var i = 0; i + 1 < data.Length; i += 2)
            (data[i], data[i + 1]) = (data[i + 1], data[i]);
    }

    /// <summary>Byte-swap each 32-bit word - the on-disk endianness correction a
    /// big-endian container needs.</summary>
    public static void SwapWords32(Span<byte> data)
    {
        // Trailing bytes past the last full 4-byte word are left as is.
        for (var i = 0; i + 3 < data.Length; i += 4)
        {
            (data[i], data[i + 3]) = (data[i + 3], data[i]);
            (data[i + 1], data[i + 2]) = (data[i + 2], data[i + 1]);
        }
    }

    // Tiled block index for one block of a 2D surface.
    private static int TiledBlockIndex(int x, int y, int alignedWidthBlocks, int log2BlockBytes)
    {
        // Each 32×32-block group is one page. After the final shift, consecutive pages sit 1024
        // blocks apart.
        var page = ((x >> 5) + (y >> 5) * (alignedWidthBlocks >> 5)) << (log2BlockBytes + 7);
        var micro = ((x & 7) + ((y & 14) << 2)) << log2BlockBytes;

        var baseBits = page + ((micro & ~15) << 1) + (micro & 15) + ((y & 1) << 4);
        var bank = (((baseBits & ~0x1ff) << 3)
                + ((y & 16) << 7)
                + ((baseBits & 0x1c0) << 2)
                + ((((y & 8) >> 2) + (x >> 3)) & 3) * 0x40
                + (baseBits & 0x3f))
                >> log2BlockBytes;

        // The result is a block index, not a byte offset; callers multiply by blockBytes.
        return bank;
    }
}
