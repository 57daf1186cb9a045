/*
 * Reads and writes a single-file mod package made of a 32-byte header, a UTF-8 TOML metadata blob,
 * payloads aligned to 16 bytes, and an entry table of path, offset, size, time and flags records.
 * TryOpen parses the header, metadata and table and keeps its stream open for later reads, and one
 * lock serializes all use of that stream until Dispose. Create and Defragment both reserve a
 * zeroed header, write the content, and then seek back to fill in the real offsets.
 * IncrementalSync appends changes after the old table and repoints the header, which leaves
 * unreferenced bytes behind. CalculateZombieBytes estimates those bytes, and Defragment drops them
 * by rebuilding the package into a temp file and swapping it in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Mods;

/// <summary>One file record inside an F2MD package: its path, where its bytes
/// sit, and how big they are. Absolute data offsets are what let a single file
/// be read without walking the whole archive, and what
/// <see cref="F2ModPackage.ReadEntryBytes"/> seeks to.</summary>
public sealed class F2ModEntry
{
    /// <summary>
    /// Create and IncrementalSync store this after passing it through ModLoadOrder.Normalize;
    /// TryOpen keeps the stored string as it is.
    /// </summary>
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// Absolute byte position from the start of the package file, not relative to any section;
    /// Create, IncrementalSync and Defragment place it on a multiple of 16.
    /// </summary>
    public ulong  Offset { get; set; }
    public ulong  Size { get; set; }
    /// <summary>
    /// DateTime ticks taken at the moment the payload was written into the package; Defragment
    /// copies it unchanged.
    /// </summary>
    public long   ModTimeUtc { get; set; }
    /// <summary>
    /// Create and IncrementalSync always write 0 here; Defragment carries over whatever value was
    /// read.
    /// </summary>
    public uint   Flags { get; set; }
}

/// <summary>
/// Package form of a mod: a fixed header, the TOML metadata blob, the file
/// payloads and the entry table, so a package can be listed without unpacking
/// it and any single file pulled out by offset. Writing lives in
/// <see cref="Create"/> and <see cref="IncrementalSync"/>.
/// </summary>
public sealed class F2ModPackage : IDisposable
{
    public const uint Magic = 0x44_4D_32_46u; // 'F','2','M','D'
    public const uint CurrentVersion = 1u;
    /// <summary>
    /// IncrementalSync's Seek(12) depends on this layout: metadata offset at 12, metadata length at
    /// 20, table offset at 24, giving 32 bytes in all.
    /// </summary>
    public const int HeaderSize = 32;          // Magic 4 + Version 4 + Flags 4 + meta off/len 12 + table off 8

    private readonly string _packagePath;
    /// <summary>
    /// Reads seek and then read on the shared stream, so the two steps have to run under this lock
    /// or one caller could move the position under another.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// Set by TryOpen and cleared by Dispose; ReadEntryBytes and SeekToEntry reopen it on demand,
    /// while ReadStreamBytes does not.
    /// </summary>
    private FileStream? _stream;

    /// <summary>
    /// Stays a default ModMetadata when the blob is empty or runs past the end of the file.
    /// </summary>
    public ModMetadata Metadata { get; private set; } = new ModMetadata();
    /// <summary>
    /// Filled in table order with the raw stored paths; TryGetEntry does the normalizing when it
    /// compares.
    /// </summary>
    public List<F2ModEntry> Entries { get; } = new List<F2ModEntry>();

    private F2ModPackage(string packagePath)
    {
        _packagePath = packagePath;
    }

    /// <summary>
    /// Open an F2MD package and parse header + metadata + entry table.
    /// A bad Magic or an unknown Version is refused.
    /// </summary>
    public static bool TryOpen(string packagePath, out F2ModPackage? package, out string error)
    {
        package = null;
        error = string.Empty;

        if (!File.Exists(packagePath))
        {
            error = "File not found: " + packagePath;
            return false;
        }

        try
        {
            // The wide sharing lets IncrementalSync and other writers open the file while this
            // package still holds it.
            var fs = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            if (fs.Length < HeaderSize)
            {
                fs.Dispose();
                error = "Package file is truncated.";
                return false;
            }

            // leaveOpen keeps fs alive after the reader is disposed, because fs becomes the
            // package's _stream.
            using var br = new BinaryReader(fs, Encoding.UTF8, leaveOpen: true);

            uint magic = br.ReadUInt32();
            if (magic != Magic)
            {
                // fs is not under a using, so each early exit has to close it by hand.
                fs.Dispose();
                error = $"Invalid magic: 0x{magic:X8}, expected 0x{Magic:X8} ('F2MD').";
                return false;
            }

            uint version = br.ReadUInt32();
            if (version != CurrentVersion)
            {
                fs.Dispose();
                error = $"Unsupported package version: {version}.";
                return false;
            }

            uint flags = br.ReadUInt32();
            ulong metadataOffset = br.ReadUInt64();
            uint metadataLength = br.ReadUInt32();
            ulong tableOffset = br.ReadUInt64();

            // Ownership of the open stream passes to the package here, and the package's Dispose
            // closes it.
            var pkg = new F2ModPackage(packagePath)
            {
                _stream = fs
            };

            // 1. Metadata blob — the mod's own TOML.
            if (metadataLength > 0 && metadataOffset + metadataLength <= (ulong)fs.Length)
            {
                // The blob is skipped when it is empty or would extend past the file length, which
                // leaves the default metadata in place.
                fs.Seek((long)metadataOffset, SeekOrigin.Begin);
                byte[] tomlBytes = br.ReadBytes((int)metadataLength);
                string toml = Encoding.UTF8.GetString(tomlBytes);
                pkg.Metadata = ModWorkspace.ParseModToml(toml);
            }

            // 2. Entry table.
            if (tableOffset > 0 && tableOffset < (ulong)fs.Length)
            {
                // A table offset of 0 or one at or past the end of the file means no entries, and
                // the open still succeeds.
                fs.Seek((long)tableOffset, SeekOrigin.Begin);
                
                uint numEntries = br.ReadUInt32();
                for (uint i = 0; i < numEntries; i++)
                {
                    // Each record is a 2-byte path length, the UTF-8 path, offset 8, size 8, time
                    // 8 and flags 4; a 5-byte path therefore takes 35 bytes.
                    ushort pathLen = br.ReadUInt16();
                    byte[] pathBytes = br.ReadBytes(pathLen);
                    string rawPath = Encoding.UTF8.GetString(pathBytes);

                    ulong offset = br.ReadUInt64();
                    ulong size = br.ReadUInt64();
                    long modTimeUtc = br.ReadInt64();
                    uint entryFlags = br.ReadUInt32();

                    pkg.Entries.Add(new F2ModEntry
                    {
                        Path = rawPath,
                        Offset = offset,
                        Size = size,
                        ModTimeUtc = modTimeUtc,
                        Flags = entryFlags
                    });
                }
            }

            package = pkg;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Cheap metadata-only read — header + TOML blob, no entry table.
    /// </summary>
    public static bool TryReadMetadata(string packagePath, out ModMetadata meta, out string error)
    {
        meta = new ModMetadata();
        error = string.Empty;
        if (!File.Exists(packagePath)) { error = "File not found."; return false; }
        try
        {
            // Both the stream and the reader are disposed on return, so no handle outlives this
            // call, unlike TryOpen.
            using var fs = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            if (fs.Length < HeaderSize) { error = "File is truncated."; return false; }
            using var br = new BinaryReader(fs, Encoding.UTF8, false);
            // The || short-circuits, so the version is read only when the magic matches.
            if (br.ReadUInt32() != Magic || br.ReadUInt32() != CurrentVersion) { error = "Invalid format or version."; return false; }
            // The flags are read and discarded only to advance to the metadata offset at byte 12.
            br.ReadUInt32(); // Flags
            ulong metaOff = br.ReadUInt64();
            uint metaLen = br.ReadUInt32();
            if (metaLen > 0 && metaOff + metaLen <= (ulong)fs.Length)
            {
                fs.Seek((long)metaOff, SeekOrigin.Begin);
                byte[] tomlBytes = br.ReadBytes((int)metaLen);
                meta = ModWorkspace.ParseModToml(Encoding.UTF8.GetString(tomlBytes));
            }
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>
    /// Bytes of one file, by <see cref="F2ModEntry.Offset"/> — a single file is
    /// read without walking the archive. A short read returns only the bytes
    /// actually read.
    /// </summary>
    public byte[] ReadEntryBytes(F2ModEntry entry)
    {
        lock (_lock)
        {
            if (_stream == null)
            {
                _stream = new FileStream(_packagePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            }

            ulong length = (ulong)_stream.Length;
            // The read is clamped to what the file holds: with length 1000, offset 900 and size
            // 200, available is 100 and toRead is 100; with an offset of 1200, available is 0 and
            // an empty array comes back.
            ulong available = entry.Offset < length ? length - entry.Offset : 0;
            ulong toRead = Math.Min(entry.Size, available);
            if (toRead == 0)
            {
                return Array.Empty<byte>();
            }

            _stream.Seek((long)entry.Offset, SeekOrigin.Begin);
            byte[] data = new byte[toRead];
            // A single Read call may return fewer bytes than asked, and the array is then trimmed
            // to the count actually read.
            int read = _stream.Read(data, 0, (int)toRead);
            if (read < (int)toRead)
            {
                Array.Resize(ref data, read);
            }
            return data;
        }
    }

    /// <summary>
    /// Defragment pairs this with ReadStreamBytes: it positions once, then reads in chunks, each
    /// chunk continuing where the last one ended.
    /// </summary>
    internal void SeekToEntry(F2ModEntry entry)
    {
        lock (_lock)
        {
            if (_stream == null)
            {
                _stream = new FileStream(_packagePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            }
            _stream.Seek((long)entry.Offset, SeekOrigin.Begin);
        }
    }

    internal int ReadStreamBytes(byte[] buffer, int offset, int count)
    {
        lock (_lock)
        {
            // Returns 0 once the stream is closed, and Defragment's copy loop treats that as the
            // end of the data.
            if (_stream == null) return 0;
            return _stream.Read(buffer, offset, count);
        }
    }

    public bool TryGetEntry(string path, out F2ModEntry? entry)
    {
        string norm = ModLoadOrder.Normalize(path);
        // A leading "files/" is removed from both sides, so "files/a.txt" and "a.txt" find the
        // same entry; the scan is linear, case-insensitive, and the first match wins.
        if (norm.StartsWith("files/", StringComparison.OrdinalIgnoreCase))
        {
            norm = norm.Substring("files/".Length);
        }
        foreach (var e in Entries)
        {
            string entryNorm = ModLoadOrder.Normalize(e.Path);
            if (entryNorm.StartsWith("files/", StringComparison.OrdinalIgnoreCase))
            {
                entryNorm = entryNorm.Substring("files/".Length);
            }
            if (string.Equals(entryNorm, norm, StringComparison.OrdinalIgnoreCase))
            {
                entry = e;
                return true;
            }
        }
        entry = null;
        return false;
    }

    // ------------------------------------------------------------------
    // Writing: a fresh package (Create) and an in-place incremental sync
    // (IncrementalSync).
    // ------------------------------------------------------------------

    /// <summary>
    /// Write a fresh F2MD package at <paramref name="packagePath"/>, creating
    /// its folder if needed.
    /// </summary>
    public static bool Create(string packagePath,
                              ModMetadata metadata,
                              IReadOnlyList<(string RelativePath, byte[] Data)> files,
                              out string error)
    {
        error = string.Empty;
        try
        {
            // Only the parent folder is created; FileMode.Create below truncates any file already
            // at this path.
            var dir = Path.GetDirectoryName(packagePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using (FileStream fs = new FileStream(packagePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
            using (BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: false))
            {
                // 1. Reserve Header
                byte[] zeros = new byte[HeaderSize];
                // The offsets are not known until the content is written, so zeros hold the place.
                // If an exception stops the write before step 5, the header keeps a magic of 0,
                // which TryOpen refuses.
                bw.Write(zeros);

                // 2. Write Metadata blob
                ulong metaOffset = (ulong)fs.Position;
                string tomlStr = ModWorkspace.FormatModToml(metadata);
                byte[] tomlBytes = Encoding.UTF8.GetBytes(tomlStr);
                bw.Write(tomlBytes);
                uint metaLength = (uint)tomlBytes.Length;

                // 3. Write file payloads, aligned
                var entries = new List<F2ModEntry>();
                foreach (var file in files)
                {
                    string rawPath = file.RelativePath;
                    byte[] data = file.Data;

                    // Align to 16 bytes
                    AlignStream(fs, 16);

                    ulong offset = (ulong)fs.Position;
                    bw.Write(data);

                    entries.Add(new F2ModEntry
                    {
                        Path = ModLoadOrder.Normalize(rawPath),
                        Offset = offset,
                        Size = (ulong)data.Length,
                        ModTimeUtc = DateTime.UtcNow.Ticks,
                        Flags = 0
                    });
                }

                // 4. Write Entry Table
                ulong tableOffset = (ulong)fs.Position;
                bw.Write((uint)entries.Count);
                foreach (var entry in entries)
                {
                    byte[] pathBytes = Encoding.UTF8.GetBytes(entry.Path);
                    bw.Write((ushort)pathBytes.Length);
                    bw.Write(pathBytes);
                    bw.Write(entry.Offset);
                    bw.Write(entry.Size);
                    bw.Write(entry.ModTimeUtc);
                    bw.Write(entry.Flags);
                }

                // 5. Seek to start and write actual header
                fs.Seek(0, SeekOrigin.Begin);
                bw.Write(Magic);
                bw.Write(CurrentVersion);
                bw.Write((uint)0);      // Flags
                bw.Write(metaOffset);
                bw.Write(metaLength);
                bw.Write(tableOffset);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// In-place incremental sync: new metadata, payloads and the entry table
    /// are written past the old entry table, then the header is updated, so
    /// the old table stays valid until the new one is in place. Bytes no
    /// longer referenced stay until the next <see cref="Defragment"/>. A
    /// missing package is created fresh.
    /// </summary>
    /// <param name="updatedMeta">null keeps the existing metadata blob.</param>
    public static bool IncrementalSync(string packagePath,
                                       IReadOnlyList<(string RelativePath, byte[] Data)> updates,
                                       IReadOnlyList<string> deletes = null,
                                       ModMetadata updatedMeta = null,
                                       string errorOut = null,
                                       bool defrag = false)
    {
        if (!File.Exists(packagePath))
        {
            // With no file yet, the package is created using the file name as the title and
            // "1.0.0" as the version, and Create's error text is discarded.
            var meta = updatedMeta ?? new ModMetadata { Title = Path.GetFileNameWithoutExtension(packagePath), Version = "1.0.0" };
            return Create(packagePath, meta, updates, out _);
        }

        try
        {
            using (FileStream fs = new FileStream(packagePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8, leaveOpen: true))
            using (BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: true))
            {
                // A truncated file or a wrong magic or version returns false without touching the
                // file.
                if (fs.Length < HeaderSize) return false;

                fs.Seek(0, SeekOrigin.Begin);
                if (br.ReadUInt32() != Magic || br.ReadUInt32() != CurrentVersion)
                    return false;

                br.ReadUInt32(); // Flags
                ulong metaOffset = br.ReadUInt64();
                uint metaLength = br.ReadUInt32();
                ulong tableOffset = br.ReadUInt64();

                // 1. Read existing entries
                var currentEntries = new Dictionary<string, F2ModEntry>(StringComparer.OrdinalIgnoreCase);
                if (tableOffset > 0 && tableOffset < (ulong)fs.Length)
                {
                    fs.Seek((long)tableOffset, SeekOrigin.Begin);
                    uint numEntries = br.ReadUInt32();
                    for (uint i = 0; i < numEntries; i++)
                    {
                        ushort pathLen = br.ReadUInt16();
                        byte[] pathBytes = br.ReadBytes(pathLen);
                        string rawPath = Encoding.UTF8.GetString(pathBytes);

                        ulong offset = br.ReadUInt64();
                        ulong size = br.ReadUInt64();
                        long modTimeUtc = br.ReadInt64();
                        uint entryFlags = br.ReadUInt32();

                        string normPath = ModLoadOrder.Normalize(rawPath);
                        currentEntries[normPath] = new F2ModEntry
                        {
                            Path = normPath,
                            Offset = offset,
                            Size = size,
                            ModTimeUtc = modTimeUtc,
                            Flags = entryFlags
                        };
                    }
                }

                // 2. Append new payloads past the old entry table. Once the table is read, the
                // stream stands just past it.
                fs.Seek(Math.Max((long)tableOffset, fs.Position), SeekOrigin.Begin);

                // Writing starts after the old table, so a failure before the header is updated
                // leaves the package as it was. Everything up to the table's end, including
                // unchanged payloads and the old metadata blob, keeps its offsets, so null
                // metadata leaves the header pointing at the old blob.
                if (updatedMeta != null)
                {
                    string tomlStr = ModWorkspace.FormatModToml(updatedMeta);
                    byte[] tomlBytes = Encoding.UTF8.GetBytes(tomlStr);
                    // New metadata goes into a fresh 16-byte-aligned slot, and the old blob
                    // becomes unreferenced once the header moves.
                    AlignStream(fs, 16);
                    metaOffset = (ulong)fs.Position;
                    bw.Write(tomlBytes);
                    metaLength = (uint)tomlBytes.Length;
                }

                // Updating the same path twice keeps the later data, and the earlier written bytes
                // become unreferenced.
                foreach (var update in updates)
                {
                    string rawPath = update.RelativePath;
                    byte[] data = update.Data;
                    string normPath = ModLoadOrder.Normalize(rawPath);

                    AlignStream(fs, 16);

                    ulong dataOffset = (ulong)fs.Position;
                    bw.Write(data);

                    currentEntries[normPath] = new F2ModEntry
                    {
                        Path = normPath,
                        Offset = dataOffset,
                        Size = (ulong)data.Length,
                        ModTimeUtc = DateTime.UtcNow.Ticks,
                        Flags = 0
                    };
                }

                // Deletes run after updates, so a path that is both updated and deleted ends up
                // removed, with its new bytes left unreferenced.
                if (deletes != null)
                {
                    foreach (var delPath in deletes)
                    {
                        string normPath = ModLoadOrder.Normalize(delPath);
                        currentEntries.Remove(normPath);
                    }
                }

                // 3. Write new Entry Table at the end
                ulong newTableOffset = (ulong)fs.Position;
                // Untouched entries keep their old offsets; only updated entries point into the
                // newly appended region.
                bw.Write((uint)currentEntries.Count);
                foreach (var entry in currentEntries.Values)
                {
                    byte[] pathBytes = Encoding.UTF8.GetBytes(entry.Path);
                    bw.Write((ushort)pathBytes.Length);
                    bw.Write(pathBytes);
                    bw.Write(entry.Offset);
                    bw.Write(entry.Size);
                    bw.Write(entry.ModTimeUtc);
                    bw.Write(entry.Flags);
                }

                // 3b. Cut off any bytes left behind the new table
                long finalPosition = fs.Position;
                // New content can be shorter than bytes an earlier failed sync left past the old
                // table; truncating drops the leftover tail so nothing sits after the table.
                fs.SetLength(finalPosition);

                // 4. Update Header
                fs.Seek(12, SeekOrigin.Begin);
                bw.Write(metaOffset);
                bw.Write(metaLength);
                bw.Write(newTableOffset);
            }

            // Defragment runs only after the using blocks have closed this stream, because it
            // opens the package itself and replaces the file.
            if (defrag)
                Defragment(packagePath, out _);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compute zombie bytes in an F2MD package: bytes occupied in the file
    /// that are no longer referenced by the header or any entry in the entry
    /// table.
    /// </summary>
    public static ulong CalculateZombieBytes(string packagePath)
    {
        if (!File.Exists(packagePath)) return 0;
        // The result is an estimate from the parsed layout, not a scan of the file's bytes.
        if (!TryOpen(packagePath, out var pkg, out _) || pkg == null)
            return 0;

        using (pkg)
        {
            long fileLength = new FileInfo(packagePath).Length;
            if (fileLength < HeaderSize) return 0;

            // 1. Account for alignment padding and metadata blob
            ulong currentPos = HeaderSize;
            if (pkg.Metadata != null)
            {
                // The metadata size comes from re-formatting the parsed metadata, not from the
                // length stored in the header.
                string tomlStr = ModWorkspace.FormatModToml(pkg.Metadata);
                uint metaLen = (uint)Encoding.UTF8.GetByteCount(tomlStr);
                if (metaLen > 0)
                {
                    // This replays the tight layout Defragment writes. With a 45-byte blob, the
                    // position goes 32 to 77; a 10-byte entry is aligned to 80 and ends at 90; a
                    // 5-byte entry is aligned to 96 and ends at 101.
                    currentPos = RoundUpToAlignment(currentPos, 16) + metaLen;
                }
            }
            foreach (var entry in pkg.Entries)
            {
                currentPos = RoundUpToAlignment(currentPos, 16) + entry.Size;
            }

            // 2. Account for Entry Table size
            ulong tableSize = 4; // numEntries
            foreach (var entry in pkg.Entries)
            {
                tableSize += 2; // pathLen
                tableSize += (ulong)Encoding.UTF8.GetByteCount(entry.Path); // path string
                // Matches the 28 fixed bytes per record read by TryOpen, on top of the 2-byte
                // length and the path.
                tableSize += 8 + 8 + 8 + 4; // Offset, Size, ModTimeUtc, Flags
            }
            currentPos += tableSize;

            // A file no longer than the computed tight size reports 0 rather than a negative
            // count.
            if ((ulong)fileLength > currentPos)
            {
                return (ulong)fileLength - currentPos;
            }
            return 0;
        }
    }

    private static ulong RoundUpToAlignment(ulong value, ulong alignment)
    {
        // With a value of 77 and an alignment of 16, the remainder is 13 and the result is 80; a
        // value of 80 is returned unchanged.
        ulong remainder = value % alignment;
        if (remainder == 0) return value;
        return value + (alignment - remainder);
    }

    /// <summary>
    /// Removes zombie bytes by compacting all entries tightly into a temp
    /// package file, then replacing the original with it.
    /// </summary>
    public static bool Defragment(string packagePath, out string error)
    {
        error = string.Empty;
        if (!File.Exists(packagePath))
        {
            error = "File not found: " + packagePath;
            return false;
        }
        if (!TryOpen(packagePath, out var pkg, out var openError) || pkg == null)
        {
            error = openError;
            return false;
        }

        // The temp file sits beside the package, so the final move stays on the same volume.
        var tmpPath = packagePath + ".defrag.tmp";
        try
        {
            using (pkg)
            using (FileStream fs = new FileStream(tmpPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: true))
            {
                // 1. Reserve Header
                byte[] zeros = new byte[HeaderSize];
                bw.Write(zeros);

                // 2. Write Metadata blob
                ulong metaOffset = 0;
                uint metaLength = 0;
                if (pkg.Metadata != null)
                {
                    // The metadata is re-formatted from the parsed object instead of copying the
                    // old blob's bytes.
                    string tomlStr = ModWorkspace.FormatModToml(pkg.Metadata);
                    byte[] tomlBytes = Encoding.UTF8.GetBytes(tomlStr);
                    if (tomlBytes.Length > 0)
                    {
                        AlignStream(fs, 16);
                        metaOffset = (ulong)fs.Position;
                        bw.Write(tomlBytes);
                        metaLength = (uint)tomlBytes.Length;
                    }
                }

                // 3. Write file payloads (stream data-by-data, align to 16 bytes)
                var newEntries = new List<F2ModEntry>(pkg.Entries.Count);
                // Payloads are streamed in 64 KiB chunks, so a large entry is never held whole in
                // memory.
                ulong copyBufferSize = 65536;
                byte[] copyBuffer = new byte[copyBufferSize];

                foreach (var entry in pkg.Entries)
                {
                    AlignStream(fs, 16);
                    ulong dataOffset = (ulong)fs.Position;

                    pkg.SeekToEntry(entry);
                    ulong remaining = entry.Size;
                    while (remaining > 0)
                    {
                        int toRead = (int)Math.Min(copyBufferSize, remaining);
                        int bytesRead = pkg.ReadStreamBytes(copyBuffer, 0, toRead);
                        // A read of zero bytes ends the copy for this entry early.
                        if (bytesRead <= 0) break;
                        fs.Write(copyBuffer, 0, bytesRead);
                        remaining -= (ulong)bytesRead;
                    }

                    // Only the offset changes; path, size, time and flags are carried over from
                    // the old entry.
                    newEntries.Add(new F2ModEntry
                    {
                        Path = entry.Path,
                        Offset = dataOffset,
                        Size = entry.Size,
                        ModTimeUtc = entry.ModTimeUtc,
                        Flags = entry.Flags
                    });
                }

                // 4. Write Entry Table
                ulong tableOffset = (ulong)fs.Position;
                bw.Write((uint)newEntries.Count);
                foreach (var entry in newEntries)
                {
                    byte[] pathBytes = Encoding.UTF8.GetBytes(entry.Path);
                    bw.Write((ushort)pathBytes.Length);
                    bw.Write(pathBytes);
                    bw.Write(entry.Offset);
                    bw.Write(entry.Size);
                    bw.Write(entry.ModTimeUtc);
                    bw.Write(entry.Flags);
                }

                // 5. Seek to start and write actual header
                fs.Seek(0, SeekOrigin.Begin);
                bw.Write(Magic);
                bw.Write(CurrentVersion);
                bw.Write((uint)0);      // Flags
                bw.Write(metaOffset);
                bw.Write(metaLength);
                bw.Write(tableOffset);
            }

            // By this point the using block has closed both the package's read stream and the temp
            // file, so neither handle blocks the replace.
            return ReplaceFileWithRetry(tmpPath, packagePath, out error);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            // On failure the temp file is removed and the original package is left untouched.
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            return false;
        }
    }

    private static bool ReplaceFileWithRetry(string sourcePath, string targetPath, out string error)
    {
        error = string.Empty;

        // Up to five moves are tried, with a 50 ms pause after each of the first four
        // IOExceptions; other exception types escape to the caller.
        for (int i = 0; i < 5; i++)
        {
            try
            {
                File.Move(sourcePath, targetPath, true);
                return true;
            }
            catch (IOException)
            {
                if (i < 4)
                    System.Threading.Thread.Sleep(50);
            }
        }

        try
        {
            // One last move is tried, and any exception from it, of any type, falls through to the
            // copy fallback.
            File.Move(sourcePath, targetPath, true);
            return true;
        }
        catch
        {
            try
            {
                // Moving failed: copy the content over the target instead.
                using (var srcStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var dstStream = new FileStream(targetPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    srcStream.CopyTo(dstStream);
                    // Copying over a larger old file would leave its tail behind, so the target is
                    // cut to the source length.
                    dstStream.SetLength(srcStream.Length);
                    dstStream.Flush();
                }

                try { File.Delete(sourcePath); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to replace package with defragmented version: " + ex.Message;
                // The temp file is removed on this path as well, so a failed replace leaves only
                // the original.
                try { File.Delete(sourcePath); } catch { }
                return false;
            }
        }
    }

    private static void AlignStream(Stream stream, int alignment)
    {
        // Zero bytes are written straight to the stream: a position of 77 with an alignment of 16
        // gets 3 bytes of padding.
        long position = stream.Position;
        long remainder = position % alignment;
        if (remainder > 0)
        {
            int padding = alignment - (int)remainder;
            byte[] padBytes = new byte[padding];
            stream.Write(padBytes, 0, padding);
        }
    }

    public void Dispose()
    {
        // Taking the lock means the stream is not closed in the middle of a read; a later
        // ReadEntryBytes call reopens it.
        lock (_lock)
        {
            _stream?.Dispose();
            _stream = null;
        }
    }
}

/// <summary>
/// A description of one API field: its name, type, a free-text meaning, and whether it can be
/// written, which defaults to false.
/// </summary>
public readonly record struct ModApiField(string Name, string Type, string Meaning, bool Writable = false)
{
    /// <summary>
    /// An ordinal, case-sensitive match, so a meaning containing "(native only)" is true while
    /// "(Native)" is false.
    /// </summary>
    public bool NativeOnly => Meaning.Contains("(native", StringComparison.Ordinal);
}
