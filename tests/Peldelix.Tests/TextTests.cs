/*
 * Builds babel.dat and book.babel files byte by byte and checks how Engine_BabelDatabase,
 * BabelOverlay and TextBank read them, and how Engine_GameCulture picks and decodes a culture
 * list. Every number is written big-endian through U32, every string as a unit count then
 * big-endian UTF-16, and packed blocks come from Zlib. The culture test changes static state, so
 * it resets before and after and unhooks its listener.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Peldelix.Core;
using Peldelix.Text;
using Xunit;

namespace Peldelix.Tests;

/// <summary>Text banks: the game's babel.dat through Engine_BabelDatabase and a mod overlay, and book.babel through TextBank.</summary>
public sealed class TextTests
{
    private static void U32(Stream to, uint value)
    {
        // stackalloc keeps the four-byte scratch word off the heap.
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(word, value);
        to.Write(word);
    }

    /// <summary>A count of UTF-16 code units, then the big-endian code units.</summary>
    private static byte[] Utf16(string text, bool terminated)
    {
        var stream = new MemoryStream();
        // A terminated string counts its trailing NUL, so "Farewell" writes a count of 9.
        var units = terminated ? text + "\0" : text;
        U32(stream, (uint)units.Length);
        stream.Write(Encoding.BigEndianUnicode.GetBytes(units));
        return stream.ToArray();
    }

    private static byte[] Zlib(byte[] raw)
    {
        var output = new MemoryStream();
        // The zlib stream must be disposed before ToArray so its last block is flushed; leaveOpen
        // keeps output usable after that.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(raw);
        return output.ToArray();
    }

    /// <summary>
    /// babel.dat: two strings in blocks 0 and 1, then the speech tail with one link, one text group and
    /// one speaker name.
    /// </summary>
    private static byte[] Babel(out uint greetingKey, out uint farewellKey)
    {
        // Keys are Engine_GameHash.Fnv1 of the tag names, which is how the database finds a string
        // by its tag.
        greetingKey = Engine_GameHash.Fnv1("TEXT_GREETING");
        farewellKey = Engine_GameHash.Fnv1("TEXT_FAREWELL");
        // SortedDictionary walks keys in ascending order, so block numbers follow key order and
        // the value loop below fills each block in step with its key.
        var strings = new SortedDictionary<uint, string> { [greetingKey] = "Hello, hero", [farewellKey] = "Farewell" };
        var stream = new MemoryStream();
        U32(stream, 0x5B010000);
        U32(stream, (uint)strings.Count);
        uint block = 0;
        foreach (var key in strings.Keys)
        {
            // Each directory entry is key, block number and a zero word.
            U32(stream, key);
            U32(stream, block++);
            U32(stream, 0);
        }
        U32(stream, (uint)strings.Count);
        block = 0;
        foreach (var text in strings.Values)
        {
            var raw = Utf16(text, terminated: true);
            var packed = Zlib(raw);
            // Each block record is its number, packed length, unpacked length, then the packed
            // bytes.
            U32(stream, block++);
            U32(stream, (uint)packed.Length);
            U32(stream, (uint)raw.Length);
            stream.Write(packed);
        }
        U32(stream, 0);           // skipped word
        U32(stream, 1);           // one speech link of 10 bytes
        stream.Write(new byte[10]);
        U32(stream, 1);           // one text group
        // The group is keyed by its hashed name and lists two member keys.
        U32(stream, Engine_GameHash.Fnv1("GROUP_TAVERN"));
        U32(stream, 2);
        U32(stream, greetingKey);
        U32(stream, farewellKey);
        U32(stream, 1);           // one speaker name
        // Speaker 77 maps to the terminated name "Barkeep".
        U32(stream, 77);
        stream.Write(Utf16("Barkeep", terminated: true));
        return stream.ToArray();
    }

    [Fact]
    public void Babel_database_finds_strings_by_tag_and_key_and_reads_the_speech_tail()
    {
        var database = Engine_BabelDatabase.Parse(Babel(out var greeting, out var farewell));

        Assert.Equal(2, database.Count);
        Assert.True(database.TryGetString("TEXT_GREETING", out var text));
        Assert.Equal("Hello, hero", text);
        // A key can also be given as "0x" and its eight hex digits.
        Assert.True(database.TryGetString($"0x{farewell:X8}", out text));
        Assert.Equal("Farewell", text);
        Assert.False(database.TryGetString("TEXT_MISSING", out _));
        // Members come back in the order the group lists them.
        Assert.Equal(new[] { greeting, farewell }, database.GroupMembers("GROUP_TAVERN"));
        Assert.Equal("Barkeep", database.SpeakerNames[77]);
    }

    [Fact]
    public void Babel_database_refuses_bytes_that_are_not_one_or_a_tail_with_bytes_over()
    {
        // 16 zero bytes are no database; the second case adds three bytes after a valid tail,
        // which Parse also refuses.
        Assert.Throws<InvalidDataException>(() => Engine_BabelDatabase.Parse(new byte[16]));
        Assert.Throws<InvalidDataException>(() => Engine_BabelDatabase.Parse([.. Babel(out _, out _), 1, 2, 3]));
    }

    [Fact]
    public void Overlay_rows_replace_and_add_text_and_keep_the_rest()
    {
        var errors = new List<string>();
        // The quoted field keeps its comma, and the header row yields no text row.
        var rows = BabelOverlay.ParseCsv("key,text\nTEXT_GREETING,\"Well met, stranger\"\nTEXT_NEW,Brand new\n", errors);

        var result = BabelOverlay.Apply(Babel(out _, out _), rows);

        Assert.Empty(errors);
        Assert.Empty(result.Errors);
        // Applied counts the replaced greeting and the added TEXT_NEW.
        Assert.Equal(2, result.Applied);
        var rebuilt = Engine_BabelDatabase.Parse(result.Bytes);
        Assert.True(rebuilt.TryGetString("TEXT_GREETING", out var text));
        Assert.Equal("Well met, stranger", text);
        Assert.True(rebuilt.TryGetString("TEXT_NEW", out text));
        Assert.Equal("Brand new", text);
        Assert.True(rebuilt.TryGetString("TEXT_FAREWELL", out text));
        Assert.Equal("Farewell", text);
        // The rebuilt file keeps the untouched string and the speech tail.
        Assert.Equal("Barkeep", rebuilt.SpeakerNames[77]);
    }

    /// <summary>book.babel: four skipped bytes, the tag directory, then deflated pages.</summary>
    private static byte[] Book(params (uint Tag, string Text)[] strings)
    {
        var page = new MemoryStream();
        var stream = new MemoryStream();
        U32(stream, 0);
        U32(stream, (uint)strings.Length);
        foreach (var (tag, text) in strings)
        {
            U32(stream, tag);
            U32(stream, 3);
            // Each tag points at its string's byte offset in the page, whose strings are
            // count-prefixed without a terminator.
            U32(stream, (uint)page.Length);
            page.Write(Utf16(text, terminated: false));
        }
        var packed = Zlib(page.ToArray());
        // One page follows: a count of 1, a word of 3, the packed and unpacked lengths, then the
        // packed bytes.
        U32(stream, 1);
        U32(stream, 3);
        U32(stream, (uint)packed.Length);
        U32(stream, (uint)page.Length);
        stream.Write(packed);
        return stream.ToArray();
    }

    [Fact]
    public void Text_bank_loads_the_first_language_that_parses_and_looks_up_tags()
    {
        var files = new Dictionary<string, byte[]>
        {
            ["language/en-uk/text/book.babel"] = Encoding.ASCII.GetBytes("not a bank"),
            ["data/language/fr-fr/text/book.babel"] = Book((0x100, "Bonjour"), (0x200, "Au revoir")),
        };

        // Loading asks for candidate paths and the lambda returns null for any it lacks; en-uk is
        // present but no bank, so fr-fr under data/ is used.
        var bank = TextBank.Load(path => files.TryGetValue(path, out var bytes) ? bytes : null);

        Assert.True(bank.Loaded);
        Assert.True(bank.TryLookup(0x200, out var text));
        Assert.Equal("Au revoir", text);
        Assert.False(bank.TryLookup(0x300, out _));
    }

    [Fact]
    public void Text_bank_keeps_no_tags_of_a_language_whose_page_is_corrupt()
    {
        var broken = Book((0x100, "Hello"));
        // The page's expected size, just after the tag directory and the page count.
        BinaryPrimitives.WriteUInt32BigEndian(broken.AsSpan(8 + 12 + 4 + 8), 1000);
        var files = new Dictionary<string, byte[]>
        {
            ["language/en-uk/text/book.babel"] = broken,
            ["data/language/fr-fr/text/book.babel"] = Book((0x200, "Au revoir"), (0x100, "Bonjour")),
        };

        var bank = TextBank.Load(path => files.TryGetValue(path, out var bytes) ? bytes : null);

        // The corrupt en-uk bank contributes nothing, so 0x100 resolves from fr-fr as Bonjour.
        Assert.True(bank.TryLookup(0x100, out var text));
        Assert.Equal("Bonjour", text);
    }

    [Fact]
    public void Text_bank_refuses_a_page_that_inflates_short()
    {
        var book = Book((1, "text"));
        // The page's expected size, just after the tag directory and the page count.
        BinaryPrimitives.WriteUInt32BigEndian(book.AsSpan(8 + 12 + 4 + 8), 1000);

        // FromBytes returns null rather than a bank with a short page.
        Assert.Null(TextBank.FromBytes(book));
    }

    [Fact]
    public void Culture_chosen_from_an_install_is_announced()
    {
        // A minimal install: one culture folder with a text folder, and a cultures.txt naming it.
        string game = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(game, "language", "de-de", "text"));
        File.WriteAllText(Path.Combine(game, "language", "cultures.txt"), "de-de,German\n");
        var heard = new List<string>();
        Action<string> listen = heard.Add;
        // Resetting first keeps earlier tests from deciding what this one hears.
        Engine_GameCulture.ResetForTests();
        Engine_GameCulture.Changed += listen;
        try
        {
            Engine_GameCulture.UseInstall(game);

            // Changed fires once, with the culture code.
            Assert.Equal(new[] { "de-de" }, heard);
        }
        finally
        {
            Engine_GameCulture.Changed -= listen;
            // Reset again so the chosen culture does not carry into other tests.
            Engine_GameCulture.ResetForTests();
            Directory.Delete(game, true);
        }
    }

    [Fact]
    public void Culture_list_saved_with_a_utf8_mark_keeps_its_first_culture()
    {
        var cultures = Engine_GameCulture.ParseCultures(
            Engine_GameCulture.DecodeCulturesText([0xEF, 0xBB, 0xBF, .. "de-de,German\n"u8]));

        Assert.True(cultures.ContainsKey("de-de"));
    }
}
