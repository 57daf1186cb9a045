using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// Turns a <see cref="UiText"/> into an <see cref="ArrayMesh"/> of textured quads.
/// </summary>
public static partial class Engine_UiTextMesh
{
    private readonly partial struct Cell
    {
        public readonly char Char;
        /// <summary>Inline image tag - such a cell draws no glyph.</summary>
        public readonly Engine_UiTextMarkup.Tag? Icon;
        public readonly Color? Colour;
        public readonly float Advance;
        /// <summary>The run's style code - decides whether this glyph is outlined.</summary>
        public readonly int Code;

        /// <summary>True for an inline image cell.</summary>
        public bool IsIcon => Icon != null;

        /// <summary>
        /// Code defaults to 0, which image cells keep; only text cells pass their run's code.
        /// </summary>
        public Cell(char c, Engine_UiTextMarkup.Tag? icon, Color? colour, float advance, int code = 0)
        {
            Char = c;
            Icon = icon;
            Colour = colour;
            Advance = advance;
            Code = code;
        }
    }

    private readonly struct Line
    {
        public readonly List<Cell> Cells;
        public readonly float Width;

        public Line(List<Cell> cells, float width)
        {
            Cells = cells;
            Width = width;
        }
    }

    /// <summary>Whether wrapping may break at this character.</summary>
    private static bool IsBreakSpace(char c) => c is '\u0020' or '\t' or '\r' or '\u3000';

