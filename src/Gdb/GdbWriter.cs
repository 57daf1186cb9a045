/*
 * Serializes a GdbPatchDatabase into a big-endian GameDatabase container and returns the bytes
 * only if they re-read to the same content. Serialize works on a canonical copy: each entry's
 * ParentNameHash property is moved first, entries are sorted by id, and each entry is split into a
 * schema shared between identical layouts and a record of raw values. An s16 delta table predicts
 * each record's offset from its index. Names are turned into aliases, and a name pool with its
 * offset table follows. The finished buffer goes through GdbContainerCheck, and every
 * inconsistency throws InvalidOperationException.
 */
using System.Buffers.Binary;
using System.Text;

namespace Peldelix.Gdb;

/// <summary>
/// Builds a GameDatabase file from a <see cref="GdbPatchDatabase"/>.
///
/// The writer's own output is parsed back the way the guest parses it and must
/// reproduce the model, so a layout mistake fails here.
/// </summary>
public static class GdbWriter
{
    /// <summary>The 24-byte header.</summary>
    public const int HeaderSize = 0x18;

    public const uint NameTableVersion = 0x10000;

    /// <summary>
    /// Properties with this name hash are moved to the front of their entry by ParentFirst.
    /// </summary>
    private const uint ParentNameHash = 1600329685u;

