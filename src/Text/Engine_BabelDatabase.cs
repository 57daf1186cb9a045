using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using Peldelix.Core;


namespace Peldelix.Text;

/// <summary>
/// The game's string database, <c>babel.dat</c>: every user-facing string in
/// the game, plus the speech tail (links, text groups and speaker names) that
/// lives at the end of it.
///
/// The body is a sorted dispatch table of keys, each pointing at an offset in
/// one of a number of independently zlib-compressed blocks. Each block is
/// inflated on first touch and the most recent one is cached.
/// </summary>
public sealed class Engine_BabelDatabase
{
    /// <summary>
    /// Checked against the first big-endian word of the file. Engine_BabelWriter writes the same
    /// literal, so the two must change together.
    /// </summary>
    private const uint Magic = 0x5B010000;

    /// <summary>
    /// The speech tail's per-link record length. Both widths are tried in turn.
    /// </summary>
    private static readonly int[] SpeechLinkStrides = { 10, 11 };

    /// <summary>
    /// When set, a tag lookup first tries the tag with this suffix appended and
    /// falls back to the plain tag.
    /// </summary>
    public static string HeroTextSuffix { get; set; } = "";

    #region File layout

    private readonly byte[] _data;

    /// <summary>
    /// These three arrays are parallel and indexed by entry. Lookups use Array.BinarySearch, so
    /// keys must be in ascending order, which the writer's SortedDictionary keeps.
    /// </summary>
    private readonly uint[] _keys;
    /// <summary>
    /// This is the position in the block header list, resolved from the block key at parse time. It
    /// is -1 when no header carries the entry's block key, and such an entry is never found or
    /// enumerated.
    /// </summary>
    private readonly int[] _blockIndex;
    /// <summary>
    /// Byte offset inside the inflated block where the entry's 4-byte length word starts.
    /// </summary>
    private readonly uint[] _offsets;

    /// <summary>
    /// Parallel arrays indexed by header position: where the block's compressed bytes start in
    /// _data, and the block's size before and after inflating.
    /// </summary>
    private readonly int[] _blockDataOffset;
    private readonly int[] _blockCompressedSize;
    private readonly int[] _blockUncompressedSize;

    /// <summary>Every string the game can ask for. Useful for cataloguing.</summary>
    public int Count => _keys.Length;

    /// <summary>
    /// Byte offset in the file where the speech tail (speech links, groups,
    /// speaker names) begins — everything after this is preserved verbatim
    /// when rebuilding.
    /// </summary>
    public int TailOffset { get; private set; }

    /// <summary>
    /// Runs from TailOffset to the end of the file. Parse has already checked that this range reads
    /// exactly as a speech tail.
    /// </summary>
    public ReadOnlySpan<byte> Tail => _data.AsSpan(TailOffset);

    /// <summary>
    /// The largest block's size after inflating, in bytes.
    ///
    /// This is what <see cref="Engine_BabelWriter"/> sizes its blocks by rather than the
    /// compressed size.
    /// </summary>
    public int LargestBlock
    {
        get
        {
            // Stays zero when there are no blocks; the writer then clamps it up to its lower
            // bound.
            int largest = 0;

            foreach (int size in _blockUncompressedSize)
            {
                if (size > largest) largest = size;
            }

            return largest;
        }
    }

    /// <summary>
    /// Every string in the database with its key. For cataloguing a shipping
    /// file; blocks are inflated as they are reached, so enumerating does not
    /// hold the whole decompressed body in memory at once.
    /// </summary>
    public IEnumerable<(uint Key, string Text)> Entries()
    {
        // Group keys by block so each block is inflated once.
        var byBlock = new Dictionary<int, List<int>>();

        for (int i = 0; i < _keys.Length; i++)
        {
            // Entries whose block key matched no header are left out, so a rebuild from Entries
            // does not carry them.
            if (_blockIndex[i] >= 0)
            {
                if (!byBlock.TryGetValue(_blockIndex[i], out var members))
                    byBlock[_blockIndex[i]] = members = new List<int>();

                members.Add(i);
            }
        }

        // Blocks come out in dictionary order, so entries are grouped by block, not sorted by key.
        // The writer sorts them again.
        foreach (var (blockIndex, members) in byBlock)
        {
            byte[]? bytes = GetBlock(blockIndex);

            // Here `key` is an entry index into the parallel arrays, not a string key.
            foreach (int key in members)
            {
                int position = checked((int)_offsets[key]);
                // Malformed entries are skipped rather than thrown on, with the same bounds checks
                // as TryResolve.
                if (position + 4 > bytes.Length) continue;

                int characters = checked((int)ReadU32(bytes, ref position));
                if (characters <= 0 || position + characters * 2 > bytes.Length) continue;

                yield return (_keys[key], ReadUtf16Be(bytes, ref position, characters));
            }
        }
    }

