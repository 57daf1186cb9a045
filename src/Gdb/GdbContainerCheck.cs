/*
 * Validates a compiled GDB container from its bytes and rebuilds its entries, aliases and names
 * into a GdbPatchDatabase. TryVerify walks it in file order: the 24-byte header, each entry's
 * record, schema and declared property order, then the alias pairs, then an optional name table
 * after the payload. It stops at the first broken rule and returns a message naming the offending
 * id, index or offset. SameContent compares an intended GdbPatchDatabase with one such as
 * TryVerify produces, so bytes can be read back and checked against what was meant to be written.
 */
using System;
using Peldelix.Core;

namespace Peldelix.Gdb;

/// <summary>
/// Verifies a compiled GDB container from its bytes alone, and says why it is refused.
/// </summary>
public static class GdbContainerCheck
{
    public const uint NameTableVersion = 0x00010000;

    /// <summary>
    /// Name hash of the parent property; an entry whose schema holds it must declare it at declared
    /// index 0.
    /// </summary>
    private const uint ParentNameHash = 1600329685;

    /// <summary>
    /// Both out values are always assigned; on failure parsed keeps the entries, aliases and names
    /// accepted before the failing check.
    /// </summary>
    public static bool TryVerify(byte[] bytes, out GdbPatchDatabase parsed, out string error)
    {
        parsed = new GdbPatchDatabase();
        error = string.Empty;
        // A null array also fails here, because the property pattern does not match null.
        if (bytes is not { Length: >= 24 })
        {
            error = "too small for a GDB header";
            return false;
        }
        if (bytes[0] != 'G' || bytes[1] != 'D' || bytes[2] != 'B' || bytes[3] != 0)
        {
            error = "missing GDB\\0 magic";
            return false;
        }
        // All counts are big-endian u32 widened to long, so the size sums below cannot wrap.
        long numEntries = ReadU32(bytes, 4), recordDataSize = ReadU32(bytes, 8),
             schemaDataSize = ReadU32(bytes, 12), numAliases = ReadU32(bytes, 16);
        if (ReadU32(bytes, 20) != 0)
        {
            error = $"reserved header word is 0x{ReadU32(bytes, 20):X8}, the guest refuses anything but 0";
            return false;
        }

        // Ids take 4 bytes each, deltas 2 each plus 2 padding bytes when the count is odd, and
        // aliases 8 each; with 3 entries and 1 alias this is 2*(9+1+4) = 28 = 12 + 6 + 2 + 8.
        long chunkBytes = recordDataSize + schemaDataSize
            + 2 * (3 * numEntries + (numEntries & 1) + 4 * numAliases);
        if (24 + chunkBytes > bytes.Length)
        {
            error = $"payload of {chunkBytes} bytes runs past the file ({bytes.Length} bytes)";
            return false;
        }

        long recordBase = 24;
        long schemaBase = recordBase + recordDataSize;
        long idsAt = schemaBase + schemaDataSize;
        long deltasAt = idsAt + 4 * numEntries;
        // Aliases are counted back from the payload's end, so the delta padding lies between the
        // deltas and the aliases.
        long aliasesAt = 24 + chunkBytes - 8 * numAliases;

        // A fixed-point estimate of each entry's record position; with 400 record bytes and 10
        // entries this is 10240, so entry 3 is estimated at (10240*3)>>10 = 30 words, and a delta
        // of 2 places it at 4*(2+30) = 128 bytes.
        long avgBytesPerGroup = numEntries != 0 ? (recordDataSize << 8) / numEntries : 0;
        uint lastId = 0;
        for (long i = 0; i < numEntries; i++)
        {
            // 1. The guest binary-searches the id block, so unsorted ids mean garbage answers.
            uint id = ReadU32(bytes, idsAt + 4 * i);
            // Strictly ascending, so a repeated id is refused as well.
            if (i != 0 && id <= lastId)
            {
                error = $"entry ids are not strictly ascending at index {i} (0x{lastId:X8} then 0x{id:X8})";
                return false;
            }
            lastId = id;

            // 2. The record offset is the entry's delta added to the average position.
            short delta = unchecked((short)ReadU16(bytes, deltasAt + 2 * i));
            long recordAt = 4 * (delta + ((avgBytesPerGroup * i) >> 10));
            // The +4 covers the schema-offset word every record begins with.
            if (recordAt < 0 || recordAt + 4 > recordDataSize)
            {
                error = $"entry 0x{id:X8}: delta {delta} puts the record at {recordAt}, outside the records block";
                return false;
            }

            // 3. The schema offset is relative to the start of the schemas block.
            uint schemaOffset = ReadU32(bytes, recordBase + recordAt);
            // The 4L keeps the sum in long, so a schema offset near uint.MaxValue cannot wrap past
            // the check.
            if (schemaOffset + 4L > schemaDataSize)
            {
                error = $"entry 0x{id:X8}: schema offset {schemaOffset} is outside the schemas block";
                return false;
            }

            // 4. `GetSchemaPropertyNum: (schemaInfo >> 8)`, `GetSchemaGroupNum: (schemaInfo & 0xff)`.
            long schemaAt = schemaBase + schemaOffset;
            uint schemaInfo = ReadU32(bytes, schemaAt);
            // A schema word of 0x00000503 gives 5 properties and 3 groups.
            long propertyCount = schemaInfo >> 8;
            byte groupCount = (byte)(schemaInfo & 0xff);
            // A schema is its info word, then one name-hash word per property, then one type/index
            // word per property: 4 + 8 per property bytes.
            if (schemaOffset + 4L + 8L * propertyCount > schemaDataSize)
            {
                error = $"entry 0x{id:X8}: schema of {propertyCount} properties overruns the schemas block";
                return false;
            }
            // A record is the schema-offset word followed by one value word per property.
            if (recordAt + 4 + 4 * propertyCount > recordDataSize)
            {
                error = $"entry 0x{id:X8}: record of {propertyCount} values overruns the records block";
                return false;
            }

            var entry = new GdbPatchEntry(id, groupCount);
            // The guest's enumeration skips declared index 0 as the parent record hash, so an entry
            // with a parent must declare the parent first.
            uint lastSchemaHash = 0;
            bool hasParent = false;
            for (long s = 0; s < propertyCount; s++)
            {
                uint slot = ReadU32(bytes, schemaAt + 4 + 4 * s);
                // Sorted by name hash — the guest binary-searches this table.
                if (s != 0 && slot < lastSchemaHash)
                {
                    error = $"entry 0x{id:X8}: schema hashes are not sorted (0x{lastSchemaHash:X8} then 0x{slot:X8})";
                    return false;
                }
                lastSchemaHash = slot;
                if (slot == ParentNameHash) hasParent = true;
            }

            // Marks each sorted slot as it is claimed, so the declared order must be a permutation
            // of the slots.
            bool[] indexSeen = new bool[propertyCount];
            for (long k = 0; k < propertyCount; k++)
            {
                // The low 24 bits of the word at declared position k name a sorted slot; the type
                // at 432 is the top byte of that slot's own word, so 0x02000001 at slot 1 gives
                // type 2.
                long indexRaw = ReadU32(bytes, schemaAt + 4 + 4 * propertyCount + 4 * k) & 0xffffff;
                if (indexRaw >= propertyCount || indexSeen[indexRaw])
                {
                    error = $"entry 0x{id:X8}: declared property {k} names sorted slot {indexRaw}, "
                        + "which is out of range or repeated";
                    return false;
                }
                indexSeen[indexRaw] = true;
                uint hash = ReadU32(bytes, schemaAt + 4 + 4 * indexRaw);
                uint typeInfo = ReadU32(bytes, schemaAt + 4 + 4 * propertyCount + 4 * indexRaw);
                uint value = ReadU32(bytes, recordBase + recordAt + 4 + 4 * indexRaw);
                // Properties are appended in declared order, so Properties[0] is declared index 0,
                // which the parent check below depends on.
                entry.Properties.Add(new GdbPatchProperty(hash, (GdbFieldType)(typeInfo >> 24), value));
            }
            // With no properties hasParent stays false, so Properties[0] is never read on an empty
            // list.
            if (hasParent && entry.Properties[0].NameHash != ParentNameHash)
            {
                error = $"entry 0x{id:X8}: has a parent but declares 0x{entry.Properties[0].NameHash:X8}"
                    + " first; the guest's enumeration skips declared index 0 as the parent";
                return false;
            }
            parsed.Entries.Add(entry);
        }

        // Aliases are (index, id) pairs in the payload's last bytes, each naming an entry held here.
        var containedIds = new System.Collections.Generic.HashSet<uint>(parsed.Entries.Count);
        // Every entry is parsed before any alias is read, so each alias target can be checked
        // against the complete set of ids.
        foreach (var entry in parsed.Entries) containedIds.Add(entry.Id);
        uint lastAlias = 0;
        for (long k = 0; k < numAliases; k++)
        {
            uint aliasIndex = ReadU32(bytes, aliasesAt + 8 * k), targetId = ReadU32(bytes, aliasesAt + 8 * k + 4);
            // Like entry ids, alias indices must strictly ascend, which also refuses a repeated
            // index.
            if (k != 0 && aliasIndex <= lastAlias)
            {
                error = $"aliases are not strictly ascending at index {k} (0x{lastAlias:X8} then 0x{aliasIndex:X8})";
                return false;
            }
            lastAlias = aliasIndex;
            if (!containedIds.Contains(targetId))
            {
                error = $"alias 0x{aliasIndex:X8} names entry 0x{targetId:X8}, which the container does not hold";
                return false;
            }
            parsed.Aliases.Add((aliasIndex, targetId));
        }

        // Optional name table after the payload: { capacity, pair bytes, name count, pairs, offsets }.
        long afterPayload = 24 + chunkBytes;
        // Anything after the payload is either nothing or a name table, whose header alone takes
        // 12 bytes.
        long remaining = bytes.Length - afterPayload;
        if (remaining >= 12)
        {
            uint capacity = ReadU32(bytes, afterPayload);
            // Clearing the lowest set bit leaves zero only for a power of two: 8 & 7 is 0 and
            // passes, 12 & 11 is 8 and fails.
            if (capacity == 0 || (capacity & (capacity - 1)) != 0)
            {
                error = $"name table capacity 0x{capacity:X8} is not a power of two; the guest's"
                    + " registry masks with capacity - 1";
                return false;
            }
            long wordLength = ReadU32(bytes, afterPayload + 4), nameCount = ReadU32(bytes, afterPayload + 8);
            // The pairs take wordLength bytes and are followed by one 4-byte offset per name.
            if (12 + wordLength + 4 * nameCount > remaining)
            {
                error = $"name table of {wordLength} pair bytes and {nameCount} offsets runs past the file";
                return false;
            }
            long pairBase = afterPayload + 12;
            // Each pair is { hash(u32), NUL-terminated text }.
            long cursor = 0;
            var pairStarts = new System.Collections.Generic.List<uint>((int)nameCount);
            var pairHashes = new System.Collections.Generic.List<uint>((int)nameCount);
            for (long i = 0; i < nameCount; i++)
            {
                // Five is the smallest pair: a 4-byte hash and the terminating NUL.
                if (cursor + 5 > wordLength)
                {
                    error = $"name {i} starts past the end of the name pairs";
                    return false;
                }
                uint hash = ReadU32(bytes, pairBase + cursor);
                long textAt = pairBase + cursor + 4, end = textAt;
                while (end < pairBase + wordLength && bytes[end] != 0) end++;
                // Reaching the end of the pair bytes means the text has no NUL inside them.
                if (end >= pairBase + wordLength)
                {
                    error = $"name {i} (0x{hash:X8}) is not NUL-terminated inside the name pairs";
                    return false;
                }
                string text = System.Text.Encoding.UTF8.GetString(bytes, (int)textAt, (int)(end - textAt));
                // Each text must hash under Engine_GameHash.Fnv1 to the value it is filed under,
                // which makes the hashes the lookup keys.
                uint expected = Engine_GameHash.Fnv1(text);
                if (expected != hash)
                {
                    error = $"name '{text}' is filed under 0x{hash:X8} but hashes to 0x{expected:X8}; the guest"
                        + " refuses the table";
                    return false;
                }
                if (parsed.Names.ContainsKey(hash))
                {
                    error = $"name 0x{hash:X8} ('{text}') is filed twice";
                    return false;
                }
                pairStarts.Add((uint)cursor);
                pairHashes.Add(hash);
                parsed.Names[hash] = text;
                // Moves past the NUL to where the next pair starts, relative to the start of the
                // pairs.
                cursor = end + 1 - pairBase;
            }

            // The registry decides the slot an id lands in, and the name's OFFSET lives at that slot —
            // the pairs themselves stay in file order.
            var (slots, slot) = GdbNameRegistry.Layout(pairHashes);
            // The stated capacity must match the registry size GdbNameRegistry.Layout computes for
            // these hashes.
            if (capacity != slots)
            {
                error = $"name table capacity 0x{capacity:X8} stated, but {nameCount} names lay out in"
                    + $" a registry of 0x{slots:X8}";
                return false;
            }
            // Offset i must hold the file position of the pair in slot i; if slot[0] is 2, the
            // first offset must equal the start of the third pair.
            for (long i = 0; i < nameCount; i++)
            {
                uint offset = ReadU32(bytes, pairBase + wordLength + 4 * i);
                uint expectedOffset = pairStarts[slot[i]];
                if (offset != expectedOffset)
                {
                    error = $"name offset {i} is {offset}; the registry's slot order puts pair {slot[i]}"
                        + $" ({expectedOffset}) there";
                    return false;
                }
            }
        }
        else if (remaining != 0)
        {
            // Between 1 and 11 trailing bytes cannot hold a name-table header, so they are
            // refused.
            error = $"{remaining} byte(s) after the payload that are not a name table";
            return false;
        }
        return true;
    }

