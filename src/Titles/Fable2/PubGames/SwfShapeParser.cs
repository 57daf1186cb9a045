using System;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Decoder for SWF vector shapes. Two kinds of caller:
///
/// A) <see cref="TryParse(SwfTag, out string)"/> on a complete shape tag
///    (`DefineShape`, `DefineShape2`, `DefineShape3`, `DefineShape4`).
///    Returns null when the tag is not a shape or not decodable.
/// B) <see cref="TryParseGlyph"/> on a bit stream positioned inside another
///    tag's payload, such as a font glyph outline.
/// </summary>
public static class SwfShapeParser
{
    /// <summary>
    /// Codes for DefineShape, DefineShape2, DefineShape3 and DefineShape4, in that order.
    /// </summary>
    public static bool IsShapeTag(int code) => code is 2 or 22 or 32 or 83;

    /// <summary>
    /// Any exception while reading, such as running past the payload, yields null with its message
    /// as the error.
    /// </summary>
    public static SwfShape? TryParse(SwfTag tag, out string error)
    {
        error = string.Empty;
        if (!IsShapeTag(tag.Code))
        {
            error = "not a shape tag";
            return null;
        }

        try
        {
            var r = new SwfBitReader(tag.Data, 0);
            int id = r.ReadUInt16();
            var bounds = r.ReadRect();

            if (tag.Code == 83)
            {
                // DefineShape4 EdgeBounds
                _ = r.ReadRect();
                r.Align();

                // Reserved padding + UsesFillWindingRule / UsesNonScalingStrokes / UsesScalingStrokes.
                _ = r.ReadUnsigned(5);
                _ = r.ReadUnsigned(1);
                _ = r.ReadUnsigned(1);
                _ = r.ReadUnsigned(1);
                r.Align();
            }

            var shape = new SwfShape { Id = id, TagCode = tag.Code, Bounds = bounds };

            // DefineShape3 and DefineShape4 use RGBA colours; every shape tag
            // but DefineShape allows extended style counts.
            bool wideColor = tag.Code is 32 or 83;
            // False only for DefineShape. There a count byte of 0xFF is a literal 255, and
            // new-styles records are not read.
            bool extendedCounts = tag.Code != 2;
            ReadFillStyles(r, shape.FillStyles, wideColor, extendedCounts, tag.Code);
            ReadLineStyles(r, shape.LineStyles, wideColor, extendedCounts, tag.Code);

            // The two 4-bit index widths start on a byte boundary after the style lists. They go
            // by ref because a new-styles record replaces them.
            r.Align();
            int fillBits = (int)r.ReadUnsigned(4);
            int lineBits = (int)r.ReadUnsigned(4);

            ReadRecords(r, shape, ref fillBits, ref lineBits, wideColor, extendedCounts, tag.Code);
            return shape;
        }
        catch (Exception e)
        {
            error = e.Message;
            return null;
        }
    }

    /// <summary>
    /// Continue reading a shape's records from an existing bit reader,
    /// starting at the current byte. Returns null when the record stream is
    /// malformed.
    /// </summary>
    public static SwfShape? TryParseGlyph(SwfBitReader reader, int tagCode, out string error)
    {
        error = string.Empty;
        try
        {
            var shape = new SwfShape { Id = -1, TagCode = tagCode };

            // Glyphs use a single solid white fill style.
            shape.FillStyles.Add(new SwfFillStyle { Kind = SwfFillKind.Solid, Color = new SwfColor(255, 255, 255, 255) });

            reader.Align();
            int fillBits = (int)reader.ReadUnsigned(4);
            int lineBits = (int)reader.ReadUnsigned(4);

            ReadRecords(reader, shape, ref fillBits, ref lineBits, wideColor: true, extendedCounts: true, code: tagCode);
            return shape;
        }
        catch (Exception e)
        {
            error = e.Message;
            return null;
        }
    }

    /// <summary>
    /// Example: byte 0xFF then U16 300 gives 300 styles when extended counts are allowed, else 255.
    /// </summary>
    private static int ReadStyleCount(SwfBitReader reader, bool extendedCounts)
    {
        int count = reader.ReadByte();
        if (count == 0xFF && extendedCounts)
            count = reader.ReadUInt16();
        return count;
    }

    private static void ReadFillStyles(
        SwfBitReader reader, List<SwfFillStyle> into, bool wideColor, bool extendedCounts, int code)
    {
        int count = ReadStyleCount(reader, extendedCounts);
        for (int i = 0; i < count; i++)
            into.Add(ReadFillStyle(reader, wideColor, code));
    }

