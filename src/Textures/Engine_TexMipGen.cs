/*
 * CPU codecs for BC1 colour blocks (two RGB565 endpoints and sixteen 2-bit selectors) and BC4
 * single-channel blocks (two 8-bit endpoints and sixteen 3-bit selectors), plus a 2x2 box filter
 * that builds the next mip level. Every block routine works on a grid of 4x4 tiles, rounded up and
 * at least one tile per axis. The public methods allocate a tightly packed buffer and call an
 * internal variant with stride 8 and offset 0. The internal variants take a stride and offset, so
 * 8-byte blocks can be read or written inside wider interleaved records. Encoding hands tile
 * gathering and index or block selection to Engine_BcEncoder.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace Peldelix.Textures;

/// <summary>CPU BC1/BC4 decoding and encoding plus 2x2 box downscaling for mip chains.</summary>
public static class Engine_TexMipGen
{
    /// <summary>Expands BC1 blocks to RGBA8, alpha opaque.</summary>
    public static byte[] DecodeBc1(byte[] blocks, int width, int height)
    {
        // The output holds 4 bytes per pixel, and stride 8 with offset 0 means the input blocks
        // sit back to back.
        byte[] rgba = new byte[width * height * 4];
        DecodeBc1Into(blocks, 8, 0, width, height, rgba);
        return rgba;
    }

    /// <summary>
    /// Block n is read from n * stride + at. The output span must hold width * height * 4 bytes and
    /// is written as one uint per pixel. Pixels of skipped blocks keep whatever the caller's buffer
    /// held.
    /// </summary>
    internal static void DecodeBc1Into(ReadOnlySpan<byte> blocks, int stride, int at, int width, int height, Span<byte> rgba)
    {
        // Partial tiles round up and a zero size still gives one tile: width 10 gives (10 + 3) / 4
        // = 3 blocks, and width 0 gives 1.
        int bw = Math.Max(1, (width + 3) / 4);
        int bh = Math.Max(1, (height + 3) / 4);
        // PackOpaque puts R in the low byte and alpha in the high byte, so on a little-endian
        // machine each uint lands in memory as R, G, B, A.
        Span<uint> px = MemoryMarshal.Cast<byte, uint>(rgba);
        Span<uint> pal = stackalloc uint[4];
        for (int by = 0; by < bh; by++)
        {
            for (int bx = 0; bx < bw; bx++)
            {
                int o = ((by * bw) + bx) * stride + at;
                if (o + 8 > blocks.Length)
                {
                    continue; // truncated file: leave the tail black and carry on
                }

                // Endpoints and indices are one 64-bit load
                ulong packed = MemoryMarshal.Read<ulong>(blocks.Slice(o, 8));
                // In the little-endian block, bytes 0-1 hold endpoint c0, bytes 2-3 hold c1, and
                // bytes 4-7 hold the selectors.
                ushort c0 = (ushort)packed;
                ushort c1 = (ushort)(packed >> 16);
                Expand565(c0, out int r0, out int g0, out int b0);
                Expand565(c1, out int r1, out int g1, out int b1);
                pal[0] = PackOpaque(r0, g0, b0);
                pal[1] = PackOpaque(r1, g1, b1);
                // The mode depends on comparing the raw 16-bit endpoints. With r0 = 255 and r1 = 0
                // the interpolated reds are 170 and 85. Equal endpoints take the 3-colour branch.
                if (c0 > c1)
                {
                    pal[2] = PackOpaque((2 * r0 + r1) / 3, (2 * g0 + g1) / 3, (2 * b0 + b1) / 3);
                    pal[3] = PackOpaque((r0 + 2 * r1) / 3, (g0 + 2 * g1) / 3, (b0 + 2 * b1) / 3);
                }
                else
                {
                    // 3-colour block: midpoint and opaque black
                    pal[2] = PackOpaque((r0 + r1) / 2, (g0 + g1) / 2, (b0 + b1) / 2);
                    pal[3] = PackOpaque(0, 0, 0);
                }

                // The selector for texel (i, j) sits at bit 2 * (j * 4 + i). For example, texel
                // (1, 2) reads bits 18-19.
                uint indices = (uint)(packed >> 32);
                for (int j = 0; j < 4; j++)
                {
                    int y = (by * 4) + j;
                    if (y >= height)
                    {
                        break; // indices are row-major, so the remaining rows are exactly the absent ones
                    }

                    for (int i = 0; i < 4; i++)
                    {
                        int x = (bx * 4) + i;
                        if (x < width)
                        {
                            px[(y * width) + x] = pal[(int)((indices >> (2 * ((j * 4) + i))) & 3u)];
                        }
                        // Out-of-image slots still consume their 2-bit selectors
                    }
                }
            }
        }
    }

    /// <summary>
    /// The channels must be 0..255, or they spill into the next byte. The unchecked cast is needed
    /// because 0xFF000000 is a uint literal outside int's range.
    /// </summary>
    private static uint PackOpaque(int r, int g, int b) => (uint)(r | (g << 8) | (b << 16) | unchecked((int)0xFF000000));

    /// <summary>Compresses RGBA8 to BC1: min/max endpoints from luma extremes, indices chosen against the four interpolated colours.</summary>
    public static byte[] EncodeBc1(byte[] rgba, int width, int height)
    {
        // Each 4x4 tile takes 8 bytes: a 10x6 image gives 3 * 2 blocks, so 48 bytes.
        int bw = Math.Max(1, (width + 3) / 4);
        int bh = Math.Max(1, (height + 3) / 4);
        byte[] output = new byte[bw * bh * 8];
        EncodeBc1Into(rgba, width, height, output, 8, 0);
        return output;
    }

    /// <summary>Writes one 8-byte BC1 block per 4x4 tile at the given stride and offset.</summary>
    internal static void EncodeBc1Into(ReadOnlySpan<byte> rgba, int width, int height, Span<byte> output, int stride, int at)
    {
        int bw = Math.Max(1, (width + 3) / 4);
        int bh = Math.Max(1, (height + 3) / 4);
        Span<byte> block = stackalloc byte[64];
        for (int by = 0; by < bh; by++)
        {
            for (int bx = 0; bx < bw; bx++)
            {
                // The 64-byte scratch block is filled for this tile, and the loop below reads it
                // as 16 RGBA texels of 4 bytes each.
                Engine_BcEncoder.GatherBlock(rgba, width, height, bx * 4, by * 4, block);

                // Endpoints: the texels with the lowest and highest 77/150/29 integer luma
                int minLuma = int.MaxValue;
                // With strict comparisons, the first texel wins a luma tie. A flat tile gives the
                // same texel for both minimum and maximum.
                int maxLuma = int.MinValue;
                int minR = 0, minG = 0, minB = 0, maxR = 0, maxG = 0, maxB = 0;
                for (int t = 0; t < 16; t++)
                {
                    int r = block[(t * 4) + 0];
                    int g = block[(t * 4) + 1];
                    int b = block[(t * 4) + 2];
                    // The weights add up to 256, so luma runs from 0 to 255 * 256 = 65280 and
                    // never overflows an int.
                    int luma = (r * 77) + (g * 150) + (b * 29);
                    if (luma < minLuma)
                    {
                        minLuma = luma;
                        minR = r;
                        minG = g;
                        minB = b;
                    }

                    if (luma > maxLuma)
                    {
                        maxLuma = luma;
                        maxR = r;
                        maxG = g;
                        maxB = b;
                    }
                }

                ushort c0 = Pack565(maxR, maxG, maxB);
                ushort c1 = Pack565(minR, minG, minB);
                // Swapping keeps c0 >= c1. Distinct endpoints then always decode in the 4-colour
                // mode that the palette below assumes.
                if (c0 < c1)
                {
                    (c0, c1) = (c1, c0);
                }

                uint selectors = 0;
                // When both endpoints quantise to the same 565 value, every selector stays 0, so
                // each texel decodes to c0.
                if (c0 != c1)
                {
                    Expand565(c0, out int r0, out int g0, out int b0);
                    Expand565(c1, out int r1, out int g1, out int b1);
                    // The four palette entries of 4-colour mode (c0 > c1)
                    selectors = Engine_BcEncoder.Bc1Indices(block,
                        Vector128.Create(r0, r1, (2 * r0 + r1) / 3, (r0 + 2 * r1) / 3),
                        Vector128.Create(g0, g1, (2 * g0 + g1) / 3, (g0 + 2 * g1) / 3),
                        Vector128.Create(b0, b1, (2 * b0 + b1) / 3, (b0 + 2 * b1) / 3));
                }

                // The field order matches what DecodeBc1Into reads back: c0 in bytes 0-1, c1 in
                // bytes 2-3, selectors in bytes 4-7.
                ulong packed = c0 | ((ulong)c1 << 16) | ((ulong)selectors << 32);
                MemoryMarshal.Write(output.Slice(((by * bw) + bx) * stride + at, 8), in packed);
            }
        }
    }

    /// <summary>Expands BC4 blocks to an R8 mip.</summary>
    public static byte[] DecodeBc4(byte[] blocks, int width, int height)
    {
        // The output holds one byte per pixel, read from densely packed 8-byte blocks.
        byte[] gray = new byte[width * height];
        DecodeBc4Into(blocks, 8, 0, width, height, gray);
        return gray;
    }

    /// <summary>
    /// Each block is byte 0 = first endpoint, byte 1 = second endpoint, and bytes 2-7 = selectors.
    /// The span named selectors holds the eight palette values that the 3-bit codes index.
    /// </summary>
    internal static void DecodeBc4Into(ReadOnlySpan<byte> blocks, int stride, int at, int width, int height, Span<byte> gray)
    {
        int bw = Math.Max(1, (width + 3) / 4);
        int bh = Math.Max(1, (height + 3) / 4);
        Span<byte> selectors = stackalloc byte[8];
        for (int by = 0; by < bh; by++)
        {
            for (int bx = 0; bx < bw; bx++)
            {
                int o = ((by * bw) + bx) * stride + at;
                if (o + 8 > blocks.Length)
                {
                    continue;
                }

                int i0 = blocks[o];
                int i1 = blocks[o + 1];
                selectors[0] = (byte)i0;
                selectors[1] = (byte)i1;
                // This is 8-value mode. For example, i0 = 255 and i1 = 0 give 218, 182, 145, 109,
                // 72, 36 at codes 2 to 7.
                if (i0 > i1)
                {
                    for (int k = 1; k <= 6; k++)
                    {
                        selectors[1 + k] = (byte)(((7 - k) * i0 + k * i1) / 7);
                    }
                }
                else
                {
                    // This is 6-value mode with fixed 0 and 255 at codes 6 and 7. For example, i0
                    // = 0 and i1 = 100 give 20, 40, 60, 80.
                    for (int k = 1; k <= 4; k++)
                    {
                        selectors[1 + k] = (byte)(((5 - k) * i0 + k * i1) / 5);
                    }
                    selectors[6] = 0;
                    selectors[7] = 255;
                }

                // The sixteen 3-bit selectors are bytes 2..7 read as one 48-bit little-endian word
                ulong bits = blocks[o + 2] | ((ulong)blocks[o + 3] << 8) | ((ulong)blocks[o + 4] << 16) | ((ulong)blocks[o + 5] << 24) | ((ulong)blocks[o + 6] << 32) | ((ulong)blocks[o + 7] << 40);
                for (int j = 0; j < 4; j++)
                {
                    int y = (by * 4) + j;
                    if (y >= height)
                    {
                        break;
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        int x = (bx * 4) + i;
                        if (x < width)
                        {
                            // Codes are consumed three bits at a time in row-major order.
                            gray[(y * width) + x] = selectors[(int)(bits & 7)];
                        }
                        // The shift also runs for columns outside the image, so later texels in
                        // the row still read their own codes.
                        bits >>= 3;
                    }
                }
            }
        }
    }

    /// <summary>Compresses an R8 map to BC4 blocks.</summary>
    public static byte[] EncodeBc4(byte[] gray, int width, int height)
    {
        // The output holds 8 bytes per 4x4 tile, rounded up per axis.
        int bw = Math.Max(1, (width + 3) / 4);
        int bh = Math.Max(1, (height + 3) / 4);
        byte[] output = new byte[bw * bh * 8];
        EncodeBc4Into(gray, width, height, output, 8, 0);
        return output;
    }

    internal static void EncodeBc4Into(ReadOnlySpan<byte> gray, int width, int height, Span<byte> output, int stride, int at)
    {
        int bw = Math.Max(1, (width + 3) / 4);
        int bh = Math.Max(1, (height + 3) / 4);
        Span<byte> alpha = stackalloc byte[16];
        for (int by = 0; by < bh; by++)
        {
            for (int bx = 0; bx < bw; bx++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // Tiles past the image edge repeat the last row and column. For example,
                    // height 6 with by = 1 and j = 3 reads row 5 instead of row 7.
                    int row = Math.Min(height - 1, (by * 4) + j) * width;
                    for (int i = 0; i < 4; i++)
                    {
                        alpha[(j * 4) + i] = gray[row + Math.Min(width - 1, (bx * 4) + i)];
                    }
                }
                // The packed 64-bit block goes into this tile's slot at index * stride + at.
                ulong packed = Engine_BcEncoder.Bc4Block(alpha, 1);
                MemoryMarshal.Write(output.Slice(((by * bw) + bx) * stride + at, 8), in packed);
            }
        }
    }

    /// <summary>2x2 box downscale of one level, for any channel count; edge rows and columns are clamped.</summary>
    public static byte[] Downscale(byte[] src, int width, int height, int channels)
    {
        // Each axis halves with the fraction dropped, but never below 1: 5x1 gives 2x1, and 1x1
        // stays 1x1.
        byte[] dst = new byte[Math.Max(1, width / 2) * Math.Max(1, height / 2) * channels];
        Downscale(src, width, height, channels, dst);
        return dst;
    }

    internal static void Downscale(ReadOnlySpan<byte> src, int width, int height, int channels, Span<byte> dst)
    {
        int dw = Math.Max(1, width / 2);
        int dh = Math.Max(1, height / 2);
        for (int y = 0; y < dh; y++)
        {
            // Clamping only matters when the axis is 1 texel wide, where both rows or columns are
            // the same one. With an odd size such as 5, the last source row or column is never
            // read.
            int r0 = Math.Min(height - 1, y * 2) * width * channels;
            int r1 = Math.Min(height - 1, (y * 2) + 1) * width * channels;
            int o = y * dw * channels;
            for (int x = 0; x < dw; x++)
            {
                int c0 = Math.Min(width - 1, x * 2) * channels;
                int c1 = Math.Min(width - 1, (x * 2) + 1) * channels;
                for (int c = 0; c < channels; c++)
                {
                    int sum = src[r0 + c0 + c] + src[r0 + c1 + c] + src[r1 + c0 + c] + src[r1 + c1 + c];
                    // The average truncates: samples 1, 2, 2, 2 sum to 7 and give 1.
                    dst[o++] = (byte)(sum / 4);
                }
            }
        }
    }

    /// <summary>
    /// Each field is scaled to 0..255 with integer division. Red 31 gives 255, red 16 gives 131,
    /// and green 63 gives 255.
    /// </summary>
    private static void Expand565(ushort c, out int r, out int g, out int b)
    {
        r = (((c >> 11) & 31) * 255) / 31;
        g = (((c >> 5) & 63) * 255) / 63;
        b = ((c & 31) * 255) / 31;
    }

    /// <summary>
    /// Scaling truncates, so 255 packs to 31 but 254 packs to 30, which expands back to 246.
    /// </summary>
    private static ushort Pack565(int r, int g, int b) => (ushort)(((r * 31 / 255) << 11) | ((g * 63 / 255) << 5) | (b * 31 / 255));
}