    /// <summary>Builds the mesh for a text, or returns a null mesh if it has nothing to draw.</summary>
    public static Built Build(UiText text, Engine_BitmapFont font, float scale,
        Engine_UiTextContract? contract = null)
    {
        contract ??= Engine_UiTextContract.Active;

        // An empty display gives no paragraphs and draws nothing, but a display holding only
        // breaks still gives empty lines.
        var paragraphs = Cells(Displayed(text, font, contract), font, contract);
        if (paragraphs.Count == 0)
            return new Built(null, 0, Array.Empty<IconPlacement>());

        // Wrapping happens in unscaled font pixels.
        var box = text.BoxWidth / Mathf.Max(scale, 0.0001f);
        // Only WrapMode 1 wraps to the box. Any other mode passes 0, which keeps each paragraph on
        // one line.
        var lines = Wrap(paragraphs, text.WrapMode == 1 ? box : 0f);
        if (lines.Count == 0) return new Built(null, 0, Array.Empty<IconPlacement>());

        // The pen steps down by lineHeight per line, but each quad and the block height use
        // quadHeight, one pixel taller than the font's line height. With LineHeight 16 and
        // LineAdvanceExtra 2, the step is 18 pixels and each quad is 17.
        float lineHeight = font.LineHeight + contract.LineAdvanceExtra;
        float quadHeight = font.LineHeight + 1;
        float width = 0, height = lines.Count * quadHeight;
        foreach (var line in lines) width = Mathf.Max(width, line.Width);

        // Mesh y grows upward. HorzAlign 0 starts the block at x 0, 2 ends it there, and anything
        // else centres it, so a 100-pixel block starts at 0, -100 or -50.
        float originX = text.HorzAlign switch
        {
            0 => 0,
            2 => -width,
            _ => -width * 0.5f
        };
        // VertAlign 0 puts the block's top at y 0, 2 puts its bottom there, and anything else
        // centres it.
        float originY = text.VertAlign switch
        {
            0 => 0,
            2 => height,
            _ => height * 0.5f
        };

        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var normals = new List<Vector3>();
        var colours = new List<Color>();
        // UV2.x carries the colour-replace flag plus 2 when the glyph is outlined; UV2.y the
        // second replace flag.
        List<Vector2>? runReplaces = contract.ColourRunsReplace || contract.Outlines ? new List<Vector2>() : null;
        var indices = new List<int>();

        var icons = new List<IconPlacement>();
        for (int li = 0; li < lines.Count; li++)
        {
            var line = lines[li];
            // Shorter lines align inside the widest one. A 60-pixel line in a 100-pixel
            // right-aligned block starts at -60 and ends at 0.
            float x = text.HorzAlign switch
            {
                0 => originX,
                2 => originX + (width - line.Width),
                _ => originX + (width - line.Width) * 0.5f
            };
            float y = originY - li * lineHeight;

            foreach (var cell in line.Cells)
            {
                if (cell.Icon is { } tag)
                {
                    // An image has no glyph: its placement is recorded for the caller to draw.
                    var (iconW, iconH) = contract.IconSize(tag.Kind == Engine_UiTextMarkup.Kind.Icon && tag.DoubleWidth, font.LineHeight);
                    // Placements are scaled here because the vertex scaling below only touches the
                    // mesh.
                    icons.Add(new IconPlacement(tag,
                        new Vector2(x - contract.IconInset, y + contract.IconInset) * scale,
                        new Vector2(iconW, iconH) * scale));
                    x += cell.Advance;
                    continue;
                }

                var glyph = font.GetGlyph(cell.Char);
                float left = x + glyph.LeftBearing;
                // Text glyphs move the pen by bearing plus post-advance, not by the cell advance
                // the wrapper measured with.
                x = left + glyph.PostAdvance;
                // A glyph with nothing to draw still moves the pen.
                if (glyph.DrawWidth <= 0) continue;

                bool outlined = contract.Outlined(Engine_UiTextContract.RunStyle(text.Style, cell.Code));
                var uv = Engine_BitmapFontTexture.GetGlyphUvRect(font, glyph);
                float drawLeft = left, drawWidth = glyph.DrawWidth, drawHeight = quadHeight;
                if (outlined)
                {
                    // The outline widens the quad and its atlas rect around the glyph.
                    var texel = new Vector2(1f / font.AtlasWidth, 1f / font.AtlasHeight);
                    // The rect moves two texels left, grows three wider and one taller, matching
                    // the quad growth below so texels stay one per unscaled pixel. A 7-pixel glyph
                    // draws 10 wide, starting two pixels left of its bearing.
                    uv = new Rect2(uv.Position - new Vector2(2 * texel.X, 0), uv.Size + new Vector2(3 * texel.X, texel.Y));
                    drawLeft -= 2;
                    drawWidth += 3;
                    drawHeight += 1;
                }

                Append(vertices, uvs, normals, colours, indices, drawLeft, y, drawWidth, drawHeight, uv,
                    cell.Colour ?? Colors.White);
                // Four flags go in per quad, one per vertex, so UV2 stays as long as the vertex
                // list.
                if (runReplaces is not null)
                {
                    var (repC, repB) = contract.RunReplaces(cell.Colour);
                    // A replaced, outlined run gives x 3; an outlined run without replacement
                    // gives x 2.
                    var flags = new Vector2((repC ? 1 : 0) + (outlined ? 2 : 0), repB ? 1 : 0);
                    runReplaces.Add(flags);
                    runReplaces.Add(flags);
                    runReplaces.Add(flags);
                    runReplaces.Add(flags);
                }
            }
        }

        // Text made only of images or blank glyphs still reports its lines and image placements,
        // with a null mesh.
        if (indices.Count == 0) return new Built(null, lines.Count, icons);

        // The vertex positions carry the scale.
        if (!Mathf.IsEqualApprox(scale, 1))
            for (int i = 0; i < vertices.Count; i++) vertices[i] *= scale;

        var arrays = new Godot.Collections.Array();
        // Resizing to Max creates every slot; the ones not set here stay empty.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = normals.ToArray();
        arrays[(int)Mesh.ArrayType.Color] = colours.ToArray();
        // Without flags, UV2 is zero-filled to the vertex count, since every array must match it.
        arrays[(int)Mesh.ArrayType.TexUV2] = runReplaces?.ToArray() ?? new Vector2[vertices.Count];
        arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();

        var mesh = new ArrayMesh();
        Core.Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays);
        return new Built(mesh, lines.Count, icons);
    }

    /// <summary>An image to be drawn over a built text, in the scaled pen space it occupies.</summary>
    /// <remarks>
    /// <c>TopLeft</c> and <c>Size</c> are already scaled by the layout scale, so a panel
    /// placed there lines up with the mesh quad without the caller rescaling.
    /// </remarks>
    public readonly record struct IconPlacement(Engine_UiTextMarkup.Tag Tag, Vector2 TopLeft, Vector2 Size);

    /// <summary>A built text: its mesh (null when nothing draws), its line count and its images.</summary>
    public readonly record struct Built(ArrayMesh? Mesh, int LineCount, IReadOnlyList<IconPlacement> Icons);

    /// <summary>
    /// Measures the rendered size of a text at <paramref name="scale"/>, without building a mesh.
    /// </summary>
    public static (int Lines, float Width, float Height) Measure(UiText text, Engine_BitmapFont font, float scale,
        Engine_UiTextContract? contract = null)
    {
        contract ??= Engine_UiTextContract.Active;
        var paragraphs = Cells(Displayed(text, font, contract), font, contract);
        if (paragraphs.Count == 0) return (0, 0, 0);

        // This uses the same wrap as Build, so line counts agree. The height steps by the quad
        // height, not the pen step.
        var box = text.BoxWidth / Mathf.Max(scale, 0.0001f);
        var lines = Wrap(paragraphs, text.WrapMode == 1 ? box : 0f);
        float width = 0;
        foreach (var line in lines) width = Mathf.Max(width, line.Width);
        return (lines.Count, width * scale, lines.Count * (font.LineHeight + 1) * scale);
    }

    /// <summary>
    /// The source that is laid out: <see cref="UiText.Display"/>, truncated when the text
    /// does not wrap and carries a truncate width.
    /// </summary>
    private static string Displayed(UiText text, Engine_BitmapFont font,
        Engine_UiTextContract contract)
    {
        // Only non-wrapping text (WrapMode 0) is truncated. Truncate is compared in unscaled font
        // pixels.
        if (!contract.Truncates || text.WrapMode != 0 || text.Truncate <= 0)
            return text.Display;

        return Engine_UiTextTruncate.Apply(text.Display, text.Truncate,
            candidate => Width(candidate, font, contract),
            font.AverageCharWidth, font.LineHeight, BestLabel());
    }

    /// <summary>
    /// The widest paragraph of a text, in unscaled font pixels.
    /// </summary>
    internal static int Width(string display, Engine_BitmapFont font, Engine_UiTextContract contract)
    {
        float width = 0;
        foreach (var line in Cells(display, font, contract))
            width = Mathf.Max(width, Measure(line, 0, line.Count));
        // The fraction is dropped, so 99.7 pixels measures as 99.
        return (int)width;
    }

    /// <summary>The "Best" label from the string table, or null where the table has none.</summary>
    private static string? BestLabel()
    {
        var db = Core.Engine_TitleGame.Active.Strings;
        // A null label turns off best-mark handling in truncation.
        return db is not null && db.TryGetString(Engine_UiTextTruncate.BestTag, out var best) ? best : null;
    }

    /// <summary>Splits the markup into paragraphs of cells: image tags become glyphless cells,
    /// breaks start a new paragraph, and each glyph keeps its run's colour and code.</summary>
    private static List<List<Cell>> Cells(string display, Engine_BitmapFont font,
        Engine_UiTextContract contract)
    {
        var result = new List<List<Cell>>();
        var paragraph = new List<Cell>();
        foreach (var run in contract.Markup.Split(display))
        {
            // Each break closes the current paragraph even when it is empty, so two breaks in a
            // row leave a blank line.
            if (run.Break)
            {
                result.Add(paragraph);
                paragraph = new List<Cell>();
            }
            else if (run.Tag is { } tag)
            {
                // The tag, not the '\0' char, is what marks this cell as an image.
                paragraph.Add(new Cell('\0', tag, run.Colour,
                    contract.IconPenAdvance(tag.Kind == Engine_UiTextMarkup.Kind.Icon && tag.DoubleWidth, font.LineHeight)));
            }
            else
            {
                foreach (char c in run.Text)
                    paragraph.Add(new Cell(c, null, run.Colour, font.GetGlyph(c).Advance, run.Code));
            }
        }

        result.Add(paragraph);
        // Only a display with no cells and no breaks counts as empty. A trailing break keeps its
        // empty last paragraph.
        if (result.Count == 1 && result[0].Count == 0) result.Clear();
        return result;
    }

    /// <summary>
    /// Appends one quad with its top-left corner at (left, top), growing downward.
    /// </summary>
    private static void Append(List<Vector3> vertices, List<Vector2> uvs, List<Vector3> normals,
        List<Color> colours, List<int> indices, float left, float top, float width, float height,
        Rect2 uv, Color colour)
    {
        int start = vertices.Count;
        float right = left + width, bottom = top - height;

        vertices.Add(new Vector3(left, top, 0));
        vertices.Add(new Vector3(left, bottom, 0));
        vertices.Add(new Vector3(right, bottom, 0));
        vertices.Add(new Vector3(right, top, 0));

        // Atlas V grows downward while mesh y grows upward, so the top vertices take
        // uv.Position.Y.
        uvs.Add(uv.Position);
        uvs.Add(new Vector2(uv.Position.X, uv.End.Y));
        uvs.Add(uv.End);
        uvs.Add(new Vector2(uv.End.X, uv.Position.Y));

        for (int i = 0; i < 4; i++)
        {
            normals.Add(new Vector3(0, 0, 1));
            colours.Add(colour);
        }

        // The two triangles, TL-BL-BR and TL-BR-TR, share the start to start+2 diagonal.
        indices.Add(start);
        indices.Add(start + 1);
        indices.Add(start + 2);
        indices.Add(start);
        indices.Add(start + 2);
        indices.Add(start + 3);
    }

    /// <summary>
    /// Wraps paragraphs to <paramref name="maxWidth"/>: keep fitting cells until one overflows,
    /// then back up to the most recent space; with none on the line, break hard at that cell.
    /// </summary>
    private static List<Line> Wrap(List<List<Cell>> paragraphs, float maxWidth)
    {
        var lines = new List<Line>();
        foreach (var paragraph in paragraphs)
        {
            // Unwrapped text and empty paragraphs become one line each; an empty paragraph is a
            // blank line.
            if (maxWidth <= 0 || paragraph.Count == 0)
            {
                lines.Add(new Line(paragraph, Measure(paragraph, 0, paragraph.Count)));
                continue;
            }

            int start = 0;
            while (start < paragraph.Count)
            {
                // FitCount returns at least 1, so start always advances and the loop ends.
                int count = FitCount(paragraph, start, maxWidth);
                int end = start + count;

                while (end > start && !paragraph[end - 1].IsIcon && IsBreakSpace(paragraph[end - 1].Char)) end--;
                // Trailing break spaces are trimmed from the line's cells and width, so alignment
                // ignores them.
                lines.Add(new Line(paragraph.GetRange(start, end - start), Measure(paragraph, start, end)));

                // Start moves past all fitted cells, trimmed spaces included, then skips leading
                // break spaces. Images never count as spaces.
                start += count;
                while (start < paragraph.Count && !paragraph[start].IsIcon && IsBreakSpace(paragraph[start].Char)) start++;
            }
        }

        return lines;
    }

    private static float Measure(List<Cell> cells, int from, int to)
    {
        float width = 0;
        for (int i = from; i < to; i++) width += cells[i].Advance;
        return width;
    }

    /// <summary>How many cells from <paramref name="start"/> fit on a line of that width.</summary>
    private static int FitCount(List<Cell> cells, int start, float maxWidth)
    {
        float width = 0;
        int lastSpace = -1;

        for (int i = start; i < cells.Count; i++)
        {
            // The width includes the cell being tested, so the overflowing cell is the first one
            // left out.
            width += cells[i].Advance;
            if (!cells[i].IsIcon && IsBreakSpace(cells[i].Char)) lastSpace = i;

            // Past this test the cell overflowed. The line breaks before the last space after
            // start; a space at start itself would give an empty line. Failing that, it breaks
            // before the overflowing cell, which takes a line alone when it is first. With
            // advances of 10 and a 50 limit, "abc def" overflows at 'e' and returns 3.
            if (width <= maxWidth) continue;

            // Break at the last space on the line, if there is one.
            if (lastSpace > start) return lastSpace - start;

            // A single character too wide for the box would stall; always make progress.
            return i == start ? 1 : i - start;
        }

        return cells.Count - start;
    }
}
