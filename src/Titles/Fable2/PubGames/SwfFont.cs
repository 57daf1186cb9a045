using System;
using System.Collections.Generic;
using System.Text;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// An embedded SWF font: its glyph outlines (already parsed to shapes) and the
/// code-to-glyph map, taken from DefineFont2 / DefineFont3.
/// </summary>
public sealed class SwfFont
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool Bold { get; init; }
    public bool Italic { get; init; }

    /// <summary>Tag that defined it, 48 (1024 units per em) or 75 (20480 per em).</summary>
    public int TagCode { get; init; }

    /// <summary>
    /// Glyphs, indexed by glyph index.
    /// </summary>
    public List<SwfGlyph> Glyphs { get; } = new();

    /// <summary>UTF-16 code to glyph index.</summary>
    public Dictionary<int, int> CodeToGlyph { get; } = new();

    public int Ascent { get; private set; }
    public int Descent { get; private set; }
    public int Leading { get; private set; }

    /// <summary>
    /// DefineFont3 outlines are 20 times finer than DefineFont2, hence the larger design grid.
    /// </summary>
    public float UnitsPerEm => TagCode == SwfFile.TagDefineFont3 ? 20480f : 1024f;

    public int GlyphFor(char c)
    {
        // Returns -1 for characters the font does not map.
        return CodeToGlyph.TryGetValue(c, out int glyph) ? glyph : -1;
    }

    public int AdvanceFor(char c)
    {
        int glyph = GlyphFor(c);
        // Unmapped characters and indices past the glyph list advance by 0.
        return glyph < 0 || glyph >= Glyphs.Count ? 0 : Glyphs[glyph].Advance;
    }

    /// <summary>Parse a DefineFont2 or DefineFont3 tag.</summary>
    public static SwfFont TryParse(SwfTag tag, out string error)
    {
        error = string.Empty;
        if (tag.Code != SwfFile.TagDefineFont2 && tag.Code != SwfFile.TagDefineFont3)
        {
            error = "not a font tag";
            return null;
        }

        try
        {
            var data = tag.Data;
            int id = BitConverter.ToUInt16(data, 0);
            byte flags = data[2];
            bool hasLayout = (flags & 0x80) != 0;
            bool wide = (flags & 0x08) != 0;
            bool wideCodes = (flags & 0x04) != 0;
            bool italic = (flags & 0x02) != 0;
            bool bold = (flags & 0x01) != 0;
            // Byte 3 (language) is skipped; the name length sits at byte 4.
            int nameLength = data[4];
            string name = Encoding.UTF8.GetString(data, 5, nameLength).TrimEnd('\0');
            int cursor = 5 + nameLength;
            int glyphCount = BitConverter.ToUInt16(data, cursor);
            cursor += 2;
            var font = new SwfFont { Id = id, Name = name, Bold = bold, Italic = italic, TagCode = tag.Code };

            // With no glyphs, no offset or code table is read and the maps stay empty.
            if (glyphCount == 0)
            {
                return font;
            }

            // OffsetTable: glyphCount offsets and one CodeTableOffset, relative to this point.
            int offsetTable = cursor;
            // The extra slot holds the code table offset, so glyph i always ends at offset i+1 and
            // the last glyph ends where the code table starts.
            var glyphOffsets = new int[glyphCount + 1];
            for (int i = 0; i < glyphCount; i++)
            {
                glyphOffsets[i] = wide
                    ? (int)BitConverter.ToUInt32(data, offsetTable + i * 4)
                    : BitConverter.ToUInt16(data, offsetTable + i * 2);
            }

            // With three glyphs and 2-byte offsets, the code table offset is read 6 bytes past
            // offsetTable.
            int codeTableRelative = offsetTable + glyphCount * (wide ? 4 : 2);
            glyphOffsets[glyphCount] = (int)(wide
                ? BitConverter.ToUInt32(data, codeTableRelative)
                : BitConverter.ToUInt16(data, codeTableRelative));

            // Each glyph is a SHAPE record set starting at its offset and ending where the next one begins.
            var shapes = new SwfShape[glyphCount];
            for (int i = 0; i < glyphCount; i++)
            {
                // Offsets are relative to the start of the offset table, not to the tag.
                int start = offsetTable + glyphOffsets[i];
                int end = offsetTable + glyphOffsets[i + 1];
                if (start < 0 || end > data.Length || end <= start)
                {
                    // A bad range leaves the shape null but keeps the index, so glyph indices stay
                    // aligned with the code table.
                    continue;
                }

                var glyphBytes = new byte[end - start];
                Array.Copy(data, start, glyphBytes, 0, glyphBytes.Length);
                var reader = new SwfBitReader(glyphBytes, 0);
                shapes[i] = SwfShapeParser.TryParseGlyph(reader, tag.Code, out _);
            }

            // CodeTable maps each glyph index back to its UTF-16 code.
            int codeCursor = offsetTable + glyphOffsets[glyphCount];
            for (int i = 0; i < glyphCount; i++)
            {
                int code = wideCodes ? BitConverter.ToUInt16(data, codeCursor + i * 2) : data[codeCursor + i];
                // If a code appears twice, the later glyph index wins.
                font.CodeToGlyph[code] = i;
            }

            // Font metadata after the code table. Some movies ship DefineFont2 with no
            // layout block, which is why advances are best-effort rather than required.
            var advances = new int[glyphCount];
            if (hasLayout)
            {
                // The layout block follows the code table, which takes 1 or 2 bytes per glyph.
                int layout = codeCursor + (wideCodes ? 2 : 1) * glyphCount;
                font.Ascent = BitConverter.ToInt16(data, layout);
                font.Descent = BitConverter.ToInt16(data, layout + 2);
                font.Leading = BitConverter.ToInt16(data, layout + 4);
                int advanceCursor = layout + 6;
                for (int i = 0; i < glyphCount; i++)
                {
                    int at = advanceCursor + i * 2;
                    // Advances past the end of the tag read as 0 instead of throwing.
                    advances[i] = at + 1 < data.Length ? BitConverter.ToInt16(data, at) : 0;
                }
            }

            for (int i = 0; i < glyphCount; i++)
            {
                var shape = shapes[i];
                font.Glyphs.Add(new SwfGlyph
                {
                    Shape = shape,
                    Geometry = shape == null ? null : SwfShapeGeometry.Build(shape, 0.25f),
                    Advance = advances[i]
                });
            }
            return font;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }
}

public sealed class SwfGlyph
{
    public SwfShape Shape { get; init; }

    /// <summary>Fill geometry built from the shape, null when the glyph has no shape.</summary>
    public SwfGeometry Geometry { get; init; }

    /// <summary>Pen advance in design units, zero when the font carried no layout block.</summary>
    public int Advance { get; init; }
}