    private static SwfFillStyle ReadFillStyle(SwfBitReader reader, bool wideColor, int code)
    {
        var kind = (SwfFillKind)reader.ReadByte();
        switch (kind)
        {
            case SwfFillKind.Solid:
            {
                var color = wideColor ? reader.ReadRgba() : reader.ReadRgb();
                return new SwfFillStyle { Kind = kind, Color = color };
            }

            case SwfFillKind.LinearGradient:
            case SwfFillKind.RadialGradient:
            case SwfFillKind.FocalGradient:
            {
                var matrix = reader.ReadMatrix();
                // The spread, interpolation and count fields share one byte that starts after the
                // bit-packed matrix.
                reader.Align();
                _ = reader.ReadUnsigned(2); // spread mode
                _ = reader.ReadUnsigned(2); // interpolation mode
                int count = (int)reader.ReadUnsigned(4);
                var style = new SwfFillStyle { Kind = kind, Matrix = matrix };
                for (int i = 0; i < count; i++)
                {
                    byte ratio = reader.ReadByte();
                    var color = wideColor ? reader.ReadRgba() : reader.ReadRgb();
                    style.Stops.Add(new SwfGradientStop(ratio, color));
                }

                if (kind == SwfFillKind.FocalGradient)
                    _ = reader.ReadUInt16(); // focal point
                return style;
            }

            default:
            {
                // Bitmap fill styles: a U16 bitmap id, then the bitmap matrix.
                int bitmapId = reader.ReadUInt16();
                var matrix = reader.ReadMatrix();
                return new SwfFillStyle { Kind = kind, BitmapId = bitmapId, Matrix = matrix };
            }
        }
    }

    private static void ReadLineStyles(
        SwfBitReader reader, List<SwfLineStyle> into, bool wideColor, bool extendedCounts, int code)
    {
        int count = ReadStyleCount(reader, extendedCounts);
        for (int i = 0; i < count; i++)
        {
            int width = reader.ReadUInt16();
            if (code == 83)
            {
                // DefineShape4 line styles carry cap, join and flag bits; only
                // the width and colour are kept.
                _ = reader.ReadUnsigned(2);  // start cap
                // A join value of 2 adds a U16 miter limit after the flag bits.
                uint joint = reader.ReadUnsigned(2);
                uint hasFill = reader.ReadUnsigned(1);
                _ = reader.ReadUnsigned(1);  // no hscale
                _ = reader.ReadUnsigned(1);  // no vscale
                _ = reader.ReadUnsigned(1);  // pixel hinting
                _ = reader.ReadUnsigned(5);  // reserved
                _ = reader.ReadUnsigned(1);  // no close
                _ = reader.ReadUnsigned(2);  // end cap

                if (joint == 2)
                    _ = reader.ReadUInt16();  // miter limit factor

                if (hasFill != 0)
                {
                    // The stroke is filled by a fill style; its colour is
                    // taken as the stroke colour.
                    var fill = ReadFillStyle(reader, wideColor: true, code: code);
                    into.Add(new SwfLineStyle { Width = width, Color = fill.Color });
                }
                else
                {
                    into.Add(new SwfLineStyle { Width = width, Color = reader.ReadRgba() });
                }
            }
            else
            {
                var color = wideColor ? reader.ReadRgba() : reader.ReadRgb();
                into.Add(new SwfLineStyle { Width = width, Color = color });
            }
        }
    }

