using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Peldelix.Gdb;

/// <summary>
/// An open view of a decoded .gdb payload.
///  - bytes: the decoded payload.
///  - recordOffsets: the start of every record (in decode order).
///  - schemaBase/hashBase/offsetBase: the three region boundaries.
///  - names: string-hash -> text. When the table lists a hash more than once,
///     the later entry replaces the earlier one.
///  - recordNames: record hash -> human name, built from the alias pairs whose
///     key resolves through the string table. If the name section is absent or
///     unreadable this stays empty and every name lookup reports "not found"
///     rather than guessing.
/// </summary>
public sealed class GdbView
{
    private readonly byte[] _bytes;
    private readonly int[] _recordOffsets;

    // The name sidecar's string table. Materialised on first use, not at parse
    // time.
    private Dictionary<uint, string>? _names;
    /// <summary>
    /// This stays null until LoadMetadata runs. Its becoming non-null is the "loaded" flag that
    /// EnsureMetadata checks.
    /// </summary>
    private Dictionary<uint, string>? _recordNames;

    private GdbView(
        byte[] bytes,
        int[] recordOffsets,
        int schemaBase,
        int hashBase,
        int offsetBase,
        int aliasBase,
        int aliasCount)
    {
        _bytes = bytes;
        _recordOffsets = recordOffsets;
        SchemaBase = schemaBase;
        HashBase = hashBase;
        OffsetBase = offsetBase;
        AliasBase = aliasBase;
        AliasCount = aliasCount;
    }

    /// <summary>File offset of the alias region: one (key u32, target u32)
    /// pair per declared alias.</summary>
    public int AliasBase { get; }

    /// <summary>Declared alias count, from the header.</summary>
    public int AliasCount { get; }

    public int RecordCount => _recordOffsets.Length;
    /// <summary>
    /// The 4L keeps the product in long for large record counts.
    /// </summary>
    internal long HeldBytes => _bytes.Length + _recordOffsets.Length * 4L;
    public int SchemaBase { get; }
    public int HashBase { get; }
    public int OffsetBase { get; }

    /// <summary>End of the record body. The schema region follows it.</summary>
    public int BodyEnd => SchemaBase;

    /// <summary>One string entry per hash. Empty if the sidecar is absent; see the type summary.</summary>
    public IReadOnlyDictionary<uint, string> Names
    {
        get
        {
            EnsureMetadata();
            // LoadMetadata sets _names before it publishes _recordNames, so _names is non-null
            // once EnsureMetadata returns.
            return _names!;
        }
    }

    /// <summary>Record hash -> record name. Empty when the name section is absent; see the type summary.</summary>
    public IReadOnlyDictionary<uint, string> RecordNames
    {
        get
        {
            EnsureMetadata();
            return _recordNames!;
        }
    }

    private void EnsureMetadata()
    {
        // This is the fast path, taken without the lock. It pairs with the Volatile.Write in
        // LoadMetadata, which publishes _recordNames after _names, so a non-null value means both
        // tables are complete.
        if (Volatile.Read(ref _recordNames) is not null)
            return;

        // The private offsets array doubles as the lock object. It is never handed out, so no
        // outside code can lock on it.
        lock (_recordOffsets)
        {
            // This is re-checked under the lock, so concurrent first callers load the tables only
            // once.
            if (_recordNames == null)
                LoadMetadata(_bytes, this, (uint)RecordCount);
        }
    }

    /// <summary>
    /// Parse once per distinct byte array. A weak table keyed on the array's
    /// identity answers repeat calls without re-reading the header.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], GdbView> SharedViews = new ConditionalWeakTable<byte[], GdbView>();

    public static bool TryParseShared(byte[] bytes, out GdbView view, out string error)
    {
        error = string.Empty;
        // This is an identity hit: the same array object was parsed before.
        if (bytes != null && SharedViews.TryGetValue(bytes, out GdbView? existing))
        {
            view = existing;
            return true;
        }

        // A different array with the same length and content as the last one
        // parsed at that length shares its view.
        if (bytes != null && TryFindEqual(bytes, out GdbView? equal))
        {
            // Registering this array too sends its next call down the identity path.
            SharedViews.AddOrUpdate(bytes, equal);
            view = equal;
            return true;
        }

        // Null and malformed input fail here, so bytes is non-null below.
        if (!TryParse(bytes, out view, out error))
            return false;
        SharedViews.AddOrUpdate(bytes, view);
        // This replaces any earlier view of the same length. Only the latest view at each length
        // can be shared by content.
        lock (SharedByLength)
            SharedByLength[bytes.Length] = new WeakReference<GdbView>(view);
        return true;
    }

