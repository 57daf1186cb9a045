/*
 * Parses an XDBF blob and serves its achievements, default language, per-language strings and
 * images. TryParse checks the header, reads the entry table and finds where section content
 * starts. The constructor then reads the default language and the achievement list at once. String
 * tables are decoded only when first asked for, and cached by language. Every section lookup goes
 * through Find, and Fits bounds-checks the section before any bytes are read.
 */
using System.Collections.Generic;
using System.Text;

namespace Peldelix.Achievements;

/// <summary>
/// Read-only cursor over a raw XDBF blob. Its XSTC section carries the title's default display
/// language; its XACH section lists the title's achievements (gamerscore, flags and string ids);
/// XSTR sections hold the display strings per language and image sections hold the icons.
/// All values are read big-endian.
/// </summary>
public sealed class Engine_XdbfDatabase
{
    private const uint MagicXdbf = 0x58444246u;  // "XDBF"
    private const uint MagicXstc = 0x58535443u;  // "XSTC"
    private const uint MagicXstr = 0x58535452u;  // "XSTR"
    private const uint MagicXach = 0x58414348u;  // "XACH"
    private const ushort SectionMetadata = 0x0001;
    private const ushort SectionImage = 0x0002;
    private const ushort SectionStringTable = 0x0003;
    private const ulong IdXstc = 0x58535443UL;
    private const ulong IdXach = 0x58414348UL;

    /// <summary>Fallback language when no usable XSTC section is present.</summary>
    public const uint LanguageEnglish = 1;

    private readonly byte[] _bytes;
    private readonly int _content;
    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Cache of decoded string tables by language. A language with no table caches an empty
    /// dictionary, so its section is not scanned again.
    /// </summary>
    private readonly Dictionary<uint, Dictionary<ushort, string>> _strings = new();

    public IReadOnlyList<Achievement> Achievements { get; }
    public uint DefaultLanguage { get; }

    private Engine_XdbfDatabase(byte[] bytes, int content, List<Entry> entries)
    {
        _bytes = bytes;
        _content = content;
        _entries = entries;
        // These calls rely on _bytes, _content and _entries, so the assignments above must come
        // first.
        DefaultLanguage = ReadDefaultLanguage();
        Achievements = ReadAchievements();
    }

    public static Engine_XdbfDatabase TryParse(byte[] bytes)
    {
        // Returns null for a null blob, one shorter than the 24-byte header, or one with the wrong
        // magic.
        if (bytes is not { Length: >= 24 } || U32(bytes, 0) != MagicXdbf) return null;
        uint total = U32(bytes, 8), used = U32(bytes, 12), freeCount = U32(bytes, 16);
        long position = 24;
        // Content starts after the 18-byte entries and the 8-byte free records. For example, total
        // 10 and freeCount 2 give 24 + 180 + 16 = 220.
        long content = position + 18L * total + 8L * freeCount;
        // With used no greater than total and content within the blob, every entry read below
        // stays in bounds.
        if (content > bytes.Length || used > total) return null;
        List<Entry> entries = new((int)used);
        for (uint i = 0; i < used; i++)
        {
            int at = (int)(position + 18L * i);
            // Entry layout: section at +0, id at +2, offset at +10 and size at +14. The offset is
            // relative to the content start.
            entries.Add(new Entry(U16(bytes, at), U64(bytes, at + 2), U32(bytes, at + 10), U32(bytes, at + 14)));
        }
        return new Engine_XdbfDatabase(bytes, (int)content, entries);
    }

    /// <summary>A title's display string by XSTR-style id, or the empty string when missing.</summary>
    public string String(uint language, ushort id)
    {
        if (!_strings.TryGetValue(language, out Dictionary<ushort, string> table))
        {
            table = ReadStringTable(language);
            _strings[language] = table;
        }
        return table.TryGetValue(id, out string value) ? value : string.Empty;
    }

    /// <summary>Whether the database holds a string table (XSTR section) for the language.</summary>
    public bool HasLanguage(uint language) => Find(SectionStringTable, language) is { } entry && Fits(entry);

    /// <summary>A title's image section by id, or null when missing.</summary>
    public byte[] Image(uint imageId)
    {
        Entry? entry = Find(SectionImage, imageId);
        if (entry is not { } resolved || !Fits(resolved)) return null;
        byte[] bytes = new byte[(int)resolved.Size];
        System.Array.Copy(_bytes, _content + (int)resolved.Offset, bytes, 0, (int)resolved.Size);
        return bytes;
    }

