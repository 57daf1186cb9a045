using System.IO.Compression;
using System.Text;
using Peldelix.Core;

namespace Peldelix.Text;

/// <summary>
/// The game-data `.babel` text bank: localized strings read straight from the game's own files, keyed by
/// 32-bit tag.
/// </summary>
/// <remarks>
/// The bank holds a tag directory (tag, page, offset) followed by deflate-compressed pages, all values
/// big-endian. Strings are length-prefixed UTF-16BE.
/// </remarks>
public sealed class TextBank
{
    /// <summary>
    /// This is the fallback order after the culture's own search order. Languages already in that
    /// order are skipped, so none is tried twice.
    /// </summary>
    public static readonly string[] LanguageOrder =
    [
        "en-uk",
        "en-us", "en-gb", "en",
        "fr-fr", "de-de", "es-es", "it-it", "cs-cz", "hu-hu", "ko-kr", "pl-pl", "sk-sk", "zh-cht",
    ];

    private readonly Dictionary<uint, (uint Page, uint Offset)> _entries = [];
    private readonly Dictionary<uint, byte[]> _pages = [];

    public bool Loaded => _entries.Count != 0;

    public int TagCount => _entries.Count;

    /// <summary>
    /// Approximate bytes the bank holds: a fixed charge per tag record plus each inflated page in full.
    /// </summary>
    internal long HeldBytes
    {
        get
        {
            // 24 bytes per tag is a flat estimate, not a measured size.
            long bytes = _entries.Count * 24L;
            foreach (byte[] page in _pages.Values)
            {
                bytes += page.Length;
            }
            return bytes;
        }
    }

    /// <summary>Test seam: parse an already-decrypted bank from memory.</summary>
    public static TextBank? FromBytes(byte[] bytes)
    {
        TextBank bank = new();
        return bank.Parse(bytes) ? bank : null;
    }

    /// <summary>
    /// Loads the first bank that parses, trying the current culture's search order followed by the
    /// remaining languages of <see cref="LanguageOrder"/>, each both bare and under <c>data/</c>.
    /// Returns an empty bank when none parses.
    /// </summary>
    public static TextBank Load(Func<string, byte[]?> read)
    {
        TextBank bank = new();
        List<string> languages = [.. Engine_GameCulture.SearchOrder(Engine_GameCulture.Current)];
        foreach (string language in LanguageOrder)
        {
            if (!languages.Contains(language))
            {
                languages.Add(language);
            }
        }

        foreach (string language in languages)
        {
            string relative = "language/" + language + "/text/book.babel";
            // The bare path is tried before the data/ prefixed one for each language.
            byte[]? bytes = read(relative) ?? read("data/" + relative);
            TextBank attempt = new();
            if (bytes is not null && attempt.Parse(bytes))
            {
                return attempt;
            }
        }
        return bank;
    }

    /// <summary>
    /// Looks up a tag's text, returning false when the tag, its page or its string is missing or malformed.
    /// </summary>
    public bool TryLookup(uint tag, out string text)
    {
        text = string.Empty;
        if (!_entries.TryGetValue(tag, out (uint Page, uint Offset) entry)
            || !_pages.TryGetValue(entry.Page, out byte[]? page))
        {
            return false;
        }

        // Offsets are widened to long so that offset + 4 cannot wrap for offsets near
        // uint.MaxValue.
        long at = entry.Offset;
        if (at + 4 > page.Length)
        {
            return false;
        }

        // The cap keeps count * 2 within 16 MiB, so the int casts passed to GetString cannot
        // overflow.
        uint count = ReadU32(page, (int)at);
        // Anything longer than this is treated as a stale or wrong index.
        if (count > 0x800000 || at + 4 + count * 2 > page.Length)
        {
            return false;
        }

        // Trailing NUL characters are dropped. A string made only of NULs counts as missing.
        text = Encoding.BigEndianUnicode.GetString(page, (int)at + 4, (int)(count * 2)).TrimEnd('\0');
        return text.Length != 0;
    }

    private bool Parse(byte[] d)
    {
        // Twelve bytes is the minimum: four leading bytes that are skipped, the tag count and the
        // page count.
        if (d.Length < 12)
        {
            return false;
        }

        uint count = ReadU32(d, 4);
        long at = 8;
        // This one check covers the whole directory and the page count, so the loop reads below
        // need no bounds checks. For example, two tags need at least 8 + 24 + 4 = 36 bytes.
        if (count > 16 * 1024 * 1024 || at + count * 12L + 4 > d.Length)
        {
            return false;
        }

        for (uint k = 0; k < count; k++)
        {
            uint tag = ReadU32(d, (int)at);
            uint page = ReadU32(d, (int)at + 4);
            uint offset = ReadU32(d, (int)at + 8);

            // TryAdd: the first entry seen for a tag wins, so a repeated tag neither throws nor overrides.
            _entries.TryAdd(tag, (page, offset));
            at += 12;
        }

        uint pages = ReadU32(d, (int)at);
        at += 4;
        for (uint k = 0; k < pages; k++)
        {
            if (at + 12 > d.Length)
            {
                return false;
            }

            uint id = ReadU32(d, (int)at);
            uint size = ReadU32(d, (int)at + 4);
            uint expected = ReadU32(d, (int)at + 8);
            at += 12;
            // The cap on expected bounds the buffer Inflate allocates. The size check keeps the
            // (int)size cast within the array.
            if (at + size > d.Length || expected > 64 * 1024 * 1024)
            {
                return false;
            }

            byte[]? inflated = Inflate(d, (int)at, (int)size, (int)expected);
            if (inflated is null)
            {
                return false;
            }

            // A repeated page id replaces the earlier page.
            _pages[id] = inflated;
            at += size;
        }

        // A bank whose pages all inflate but which holds no tags still counts as a failed parse.
        return _entries.Count != 0;
    }

    private static byte[]? Inflate(byte[] src, int offset, int length, int expected)
    {
        // At least one byte must follow the two-byte zlib header.
        if (length < 3)
        {
            return null;
        }

        // Skips the two-byte zlib header; any decode failure yields null.
        try
        {
            using MemoryStream input = new(src, offset + 2, length - 2);
            using DeflateStream inflater = new(input, CompressionMode.Decompress);
            byte[] data = new byte[expected];
            int read = 0;
            while (read < expected)
            {
                int chunk = inflater.Read(data, read, expected - read);
                if (chunk <= 0)
                {
                    break;
                }
                read += chunk;
            }

            // Output shorter than expected rejects the page. Data past expected is never read.
            return read == expected ? data : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static uint ReadU32(byte[] d, int o)
    {
        // Values are big-endian, so bytes 01 02 03 04 read as 0x01020304.
        return (uint)((d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3]);
    }
}