    // One weak reference per payload length: the latest view parsed at that
    // length.
    private static readonly Dictionary<int, WeakReference<GdbView>> SharedByLength = new Dictionary<int, WeakReference<GdbView>>();

    private static bool TryFindEqual(byte[] bytes, [NotNullWhen(true)] out GdbView? equal)
    {
        lock (SharedByLength)
        {
            // A missing entry and a collected view both count as no match.
            if (!SharedByLength.TryGetValue(bytes.Length, out WeakReference<GdbView>? reference)
                || !reference.TryGetTarget(out equal))
            {
                equal = null;
                return false;
            }
        }
        // The comparison runs outside the lock. SequenceEqual also requires equal lengths.
        return ((ReadOnlySpan<byte>)equal._bytes).SequenceEqual(bytes);
    }

    /// <summary>Parse a decoded .gdb payload and index its records.</summary>
    public static bool TryParse(byte[]? bytes, out GdbView? view, out string error)
    {
        error = string.Empty;
        view = null;

        if (bytes == null || bytes.Length < HeaderSize)
        {
            error = $"too small for a .gdb header";
            return false;
        }
        if (bytes[0] != 'G' || bytes[1] != 'D' || bytes[2] != 'B' || bytes[3] != 0)
        {
            error = $"missing GDB\\0 magic";
            return false;
        }

        uint count = ReadU32(bytes, 4);
        uint recordBytes = ReadU32(bytes, 8);
        uint schemaBytes = ReadU32(bytes, 12);
        uint aliasCount = ReadU32(bytes, 16);

        // The regions follow the 24-byte header back to back: record bodies,
        // schema blocks, u32 record hashes, u16 offsets padded to four bytes,
        // then the u64 alias pairs.
        long schemaBase = HeaderSize + (long)recordBytes;
        long hashBase = schemaBase + schemaBytes;
        long offsetBase = hashBase + (long)count * 4;
        // The alias-count terms cancel (2 * 4 * aliasCount - 8 * aliasCount), so this is
        // offsetBase plus count * 2, rounded up to four bytes. Example: count 3, recordBytes 100
        // and schemaBytes 40 give schemaBase 124, hashBase 164 and offsetBase 176; 6 offset bytes
        // plus 2 padding put aliasBase at 184.
        long aliasBase = HeaderSize + (long)recordBytes + schemaBytes + 2 * (3L * count + (count & 1) + 4L * aliasCount) - 8L * aliasCount;
        long bodyEnd = HeaderSize + recordBytes;

        // All sums are long, so large header values cannot wrap before the comparison.
        if (bodyEnd > bytes.Length || offsetBase + (long)count * 2 > bytes.Length || aliasBase < 0
            || aliasBase + (long)8 * aliasCount > bytes.Length)
        {
            error = "declared region sizes run past the end of the file";
            return false;
        }

        // Walk the record bodies to find where each one starts. A record is one
        // big-endian u32 naming its schema inside the schema region, followed
        // by exactly fieldCount u32 value slots.
        int[] recordOffsets = new int[count];
        int cursor = HeaderSize;
        // A count of zero gives a view with an empty offset array.
        for (uint index = 0; index < count; index++)
        {
            if (cursor + 4 > bodyEnd)
            {
                error = $"record {index} starts past the end of the record region";
                return false;
            }
            recordOffsets[index] = cursor;
            int stride, fieldCount;
            // bodyEnd equals schemaBase here, so the schema reference resolves exactly as later
            // readers resolve it.
            if (!TryReadSchemaHeader(bytes, cursor, (int)bodyEnd, (int)hashBase, out stride, out fieldCount))
            {
                error = $"record {index} has an unreadable schema";
                return false;
            }
            // A record is 4 bytes of schema reference plus 4 per field; 3 fields take 16 bytes.
            long next = 4L + (long)fieldCount * 4;
            if (cursor + next > bodyEnd)
            {
                error = $"record {index} overruns the record region";
                return false;
            }
            // The cast keeps its value because cursor + next was just checked against bodyEnd.
            cursor += (int)next;
        }
        // Every boundary was checked against bytes.Length, so the int casts keep their values.
        view = new GdbView(bytes, recordOffsets, (int)schemaBase, (int)hashBase, (int)offsetBase, (int)aliasBase, (int)aliasCount);
        return true;
    }

