using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// An embedded SWF font as a Godot font: every mapped glyph is rasterized white, as
/// <see cref="SwfTextRenderer"/> draws glyphs, into one atlas of a bitmap font at
/// <see cref="Size"/> pixels, so a label's colour tints it and its size scales it.
/// </summary>
public static class Engine_SwfFont
{
    /// <summary>The pixel size the glyphs are rasterized at.</summary>
    private const int Size = 64;

    private const int AtlasWidth = 1024;

    /// <summary>Glyphs are kept this many pixels apart in the atlas, so filtering never bleeds.</summary>
    private const int Padding = 2;

    /// <summary>Null when the font maps no glyph with an outline.</summary>
    public static FontFile? Build(SwfFont definition)
    {
        float scale = Size / definition.UnitsPerEm;
        // A font without a layout block reads as one em above the baseline and none below.
        float ascent = definition.Ascent > 0 ? definition.Ascent * scale : Size;
        float descent = definition.Descent * scale;
        int cellHeight = Mathf.CeilToInt(ascent + descent) + 1;

        // Lay the cells out in rows first, so the atlas is drawn once at its final size.
        var cells = new List<(int Code, SwfGlyph Glyph, float Left, int X, int Y, int Width, float Advance)>();
        int x = 0, y = 0;
        foreach (var (code, index) in definition.CodeToGlyph)
        {
            if (index < 0 || index >= definition.Glyphs.Count || definition.Glyphs[index] is not { Shape: not null, Geometry: not null } glyph)
            {
                continue;
            }

            (float left, float right) = Extent(glyph);
            float advance = glyph.Advance > 0 ? glyph.Advance * scale : right * scale;
            left = Mathf.Min(left * scale, 0f);
            int width = Mathf.CeilToInt(Mathf.Max(right * scale, advance) - left) + 1;
            if (x + width > AtlasWidth)
            {
                x = 0;
                y += cellHeight + Padding;
            }
            cells.Add((code, glyph, left, x, y, width, advance));
            x += width + Padding;
        }

        if (cells.Count == 0)
        {
            return null;
        }

        var canvas = new SwfCanvas(AtlasWidth, y + cellHeight, new Color(0f, 0f, 0f, 0f));
        foreach (var cell in cells)
        {
            // Design units to the cell: the pen origin sits at -Left across and Ascent down.
            var transform = new Transform2D(new Vector2(scale, 0f), new Vector2(0f, scale),
                new Vector2(cell.X - cell.Left, cell.Y + ascent));
            SwfRasterizer.DrawInto(canvas, cell.Glyph.Shape, cell.Glyph.Geometry, transform, SwfColorTransform.Identity, null, null);
        }

        var font = new FontFile { FixedSize = Size };
        var size = new Vector2I(Size, 0);
        font.SetCacheAscent(0, Size, ascent);
        font.SetCacheDescent(0, Size, descent);
        font.SetTextureImage(0, size, 0, canvas.ToImage());
        foreach (var cell in cells)
        {
            // A bitmap font's glyph index is its character code.
            font.SetGlyphAdvance(0, Size, cell.Code, new Vector2(cell.Advance, 0f));
            font.SetGlyphOffset(0, size, cell.Code, new Vector2(cell.Left, -ascent));
            font.SetGlyphSize(0, size, cell.Code, new Vector2(cell.Width, cellHeight));
            font.SetGlyphUVRect(0, size, cell.Code, new Rect2(cell.X, cell.Y, cell.Width, cellHeight));
            font.SetGlyphTextureIdx(0, size, cell.Code, 0);
        }

        return font;
    }

    /// <summary>
    /// The space a text field adds between lines, in pixels: the font's own leading at the field's
    /// font height, plus the field's leading. Both heights are in twips.
    /// </summary>
    public static float LeadingFor(SwfFont glyphs, int fontHeight, int leading)
    {
        return (glyphs.Leading * (fontHeight / glyphs.UnitsPerEm) + leading) / SwfShapeGeometry.TwipsPerPixel;
    }

    /// <summary>The outline's horizontal extent in design units.</summary>
    private static (float Left, float Right) Extent(SwfGlyph glyph)
    {
        float left = float.MaxValue, right = float.MinValue;
        foreach (var contour in glyph.Geometry.Contours)
        {
            foreach (var point in contour.Points)
            {
                // Contour points are in pixels of twenty design units.
                left = Mathf.Min(left, point.X * SwfShapeGeometry.TwipsPerPixel);
                right = Mathf.Max(right, point.X * SwfShapeGeometry.TwipsPerPixel);
            }
        }

        return left > right ? (0f, 0f) : (left, right);
    }
}
