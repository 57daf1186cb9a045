using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Peldelix.Ui
{
    /// <summary>
    /// Write a .fac document back out: a record read from text is written as its lines, a record built in
    /// memory from its fields, with TEXT values percent-encoded. The result is checked by reading it back.
    /// </summary>
    public static class Engine_FacWriter
    {
        /// <summary>
        /// Write the document, refusing rather than writing a wrong file: the text is checked to be ASCII,
        /// and read back to confirm it says what its records say.
        /// </summary>
        public static byte[] Write(Engine_FacDocument doc)
        {
            // Write throws InvalidDataException where TryWrite would return false.
            if (!TryWrite(doc, out byte[] bytes, out string error))
                throw new InvalidDataException("fac write: " + error);
            return bytes;
        }

        public static bool TryWrite(Engine_FacDocument doc, out byte[] bytes, out string error)
        {
            string text = Emit(doc);
            bytes = Encoding.ASCII.GetBytes(text);
            // GetBytes writes '?' for any character above 127, so the bytes are decoded and
            // compared with the text to refuse such a file instead of writing the '?'.
            if (Encoding.ASCII.GetString(bytes) != text)
            {
                error = "a record carries a non-ASCII character the file cannot hold";
                // On failure bytes is empty, never a partial file.
                bytes = Array.Empty<byte>();
                return false;
            }

            // Reading the text back is the check that the written file is the document it writes.
            var reread = Engine_FacDocument.Parse(text);
            if (!Same(doc, reread, out string difference))
            {
                error = "the written text parses to a different document: " + difference;
                bytes = Array.Empty<byte>();
                return false;
            }

            error = string.Empty;
            return true;
        }

        // ----- the text -----

        public static string Emit(Engine_FacDocument doc)
        {
            var sb = new StringBuilder();
            string le = doc.LineEnding;
            for (int i = 0; i < doc.Records.Count; i++)
            {
                FacRecord rec = doc.Records[i];
                // A record with raw lines is written from them even if its typed fields were
                // changed. Such a change then fails the read-back check, because the reread holds
                // the old values.
                string[] lines = rec.Lines ?? Format(rec);
                bool last = i == doc.Records.Count - 1;
                for (int l = 0; l < lines.Length; l++)
                {
                    sb.Append(lines[l]);
                    // Every line gets an ending except the last line of an unclosed final record
                    // in a file that had no final line ending. "A" alone writes back as "A", and
                    // "A\n" as "A\n".
                    if (!last || l < lines.Length - 1 || rec.Closed || doc.EndsWithNewline) sb.Append(le);
                }

                // The blank line that closes the record.
                if (rec.Closed) sb.Append(le);
            }
            return sb.ToString();
        }

        /// <summary>A record held in the fields rather than its lines, written back in the format the reader reads.</summary>
        public static string[] Format(FacRecord record)
        {
            FacUvRecord uv = record.Uv;
            if (uv != null)
            {
                // Fields run in the order AddRecord reads them. Missing Extra entries write "0", a
                // zero VertexLane3 writes "0.0", and the colour gains a fourth value, 1, which the
                // reader skips.
                return new[]
                {
                    "UV", uv.StableId.ToString(CultureInfo.InvariantCulture),
                    uv.Extra.Length > 0 ? uv.Extra[0] : "0",
                    uv.Extra.Length > 1 ? uv.Extra[1] : "0",
                    uv.Extra.Length > 2 ? uv.Extra[2] : "0",
                    uv.TextureHash.ToString(CultureInfo.InvariantCulture),
                    F(uv.Du), F(uv.Dv), F(uv.U0), F(uv.V0),
                    uv.DetailMapMode.ToString(CultureInfo.InvariantCulture),
                    uv.SecondaryTexture.ToString(CultureInfo.InvariantCulture),
                    uv.Field12,
                    uv.VertexLane3 == 0 ? "0.0" : F(uv.VertexLane3),
                    $"{F(uv.R)} {F(uv.G)} {F(uv.B)} 1",
                };
            }
            FacTextRecord text = record.Text;
            if (text != null)
            {
                return new[]
                {
                    "TEXT", text.StableId.ToString(CultureInfo.InvariantCulture),
                    text.Text.Length == 0 ? "-" : PercentEncode(text.Text),
                    text.WrapMode.ToString(CultureInfo.InvariantCulture),
                    text.Size.ToString(CultureInfo.InvariantCulture),
                    F(text.BoxWidth), F(text.BoxHeight),
                    text.HorzAlign.ToString(CultureInfo.InvariantCulture),
                    text.VertAlign.ToString(CultureInfo.InvariantCulture),
                    text.Style.ToString(CultureInfo.InvariantCulture),
                    $"{F(text.R)} {F(text.G)} {F(text.B)} 1",
                };
            }
            FacLightRecord light = record.Light;
            if (light != null)
            {
                return new[] { "LIGHT", light.StableId.ToString(CultureInfo.InvariantCulture), D(light.R), D(light.G), D(light.B) };
            }
            // A record with neither a typed form nor lines writes no lines.
            return Array.Empty<string>();
        }

        /// <summary>
        /// .NET writes the shortest string that parses back to the same float, which lets the
        /// read-back compare bit patterns. 0.1f writes "0.1".
        /// </summary>
        private static string F(float v) => v.ToString(CultureInfo.InvariantCulture);

        // A light's channel always carries a decimal point or an exponent.
        private static string D(float v)
        {
            string s = F(v);
            // 2 writes "2.0", while "0.5" and "1E+20" are left as they are.
            return s.Contains('.') || s.Contains('E') ? s : s + ".0";
        }

        /// <summary>
        /// The encoding PercentDecode reverses: every UTF-8 byte outside 32..126, and % ' " themselves, is
        /// written as % and two hex digits.
        /// </summary>
        public static string PercentEncode(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                // % is always encoded, so PercentDecode never meets a stray %. A newline becomes
                // %0A and cannot split the record's lines. "é" is the bytes C3 A9 and writes as
                // "%C3%A9".
                if (b < 32 || b > 126 || b == '%' || b == '\'' || b == '"')
                    sb.Append('%').Append(b.ToString("X2"));
                else
                    sb.Append((char)b);
            }
            return sb.ToString();
        }

        // ----- the check -----

        /// <summary>True if two documents hold the same records, compared the way the format expresses them.</summary>
        public static bool Same(Engine_FacDocument a, Engine_FacDocument b, out string difference)
        {
            difference = string.Empty;
            // Counts are checked first so the loop below can index both lists.
            if (a.Records.Count != b.Records.Count) return Differs(out difference, $"record count {a.Records.Count} vs {b.Records.Count}");
            // With no records the line ending leaves no mark in the text, so it is only compared
            // when records exist.
            if (a.Records.Count > 0 && a.LineEnding != b.LineEnding) return Differs(out difference, "line ending");
            // A closed last record ends with its blank line either way, so the final line ending
            // only matters when the last record is unclosed.
            if (a.Records.Count > 0 && !a.Records[a.Records.Count - 1].Closed && a.EndsWithNewline != b.EndsWithNewline)
                return Differs(out difference, "final line ending");

            for (int i = 0; i < a.Records.Count; i++)
            {
                FacRecord ra = a.Records[i], rb = b.Records[i];
                if (ra.Closed != rb.Closed) return Differs(out difference, $"record {i} closing");
                // A record read from the file is written the way it was read; a record built in memory is not.
                if (ra.Lines != null && rb.Lines != null && !ra.Lines.AsSpan().SequenceEqual(rb.Lines, StringComparer.Ordinal))
                    return Differs(out difference, $"record {i} lines");
                if ((ra.Uv == null) != (rb.Uv == null) || (ra.Text == null) != (rb.Text == null) || (ra.Light == null) != (rb.Light == null))
                    return Differs(out difference, $"record {i} kind");

                if (ra.Uv is FacUvRecord ua && rb.Uv is FacUvRecord ub && !SameUv(ua, ub)) return Differs(out difference, $"record {i} UV {ua.StableId}");
                if (ra.Text is FacTextRecord ta && rb.Text is FacTextRecord tb && !SameText(ta, tb)) return Differs(out difference, $"record {i} TEXT {ta.StableId}");
                if (ra.Light is FacLightRecord la && rb.Light is FacLightRecord lb
                    && (la.StableId != lb.StableId || Bits(la.R) != Bits(lb.R) || Bits(la.G) != Bits(lb.G) || Bits(la.B) != Bits(lb.B)))
                    return Differs(out difference, $"record {i} LIGHT {la.StableId}");
            }
            return true;
        }

        private static bool SameUv(FacUvRecord p, FacUvRecord q)
            => p.StableId == q.StableId
               && p.Extra.AsSpan().SequenceEqual(q.Extra, StringComparer.Ordinal)
               && p.TextureHash == q.TextureHash
               && Bits(p.Du) == Bits(q.Du) && Bits(p.Dv) == Bits(q.Dv) && Bits(p.U0) == Bits(q.U0) && Bits(p.V0) == Bits(q.V0)
               && p.DetailMapMode == q.DetailMapMode && p.SecondaryTexture == q.SecondaryTexture
               && string.Equals(p.Field12, q.Field12, StringComparison.Ordinal) && Bits(p.VertexLane3) == Bits(q.VertexLane3)
               && Bits(p.R) == Bits(q.R) && Bits(p.G) == Bits(q.G) && Bits(p.B) == Bits(q.B);

        private static bool SameText(FacTextRecord s, FacTextRecord t)
            => s.StableId == t.StableId
               && string.Equals(s.Text, t.Text, StringComparison.Ordinal)
               && s.WrapMode == t.WrapMode && s.Size == t.Size
               && Bits(s.BoxWidth) == Bits(t.BoxWidth) && Bits(s.BoxHeight) == Bits(t.BoxHeight)
               && s.HorzAlign == t.HorzAlign && s.VertAlign == t.VertAlign && s.Style == t.Style
               && Bits(s.R) == Bits(t.R) && Bits(s.G) == Bits(t.G) && Bits(s.B) == Bits(t.B);

        /// <summary>
        /// Floats compare by bit pattern, so 0 and -0 differ, while a NaN matches a NaN with the
        /// same bits.
        /// </summary>
        private static uint Bits(float f) => BitConverter.SingleToUInt32Bits(f);

        /// <summary>
        /// This always returns false, so a check can return its result directly.
        /// </summary>
        private static bool Differs(out string difference, string what) { difference = what; return false; }
    }
}
