/*
 * Decodes display-list tags into the SwfDisplay types. TryParsePlace turns a PlaceObject2/3 body
 * into an SwfPlaceObject, and TryParseSprite walks a DefineSprite's embedded tag stream, grouping
 * placements, removals, labels and stop flags into frames that close on each ShowFrame. Both catch
 * any exception and return null with its message in error. The helpers only advance the shared
 * SwfBitReader, so their calls must follow the body's field order exactly; one field read too many
 * or too few shifts every later field.
 */
namespace Peldelix.Titles.Fable2.PubGames;

public static class SwfDisplayParser
{
    /// <summary>
    /// Codes matched against SwfTag.Code; SwfDocument.Build dispatches the top-level stream on the
    /// same constants.
    /// </summary>
    public const int TagShowFrame = 1;
    public const int TagPlaceObject2 = 26;
    public const int TagRemoveObject2 = 28;
    public const int TagFrameLabel = 43;
    public const int TagPlaceObject3 = 70;

    // cxform: four bits give the sub-field width, then optionally RGB or RGBA factors
    // (fixed point, /256) and RGB or RGBA offsets.
    public static SwfColorTransform ReadColorTransform(SwfBitReader reader, bool withAlpha)
    {
        // The cxform starts on a byte boundary even when the matrix before it ended mid-byte, and
        // the trailing Align does the same for the fields that follow it.
        reader.Align();
        bool hasAdd = reader.ReadUnsigned(1) != 0;
        bool hasMultiply = reader.ReadUnsigned(1) != 0;
        // Every multiply and add term shares this one width of 0 to 15 bits, and each term is read
        // as signed.
        int fields = (int)reader.ReadUnsigned(4);

        float rm = 1f, gm = 1f, bm = 1f, am = 1f;
        if (hasMultiply)
        {
            // Fixed point with 256 as 1.0: a raw 128 gives 0.5, 512 gives 2.0, and a negative raw
            // value gives a negative factor.
            rm = reader.ReadSigned(fields) / 256f;
            gm = reader.ReadSigned(fields) / 256f;
            bm = reader.ReadSigned(fields) / 256f;
            // Without alpha only three terms are stored, so no bits are consumed and the alpha
            // factor stays 1.
            am = withAlpha ? reader.ReadSigned(fields) / 256f : 1f;
        }

        int ra = 0, ga = 0, ba = 0, aa = 0;
        if (hasAdd)
        {
            // Offsets are kept as raw signed integers and are not scaled.
            ra = reader.ReadSigned(fields);
            ga = reader.ReadSigned(fields);
            ba = reader.ReadSigned(fields);
            aa = withAlpha ? reader.ReadSigned(fields) : 0;
        }

        reader.Align();
        return new SwfColorTransform(rm, gm, bm, am, ra, ga, ba, aa);
    }

