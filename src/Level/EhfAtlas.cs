/*
 * Finds and decodes block-compressed .tex pages inside a .ehf byte array. For Fable3, FindTiles
 * lists pages from the parsed body's background patch table. For other titles it scans past the
 * body for headers that pass size, format and zlib checks, and keeps the first of each full, half
 * and quarter-width run. TryDecodeAt validates one page's first mip, inflates it, restores scan
 * order through Untile with TiledX and TiledY, and swaps byte pairs. Bc1ToRgba then expands BC1
 * blocks into RGBA8. Header words are read big-endian.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Level;

/// <summary>
/// A <c>.tex</c> blob decoded out of a <c>.ehf</c>.
/// </summary>
public sealed class EhfAtlasImage
{
    /// <summary>Dimensions and format of the blob's first mip, untiled but still
    /// block-compressed; <see cref="Engine_EhfAtlas.Bc1ToRgba"/> decodes it.</summary>
    public int Width { get; init; }
    public int Height { get; init; }
    public Peldelix.Textures.TexSurfaceFormat Format { get; init; }
    /// <summary>
    /// Scan-order blocks, 8 bytes per 4x4 block for BC1 and 16 for BC3 or BC5.
    /// </summary>
    public byte[] Blocks { get; init; } = Array.Empty<byte>();
}

/// <summary>
/// One <c>.tex</c> header found in a <c>.ehf</c>: where it starts and the
/// dimensions it declares. <see cref="Offset"/> is -1 for a page that could not
/// be read.
/// </summary>
public sealed class EhfTile
{
    /// <summary>
    /// Byte offset of the header; for Fable3 a value of -1 holds a patch's place so that indices
    /// stay aligned with the render tiles.
    /// </summary>
    public int Offset { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}

public static class Engine_EhfAtlas
{
    private const uint TexMagic = 0xFFFFFFFEu;
    private const uint PfLightmap = 24;
    private const uint PfBc1 = 35;
    private const uint PfBc3 = 39;
    private const uint PfBc5 = 40;

    /// <summary>
    /// Decodes the <c>.tex</c> blob at <paramref name="offset"/> into its first
    /// mip, BC1/BC3/BC5, untiled and still block-compressed.
    /// </summary>
    public static bool TryDecodeAt(byte[] data, int offset, out EhfAtlasImage image, out string error)
        => TryDecodeAt(data, offset, Peldelix.Core.Engine_Title.Active, out image, out error);

    /// <summary>
    /// Fable3 headers are read by Engine_EhfBody; other titles use fixed words at 16, 20, 24 and 32
    /// of a 96-byte header.
    /// </summary>
    public static bool TryDecodeAt(byte[] data, int offset, Peldelix.Core.Engine_Title title,
        out EhfAtlasImage image, out string error)
    {
        image = null;
        error = string.Empty;

        uint width, height, format;
        long mipOffset;
        if (title == Peldelix.Core.Engine_Title.Fable3)
        {
            // The record's own header, not a sibling layout.
            if (!Engine_EhfBody.TryReadFable3Tex(data, offset, data.Length, out var blob, out error))
                return false;
            width = (uint)blob.Width;
            height = (uint)blob.Height;
            format = (uint)blob.PixelFormat;
            mipOffset = blob.Data;
        }
        else
        {
            if (offset < 0 || offset + 96 > data.Length)
            {
                error = "blob header past end of file";
                return false;
            }
            if (ReadU32(data, offset) != TexMagic)
            {
                error = "not a .tex blob";
                return false;
            }

            width = ReadU32(data, offset + 16);
            height = ReadU32(data, offset + 20);
            format = ReadU32(data, offset + 24);
            var headerSize = ReadU32(data, offset + 32);
            mipOffset = offset + headerSize;
        }

        // Each dimension must be between 1 and 16384.
        if (width == 0 || height == 0 || width > 16384 || height > 16384)
        {
            error = $"bad dimensions {width}x{height}";
            return false;
        }
        if (format is not (PfBc1 or PfBc3 or PfBc5))
        {
            error = $"unsupported pixel format {format}";
            return false;
        }

        // The mip table is two big-endian words: the inflated length, then the compressed length.
        if (mipOffset + 8 > data.Length)
        {
            error = "mip table past end of file";
            return false;
        }

        var rawLength = ReadU32(data, (int)mipOffset);
        var mipLength = ReadU32(data, (int)mipOffset + 4);

        // BC1 uses 8 bytes per block; BC3 and BC5 use 16.
        int bytesPerBlock = format == PfBc1 ? 8 : 16;
        int blocksX = ((int)width + 3) / 4;
        int blocksY = ((int)height + 3) / 4;
        // Example: 100x100 BC1 has 25x25 blocks, so tight is 5000 bytes and padded, with block
        // counts rounded up to multiples of 32, is 32*32*8 = 8192.
        long tightLength = (long)blocksX * blocksY * bytesPerBlock;
        long paddedLength = (long)((blocksX + 31) & ~31) * ((blocksY + 31) & ~31) * bytesPerBlock;

        // The stated inflated size must lie between the tight and the padded size.
        if (rawLength == 0 || rawLength < tightLength || rawLength > paddedLength)
        {
            error = $"raw size {rawLength} outside [{tightLength}..{paddedLength}] for {width}x{height}";
            return false;
        }

        long zlibStart = mipOffset + 8;
        // 0x78 is the usual first byte of a zlib stream header.
        if (zlibStart + 2 > data.Length || data[zlibStart] != 0x78)
        {
            error = "no zlib stream at the mip offset";
            return false;
        }

        // A stated length that runs past the end of the file is clamped to it.
        long available = data.Length - zlibStart;
        // Here a compressed length that runs past the file is clamped rather than rejected, unlike
        // in FindTiles.
        int length = (int)Math.Min(mipLength, available);

        byte[] raw;
        try
        {
            using var source = new System.IO.MemoryStream(data, (int)zlibStart, length);
            using var inflate = new System.IO.Compression.ZLibStream(source,
                System.IO.Compression.CompressionMode.Decompress);
            // rawLength only presizes the sink; raw is whatever the stream yields.
            using var sink = new System.IO.MemoryStream((int)rawLength);
            inflate.CopyTo(sink);
            raw = sink.ToArray();
        }
        catch (Exception ex)
        {
            // Any inflate exception becomes an error string.
            error = $"inflate failed: {ex.Message}";
            return false;
        }

        // The last argument is bytes per block, used as the pitch in TiledX and TiledY.
        var blocks = Untile(raw, (int)width, (int)height, 4, bytesPerBlock);

        // the block stream is stored as big-endian 16-bit words; swap every
        // byte pair back to the little-endian order the decoders read
        for (int i = 0; i + 2 <= blocks.Length; i += 2)
            (blocks[i], blocks[i + 1]) = (blocks[i + 1], blocks[i]);

        image = new EhfAtlasImage
        {
            Width = (int)width,
            Height = (int)height,
            Format = format switch
            {
                PfBc1 => Peldelix.Textures.TexSurfaceFormat.Bc1,
                PfBc3 => Peldelix.Textures.TexSurfaceFormat.Bc3,
                _ => Peldelix.Textures.TexSurfaceFormat.Bc5
            },
            Blocks = blocks
        };
        return true;
    }

    /// <summary>
    /// Finds the level's colour pages in file order. Fable 3 pages come from the
    /// body's background patch table; otherwise BC1 <c>.tex</c> headers are
    /// scanned for past the body.
    /// </summary>
    public static List<EhfTile> FindTiles(byte[] data) => FindTiles(data, Peldelix.Core.Engine_Title.Active);

    /// <summary>
    /// Fable3 uses the stated patch table; any other title scans for pages.
    /// </summary>
    public static List<EhfTile> FindTiles(byte[] data, Peldelix.Core.Engine_Title title)
    {
        if (title == Peldelix.Core.Engine_Title.Fable3)
            return StatedTiles(data);

        var candidates = new List<EhfTile>();
        var tiles = new List<EhfTile>();
        // The header words at 55 and 59 need 63 bytes.
        if (data.Length < 63)
            return tiles;

        // The scan starts at the body's end, its offset plus length.
        var bodyEnd = (long)ReadU32(data, 55) + ReadU32(data, 59);
        if (bodyEnd > data.Length)
            return tiles;

        // Byte-by-byte scan; each position holding the magic is tested.
        for (var at = bodyEnd; at + 96 < data.Length; at++)
        {
            if (data[at] != 0xFF || data[at + 1] != 0xFF || data[at + 2] != 0xFF || data[at + 3] != 0xFE)
                continue;

            var width = ReadU32(data, (int)at + 16);
            var height = ReadU32(data, (int)at + 20);
            var format = ReadU32(data, (int)at + 24);
            var headerSize = ReadU32(data, (int)at + 32);
            // Only BC1 with dimensions from 1 to 8192 and a header size from 84 to 512 qualifies.
            if (format != PfBc1 || width == 0 || height == 0 || width > 8192 || height > 8192 ||
                headerSize < 84 || headerSize > 512)
                continue;

            var mipOffset = at + headerSize;
            if (mipOffset + 8 > data.Length)
                continue;

            var mipLength = ReadU32(data, (int)mipOffset + 4);
            var zlibStart = mipOffset + 8;
            // The compressed length must be at least 2, fit inside the file, and start with a zlib
            // header byte.
            if (mipLength >= 2 && zlibStart + mipLength <= data.Length && data[zlibStart] == 0x78)
                candidates.Add(new EhfTile { Offset = (int)at, Width = (int)width, Height = (int)height });
        }

        // a page is followed by two siblings at half and quarter its width;
        // only the first of each such run is a tile
        var index = 0;
        while (index < candidates.Count)
        {
            // Example: widths 256,128,64,256,128,64 give two tiles; a candidate that starts no
            // such run is dropped.
            if (index + 2 < candidates.Count &&
                candidates[index + 1].Width * 2 == candidates[index].Width &&
                candidates[index + 2].Width * 4 == candidates[index].Width)
            {
                tiles.Add(candidates[index]);
                index += 3;
            }
            else
            {
                index++;
            }
        }
        return tiles;
    }

    private static List<EhfTile> StatedTiles(byte[] data)
    {
        var tiles = new List<EhfTile>();
        // If the body fails to parse, no pages are returned.
        if (!Engine_EhfBody.TryParse(data, Peldelix.Core.Engine_Title.Fable3, out var body, out var error))
            return tiles;

        foreach (var patch in body.BackgroundPatches)
        {
            // A patch with no pages, or whose first page does not read as a Fable3 record, keeps
            // its index with Offset -1.
            if (patch.Pages.Count == 0 ||
                !Engine_EhfBody.TryReadFable3Tex(data, patch.Pages[0].Item1, data.Length, out var blob, out error))
            {
                tiles.Add(new EhfTile { Offset = -1 });
            }
            else
            {
                tiles.Add(new EhfTile { Offset = blob.Header, Width = blob.Width, Height = blob.Height });
            }
        }
        return tiles;
    }

    /// <summary>
    /// Column, in blocks, of the block at <paramref name="blockOffset"/> in the
    /// tiled stream.
    /// </summary>
    internal static uint TiledX(uint blockOffset, uint widthBlocks, uint texelPitch)
    {
        // The shift is 3 for 8-byte blocks and 4 for 16-byte blocks, so blockIndex below is the
        // block's byte offset. The stride is the width in blocks rounded up to 32.
        uint stride = (widthBlocks + 31u) & 0xFFFFFFE0u;
        uint shift = (texelPitch >> 2) + ((texelPitch >> 1) >> (int)(texelPitch >> 2));
        uint blockIndex = blockOffset << (int)shift;
        // TiledY repeats this same reduction, so the two methods must be changed together.
        uint v11 = ((blockIndex & 0xFFFFF000u) >> 3) + ((blockIndex & 0x700u) >> 2) + (blockIndex & 0x3Fu);
        // Macro-tile column: the count of 128<<shift units, modulo the number of 32-block groups
        // per row, times 4.
        uint xAccum = ((v11 >> (int)(7u + shift)) % (stride >> 5)) << 2;
        uint xSel = (((v11 >> (int)(5u + shift)) & 2u) + (blockIndex >> 6)) & 3u;
        uint workX = (xAccum + xSel) << 3;
        uint res = ((((v11 >> 1) & 0xFFFFFFF0u) + (v11 & 0xFu)) & ((texelPitch << 3) - 1u)) >> (int)shift;
        return workX + res;
    }

    /// <summary>
    /// Row, in blocks, of the block at <paramref name="blockOffset"/> in the
    /// tiled stream.
    /// </summary>
    internal static uint TiledY(uint blockOffset, uint widthBlocks, uint texelPitch)
    {
        // Mirrors TiledX, but takes the macro-tile row by division instead of modulo.
        uint stride = (widthBlocks + 31u) & 0xFFFFFFE0u;
        uint shift = (texelPitch >> 2) + ((texelPitch >> 1) >> (int)(texelPitch >> 2));
        uint blockIndex = blockOffset << (int)shift;
        uint v11 = ((blockIndex & 0xFFFFF000u) >> 3) + ((blockIndex & 0x700u) >> 2) + (blockIndex & 0x3Fu);
        uint yAccum = ((v11 >> (int)(7u + shift)) / (stride >> 5)) << 2;
        // Sub-row selection from bit 6+shift of the reduced address and bit 11 of the byte offset.
        uint ySel = ((v11 >> (int)(6u + shift)) & 1u) + ((blockIndex & 0x800u) >> 10);
        uint workY = (yAccum + ySel) << 3;
        uint v16y = v11 & (((texelPitch << 6) - 1u) & 0xFFFFFFE0u);
        uint foldY = ((v16y + ((v11 & 0xFu) << 1)) >> (int)(3u + shift)) & 0xFFFFFFFEu;
        return workY + foldY + ((v11 & 0x10u) >> 4);
    }

    /// <summary>
    /// Restores scan order from the tiled mip. Dimensions of 16 pixels or less
    /// carry a border of 16 pixels' worth of blocks that is skipped.
    /// </summary>
    private static byte[] Untile(byte[] tiled, int widthPixels, int heightPixels, int blockPixels, int texelPitch)
    {
        // Block counts round up: 100 pixels give 25 blocks.
        uint widthBlocks = (uint)((widthPixels + blockPixels - 1) / blockPixels);
        uint heightBlocks = (uint)((heightPixels + blockPixels - 1) / blockPixels);
        uint borderX = 0, borderY = 0;
        // An axis of 16 pixels or less gets a 4-block border, 16 pixels at 4 pixels per block.
        if (widthPixels <= 16 && heightPixels <= 16)
        {
            borderX = (uint)(16 / blockPixels);
            borderY = (uint)(16 / blockPixels);
        }
        else if (heightPixels <= 16)
            borderY = (uint)(16 / blockPixels);
        else if (widthPixels <= 16)
            borderX = (uint)(16 / blockPixels);
        // The tiled grid, border included, is padded to multiples of 32 blocks; every padded cell
        // is visited.
        uint worldStride = (borderX + widthBlocks + 31u) & 0xFFFFFFE0u;
        uint worldRows = (borderY + heightBlocks + 31u) & 0xFFFFFFE0u;
        uint cellCount = worldStride * worldRows;

        // Blocks that fall outside the image, or past the inflated data, are never copied and stay
        // zero.
        var destination = new byte[(long)widthBlocks * heightBlocks * texelPitch];

        for (uint blockIndex = 0; blockIndex < cellCount; blockIndex++)
        {
            uint tiledX = TiledX(blockIndex, worldStride, (uint)texelPitch);
            uint tiledY = TiledY(blockIndex, worldStride, (uint)texelPitch);
            if (tiledX >= borderX && tiledY >= borderY)
            {
                uint writeX = tiledX - borderX, writeY = tiledY - borderY;
                if (writeX < widthBlocks && writeY < heightBlocks)
                {
                    long srcAt = (long)blockIndex * texelPitch;
                    // Source cells beyond the inflated length are skipped.
                    if (srcAt + texelPitch <= tiled.Length)
                    {
                        long dstAt = ((long)writeY * widthBlocks + writeX) * texelPitch;
                        Array.Copy(tiled, srcAt, destination, dstAt, texelPitch);
                    }
                }
            }
        }
        return destination;
    }

    /// <summary>
    /// Decodes a scan-order BC1 block stream to interleaved RGBA8. Blocks past
    /// the end of the stream stay zero.
    /// </summary>
    public static byte[] Bc1ToRgba(byte[] blocks, int width, int height)
    {
        // Rows and columns past the image edge in partial blocks are not written.
        var rgba = new byte[(long)width * height * 4];
        int blocksX = (width + 3) / 4;
        int blocksY = (height + 3) / 4;
        byte[] palette = new byte[16];

        for (int by = 0; by < blocksY; by++)
        {
            for (int bx = 0; bx < blocksX; bx++)
            {
                int i = (by * blocksX + bx) * 8;
                if (i + 8 > blocks.Length)
                    continue;

                // Endpoints are little-endian RGB565, read after the byte-pair swap.
                ushort c0 = (ushort)(blocks[i] | (blocks[i + 1] << 8));
                ushort c1 = (ushort)(blocks[i + 2] | (blocks[i + 3] << 8));
                Expand565(c0, palette, 0);
                Expand565(c1, palette, 4);

                // c0 > c1 selects four opaque colours at thirds. Example: pure red and pure blue
                // give entry 2 as (170,0,85). Otherwise entry 2 is the midpoint and entry 3 is
                // transparent black.
                if (c0 > c1)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        palette[8 + c] = (byte)((2 * palette[c] + palette[4 + c]) / 3);
                        palette[12 + c] = (byte)((palette[c] + 2 * palette[4 + c]) / 3);
                    }
                    palette[11] = 255;
                    palette[15] = 255;
                }
                else
                {
                    for (int c = 0; c < 3; c++)
                    {
                        palette[8 + c] = (byte)((palette[c] + palette[4 + c]) / 2);
                        palette[12 + c] = 0;
                    }
                    palette[11] = 255;
                    palette[15] = 0;
                }

                // 32 bits of indices, 2 bits per texel, with row 0 in the lowest byte.
                uint lookup = (uint)(blocks[i + 4] | (blocks[i + 5] << 8) | (blocks[i + 6] << 16) | (blocks[i + 7] << 24));
                for (int py = 0; py < 4; py++)
                {
                    int y = by * 4 + py;
                    if (y >= height)
                        break;
                    for (int px = 0; px < 4; px++)
                    {
                        int x = bx * 4 + px;
                        if (x >= width)
                            break;
                        // The 2-bit index times 4 points at a palette entry's RGBA.
                        int sel = (int)((lookup >> (2 * (py * 4 + px))) & 3) * 4;
                        long @out = ((long)y * width + x) * 4;
                        rgba[@out + 0] = palette[sel + 0];
                        rgba[@out + 1] = palette[sel + 1];
                        rgba[@out + 2] = palette[sel + 2];
                        rgba[@out + 3] = palette[sel + 3];
                    }
                }
            }
        }
        return rgba;
    }

    private static void Expand565(ushort c, byte[] destination, int at)
    {
        // Replicates the top bits into the low bits, so 31 expands to 255 and 0 stays 0.
        int r = (c >> 11) & 0x1F, g = (c >> 5) & 0x3F, b = c & 0x1F;
        destination[at + 0] = (byte)((r << 3) | (r >> 2));
        destination[at + 1] = (byte)((g << 2) | (g >> 4));
        destination[at + 2] = (byte)((b << 3) | (b >> 2));
        destination[at + 3] = 255;
    }


    /// <summary>
    /// Big-endian read; the caller must ensure at+3 is in range.
    /// </summary>
    private static uint ReadU32(byte[] data, int at) =>
        ((uint)data[at] << 24) | ((uint)data[at + 1] << 16) | ((uint)data[at + 2] << 8) | data[at + 3];
}