    public static byte[] Serialize(GdbPatchDatabase database)
    {
        if (database == null) throw new ArgumentNullException(nameof(database));

        // The work happens in a normalised copy; the caller's database is only
        // read, so asking a writer for a vector's bytes can never change it.
        var canonical = new GdbPatchDatabase();
        // ParentFirst returns the caller's entry object itself when no reordering is needed, so
        // canonical may hold the same entry instances as the input.
        foreach (GdbPatchEntry entry in database.Entries) canonical.Entries.Add(ParentFirst(entry));
        // Input aliases sit alongside those that FileName derives from names later; repeated pairs
        // from the two sources are merged before writing.
        canonical.Aliases.AddRange(database.Aliases);

        // Entry order is the guest's binary-search order, so it is sorted here
        // rather than trusted.
        var order = new List<int>(canonical.Entries.Count);
        for (int i = 0; i < canonical.Entries.Count; i++) order.Add(i);
        // Indices are sorted instead of the list, so order[i] maps a sorted position to a
        // canonical index; after sorting, equal ids are adjacent and one pass over neighbours
        // finds any duplicate.
        order.Sort((a, b) => canonical.Entries[a].Id.CompareTo(canonical.Entries[b].Id));
        for (int i = 1; i < order.Count; i++)
        {
            if (canonical.Entries[order[i - 1]].Id == canonical.Entries[order[i]].Id)
            {
                throw new InvalidOperationException(
                    $"Duplicate GDB entry id 0x{canonical.Entries[order[i]].Id:X8}");
            }
        }

        var records = new List<byte>();
        var schemas = new List<byte>();
        var offsets = new int[order.Count];
        var schemaTokens = new Dictionary<string, uint>();

        for (int index = 0; index < order.Count; index++)
        {
            GdbPatchEntry entry = canonical.Entries[order[index]];
            // The property count shares a 32-bit schema header word with the 8-bit flags, which
            // leaves 24 bits for the count.
            if (entry.Properties.Count >= (1 << 24))
            {
                throw new InvalidOperationException(
                    $"Entry 0x{entry.Id:X8} has too many properties ({entry.Properties.Count})");
            }

            var idOrder = new List<int>(entry.Properties.Count);
            for (int i = 0; i < entry.Properties.Count; i++) idOrder.Add(i);
            // Properties are laid out by ascending name hash; List.Sort is not stable, so the
            // original index breaks ties and keeps repeated hashes in input order.
            idOrder.Sort((a, b) =>
            {
                int byName = entry.Properties[a].NameHash.CompareTo(entry.Properties[b].NameHash);
                return byName != 0 ? byName : a.CompareTo(b);
            });
            var recordAt = new int[entry.Properties.Count];
            // recordAt maps a property's position in the entry to its slot in the sorted layout.
            for (int r = 0; r < idOrder.Count; r++) recordAt[idOrder[r]] = r;

            // The key captures flags, names, types and slots, so entries with identical layouts
            // reuse one schema; the flags byte goes in as a raw char.
            var token = new System.Text.StringBuilder();
            token.Append((char)entry.SchemaFlags);
            for (int i = 0; i < idOrder.Count; i++)
            {
                GdbPatchProperty property = entry.Properties[idOrder[i]];
                token.Append(property.NameHash.ToString("X8"));
                token.Append(':');
                token.Append((byte)property.Type);
                token.Append(':');
                token.Append(recordAt[i].ToString("X4"));
                token.Append(';');
            }

            string schemaKey = token.ToString();
            if (!schemaTokens.TryGetValue(schemaKey, out uint schemaToken))
            {
                // A schema's token is its byte offset within the schema blob, e.g. the second
                // distinct schema after one 3-property schema (4 + 12 + 12 = 28 bytes) gets token
                // 28.
                schemaToken = (uint)schemas.Count;
                schemaTokens[schemaKey] = schemaToken;
                uint propertyCount = (uint)entry.Properties.Count;
                uint schemaFlags = (uint)entry.SchemaFlags;
                // Header word: count in the top 24 bits, flags in the low 8, so 3 properties with
                // flags 1 give 0x00000301; the name hashes and then one type tag per property
                // follow.
                AppendBe32(schemas, (propertyCount << 8) | schemaFlags);
                foreach (int k in idOrder) AppendBe32(schemas, entry.Properties[k].NameHash);
                for (int i = 0; i < idOrder.Count; i++)
                {
                    // Type tag: the type byte in bits 24 to 31, the slot index in the low 24 bits.
                    uint typeTag = ((uint)(byte)entry.Properties[idOrder[i]].Type << 24) | (uint)recordAt[i];
                    AppendBe32(schemas, typeTag);
                }
            }

            // Byte offset of this entry's record, indexed by sorted position like the id array.
            offsets[index] = records.Count;
            AppendBe32(records, schemaToken);
            // A record is its schema token followed by one 32-bit value per property, in the
            // schema's name-hash order.
            foreach (int index2 in idOrder) AppendBe32(records, entry.Properties[index2].Value);
        }

        int n = order.Count;
        int recordsLength = records.Count;
        // stride is the average record size in bytes, scaled by 256; e.g. 4 entries over 64 bytes
        // give (64 << 8) / 4 = 4096.
        long stride = n != 0 ? (((long)recordsLength) << 8) / n : 0; // fixed-point bytes per entry, 8 fraction bits
        var deltaArray = new short[n];
        for (int g = 0; g < n; g++)
        {
            // Shifting by 10 drops the 8 fraction bits and divides by 4, giving a predicted offset
            // in 32-bit words; with stride 4096, entry 2 is predicted at word 8, and a record at
            // byte 40 stores delta 10 - 8 = 2.
            long predicted = (stride * g) >> 10;
            long delta = (offsets[g] / 4) - predicted;
            // The delta table is 16-bit, so a layout whose records drift too far from the even
            // spread cannot be written.
            if (delta < short.MinValue || delta > short.MaxValue)
            {
                throw new InvalidOperationException(
                    $"Record layout exceeds s16 interpolation delta range for entry 0x{canonical.Entries[order[g]].Id:X8} (delta={delta})");
            }
            deltaArray[g] = (short)delta;
        }

        var gracefulIds = new HashSet<uint>(n);
        foreach (GdbPatchEntry entry in canonical.Entries) gracefulIds.Add(entry.Id);
        // Each name is registered under its own hash; where the key it was stored under is an
        // entry id and differs from that hash, FileName adds an alias from the name's hash to that
        // entry. Passing the id set avoids a scan of Entries for every name.
        foreach (var (hash, textName) in database.Names) canonical.FileName(hash, textName, gracefulIds);

        // The HashSet drops identical pairs, e.g. one given in the input and derived again from a
        // name.
        var aliases = new List<(uint From, uint To)>(
            new HashSet<(uint From, uint To)>(canonical.Aliases));
        aliases.Sort((a, b) => a.From.CompareTo(b.From));
        // After sorting by source hash, two pairs with the same source but different targets sit
        // next to each other and throw; every target must also be one of the ids written here.
        for (int i = 0; i < aliases.Count; i++)
        {
            if (i != 0 && aliases[i].From == aliases[i - 1].From)
            {
                throw new InvalidOperationException(
                    $"Alias 0x{aliases[i].From:X8} names two entries (0x{aliases[i - 1].To:X8} and 0x{aliases[i].To:X8})");
            }
            if (!gracefulIds.Contains(aliases[i].To))
            {
                throw new InvalidOperationException(
                    $"Alias 0x{aliases[i].From:X8} names entry 0x{aliases[i].To:X8}, which this database does not hold");
            }
        }

        using var stream = new MemoryStream();
        // The 24-byte header: magic "GDB\0", entry count, record blob length, schema blob length,
        // alias count and a zero word.
        stream.WriteByte((byte)'G');
        stream.WriteByte((byte)'D');
        stream.WriteByte((byte)'B');
        stream.WriteByte(0);
        WriteBe32(stream, (uint)n);
        WriteBe32(stream, (uint)recordsLength);
        WriteBe32(stream, (uint)schemas.Count);
        WriteBe32(stream, (uint)aliases.Count);
        WriteBe32(stream, 0);
        stream.Write(records.ToArray(), 0, records.Count);
        stream.Write(schemas.ToArray(), 0, schemas.Count);
        // The id array and the delta array right after it. Odd counts pad
        // after the deltas to the 4-byte boundary the alias table is read at.
        foreach (int index in order) WriteBe32(stream, canonical.Entries[index].Id);
        // Each delta is stored as its unsigned 16-bit bit pattern.
        for (int g = 0; g < n; g++) WriteBe16(stream, (ushort)deltaArray[g]);
        // n ids take 4n bytes and n deltas take 2n bytes, so an odd n would leave the alias table
        // 2 bytes off alignment.
        if ((n & 1) != 0) WriteBe16(stream, 0);
        foreach (var (fromHash, toId) in aliases)
        {
            WriteBe32(stream, fromHash);
            WriteBe32(stream, toId);
        }

        // Each pool entry is the name's hash, its UTF-8 bytes and a terminating zero; poolAt
        // records where each entry starts.
        var pool = new List<byte>();
        var poolAt = new List<uint>();
        var poolIds = new List<uint>();
        foreach (var (hash, textName) in canonical.Names)
        {
            poolAt.Add((uint)pool.Count);
            poolIds.Add(hash);
            AppendBe32(pool, hash);
            byte[] utf8 = Encoding.UTF8.GetBytes(textName);
            pool.AddRange(utf8);
            pool.Add(0);
        }

        (uint bucketCount, int[] sorted) layout = GdbNameRegistry.Layout(poolIds);
        uint bucketCount = layout.bucketCount;
        var sortOrder = layout.sorted;
        // The name table header is bucket count, pool size and name count; the pool and the offset
        // table, in Layout's sorted order, follow only when there is at least one name.
        WriteBe32(stream, bucketCount);
        WriteBe32(stream, (uint)pool.Count);
        WriteBe32(stream, (uint)poolAt.Count);
        if (pool.Count > 0)
        {
            stream.Write(pool.ToArray(), 0, pool.Count);
            foreach (int rank in sortOrder) WriteBe32(stream, poolAt[rank]);
        }

        byte[] result = stream.ToArray();

        // Checked in-process, so a byte-layout mistake fails here rather than
        // when the file is loaded.
        if (!GdbContainerCheck.TryVerify(result, out GdbPatchDatabase? reread, out string fault))
        {
            throw new InvalidOperationException("GDB writer produced a container the guest would refuse: " + fault);
        }

        // Content is compared with canonical rather than the input, because canonical holds the
        // reordered entries and the derived aliases.
        if (!GdbContainerCheck.SameContent(canonical, reread, out string diff))
        {
            throw new InvalidOperationException("GDB writer did not round-trip: " + diff);
        }

        return result;
    }

