/*
 * Extracts an Xbox ISO image to a folder, or reads the start of one root level file without
 * extracting. Each public entry point ends in a fresh Extractor. It opens the image, finds which
 * of four candidate offsets holds a valid filesystem header, and adds that offset to every sector
 * address it reads afterwards. Extraction walks each directory table as a binary tree twice: first
 * it only counts files and bytes, then it creates folders and copies file data in 2 MiB chunks
 * while reporting progress. Read and parse steps return false with a message in error rather than
 * throwing, and the first failure stops the whole walk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Launcher.Xiso
{
    /// <summary>
    /// Extracts an Xbox ISO (XDVDFS) to a folder, natively.
    ///
    /// Every XDVDFS image carries the literal "MICROSOFT*XBOX*MEDIA" 0x10000 bytes into its
    /// filesystem region, followed by the root directory's sector and size, and the same magic
    /// again at the end of that header sector. The filesystem region starts either at the start
    /// of the file or at one of the known disc offsets, which are tried in turn.
    ///
    /// Each directory table is a binary tree: every entry carries two child references (left and
    /// right), and entries are packed into 2 KiB sectors, padded with 0xFF so that no entry is
    /// split across a sector boundary.
    ///
    /// Images without the "in!xiso" tag may hold directories written as linked lists; there, a
    /// right reference that skips past the next sector is read as the start of that sector.
    /// Filenames that could leave the output folder or are invalid on Windows are rejected.
    /// </summary>
    public static class XisoExtractor
    {
        // 0x0FD90000
        private const ulong GlobalLseekOffset = 265879552;

        // 0x02080000
        private const ulong Xgd3LseekOffset = 34078720;

        // 0x18300000
        private const ulong Xgd1LseekOffset = 405798912;

        /// <summary>
        /// Both header reads add this to the candidate offset, so with offset 0 the first magic is
        /// read at byte 65536 of the file.
        /// </summary>
        private const ulong HeaderOffset = 0x10000;
        /// <summary>
        /// Read as an absolute file position; the disc offset is not added.
        /// </summary>
        private const ulong OptimizedTagOffset = 0x7A69;

        /// <summary>
        /// Length of the magic string in bytes, and so of both signature reads.
        /// </summary>
        private const int HeaderDataLength = 20;
        private const int SectorSize = 2048;
        /// <summary>
        /// Fixed part of every entry: left and right child (2 bytes each), start sector and size (4
        /// bytes each), one attribute byte and one name length byte. The name follows directly
        /// after.
        /// </summary>
        private const int EntryHeaderSize = 14;
        /// <summary>
        /// Allocated once per extraction and reused for every file: a 5 MiB file is copied as
        /// chunks of 2, 2 and 1 MiB.
        /// </summary>
        private const int CopyBufferSize = 2 * 1024 * 1024;
        /// <summary>
        /// A first ushort equal to this marks padding rather than an entry.
        /// </summary>
        private const ushort PadShort = 0xFFFF;
        /// <summary>
        /// Bit in the attribute byte, at entry offset 12, that marks a subdirectory.
        /// </summary>
        private const byte AttributeDirectory = 0x10;

        private static readonly byte[] HeaderData = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");
        private static readonly byte[] OptimizedTagPrefix = Encoding.ASCII.GetBytes("in!xiso");

        /// <summary>
        /// Reported as files are written. Invoked on the calling thread; marshal before touching
        /// any UI by copying the plain counters out.
        /// </summary>
        public sealed class ExtractProgress
        {
            /// <summary>
            /// One instance lives in each Extractor and is passed to every callback. The counting
            /// pass reports nothing, so the first callback already carries both totals.
            /// </summary>
            public long TotalBytes;
            public long CopiedBytes;
            public int TotalFiles;
            public int CompletedFiles;
            /// <summary>
            /// Bare entry name of the file being copied, without its folder.
            /// </summary>
            public string CurrentFile = string.Empty;
        }

        public static bool ExtractImage(string isoPath, string destinationDirectory, out string error)
            => ExtractImage(isoPath, destinationDirectory, out error, null);

        public static bool ExtractImage(string isoPath, string destinationDirectory, out string error,
            Action<ExtractProgress>? onProgress)
        {
            var extractor = new Extractor { OnProgress = onProgress };
            return extractor.Extract(isoPath, destinationDirectory, out error);
        }

        /// <summary>
        /// Reads up to maxBytes of a root level file straight out of the image, without extracting.
        /// </summary>
        public static bool TryReadRootFileHead(string isoPath, string fileName, int maxBytes, out byte[] data, out string error)
        {
            var extractor = new Extractor();
            return extractor.ReadRootFileHead(isoPath, fileName, maxBytes, out data, out error);
        }

        /// <summary>
        /// One entry as read from a directory table. Child offsets count 4-byte units from the
        /// start of the table, so a LeftOffset of 3 means byte 12.
        /// </summary>
        private sealed class DirectoryEntry
        {
            public ushort LeftOffset;
            public ushort RightOffset;
            public uint StartSector;
            public uint FileSize;
            public bool IsDirectory;
            public string Filename = string.Empty;
        }

        /// <summary>
        /// EntryOffset is where the entry really starts after any padding was skipped, which can
        /// differ from the requested offset. NextOffset is the first byte after its name.
        /// </summary>
        private sealed class ParsedEntry
        {
            public int EntryOffset;
            public int NextOffset;
            public DirectoryEntry Entry = new();
        }

        private sealed class Extractor
        {
            public Action<ExtractProgress>? OnProgress;

            /// <summary>
            /// Open only inside Extract or ReadRootFileHead. Every read helper works on it through
            /// Seek.
            /// </summary>
            private FileStream? _image;
            private string _imagePath = string.Empty;
            /// <summary>
            /// Set by DetectDiscLayout and added to every sector address: sector 264 with offset 0
            /// is byte 540672.
            /// </summary>
            private ulong _discOffset;
            private byte[] _copyBuffer = System.Array.Empty<byte>();
            private readonly ExtractProgress _progress = new();
            /// <summary>
            /// True during the counting pass. In that pass no folders or files are created; only
            /// the counters grow.
            /// </summary>
            private bool _countOnly;

            private void Report() => OnProgress?.Invoke(_progress);

            public bool Extract(string isoPath, string destinationDirectory, out string error)
            {
                error = string.Empty;
                _imagePath = isoPath;

                try
                {
                    _image = new FileStream(isoPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (System.Exception)
                {
                    return Fail($"Failed to open {isoPath}.", out error);
                }

                using (_image)
                {
                    // Read before the layout is known. An image without the tag starts the walk in
                    // linked list compatible mode.
                    var optimizedTag = DetectOptimizedTag();

                    if (!DetectDiscLayout(out var rootSector, out var rootSize, out error))
                    {
                        return false;
                    }

                    // A root with zero sector and zero size is reported as a failure, not as an
                    // empty success.
                    if (rootSector == 0 && rootSize == 0)
                    {
                        return Fail("The Xbox ISO contains no files.", out error);
                    }

                    _copyBuffer = new byte[CopyBufferSize];
                    var rootOffset = rootSector * (ulong)SectorSize + _discOffset;

                    // Two passes: the first only counts files and bytes, so progress can report
                    // totals while the second one writes.
                    _countOnly = true;
                    // The counting pass also parses every entry and checks every name. An invalid
                    // name or a cyclic tree therefore fails before any folder or file is written.
                    if (!TraverseDirectory(rootOffset, rootSize, destinationDirectory, !optimizedTag, out error))
                    {
                        return false;
                    }

                    _countOnly = false;
                    // At this point CompletedFiles and CopiedBytes hold the totals from the first
                    // pass. They move into the total fields and restart at zero.
                    _progress.TotalFiles = _progress.CompletedFiles;
                    _progress.TotalBytes = _progress.CopiedBytes;
                    _progress.CompletedFiles = 0;
                    _progress.CopiedBytes = 0;
                    // First callback: the totals are set and nothing has been copied yet.
                    Report();

                    return TraverseDirectory(rootOffset, rootSize, destinationDirectory, !optimizedTag, out error);
                }
            }

            public bool ReadRootFileHead(string isoPath, string fileName, int maxBytes, out byte[] data, out string error)
            {
                data = System.Array.Empty<byte>();
                error = string.Empty;
                _imagePath = isoPath;

                try
                {
                    _image = new FileStream(isoPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (System.Exception)
                {
                    return Fail($"Failed to open {isoPath}.", out error);
                }

                using (_image)
                {
                    if (!DetectDiscLayout(out var rootSector, out var rootSize, out error)) return false;
                    if (!LoadDirectoryTable(rootSector * (ulong)SectorSize + _discOffset, rootSize, out var table, out error)) return false;

                    DirectoryEntry? found = null;
                    // An empty root table leaves found null and ends in the not found message.
                    if (table.Length != 0 && !FindEntry(table, 0, fileName, new HashSet<int>(), ref found, out error))
                        return false;
                    if (found == null)
                        return Fail($"The Xbox ISO has no {fileName} in its root directory.", out error);

                    // Reads at most maxBytes. A 10000 byte file with maxBytes 4096 gives 4096
                    // bytes; a 100 byte file gives 100.
                    var length = (int)System.Math.Min(found.FileSize, (uint)maxBytes);
                    data = new byte[length];
                    if (!ReadAt(found.StartSector * (ulong)SectorSize + _discOffset, data, length))
                        return Fail($"Failed to read {fileName} from {_imagePath}.", out error);
                    return true;
                }
            }

            // Walks the binary tree of one directory table in memory, looking for a file by name.
            // Subdirectories are not descended, so only root level files match.
            private bool FindEntry(byte[] table, int entryOffset, string fileName, HashSet<int> visited, ref DirectoryEntry? found, out string error)
            {
                var parsed = new ParsedEntry();
                if (!ParseEntry(table, entryOffset, parsed, out var empty, out error)) return false;
                // A revisited entry only ends that branch here, whereas extraction treats a
                // revisit as a cyclic tree and fails.
                if (empty || !visited.Add(parsed.EntryOffset)) return true;

                var entry = parsed.Entry;
                // Names compare without case. A directory with the wanted name is passed over and
                // the search goes on.
                if (!entry.IsDirectory && string.Equals(entry.Filename, fileName, System.StringComparison.OrdinalIgnoreCase))
                {
                    found = entry;
                    return true;
                }
                // The left subtree is searched first; the right one only while nothing has been
                // found.
                if (entry.LeftOffset != 0 && !FindEntry(table, entry.LeftOffset * 4, fileName, visited, ref found, out error)) return false;
                if (found == null && entry.RightOffset != 0 && !FindEntry(table, entry.RightOffset * 4, fileName, visited, ref found, out error)) return false;
                return true;
            }

            private bool Seek(ulong offset)
            {
                try
                {
                    // Any seek exception becomes false, so callers only ever see a boolean.
                    _image!.Seek((long)offset, SeekOrigin.Begin);
                    return true;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }

            private bool ReadExact(byte[] buffer, int size)
            {
                if (size == 0)
                {
                    return true;
                }

                var read = 0;
                // Stream.Read may return fewer bytes than asked for, so this loops until size
                // bytes are in. A return of zero means the image ended early.
                while (read < size)
                {
                    var count = _image!.Read(buffer, read, size - read);
                    if (count <= 0)
                    {
                        return false;
                    }

                    read += count;
                }

                return true;
            }

            private bool ReadAt(ulong offset, byte[] buffer, int size)
            {
                return Seek(offset) && ReadExact(buffer, size);
            }

            private bool DetectOptimizedTag()
            {
                var tag = new byte[OptimizedTagPrefix.Length];
                // Only the seven prefix bytes are compared; whatever follows them is not read.
                return ReadAt(OptimizedTagOffset, tag, tag.Length) && Matches(tag, OptimizedTagPrefix, OptimizedTagPrefix.Length);
            }

            // An image is valid when its magic appears at 0x10000 inside the filesystem region, the
            // root directory reference follows the magic, and the magic appears again at the end of
            // the header sector.
            private bool ReadFilesystemHeader(ulong candidateOffset, out uint rootSector, out uint rootSize)
            {
                rootSector = 0;
                rootSize = 0;

                var header = new byte[HeaderDataLength];
                if (!ReadAt(candidateOffset + HeaderOffset, header, header.Length) || !Matches(header, HeaderData, HeaderDataLength))
                {
                    return false;
                }

                var rootDirectory = new byte[8];
                if (!ReadAt(candidateOffset + HeaderOffset + HeaderDataLength, rootDirectory, rootDirectory.Length))
                {
                    return false;
                }

                var endSignature = new byte[HeaderDataLength];
                // 20 + 4 + 4 + 8 + 1992 = 2028, so the second magic fills the last 20 bytes of the
                // 2048 byte header sector.
                var endSignatureOffset = candidateOffset + HeaderOffset + (ulong)HeaderDataLength + 4 + 4 + 8 + 1992;
                if (!ReadAt(endSignatureOffset, endSignature, endSignature.Length) || !Matches(endSignature, HeaderData, HeaderDataLength))
                {
                    return false;
                }

                // Root sector and root size are the two 32-bit values directly after the first
                // magic.
                rootSector = System.BitConverter.ToUInt32(rootDirectory, 0);
                rootSize = System.BitConverter.ToUInt32(rootDirectory, 4);
                return true;
            }

            private bool DetectDiscLayout(out uint rootSector, out uint rootSize, out string error)
            {
                error = string.Empty;
                // Tried in this order, and the first candidate with a valid header wins.
                var candidates = new ulong[] { 0, GlobalLseekOffset, Xgd3LseekOffset, Xgd1LseekOffset };
                foreach (var candidate in candidates)
                {
                    if (ReadFilesystemHeader(candidate, out rootSector, out rootSize))
                    {
                        _discOffset = candidate;
                        return true;
                    }
                }

                rootSector = 0;
                rootSize = 0;
                return Fail($"{_imagePath} does not appear to be a valid Xbox ISO image.", out error);
            }

            private bool LoadDirectoryTable(ulong absoluteOffset, uint directorySize, out byte[] table, out string error)
            {
                error = string.Empty;
                if (directorySize == 0)
                {
                    table = System.Array.Empty<byte>();
                    return true;
                }

                // Reads whole sectors: a size of 100 loads 2048 bytes and a size of 2049 loads
                // 4096.
                var tableSize = System.Math.Max(AlignToSector((int)directorySize), SectorSize);
                table = new byte[tableSize];
                return ReadAt(absoluteOffset, table, table.Length)
                    || Fail($"Failed to read an XDVDFS directory table from {_imagePath}.", out error);
            }

            // Parses the entry at a byte offset. emptyDirectory is set when the first slot of the
            // table is padding, meaning the whole directory table is empty.
            private bool ParseEntry(byte[] table, int requestedOffset, ParsedEntry parsed, out bool emptyDirectory,
                out string error)
            {
                emptyDirectory = false;
                error = string.Empty;

                if (requestedOffset >= table.Length)
                {
                    return Fail("Encountered an invalid directory entry offset.", out error);
                }

                // Skip padding to the start of the next sector until an entry header is found.
                var entryOffset = requestedOffset;
                // Each padded slot jumps ahead to the next sector boundary. Padding in the very
                // first slot means the directory has no entries.
                while (true)
                {
                    if (entryOffset + 2 > table.Length)
                    {
                        return Fail("Encountered a truncated directory table.", out error);
                    }

                    if (System.BitConverter.ToUInt16(table, entryOffset) != PadShort)
                    {
                        break;
                    }

                    if (entryOffset == 0)
                    {
                        emptyDirectory = true;
                        return true;
                    }

                    // The +1 makes sure the jump moves forward even from a boundary: 2040 goes to
                    // 2048, and 2048 goes to 4096.
                    entryOffset = AlignToSector(entryOffset + 1);
                    if (entryOffset >= table.Length)
                    {
                        return Fail("Encountered a truncated directory table.", out error);
                    }
                }

                if (entryOffset + EntryHeaderSize > table.Length)
                {
                    return Fail("Encountered a truncated directory entry.", out error);
                }

                // A zero name length is rejected, as is a name that would run past the end of the
                // table.
                var filenameLength = table[entryOffset + 13];
                if (filenameLength == 0 || entryOffset + EntryHeaderSize + filenameLength > table.Length)
                {
                    return Fail("Encountered a truncated XDVDFS filename.", out error);
                }

                parsed.EntryOffset = entryOffset;
                parsed.Entry.LeftOffset = System.BitConverter.ToUInt16(table, entryOffset);
                parsed.Entry.RightOffset = System.BitConverter.ToUInt16(table, entryOffset + 2);
                parsed.Entry.StartSector = System.BitConverter.ToUInt32(table, entryOffset + 4);
                parsed.Entry.FileSize = System.BitConverter.ToUInt32(table, entryOffset + 8);
                parsed.Entry.IsDirectory = (table[entryOffset + 12] & AttributeDirectory) != 0;
                parsed.Entry.Filename = Encoding
                    .ASCII.GetString(table, entryOffset + EntryHeaderSize, filenameLength);
                parsed.NextOffset = entryOffset + EntryHeaderSize + filenameLength;

                // A crafted image could carry names such as "..", which would leave the output folder.
                if (HasInvalidFilename(parsed.Entry.Filename))
                {
                    return Fail($"Encountered an invalid filename while extracting {_imagePath}.", out error);
                }

                return true;
            }

            private bool TraverseTree(byte[] table, int entryOffset, string outputPath, bool linkedListCompat,
                HashSet<int> visitedEntries, out string error)
            {
                var parsed = new ParsedEntry();
                if (!ParseEntry(table, entryOffset, parsed, out var empty, out error))
                {
                    return false;
                }

                if (empty)
                {
                    return true;
                }

                // Keyed by the real entry start after padding, so two different offsets that land
                // on the same entry are still caught.
                if (!visitedEntries.Add(parsed.EntryOffset))
                {
                    return Fail("Encountered a cyclic directory tree inside the Xbox ISO.", out error);
                }

                var entry = parsed.Entry;
                // An entry with a left child belongs to a real tree. The compatibility rewrite is
                // therefore switched off for its left subtree, its subdirectory and its right
                // subtree.
                if (entry.LeftOffset != 0)
                {
                    linkedListCompat = false;
                }

                // Order is left subtree, this entry, then right subtree.
                if (entry.LeftOffset != 0 && !TraverseTree(table, entry.LeftOffset * 4, outputPath,
                    linkedListCompat, visitedEntries, out error))
                {
                    return false;
                }

                // Names have already passed HasInvalidFilename, which rejects both slash kinds and
                // "..", so the combined path stays directly inside outputPath.
                var fullPath = System.IO.Path.Combine(outputPath, entry.Filename);
                if (entry.IsDirectory)
                {
                    if (!_countOnly)
                    {
                        try
                        {
                            System.IO.Directory.CreateDirectory(fullPath);
                        }
                        catch (System.Exception ex) { return Fail(ex.Message, out error); }
                    }

                    // A subdirectory of size zero gets an empty folder and nothing more.
                    if (entry.FileSize > 0 && !TraverseDirectory(entry.StartSector * (ulong)SectorSize + _discOffset,
                        entry.FileSize, fullPath, linkedListCompat, out error))
                    {
                        return false;
                    }
                }
                else
                {
                    if (_countOnly)
                    {
                        // The counting pass adds the file's size without reading any of its data.
                        _progress.CompletedFiles++;
                        _progress.CopiedBytes += entry.FileSize;
                    }
                    else
                    {
                        if (!ExtractFile(entry, fullPath, out error))
                        {
                            return false;
                        }

                        _progress.CompletedFiles++;
                        Report();
                    }
                }

                if (entry.RightOffset != 0)
                {
                    var rightOffset = entry.RightOffset;
                    // Index of the table sector in which this entry's name ends.
                    var sectorIndex = parsed.NextOffset / SectorSize;

                    // Linked list directories: a right offset that skips past the next sector is
                    // read as the start of that sector.
                    if (linkedListCompat && ((rightOffset * 4) / SectorSize) > sectorIndex)
                    {
                        // RightOffset counts 4-byte units, so sector n starts at n * 512. For
                        // example, an entry ending at byte 2100 (sector 1) whose right offset is
                        // 2000 (byte 8000, sector 3) is redirected to 1024, which is byte 4096.
                        rightOffset = (ushort)((sectorIndex + 1) * 512);
                    }

                    if (!TraverseTree(table, rightOffset * 4, outputPath, linkedListCompat, visitedEntries, out error))
                    {
                        return false;
                    }
                }

                return true;
            }

            private bool TraverseDirectory(ulong absoluteOffset, uint directorySize, string outputPath,
                bool linkedListCompat, out string error)
            {
                if (!LoadDirectoryTable(absoluteOffset, directorySize, out var table, out error))
                {
                    return false;
                }

                if (table.Length == 0)
                {
                    return true;
                }

                // Each directory table gets its own visited set, because entry offsets are
                // relative to that table.
                return TraverseTree(table, 0, outputPath, linkedListCompat, new HashSet<int>(), out error);
            }

            private bool ExtractFile(DirectoryEntry entry, string outputPath, out string error)
            {
                error = string.Empty;

                FileStream output;
                try
                {
                    var parent = System.IO.Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        System.IO.Directory.CreateDirectory(parent);
                    }
                }
                catch (System.Exception ex) { return Fail(ex.Message, out error); }

                try
                {
                    // FileShare.Delete lets the file be renamed or deleted while it is being written.
                    output = new FileStream(outputPath, FileMode.Create, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete);
                }
                catch (System.Exception ex) { return Fail($"Failed to create {outputPath}: {ex.Message}", out error); }

                using (output)
                {
                    // Zero length files are still created, empty.
                    if (entry.FileSize == 0)
                    {
                        return true;
                    }

                    var fileOffset = entry.StartSector * (ulong)SectorSize + _discOffset;
                    if (!Seek(fileOffset))
                    {
                        return Fail($"Failed to seek inside {_imagePath}.", out error);
                    }

                    _progress.CurrentFile = entry.Filename;
                    var remaining = entry.FileSize;
                    while (remaining > 0)
                    {
                        // The chunk is whichever is smaller, what remains or the buffer length, so
                        // only the last chunk can be shorter.
                        var chunkSize = (int)System.Math.Min(remaining, (uint)_copyBuffer.Length);
                        if (!ReadExact(_copyBuffer, chunkSize))
                        {
                            return Fail($"Unexpected end of file while extracting {entry.Filename}.", out error);
                        }

                        try
                        {
                            output.Write(_copyBuffer, 0, chunkSize);
                            _progress.CopiedBytes += chunkSize;
                            // Reports after every chunk, so a large file produces several
                            // callbacks with the same CurrentFile.
                            Report();
                        }
                        catch (System.Exception ex) { return Fail($"Failed to write {outputPath}: {ex.Message}", out error); }

                        remaining -= (uint)chunkSize;
                    }
                }

                return true;
            }

            /// <summary>
            /// Lets call sites fail in one step with return Fail(...). In LoadDirectoryTable it
            /// also serves as the right side of ||.
            /// </summary>
            private static bool Fail(string message, out string error)
            {
                error = message;
                return false;
            }
        }

        /// <summary>
        /// Compares only the first length bytes; both arrays must hold at least that many.
        /// </summary>
        private static bool Matches(byte[] buffer, byte[] expected, int length)
        {
            for (var i = 0; i < length; i++)
            {
                if (buffer[i] != expected[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rounds up to a multiple of 2048: 1 gives 2048, 2048 stays 2048, 2049 gives 4096, and 0
        /// stays 0.
        /// </summary>
        private static int AlignToSector(int value)
        {
            if (value == 0)
            {
                return 0;
            }

            var remainder = value % SectorSize;
            return remainder == 0 ? value : value + (SectorSize - remainder);
        }

        private static bool HasInvalidFilename(string filename)
        {
            // Empty, ".", ".." and names holding a NUL character are rejected first.
            if (filename.Length == 0 || filename == "." || filename == ".." || filename.Contains('\0'))
            {
                return true;
            }

            // Names ending in a space or a dot are rejected, as Windows trims those characters.
            var last = filename[filename.Length - 1];
            if (last == ' ' || last == '.')
            {
                return true;
            }

            foreach (var c in filename)
            {
                // Control characters, reserved punctuation and both slash kinds are refused, so no
                // name can carry a path separator.
                if (c <= 31 || c == '"' || c == '*' || c == '/' || c == ':' || c == '<' || c == '>' ||
                    c == '?' || c == '\\' || c == '|')
                {
                    return true;
                }
            }

            var lower = filename.ToLowerInvariant();
            var dot = lower.IndexOf('.');
            // The base name is everything before the first dot, so "con.txt" and "nul.tar.gz" are
            // checked as con and nul.
            var baseName = dot >= 0 ? lower.Substring(0, dot) : lower;

            // A name that starts with a dot, such as ".cfg", has an empty base name and is
            // rejected.
            if (lower.Length == 0 || baseName.Length == 0)
            {
                return true;
            }

            if (baseName == "con" || baseName == "prn" || baseName == "aux" || baseName == "nul" ||
                baseName == "clock$")
            {
                return true;
            }

            // COM and LPT device names with a single digit, such as com1 or lpt9, in any case.
            return baseName.Length == 4 && (
                (baseName[0] == 'c' && baseName[1] == 'o' && baseName[2] == 'm' && char.IsDigit(baseName[3])) ||
                (baseName[0] == 'l' && baseName[1] == 'p' && baseName[2] == 't' && char.IsDigit(baseName[3])));
        }
    }
}
