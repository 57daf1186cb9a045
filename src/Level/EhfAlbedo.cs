/*
 * Builds an RGBA8 colour image for a terrain from a .ehf byte array. ParseRenderTiles reads the
 * tile records in the patch section and gives each tile a cell position. It places tiles from
 * their own bounds where it can, and otherwise packs them into rows. TryBuild pairs tile i with
 * the texture page at index i from Engine_EhfAtlas and decodes each page. It derives one
 * texels-per-cell scale from the median page-to-tile ratios, then bilinearly stretches each
 * decoded page over its tile's cell rectangle in a black, opaque canvas. Failures found by these
 * checks come back as false with a message, not as exceptions.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Level;

/// <summary>
/// The terrain's colour layer, assembled from the render tiles and texture
/// pages carried in a .ehf.
/// </summary>
public sealed class EhfAlbedo
{
    /// <summary>
    /// Size in texels; when built by TryBuild, Rgba is Width*Height*4 bytes in row-major RGBA8
    /// order.
    /// </summary>
    public int Width { get; init; }
    public int Height { get; init; }
    public byte[] Rgba { get; init; } = Array.Empty<byte>();

    /// <summary>Tiles decoded into the field versus tiles listed for the level,
    /// so a partial result is visible rather than silently papered.</summary>
    public int TilesUsed { get; init; }
    /// <summary>
    /// TilesTotal counts the parsed tile records; TilesUsed counts those whose page decoded, even
    /// if the blit was later clipped.
    /// </summary>
    public int TilesTotal { get; init; }
}

public static class Engine_EhfAlbedo
{
    /// <summary>
    /// Size of one sub-patch vertex record in the patch section.
    /// </summary>
    private const int CellStride = 160;

    /// <summary>
    /// Same as the overload below, using the active title.
    /// </summary>
    public static bool TryBuild(byte[] ehf, int terrainVerticesX, int terrainVerticesZ,
        out EhfAlbedo albedo, out string error) => TryBuild(ehf, terrainVerticesX, terrainVerticesZ,
        Peldelix.Core.Engine_Title.Active, out albedo, out error);

    /// <summary>
    /// On failure albedo stays null and error holds the reason; on success error is empty.
    /// </summary>
    public static bool TryBuild(byte[] ehf, int terrainVerticesX, int terrainVerticesZ,
        Peldelix.Core.Engine_Title title, out EhfAlbedo albedo, out string error)
    {
        albedo = null;
        error = string.Empty;

        // Converts vertices to cells, so 65 vertices give 64 cells; a count of 1 is kept as 1
        // cell, and 0 or less is rejected just below.
        var cellsX = terrainVerticesX > 1 ? terrainVerticesX - 1 : terrainVerticesX;
        var cellsZ = terrainVerticesZ > 1 ? terrainVerticesZ - 1 : terrainVerticesZ;
        if (cellsX <= 0 || cellsZ <= 0)
        {
            error = "terrain has no cells";
            return false;
        }

        // Tiles come back already placed, with CellX and CellY set, or as an empty list if any
        // record failed to parse.
        var tiles = ParseRenderTiles(ehf, cellsX, title);
        if (tiles.Count == 0)
        {
            error = "no render tiles in the .ehf";
            return false;
        }

        // Pairing is purely positional: page i belongs to tile i, and pages beyond the tile count
        // are ignored.
        var pages = Engine_EhfAtlas.FindTiles(ehf, title);
        if (pages.Count < tiles.Count)
        {
            error = $"{pages.Count} texture pages for {tiles.Count} render tiles";
            return false;
        }

        // Decode every page once, pairing page i with tile i.
        var decoded = new (byte[] Rgba, int Width, int Height)[tiles.Count];
        // One texels-per-cell ratio per decoded tile; these medians set the global scale.
        var scaleX = new List<float>();
        var scaleY = new List<float>();
        var used = 0;
        for (var i = 0; i < tiles.Count; i++)
        {
            // A failed decode leaves decoded[i] at its default with a null Rgba, so the blit loop
            // skips that tile.
            if (!Engine_EhfAtlas.TryDecodeAt(ehf, pages[i].Offset, title, out var image, out _))
                continue;

            decoded[i] = (Engine_EhfAtlas.Bc1ToRgba(image.Blocks, image.Width,
                image.Height), image.Width, image.Height);
            used++;
            // Example: a 256-texel-wide page on a tile 32 cells wide adds 8 to scaleX.
            if (tiles[i].CellWidth > 0 && tiles[i].CellHeight > 0)
            {
                scaleX.Add((float)image.Width / tiles[i].CellWidth);
                scaleY.Add((float)image.Height / tiles[i].CellHeight);
            }
        }
        // At least a quarter of the tiles, by integer division and never fewer than one, must
        // decode: 10 tiles need 2, and 3 tiles need 1.
        if (used < Math.Max(1, tiles.Count / 4))
        {
            error = $"only {used} of {tiles.Count} tile pages decoded";
            return false;
        }

        // Pages whose texels-per-cell fall outside the title's cap are strips,
        // not tiles, and the whole composite is refused.
        var perCellX = Median(scaleX);
        // Median returns 1 for an empty list, so if no sample was recorded the scale defaults to
        // one texel per cell.
        var perCellY = Median(scaleY);
        var maxTexelsPerCell = MaxTexelsPerCell(title);
        // Accepted median range is 0.5 up to the title's cap, which is 16 for Fable3 and 8 for any
        // other title.
        if (perCellX < 0.5f || perCellY < 0.5f ||
            perCellX > maxTexelsPerCell || perCellY > maxTexelsPerCell)
        {
            error = $"tile pages look strip-like (median scale {perCellX:0.##}x{perCellY:0.##})";
            return false;
        }
        // Math.Round uses banker's rounding, so 7.6 becomes 8 and 0.5 becomes 0, which the clamp
        // then raises to 1.
        var texelsX = Math.Clamp((int)Math.Round(perCellX), 1, maxTexelsPerCell);
        var texelsY = Math.Clamp((int)Math.Round(perCellY), 1, maxTexelsPerCell);
        // Sizes are computed in long so the 8192 limit is tested before overflow can happen; the
        // largest buffer is 8192*8192*4 bytes.
        var compositeWidth = (long)cellsX * texelsX;
        var compositeHeight = (long)cellsZ * texelsY;
        if (compositeWidth <= 0 || compositeHeight <= 0 ||
            compositeWidth > 8192 || compositeHeight > 8192)
        {
            error = $"composite would be {compositeWidth}x{compositeHeight}";
            return false;
        }

        // RGBA8, opaque black where no tile lands.
        var rgba = new byte[compositeWidth * compositeHeight * 4];
        // Only alpha is set; colour bytes stay zero, so uncovered cells read as opaque black.
        for (var i = 3; i < rgba.Length; i += 4)
            rgba[i] = 255;

        // Tiles are blitted in list order, and later tiles overwrite earlier ones wherever their
        // rectangles overlap.
        for (var i = 0; i < tiles.Count; i++)
        {
            if (decoded[i].Rgba is null)
                continue;

            var tile = tiles[i];
            // The whole page is stretched over the tile's cell rectangle whatever its own size.
            // Example: a tile at cell 32 that is 32 cells wide, with texelsX 8, lands at x 256 and
            // is 256 texels wide.
            Blit(decoded[i].Rgba, decoded[i].Width, decoded[i].Height, rgba,
                (int)compositeWidth, (int)compositeHeight,
                atX: tile.CellX * texelsX, atY: tile.CellY * texelsY,
                copyWidth: tile.CellWidth * texelsX, copyHeight: tile.CellHeight * texelsY);
        }

        albedo = new EhfAlbedo
        {
            Width = (int)compositeWidth,
            Height = (int)compositeHeight,
            Rgba = rgba,
            TilesUsed = used,
            TilesTotal = tiles.Count
        };
        return true;
    }

    /// <summary>
    /// Upscale cap in .tex texels per cell, by title.
    /// </summary>
    private static int MaxTexelsPerCell(Peldelix.Core.Engine_Title title) =>
        title == Peldelix.Core.Engine_Title.Fable3 ? 16 : 8;

    /// <summary>
    /// The tile records the terrain patch section describes, in cell order.
    /// </summary>
    public static List<EhfRenderTile> ParseRenderTiles(byte[] ehf, int terrainCellsX) =>
        ParseRenderTiles(ehf, terrainCellsX, Peldelix.Core.Engine_Title.Active);

    /// <summary>
    /// The layout read is: body offset and length words in the header, two texture blobs, a 4-byte
    /// version, a 4-byte tile count, then the tile records. Any structural failure returns an empty
    /// list, never a partial one.
    /// </summary>
    public static List<EhfRenderTile> ParseRenderTiles(byte[] ehf, int terrainCellsX,
        Peldelix.Core.Engine_Title title)
    {
        var tiles = new List<EhfRenderTile>();
        // Reads at offsets 55 and 59 need bytes up to offset 62.
        if (ehf.Length < 63)
            return tiles;

        // body offset and length from the file header
        var bodyOffset = (long)ReadU32(ehf, 55);
        // Later bounds checks test against the body's end, not the array length.
        var fileEnd = bodyOffset + ReadU32(ehf, 59);
        if (fileEnd > ehf.Length)
            return tiles;

        var cursor = (int)bodyOffset;
        // Both leading blobs must be skippable; after them there must be 8 bytes for the version
        // and count.
        if (!TrySkipTexBlob(ehf, ref cursor, fileEnd, title) ||
            !TrySkipTexBlob(ehf, ref cursor, fileEnd, title) || cursor + 8 > fileEnd)
            return tiles;

        cursor += 4; // patch version
        var count = ReadU32(ehf, cursor);
        cursor += 4;
        // A count of 0 or above 4096 yields no tiles.
        if (count == 0 || count > 4096)
            return tiles;

        for (uint i = 0; i < count; i++)
        {
            // A truncated record discards every tile read so far.
            if (cursor + 16 > fileEnd)
            {
                tiles.Clear();
                return tiles;
            }

            var width = ReadU32(ehf, cursor);
            var height = ReadU32(ehf, cursor + 4);
            var subW = ReadU32(ehf, cursor + 8);
            var subH = ReadU32(ehf, cursor + 12);
            cursor += 16;
            // Zero sizes are rejected, and each sub-grid axis is capped at 1024.
            if (width == 0 || height == 0 || subW == 0 || subH == 0 || subW > 1024 || subH > 1024)
            {
                tiles.Clear();
                return tiles;
            }

            // Example: a 4x4 sub-grid takes 4*4*160+24 = 2584 bytes.
            long bytes = (long)subW * subH * CellStride + 24;
            if (cursor + bytes > fileEnd)
            {
                tiles.Clear();
                return tiles;
            }

            // bounds are the tail six floats of the record
            var tail = cursor + bytes - 24;
            float t0 = ReadF32(ehf, (int)tail);
            float t1 = ReadF32(ehf, (int)tail + 4);
            float t3 = ReadF32(ehf, (int)tail + 12);
            float t4 = ReadF32(ehf, (int)tail + 16);
            // Bounds count only if the four values are finite, the extent is positive on both
            // axes, and the minimum corner lies within ±100000.
            var bounds = float.IsFinite(t0) && float.IsFinite(t1) &&
                         float.IsFinite(t3) && float.IsFinite(t4) &&
                         t3 > t0 && t4 > t1 && Math.Abs(t0) < 100000f && Math.Abs(t1) < 100000f;
            tiles.Add(new EhfRenderTile
            {
                CellWidth = (int)width,
                CellHeight = (int)height,
                SubWidth = (int)subW,
                SubHeight = (int)subH,
                MinX = t0,
                MinY = t1,
                MaxX = t3,
                MaxY = t4,
                BoundsUsable = bounds
            });
            cursor += (int)bytes;
        }

        // Place from the tiles' own bounds; fall back to row packing.
        if (!PlaceFromBounds(tiles))
            PlaceByPacking(tiles, terrainCellsX);

        return tiles;
    }

    /// <summary>
    /// Places tiles from their own local bounds: the median cells-per-unit scale
    /// on each axis converts each tile's offset from the lowest minimum corner
    /// into a cell position. Fails when any tile's bounds are unusable or a
    /// position falls outside 0..65535.
    /// </summary>
    private static bool PlaceFromBounds(List<EhfRenderTile> tiles)
    {
        // Each entry is in cells per bound unit; the MaxX > MinX check in BoundsUsable rules out
        // division by zero.
        var edges = new List<float>();
        var heights = new List<float>();
        var originX = float.PositiveInfinity;
        var originY = float.PositiveInfinity;

        foreach (var tile in tiles)
        {
            // One untrusted tile fails the whole bounds placement.
            if (!tile.BoundsUsable)
                return false;

            // Example: 32 cells spanning bounds 0..256 gives 0.125 cells per unit.
            edges.Add(tile.CellWidth / (tile.MaxX - tile.MinX));
            heights.Add(tile.CellHeight / (tile.MaxY - tile.MinY));
            // The smallest minimum corner over all tiles becomes cell 0 on each axis.
            originX = MathF.Min(originX, tile.MinX);
            originY = MathF.Min(originY, tile.MinY);
        }

        if (edges.Count == 0)
            return false;

        // Median sorts these local lists in place, which is harmless here.
        var scaleX = Median(edges);
        var scaleY = Median(heights);
        if (!float.IsFinite(scaleX) || !float.IsFinite(scaleY) || scaleX <= 0.01f || scaleY <= 0.01f)
            return false;

        foreach (var tile in tiles)
        {
            // Example: MinX 512, origin 0 and scale 0.125 give cell 64.
            var cellX = (long)Math.Round((tile.MinX - originX) * scaleX);
            var cellY = (long)Math.Round((tile.MinY - originY) * scaleY);
            if (cellX < 0 || cellY < 0 || cellX > 65535 || cellY > 65535)
                return false;

            tile.CellX = (int)cellX;
            tile.CellY = (int)cellY;
        }

        return true;
    }

    /// <summary>
    /// Fallback placement: tiles packed left to right in rows of the terrain's width.
    /// </summary>
    private static void PlaceByPacking(List<EhfRenderTile> tiles, int terrainCellsX)
    {
        var cursorX = 0;
        var cursorY = 0;
        var rowHeight = 0;
        foreach (var tile in tiles)
        {
            // a tile wider than what is left of the row wraps first
            if (terrainCellsX > 0 && cursorX > 0 && cursorX + tile.CellWidth > terrainCellsX)
            {
                cursorY += rowHeight;
                cursorX = 0;
                rowHeight = 0;
            }

            tile.CellX = cursorX;
            tile.CellY = cursorY;
            cursorX += tile.CellWidth;
            // The next row starts below the tallest tile of the current one.
            rowHeight = Math.Max(rowHeight, tile.CellHeight);

            // Wraps as soon as a row is exactly filled: with a width of 64, two 32-wide tiles sit
            // at 0 and 32, and the next tile starts a new row.
            if (terrainCellsX > 0 && cursorX >= terrainCellsX)
            {
                cursorY += rowHeight;
                cursorX = 0;
                rowHeight = 0;
            }
        }
    }

    /// <summary>
    /// Copies a source block scaled to a destination rect, bilinear. Anything
    /// past the destination's edge is skipped.
    /// </summary>
    private static void Blit(byte[] source, int sourceWidth, int sourceHeight,
        byte[] destination, int destinationWidth, int destinationHeight,
        int atX, int atY, int copyWidth, int copyHeight)
    {
        // Empty sources and zero-sized rectangles draw nothing.
        if (sourceWidth <= 0 || sourceHeight <= 0 || copyWidth <= 0 || copyHeight <= 0)
            return;

        // Overrun on the right or bottom is clipped; a negative origin skips the whole tile
        // instead.
        var visibleWidth = Math.Min(copyWidth, destinationWidth - atX);
        var visibleHeight = Math.Min(copyHeight, destinationHeight - atY);
        if (atX < 0 || atY < 0 || visibleWidth <= 0 || visibleHeight <= 0)
            return;

        for (var dy = 0; dy < visibleHeight; dy++)
        {
            // sample at the destination texel's own centre, so identical
            // dimensions are an exact 1:1 copy rather than a half texel shift
            var v = (dy + 0.5f) * sourceHeight / copyHeight - 0.5f;
            var y0 = Math.Clamp((int)MathF.Floor(v), 0, sourceHeight - 1);
            // At the last row y1 equals y0, so the edge texels repeat.
            var y1 = Math.Min(y0 + 1, sourceHeight - 1);
            var wy = Math.Clamp(v - y0, 0f, 1f);

            for (var dx = 0; dx < visibleWidth; dx++)
            {
                var u = (dx + 0.5f) * sourceWidth / copyWidth - 0.5f;
                var x0 = Math.Clamp((int)MathF.Floor(u), 0, sourceWidth - 1);
                var x1 = Math.Min(x0 + 1, sourceWidth - 1);
                var wx = Math.Clamp(u - x0, 0f, 1f);

                // Indices are computed in long so large images do not overflow int.
                var i00 = ((long)y0 * sourceWidth + x0) * 4;
                var i10 = ((long)y0 * sourceWidth + x1) * 4;
                var i01 = ((long)y1 * sourceWidth + x0) * 4;
                var i11 = ((long)y1 * sourceWidth + x1) * 4;
                var o = (((long)atY + dy) * destinationWidth + atX + dx) * 4;

                var w00 = (1f - wx) * (1f - wy);
                var w10 = wx * (1f - wy);
                var w01 = (1f - wx) * wy;
                var w11 = wx * wy;

                // All four channels, alpha included, are interpolated, and the result is truncated
                // by the cast rather than rounded.
                for (var c = 0; c < 4; c++)
                {
                    destination[o + c] = (byte)Math.Clamp(
                        w00 * source[i00 + c] + w10 * source[i10 + c] +
                        w01 * source[i01 + c] + w11 * source[i11 + c], 0f, 255f);
                }
            }
        }
    }

    /// <summary>
    /// Sorts the caller's list in place and returns the upper middle for an even count: [1,2,3,4]
    /// gives 3. An empty list gives 1.
    /// </summary>
    private static float Median(List<float> values)
    {
        if (values.Count == 0)
            return 1f;
        values.Sort();
        return values[values.Count / 2];
    }

    /// <summary>Advances past one texture blob, for the two leading blobs ahead
    /// of the tile count.</summary>
    private static bool TrySkipTexBlob(byte[] data, ref int cursor, long limit,
        Peldelix.Core.Engine_Title title)
    {
        // Fable3 blobs are measured by Engine_EhfBody, and the cursor jumps to the end it reports.
        if (title == Peldelix.Core.Engine_Title.Fable3)
        {
            if (!Engine_EhfBody.TryReadFable3Blob(data, cursor, limit, out var blob, out _))
                return false;
            cursor = (int)blob.End;
            return true;
        }

        long start = cursor;
        // Needs 96 header bytes and the same leading word that Engine_EhfAtlas compares with
        // TexMagic.
        if (start + 96 > limit || ReadU32(data, (int)start) != 0xFFFFFFFEu)
            return false;
        var format = ReadU32(data, (int)start + 24);
        var headerSize = ReadU32(data, (int)start + 32);
        // The header size must lie between 84 and 512.
        if (headerSize < 84 || headerSize > 512)
            return false;

        long blobOffset = start + headerSize;
        if (blobOffset + 8 > limit)
            return false;

        long end;
        // For format 98 the data size is width*height*2 bytes directly after the header. Otherwise
        // an 8-byte table after the header gives the data length in its second word.
        if (format == 98)
        {
            var width = ReadU32(data, (int)start + 16);
            var height = ReadU32(data, (int)start + 20);
            end = start + headerSize + (long)width * height * 2;
        }
        else
        {
            var mipLength = ReadU32(data, (int)blobOffset + 4);
            end = blobOffset + 8 + mipLength;
        }
        // The end must stay within the limit and move past start, so the cursor always advances.
        if (end > limit || end <= start)
            return false;

        cursor = (int)end;
        return true;
    }

    /// <summary>
    /// Big-endian read; the caller must make sure at+3 is in range.
    /// </summary>
    private static uint ReadU32(byte[] data, int at) =>
        ((uint)data[at] << 24) | ((uint)data[at + 1] << 16) | ((uint)data[at + 2] << 8) | data[at + 3];

    /// <summary>
    /// Reinterprets the big-endian word's bits as an IEEE single.
    /// </summary>
    private static float ReadF32(byte[] data, int at) => BitConverter.Int32BitsToSingle((int)ReadU32(data, at));
}
