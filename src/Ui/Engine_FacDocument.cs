using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Peldelix.Ui
{
    /// <summary>
    /// A .fac text document. A record is a run of non-blank lines: the first line is its keyword and each
    /// following line one field. A blank line closes the record. The reader keeps the file's line ending and
    /// final line ending, and every record's raw lines, so a document read in writes out byte for byte.
    ///
    /// A TEXT value is stored percent-decoded.
    /// </summary>
    public sealed class Engine_FacDocument
    {
        /// <summary>
        /// Counts include the keyword line, so a UV record needs the keyword plus 14 fields, read
        /// from indices 1 to 14.
        /// </summary>
        private const int UvFieldCount = 15;
        private const int TextFieldCount = 11;
        private const int LightFieldCount = 5;

        public readonly List<FacUvRecord> Uv = new List<FacUvRecord>();
        public readonly List<FacTextRecord> Text = new List<FacTextRecord>();
        public readonly List<FacLightRecord> Lights = new List<FacLightRecord>();
        /// <summary>The records in file order, and the order the file writes them back.</summary>
        public readonly List<FacRecord> Records = new List<FacRecord>();

        /// <summary>The file's own line ending, so a written document is byte for byte what was read.</summary>
        public string LineEnding = "\r\n";
        public bool EndsWithNewline = true;

        public static Engine_FacDocument Load(string path) => Parse(File.ReadAllBytes(path));
        /// <summary>
        /// Encoding.ASCII reads any byte above 127 as '?'.
        /// </summary>
        public static Engine_FacDocument Parse(byte[] data) => Parse(Encoding.ASCII.GetString(data));

        public static Engine_FacDocument Parse(string text)
        {
            var doc = new Engine_FacDocument
            {
                LineEnding = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : (text.Contains('\r') ? "\r" : "\n"),
            };
            // CRLF pairs are folded before lone CRs. The other order would turn each CRLF into two
            // breaks, and the empty line between them would close a record.
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = new List<string>(normalized.Split('\n'));
            doc.EndsWithNewline = normalized.EndsWith('\n');
            // Split leaves an empty last piece after a final line ending. Dropping it keeps that
            // ending from reading as a blank line that closes the last record.
            if (doc.EndsWithNewline) lines.RemoveAt(lines.Count - 1);

            // A blank line closes the record gathered so far.
            var current = new List<string>();
            foreach (string line in lines)
            {
                // Each blank line adds a record, so two blank lines in a row add a record with no
                // lines, which writes back as that one blank line.
                if (line.Length == 0)
                {
                    doc.AddRecord(current);
                    current = new List<string>();
                }
                else
                {
                    current.Add(line);
                }
            }

            // A trailing record with no blank line after it is kept unclosed, so it writes back without one.
            if (current.Count > 0) doc.AddRecord(current, closed: false);

            return doc;
        }

        /// <summary>
        /// Add a record from its raw lines. A UV, TEXT or LIGHT record with enough fields is also read into
        /// its typed form.
        /// </summary>
        public FacRecord AddRecord(List<string> f, bool closed = true)
        {
            // The lines are copied, so later changes to the caller's list do not reach the record.
            var rec = new FacRecord { Lines = f.ToArray(), Closed = closed };
            Records.Add(rec);
            // A record with no lines has no keyword to read.
            if (f.Count == 0) return rec;
            // Keywords match case-sensitively. Another keyword, or too few lines, leaves only the
            // raw lines. Lines past the counted fields stay in Lines but are not read.
            switch (f[0])
            {
                case "UV" when f.Count >= UvFieldCount:
                    // Field 5 parses as a long and is cast to uint, so "4294967295" fits where an
                    // int parse would give 0.
                    rec.Uv = new FacUvRecord
                    {
                        StableId = Int(f[1]),
                        Extra = new[] { f[2], f[3], f[4] },
                        TextureHash = (uint)Int64(f[5]),
                        Du = Float(f[6]), Dv = Float(f[7]), U0 = Float(f[8]), V0 = Float(f[9]),
                        DetailMapMode = Int(f[10]),
                        SecondaryTexture = Int(f[11]),
                        Field12 = f[12],
                        VertexLane3 = Float(f[13]),
                        R = Rgb(f[14], 0), G = Rgb(f[14], 1), B = Rgb(f[14], 2),
                    };
                    // The typed lists share their objects with Records. For a record read from
                    // text, Emit writes Lines, so changing these fields does not change the
                    // written text.
                    Uv.Add(rec.Uv);
                    break;
                case "TEXT" when f.Count >= TextFieldCount:
                    rec.Text = new FacTextRecord
                    {
                        StableId = Int(f[1]),
                        Text = PercentDecode(f[2]),
                        WrapMode = Int(f[3]),
                        Size = Int(f[4]),
                        BoxWidth = Float(f[5]), BoxHeight = Float(f[6]),
                        HorzAlign = Int(f[7]), VertAlign = Int(f[8]), Style = Int(f[9]),
                        R = Rgb(f[10], 0), G = Rgb(f[10], 1), B = Rgb(f[10], 2),
                    };
                    Text.Add(rec.Text);
                    break;
                // 'LIGHT', id, then the red, green and blue channels.
                case "LIGHT" when f.Count >= LightFieldCount:
                    rec.Light = new FacLightRecord { StableId = Int(f[1]), R = Float(f[2]), G = Float(f[3]), B = Float(f[4]) };
                    Lights.Add(rec.Light);
                    break;
            }
            return rec;
        }

        /// <summary>Add a record built in memory, to be written as its fields say.</summary>
        public FacRecord Add(FacUvRecord uv)
        {
            var rec = new FacRecord { Uv = uv };
            Records.Add(rec); Uv.Add(uv);
            return rec;
        }

        public FacRecord Add(FacTextRecord text)
        {
            var rec = new FacRecord { Text = text };
            Records.Add(rec); Text.Add(text);
            return rec;
        }

        public FacRecord Add(FacLightRecord light)
        {
            var rec = new FacRecord { Light = light };
            Records.Add(rec); Lights.Add(light);
            return rec;
        }

        /// <summary>
        /// The percent decoding applied to a TEXT value: % and two hex digits make a byte, and a % that does
        /// not begin two hex digits keeps itself. The bytes are read as UTF-8.
        /// </summary>
        public static string PercentDecode(string s)
        {
            if (s.IndexOf('%') < 0) return s;
            var bytes = new List<byte>(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A % needs two more characters after it: "%41" gives 'A', while "%4" at the end
                // keeps its '%'.
                if (s[i] == '%' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                {
                    bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else bytes.Add((byte)s[i]);
            }
            // Bytes that are not valid UTF-8 decode to U+FFFD, so "%FF" alone becomes that
            // character.
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Empty, malformed or out-of-range numbers read as 0 rather than failing the record.
        /// </summary>
        private static int Int(string s) => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
        private static long Int64(string s) => long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0;
        private static float Float(string s) => float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0;

        /// <summary>The red, green or blue of a record's space-separated colour field; a missing one is 0.</summary>
        private static float Rgb(string s, int index)
        {
            // A run of spaces counts as one separator. "0.5 1 0.25 1" gives R 0.5, G 1 and B 0.25,
            // and the fourth value is not read.
            string[] p = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return index < p.Length ? Float(p[index]) : 0;
        }
    }

}