    /// <summary>
    /// The three things the guest reads back out of a compiled table — entries, aliases, names —
    /// must all be there.
    /// </summary>
    public static bool SameContent(GdbPatchDatabase intended, GdbPatchDatabase written, out string difference)
    {
        difference = string.Empty;
        if (intended.Entries.Count != written.Entries.Count)
        {
            difference = $"{intended.Entries.Count} entries intended, {written.Entries.Count} written";
            return false;
        }
        var byId = new System.Collections.Generic.Dictionary<uint, GdbPatchEntry>(written.Entries.Count);
        // Written entries are indexed by id; a repeated id keeps its last occurrence.
        foreach (var entry in written.Entries) byId[entry.Id] = entry;

        foreach (var entry in intended.Entries)
        {
            if (!byId.TryGetValue(entry.Id, out var stored)) { difference = $"entry 0x{entry.Id:X8} is missing"; return false; }
            if (stored.SchemaFlags != entry.SchemaFlags)
            {
                difference = $"entry 0x{entry.Id:X8}: flags {entry.SchemaFlags} intended, {stored.SchemaFlags} written";
                return false;
            }
            // Properties are matched by position, so the same properties in a different declared
            // order count as a difference.
            if (stored.Properties.Count != entry.Properties.Count)
            {
                difference = $"entry 0x{entry.Id:X8}: {entry.Properties.Count} properties intended, {stored.Properties.Count} written";
                return false;
            }
            for (int i = 0; i < entry.Properties.Count; i++)
            {
                var wanted = entry.Properties[i];
                var got = stored.Properties[i];
                if (wanted.NameHash != got.NameHash || wanted.Type != got.Type || wanted.Value != got.Value)
                {
                    difference = $"entry 0x{entry.Id:X8}, property {i}: "
                        + $"0x{wanted.NameHash:X8}/{wanted.Type}/0x{wanted.Value:X8} intended, "
                        + $"0x{got.NameHash:X8}/{got.Type}/0x{got.Value:X8} written";
                    return false;
                }
            }
        }
        // Repeated alias pairs collapse in the sets, so the counts compared are distinct pairs
        // while the message reports the raw list counts.
        var writtenAliases = new System.Collections.Generic.HashSet<(uint, uint)>(written.Aliases);
        // Compared as sets of distinct (index, id) pairs.
        if (writtenAliases.Count != new System.Collections.Generic.HashSet<(uint, uint)>(intended.Aliases).Count)
        {
            difference = $"{intended.Aliases.Count} aliases intended, {written.Aliases.Count} written";
            return false;
        }
        foreach (var (index, target) in intended.Aliases)
            if (!writtenAliases.Contains((index, target)))
            {
                difference = $"alias 0x{index:X8} -> 0x{target:X8} is missing";
                return false;
            }

        if (intended.Names.Count != written.Names.Count)
        {
            difference = $"{intended.Names.Count} names intended, {written.Names.Count} written";
            return false;
        }
        // Names are matched by hash, and their texts compared ordinally, so case matters.
        foreach (var (hash, text) in intended.Names)
            if (!written.Names.TryGetValue(hash, out var stored) || !string.Equals(stored, text, StringComparison.Ordinal))
            {
                difference = $"name 0x{hash:X8} ('{text}') is missing or differs";
                return false;
            }
        return true;
    }

    /// <summary>
    /// Big-endian: bytes 12 34 56 78 give 0x12345678.
    /// </summary>
    private static uint ReadU32(byte[] data, long at)
        => (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]);

    /// <summary>
    /// Big-endian; TryVerify reinterprets the result as signed, so FF FE becomes a delta of -2.
    /// </summary>
    private static ushort ReadU16(byte[] data, long at) => (ushort)(data[at] << 8 | data[at + 1]);
}