    /// <summary>Speaker names from the speech tail, keyed by their key.</summary>
    public readonly Dictionary<uint, string> SpeakerNames = new();
    /// Text groups: group key → ordered member string keys.
    public readonly Dictionary<uint, uint[]> Groups = new();

    // Decoded strings, so a key is only decoded once.
    private readonly ConcurrentDictionary<uint, string> _resolved = new();

    // The one inflated block kept cached.
    private volatile CachedBlock? _cached;

    #endregion

    private Engine_BabelDatabase(
        byte[] data,
        uint[] keys, int[] blockIndex, uint[] offsets,
        int[] blockDataOffset, int[] blockCompressedSize, int[] blockUncompressedSize)
    {
        _data = data;

        _keys = keys;
        _blockIndex = blockIndex;
        _offsets = offsets;

        _blockDataOffset = blockDataOffset;
        _blockCompressedSize = blockCompressedSize;
        _blockUncompressedSize = blockUncompressedSize;
    }

    /// <summary>
    /// The strings of one text group. Empty if absent.
    /// </summary>
    public uint[] GroupMembers(string name)
    {
        // A group's key is the FNV hash of its name, hashed the same way string tags are.
        return Groups.TryGetValue(Engine_GameHash.Fnv1(name), out uint[]? ids) ? ids : Array.Empty<uint>();
    }

    /// <summary>
    /// Opens a <c>babel.dat</c> and reads its dispatch table, leaving the body
    /// untouched until something is asked of it.
    /// </summary>
    public static Engine_BabelDatabase Load(string path)
    {
        return Parse(File.ReadAllBytes(path));
    }

    public static Engine_BabelDatabase Parse(byte[] data)
    {
        int p = 0;

        uint magic = ReadU32(data, ref p);

        if (magic != Magic)
            throw new InvalidDataException($"not a babel file: magic {magic:X8}, expected {Magic:X8}");

        // ---- Body dispatch table: key → block, offset -----------------------

        int entryCount = checked((int)ReadU32(data, ref p));

        // Each dispatch entry is 12 bytes: key, block key, offset within the inflated block.
        var keys = new uint[entryCount];
        var blockKey = new uint[entryCount];
        var offsets = new uint[entryCount];

        for (int i = 0; i < entryCount; i++)
        {
            keys[i] = ReadU32(data, ref p);
            blockKey[i] = ReadU32(data, ref p);
            offsets[i] = ReadU32(data, ref p);
        }

        // ---- Blocks ---------------------------------------------------------
        //
        // Each block is a header followed directly by its compressed data.

        int blockCount = checked((int)ReadU32(data, ref p));

        var byKey = new Dictionary<uint, int>(blockCount);

        var blockDataOffset = new int[blockCount];
        var blockCompressedSize = new int[blockCount];
        var blockUncompressedSize = new int[blockCount];

        for (int i = 0; i < blockCount; i++)
        {
            uint key = ReadU32(data, ref p);

            blockCompressedSize[i] = checked((int)ReadU32(data, ref p));
            blockUncompressedSize[i] = checked((int)ReadU32(data, ref p));

            // The data follows its 12-byte header directly. For example, a header at 100 with a
            // compressed size of 500 has its data at 112, and the next header at 612.
            blockDataOffset[i] = p;
            p += blockCompressedSize[i];

            // If two headers share a block key, the later one wins.
            byKey[key] = i;
        }

        // A string's block is addressed by the *key* in the dispatch table, not
        // its position in the header. Resolve once, up front, so the lookup hot
        // path is an array index.
        var blockIndex = new int[entryCount];

        for (int i = 0; i < entryCount; i++)
        {
            blockIndex[i] = byKey.TryGetValue(blockKey[i], out int index) ? index : -1;
        }

        var database = new Engine_BabelDatabase(
            data,
            keys, blockIndex, offsets,
            blockDataOffset, blockCompressedSize, blockUncompressedSize);

        // After the last block, p sits where the speech tail begins.
        database.TailOffset = p;

        // Try each link width in turn; the tail must parse exactly.
        Exception? tailError = null;
        foreach (int stride in SpeechLinkStrides)
        {
            // Cleared before every attempt, so a stride that fails halfway leaves nothing behind.
            database.Groups.Clear();
            database.SpeakerNames.Clear();
            // The first stride whose tail parses to exactly the end of the file is kept. Stride 10
            // is tried before 11.
            try { ReadTail(data, p, stride, database); return database; }
            catch (Exception e) when (e is InvalidDataException or OverflowException or ArgumentOutOfRangeException)
            { tailError = e; }
        }

        // When every stride fails, the last error surfaces. It is wrapped only if it is not
        // already an InvalidDataException.
        throw tailError as InvalidDataException ?? new InvalidDataException("babel: tail unreadable: " + tailError?.Message);
    }

