/*
 * Builds a small big-endian XDBF blob by hand, checks that Engine_XdbfDatabase.TryParse reads its
 * achievements, strings and image and rejects malformed input, then checks that
 * Engine_AchievementStore keeps unlocks through a save and load and sets a tampered file aside.
 * U16, U32 and Section append bytes to a shared list. Xdbf lays out the header, the entry table,
 * the free table and the section bodies in that order, and counts each entry's offset from the
 * start of the bodies.
 */
using System.Buffers.Binary;
using System.Text;
using Peldelix.Achievements;
using Xunit;

namespace Peldelix.Tests;

/// <summary>Achievements: the title's XDBF table read by Engine_XdbfDatabase, and unlocks kept by Engine_AchievementStore.</summary>
public sealed class AchievementsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh temporary folder, and the store tests write their files
    /// under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-achievements-").FullName;

    /// <summary>
    /// Removes the folder and everything saved into it, so no store file carries over to another
    /// test.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Returns a section body: the four-character magic, eight zero bytes where the version and
    /// size fields sit, then whatever the callback appends.
    /// </summary>
    private static byte[] Section(string magic, Action<List<byte>> body)
    {
        var bytes = new List<byte>(Encoding.ASCII.GetBytes(magic));
        bytes.AddRange(new byte[8]); // version, size
        body(bytes);
        return bytes.ToArray();
    }

    /// <summary>
    /// Appends the low 16 bits of value big-endian, high byte first: 0x1234 gives 0x12 then 0x34.
    /// The byte casts drop any higher bits.
    /// </summary>
    private static void U16(List<byte> to, int value) { to.Add((byte)(value >> 8)); to.Add((byte)value); }

    /// <summary>
    /// A 32-bit big-endian write made of two U16 calls: 0x10000 gives 00 01 00 00.
    /// </summary>
    private static void U32(List<byte> to, uint value) { U16(to, (int)(value >> 16)); U16(to, (int)(value & 0xFFFF)); }

    /// <summary>An XDBF blob: XSTC naming language 1, an XACH with two achievements, the language-1 XSTR and one image.</summary>
    private static byte[] Xdbf()
    {
        // The XSTC body is a single U32, the language the test expects back as DefaultLanguage.
        var xstc = Section("XSTC", b => U32(b, 1));
        var xach = Section("XACH", b =>
        {
            U16(b, 2);
            foreach (var (id, label, image, score) in new[] { (1, 10, 100u, 20), (2, 11, 101u, 50) })
            {
                // Each record is 36 bytes: id, label string id, two more string ids 100 and 200
                // above the label, image id, score, a zero half-word, 0x13 and 16 zero bytes. For
                // the second achievement that gives 2, 11, 111, 211, 101, 50, 0 and 0x13.
                U16(b, id); U16(b, label); U16(b, label + 100); U16(b, label + 200);
                U32(b, image); U16(b, score); U16(b, 0); U32(b, 0x13);
                b.AddRange(new byte[16]);
            }
        });
        var xstr = Section("XSTR", b =>
        {
            U16(b, 2);
            // Only string ids 10 and 11 exist, so the labels resolve and the ids 110, 111, 210 and
            // 211 find nothing.
            foreach (var (id, text) in new[] { (10, "First Blood"), (11, "Hero of Oakvale") })
            {
                var utf8 = Encoding.UTF8.GetBytes(text);
                // Each string is its id, its UTF-8 byte length and the bytes, with no terminator.
                U16(b, id); U16(b, utf8.Length); b.AddRange(utf8);
            }
        });
        var image = new byte[] { 0x89, 0x50, 0x4E, 0x47 };

        // The entry table points at these four sections: two of kind 1, the kind-3 string table
        // with id 1 for language 1, and a kind-2 image with id 100, which is the first
        // achievement's image. Id 101 has no image entry.
        var sections = new (ushort Kind, ulong Id, byte[] Bytes)[]
        {
            (1, 0x58535443, xstc), (1, 0x58414348, xach), (3, 1, xstr), (2, 100, image),
        };
        var blob = new List<byte>(Encoding.ASCII.GetBytes("XDBF"));
        // After the magic the header holds the version, the entry table's capacity and use (both
        // four) and the free table's capacity and use (both one). Entries are 18 bytes and the
        // free entry is 8, so the bodies start at 24 + 4 × 18 + 8 = 104.
        U32(blob, 0x10000);
        U32(blob, (uint)sections.Length); // entry table length
        U32(blob, (uint)sections.Length); // entries used
        U32(blob, 1);                     // free table length
        U32(blob, 1);
        uint offset = 0;
        foreach (var (kind, id, bytes) in sections)
        {
            U16(blob, kind);
            // Ids are 64-bit and are written high half first.
            U32(blob, (uint)(id >> 32)); U32(blob, (uint)id);
            // Offsets are relative to the first body: xstc sits at 0 and xach at 16, because xstc
            // is 4 + 8 + 4 bytes.
            U32(blob, offset); U32(blob, (uint)bytes.Length);
            offset += (uint)bytes.Length;
        }
        blob.AddRange(new byte[8]); // the free entry
        foreach (var (_, _, bytes) in sections) blob.AddRange(bytes);
        return blob.ToArray();
    }

    [Fact]
    public void Xdbf_lists_the_titles_achievements_with_their_strings_and_images()
    {
        var database = Engine_XdbfDatabase.TryParse(Xdbf());

        Assert.NotNull(database);
        Assert.Equal(1u, database.DefaultLanguage);
        Assert.Equal(2, database.Achievements.Count);
        var second = database.Achievements[1];
        // The whole record is compared. The builder gives id 2, image 101, score 50, 0x13, label
        // 11, and 111 and 211 from label + 100 and label + 200.
        Assert.Equal(new Engine_XdbfDatabase.Achievement(2, 101, 50, 0x13, 11, 111, 211), second);
        Assert.Equal("Hero of Oakvale", database.String(database.DefaultLanguage, second.LabelId));
        // A string id with no entry gives an empty string, not null.
        Assert.Equal(string.Empty, database.String(database.DefaultLanguage, second.DescriptionId));
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, database.Image(100));
        Assert.Null(database.Image(101));
    }

    [Fact]
    public void Xdbf_refuses_what_is_not_one_and_a_table_larger_than_the_blob()
    {
        Assert.Null(Engine_XdbfDatabase.TryParse(Encoding.ASCII.GetBytes("not an xdbf database at all")));

        var blob = Xdbf();
        // Offset 8 is the entry-table length, just after the magic and the version. A table of
        // 100000 entries of 18 bytes cannot fit in the blob, so parsing must fail.
        BinaryPrimitives.WriteUInt32BigEndian(blob.AsSpan(8), 100000);
        Assert.Null(Engine_XdbfDatabase.TryParse(blob));
    }

    [Fact]
    public void Store_keeps_unlocks_their_order_and_moments_across_a_save_and_load()
    {
        var path = Path.Combine(_root, "profile", "achievements.dat");
        var store = new Engine_AchievementStore();
        // Add reports whether it took a new unlock. The same id 7 under another first argument
        // counts as new and gets sequence 2, id 3 gets sequence 3, and the repeat of (0, 7) and id
        // 0 are both refused.
        Assert.True(store.Add(0, 7, 1_700_000_000));
        Assert.True(store.Add(1, 7, 0));
        Assert.True(store.Add(0, 3, 0));
        Assert.False(store.Add(0, 7, 5));
        Assert.False(store.Add(0, 0, 5));
        // The profile subfolder does not exist yet, so Save has to create it.
        store.Save(path);

        var loaded = Engine_AchievementStore.Load(path);

        Assert.Null(loaded.LoadProblem);
        Assert.Equal(3, loaded.Count);
        // Get(7) returns the unlock under first argument 0, with sequence 1 and its moment kept.
        Assert.Equal(new Engine_AchievementStore.Unlock(0, 7, 1, 1_700_000_000), loaded.Get(7));
        Assert.Equal(new Engine_AchievementStore.Unlock(0, 3, 3, 0), loaded.Get(3));
        Assert.False(loaded.IsUnlocked(4));
        // The sequence carries on after the loaded ones.
        Assert.True(loaded.Add(2, 4, 0));
        // The store's counter resumes from the highest loaded sequence, 3, so the next unlock gets
        // 4.
        Assert.Equal(4ul, loaded.Get(4)!.Value.Sequence);
    }

    [Fact]
    public void Store_starts_empty_on_a_tampered_file_and_keeps_it_aside_on_the_next_save()
    {
        var path = Path.Combine(_root, "achievements.dat");
        var store = new Engine_AchievementStore();
        store.Add(0, 9, 0);
        store.Save(path);
        var lines = File.ReadAllLines(path);
        // The third line of the saved file is edited. Its last character is toggled between '0'
        // and '1', and any other character becomes '0', so the file always changes.
        var payload = lines[2].ToCharArray();
        payload[^1] = payload[^1] == '0' ? '1' : '0';
        lines[2] = new string(payload);
        File.WriteAllLines(path, lines);

        var loaded = Engine_AchievementStore.Load(path);

        Assert.Equal("fails its tag check", loaded.LoadProblem);
        Assert.Equal(0, loaded.Count);
        loaded.Save(path);
        // Saving over a rejected file first keeps it unchanged beside it as .unreadable, and the
        // fresh file written in its place loads cleanly.
        Assert.Equal(lines, File.ReadAllLines(path + ".unreadable"));
        Assert.Null(Engine_AchievementStore.Load(path).LoadProblem);
    }
}
