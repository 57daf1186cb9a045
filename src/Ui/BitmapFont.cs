/*
 * Parses a big-endian bitmap-font blob into a glyph table, a codepoint-to-glyph map and the packed
 * 4bpp atlas bytes, and then answers glyph lookups and text-width queries from them. Parse walks
 * the buffer once with a single cursor, which the ReadU32, ReadF32 and ReadI16 helpers advance.
 * Along the way it checks the header size, bounds each table length by the bytes left, accepts
 * either of two texture-record magics, and requires the remaining bytes to exactly fill the atlas.
 * GetGlyph and MeasureWidth resolve codepoints through the map with a fallback index. HasGlyph
 * reports whether a codepoint resolves without that fallback.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace Peldelix.Ui;

/// <summary>One glyph. UVs are literal texture coordinates, not cell indices.</summary>
public readonly struct BitmapGlyph
{
    /// <summary>
    /// Stored exactly as read from the four floats of each record; no scaling or conversion is
    /// applied here.
    /// </summary>
    public readonly float U0, V0, U1, V1;
    public readonly short LeftBearing;
    /// <summary>Signed: a 0xFFFF word reads as -1.</summary>
    public readonly short DrawWidthMinusOne;
    /// <summary>
    /// Signed, so it can pull the pen back; Advance adds it to LeftBearing, so a bearing of 1 and a
    /// PostAdvance of 6 step the pen by 7.
    /// </summary>
    public readonly short PostAdvance;

    public BitmapGlyph(float u0, float v0, float u1, float v1, short bearing, short widthMinusOne, short post)
    {
        U0 = u0; V0 = v0; U1 = u1; V1 = v1;
        LeftBearing = bearing;
        DrawWidthMinusOne = widthMinusOne;
        PostAdvance = post;
    }

    /// <summary>Drawn width; a stored -1 yields 0.</summary>
    public int DrawWidth => DrawWidthMinusOne + 1;

    /// <summary>Pen advance: the left bearing is part of the step, not an offset.</summary>
    public int Advance => LeftBearing + PostAdvance;
}

/// <summary>
/// Reader for the BFT bitmap-font container: a version 1 header, a glyph
/// table, a 16-bit character map, and an embedded texture record holding a
/// 4bpp atlas. All fields are big-endian.
///
/// <para>The atlas is kept as its packed 4bpp bytes; colour is left to the
/// caller.</para>
/// </summary>
public sealed class Engine_BitmapFont
{
    public const int CharMapSize = 8483;
    /// <summary>
    /// GetGlyph indexes the glyph table with this value directly, so it resolves only when the
    /// table holds at least 127 glyphs.
    /// </summary>
    public const int FallbackGlyph = 126;

    /// <summary>
    /// Six 32-bit words plus one skipped byte; Parse compares its cursor against this once the
    /// header is read.
    /// </summary>
    private const int HeaderSize = 25;
    /// <summary>
    /// Four floats and three shorts: 16 + 6 = 22 bytes per glyph record.
    /// </summary>
    private const int GlyphRecordSize = 22;
    /// <summary>
    /// Bytes skipped past the texture record when it starts with TexMagic; the alternative magic
    /// skips 96 instead.
    /// </summary>
    private const int TexHeaderSize = 88;
    private const uint TexMagic = 0xFFFFFFFE;

    private readonly BitmapGlyph[] _glyphs;
    /// <summary>
    /// Each entry is an index into _glyphs; an entry at or past the table's length is treated as
    /// unmapped.
    /// </summary>
    private readonly ushort[] _charMap;

    public readonly int LineHeight;
    public readonly int CellHeight;
    public readonly int AverageCharWidth;
    public readonly int AtlasWidth;
    public readonly int AtlasHeight;
    /// <summary>Packed 4bpp atlas texels.</summary>
    public readonly ReadOnlyMemory<byte> AtlasBlocks;
    /// <summary>Stored, not interpreted here.</summary>
    public readonly uint WeightHint;
    /// <summary>
    /// True when the texture record began with TexMagic, false when it began with the alternative
    /// magic.
    /// </summary>
    public readonly bool TexelUvs;

    public int GlyphCount => _glyphs.Length;

    private Engine_BitmapFont(
        BitmapGlyph[] glyphs, ushort[] charMap,
        int lineHeight, int cellHeight, int averageCharWidth, uint weightHint,
        int atlasWidth, int atlasHeight, ReadOnlyMemory<byte> atlas, bool texelUvs)
    {
        _glyphs = glyphs;
        _charMap = charMap;
        LineHeight = lineHeight;
        CellHeight = cellHeight;
        AverageCharWidth = averageCharWidth;
        WeightHint = weightHint;
        AtlasWidth = atlasWidth;
        AtlasHeight = atlasHeight;
        AtlasBlocks = atlas;
        TexelUvs = texelUvs;
    }

    /// <summary>
    /// The whole file is read into one array, and AtlasBlocks keeps pointing into that array.
    /// </summary>
    public static Engine_BitmapFont Load(string path) => Parse(File.ReadAllBytes(path));

    public static Engine_BitmapFont Parse(byte[] d)
    {
        int p = 0;

        // Every read below advances the same cursor p, so the reads must stay in file order.
        uint version = ReadU32(d, ref p);
        if (version != 1)
        {
            throw new InvalidDataException($"bft: unsupported version {version}");
        }
        int lineHeight = checked((int)ReadU32(d, ref p));
        uint weightHint = ReadU32(d, ref p);
        // One byte between the weight hint and the cell height is skipped unread; this makes the
        // header 25 bytes rather than 24.
        p++;
        int cellHeight = checked((int)ReadU32(d, ref p));
        int averageCharWidth = checked((int)ReadU32(d, ref p));
        int glyphCount = checked((int)ReadU32(d, ref p));
        if (p != HeaderSize)
        {
            throw new InvalidDataException($"bft: header consumed {p} bytes, expected {HeaderSize}");
        }

        // Dividing the bytes left by the record size avoids multiplying a large count; with 100
        // bytes left, at most 100 / 22 = 4 glyphs pass.
        if (glyphCount > (d.Length - p) / GlyphRecordSize)
        {
            throw new InvalidDataException($"bft: glyph count {glyphCount} exceeds the {d.Length - p} bytes left in the file");
        }
        var glyphs = new BitmapGlyph[glyphCount];
        for (int i = 0; i < glyphCount; i++)
        {
            float u0 = ReadF32(d, ref p);
            float v0 = ReadF32(d, ref p);
            float u1 = ReadF32(d, ref p);
            float v1 = ReadF32(d, ref p);
            short bearing = ReadI16(d, ref p);
            short widthMinus = ReadI16(d, ref p);
            short post = ReadI16(d, ref p);
            glyphs[i] = new BitmapGlyph(u0, v0, u1, v1, bearing, widthMinus, post);
        }

        int mapLength = checked((int)ReadU32(d, ref p));
        // Map entries are 2 bytes each, so the bound is half the bytes left, rounded down.
        if (mapLength > (d.Length - p) / 2)
        {
            throw new InvalidDataException($"bft: character map length {mapLength} exceeds the {d.Length - p} bytes left in the file");
        }
        var map = new ushort[mapLength];
        for (int i = 0; i < mapLength; i++)
        {
            map[i] = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(p, 2));
            p += 2;
        }

        // Read without advancing p, because the width and height offsets below are measured from
        // the start of this record.
        uint magic = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p, 4));
        bool oneWordMagic = magic == 0xABCBBBF3;
        if (magic != TexMagic && !oneWordMagic)
        {
            throw new InvalidDataException($"bft: atlas magic {magic:X8}, expected {TexMagic:X8}");
        }
        // With TexMagic, width and height sit 16 and 20 bytes into the record and 88 bytes are
        // skipped. With the other magic they sit at 20 and 24 and 96 bytes are skipped.
        int dimsOffset = oneWordMagic ? 20 : 16;
        int texWidth = checked((int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p + dimsOffset, 4)));
        int texHeight = checked((int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p + dimsOffset + 4, 4)));
        p += oneWordMagic ? 96 : TexHeaderSize;

        // Two texels per byte, so a 256x128 atlas needs 16384 bytes, and the file must end exactly
        // there.
        int pixelBytes = texWidth * texHeight / 2;
        int remaining = d.Length - p;
        if (remaining != pixelBytes)
        {
            throw new InvalidDataException($"bft: atlas payload {remaining} bytes, expected {pixelBytes} for {texWidth}x{texHeight} at 4bpp");
        }

        // The atlas is a window onto d rather than a copy, so later writes to that array show
        // through AtlasBlocks.
        return new Engine_BitmapFont(
            glyphs, map,
            lineHeight, cellHeight, averageCharWidth, weightHint,
            texWidth, texHeight, new ReadOnlyMemory<byte>(d, p, remaining),
            texelUvs: !oneWordMagic);
    }

    /// <summary>
    /// Glyph for a codepoint; a codepoint outside the character map, or one
    /// mapped past the glyph table, gives glyph 126.
    /// </summary>
    public BitmapGlyph GetGlyph(int codepoint)
    {
        // Starting from the fallback lets a negative or too-large codepoint and an out-of-table
        // mapping share one return.
        int index = FallbackGlyph;
        if (codepoint >= 0 && codepoint < _charMap.Length)
        {
            int mapped = _charMap[codepoint];
            if (mapped < _glyphs.Length)
            {
                index = mapped;
            }
        }
        return _glyphs[index];
    }

    public BitmapGlyph GetGlyphByIndex(int index) => _glyphs[index];

    /// <summary>
    /// Uses the same conditions as GetGlyph, so it is false exactly when GetGlyph would fall back
    /// to index 126.
    /// </summary>
    public bool HasGlyph(int codepoint) => codepoint >= 0 && codepoint < _charMap.Length && _charMap[codepoint] < _glyphs.Length;

    /// <summary>Sum of the pen advances over <paramref name="text"/>.</summary>
    public int MeasureWidth(ReadOnlySpan<char> text)
    {
        // Each UTF-16 char is looked up on its own, so a surrogate pair is measured as two
        // lookups; an empty span gives 0, and DrawWidth plays no part.
        int width = 0;
        foreach (char c in text)
        {
            width += GetGlyph(c).Advance;
        }
        return width;
    }

    /// <summary>
    /// AsSpan throws ArgumentOutOfRangeException when fewer bytes remain than requested, and p
    /// moves only after a successful read.
    /// </summary>
    private static uint ReadU32(byte[] d, ref int p)
    {
        uint v = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p, 4));
        p += 4;
        return v;
    }

    private static float ReadF32(byte[] d, ref int p)
    {
        float v = BinaryPrimitives.ReadSingleBigEndian(d.AsSpan(p, 4));
        p += 4;
        return v;
    }

    private static short ReadI16(byte[] d, ref int p)
    {
        short v = BinaryPrimitives.ReadInt16BigEndian(d.AsSpan(p, 2));
        p += 2;
        return v;
    }
}