    /// Read the speech tail from offset, requiring exact EOF: links, then
    /// groups, then speaker names, with nothing after.
    private static void ReadTail(byte[] data, int p, int linkStride, Engine_BabelDatabase db)
    {
        // The tail's first word is stepped over unread.
        p += 4; // skipped word
        int linkCount = checked((int)ReadU32(data, ref p));
        // Links are not kept, only skipped. For example, 3 links at stride 10 skip 30 bytes.
        // Overshooting the file makes the next read throw.
        p = checked(p + linkCount * linkStride);

        int groupCount = checked((int)ReadU32(data, ref p));
        for (int i = 0; i < groupCount; i++)
        {
            uint key = ReadU32(data, ref p);
            int members = checked((int)ReadU32(data, ref p));
            // The count is bounded by the bytes left before allocating, so a corrupt count fails
            // here rather than allocating a huge array.
            if (members < 0 || members > (data.Length - p) / 4)
                throw new InvalidDataException($"babel: text group of {members} members at {p}");
            var ids = new uint[members];
            for (int m = 0; m < members; m++) ids[m] = ReadU32(data, ref p);
            db.Groups[key] = ids;
        }

        int entryCount = checked((int)ReadU32(data, ref p));
        for (int i = 0; i < entryCount; i++)
        {
            uint key = ReadU32(data, ref p);
            int characters = checked((int)ReadU32(data, ref p));
            // Each code unit is two bytes, so the count may not exceed half the bytes remaining.
            if (characters < 0 || characters > (data.Length - p) / 2)
                throw new InvalidDataException($"babel: speaker name of {characters} chars at {p}");

            db.SpeakerNames[key] = ReadUtf16Be(data, ref p, characters);
        }

        // Requiring the exact end is what tells the two strides apart. A wrong stride normally
        // leaves bytes over or reads past the end.
        if (p != data.Length)
            throw new InvalidDataException($"babel: {data.Length - p} trailing bytes, expected 0");
    }

    #region Lookup

    /// <summary>
    /// Looks up a string by its tag: a <c>0x</c> hex literal names the key
    /// directly, anything else is hashed.
    /// </summary>
    public bool TryGetString(string tag, out string value)
    {
        // Hex literals name the key directly and are probed first.
        if (tag.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(tag.AsSpan(2), System.Globalization.NumberStyles.HexNumber,
                             null, out uint keyed))
            return TryGetString(keyed, out value);

        // Suffixed variant first, then the plain tag.
        string suffix = HeroTextSuffix;
        // A tag that starts with 0x but is not valid hex arrives here and is hashed as text. The
        // suffix never applies to hex literals. The suffixed and plain keys are cached separately.
        if (suffix.Length != 0 && TryGetString(Engine_GameHash.Fnv1(tag + suffix), out value))
            return true;
        return TryGetString(Engine_GameHash.Fnv1(tag), out value);
    }

