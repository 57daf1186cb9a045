using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Launcher.Stfs;

/// <summary>
/// Reader for the STFS container that Xbox 360 content such as a title update is wrapped in:
/// parses the header and walks the file table. Read-only, with bounds checks on every read
/// and a capped table size, so a damaged or hostile package cannot send the reader outside
/// the file.
/// </summary>
public static class StfsPackage
{
    /// <summary>The header's content type of a title update package.</summary>
    public const uint ContentTypeTitleUpdate = 0x000B0000;

    /// <summary>
    /// Raw values read big-endian from the first 0x400 bytes. Nothing here is validated, so the
    /// caller decides what a content or descriptor type means.
    /// </summary>
    public sealed class Header
    {
        /// <summary>The package's reported container type; 0 is STFS, anything else is a different family.</summary>
        public uint DescriptorType;

        /// <summary>Size of the package's metadata block.</summary>
        public uint HeaderSize;

        /// <summary>What the package is: a title update, downloadable content, a save, a theme.</summary>
        public uint ContentType;

        /// <summary>The title's media id.</summary>
        public uint MediaId;

        /// <summary>The title this content belongs to.</summary>
        public uint TitleId;
    }

    /// <summary>
    /// Every data block and every hash table page is this size.
    /// </summary>
    private const int BlockSize = 0x1000;

    /// <summary>Data blocks covered by one level-0 hash table, and by one level-1 table.</summary>
    private const int BlocksPerLevel0Table = 0xAA;
    private const int BlocksPerLevel1Table = 0x70E4;

    /// <summary>Byte offset of the first data block.</summary>
    private const long FirstDataBlockOffset = 0xC000;

    /// <summary>
    /// Each offset plus its field width stays below HeaderReadLength, so the header reads need no
    /// further bounds check.
    /// </summary>
    private const int HeaderSizeOffset = 0x340;
    private const int ContentTypeOffset = 0x344;
    private const int MediaIdOffset = 0x354;
    private const int TitleIdOffset = 0x360;
    private const int VolumeDescriptorOffset = 0x379;
    private const int DescriptorTypeOffset = 0x3A9;
    private const int HeaderReadLength = 0x400;

    /// <summary>
    /// 0x40 entries of 0x40 bytes fill exactly one 0x1000-byte block.
    /// </summary>
    private const int EntrySize = 0x40;
    private const int EntriesPerBlock = 0x40;
    /// <summary>
    /// 0xAA entries of 24 bytes take 4080 bytes, so one level-0 table fits in one page.
    /// </summary>
    private const int HashEntrySize = 0x18;
    /// <summary>
    /// The name field is 40 bytes long, and the flags byte follows it at offset 40.
    /// </summary>
    private const int MaxNameLength = 40;

    /// <summary>A real update's file table is a handful of blocks; this stops hostile loops.</summary>
    private const int MaxFileTableBlocks = 0x100;

    /// <summary>True if the first bytes are one of the package signatures (LIVE, PIRS or CON).</summary>
    public static bool IsPackage(ReadOnlySpan<byte> head)
    {
        // && binds tighter than ||, so each signature carries its own length check. A span shorter
        // than 4 bytes is never a package.
        return head.Length >= 4
            && head[0] == 0x4C
            && head[1] == 0x49
            && head[2] == 0x56
            && head[3] == 0x45
            || head.Length >= 4 && head[0] == 0x50 && head[1] == 0x49 && head[2] == 0x52 && head[3] == 0x53
            || head.Length >= 4 && head[0] == 0x43 && head[1] == 0x4F && head[2] == 0x4E && head[3] == 0x20;
    }

    /// <summary>Reads the metadata block's header without walking the file table.</summary>
    public static bool TryReadHeader(string path, out Header header, out string error)
    {
        // Set before any read, so the out parameters hold a value on every failure path.
        header = new Header();
        error = string.Empty;

        byte[] head;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            head = new byte[HeaderReadLength];
            if (!ReadExact(stream, 0, head, head.Length))
            {
                error = "The package is too short to be an STFS container.";
                return false;
            }
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }

