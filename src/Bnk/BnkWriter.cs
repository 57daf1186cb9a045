using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Peldelix.Bnk;

/// <summary>
/// A file to put in a written bank.
/// </summary>
public sealed class BnkWriterEntry
{
    /// <summary>Location in the bank, like characters/derp/derp.mdl.</summary>
    public required string Path { get; init; }

    /// <summary>The file's bytes.</summary>
    public required byte[] Bytes { get; init; }
}

/// <summary>
/// Writes a version-3 bank with a deflated index, so a finished texture or
/// model is a single file to hand over rather than a folder of loose files.
/// The format is what BnkArchive reads back, and the read-back check below
/// uses that same parser.
/// </summary>
public static class BnkWriter
{
    private const int V3HeaderSize = 9; // word total size, word version, u8 byte order
    private const int ChunkHeaderSize = 8;
    private const uint FormatVersion3 = 3;

    /// <summary>Assembles the bank image for these entries, in order: the writer
    /// adds no prefix and no extension to the paths, so a path spelled wrong
    /// still reads back wrong. Paths compare ignoring case.</summary>
    public static byte[] Write(IReadOnlyList<BnkWriterEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var packed = new MemoryStream();
        var index = new MemoryStream();
        // The index opens with the entry count, followed by one record per entry in list order.
        WriteWord(index, (uint)entries.Count);
        // Duplicates are checked after normalizing, ignoring case, so a/B and \A\b\ collide.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            string path = Normalize(entry.Path);
            if (path.Length == 0)
            {
                throw new InvalidDataException("a bank entry must have a path");
            }
            if (!seen.Add(path))
            {
                throw new InvalidDataException("duplicate bank entry: " + path);
            }
            if (entry.Bytes.Length > uint.MaxValue)
            {
                throw new InvalidDataException("bank entry is too large: " + path);
            }
            // Offsets count from the start of the packed data, not from the start of the bank.
            uint offset = (uint)packed.Length;
            packed.Write(entry.Bytes, 0, entry.Bytes.Length);
            // Backslashes, the form the game's own banks carry.
            byte[] name = Encoding.UTF8.GetBytes(path.Replace('/', '\\'));
            WriteWord(index, (uint)name.Length);
            index.Write(name, 0, name.Length);
            index.WriteByte(0); // reserved
            WriteWord(index, offset);
            WriteWord(index, (uint)entry.Bytes.Length);
        }

        byte[] rawIndex = index.ToArray();
        byte[] deflated = Deflate(rawIndex);
        // For example, 50 deflated bytes give 9 + 8 + 50 + 8 = 75, which is exactly the file
        // position where the packed data begins. The packed data is not counted.
        uint totalSize = (uint)(V3HeaderSize + ChunkHeaderSize + deflated.Length + ChunkHeaderSize);
        var bank = new MemoryStream();
        WriteWord(bank, totalSize);
        WriteWord(bank, FormatVersion3);
        bank.WriteByte(0); // big-endian data
        // The compressed length comes before the uncompressed length.
        WriteWord(bank, (uint)deflated.Length);
        WriteWord(bank, (uint)rawIndex.Length);
        bank.Write(deflated, 0, deflated.Length);
        // A stored chunk of zero length ends the chunk list.
        WriteWord(bank, 0);
        WriteWord(bank, 0);
        packed.Position = 0;
        packed.CopyTo(bank);
        return bank.ToArray();
    }

    /// <summary>
    /// Writes the bank after reading it back through BnkArchive and checking
    /// every entry path and every byte. Written through a staging name so a
    /// reader of the target never sees a partial file.
    /// </summary>
    public static bool WriteFile(string path, IReadOnlyList<BnkWriterEntry> entries, out string error)
    {
        error = string.Empty;
        // The staging file sits beside the target, so the final move stays within one directory.
        string staging = path + ".writing";
        try
        {
            var bank = Write(entries);
            // Verification runs before anything touches the disk, so a failed check leaves any
            // existing bank at the path unchanged.
            if (!Verify(bank, entries, out error))
            {
                return false;
            }
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllBytes(staging, bank);
            File.Move(staging, path, overwrite: true);
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            try
            {
                // Cleanup is best effort. A failure to delete must not hide the original error.
                File.Delete(staging);
            }
            catch (Exception)
            {
            }
            return false;
        }
    }

    /// <summary>
    /// Reads a bank image back through BnkArchive and checks every entry path
    /// and every byte.
    /// </summary>
    public static bool Verify(byte[] bank, IReadOnlyList<BnkWriterEntry> entries, out string error)
    {
        error = string.Empty;
        if (!BnkArchive.TryOpenBytes("<written>", bank, out var archive, out error) || archive is null)
        {
            error = "the bank did not read back: " + error;
            return false;
        }
        using (archive)
        {
            if (archive.Entries.Count != entries.Count)
            {
                error = $"wrote {entries.Count} entries, read back {archive.Entries.Count}";
                return false;
            }
            // The entries must read back in the order they were written, because records are
            // matched by position.
            for (int i = 0; i < entries.Count; i++)
            {
                BnkEntry read = archive.Entries[i];
                string path = Normalize(entries[i].Path);
                // Both sides are normalized and compared ignoring case, because the index stores
                // backslashes.
                if (!string.Equals(Normalize(read.RelativePath), path, StringComparison.OrdinalIgnoreCase))
                {
                    error = $"entry {i} read back as '{read.RelativePath}', expected '{path}'";
                    return false;
                }
                byte[] data;
                try
                {
                    data = archive.ReadEntryBytes(read);
                }
                catch (Exception exception)
                {
                    error = "entry '" + path + "' did not read back: " + exception.Message;
                    return false;
                }
                if (!data.AsSpan().SequenceEqual(entries[i].Bytes))
                {
                    error = "entry '" + path + "' read back with different bytes";
                    return false;
                }
            }
        }
        return true;
    }

    private static void WriteWord(Stream stream, uint value)
    {
        Span<byte> word = stackalloc byte[4];
        // Every word is big-endian, matching the byte-order flag of 0 in the header.
        BinaryPrimitives.WriteUInt32BigEndian(word, value);
        stream.Write(word);
    }

    private static byte[] Deflate(byte[] source)
    {
        using var output = new MemoryStream();
        // ZLibStream adds the zlib header and Adler-32 trailer around the deflate data. It must be
        // disposed before ToArray so its final block is flushed.
        using (var deflate = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(source, 0, source.Length);
        }

        return output.ToArray();
    }

    /// <summary>
    /// For example, \a\b\ becomes a/b. All separators are forward slashes before the trim.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').Trim('/');
}