    public static SwfPlaceObject? TryParsePlace(SwfTag tag, out string error)
    {
        error = string.Empty;
        // Any other code is rejected before Data is read.
        if (tag.Code is not TagPlaceObject2 and not TagPlaceObject3)
        {
            error = "not a place tag";
            return null;
        }

        try
        {
            var r = new SwfBitReader(tag.Data, 0);

            // The flags decide which optional fields follow; those fields are read below in body
            // order, which differs from the bit order here.
            byte flags1 = r.ReadByte();
            bool hasClipDepth = (flags1 & 0x40) != 0;
            bool hasName = (flags1 & 0x20) != 0;
            bool hasRatio = (flags1 & 0x10) != 0;
            bool hasColorTransform = (flags1 & 0x08) != 0;
            bool hasMatrix = (flags1 & 0x04) != 0;
            bool hasCharacter = (flags1 & 0x02) != 0;
            bool moves = (flags1 & 0x01) != 0;

            bool hasFilterList = false, hasBlendMode = false, hasCacheAsBitmap = false, hasClassName = false;
            // Only PlaceObject3 has a second flag byte; for PlaceObject2 these four stay false, so
            // none of their fields are read.
            if (tag.Code == TagPlaceObject3)
            {
                byte flags2 = r.ReadByte();
                hasFilterList = (flags2 & 0x01) != 0;
                hasBlendMode = (flags2 & 0x02) != 0;
                hasCacheAsBitmap = (flags2 & 0x04) != 0;
                hasClassName = (flags2 & 0x08) != 0;
            }

            int depth = r.ReadUInt16();
            // The class name sits between depth and character id and is read only to step past it.
            if (hasClassName) ReadString(r);

            // -1 matches the SwfPlaceObject default for placements without a character.
            int characterId = hasCharacter ? r.ReadUInt16() : -1;

            // When absent, Matrix stays default and HasMatrix tells consumers not to use it.
            SwfMatrix matrix = default;
            if (hasMatrix) matrix = r.ReadMatrix();

            var transform = SwfColorTransform.Identity;
            // Both PlaceObject2 and PlaceObject3 are read with the alpha variant, so withAlpha is
            // fixed to true.
            if (hasColorTransform) transform = ReadColorTransform(r, withAlpha: true);

            int ratio = hasRatio ? r.ReadUInt16() : -1;
            string name = hasName ? ReadString(r) : string.Empty;
            int clipDepth = hasClipDepth ? r.ReadUInt16() : -1;

            // clip actions and filters are skipped; blend mode is the one worth keeping.
            int blendMode = 0;
            // The filters are discarded but must still be walked, because the blend mode and cache
            // byte come after them.
            if (hasFilterList) SkipFilterList(r);
            // BlendMode stays 0 for PlaceObject2 or when the flag is clear.
            if (hasBlendMode) blendMode = r.ReadByte();
            if (hasCacheAsBitmap) r.ReadByte();

            return new SwfPlaceObject
            {
                Depth = depth,
                CharacterId = characterId,
                IsMove = moves,
                HasMatrix = hasMatrix,
                Matrix = matrix,
                HasColorTransform = hasColorTransform,
                ColorTransform = transform,
                Ratio = ratio,
                Name = name,
                ClipDepth = clipDepth,
                BlendMode = blendMode,
            };
        }
        catch (Exception ex)
        {
            // A read past the end, or an unknown filter id from SkipFilterList, lands here, so one
            // bad tag yields null instead of an exception in the caller.
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Reads bytes up to a zero terminator, consumes it without returning it, and decodes the rest
    /// as UTF-8; a leading zero gives an empty string.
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

    // The length is not stored up front, so skipping means walking every filter's own
    // fields; lengths there are fixed, and filter data is byte-aligned throughout.
    private static void SkipFilterList(SwfBitReader reader)
    {
        // The count is a single byte, so there are at most 255 filters.
        int count = reader.ReadByte();
        for (int i = 0; i < count; i++)
        {
            int id = reader.ReadByte();
            switch (id)
            {
                case 0:                                                     // drop shadow
                    // Drop shadow skips 23 bytes: five 32-bit values, a 16-bit value and a byte.
                    for (int c = 0; c < 5; c++) reader.ReadUInt32();
                    reader.ReadUInt16();
                    reader.ReadByte();
                    break;
                // Ids 1, 2 and 3 share SkipBlur, which picks its length by id.
                case 1: case 2: case 3: SkipBlur(reader, id); break;        // blur family
                case 5:                                                     // convolution
                {
                    int matrixX = reader.ReadByte();
                    int matrixY = reader.ReadByte();
                    reader.ReadUInt32(); reader.ReadUInt32();
                    // The kernel size comes from the data: a 3 by 3 kernel reads 9 values, 36
                    // bytes.
                    for (int c = 0; c < matrixX * matrixY; c++) reader.ReadUInt32();
                    reader.ReadUInt32();
                    reader.ReadByte();
                    break;
                }
                case 4: case 7:                                             // gradient glow / gradient bevel
                {
                    // With n colours this skips n 32-bit colours, n ratio bytes, then 19 fixed
                    // bytes; n = 2 gives 8 + 2 + 19 = 29 bytes after the count.
                    int colours = reader.ReadByte();
                    for (int c = 0; c < colours; c++) reader.ReadUInt32();
                    for (int s = 0; s < colours; s++) reader.ReadByte();
                    reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadUInt32();
                    reader.ReadUInt16();
                    reader.ReadByte();
                    break;
                }
                case 6:                                                     // colour matrix
                    // Twenty 32-bit values, 80 bytes.
                    for (int c = 0; c < 20; c++) reader.ReadUInt32();
                    break;
                default:
                    // An unrecognised id leaves the length of the rest of the list unknown, so it
                    // throws, and TryParsePlace turns that into a null result.
                    throw new InvalidOperationException($"unknown filter id {id}");
            }
        }
    }

    /// <summary>
    /// Bytes skipped after the id: 9 for id 1, 15 for id 2 (three 32-bit values, a 16-bit value and
    /// a byte), and 27 for id 3 (six 32-bit values plus three bytes).
    /// </summary>
    private static void SkipBlur(SwfBitReader reader, int id)
    {
        // Blur alone is two fixed-point values plus a passes byte.
        if (id == 1) { reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadByte(); return; }
        reader.ReadUInt32();   // blurX
        if (id == 3) reader.ReadUInt32();   // strength
        reader.ReadUInt32();   // blurY
        reader.ReadUInt32();   // angle
        if (id == 3) reader.ReadUInt32();   // distance
        if (id == 3) reader.ReadUInt32();   // strength
        reader.ReadUInt16();   // passes/flags
        reader.ReadByte();     // knockout/compositeSource
    }

    // DefineSprite: id, frame count, then a complete tag stream for its own timeline.
    // Only placements, removals, labels, stop actions and frame ends are read from it.
    public static SwfSprite? TryParseSprite(SwfTag tag, out string error)
    {
        error = string.Empty;
        // 39 is the same DefineSprite code that SwfDocument.Build dispatches on.
        if (tag.Code != 39)
        {
            error = "not a sprite tag";
            return null;
        }

        try
        {
            // Id and declared frame count are little-endian 16-bit values at offsets 0 and 2, and
            // a body shorter than 4 bytes throws into the catch. DeclaredFrameCount is stored as
            // given and never checked against the frames found.
            int id = BitConverter.ToUInt16(tag.Data, 0);
            int declaredFrames = BitConverter.ToUInt16(tag.Data, 2);

            var sprite = new SwfSprite { Id = id, DeclaredFrameCount = declaredFrames };
            var current = new SwfFrame();

            // The loop ends when fewer than two header bytes remain, at an End tag, or at the
            // first error.
            int position = 4;
            while (position + 2 <= tag.Data.Length)
            {
                ushort header = BitConverter.ToUInt16(tag.Data, position);
                position += 2;
                // Examples: header 0x0040 gives code 1 (ShowFrame) with length 0; 0x06BF gives
                // code 26 with length 0x3F, so a 32-bit length follows.
                int nestedCode = header >> 6;
                int nestedLength = header & 0x3F;
                if (nestedLength == 0x3F)
                {
                    nestedLength = (int)BitConverter.ToUInt32(tag.Data, position);
                    position += 4;
                }
                // The 32-bit length is cast to int, so values of 2^31 and above turn negative;
                // those are rejected here, as is any length that runs past the sprite body.
                if (nestedLength < 0 || position + nestedLength > tag.Data.Length)
                {
                    error = "nested tag overruns sprite";
                    return null;
                }

                // The slice holds only the nested body, so TryParsePlace reads its flags from
                // offset 0; the offset passed is relative to the sprite body.
                var nested = new SwfTag(nestedCode, position,
                    tag.Data[position..(position + nestedLength)]);

                // Codes not listed here, End included, are stepped over by their length.
                switch (nestedCode)
                {
                    case TagPlaceObject2:
                    case TagPlaceObject3:
                    {
                        SwfPlaceObject? place = TryParsePlace(nested, out string why);
                        // One bad placement fails the whole sprite, and the placement's message
                        // becomes the error.
                        if (place == null) { error = why; return null; }
                        current.Places.Add(place);
                        break;
                    }
                    case TagRemoveObject2:
                        // A body shorter than 2 bytes throws here, and the catch below then fails
                        // the whole sprite.
                        current.Removes.Add(BitConverter.ToUInt16(nested.Data, 0));
                        break;
                    case TagFrameLabel:
                        // The last byte, the terminator, is dropped, and Math.Max stops an empty
                        // body from giving a negative count. A second label in the same frame
                        // replaces the first.
                        current.Label = System.Text.Encoding.UTF8.GetString(nested.Data, 0,
                            Math.Max(0, nested.Data.Length - 1));
                        break;
                    case 12:   // DoAction
                        // Stops is only ever set and never cleared, so one stop anywhere in the
                        // frame's actions marks the frame.
                        if (SwfActions.ContainsStop(nested.Data)) current.Stops = true;
                        break;
                    case TagShowFrame:
                        // Everything issued since the previous ShowFrame becomes one SwfFrame; an
                        // empty frame is still added, keeping frame indexes aligned.
                        sprite.Frames.Add(current);
                        current = new SwfFrame();
                        break;
                }

                position += nestedLength;
                // End is checked after advancing, so its body is skipped like any other.
                if (nestedCode == 0) break;   // End
            }

            // Only pending places or removes count, so a trailing frame holding just a label or a
            // stop flag is not added.
            if (current.Places.Count > 0 || current.Removes.Count > 0)
            {
                // A timeline may end without a ShowFrame; keep whatever was pending.
                sprite.Frames.Add(current);
            }

            return sprite;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }
}
