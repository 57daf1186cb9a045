using System;

namespace Peldelix.Gdb
{
    /// <summary>A field as a database holds it: its hash, its declared type, and the raw 4-byte value.</summary>
    public readonly struct GdbField
    {
        public GdbField(uint hash, GdbFieldType type, uint raw, string name, string text)
        {
            Hash = hash;
            Type = type;
            Raw = raw;
            Name = name;
            Text = text;
        }

        public uint Hash { get; }
        public GdbFieldType Type { get; }
        public uint Raw { get; }
        public string Name { get; }

        /// <summary>The text behind a string field or a resource path, when the database records it.</summary>
        public string Text { get; }

        /// <summary>
        /// Raw's bits are reinterpreted, not converted, so Raw 0x3F800000 reads as 1.0.
        /// </summary>
        public float AsFloat => BitConverter.Int32BitsToSingle(unchecked((int)Raw));
        public bool AsBool => Raw != 0;
        public bool IsReference => Type == GdbFieldType.Reference || Type == GdbFieldType.ResourceReference;

        /// <summary>The value rendered for a reader, with floats kept short.</summary>
        public string Describe()
        {
            switch (Type)
            {
                case GdbFieldType.Bool: return AsBool ? "true" : "false";
                // Raw is shown unsigned, so a stored -1 reads 4294967295 here, while
                // GdbCsvOverlay.Format writes -1.
                case GdbFieldType.Int: return Raw.ToString();
                case GdbFieldType.Float: return AsFloat.ToString("0.######");
                case GdbFieldType.String: return Text.Length > 0 ? "\"" + Text + "\"" : $"<string 0x{Raw:X8}>";
                case GdbFieldType.Enum: return Text.Length > 0 ? Text : Raw.ToString();
                default:
                    // Both reference kinds show an arrow, plus their recorded text when there is
                    // any; other types show the raw hex.
                    return IsReference ? (Text.Length > 0 ? $"→ {Text} (0x{Raw:X8})" : $"→ 0x{Raw:X8}") : $"0x{Raw:X8}";
            }
        }
    }
}
