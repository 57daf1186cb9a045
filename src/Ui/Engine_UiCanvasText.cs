using Godot;

namespace Peldelix.Ui;

/// <summary><para>
/// Text laid onto a 2D canvas from a bitmap font: one quad per glyph from the font's
/// atlas, advanced by the glyph's advance times the scale.
/// </para></summary>
public static class Engine_UiCanvasText
{
    /// <summary>Advance of one string at scale 1.</summary>
    public static float Measure(UiFont font, string text)
    {
        var width = 0f;
        // Unscaled, and includes glyphs that draw nothing.
        foreach (var ch in text) width += font.Font.GetGlyph(ch).Advance;
        return width;
    }

    /// <summary>Returns the advance consumed, so labels concatenate exactly as drawn.</summary>
    public static float DrawLine(CanvasItem into, UiFont font, string text, Vector2 origin, float scale, Color colour)
    {
        var pen = 0f;
        var atlas = Engine_BitmapFontTexture.PlainAtlasOf(font.Atlas);
        foreach (var ch in text)
        {
            var glyph = font.Font.GetGlyph(ch);
            // A glyph with no draw width or an empty atlas span draws nothing but still advances
            // the pen.
            if (glyph.DrawWidth > 0 && glyph.U1 > glyph.U0)
            {
                var source = Engine_BitmapFontTexture.GetGlyphRect(font.Font, glyph);
                // The bearing is scaled with the pen. Every glyph sits on the origin's Y, with no
                // per-glyph vertical offset.
                var dest = new Rect2(origin + new Vector2((pen + glyph.LeftBearing) * scale, 0), new Vector2(source.Size.X * scale, source.Size.Y * scale));
                var superSample = Engine_BitmapFontTexture.SupersampleOf(font.Atlas);
                // The glyph rect is in unsupersampled units, so only the atlas region is
                // multiplied. Supersample 2 turns (4, 0, 8, 12) into (8, 0, 16, 24), while the
                // drawn size stays source size times scale.
                into.DrawTextureRectRegion(atlas, dest, new Rect2(source.Position * superSample, source.Size * superSample), colour);
            }
            pen += glyph.Advance;
        }
        // Equals Measure times scale.
        return pen * scale;
    }

    /// <summary>
    /// Word wrap at a width, with '\n' forcing a break. A word wider than the box is
    /// not broken. Returns the height of the lines laid out.
    /// </summary>
    public static float DrawWrapped(CanvasItem into, UiFont font, string text, Vector2 origin, float boxWidth, float scale, Color colour)
    {
        var lineHeight = font.Font.LineHeight * scale;
        var lines = LayOut(font, text, boxWidth, scale, emit: (line, index) =>
            DrawLine(into, font, line, origin + new Vector2(0, index * lineHeight), scale, colour));
        // Blank lines count toward the height though nothing is drawn for them.
        return lines * lineHeight;
    }

    /// <summary>The wrapping rules without drawing, so the label's height is
    /// computable.</summary>
    public static int MeasureWrappedLines(UiFont font, string text, float boxWidth, float scale)
        => LayOut(font, text, boxWidth, scale, emit: null);

    private static int LayOut(UiFont font, string text, float boxWidth, float scale, System.Action<string, int> emit)
    {
        var lines = 0;
        int paragraph = 0, paragraphEnd;
        while (true)
        {
            // Each '\n' starts a paragraph. A trailing '\n' adds one empty line, and empty text
            // still counts as one line.
            var hard = text.IndexOf('\n', paragraph);
            paragraphEnd = hard < 0 ? text.Length : hard;
            do
            {
                var end = paragraphEnd;
                int lastSpace = -1;
                var width = 0f;
                for (var i = paragraph; i < paragraphEnd; i++)
                {
                    width += font.Font.GetGlyph(text[i]).Advance * scale;
                    // Breaks at the last whitespace before the overflow. The check runs before the
                    // current character is recorded as a space, and with no space yet the line
                    // runs past the box.
                    if (width > boxWidth && lastSpace >= 0) { end = lastSpace; break; }
                    if (char.IsWhiteSpace(text[i])) lastSpace = i;
                }

                // Trailing spaces are dropped here, and the next line's leading ones are skipped
                // below.
                var line = text[paragraph..end].TrimEnd();
                if (line.Length > 0) emit?.Invoke(line, lines); // a blank wrapped line draws nothing
                // Counts even when nothing was emitted: "a\n\nb" lays out as 3 lines.
                lines++;
                paragraph = end;
                while (paragraph < paragraphEnd && char.IsWhiteSpace(text[paragraph])) paragraph++;
            } while (paragraph < paragraphEnd);
            if (hard < 0) break;
            paragraph = hard + 1;
        }
        return lines;
    }
}