    /// <summary>
    /// Edge deltas are relative to a pen that carries across paths; move-to positions are absolute.
    /// </summary>
    private static void ReadRecords(
        SwfBitReader reader, SwfShape shape,
        ref int fillBits, ref int lineBits,
        bool wideColor, bool extendedCounts, int code)
    {
        // Cursor position carried across records.
        int x = 0, y = 0;
        SwfPath? current = null;

        // Flushes the path being assembled into the shape. Called at every
        // style change and at EndShape, so each path is exactly the run of
        // edges drawn under one fill/line style combination.
        void Flush()
        {
            // Paths with no edges are dropped, such as one opened by a state record directly
            // followed by another.
            if (current?.Edges is { Count: > 0 }) shape.Paths.Add(current);
            current = null;
        }

        // Style indices: 1-based into the merged style lists. 0 = none.
        int fill0 = 0, fill1 = 0, line = 0;
        int fillBase = 0, lineBase = 0; // bias added after a new-styles record

        while (true)
        {
            // Type bit: 1 is an edge record, 0 a state-change or end record.
            bool isStyleChange = reader.ReadUnsigned(1) == 0;
            if (!isStyleChange)
            {
                bool straight = reader.ReadUnsigned(1) != 0;
                // The 4-bit field is biased by 2, so deltas use 2 to 17 bits. A field of 5 means
                // 7-bit signed deltas.
                int bits = (int)reader.ReadUnsigned(4) + 2;
                // This only opens a path for edges before the first state record; every state
                // record opens its own below.
                current ??= new SwfPath { FillStyle0 = fill0, FillStyle1 = fill1, LineStyle = line, StartX = x, StartY = y };

                if (straight)
                {
                    int dx = 0, dy = 0;
                    // Example: pen (100, 50) with a vertical delta of -20 ends at (100, 30).
                    if (reader.ReadUnsigned(1) != 0)
                    {
                        dx = reader.ReadSigned(bits);
                        dy = reader.ReadSigned(bits);
                    }
                    else if (reader.ReadUnsigned(1) != 0)
                    {
                        dy = reader.ReadSigned(bits);
                    }
                    else
                    {
                        dx = reader.ReadSigned(bits);
                    }

                    x += dx;
                    y += dy;
                    current.Edges.Add(new SwfEdge(SwfEdgeKind.Line, 0, 0, x, y));
                }
                else
                {
                    // Control is relative to the pen, and anchor to the control. Pen (0, 0) with
                    // deltas (10, 0) then (0, 10) gives control (10, 0) and anchor (10, 10).
                    int cx = reader.ReadSigned(bits);
                    int cy = reader.ReadSigned(bits);
                    int ax = x + cx;
                    int ay = y + cy;
                    int anchorDx = reader.ReadSigned(bits);
                    int anchorDy = reader.ReadSigned(bits);
                    x = ax + anchorDx;
                    y = ay + anchorDy;
                    current.Edges.Add(new SwfEdge(SwfEdgeKind.Curve, ax, ay, x, y));
                }

                continue;
            }

            // StateRecord.
            bool hasNew = reader.ReadUnsigned(1) != 0;
            bool hasLine = reader.ReadUnsigned(1) != 0;
            bool hasFill1 = reader.ReadUnsigned(1) != 0;
            bool hasFill0 = reader.ReadUnsigned(1) != 0;
            bool hasMove = reader.ReadUnsigned(1) != 0;

            if (!hasNew && !hasLine && !hasFill1 && !hasFill0 && !hasMove)
            {
                // EndShapeRecord (all flags zero).
                Flush();
                return;
            }

            // Any style change ends the current path first, so the old path
            // keeps the styles that were in effect while it was drawn.
            Flush();

            if (hasMove)
            {
                // A 5-bit width, then absolute coordinates that replace the pen rather than add to
                // it.
                int moveBits = (int)reader.ReadUnsigned(5);
                x = reader.ReadSigned(moveBits);
                y = reader.ReadSigned(moveBits);
            }

            // Indices read here are reset to 0 below when this record also has new styles.
            if (hasFill0)
            {
                fill0 = (int)reader.ReadUnsigned(fillBits);
                // 0 stays none; other values are biased past earlier style lists. Example: 3
                // fills, then a new-styles record adding 2, so local index 1 becomes 4.
                if (fill0 != 0) fill0 += fillBase;
            }
            if (hasFill1)
            {
                fill1 = (int)reader.ReadUnsigned(fillBits);
                if (fill1 != 0) fill1 += fillBase;
            }
            if (hasLine)
            {
                line = (int)reader.ReadUnsigned(lineBits);
                if (line != 0) line += lineBase;
            }

            // StateNewStyles only ever appears in DefineShape2+.
            if (hasNew && extendedCounts)
            {
                // Bases are the counts before appending, so local index 1 in later records maps to
                // the first appended style.
                fillBase = shape.FillStyles.Count;
                lineBase = shape.LineStyles.Count;
                ReadFillStyles(reader, shape.FillStyles, wideColor, extendedCounts, code);
                ReadLineStyles(reader, shape.LineStyles, wideColor, extendedCounts, code);
                reader.Align();
                fillBits = (int)reader.ReadUnsigned(4);
                lineBits = (int)reader.ReadUnsigned(4);

                // Reset style indices — the new lists start over.
                fill0 = fill1 = line = 0;
            }

            current = new SwfPath { FillStyle0 = fill0, FillStyle1 = fill1, LineStyle = line, StartX = x, StartY = y };
        }
    }
}
