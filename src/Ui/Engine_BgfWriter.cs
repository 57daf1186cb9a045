/*
 * Serialises an Engine_BgfDocument back to bytes, then proves the result by parsing it again and
 * comparing it field by field with the source. Emit first calls Recount, which rewrites the
 * document's count words in place and can drop its undecoded animation bytes. It then writes a
 * 32-byte fixed header followed by eight length-prefixed sections through the nested Writer.
 * TryWrite wraps this with Engine_BgfDocument.Parse and Same, returning an empty array and a
 * message if either step fails, and Write turns that message into an InvalidDataException. Because
 * Recount mutates its argument, a rejected write still leaves the document's counts recomputed.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;

namespace Peldelix.Ui;

/// <summary>
/// Writer side of the BGF layout read by <see cref="Engine_BgfDocument"/>.
/// Every section is emitted as its 32-bit length followed by that many bytes,
/// in the document's byte order. Sections are written in this order: memory
/// counts, the string pool, the component/object records, the contracts, the
/// animations, the logic section, the params section, then the slides.
/// </summary>
public static class Engine_BgfWriter
{
    /// <summary>
    /// Re-serialise <paramref name="doc"/> and verify the bytes parse back to a
    /// document with the same content. Throws on any mismatch.
    /// </summary>
    public static byte[] Write(Engine_BgfDocument doc)
    {
        if (!TryWrite(doc, out byte[] bytes, out string error))
        {
            throw new InvalidDataException("bgf write: " + error);
        }
        return bytes;
    }

    public static bool TryWrite(Engine_BgfDocument doc, out byte[] bytes, out string error)
    {
        // Emit runs before any check, so doc is already recounted by the time a failure is
        // reported.
        bytes = Emit(doc);
        Engine_BgfDocument reparsed;
        try
        {
            // Only the four listed exception types become a false result; any other exception from
            // Parse propagates to the caller.
            reparsed = Engine_BgfDocument.Parse(bytes);
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
        {
            error = "the written bytes do not parse: " + e.Message;
            // Clearing bytes ensures a false result never hands back output that failed the round
            // trip.
            bytes = Array.Empty<byte>();
            return false;
        }

        if (!Same(doc, reparsed, out string difference))
        {
            error = "the written bytes parse to a different document: " + difference;
            bytes = Array.Empty<byte>();
            return false;
        }
        error = string.Empty;
        return true;
    }

    private static byte[] Emit(Engine_BgfDocument doc)
    {
        // Must come first, because the count section written below reads the arrays that Recount
        // refreshes.
        Recount(doc);
        var w = new Writer(doc.BigEndian);
        byte[] fixedHeader = new byte[32];
        // Starting from the document's own header lets the reserved bytes survive; a shorter
        // header is zero-padded and a longer one is cut to 32 bytes.
        Array.Copy(doc.Header, fixedHeader, Math.Min(doc.Header.Length, fixedHeader.Length));
        // Byte 0 holds the byte order used by every later multi-byte field, including the header
        // fields patched just below.
        fixedHeader[0] = doc.BigEndian ? (byte)1 : (byte)0;
        // Writes the eight-byte ASCII marker at offsets 6 to 13, overwriting whatever the source
        // header held there.
        System.Text.Encoding.ASCII.GetBytes("AnarkBGF", 0, 8, fixedHeader, 6);
        // The version goes at offsets 14 to 17 and the canvas size at 22 to 25; SameReservedHeader
        // skips exactly these positions and the marker.
        PutU32(fixedHeader, 0x0e, (uint)doc.Version, doc.BigEndian);
        PutU16(fixedHeader, 22, (ushort)doc.CanvasWidth, doc.BigEndian);
        PutU16(fixedHeader, 24, (ushort)doc.CanvasHeight, doc.BigEndian);
        w.Bytes(fixedHeader);

        w.Section(s =>
        {
            // Exactly 19 words are written here, padded with 0 where the array is short; the extra
            // words follow without a count of their own.
            for (int i = 0; i < 19; i++)
            {
                s.U32(i < doc.MemoryCounts.Length ? doc.MemoryCounts[i] : 0);
            }
            foreach (uint v in doc.MemoryExtra)
            {
                s.U32(v);
            }
        });

        w.Section(s =>
        {
            foreach (string entry in doc.Strings)
            {
                // The length prefix is the UTF-8 byte count, not the char count, so "é" is written
                // as length 2 followed by two bytes.
                byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(entry);
                s.U32((uint)utf8.Length);
                s.Bytes(utf8);
            }
        });

        w.Section(s =>
        {
            foreach (BgfElement e in doc.Elements)
            {
                s.U32(e.NameHash);
                s.U32((uint)e.ParentOrdinal);
                s.U32(e.ObjectId);
                s.U8((byte)e.Type);
                s.U8(e.Flags);
                // The pad byte and extra word appear only for components, so a plain record is 14
                // bytes and a component 19, each followed by a 4-byte attribute count and 8 bytes
                // per attribute.
                if (e.IsComponent)
                {
                    s.U8(e.ComponentPad);
                    s.U32(e.ComponentExtra);
                }
                s.U32((uint)e.Attributes.Length);
                foreach (BgfAttribute a in e.Attributes)
                {
                    s.Attribute(a);
                }
            }
        });

        w.Section(s =>
        {
            foreach (BgfContract c in doc.Contracts)
            {
                s.U32((uint)c.ElementOrdinal);
                s.U32((uint)c.NameIndices.Length);
                foreach (int n in c.NameIndices)
                {
                    s.U32((uint)n);
                }
            }
        });

        w.Section(s =>
        {
            // Undecoded animation bytes pass through verbatim only while no animation is decoded.
            // Recount leaves counts 8 and 9 alone in that case, so those keep
            // their read values.
            if (doc.Animations.Length == 0 && doc.AnimationRaw is { } raw)
            {
                s.Bytes(raw);
                return;
            }
            // Each animation takes 12 bytes plus 24 per key, and its key count must fit the 16-bit
            // field.
            foreach (BgfAnimation a in doc.Animations)
            {
                s.U32((uint)a.ElementOrdinal);
                s.U32(a.AttributeId);
                s.U8(a.ActiveOnLoad ? (byte)1 : (byte)0);
                s.U8(a.Dynamic ? (byte)1 : (byte)0);
                s.U16((ushort)a.Keys.Length);
                foreach (BgfAnimationKey k in a.Keys)
                {
                    // Times are stored as whole numbers, so a key at 2.6 is written as 3.
                    s.Time(k.Time);
                    s.F32(k.Value);
                    s.Time(k.C1Time);
                    s.F32(k.C1Value);
                    s.Time(k.C2Time);
                    s.F32(k.C2Value);
                }
            }
        });

        // Logic and params stay opaque and are copied unchanged inside their length prefixes.
        w.Section(s => s.Bytes(doc.LogicSection));
        w.Section(s => s.Bytes(doc.ParamsSection));

        w.Section(s =>
        {
            foreach (BgfSlide slide in doc.Slides)
            {
                byte[] name = new byte[16];
                // Names take a fixed 16 bytes: longer names are cut to 16 chars and shorter ones
                // are zero-padded, so "intro" becomes 5 bytes followed by 11 zeros.
                System.Text.Encoding.ASCII.GetBytes(slide.Name, 0, Math.Min(slide.Name.Length, name.Length), name, 0);
                s.Bytes(name);
                s.U32((uint)slide.OwnerElement);
                s.U8(slide.Flags);
                s.U32((uint)slide.StartTime);
                s.U32((uint)slide.EndTime);
                s.U32((uint)slide.Entries.Length);
                foreach (BgfSlideEntry e in slide.Entries)
                {
                    s.U32((uint)e.ElementOrdinal);
                    s.U8(e.Active ? (byte)1 : (byte)0);
                    // A null list is written as a zero count, the same bytes as an empty array;
                    // Same also treats null and empty as equal.
                    var commands = e.Commands ?? Array.Empty<BgfAttribute>();
                    s.U32((uint)commands.Length);
                    foreach (BgfAttribute c in commands)
                    {
                        s.Attribute(c);
                    }
                    var events = e.AnimationEvents ?? Array.Empty<BgfAnimationEvent>();
                    s.U32((uint)events.Length);
                    foreach (BgfAnimationEvent ev in events)
                    {
                        s.U16(ev.Flag);
                        s.U16(ev.Index);
                    }
                }
            }
        });

        return w.ToArray();
    }

    /// <summary>Recompute counts from the live record lists.</summary>
    public static void Recount(Engine_BgfDocument doc)
    {
        // Grows the array to 19 so the fixed slots can be assigned; a longer array keeps its extra
        // slots untouched.
        if (doc.MemoryCounts.Length < 19)
        {
            Array.Resize(ref doc.MemoryCounts, 19);
        }
        uint[] m = doc.MemoryCounts;
        // Slots 5, 7, 10 to 13 and 18 are never assigned here, so they keep the values the
        // document already holds.
        m[0] = (uint)doc.Elements.Count(e => !e.IsComponent);
        m[1] = (uint)doc.Elements.Count(e => e.IsComponent);
        // Counts element attributes only; slide command attributes are totalled separately in
        // m[16].
        m[2] = (uint)doc.Elements.Sum(e => e.Attributes.Length);
        m[3] = (uint)doc.Contracts.Length;
        m[4] = (uint)doc.Contracts.Sum(c => c.NameIndices.Length);
        m[6] = (uint)doc.Strings.Length;
        // When there are raw animation bytes but no decoded animations, slots 8 and 9 and the raw
        // bytes are left as read. Otherwise the decoded list sets both counts, even when it is
        // empty.
        if (doc.Animations.Length != 0 || doc.AnimationRaw == null)
        {
            m[8] = (uint)doc.Animations.Length;
            m[9] = (uint)doc.Animations.Sum(a => a.Keys.Length);
            // Decoded animations are written in place of the undecoded bytes, which go.
            doc.AnimationRaw = null;
        }
        m[14] = (uint)doc.Slides.Length;
        m[15] = (uint)doc.Slides.Sum(s => s.Entries.Length);
        m[16] = (uint)doc.Slides.Sum(s => s.Entries.Sum(e => e.CommandCount));
        m[17] = (uint)doc.Slides.Sum(s => s.Entries.Sum(e => e.AnimationEvents?.Length ?? 0));
        // Up to six extra words mirror counts 0 to 5, so a document with three extra words
        // receives m[0], m[1] and m[2]; any words past the sixth are left alone.
        for (int i = 0; i < doc.MemoryExtra.Length && i < 6; i++)
        {
            doc.MemoryExtra[i] = m[i];
        }
    }

    /// <summary>Compare two documents field by field, reporting the first difference.</summary>
    public static bool Same(Engine_BgfDocument a, Engine_BgfDocument b, out string difference)
    {
        difference = string.Empty;
        // Checks run from the header to the slides and stop at the first mismatch, so difference
        // names only the earliest differing part.
        if (a.BigEndian != b.BigEndian) return Differs(out difference, "endian");
        if (a.Version != b.Version) return Differs(out difference, "version");
        if (a.CanvasWidth != b.CanvasWidth || a.CanvasHeight != b.CanvasHeight) return Differs(out difference, "canvas");
        if (!SameReservedHeader(a.Header, b.Header)) return Differs(out difference, "header reserved bytes");
        // In TryWrite, a has just been recounted, so a mismatch here means the parser read back
        // different counts from those just computed.
        if (!a.MemoryCounts.AsSpan().SequenceEqual(b.MemoryCounts)) return Differs(out difference, "memory counts");
        if (!a.MemoryExtra.AsSpan().SequenceEqual(b.MemoryExtra)) return Differs(out difference, "memory extra words");
        if (!a.Strings.AsSpan().SequenceEqual(b.Strings, StringComparer.Ordinal)) return Differs(out difference, "strings");
        if (a.Elements.Length != b.Elements.Length) return Differs(out difference, $"element count {a.Elements.Length} vs {b.Elements.Length}");
        for (int i = 0; i < a.Elements.Length; i++)
        {
            BgfElement x = a.Elements[i], y = b.Elements[i];
            if (x.NameHash != y.NameHash || x.ParentOrdinal != y.ParentOrdinal || x.ObjectId != y.ObjectId ||
                x.Type != y.Type || x.Flags != y.Flags || x.ComponentExtra != y.ComponentExtra ||
                (x.IsComponent && x.ComponentPad != y.ComponentPad))
            {
                return Differs(out difference, $"element {i} record");
            }
            if (!SameAttributes(x.Attributes, y.Attributes)) return Differs(out difference, $"element {i} attributes");
        }
        if (a.Contracts.Length != b.Contracts.Length) return Differs(out difference, "contract count");
        for (int i = 0; i < a.Contracts.Length; i++)
        {
            if (a.Contracts[i].ElementOrdinal != b.Contracts[i].ElementOrdinal ||
                !a.Contracts[i].NameIndices.AsSpan().SequenceEqual(b.Contracts[i].NameIndices))
            {
                return Differs(out difference, $"contract {i}");
            }
        }
        if (a.Animations.Length != b.Animations.Length) return Differs(out difference, "animation count");
        for (int i = 0; i < a.Animations.Length; i++)
        {
            BgfAnimation x = a.Animations[i], y = b.Animations[i];
            if (x.ElementOrdinal != y.ElementOrdinal || x.AttributeId != y.AttributeId || x.ActiveOnLoad != y.ActiveOnLoad ||
                x.Dynamic != y.Dynamic || x.Keys.Length != y.Keys.Length)
            {
                return Differs(out difference, $"animation {i} record");
            }
            for (int k = 0; k < x.Keys.Length; k++)
            {
                if (!SameKey(x.Keys[k], y.Keys[k])) return Differs(out difference, $"animation {i} key {k}");
            }
        }
        // A null raw buffer and an empty one compare as equal.
        if (!(a.AnimationRaw ?? Array.Empty<byte>()).AsSpan().SequenceEqual(b.AnimationRaw ?? Array.Empty<byte>()))
        {
            return Differs(out difference, "undecoded animation bytes");
        }
        if (!a.LogicSection.AsSpan().SequenceEqual(b.LogicSection)) return Differs(out difference, "logic section");
        if (!a.ParamsSection.AsSpan().SequenceEqual(b.ParamsSection)) return Differs(out difference, "params section");
        if (a.Slides.Length != b.Slides.Length) return Differs(out difference, "slide count");
        for (int i = 0; i < a.Slides.Length; i++)
        {
            BgfSlide x = a.Slides[i], y = b.Slides[i];
            if (!string.Equals(x.Name, y.Name, StringComparison.Ordinal) || x.OwnerElement != y.OwnerElement ||
                x.Flags != y.Flags || x.StartTime != y.StartTime || x.EndTime != y.EndTime || x.Entries.Length != y.Entries.Length)
            {
                return Differs(out difference, $"slide {i} '{x.Name}' record");
            }
            for (int e = 0; e < x.Entries.Length; e++)
            {
                BgfSlideEntry p = x.Entries[e], q = y.Entries[e];
                if (p.ElementOrdinal != q.ElementOrdinal || p.Active != q.Active ||
                    !SameAttributes(p.Commands ?? Array.Empty<BgfAttribute>(), q.Commands ?? Array.Empty<BgfAttribute>()) ||
                    !(p.AnimationEvents ?? Array.Empty<BgfAnimationEvent>()).AsSpan().SequenceEqual(q.AnimationEvents ?? Array.Empty<BgfAnimationEvent>()))
                {
                    return Differs(out difference, $"slide {i} '{x.Name}' entry {e}");
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Lets each check set the message and return false in a single expression.
    /// </summary>
    private static bool Differs(out string difference, string what)
    {
        difference = what;
        return false;
    }

    /// <summary>
    /// Compares the fixed-header bytes outside the endian flag, the marker and
    /// the three decoded fields.
    /// </summary>
    private static bool SameReservedHeader(byte[] a, byte[] b)
    {
        // The ranges are half-open, covering bytes 1 to 5, 18 to 21 and 26 to 31. A byte missing
        // from a short header compares as 0, matching the zero padding that Emit applies.
        foreach ((int from, int to) in new[] { (1, 6), (18, 22), (26, 32) })
        {
            for (int i = from; i < to; i++)
            {
                byte x = i < a.Length ? a[i] : (byte)0, y = i < b.Length ? b[i] : (byte)0;
                if (x != y) return false;
            }
        }
        return true;
    }

    private static bool SameAttributes(BgfAttribute[] a, BgfAttribute[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
        {
            // Attributes are compared by the same two words that Writer.Attribute emits.
            if (a[i].Packed != b[i].Packed || a[i].RawValue != b[i].RawValue) return false;
        }
        return true;
    }

    /// <summary>Bit-exact, so NaN keys round-trip too.</summary>
    private static bool SameKey(BgfAnimationKey a, BgfAnimationKey b) =>
        Bits(a.Time) == Bits(b.Time) && Bits(a.Value) == Bits(b.Value) &&
        Bits(a.C1Time) == Bits(b.C1Time) && Bits(a.C1Value) == Bits(b.C1Value) &&
        Bits(a.C2Time) == Bits(b.C2Time) && Bits(a.C2Value) == Bits(b.C2Value);

    /// <summary>
    /// Comparing raw bits also separates -0 from +0, which float equality treats as equal.
    /// </summary>
    private static uint Bits(float f) => BitConverter.SingleToUInt32Bits(f);

    /// <summary>
    /// Used both to patch the header in Emit and inside Writer, so both follow the same byte-order
    /// flag.
    /// </summary>
    private static void PutU32(byte[] d, int at, uint v, bool be)
    {
        if (be) BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(at, 4), v);
        else BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(at, 4), v);
    }

    private static void PutU16(byte[] d, int at, ushort v, bool be)
    {
        if (be) BinaryPrimitives.WriteUInt16BigEndian(d.AsSpan(at, 2), v);
        else BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(at, 2), v);
    }

    /// <summary>Fixed-width field writer in the file's byte order.</summary>
    private sealed class Writer
    {
        private readonly bool _be;
        private readonly MemoryStream _out = new();
        /// <summary>
        /// Reused for every field; each value is written to the stream before the buffer is filled
        /// again.
        /// </summary>
        private readonly byte[] _scratch = new byte[4];

        public Writer(bool bigEndian) => _be = bigEndian;

        public void U8(byte v) => _out.WriteByte(v);

        public void U16(ushort v)
        {
            PutU16(_scratch, 0, v, _be);
            _out.Write(_scratch, 0, 2);
        }

        public void U32(uint v)
        {
            PutU32(_scratch, 0, v, _be);
            _out.Write(_scratch, 0, 4);
        }

        public void F32(float v) => U32(BitConverter.SingleToUInt32Bits(v));

        /// <summary>
        /// Clamped at 0 and rounded with Math.Round's default to-even rule, so -1.5 becomes 0, 7.49
        /// becomes 7 and 2.5 becomes 2.
        /// </summary>
        public void Time(float t) => U32((uint)Math.Round(Math.Clamp(t, 0f, 4294967296f)));

        public void Bytes(byte[] bytes) => _out.Write(bytes, 0, bytes.Length);

        public void Attribute(BgfAttribute a)
        {
            U32(a.Packed);
            U32(a.RawValue);
        }

        /// <summary>A section is its 32-bit length followed by its body.</summary>
        public void Section(Action<Writer> body)
        {
            // The body goes to a separate writer first because its length has to be written ahead
            // of it; a nested section follows the same pattern.
            var inner = new Writer(_be);
            body(inner);
            byte[] bytes = inner.ToArray();
            U32((uint)bytes.Length);
            Bytes(bytes);
        }

        public byte[] ToArray() => _out.ToArray();
    }
}
