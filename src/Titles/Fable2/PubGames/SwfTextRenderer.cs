using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Measures and draws an edit-text field from its embedded font outlines.
///
/// <see cref="Layout"/> places each glyph as a transform off the font's own units, and each glyph is
/// then filled as a shape by the same rasterizer as any art, coloured by the field's colour transform
/// times the field's colour. HTML-flagged fields render as plain text with their line breaks kept.
/// </summary>
public static class SwfTextRenderer
{
    /// <summary>Reduces an HTML-flagged field's markup to its readable lines, preserving forced breaks.</summary>
    public static string PlainText(string text, bool html)
    {
        // Non-HTML and empty text pass through untouched.
        if (!html || text.Length == 0)
        {
            return text;
        }
        var result = new System.Text.StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '<')
            {
                var close = text.IndexOf('>', i + 1);
                // An unterminated tag ends the output there, dropping everything after it.
                if (close < 0)
                {
                    break;
                }
                var tag = text[(i + 1)..close].Trim().ToLowerInvariant();
                // Any tag beginning "br" or "/p" becomes a newline. Every other tag is dropped.
                if (tag.StartsWith("br", StringComparison.Ordinal)
                    || tag.StartsWith("/p", StringComparison.Ordinal))
                {
                    result.Append('\n');
                }
                i = close;
                continue;
            }
            if (c == '&')
            {
                var semi = text.IndexOf(';', i + 1);
                // An entity is decoded only when its ';' falls within 8 characters of the '&'
                // ("&amp;" spans 4). Otherwise the '&' is kept literally.
                if (semi > i && semi - i <= 8)
                {
                    result.Append(Entity(text[(i + 1)..semi]));
                    i = semi;
                    continue;
                }
            }
            result.Append(c);
        }
        // Leading and trailing breaks are trimmed, so "<p>a</p>" yields "a".
        return result.ToString().Trim('\n');
    }

    static string Entity(string name)
    {
        switch (name)
        {
            case "amp":
                return "&";
            case "lt":
                return "<";
            case "gt":
                return ">";
            case "quot":
                return "\"";
            case "apos":
                return "'";
            case "nbsp":
                return " ";
            default:
                // Only decimal character references parse: "#65" gives "A", while "#x41" fails and
                // yields nothing. Unknown names are also dropped.
                return name.StartsWith("#", StringComparison.Ordinal)
                    && int.TryParse(name[1..], out var code) ? ((char)code).ToString() : string.Empty;
        }
    }

    /// <summary>Lays text out, returning each glyph's origin on its baseline in the field's space.</summary>
    public static List<SwfGlyphPlacement> Layout(SwfEditText field, SwfFont font, string text,
        out float usedWidth)
    {
        return Layout(field, font, text, out usedWidth, out _);
    }

    /// <summary>The height a field's text occupies, for callers that centre vertically.</summary>
    public static float MeasureHeight(SwfEditText field, SwfFont font, string text)
    {
        Layout(field, font, text, out _, out var height);
        return height;
    }

    public static List<SwfGlyphPlacement> Layout(SwfEditText field, SwfFont font, string text,
        out float usedWidth, out float usedHeight)
    {
        var placements = new List<SwfGlyphPlacement>();
        usedWidth = 0;
        usedHeight = 0;
        // Empty text, a glyphless font or a non-positive height produce no placements and zero
        // sizes.
        if (text.Length == 0 || font.Glyphs.Count == 0 || field.FontHeight <= 0)
        {
            return placements;
        }

        // The font box is in unit-size units; the field sets the size actually drawn, in twips.
        var scale = field.FontHeight / font.UnitsPerEm;
        var boxWidth = field.Bounds.Width - field.LeftMargin - field.RightMargin;
        var lineHeight = (font.Ascent + font.Descent) * scale + field.Leading;
        // Fonts with no usable ascent and descent fall back to 1.2 times the font height per line.
        if (lineHeight <= 0)
        {
            lineHeight = field.FontHeight * 1.2f;
        }

        var lines = field.WordWrap && boxWidth > 0 ? WrapLines(text, font, scale, boxWidth)
            : new List<string>(text.Split('\n'));
        // A single-line field shows only its first line, even after wrapping.
        if (!field.Multiline && lines.Count > 1)
        {
            lines = new List<string> { lines[0] };
        }
        usedHeight = lines.Count * lineHeight;

        // The first baseline sits one scaled ascent below the top of the box.
        float baseline = field.Bounds.YMin + font.Ascent * scale;
        foreach (var line in lines)
        {
            float lineWidth = MeasureLine(line, font, scale);
            usedWidth = Mathf.Max(usedWidth, lineWidth);
            // Indent applies only to left alignment. Right and centre alignment ignore it.
            float start = field.Align switch
            {
                SwfTextAlign.Right => field.Bounds.XMax - field.RightMargin - lineWidth,
                SwfTextAlign.Center => field.Bounds.XMin + field.LeftMargin + (boxWidth - lineWidth) * 0.5f,
                _ => field.Bounds.XMin + field.LeftMargin + field.Indent,
            };
            float x = start;
            foreach (var character in line)
            {
                int glyph = font.GlyphFor(character);
                if (glyph >= 0)
                {
                    placements.Add(new SwfGlyphPlacement(glyph, x, baseline));
                    x += font.Glyphs[glyph].Advance * scale;
                }
                else if (character == ' ')
                {
                    // A space with no glyph advances a quarter em. Other unmapped characters take
                    // no room here.
                    x += font.UnitsPerEm * 0.25f * scale;
                }
            }
            baseline += lineHeight;
        }
        return placements;
    }

    public static float MeasureLine(string line, SwfFont font, float scale)
    {
        float width = 0;
        foreach (var character in line)
        {
            int glyph = font.GlyphFor(character);
            // Here every unmapped character is charged a quarter em, not only spaces.
            width += glyph >= 0 ? font.Glyphs[glyph].Advance * scale : font.UnitsPerEm * 0.25f * scale;
        }
        return width;
    }

    /// <summary>Wraps on single spaces; newlines are honoured first.</summary>
    static List<string> WrapLines(string text, SwfFont font, float scale, float boxWidth)
    {
        var result = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var current = string.Empty;
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                // The first word of a line is always kept, even if it alone is wider than the box.
                // Repeated spaces produce empty words.
                if (current.Length > 0 && MeasureLine(candidate, font, scale) > boxWidth)
                {
                    result.Add(current);
                    current = word;
                }
                else
                {
                    current = candidate;
                }
            }
            // An empty paragraph still adds an empty line, so blank lines survive wrapping.
            result.Add(current);
        }
        return result;
    }

    /// <summary>
    /// Draws laid-out text into a canvas, the glyphs being shapes in the field's own coordinates.
    /// </summary>
    public static void Draw(SwfCanvas canvas, SwfEditText field, SwfFont font, string text,
        Transform2D fieldToCanvas, SwfColorTransform tint)
    {
        // Markup is stripped before layout so tags never take up width.
        var placements = Layout(field, font, PlainText(text, field.Html), out _);
        if (placements.Count == 0)
        {
            return;
        }
        // This must match the scale Layout used, or glyphs would drift from their placements.
        var scale = field.FontHeight / font.UnitsPerEm;
        var colour = ApplyColour(tint, field.Color);
        foreach (var placement in placements)
        {
            var glyph = font.Glyphs[placement.GlyphIndex];
            if (glyph.Shape == null || glyph.Geometry == null)
            {
                continue;
            }
            // Glyph space to font units, then to the field origin, then into the canvas.
            var glyphTransform = new Transform2D(
                new Vector2(scale, 0), new Vector2(0, scale),
                new Vector2(placement.X, placement.Y));
            // Glyphs get no bitmap samplers. They are drawn with the colour transform alone.
            SwfRasterizer.DrawInto(canvas, glyph.Shape, glyph.Geometry, fieldToCanvas * glyphTransform,
                colour, null, null);
        }
    }

    static SwfColorTransform ApplyColour(SwfColorTransform tint, SwfColor colour)
    {
        // Multipliers are scaled by the field colour over 255, while the add terms are kept. A
        // channel of 255 leaves its multiplier unchanged, and 128 roughly halves it.
        return new SwfColorTransform(
            tint.RedMultiply * (colour.R / 255f),
            tint.GreenMultiply * (colour.G / 255f),
            tint.BlueMultiply * (colour.B / 255f),
            tint.AlphaMultiply * (colour.A / 255f),
            tint.RedAdd, tint.GreenAdd, tint.BlueAdd, tint.AlphaAdd);
    }
}