    /// <summary>
    /// Looks up a string by key: inflates its block on first use, caches it, and
    /// returns the text between the block's length and terminator.
    /// </summary>
    public bool TryGetString(uint key, out string value)
    {
        // Memoise decoded strings.
        if (_resolved.TryGetValue(key, out string? cached)) { value = cached; return true; }
        // Misses are not cached, so a missing key is binary-searched again on every call.
        if (!TryResolve(key, out value)) return false;
        // Another thread may already have added this key. Both threads decoded the same text, so
        // losing the race is harmless.
        _resolved.TryAdd(key, value);
        return true;
    }

    private bool TryResolve(uint key, out string value)
    {
        value = string.Empty;

        int entry = Array.BinarySearch(_keys, key);
        if (entry < 0) return false;

        int blockIndex = _blockIndex[entry];
        if (blockIndex < 0) return false;

        byte[] block = GetBlock(blockIndex);

        int position = checked((int)_offsets[entry]);

        if (position + 4 > block.Length) return false;

        // Length is in UTF-16 code units, counting the terminator. Value excludes the null.
        int characters = checked((int)ReadU32(block, ref position));
        // The count includes the terminator: 1 is an empty string, and 0 fails. For example, a
        // count of 4 reads 8 bytes and yields 3 characters.
        if (characters <= 0 || position + characters * 2 > block.Length) return false;

        value = ReadUtf16Be(block, ref position, characters);
        return true;
    }

    /// <summary>
    /// The tag is hashed only. No hex literal and no suffix are tried, and the entry's block is not
    /// checked.
    /// </summary>
    public bool ContainsKey(string tag) => Array.BinarySearch(_keys, Engine_GameHash.Fnv1(tag)) >= 0;

    /// <summary>The entry keys, in the dispatch table's order.</summary>
    public ReadOnlySpan<uint> Keys => _keys;

    #endregion

    /// <summary>
    /// Inflates a block (zlib, each block independently), keeping the most
    /// recent one.
    /// </summary>
    private byte[] GetBlock(int index)
    {
        // The field is read once, so the index compared and the bytes returned come from the same
        // pair even if another thread replaces it.
        CachedBlock? cached = _cached;
        if (cached is not null && cached.Index == index) return cached.Bytes;

        // Sized from the header, and the inflated stream must fill it completely.
        var block = new byte[_blockUncompressedSize[index]];

        using (var compressed = new MemoryStream(_data, _blockDataOffset[index], _blockCompressedSize[index], writable: false))
        using (var inflater = new ZLibStream(compressed, CompressionMode.Decompress))
        {
            int done = 0;

            while (done < block.Length)
            {
                int read = inflater.Read(block, done, block.Length - done);

                // A stream that ends early is an error. Compressed data beyond the declared size
                // is never read.
                if (read <= 0)
                    throw new InvalidDataException($"babel: block {index} inflated short ({done}/{block.Length})");

                done += read;
            }
        }

        // Only one block is kept, so lookups that alternate between two blocks inflate on every
        // switch.
        _cached = new CachedBlock(index, block);

        return block;
    }

    #region Convenience

    // ---- Convenience --------------------------------------------------------

    private static uint ReadU32(byte[] d, ref int p)
    {
        // Throws ArgumentOutOfRangeException past the end of the array. Parse catches that to
        // reject a stride that reads too far.
        uint value = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p, 4));
        p += 4;
        return value;
    }

    /// <summary>
    /// A UTF-16BE string of <paramref name="chars"/> code units with the null
    /// dropped.
    /// </summary>
    private static string ReadUtf16Be(byte[] d, ref int p, int chars)
    {
        var sb = new StringBuilder(Math.Max(0, chars - 1));
        for (int i = 0; i < chars; i++)
        {
            var c = (char)BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(p, 2));
            p += 2;
            // The last code unit is consumed but dropped, whatever its value; a count of 0 yields
            // an empty string.
            if (i < chars - 1) sb.Append(c);
        }
        return sb.ToString();
    }

    #endregion

    /// <summary>The only block this cache keeps, paired with its index.</summary>
    private sealed record CachedBlock(int Index, byte[] Bytes);
}