        // The signature is checked before any field is read, so an unrelated file gives a
        // signature error rather than meaningless fields.
        if (!IsPackage(head))
        {
            error = "The file does not start with an STFS signature.";
            return false;
        }

        header.HeaderSize = ReadUInt32BE(head, HeaderSizeOffset);
        header.ContentType = ReadUInt32BE(head, ContentTypeOffset);
        header.MediaId = ReadUInt32BE(head, MediaIdOffset);
        header.TitleId = ReadUInt32BE(head, TitleIdOffset);
        // A nonzero descriptor type is still returned here; only Reader.Open rejects it.
        header.DescriptorType = ReadUInt32BE(head, DescriptorTypeOffset);
        return true;
    }

    /// <summary>One entry, file or directory, from the package's file table.</summary>
    public sealed class Entry
    {
        public string Name = string.Empty;
        public bool IsDirectory;
        public bool IsContiguous;
        public int BlockCount;
        public int StartBlock;
        public int ParentIndex;
        public uint Size;
    }

    /// <summary>Lists every entry of a package's file table, in table order.</summary>
    public static bool TryListEntries(string path, out List<Entry> entries, out string error)
    {
        entries = new List<Entry>();
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var reader = new Reader(stream);
            if (!reader.Open(out error))
            {
                return false;
            }

            return reader.ListEntries(entries, out error);
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads one file out of a package: the first file the table offers for which
    /// <paramref name="pick"/> answers yes, returned as its bytes beside the entry.
    /// </summary>
    public static bool TryReadFile(string path, Func<Entry, bool> pick, out Entry picked, out byte[] data, out string error)
    {
        // Stays null unless an entry passed pick. It is set even when reading that entry then
        // fails.
        picked = null!;
        data = Array.Empty<byte>();
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var reader = new Reader(stream);
            if (!reader.Open(out error))
            {
                return false;
            }

            var entries = new List<Entry>();
            if (!reader.ListEntries(entries, out error))
            {
                return false;
            }

            foreach (Entry entry in entries)
            {
                // Directories are never offered to pick. The first match ends the search even if
                // its read fails, so later matches are not tried.
                if (entry.IsDirectory || !pick(entry))
                {
                    continue;
                }

                picked = entry;
                return reader.ReadFile(entry, out data, out error);
            }

            error = "The package holds no file of that kind.";
            return false;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Walks an open package's file table and reads files by following their block chains.
    /// </summary>
    private sealed class Reader
    {
        private readonly FileStream _stream;

        /// <summary>0 when each hash table takes one block, 1 when it takes two.</summary>
        private int _tableSizeShift;

        private int _fileTableBlockCount;
        private int _fileTableStartBlock;

        public Reader(FileStream stream)
        {
            _stream = stream;
        }

        public bool Open(out string error)
        {
            error = string.Empty;
            var head = new byte[HeaderReadLength];
            if (!ReadExact(_stream, 0, head, head.Length))
            {
                error = "The package is too short to be an STFS container.";
                return false;
            }

            if (!IsPackage(head))
            {
                error = "The file does not start with an STFS signature.";
                return false;
            }

            if (ReadUInt32BE(head, DescriptorTypeOffset) != 0)
            {
                error = "The package is an SVOD container, not STFS.";
                return false;
            }

            uint headerSize = ReadUInt32BE(head, HeaderSizeOffset);
            // The header size is rounded up to a whole block, and only bits 12..15 are kept.
            // Example: 0xAD0E + 0x0FFF = 0xBD0D, and & 0xF000 gives 0xB000, so shift 0. Any other
            // result gives two-block tables.
            _tableSizeShift = (headerSize + 0x0FFF & 0xF000) == 0xB000 ? 0 : 1;

            int descriptor = VolumeDescriptorOffset;
            // A 16-bit little-endian count at +3 and a 24-bit little-endian start block at +5.
            _fileTableBlockCount = head[descriptor + 3] | head[descriptor + 4] << 8;
            _fileTableStartBlock = ReadInt24LE(head, descriptor + 5);
            // The cap bounds both the table loop and the number of chain lookups. The start block
            // is not range-checked here; ReadExact rejects offsets past the end.
            if (_fileTableBlockCount <= 0 || _fileTableBlockCount > MaxFileTableBlocks)
            {
                error = "The package's file table has an implausible block count.";
                return false;
            }

            return true;
        }

        /// <summary>Reads every entry of the file table, until the canonical blank (zero-length) slot.</summary>
        public bool ListEntries(List<Entry> entries, out string error)
        {
            error = string.Empty;
            var block = new byte[BlockSize];
            int blockNumber = _fileTableStartBlock;
            for (int tableBlock = 0; tableBlock < _fileTableBlockCount; tableBlock++)
            {
                if (!ReadExact(_stream, BlockOffset(blockNumber), block, block.Length))
                {
                    error = "The package's file table runs past the end of the file.";
                    return false;
                }

                for (int slot = 0; slot < EntriesPerBlock; slot++)
                {
                    int at = slot * EntrySize;
                    // The low 6 bits hold the name length, 0x80 marks a directory and 0x40 a
                    // contiguous file.
                    byte flags = block[at + MaxNameLength];
                    int nameLength = flags & 0x3F;
                    // The walk stops at the first blank slot, even mid-block. Slots after it are
                    // never read.
                    if (nameLength == 0)
                    {
                        // The table's canonical end: every unused slot behind an end is blank.
                        return true;
                    }

                    // The length field can reach 63, so Min keeps the read inside the 40-byte
                    // name. Latin1 maps every byte to one char, so decoding cannot fail.
                    string name = Encoding.Latin1.GetString(block, at, Math.Min(nameLength, MaxNameLength));
                    entries.Add(new Entry
                    {
                        Name = name,
                        IsDirectory = (flags & 0x80) != 0,
                        IsContiguous = (flags & 0x40) != 0,
                        BlockCount = ReadInt24LE(block, at + 0x29),
                        StartBlock = ReadInt24LE(block, at + 0x2F),
                        ParentIndex = block[at + 0x32] << 8 | block[at + 0x33],
                        Size = ReadUInt32BE(block, at + 0x34),
                    });
                }

                // The next block is looked up only when another table block follows, so the last
                // block's chain entry is never needed.
                if (tableBlock + 1 < _fileTableBlockCount && !NextBlock(blockNumber, out blockNumber, out error))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads one file's bytes: contiguous files take consecutive blocks, the others follow
        /// the block chain stored in the hash tables.
        /// </summary>
        public bool ReadFile(Entry entry, out byte[] data, out string error)
        {
            error = string.Empty;
            // A Size above int.MaxValue wraps negative in this cast, and the allocation throws.
            // The caller's catch turns that into an error.
            data = new byte[(int)entry.Size];
            long remaining = entry.Size;
            int copied = 0;
            int blockNumber = entry.StartBlock;
            // The loop ends at BlockCount or once Size bytes are copied. Example: Size 0x2800
            // takes two full blocks plus 0x800 bytes of the third.
            for (int block = 0; block < entry.BlockCount && remaining > 0; block++)
            {
                int chunk = (int)Math.Min(remaining, BlockSize);
                if (!ReadExact(_stream, BlockOffset(blockNumber), data, copied, chunk))
                {
                    error = entry.Name + " runs past the end of the package.";
                    return false;
                }

                copied += chunk;
                remaining -= chunk;
                // Leaves before the lookup, so the chain entry of a file's last block is never
                // read.
                if (remaining <= 0)
                {
                    break;
                }

                if (entry.IsContiguous)
                {
                    // Contiguous files skip the hash tables entirely; BlockOffset accounts for the
                    // table pages between blocks.
                    blockNumber++;
                    continue;
                }

                if (!NextBlock(blockNumber, out blockNumber, out error))
                {
                    return false;
                }
            }

            // BlockCount ran out before Size bytes were read.
            if (remaining > 0)
            {
                error = entry.Name + " is shorter in the package than its recorded size.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The block after <paramref name="blockNumber"/>: the level-0 table that covers it
        /// stores the following block's number in the block's 24-byte hash entry. Where the
        /// table has two copies, the copy whose entry has the higher status byte wins.
        /// </summary>
        private bool NextBlock(int blockNumber, out int next, out string error)
        {
            error = string.Empty;
            next = 0;
            int tableIndex = blockNumber / BlocksPerLevel0Table;
            // The level-0 table sits one or two pages before the first block it covers. Example
            // with shift 0: block 5 uses table 0 at 0xC000 - 0x1000 = 0xB000, with its entry at 5
            // * 24 = 120.
            long tablePage = BlockOffset(tableIndex * BlocksPerLevel0Table) - ((long)BlockSize << _tableSizeShift);
            int entry = blockNumber % BlocksPerLevel0Table * HashEntrySize;
            var hash = new byte[HashEntrySize];

            int best = -1;
            // One or two copies are read. A copy that falls past the end is skipped, so only both
            // failing is an error. On equal status the first copy is kept.
            for (int copy = 0; copy < 1 << _tableSizeShift; copy++)
            {
                long at = tablePage + copy * (long)BlockSize + entry;
                if (!ReadExact(_stream, at, hash, hash.Length))
                {
                    continue;
                }

                int status = hash[0x14];
                if (status > best)
                {
                    best = status;
                    // The next block number is 24-bit big-endian at 0x15.
                    next = hash[0x15] << 16 | hash[0x16] << 8 | hash[0x17];
                }
            }

            if (best < 0)
            {
                error = "The package's hash table runs past the end of the file.";
                return false;
            }

            // The code treats 0xFFFFFF as a chain's end. Reaching it while the caller still needs
            // a block is an error.
            if (next == 0x00FFFFFF)
            {
                error = "A block chain in the package ends early.";
                return false;
            }

            return true;
        }

        /// <summary>The file offset of a block: data blocks interleave a hash table every 0xAA blocks and a wider one every 0x70E4.</summary>
        private long BlockOffset(int blockNumber)
        {
            // With shift 0, block 0xA9 maps to 0xC000 + 0xA9 * 0x1000. Block 0xAA is pushed by (1
            // + 1) pages, to 0xC000 + 0xAC * 0x1000. With shift 1, each step adds twice as many
            // pages.
            long blocksAbs = blockNumber;
            if (blockNumber >= BlocksPerLevel0Table)
            {
                blocksAbs += (long)(blockNumber / BlocksPerLevel0Table + 1) << _tableSizeShift;
            }

            if (blockNumber >= BlocksPerLevel1Table)
            {
                blocksAbs += (long)(blockNumber / BlocksPerLevel1Table + 1) << _tableSizeShift;
            }

            return FirstDataBlockOffset + blocksAbs * BlockSize;
        }
    }

    private static bool ReadExact(FileStream stream, long offset, byte[] buffer, int count)
    {
        return ReadExact(stream, offset, buffer, 0, count);
    }

    private static bool ReadExact(FileStream stream, long offset, byte[] buffer, int start, int count)
    {
        // The range is checked against the file length before seeking, so a read outside the file
        // returns false instead of reading partway.
        if (offset < 0 || offset + count > stream.Length)
        {
            return false;
        }

        stream.Seek(offset, SeekOrigin.Begin);
        int read = 0;
        // Read may return fewer bytes than asked, so the loop keeps reading. A zero return ends it
        // as a failure.
        while (read < count)
        {
            int got = stream.Read(buffer, start + read, count - read);
            if (got <= 0)
            {
                return false;
            }

            read += got;
        }

        return true;
    }

    private static uint ReadUInt32BE(byte[] data, int at)
    {
        return (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]);
    }

    private static int ReadInt24LE(byte[] data, int at)
    {
        // The result is at most 0xFFFFFF, so it is never negative.
        return data[at] | data[at + 1] << 8 | data[at + 2] << 16;
    }
}