    private uint ReadDefaultLanguage()
    {
        Entry? entry = Find(SectionMetadata, IdXstc);
        // The language is read at +12, so a section under 16 bytes falls back to English.
        if (entry is not { } resolved || !Fits(resolved) || resolved.Size < 16) return LanguageEnglish;
        int at = _content + (int)resolved.Offset;
        return U32(_bytes, at) == MagicXstc ? U32(_bytes, at + 12) : LanguageEnglish;
    }

    private List<Achievement> ReadAchievements()
    {
        List<Achievement> output = new();
        Entry? entry = Find(SectionMetadata, IdXach);
        if (entry is not { } resolved || !Fits(resolved) || resolved.Size < 14) return output;
        int at = _content + (int)resolved.Offset;
        if (U32(_bytes, at) != MagicXach) return output;
        // The count sits at +12, and 36-byte records start after the 14-byte header.
        int count = U16(_bytes, at + 12);
        int cursor = at + 14, end = at + (int)resolved.Size;
        // Stops at the declared count or when a whole record no longer fits. For example, an
        // 86-byte section holds at most two records (14 + 2 × 36).
        for (int i = 0; i < count && cursor + 36 <= end; i++, cursor += 36)
        {
            // Id, gamerscore and the three string ids are read as 16-bit values. Image id and
            // flags are read as 32-bit values.
            output.Add(new Achievement(U16(_bytes, cursor), U32(_bytes, cursor + 8), U16(_bytes, cursor + 12),
                U32(_bytes, cursor + 16), U16(_bytes, cursor + 2), U16(_bytes, cursor + 4), U16(_bytes, cursor + 6)));
        }
        return output;
    }

    private Dictionary<ushort, string> ReadStringTable(uint language)
    {
        Dictionary<ushort, string> output = new();
        Entry? entry = Find(SectionStringTable, language);
        if (entry is not { } resolved || !Fits(resolved) || resolved.Size < 14) return output;
        int at = _content + (int)resolved.Offset;
        if (U32(_bytes, at) != MagicXstr) return output;
        int count = U16(_bytes, at + 12);
        int cursor = at + 14, end = at + (int)resolved.Size;
        // Each string is a 2-byte id and a 2-byte length, followed by that many UTF-8 bytes.
        for (int i = 0; i < count && cursor + 4 <= end; i++)
        {
            ushort id = U16(_bytes, cursor);
            int byteLength = U16(_bytes, cursor + 2);
            cursor += 4;
            // A string running past the section end stops parsing. Strings already decoded are
            // kept.
            if (cursor + byteLength > end) break;
            // A repeated id overwrites the earlier string.
            output[id] = Encoding.UTF8.GetString(_bytes, cursor, byteLength);
            cursor += byteLength;
        }
        return output;
    }

    private Entry? Find(ushort section, ulong id)
    {
        foreach (Entry current in _entries)
        {
            // A linear scan in which the first matching entry wins. If nothing matches, the result
            // is null.
            if (current.Section == section && current.Id == id) return current;
        }
        return default;
    }

    /// <summary>
    /// Summed as long, so a large offset plus size cannot wrap past the check.
    /// </summary>
    private bool Fits(Entry entry) => _content + (long)entry.Offset + entry.Size <= _bytes.Length;

    /// <summary>
    /// The readers are big-endian and do no bounds checks of their own.
    /// </summary>
    private static ushort U16(byte[] b, int at) => (ushort)((b[at] << 8) | b[at + 1]);
    private static uint U32(byte[] b, int at) => ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];
    private static ulong U64(byte[] b, int at) => ((ulong)U32(b, at) << 32) | U32(b, at + 4);

    /// <summary>
    /// One title achievement from XACH: its id, image id, gamerscore, flags and the string ids
    /// rendered through <see cref="Engine_XdbfDatabase.String"/>.
    /// </summary>
    public readonly record struct Achievement(uint Id, uint ImageId, uint Gamerscore, uint Flags,
        ushort LabelId, ushort DescriptionId, ushort UnachievedId);

    private readonly record struct Entry(ushort Section, ulong Id, uint Offset, uint Size);
}