    /// <summary>File offset of the record body. The body there begins with the
    /// u32 schema reference, then each declared field's value slot in
    /// declaration order.</summary>
    public int RecordOffset(int index) => _recordOffsets[index];

    /// <summary>The record's own name hash, from the hash region.</summary>
    public uint RecordHash(int index) => ReadU32(_bytes, HashBase + index * 4);

    /// <summary>One record's own name, or empty when the name section does not
    /// carry one.</summary>
    public string RecordName(int index)
        => RecordNames.TryGetValue(RecordHash(index), out string? name) ? name : string.Empty;

    /// <summary>Binary-search the hash region (records are sorted by hash) for an entry point.</summary>
    public bool TryLookup(uint hash, out int index)
    {
        // lower_bound over the hash region: first record index whose hash is
        // >= hash.
        int lo = 0, hi = RecordCount;
        while (lo < hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (ReadU32(_bytes, HashBase + mid * 4) < hash) lo = mid + 1; else hi = mid;
        }
        index = lo;
        // On a miss, index keeps the lower bound until the alias fallback overwrites it. The
        // fallback makes only one hop, because TryLookupEntry never consults the alias table, so
        // alias chains cannot loop.
        if (lo < RecordCount && ReadU32(_bytes, HashBase + lo * 4) == hash) return true;
        // Not a record hash: try the alias table, whose (key, target) pairs
        // forward this hash to another record hash.
        return TryResolveAlias(hash, out uint target) && TryLookupEntry(target, out index);
    }

    /// <summary>The alias table's name target for a declared alias key.</summary>
    public bool TryResolveAlias(uint alias, out uint target)
    {
        target = 0;
        int low = 0, high = AliasCount;
        while (low < high)
        {
            int mid = low + (high - low) / 2;
            // The alias keys must be sorted ascending. Each pair is 8 bytes, and the key is its
            // first word.
            if (ReadU32(_bytes, AliasBase + mid * 8) < alias) low = mid + 1; else high = mid;
        }
        if (low >= AliasCount || ReadU32(_bytes, AliasBase + low * 8) != alias) return false;
        target = ReadU32(_bytes, AliasBase + low * 8 + 4);
        return true;
    }

    /// <summary>
    /// Every (alias key, target) pair, in the file's sorted order.
    /// </summary>
    public IEnumerable<(uint Alias, uint Target)> AliasPairs()
    {
        for (int i = 0; i < AliasCount; i++)
        {
            int at = AliasBase + i * 8;
            yield return (ReadU32(_bytes, at), ReadU32(_bytes, at + 4));
        }
    }

    /// <summary>One alias declaration by table position: (alias key, name target).</summary>
    internal void AliasPair(int index, out uint alias, out uint target)
    {
        int at = AliasBase + index * 8;
        alias = ReadU32(_bytes, at);
        target = ReadU32(_bytes, at + 4);
    }

    /// <summary>
    /// The leftmost lower_bound, with no alias fallback — <see cref="TryLookup"/>
    /// calls this with a *target* hash, which must not re-enter the alias table.
    /// </summary>
    private bool TryLookupEntry(uint hash, out int index)
    {
        int lo = 0, hi = RecordCount;
        while (lo < hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (ReadU32(_bytes, HashBase + mid * 4) < hash)
                lo = mid + 1;
            else
                hi = mid;
        }
        index = lo;
        return lo < RecordCount && ReadU32(_bytes, HashBase + lo * 4) == hash;
    }

    /// <summary>
    /// Every named field of one record, in the schema's derived slot order.
    /// Each field carries its raw 32-bit slot together with its resolved name
    /// and value text. Out-of-range index yields an empty list.
    /// </summary>
    public List<GdbField> Fields(int index)
    {
        if (index < 0 || index >= RecordCount) return new List<GdbField>();
        int start = _recordOffsets[index];
        if (!TryReadSchemaHeader(_bytes, start, SchemaBase, HashBase, out _, out int count))
            return new List<GdbField>();
        var fields = new List<GdbField>(count);
        // Order and length follow DeclaredFields, which can stop before count. count only sizes
        // the list.
        foreach (var (fieldHash, type, raw) in DeclaredFields(index))
            fields.Add(Named(fieldHash, type, raw));
        return fields;
    }

