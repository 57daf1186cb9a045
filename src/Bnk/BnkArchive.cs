/*
 * Opens BNK archives from a file path, a caller-supplied mapped range or an in-memory byte array,
 * and reads their entries' bytes. Parse reads a 16-byte header, gathers and inflates the file
 * table for format 2, 3 or 4, and turns it into BnkEntry records; the constructor then keeps the
 * stream or mapping that entry data is read from. Reads go through ReadEntryRange, which copies
 * stored bytes directly or inflates fixed-size compressed chunks, sequentially or on the thread
 * pool. A format-4 archive has no data of its own until AttachData supplies the sibling ".dat"
 * stream, and ReadEntry* throws until then. Stream reads share one lock, while mapped reads and
 * chunk inflation open their own views.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Peldelix.Core;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Bnk;

/// <summary>
/// Reader for BNK archives: a compressed file table followed by raw or chunk-compressed entry
/// data, which a separate-data archive keeps in a sibling ".bnk.dat".
/// </summary>
public sealed class BnkArchive : IDisposable
{
    /// <summary>
    /// Each file-table chunk starts with 8 bytes; only the first 4, a big-endian stored size, are
    /// read.
    /// </summary>
    private const int ChunkHeaderSize = 8;
    /// <summary>
    /// Header bytes before the first table chunk: a 4-byte table offset, a 4-byte format word and a
    /// 1-byte compressed-data flag.
    /// </summary>
    private const int V3HeaderSize = 9;
    /// <summary>
    /// Within a compressed entry's stored bytes, chunk N starts at N * 0x8000, and every chunk but
    /// the last fills its whole slot.
    /// </summary>
    private const int CompressedChunkSize = 0x8000;
    // Format version of an archive whose data section lives in a sibling ".bnk.dat".
    private const uint FormatSeparateData = 0x4;
    private const int SeparateDataNameTrailer = 28; // bytes following each name in a separate-data table, skipped

    /// <summary>Backing stream. Reads are synchronised because an archive is shared process-wide.</summary>
    private Stream _stream;
    /// <summary>
    /// For format 3 this is the table offset word, to which every entry offset is added; for
    /// formats 2 and 4 it is 0 and unused.
    /// </summary>
    private readonly uint _dataBaseOffset;
    /// <summary>
    /// True for formats 2 and 4, whose entry offsets are positions in the data stream itself.
    /// </summary>
    private readonly bool _offsetsAreAbsolute;
    /// <summary>
    /// Mapped view of the data; when null, reads fall back to seeking the locked _stream.
    /// </summary>
    private BnkMappedRange _range;
    /// <summary>
    /// Only an owned range is disposed with the archive; TryOpenMapped leaves ownership with its
    /// caller.
    /// </summary>
    private bool _ownsRange;
    /// <summary>
    /// Starts false only for format 4, and AttachData sets it.
    /// </summary>
    private bool _hasData;

    /// <summary>
    /// Below this many chunks an entry is inflated on the calling thread.
    /// </summary>
    private const int ParallelInflateChunks = 64;
    private readonly object _streamLock = new();

    /// <summary>
    /// Stores what Parse derived; for format 4 Parse has already swapped the stream for Stream.Null
    /// and dropped the range, so both are replaced later by AttachData.
    /// </summary>
    private BnkArchive(
        string archivePath,
        Stream stream,
        int formatVersion,
        bool fileDataCompressed,
        uint dataBaseOffset,
        bool offsetsAreAbsolute,
        IReadOnlyList<BnkEntry> entries,
        BnkMappedRange range,
        bool ownsRange)
    {
        ArchivePath = archivePath;
        _stream = stream;
        _range = range;
        _ownsRange = ownsRange;
        FormatVersion = formatVersion;
        FileDataCompressed = fileDataCompressed;
        _dataBaseOffset = dataBaseOffset;
        _offsetsAreAbsolute = offsetsAreAbsolute;
        Entries = entries;
        // A separate-data archive carries no file data of its own: its entries point into a
        // sibling ".dat" file that has to be attached (AttachData) for them to be readable.
        DataIsSeparate = formatVersion == FormatSeparateData;
        _hasData = !DataIsSeparate;
    }

    public string ArchivePath { get; }
    public string ArchiveName => Path.GetFileNameWithoutExtension(ArchivePath);
    public int FormatVersion { get; }
    public bool FileDataCompressed { get; }
    public IReadOnlyList<BnkEntry> Entries { get; }

    /// <summary>
    /// True when reads are served from a mapped range instead of the locked stream.
    /// </summary>
    public bool IsMapped => _range is not null;

    /// <summary>True when this archive keeps its file data in a sibling "&lt;name&gt;.bnk.dat".</summary>
    public bool DataIsSeparate { get; }

    /// <summary>
    /// Whether the archive's own file data is accessible: always for the older formats (it follows
    /// the header), only after AttachData for a separate-data archive.
    /// </summary>
    public bool HasData => _hasData;

    /// <summary>
    /// Opens the bank read-only while letting other processes read, write or delete it, and maps it
    /// when TryMapFile allows; when mapping is not possible, range stays null and reads go through
    /// the stream. A format-4 bank whose ".dat" is absent still opens, but HasData stays false.
    /// </summary>
    public static bool TryOpen(string path, out BnkArchive archive, out string error)
    {
        archive = null;
        error = string.Empty;
        FileStream mapped = null;
        BnkMappedRange range = null;
        try
        {
            mapped = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            BnkMappedRange.TryMapFile(mapped, out range);
            // Parse is told the archive owns the mapping; for format 4 it releases both the stream
            // and the mapping before returning.
            archive = Parse(path, mapped, range, true);
            // The archive owns the stream and the mapping from here on.
            mapped = null;
            // Clearing the locals keeps the catch block from disposing what the archive now owns;
            // the archive's own Dispose releases them instead.
            range = null;
            // The sibling name is the full bank path plus ".dat", e.g. "music.bnk" becomes
            // "music.bnk.dat".
            var dataPath = path + ".dat";
            if (archive.DataIsSeparate && File.Exists(dataPath))
            {
                mapped = new FileStream(dataPath, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                BnkMappedRange.TryMapFile(mapped, out range);
                archive.AttachData(mapped, range, true);
            }
            return true;
        }
        catch (Exception exception)
        {
            // Any failure, including one while attaching the ".dat", disposes what is still held
            // locally and reports only the exception message.
            range?.Dispose();
            mapped?.Dispose();
            archive?.Dispose();
            archive = null;
            error = exception.Message;
            return false;
        }
    }

    /// <summary>Heap held by an attached "&lt;name&gt;.bnk.dat" (non-zero only when held as a managed array).</summary>
    public long AttachedHeapBytes { get; private set; }

    /// <summary>
    /// Attach a separate-data archive's ".bnk.dat". The stream is owned from here on, and until it
    /// is attached the archive's entries are unreachable: ReadEntry* throws.
    /// </summary>
    public void AttachData(Stream stream, BnkMappedRange range, bool ownsRange = false)
    {
        // Only a format-4 archive accepts data, and only once.
        if (!DataIsSeparate)
        {
            throw new InvalidOperationException(ArchivePath + " keeps its data in the bank itself");
        }
        if (_hasData)
        {
            throw new InvalidOperationException(ArchivePath + " already has its data attached");
        }
        // The previous _stream is replaced without being disposed; after Parse it is Stream.Null
        // for this format.
        _stream = stream;
        _range = range;
        _ownsRange = ownsRange;
        _hasData = true;
        // Counts the stream length only for an unmapped MemoryStream, e.g. a 2 MB ".dat" held in
        // memory reports 2097152; a mapped or file-backed ".dat" reports 0.
        AttachedHeapBytes = range == null && stream is MemoryStream ? stream.Length : 0;
    }

    /// <summary>
    /// Parses from a stream opened over the caller's range; ownsRange is false, so disposing the
    /// archive leaves the range alive.
    /// </summary>
    public static bool TryOpenMapped(
        string virtualName,
        BnkMappedRange range,
        out BnkArchive archive,
        out string error)
    {
        archive = null;
        error = string.Empty;
        try
        {
            archive = Parse(virtualName, range.OpenStream(), range);
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Hands out a zero-copy slice of the mapping for a stored (uncompressed) entry; compressed
    /// entries and unmapped archives return false so the caller reads through ReadEntryRange
    /// instead.
    /// </summary>
    public bool TryMapEntry(BnkEntry entry, out BnkMappedRange range)
    {
        range = null;
        if (_range is null || entry.IsCompressed)
        {
            return false;
        }
        var offset = GetEntryDataOffset(entry);
        // Written as Size > Length - offset so the bound check cannot overflow; e.g. a 1000-byte
        // range, offset 900 and size 200 fails because 200 > 100.
        if (offset < 0 || entry.Size > _range.Length - offset)
        {
            return false;
        }
        range = _range.Slice(offset, entry.Size);
        return true;
    }

    /// <summary>
    /// The MemoryStream is read-only and there is no range, so every read locks and seeks this
    /// stream.
    /// </summary>
    public static bool TryOpenBytes(
        string virtualName,
        byte[] bytes,
        out BnkArchive archive,
        out string error)
    {
        archive = null;
        error = string.Empty;
        try
        {
            archive = Parse(virtualName, new MemoryStream(bytes, false));
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Header layout: big-endian table offset at byte 0, big-endian format word at byte 4,
    /// data-compressed flag at byte 8. At least 17 bytes are required, a 9-byte header plus one
    /// chunk header.
    /// </summary>
    private static BnkArchive Parse(string path, Stream stream, BnkMappedRange range = null, bool ownsRange = false)
    {
        var length = stream.Length;
        if (length < V3HeaderSize + ChunkHeaderSize)
        {
            throw new InvalidDataException(path + " is too small to contain a valid BNK header");
        }

        Span<byte> headerBytes = stackalloc byte[16];
        stream.Position = 0;
        ReadExact(stream, headerBytes);
        var tableOffset = BinaryPrimitives.ReadUInt32BigEndian(headerBytes);
        var formatVersion = BinaryPrimitives.ReadUInt32BigEndian(headerBytes[4..]);
        var fileDataCompressed = headerBytes[8] != 0;

        // Format 2 keeps its table after the data, from the table offset to the end of the bank;
        // formats 3 and 4 keep it between the header and the table offset word.
        if (formatVersion is not 2 and not 3 and not 4)
        {
            throw new InvalidDataException($"unsupported BNK format word 0x{formatVersion:x8} in {path}");
        }
        if (tableOffset > length)
        {
            throw new InvalidDataException("BNK table offset exceeds bank size in " + path);
        }

        byte[] table;
        uint dataBaseOffset;
        bool dataOffsetsAreAbsolute;

        if (formatVersion == 2)
        {
            // No terminator is required here; chunks run until a zero size or the end of the bank.
            table = ReadCompressedTableChunks(stream, tableOffset, (ulong)length, false);
            dataBaseOffset = 0;
            dataOffsetsAreAbsolute = true;
        }
        else if (formatVersion == FormatSeparateData)
        {
            // The compressed table is the whole file; the data section lives in "<name>.bnk.dat".
            table = ReadCompressedTableChunks(stream, V3HeaderSize, tableOffset, false);
            dataBaseOffset = 0;
            dataOffsetsAreAbsolute = true;
        }
        else
        {
            // Format 3: the table ends at this offset, and entry offsets count from here, e.g.
            // offset word 0x1000 and entry offset 0x20 give data at 0x1020.
            var dataOffset = tableOffset;
            // Format 3 requires a zero-size chunk before the data offset.
            table = ReadCompressedTableChunks(stream, V3HeaderSize, dataOffset, true);
            dataBaseOffset = dataOffset;
            dataOffsetsAreAbsolute = false;
        }

        var entries = formatVersion == FormatSeparateData
            ? ParseSeparateDataEntryTable(table, fileDataCompressed, path)
            : ParseEntryTable(table, fileDataCompressed, path);

        // A separate-data bank holds nothing but its table; its data is attached later.
        if (formatVersion == FormatSeparateData)
        {
            // The bank stream and owned mapping are released at once, since all reads will come
            // from the attached ".dat".
            stream.Dispose();
            if (ownsRange)
            {
                range?.Dispose();
            }
            stream = Stream.Null;
            range = null;
            ownsRange = false;
        }

        return new BnkArchive(
            path,
            stream,
            (int)formatVersion,
            fileDataCompressed,
            dataBaseOffset,
            dataOffsetsAreAbsolute,
            entries,
            range,
            ownsRange);
    }

    /// <summary>
    /// Walks chunk headers from chunkOffset while a full header still fits before chunkLimit, e.g.
    /// a chunk at 9 with stored size 0x40 moves the cursor to 9 + 8 + 0x40 = 0x51. A zero stored
    /// size ends the walk. Chunk payloads are concatenated in order and inflated as one compressed
    /// stream.
    /// </summary>
    private static byte[] ReadCompressedTableChunks(
        Stream stream,
        ulong chunkOffset,
        ulong chunkLimit,
        bool hasZeroTerminator)
    {
        var chunks = new List<byte[]>();
        var terminated = false;
        Span<byte> chunkHeader = stackalloc byte[ChunkHeaderSize];

        while (chunkOffset + ChunkHeaderSize <= chunkLimit)
        {
            stream.Position = (long)chunkOffset;
            ReadExact(stream, chunkHeader);
            var storedSize = BinaryPrimitives.ReadUInt32BigEndian(chunkHeader);
            if (storedSize == 0)
            {
                terminated = true;
                break;
            }

            // Computed in ulong, so a large stored size cannot wrap before being compared with the
            // limit.
            var nextOffset = chunkOffset + ChunkHeaderSize + storedSize;
            if (nextOffset > chunkLimit)
            {
                throw new InvalidDataException("compressed file-table chunk exceeds bank bounds");
            }

            // The int cast follows the bounds check, so storedSize is already limited by the bank
            // length.
            var chunk = new byte[(int)storedSize];
            ReadExact(stream, chunk);
            chunks.Add(chunk);
            chunkOffset = nextOffset;
        }

        if (hasZeroTerminator && !terminated)
        {
            throw new InvalidDataException("missing compressed file-table terminator");
        }
        if (chunks.Count == 0)
        {
            // No data at all: hand back an empty header-only table (count 0) rather than throwing,
            // so a bank whose file table is missing reads as empty.
            return new byte[4];
        }
        if (chunks.Count == 1)
        {
            // A single-chunk table inflates in place, without a combined buffer.
            var single = InflateAll(chunks[0]);
            return single ?? throw new InvalidDataException("failed to decompress file-table stream");
        }

        var total = 0;
        foreach (var part in chunks)
        {
            total += part.Length;
        }
        var combined = new byte[total];
        var combinedOffset = 0;
        foreach (var part in chunks)
        {
            Buffer.BlockCopy(part, 0, combined, combinedOffset, part.Length);
            combinedOffset += part.Length;
        }
        return InflateAll(combined) ?? throw new InvalidDataException("failed to decompress file-table stream");
    }

    /// <summary>
    /// Returns the whole decoded payload or null; only InvalidDataException moves on to the next
    /// codec, and other exceptions propagate to the caller.
    /// </summary>
    private static byte[] InflateAll(byte[] source)
    {
        // Try zlib, raw deflate and gzip in that order and accept the first that decodes.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var input = new MemoryStream(source, 0, source.Length, false);
                Stream decompressor = attempt switch
                {
                    0 => new ZLibStream(input, CompressionMode.Decompress, leaveOpen: true),
                    1 => new DeflateStream(input, CompressionMode.Decompress, leaveOpen: true),
                    _ => new GZipStream(input, CompressionMode.Decompress, leaveOpen: true),
                };
                using (decompressor)
                {
                    // Four times the compressed length is only an initial buffer size; ReadToEnd
                    // grows past it as needed.
                    return ReadToEnd(decompressor, source.Length * 4);
                }
            }
            catch (InvalidDataException)
            {
                // Not this container; when none accepts the payload the caller receives null.
            }
        }

        return null;
    }

    /// <summary>
    /// Reads into a pooled buffer, doubling it whenever it fills, and returns an exact-size copy.
    /// E.g. with a 4096 hint and 10000 decoded bytes the buffer grows 4096 to 8192 to 16384, and
    /// 10000 bytes are copied out.
    /// </summary>
    private static byte[] ReadToEnd(Stream stream, int sizeHint)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(Math.Max(sizeHint, 4096));
        try
        {
            var used = 0;
            while (true)
            {
                var read = stream.Read(buffer, used, buffer.Length - used);
                if (read == 0)
                {
                    return buffer.AsSpan(0, used).ToArray();
                }
                used += read;
                if (used == buffer.Length)
                {
                    // Grow in place rather than through a MemoryStream.
                    var grown = ArrayPool<byte>.Shared.Rent(checked(buffer.Length * 2));
                    Buffer.BlockCopy(buffer, 0, grown, 0, used);
                    ArrayPool<byte>.Shared.Return(buffer);
                    buffer = grown;
                }
            }
        }
        finally
        {
            // Returns whichever buffer is current at exit; the grow step has already returned the
            // one it replaced.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// UTF-8 never yields more chars than bytes, so a 512-char stack buffer always holds a name of
    /// up to 512 bytes; longer names use a heap array. Backslashes become forward slashes.
    /// </summary>
    private static string ReadEntryPath(byte[] table, int start, int length)
    {
        Span<char> decoded = length <= 512 ? stackalloc char[512] : new char[length];
        var count = Encoding.UTF8.GetChars(table.AsSpan(start, length), decoded);
        decoded = decoded[..count];
        decoded.Replace('\\', '/');
        return new string(decoded);
    }

    /// <summary>
    /// Table layout for formats 2 and 3: a big-endian entry count, then per entry a name length,
    /// the NUL-terminated name, and either offset and size or offset, size, stored size, chunk
    /// count and that many chunk sizes.
    /// </summary>
    private static List<BnkEntry> ParseEntryTable(byte[] table, bool fileDataCompressed, string path)
    {
        if (table.Length < sizeof(uint))
        {
            throw new InvalidDataException("decompressed file table is too small for " + path);
        }

        var entryCount = BinaryPrimitives.ReadUInt32BigEndian(table);
        var pos = sizeof(uint);
        // The preallocation is capped at 1<<20 so a corrupt count cannot force a huge allocation
        // before the per-entry bounds checks fail.
        var entries = new List<BnkEntry>((int)Math.Min(entryCount, 1 << 20));

        for (uint i = 0; i < entryCount; i++)
        {
            if (pos + sizeof(uint) > table.Length)
            {
                throw new InvalidDataException("unexpected end of file table while reading name length in " + path);
            }

            var nameLength = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(pos));
            pos += sizeof(uint);
            if (nameLength == 0)
            {
                throw new InvalidDataException("encountered zero-length entry name in " + path);
            }

            // The name length is only an upper bound: the NUL is searched within nameLength + 1
            // bytes, and reading resumes right after the NUL, not after nameLength bytes.
            var nameEnd = (int)Math.Min(table.Length, (long)(pos + nameLength + 1));
            var nameTerminator = Array.IndexOf(table, (byte)0, pos, nameEnd - pos);
            if (nameTerminator < 0)
            {
                throw new InvalidDataException($"failed to locate a null terminator for a bank entry in {path}");
            }

            var relativePath = ReadEntryPath(table, pos, nameTerminator - pos);
            pos = nameTerminator + 1;

            uint offset;
            uint size;
            uint storedSize;
            bool isCompressed;
            uint[] chunkSizes = Array.Empty<uint>();

            if (!fileDataCompressed)
            {
                if (pos + (sizeof(uint) * 2) > table.Length)
                {
                    throw new InvalidDataException("unexpected end of file table while reading entry metadata in " + path);
                }
                offset = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(pos));
                pos += sizeof(uint);
                size = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(pos));
                pos += sizeof(uint);
                // Uncompressed entries have equal stored and decoded sizes.
                storedSize = size;
                isCompressed = false;
            }
            else
            {
                if (pos + (sizeof(uint) * 4) > table.Length)
                {
                    throw new InvalidDataException("unexpected end of compressed file table in " + path);
                }
                offset = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(pos));
                pos += sizeof(uint);
                size = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(pos));
                pos += sizeof(uint);
                storedSize = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(pos));
                pos += sizeof(uint);
                var chunkCount = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(pos));
                pos += sizeof(uint);
                // Long arithmetic keeps a large chunk count from overflowing the bounds check
                // before the array is allocated.
                if (pos + ((long)chunkCount * sizeof(uint)) > table.Length)
                {
                    throw new InvalidDataException("compressed entry chunk table exceeds file table in " + path);
                }
                chunkSizes = new uint[(int)chunkCount];
                for (uint cs = 0; cs < chunkCount; cs++)
                {
                    chunkSizes[cs] = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(pos));
                    pos += sizeof(uint);
                }
                isCompressed = true;
            }

            entries.Add(new BnkEntry
            {
                RelativePath = relativePath,
                Offset = offset,
                Size = size,
                StoredSize = storedSize,
                IsCompressed = isCompressed,
                ChunkSizes = chunkSizes,
            });
        }

        return entries;
    }

    /// <summary>
    /// The file table of a separate-data archive ("&lt;name&gt;.bnk"): the entry count in its second
    /// word, then one record per entry (hash, offset, size, and for compressed data the stored size
    /// and chunk sizes), then the names in record order, each followed by a fixed trailer. Every
    /// name is checked against its record's hash.
    /// </summary>
    private static List<BnkEntry> ParseSeparateDataEntryTable(byte[] table, bool fileDataCompressed, string path)
    {
        // The first table word is not read; the entry count is the second word.
        if (table.Length < sizeof(uint) * 2)
        {
            throw new InvalidDataException("decompressed file table is too small for " + path);
        }

        var entryCount = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(sizeof(uint)));
        var position = sizeof(uint) * 2;
        var records = new List<(uint Hash, BnkEntry Entry)>((int)Math.Min(entryCount, 1 << 20));

        for (uint i = 0; i < entryCount; i++)
        {
            // Records are 12 bytes (hash, offset, size) without compression, and 20 bytes plus 4
            // per chunk size with it.
            var recordLength = fileDataCompressed ? 5 * sizeof(uint) : 3 * sizeof(uint);
            if (position + recordLength > table.Length)
            {
                throw new InvalidDataException("unexpected end of file table in " + path);
            }
            var hash = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(position));
            var offset = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(position + sizeof(uint)));
            var size = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(position + 2 * sizeof(uint)));
            uint storedSize;
            var chunkSizes = Array.Empty<uint>();
            if (fileDataCompressed)
            {
                storedSize = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(position + 3 * sizeof(uint)));
                var chunkCount = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(position + 4 * sizeof(uint)));
                position += recordLength;
                if (position + ((long)chunkCount * sizeof(uint)) > table.Length)
                {
                    throw new InvalidDataException("compressed entry chunk table exceeds file table in " + path);
                }
                chunkSizes = new uint[(int)chunkCount];
                for (uint c = 0; c < chunkCount; c++)
                {
                    chunkSizes[c] = BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(position));
                    position += sizeof(uint);
                }
            }
            else
            {
                storedSize = size;
                position += recordLength;
            }
            // Names come after all records, so each entry is kept with its hash until its name is
            // read below.
            records.Add((hash, new BnkEntry
            {
                Offset = offset,
                Size = size,
                StoredSize = storedSize,
                IsCompressed = fileDataCompressed,
                ChunkSizes = chunkSizes,
            }));
        }

        var entries = new List<BnkEntry>(records.Count);
        foreach (var (hash, entry) in records)
        {
            // Names are paired with records in the same order; each is a length word, up to that
            // many bytes (an inner NUL ends the name early), then a 28-byte trailer that is
            // skipped.
            if (position + sizeof(uint) > table.Length)
            {
                throw new InvalidDataException("file table ends before its names in " + path);
            }
            // checked turns a length word above int.MaxValue into an OverflowException instead of
            // a negative length.
            var nameLength = checked((int)BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(position)));
            position += sizeof(uint);
            if (nameLength == 0 || position + nameLength + SeparateDataNameTrailer > table.Length)
            {
                throw new InvalidDataException("bank entry name exceeds file table in " + path);
            }
            var nameTerminator = Array.IndexOf(table, (byte)0, position, nameLength);
            var decodedLength = nameTerminator >= 0 ? nameTerminator - position : nameLength;
            var name = Encoding.UTF8.GetString(table, position, decodedLength);
            position += nameLength + SeparateDataNameTrailer;

            // The name's computed resource hash must equal the record's hash, or the whole table
            // is rejected.
            if (Engine_GameHash.ResourcePath(name) != hash)
            {
                throw new InvalidDataException(
                    $"bank entry '{name}' does not match its record's hash 0x{hash:x8} in {path}");
            }
            // BnkEntry properties are init-only, so a new entry is built to add the name.
            entries.Add(new BnkEntry
            {
                RelativePath = name.Replace('\\', '/'),
                Offset = entry.Offset,
                Size = entry.Size,
                StoredSize = entry.StoredSize,
                IsCompressed = entry.IsCompressed,
                ChunkSizes = entry.ChunkSizes,
            });
        }

        return entries;
    }

    /// <summary>
    /// Returns a long so that base plus offset cannot wrap as a uint would.
    /// </summary>
    public long GetEntryDataOffset(BnkEntry entry)
    {
        return _offsetsAreAbsolute
            ? entry.Offset
            : (long)_dataBaseOffset + entry.Offset;
    }

    /// <summary>
    /// The uninitialised array is safe to return because ReadEntryRange writes every byte: stored
    /// entries are copied in full, and inflated chunks zero any tail they do not decode.
    /// </summary>
    public byte[] ReadEntryBytes(BnkEntry entry)
    {
        var destination = GC.AllocateUninitializedArray<byte>(checked((int)entry.Size));
        ReadEntryRange(entry, destination);
        return destination;
    }

    /// <summary>
    /// Decode an entry directly into a slice of a larger caller-owned buffer. Unlike
    /// <see cref="ReadEntryBytes"/> there is no intermediate decoded buffer and no second copy.
    /// </summary>
    public void ReadEntryInto(BnkEntry entry, byte[] destination, int offset)
    {
        // AsMemory throws if offset plus the entry size runs past the destination.
        ReadEntryRange(entry, destination.AsMemory(offset, checked((int)entry.Size)));
    }

    /// <summary>The first <paramref name="count"/> decoded bytes of an entry, for magic/header probes.</summary>
    public byte[] ReadEntryHead(BnkEntry entry, int count)
    {
        // Reads min(count, Size) bytes, e.g. count 16 on a 4-byte entry reads 4; a negative count
        // casts to a huge uint, so the whole entry is read.
        var destination = GC.AllocateUninitializedArray<byte>((int)Math.Min((uint)count, entry.Size));
        ReadEntryRange(entry, destination);
        return destination;
    }

    public void ReadEntryRange(BnkEntry entry, Memory<byte> output)
    {
        // A shorter output is allowed and receives only the entry's first bytes; a longer one is
        // rejected.
        if ((uint)output.Length > entry.Size)
        {
            throw new ArgumentOutOfRangeException(
                nameof(output), $"{entry.RelativePath} is {entry.Size} bytes; {output.Length} were asked");
        }
        if (!_hasData)
        {
            throw new InvalidDataException(
                $"{entry.RelativePath}: {ArchivePath} keeps its data in {ArchiveName}.bnk.dat, which is not mounted");
        }

        var absoluteOffset = GetEntryDataOffset(entry);

        if (!entry.IsCompressed)
        {
            var span = output.Span;
            if (_range is not null)
            {
                // Mapped reads take no lock; only the shared stream's seek-and-read needs one.
                _range.CopyTo(absoluteOffset, span);
                return;
            }
            lock (_streamLock)
            {
                _stream.Position = absoluteOffset;
                ReadExact(_stream, span);
            }
            return;
        }

        // The full stored size is read even for a short output, because chunk positions are fixed
        // within the stored bytes.
        var compressedSize = checked((int)entry.StoredSize);
        if (_range is not null)
        {
            InflateChunks(entry, output, compressedSize, new StoredBytes(_range, absoluteOffset, null));
            return;
        }

        // Rent may return a larger array; only the first compressedSize bytes are filled and read.
        var compressed = ArrayPool<byte>.Shared.Rent(compressedSize);
        try
        {
            lock (_streamLock)
            {
                _stream.Position = absoluteOffset;
                ReadExact(_stream, compressed.AsSpan(0, compressedSize));
            }
            InflateChunks(entry, output, compressedSize, new StoredBytes(null, 0, compressed));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(compressed);
        }
    }

    /// <summary>
    /// Fills output chunk by chunk: chunk i covers the next ChunkSizes[i] decoded bytes, trimmed to
    /// the output. E.g. sizes [32768, 32768, 10000] with a 40000-byte output give slices [0,32768)
    /// and [32768,40000), and the loop stops before the third chunk. Entries with 64 or more chunks
    /// go parallel, except on a thread-pool thread, which inflates them sequentially.
    /// </summary>
    private static void InflateChunks(BnkEntry entry, Memory<byte> output, int storedLength, StoredBytes stored)
    {
        var chunkCount = entry.ChunkSizes.Count;
        var outputLength = output.Length;
        if (chunkCount >= ParallelInflateChunks && !Thread.CurrentThread.IsThreadPoolThread)
        {
            InflateChunksParallel(entry, output, storedLength, stored);
            return;
        }

        var outputOffset = 0;
        for (var chunkIndex = 0; chunkIndex < chunkCount && outputOffset < outputLength; chunkIndex++)
        {
            var nextOffset = (int)Math.Min(outputOffset + entry.ChunkSizes[chunkIndex], (long)outputLength);
            InflateChunk(entry, chunkIndex, output[outputOffset..nextOffset], storedLength, stored);
            outputOffset = nextOffset;
        }
        // Zeroes any output the chunk sizes leave uncovered, e.g. when their sum is smaller than
        // the output.
        output.Span[outputOffset..].Clear();
    }

    /// <summary>
    /// Inflate each chunk of a compressed entry on the thread pool. Every chunk is independent and
    /// writes only its own slice of the output; each attempt opens its own view of the stored
    /// bytes, so no lock is taken. The first failure is rethrown as the sequential pass reports it.
    /// </summary>
    private static void InflateChunksParallel(
        BnkEntry entry, Memory<byte> output, int storedLength, StoredBytes stored)
    {
        var chunkCount = entry.ChunkSizes.Count;
        // Prefix sums of clamped chunk sizes; for the example above they are [0, 32768, 40000,
        // 40000], so the third chunk gets an empty slice and returns at once.
        var starts = new int[chunkCount + 1];
        for (var chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
        {
            starts[chunkIndex + 1] = (int)Math.Min(
                starts[chunkIndex] + entry.ChunkSizes[chunkIndex], (long)output.Length);
        }
        try
        {
            Parallel.For(0, chunkCount, chunkIndex => InflateChunk(
                entry, chunkIndex,
                output[starts[chunkIndex]..starts[chunkIndex + 1]],
                storedLength, stored));
        }
        catch (AggregateException ex) when (ex.InnerException is not null)
        {
            // Rethrows the first inner exception so callers see the same exception type as from a
            // sequential pass.
            throw ex.InnerException;
        }
        output.Span[starts[chunkCount]..].Clear();
    }

    /// <summary>
    /// Locates the chunk's stored bytes by index, e.g. chunk 2 of a 70000-byte stored entry starts
    /// at 65536 and spans min(32768, 70000 - 65536) = 4464 bytes.
    /// </summary>
    private static void InflateChunk(
        BnkEntry entry, int chunkIndex, Memory<byte> output,
        int storedLength, StoredBytes stored)
    {
        // An empty slice means the output was already filled, so the chunk's stored bytes are
        // never touched.
        if (output.IsEmpty)
        {
            return;
        }

        var compressedChunkOffset = chunkIndex * CompressedChunkSize;
        if (compressedChunkOffset >= storedLength)
        {
            throw new InvalidDataException("invalid chunk offset in " + entry.RelativePath);
        }

        var compressedChunkSize = Math.Min(CompressedChunkSize, storedLength - compressedChunkOffset);
        if (!InflateInto(stored, compressedChunkOffset, compressedChunkSize, output))
        {
            throw new InvalidDataException($"failed to inflate chunk {chunkIndex} of {entry.RelativePath}");
        }
    }

    /// <summary>
    /// Inflate one chunk's codec chain (zlib, raw deflate, gzip, tried in that order) into output.
    /// Positional: each attempt draws a fresh decompressor over a fresh view, so the chunk's
    /// compressed bytes can stay in shared storage instead of being copied first.
    /// </summary>
    private static bool InflateInto(StoredBytes stored, int compressedOffset, int compressedSize, Memory<byte> output)
    {
        // A codec that decodes nothing into a non-empty output counts as a miss and moves on; once
        // a codec decodes at least one byte, its result is accepted and the remaining output is
        // zeroed.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var source = stored.Open(compressedOffset, compressedSize);
                Stream decompressor = attempt switch
                {
                    0 => new ZLibStream(source, CompressionMode.Decompress, leaveOpen: true),
                    1 => new DeflateStream(source, CompressionMode.Decompress, leaveOpen: true),
                    _ => new GZipStream(source, CompressionMode.Decompress, leaveOpen: true),
                };
                using (decompressor)
                {
                    var destination = output.Span;
                    var written = 0;
                    while (written < destination.Length)
                    {
                        var read = decompressor.Read(destination[written..]);
                        if (read <= 0)
                        {
                            break;
                        }
                        written += read;
                    }
                    if (written == 0 && !destination.IsEmpty)
                    {
                        continue;
                    }
                    // A chunk that decodes to fewer bytes than its slice leaves the rest zeroed
                    // rather than stale.
                    destination[written..].Clear();
                    return true;
                }
            }
            catch (InvalidDataException)
            {
                // Not this codec; try the next one.
            }
        }

        return false;
    }

    /// <summary>The one byte source a chunk can inflate from - shared storage or an owned array.</summary>
    private readonly record struct StoredBytes(BnkMappedRange Range, long DataOffset, byte[] Array)
    {
        /// <summary>
        /// Each call opens a new stream, so concurrent chunks and repeated codec attempts never
        /// share a position.
        /// </summary>
        public Stream Open(int offset, int count) =>
            Range is null
                ? new MemoryStream(Array, offset, count, false)
                : Range.OpenStream(DataOffset + offset, count);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so it loops until the span is full; a zero
    /// read before that throws EndOfStreamException.
    /// </summary>
    private static void ReadExact(Stream stream, Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer[total..]);
            if (read <= 0)
            {
                throw new EndOfStreamException("unexpected end of BNK stream");
            }
            total += read;
        }
    }

    /// <summary>
    /// The stream is always disposed; the range only when this archive owns it.
    /// </summary>
    public void Dispose()
    {
        _stream.Dispose();
        if (_ownsRange)
        {
            _range?.Dispose();
        }
    }
}

/// <summary>
/// One table entry: where its bytes are, how large they are decoded and stored, and for compressed
/// data the decoded size of each chunk.
/// </summary>
public sealed class BnkEntry
{
    public string RelativePath
    {
        get => _relativePath;
        init => _relativePath = value;
    }

    /// <summary>
    /// Replace the path with a shared reference when both refer to the same case-sensitive name,
    /// so equal paths are held once.
    /// </summary>
    internal void SharePath(string path)
    {
        if (string.Equals(_relativePath, path, StringComparison.Ordinal))
        {
            _relativePath = path;
        }
    }
    public uint Offset { get; init; }
    /// <summary>
    /// Decoded size in bytes; ReadEntryRange never writes more than this.
    /// </summary>
    public uint Size { get; init; }
    /// <summary>
    /// Bytes held in the data section; equal to Size when the entry is not compressed.
    /// </summary>
    public uint StoredSize { get; init; }
    public bool IsCompressed { get; init; }

    public override string ToString() => RelativePath;

    private string _relativePath = string.Empty;

    /// <summary>
    /// Decoded length of each compressed chunk, in order; empty for stored entries.
    /// </summary>
    public IReadOnlyList<uint> ChunkSizes { get; init; } = Array.Empty<uint>();
}