    /// <summary>
    /// Moves the first property with ParentNameHash to index 0 and keeps the rest in order, so [A,
    /// P, B] becomes [P, A, B] in a new entry; an absent or already-first property returns the
    /// entry unchanged.
    /// </summary>
    private static GdbPatchEntry ParentFirst(GdbPatchEntry entry)
    {
        int parent = entry.Properties.FindIndex(p => p.NameHash == ParentNameHash);
        if (parent <= 0) return entry;

        var promoted = new GdbPatchEntry(entry.Id, entry.SchemaFlags);
        promoted.Properties.Add(entry.Properties[parent]);
        for (int i = 0; i < entry.Properties.Count; i++)
        {
            if (i != parent) promoted.Properties.Add(entry.Properties[i]);
        }

        return promoted;
    }

    /// <summary>
    /// Big-endian, like every multi-byte field in the container.
    /// </summary>
    private static void AppendBe32(List<byte> list, uint value)
    {
        Span<byte> span = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(span, value);
        for (int i = 0; i < 4; i++) list.Add(span[i]);
    }

    private static void WriteBe32(Stream stream, uint value)
    {
        Span<byte> span = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(span, value);
        stream.Write(span);
    }

    private static void WriteBe16(Stream stream, ushort value)
    {
        Span<byte> span = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(span, value);
        stream.Write(span);
    }
}