    /// <summary>Wrap a raw slot with its field name and resolved value text.</summary>
    private GdbField Named(uint fieldHash, GdbFieldType type, uint raw)
    {
        Names.TryGetValue(fieldHash, out string? name);
        return new GdbField(fieldHash, type, raw, name ?? string.Empty, ResolveValueText(type, raw));
    }

    /// <summary>The text a slot's value hashes to, under the slot's declared
    /// type. String-hash and enum values resolve through the string table;
    /// reference and record-concept values resolve through the record names;
    /// everything else carries no text.</summary>
    private string ResolveValueText(GdbFieldType type, uint raw) => type switch
    {
        GdbFieldType.String or GdbFieldType.Enum =>
            Names.TryGetValue(raw, out string? text) ? text : string.Empty,
        GdbFieldType.Reference or GdbFieldType.ResourceReference =>
            RecordNames.TryGetValue(raw, out string? record) ? record : string.Empty,
        _ => string.Empty,
    };

    /// <summary>How many named fields a record declares (0 if unreadable).</summary>
    public int FieldCount(int index)
        => TryReadSchemaHeader(_bytes, _recordOffsets[index], SchemaBase, HashBase, out _, out int count) ? count : 0;

    /// <summary>
    /// A named field's slot, but only when this record's own schema declares it.
    /// A record without the field returns false, and a mismatched type code
    /// fails the same way: a declared field is only taken at its declared type.
    /// </summary>
    public bool TryFindLocal(int index, uint fieldHash, int expectedType, out GdbField found)
    {
        found = default;
        if (!TryFindLocalRaw(index, fieldHash, expectedType, out uint raw, out GdbFieldType type))
            return false;
        found = Named(fieldHash, type, raw);
        return true;
    }

    /// <summary>
    /// First declared field with this hash at the expected type (any type when
    /// negative), walking the record's schema in declaration order. A schema
    /// may declare the same field hash twice; later occurrences are skipped
    /// only when the first one matches.
    /// </summary>
    public bool TryFindFirst(int index, uint fieldHash, int expectedType, out GdbField found)
    {
        foreach (var (hash, type, raw) in RawFields(index))
        {
            if (hash != fieldHash) continue;
            // A type mismatch moves on to later declarations of the same hash.
            if (expectedType >= 0 && (byte)type != expectedType) continue;
            found = Named(hash, type, raw);
            return true;
        }
        found = default;
        return false;
    }

    /// <summary>
    /// One record's own named slot by hash, declaration order, at the expected
    /// type: the schema says where its body slot sits, and nothing is borrowed
    /// from any other record.
    /// </summary>
    public bool TryFindLocalRaw(int index, uint fieldHash, int expectedType, out uint raw, out GdbFieldType type)
    {
        raw = 0;
        if (!TryFindValueSlot(index, fieldHash, expectedType, out int slot, out type))
            return false;
        raw = ReadU32(_bytes, slot);
        return true;
    }

