/*
 * Decodes a DefineEditText body into a read-only description of a text field. TryParse reads
 * strictly in stored order: id, bounds, sixteen one-bit flags, then only the optional blocks those
 * flags switch on, and last the variable name plus, when flagged, the initial text. Any read
 * failure is caught and reported through error with a null result.
 */
namespace Peldelix.Titles.Fable2.PubGames;

// A DefineEditText is a dynamic text field: font, size, colour and layout are stored
// here, but the characters are whatever variable is bound at run time.
public sealed class SwfEditText
{
    public int Id { get; init; }
    public SwfRect Bounds { get; init; }
    // -1 when the field declares no font.
    public int FontId { get; init; } = -1;
    /// <summary>
    /// 0 when neither a font id nor a font class is given.
    /// </summary>
    public int FontHeight { get; init; }
    /// <summary>
    /// Opaque black unless the tag supplies a colour; HasTextColor tells the two cases apart.
    /// </summary>
    public SwfColor Color { get; init; } = new(0, 0, 0, 255);
    public bool HasTextColor { get; init; }
    public string VariableName { get; init; } = string.Empty;
    public bool Multiline { get; init; }
    public bool WordWrap { get; init; }
    public string InitialText { get; init; } = string.Empty;
    public bool Html { get; init; }
    public SwfTextAlign Align { get; init; }
    /// <summary>
    /// The layout fields stay 0 when the tag has no layout block.
    /// </summary>
    public int LeftMargin { get; init; }
    public int RightMargin { get; init; }
    public int Indent { get; init; }
    public int Leading { get; init; }

    public static SwfEditText? TryParse(SwfTag tag, out string error)
    {
        error = string.Empty;
        if (tag.Code != 37)
        {
            error = "not an edit text tag";
            return null;
        }

        try
        {
            var r = new SwfBitReader(tag.Data, 0);
            int id = r.ReadUInt16();
            var bounds = r.ReadRect();
            // The bounds rectangle has a variable bit length, so the flags are realigned to start
            // on a byte boundary.
            r.Align();

            // All sixteen flags are read in this fixed order; the ones not kept must still be read
            // so that later bits land on the right fields.
            bool hasText = r.ReadUnsigned(1) != 0;
            bool wordWrap = r.ReadUnsigned(1) != 0;
            bool multiline = r.ReadUnsigned(1) != 0;
            /*password*/ r.ReadUnsigned(1);
            /*readOnly*/ r.ReadUnsigned(1);
            bool hasTextColor = r.ReadUnsigned(1) != 0;
            bool hasMaxLength = r.ReadUnsigned(1) != 0;
            bool hasFont = r.ReadUnsigned(1) != 0;
            bool hasFontClass = r.ReadUnsigned(1) != 0;
            r.ReadUnsigned(1); // autoSize
            bool hasLayout = r.ReadUnsigned(1) != 0;
            /*noSelect*/ r.ReadUnsigned(1);
            /*border*/ r.ReadUnsigned(1);
            /*unused*/ r.ReadUnsigned(1);
            bool html = r.ReadUnsigned(1) != 0;
            /*useGlyphFont*/ r.ReadUnsigned(1);
            r.Align();

            int fontId = -1;
            int fontHeight = 0;
            if (hasFont)
            {
                fontId = r.ReadUInt16();
            }
            // The font class name is read only to step past it, but it still makes a font height
            // present.
            if (hasFontClass) ReadString(r);
            // The height is read once if either a font id or a font class is flagged.
            if (hasFont || hasFontClass) fontHeight = r.ReadUInt16();

            var color = new SwfColor(0, 0, 0, 255);
            if (hasTextColor)
            {
                // The colour bytes come in R, G, B, A order.
                byte cr = r.ReadByte(), cg = r.ReadByte(), cb = r.ReadByte(), ca = r.ReadByte();
                color = new SwfColor(cr, cg, cb, ca);
            }

            // The maximum length is read and discarded.
            if (hasMaxLength) r.ReadUInt16();

            var align = SwfTextAlign.Left;
            int leftMargin = 0, rightMargin = 0, indent = 0, leading = 0;
            if (hasLayout)
            {
                // The byte is cast directly to SwfTextAlign, so a value outside the declared
                // members is kept as a plain number.
                align = (SwfTextAlign)r.ReadByte();
                leftMargin = r.ReadUInt16();
                rightMargin = r.ReadUInt16();
                indent = r.ReadUInt16();
                // Leading is reinterpreted as signed 16-bit, so 0xFFFE becomes -2, while the
                // margins and indent stay unsigned, 0 to 65535.
                leading = (short)r.ReadUInt16();
            }

            // No flag gates the variable name, so it is always read; an empty name is a single
            // zero byte.
            string variable = ReadString(r);
            string text = hasText ? ReadString(r) : string.Empty;

            return new SwfEditText
            {
                Id = id,
                Bounds = bounds,
                FontId = fontId,
                FontHeight = fontHeight,
                Color = color,
                HasTextColor = hasTextColor,
                VariableName = variable,
                Multiline = multiline,
                WordWrap = wordWrap,
                InitialText = text,
                Html = html,
                Align = align,
                LeftMargin = leftMargin,
                RightMargin = rightMargin,
                Indent = indent,
                Leading = leading,
            };
        }
        catch (Exception ex)
        {
            // Running off the end of the body, for instance when a flag promises a block that is
            // missing, ends here with null.
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Works like the reader in SwfDisplayParser: the zero terminator is consumed but not returned.
    /// </summary>
    private static string ReadString(SwfBitReader reader)
    {
        var bytes = new List<byte>();
        while (true)
        {
            byte b = reader.ReadByte();
            if (b == 0) break;
            bytes.Add(b);
        }
        return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
    }
}