    /// <summary>
    /// File offset of one named field's value slot by the record's own schema,
    /// bounds-checked and declared-type-checked.
    ///
    /// The first declaration of the hash decides: its value slot sits at
    /// `record + 4 + ordinal * 4`, and its type code is the top byte of the
    /// schema's second-region entry at the same ordinal.
    /// </summary>
    public bool TryFindValueSlot(int index, uint fieldHash, int expectedType, out int slot, out GdbFieldType type)
    {
        slot = -1;
        // Bool is only the failure placeholder; check the return value.
        type = GdbFieldType.Bool;
        if (index < 0 || index >= RecordCount) return false;
        int start = _recordOffsets[index];
        if (!TryReadSchemaHeader(_bytes, start, SchemaBase, HashBase, out int schemaOffset, out int count)) return false;
        int hashes = schemaOffset + 4;
        int slots = hashes + count * 4;
        for (int ordinal = 0; ordinal < count; ordinal++)
        {
            if (ReadU32(_bytes, hashes + ordinal * 4) != fieldHash) continue;
            uint derived = ReadU32(_bytes, slots + ordinal * 4);
            var fieldType = (GdbFieldType)(byte)(derived >> 24);
            // A wrong type on the first matching declaration fails outright. Unlike TryFindFirst,
            // later declarations of the same hash are not tried.
            if (expectedType >= 0 && (byte)fieldType != expectedType) return false;
            int at = start + 4 + ordinal * 4;
            // The value slot must end inside the record body.
            if (at + 4 > BodyEnd) return false;
            slot = at;
            type = fieldType;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Every raw field slot in declaration order: the n-th field hash of the
    /// record's schema, the type code in the top byte of the n-th u32 of the
    /// schema's second region, and the n-th u32 of the record body.
    /// </summary>
    /// <remarks>
    /// A struct enumerator, so walking the fields of many records allocates
    /// nothing. The constructor is internal so `RawFields` is the only way to
    /// get one, and it already bounds-checks the record once instead of on
    /// every probe.
    /// </remarks>
    public RawFieldList RawFields(int index)
    {
        if (index < 0 || index >= RecordCount)
            return default;
        int start = _recordOffsets[index];
        if (!TryReadSchemaHeader(_bytes, start, SchemaBase, HashBase, out int schemaOffset, out int count))
            return default;
        return new RawFieldList(_bytes, start, schemaOffset + 4, count, BodyEnd);
    }

    /// <summary>
    /// Every declared slot visited through the derived slot index in the low
    /// 24 bits of each second-region entry: the field hash, type code and body
    /// value are all read at that derived slot.
    /// </summary>
    public DeclaredFieldList DeclaredFields(int index)
    {
        if (index < 0 || index >= RecordCount)
            return default;
        int start = _recordOffsets[index];
        if (!TryReadSchemaHeader(_bytes, start, SchemaBase, HashBase, out int schemaOffset, out int count))
            return default;
        return new DeclaredFieldList(_bytes, start, schemaOffset + 4, count, BodyEnd);
    }

    /// <summary>
    /// The low byte of the record's schema header word (0 when the index is out
    /// of range or the schema is unreadable).
    /// </summary>
    public byte RecordSchemaFlags(int index)
    {
        if (index < 0 || index >= RecordCount)
            return 0;
        int start = _recordOffsets[index];
        if (!TryReadSchemaHeader(_bytes, start, SchemaBase, HashBase, out int schemaOffset, out _))
            return 0;
        // The cast keeps the low byte of the big-endian word; the upper 24 bits are the field
        // count.
        return (byte)ReadU32(_bytes, schemaOffset);
    }

    /// <summary>
    /// An out-of-range offset reads as 0, which cannot be told apart from a stored zero.
    /// </summary>
    public uint ReadU32At(int at)
        => at < 0 || at + 4 > _bytes.Length ? 0 : ReadU32(_bytes, at);

    public float ReadF32At(int at) => BitConverter.Int32BitsToSingle((int)ReadU32At(at));

    /// <summary>
    /// A record's payload region (after its schema reference and slots), capped
    /// at the next record's start and at 512 bytes.
    /// </summary>
    public bool TryPayloadRange(int index, out int start, out int end)
    {
        start = 0;
        end = 0;
        if (index < 0 || index >= RecordCount)
            return false;
        int recordStart = _recordOffsets[index];
        if (!TryReadSchemaHeader(_bytes, recordStart, SchemaBase, HashBase, out _, out int fieldCount))
            return false;
        // The payload starts after the schema reference and the field slots. Example: a record at
        // 100 with 3 fields starts its payload at 116; with the next record at 140, the range is
        // 116..140.
        start = recordStart + 4 + fieldCount * 4;
        if (start > BodyEnd)
            return false;
        end = index + 1 < RecordCount ? _recordOffsets[index + 1] : BodyEnd;
        end = Math.Min(end, start + 512);
        // Fewer than 4 payload bytes counts as no payload.
        return start + 4 <= end;
    }

    /// <summary>
    /// Where a tested field actually lives for this record: its own record, or
    /// a record it inherits from through its parent reference, at most 64
    /// levels up. The index of the record its slot was read from is returned,
    /// so a patch can be made there.
    /// </summary>
    public bool TryFindFieldOwner(int index, uint fieldHash, int expectedType, out GdbField found, out int owner)
    {
        found = default;
        owner = -1;
        int at = index;
        // The 64-level cap ends walks through parent cycles longer than one record.
        for (int levels = 0; levels < 64; levels++)
        {
            if (TryFindLocalRaw(at, fieldHash, expectedType, out uint raw, out GdbFieldType type))
            {
                found = Named(fieldHash, type, raw);
                owner = at;
                return true;
            }
            // The walk ends at a record with no Reference-typed parent slot, or with a parent hash
            // of 0.
            if (!TryFindLocalRaw(at, HashParent, (int)GdbFieldType.Reference, out uint parent, out _) || parent == 0)
                return false;
            // A record whose parent resolves to itself stops here rather than using up all 64
            // levels. TryLookup may forward the parent hash through one alias.
            if (!TryLookup(parent, out int parentIndex) || parentIndex == at)
                return false;
            at = parentIndex;
        }
        return false;
    }

    /// <summary>
    /// Three float-stored field values of one record by declared hash, at
    /// their declared type. Rejects non-finite values.
    /// </summary>
    public bool TryReadVec3Record(int index, out float x, out float y, out float z)
    {
        x = y = z = 0;
        if (!TryFindLocalRaw(index, HashVecX, (int)GdbFieldType.Float, out uint rawX, out _)
            || !TryFindLocalRaw(index, HashVecY, (int)GdbFieldType.Float, out uint rawY, out _)
            || !TryFindLocalRaw(index, HashVecZ, (int)GdbFieldType.Float, out uint rawZ, out _))
            return false;
        x = BitConverter.Int32BitsToSingle((int)rawX);
        y = BitConverter.Int32BitsToSingle((int)rawY);
        z = BitConverter.Int32BitsToSingle((int)rawZ);
        // The out values are set even when a non-finite component makes the result false.
        return float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z);
    }

    /// <summary>
    /// The W float of the record a hash resolves to, through the same lookup
    /// as <see cref="TryReadVec3Ref"/>. Rejects non-finite values.
    /// </summary>
    public bool TryReadVecWRef(uint hash, out float w)
    {
        w = 0;
        if (!TryLookup(hash, out int index) || !TryFindLocalRaw(index, HashVecW, (int)GdbFieldType.Float, out uint raw, out _))
            return false;
        w = BitConverter.Int32BitsToSingle((int)raw);
        return float.IsFinite(w);
    }

    public bool TryReadVec3Ref(uint hash, out float x, out float y, out float z)
    {
        x = y = z = 0;
        return TryLookup(hash, out int index) && TryReadVec3Record(index, out x, out y, out z);
    }

    /// <summary>
    /// Resolve a record's schema block: the record's first u32 is the schema's
    /// offset from the start of the schema region, and the schema's first u32
    /// carries the field count in its upper 24 bits. The schema then holds
    /// fieldCount field hashes followed by fieldCount type/slot entries.
    /// </summary>
    private static bool TryReadSchemaHeader(byte[] bytes, int record, int schemaBase, int hashBase, out int schemaOffset, out int fieldCount)
    {
        schemaOffset = 0;
        fieldCount = 0;
        if (record + 4 > schemaBase)
            return false;
        uint rel = ReadU32(bytes, record);
        long target = (long)schemaBase + rel;
        if (target + 4 > hashBase)
            return false;
        schemaOffset = (int)target;
        // Shifting right by 8 keeps the upper 24 bits; the low byte is what RecordSchemaFlags
        // returns. Each field takes 8 schema bytes (hash plus type/slot entry), so 3 fields need 4
        // + 24 = 28 bytes before hashBase.
        long count = ReadU32(bytes, schemaOffset) >> 8;
        // A count above 0x100 that would run past the schema region falls back
        // to a count taken from the header's leading bytes.
        if (count > 0x100)
        {
            int at = schemaOffset;
            long typed = (bytes[at] | (long)bytes[at + 1] << 8) + bytes[at + 2];
            if (schemaOffset + 4 + count * 8 > hashBase)
                count = typed;
        }
        // A fallback count gets no extra allowance: it must pass this same bounds check, or the
        // record's schema is unreadable.
        if (count < 0 || schemaOffset + 4 + count * 8 > hashBase)
            return false;
        fieldCount = (int)count;
        return true;
    }

    /// <summary>
    /// Build the string dictionary and the record-name map. The string table
    /// follows the alias pairs: a power-of-two word, the payload size, the
    /// entry count, then (u32 hash, NUL-terminated UTF-8 text) entries. Each
    /// alias pair whose key names a non-empty string binds that string to its
    /// target hash. Both tables are assigned in the finally block, so they are
    /// empty rather than missing when the section is absent or unreadable.
    /// </summary>
    private static void LoadMetadata(byte[] bytes, GdbView view, uint count)
    {
        Dictionary<uint, string> strings = new Dictionary<uint, string>();
        Dictionary<uint, string>? records = null;
        try
        {
            uint nameOffsetCount = ReadU32(bytes, 16);
            // The & applies to the whole sum, rounding it up to a four-byte boundary. Header word
            // 16 is the alias count TryParse reads, so one 8-byte (key, target) pair is read per
            // alias, and the string-table header follows them.
            long nameRegion = view.OffsetBase + count * 2L + 3L & -4L;
            long entries = nameRegion + nameOffsetCount * 8L;
            // Each early return still runs the finally block, which leaves both tables empty.
            if (entries + 12 > bytes.Length)
                return;
            uint rotationMask = ReadU32(bytes, (int)entries);
            // A zero or non-power-of-two word (0x18, for example) makes the section count as
            // absent. The word is not used beyond this check.
            if (rotationMask == 0 || (rotationMask & (rotationMask - 1)) != 0)
                return;
            uint stringEntryCount = ReadU32(bytes, (int)entries + 8);
            uint payloadBytes = ReadU32(bytes, (int)entries + 4);
            long payloadStart = entries + 12;
            long payloadEnd = payloadStart + payloadBytes;
            if (payloadEnd > bytes.Length)
                return;

            // Upper bound on the string count: each entry needs at least five bytes.
            strings.EnsureCapacity((int)Math.Min(stringEntryCount, payloadBytes / 5));
            long stringCursor = payloadStart;
            for (uint entry = 0; entry < stringEntryCount && stringCursor + 5 <= payloadEnd; entry++)
            {
                uint hash = ReadU32(bytes, (int)stringCursor);
                stringCursor += 4;
                long terminator = stringCursor;
                // A text with no NUL before payloadEnd runs to payloadEnd. The cursor then lands
                // past it and the loop ends.
                while (terminator < payloadEnd && bytes[terminator] != 0)
                    terminator++;
                // A hash listed twice keeps its later text.
                strings[hash] = Encoding.UTF8.GetString(bytes, (int)stringCursor, (int)(terminator - stringCursor));
                stringCursor = terminator + 1;
            }

            // Only pairs whose key has a string add a name, so the string count bounds the
            // capacity.
            records = new Dictionary<uint, string>((int)Math.Min(nameOffsetCount, (uint)strings.Count));
            for (uint slot = 0; slot < nameOffsetCount; slot++)
            {
                long at = nameRegion + slot * 8L;
                if (at + 8 > bytes.Length) break;
                uint rotated = ReadU32(bytes, (int)at);
                uint hash = ReadU32(bytes, (int)at + 4);
                // A key with no string or an empty string binds nothing. When two pairs share a
                // target hash, the later pair's name wins.
                if (strings.TryGetValue(rotated, out string? name) && name.Length != 0)
                    records[hash] = name;
            }
        }
        // Falls through to the table assignment below.
        catch (Exception)
        {
        }
        finally
        {
            view._names = strings;
            // Written last, so EnsureMetadata's unlocked check only sees a
            // finished table.
            Volatile.Write(ref view._recordNames, records ?? new Dictionary<uint, string>());
        }
    }

    /// <summary>
    /// This reads big-endian and throws when fewer than four bytes remain at the offset, so callers
    /// bounds-check first.
    /// </summary>
    private static uint ReadU32(byte[] data, int at) => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at, 4));

    // Field hash of a record's parent reference; its slot holds the parent's
    // record hash, resolvable with TryLookup.
    public const uint HashParent = 1600329685u;

    public const int HeaderSize = 24;

    // Field hashes of a record's vector components, each stored as float bits
    // on a GdbFieldType.Float slot.
    public const uint HashVecX = 84696391u;
    public const uint HashVecY = 84696390u;
    public const uint HashVecZ = 84696389u;
    public const uint HashVecW = 84696392u;
    /// <summary>
    /// A record's declared fields in declaration order: field hash, type tag
    /// from the top byte of the schema's second-region entry, and the body slot
    /// at the same ordinal.
    /// </summary>
    public readonly struct RawFieldList : IEnumerable<(uint Hash, GdbFieldType Type, uint RawValue)>
    {
        private readonly byte[] _bytes;
        private readonly int _record;
        private readonly int _hashes;
        private readonly int _count;
        private readonly int _bodyEnd;

        internal RawFieldList(byte[] bytes, int record, int hashes, int count, int bodyEnd)
        {
            _bytes = bytes;
            _record = record;
            _hashes = hashes;
            _count = count;
            _bodyEnd = bodyEnd;
        }

        public Enumerator GetEnumerator() => new Enumerator(_bytes, _record, _hashes, _count, _bodyEnd);

        IEnumerator<(uint Hash, GdbFieldType Type, uint RawValue)> IEnumerable<(uint Hash, GdbFieldType Type, uint RawValue)>.GetEnumerator()
            => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public struct Enumerator : IEnumerator<(uint Hash, GdbFieldType Type, uint RawValue)>
        {
            private readonly byte[] _bytes;
            private readonly int _record;
            private readonly int _hashes;
            private readonly int _count;
            private readonly int _bodyEnd;
            private int _at;

            internal Enumerator(byte[] bytes, int record, int hashes, int count, int bodyEnd)
            {
                _bytes = bytes;
                _record = record;
                _hashes = hashes;
                _count = count;
                _bodyEnd = bodyEnd;
                _at = -1;
            }

            public bool MoveNext()
            {
                int next = _at + 1;
                // The walk stops at the declared count or at the first value slot that would cross
                // the body end, whichever comes first.
                if (next >= _count || _record + 4 + next * 4 + 4 > _bodyEnd)
                    return false;
                _at = next;
                return true;
            }

            public readonly (uint Hash, GdbFieldType Type, uint RawValue) Current
            {
                get
                {
                    // The first schema array holds the field hashes. The second starts count * 4
                    // bytes later.
                    uint ownerIndex = ReadU32(_bytes, _hashes + _at * 4);
                    uint derived = ReadU32(_bytes, _hashes + _count * 4 + _at * 4);
                    var type = (GdbFieldType)(byte)(derived >> 24);
                    return (ownerIndex, type, ReadU32(_bytes, _record + 4 + _at * 4));
                }
            }

            readonly object System.Collections.IEnumerator.Current => Current;

            public void Reset() => _at = -1;

            public readonly void Dispose()
            {
            }
        }
    }
    public readonly struct DeclaredFieldList : IEnumerable<(uint Hash, GdbFieldType Type, uint RawValue)>
    {
        private readonly byte[] _bytes;
        private readonly int _record;
        private readonly int _hashes;
        private readonly int _count;
        private readonly int _bodyEnd;

        internal DeclaredFieldList(byte[] bytes, int record, int hashes, int count, int bodyEnd)
        {
            _bytes = bytes;
            _record = record;
            _hashes = hashes;
            _count = count;
            _bodyEnd = bodyEnd;
        }

        public Enumerator GetEnumerator() => new Enumerator(_bytes, _record, _hashes, _count, _bodyEnd);

        IEnumerator<(uint Hash, GdbFieldType Type, uint RawValue)> IEnumerable<(uint Hash, GdbFieldType Type, uint RawValue)>.GetEnumerator()
            => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public struct Enumerator : IEnumerator<(uint Hash, GdbFieldType Type, uint RawValue)>
        {
            private readonly byte[] _bytes;
            private readonly int _record;
            private readonly int _hashes;
            private readonly int _count;
            private readonly int _bodyEnd;
            private int _at;
            private int _slot;

            internal Enumerator(byte[] bytes, int record, int hashes, int count, int bodyEnd)
            {
                _bytes = bytes;
                _record = record;
                _hashes = hashes;
                _count = count;
                _bodyEnd = bodyEnd;
                _at = -1;
                _slot = 0;
            }

            public bool MoveNext()
            {
                int next = _at + 1;
                if (next >= _count)
                    return false;
                // Only the low 24 bits are the slot index; the top byte is the type code. The mask
                // also makes the value non-negative.
                int derived = (int)ReadU32(_bytes, _hashes + _count * 4 + next * 4) & 0x00FFFFFF;
                // An out-of-range slot index ends the whole walk instead of skipping that entry,
                // so later declarations are not visited.
                if (derived < 0 || derived >= _count || _record + 4 + derived * 4 + 4 > _bodyEnd)
                    return false;
                _at = next;
                _slot = derived;
                return true;
            }

            public readonly (uint Hash, GdbFieldType Type, uint RawValue) Current
            {
                get
                {
                    // Hash, type and value are all read at the derived slot, not at the
                    // declaration position _at.
                    uint ownerIndex = ReadU32(_bytes, _hashes + _slot * 4);
                    uint derived = ReadU32(_bytes, _hashes + _count * 4 + _slot * 4);
                    return (ownerIndex, (GdbFieldType)(byte)(derived >> 24), ReadU32(_bytes, _record + 4 + _slot * 4));
                }
            }

            readonly object System.Collections.IEnumerator.Current => Current;

            public void Reset()
            {
                _at = -1;
                _slot = 0;
            }

            public readonly void Dispose()
            {
            }
        }
    }
}
