using Godot;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Peldelix.Core;

namespace Peldelix.Textures
{
    /// <summary>
    /// The second cache tier. Decoded images are stored Deflate-compressed behind a small
    /// header, so a cache hit skips the decode entirely. Dimensions, format, mipmaps and alpha
    /// round-trip through the header, since none of those can be inferred from the pixels.
    ///
    /// The key is the source's bytes plus everything that shapes the stored content, so an
    /// entry can never be served for a recipe that has since changed. Derived images (upscale,
    /// glossy drops, skin renders) live alongside under their own key layout.
    /// </summary>
    public static class Engine_TexCache
    {
        /// <summary>Versions the converter, not the container.</summary>
        public const int ConverterVersion = 4;

        /// <summary>
        /// Written and read little-endian. Godot's FileAccess stores little-endian unless told
        /// otherwise, and every reader here uses ReadUInt32LittleEndian.
        /// </summary>
        private const uint Magic = 1481918034; // "RFTX"; format version follows at offset 4
        /// <summary>
        /// Header layout by offset: magic 0, container version 4, width 8, height 12, format 16,
        /// mipmaps 20, alpha 21, cost 22, face count 23 (u16), raw bytes per face 25, compressed
        /// length 29. The last field ends at 29 + 4 = 33.
        /// </summary>
        private const int HeaderSize = 33;
        private const int FacesOffset = 23;

        /// <summary>
        /// Deflate cannot expand data by more than about this ratio. A raw size above
        /// compressed size times the ratio can only be corrupt or hostile, so the entry is
        /// treated as a miss. This guards the allocation only.
        /// </summary>
        private const long MaxInflateRatio = 1032;

        /// <summary>
        /// Container version. Files of any other version are treated as misses.
        /// </summary>
        internal const uint ContainerVersion = 4;

        /// <summary>
        /// Loads and stores can run on several threads, so these change only through Interlocked.
        /// They are read through Interlocked.Read so a 64-bit value is never torn.
        /// </summary>
        private static long _hits;
        private static long _misses;
        private static long _stores;
        private static long _bytesRead;

        /// <summary>Keeps a boot's worth of hit/miss/bytes numbers readable after play stops.</summary>
        public static void Report()
        {
            // With no lookups the rate is 0 rather than a division by zero. For example, 750 hits
            // out of 1,000 lookups prints 75.0%.
            long hits = Hits, lookups = hits + Misses;
            double pct = lookups == 0 ? 0 : 100.0 * hits / lookups;
            GD.Print($"[tex] cache {hits:N0}/{lookups:N0} hits ({pct:F1}%), {Stores:N0} stored, {Interlocked.Read(ref _bytesRead) / 1048576.0:F1} MB read");
        }

        public static long Hits => Interlocked.Read(ref _hits);
        public static long Misses => Interlocked.Read(ref _misses);
        public static long Stores => Interlocked.Read(ref _stores);

        public static string CacheRootFor(Peldelix.Core.Engine_Title title)
            => Path.Combine(title.CacheDirectory, "textures");

        public static string CacheRoot => CacheRootFor(Peldelix.Core.Engine_Title.Active);
        /// <summary>
        /// Entries sit under a v{ConverterVersion} epoch directory, so bumping ConverterVersion
        /// moves every entry to a fresh tree and the sweep deletes the old one. Backslashes become
        /// '/' because PathFor and Store split paths on '/' alone.
        /// </summary>
        private static string Root => $"{CacheRoot.Replace('\\', '/')}/v{ConverterVersion}";

        /// <summary>Offset of the cost-class byte in the header.</summary>
        private const ulong CostOffset = 22;

        /// <summary>Key over the source bytes and the converter version alone.</summary>
        public static string BaseKey(ReadOnlySpan<byte> source)
        {
            using var hash = Engine_Hash.CreateIncrementalSha256();
            Span<byte> tail = stackalloc byte[4];
            // Hashing the version into the key means a converter bump changes every key, not just
            // the directory.
            BitConverter.TryWriteBytes(tail, ConverterVersion);
            hash.AppendData(source);
            hash.AppendData(tail);
            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }

        /// <summary>
        /// Every value hashed here is part of the key. Changing any of them, the fixed 3 included,
        /// makes existing entries unreachable rather than wrong.
        /// </summary>
        public static string Key(ReadOnlySpan<byte> source, TexSemantic semantic, string backendId, int scale)
        {
            using var hash = Engine_Hash.CreateIncrementalSha256();
            Span<byte> tail = stackalloc byte[16];
            BitConverter.TryWriteBytes(tail[0..4], (int)semantic);
            BitConverter.TryWriteBytes(tail[4..8], 3);
            BitConverter.TryWriteBytes(tail[8..12], scale);
            BitConverter.TryWriteBytes(tail[12..16], ConverterVersion);
            hash.AppendData(source);
            hash.AppendData(tail);
            hash.AppendData(Encoding.UTF8.GetBytes(backendId));
            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }

        /* Derived images ------------------------------------------------------ */

        /// <summary>
        /// Key for an image produced from a source plus a recipe — upscale output, a glossy
        /// drop, a skin render — so the slow-at-startup work feeds the same second tier as
        /// converted textures. The recipe string names the producer and every parameter that
        /// can change its output; second carries any extra input bytes. The tail is hashed
        /// after both inputs and holds a literal 4 and the length of second.
        /// </summary>
        public static string DerivedKey(string recipe, ReadOnlySpan<byte> source, ReadOnlySpan<byte> second = default)
        {
            using var hash = Engine_Hash.CreateIncrementalSha256();
            Span<byte> tail = stackalloc byte[8];
            BitConverter.TryWriteBytes(tail[0..4], 4);
            // The length of second is hashed, so moving bytes between source and second changes
            // the key even though the two are hashed back to back.
            BitConverter.TryWriteBytes(tail[4..8], second.Length);
            hash.AppendData(source);
            hash.AppendData(second);
            hash.AppendData(tail);
            hash.AppendData(Encoding.UTF8.GetBytes(recipe));
            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }

        public static Image TryLoad(string key, out bool hasAlpha)
        {
            // A cube entry holds more than one face and comes back as null here. TryLoadFaces
            // returns those.
            if (!TryLoadFaces(key, out var faces, out hasAlpha) || faces.Length != 1)
                return null;
            return faces[0];
        }

        /// <summary>
        /// Reads only the header — 33 bytes, no inflate. For callers that need the
        /// dimensions a handle carries rather than its pixels.
        /// </summary>
        public static bool TryReadHeader(string key, out int width, out int height, out bool hasAlpha)
        {
            width = height = 0;
            hasAlpha = false;
            if (!Engine_TexSettings.CacheEnabled) return false;
            try
            {
                string path = ProjectSettings.GlobalizePath(PathFor(key));
                if (!File.Exists(path)) return false;
                Span<byte> head = stackalloc byte[HeaderSize];
                // ReadWrite sharing lets the probe open a file that another handle is reading or
                // writing.
                using var fh = File.OpenHandle(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite);
                if (RandomAccess.Read(fh, head, 0) < HeaderSize
                    || BinaryPrimitives.ReadUInt32LittleEndian(head) != Magic
                    || BinaryPrimitives.ReadUInt32LittleEndian(head[4..]) != ContainerVersion)
                    return false;
                width = (int)BinaryPrimitives.ReadUInt32LittleEndian(head[8..]);
                height = (int)BinaryPrimitives.ReadUInt32LittleEndian(head[12..]);
                hasAlpha = head[21] != 0;
                int cached = BinaryPrimitives.ReadUInt16LittleEndian(head[FacesOffset..]);
                uint rawBytes = BinaryPrimitives.ReadUInt32LittleEndian(head[25..]);
                uint compressedBytes = BinaryPrimitives.ReadUInt32LittleEndian(head[29..]);
                // Only single-face entries report dimensions; a cube entry fails the probe.
                if (width <= 0 || height <= 0 || cached != 1
                    || rawBytes == 0 || compressedBytes == 0) return false;
                // This counts as a hit although no pixels are read. A failed probe adds nothing to
                // the miss count.
                Interlocked.Increment(ref _hits);
                return true;
            }
            catch (Exception)
            {
                // A probe is advisory from every caller and must not take the resolve down.
                return false;
            }
        }

        public static bool TryPeek(string key, out int width, out int height)
            => TryReadHeader(key, out width, out height, out _);

        public static bool TryLoadFaces(string key, out Image[] faces, out bool hasAlpha)
        {
            faces = Array.Empty<Image>();
            hasAlpha = false;
            // A file deleted, renamed or locked between the existence check and the read
            // stays a clean miss.
            try { return ReadFaces(key, ref faces, ref hasAlpha); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Interlocked.Increment(ref _misses);
                return false;
            }
        }

        private static bool ReadFaces(string key, ref Image[] faces, ref bool hasAlpha)
        {
            if (!Engine_TexSettings.CacheEnabled) return false;
            string path = ProjectSettings.GlobalizePath(PathFor(key));
            if (!File.Exists(path))
            {
                Interlocked.Increment(ref _misses);
                return false;
            }

            Span<byte> head = stackalloc byte[HeaderSize];
            using var fh = File.OpenHandle(path, access: System.IO.FileAccess.Read, share: FileShare.Read);
            // A header shorter than 33 bytes, or one with another magic or container version, is a
            // miss and never an error.
            if (RandomAccess.Read(fh, head, 0) != HeaderSize
                || BinaryPrimitives.ReadUInt32LittleEndian(head) != Magic
                || BinaryPrimitives.ReadUInt32LittleEndian(head[4..]) != ContainerVersion)
            {
                Interlocked.Increment(ref _misses);
                return false;
            }

            int width = (int)BinaryPrimitives.ReadUInt32LittleEndian(head[8..]);
            int height = (int)BinaryPrimitives.ReadUInt32LittleEndian(head[12..]);
            var format = (Image.Format)BinaryPrimitives.ReadUInt32LittleEndian(head[16..]);
            bool mipmaps = head[20] != 0;
            hasAlpha = head[21] != 0;
            int cached = BinaryPrimitives.ReadUInt16LittleEndian(head[FacesOffset..]);
            uint rawBytes = BinaryPrimitives.ReadUInt32LittleEndian(head[25..]);
            uint compressedBytes = BinaryPrimitives.ReadUInt32LittleEndian(head[29..]);

            // These bounds keep the int casts below in range. A face count outside 1..FaceCount
            // cannot have been written by Store.
            if (width <= 0 || height <= 0 || rawBytes == 0 || rawBytes > int.MaxValue
                || cached < 1 || cached > Engine_TexCube.FaceCount
                || compressedBytes == 0 || compressedBytes > int.MaxValue) { Interlocked.Increment(ref _misses); return false; }

            // The sizes are multiplied as long so large cube faces cannot overflow. For example,
            // 400,000,000 bytes per face times 6 is 2.4e9, which is past int.MaxValue and becomes
            // a miss.
            long total = (long)rawBytes * cached;
            // A compressed length that reaches past the end of the file means a truncated entry.
            // The ratio caps the pixel allocation: 1,000 compressed bytes allow at most 1,032,000
            // raw bytes.
            if (total > int.MaxValue || HeaderSize + (long)compressedBytes > RandomAccess.GetLength(fh) || total > (long)compressedBytes * MaxInflateRatio)
            {
                Interlocked.Increment(ref _misses);
                return false;
            }

            int size = (int)total;
            // Rented buffers may be longer than requested, so every use below passes the exact
            // length.
            byte[] compressed = ArrayPool<byte>.Shared.Rent((int)compressedBytes);
            byte[] pixels = ArrayPool<byte>.Shared.Rent(size);
            try
            {
                // The file must supply exactly compressedBytes, and those must inflate to exactly
                // size bytes. Any shortfall is a miss.
                if (RandomAccess.Read(fh, compressed.AsSpan(0, (int)compressedBytes), HeaderSize) != compressedBytes
                    || !InflateInto(compressed, (int)compressedBytes, pixels, size))
                { Interlocked.Increment(ref _misses); return false; }

                // Compressed bytes are counted once the payload inflates, even if a face then
                // fails to build.
                Interlocked.Add(ref _bytesRead, compressedBytes);
                // One image per face; the faces are handed back as a unit, never half-built.
                var result = new Image[cached];
                for (int face = 0; face < cached; face++)
                {
                    try
                    {
                        // Face n starts at n * rawBytes. Every face takes its width, height,
                        // format and mipmap flag from the single header.
                        var handle = Image.CreateFromData(
                            width, height, mipmaps, format,
                            new ReadOnlySpan<byte>(pixels, face * (int)rawBytes, (int)rawBytes));
                        if (handle is null || handle.IsEmpty()) { Interlocked.Increment(ref _misses); return false; }
                        result[face] = handle;
                    }
                    catch (Exception)
                    { Interlocked.Increment(ref _misses); return false; }
                }
                faces = result;
            }
            finally { ArrayPool<byte>.Shared.Return(pixels); ArrayPool<byte>.Shared.Return(compressed); }

            Interlocked.Increment(ref _hits);
            return true;
        }

        public static void Store(string key, Image image, bool hasAlpha, TexCacheCost cost = TexCacheCost.Decoded)
            => Store(key, new[] { image }, hasAlpha, cost);

        /// <summary>
        /// Writes every face of a cube into one entry, so a hit is one read instead of a
        /// decode per face.
        /// </summary>
        public static void Store(string key, IReadOnlyList<Image> images, bool hasAlpha, TexCacheCost cost = TexCacheCost.Decoded)
        {
            // Nothing is written for an empty list. The header describes every face by images[0].
            if (!Engine_TexSettings.CacheEnabled || images.Count == 0) return;
            Image image = images[0];
            string final = PathFor(key);
            string dir = final[..final.LastIndexOf('/')];
            if (DirAccess.MakeDirRecursiveAbsolute(dir) != Error.Ok)
            {
                WarnOnce("[tex] cache directory unavailable: " + dir);
                return;
            }

            // The thread id in the temp name stops two threads storing the same key from writing
            // one file. The rename then publishes only a complete entry, so readers never see a
            // half-written one.
            string temp = $"{final}.{System.Environment.CurrentManagedThreadId}.tmp";
            byte[] one = image.GetData();
            using (var f = Godot.FileAccess.Open(temp, Godot.FileAccess.ModeFlags.Write))
            {
                // A missing cache must not fail the decode it would have avoided.
                if (f is null) { WarnOnce("[tex] cache not writable: " + temp); return; }
                // Field order must match the offsets read back in ReadFaces and TryReadHeader, and
                // must total HeaderSize.
                f.Store32(Magic);
                f.Store32(ContainerVersion);
                f.Store32((uint)image.GetWidth());
                f.Store32((uint)image.GetHeight());
                f.Store32((uint)image.GetFormat());
                f.Store8((byte)(image.HasMipmaps() ? 1 : 0));
                f.Store8((byte)(hasAlpha ? 1 : 0));
                // Cost class, read back by the sweep at CostOffset.
                f.Store8((byte)cost);
                f.Store16((ushort)images.Count);
                // This is the per-face raw size, taken from the first face alone.
                f.Store32((uint)one.Length);
                byte[] raw = one;
                if (images.Count > 1)
                {
                    raw = new byte[one.Length * images.Count];
                    int at = 0;
                    foreach (Image face in images)
                    {
                        byte[] pixels = face.GetData();
                        // The slot array starts zeroed. A face shorter than the first leaves zeros
                        // in its slot, and a longer one is cut to the first face's length, so each
                        // slot is exactly one.Length.
                        Array.Copy(pixels, 0, raw, at, Math.Min(pixels.Length, one.Length));
                        at += one.Length;
                    }
                }
                byte[] packed = Deflate(raw);
                f.Store32((uint)packed.Length);
                f.StoreBuffer(packed);
            }

            // If the rename fails, the temp file is removed and the store is not counted.
            if (DirAccess.RenameAbsolute(temp, final) != Error.Ok)
            {
                DirAccess.RemoveAbsolute(temp);
                return;
            }
            Interlocked.Increment(ref _stores);
        }

        /// <summary>
        /// Bounds the tier in both directions. Runs off the main thread and does two things:
        /// removes every epoch directory that is not the current converter (content from an
        /// older pipeline can never be served), and evicts entries back under the budget.
        ///
        /// Temp files in the current epoch are swept unconditionally and never counted against
        /// the budget.
        /// </summary>
        public static void Maintain()
        {
            string root;
            // The path is resolved here, on the calling thread, so the sweep works on a plain
            // absolute path through System.IO.
            try { root = ProjectSettings.GlobalizePath(CacheRoot); }
            catch (Exception) { return; }
            // For example, a budget of 512 MB becomes 536,870,912 bytes.
            var budget = BudgetMegabytes * 1048576L;

            var thread = new Thread(() => Sweep(root, budget))
            { IsBackground = true, Name = "peldelix-tex-sweep", Priority = ThreadPriority.Lowest };
            thread.Start();
        }

        /// <summary>Synchronous sweep on the calling thread.</summary>
        internal static void SweepNow(string globalRoot, long budgetBytes) => Sweep(globalRoot, budgetBytes);

        /* Settings ------------------------------------------------------------ */

        /// <summary>Size budget of the tier in megabytes.</summary>
        public static long BudgetMegabytes => Engine_TexSettings.BudgetMegabytes;

        /// <summary>Lowest cost class first, oldest write first within a class.</summary>
        private static void Sweep(string root, long budget)
        {
            if (!Directory.Exists(root)) return;
            long freed = 0;
            int removed = 0, epochs = 0;

            string current = "v" + ConverterVersion;
            foreach (string dir in Safely(() => Directory.EnumerateDirectories(root)))
            {
                // Every directory under the root other than the current epoch is deleted, whatever
                // its name.
                if (Path.GetFileName(dir) == current) continue;
                long inDir = 0;
                // Sizes are summed before the delete so that freed reports what the directory
                // held.
                foreach (string entry in Safely(() => Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))) inDir += Length(entry);
                try { Directory.Delete(dir, recursive: true); freed += inDir; epochs++; }
                catch (Exception) { /* raced with a reader; the next sweep tries again */ }
            }

            var epoch = Path.Combine(root, current);
            if (!Directory.Exists(epoch))
            {
                ReportSweep(epochs, removed, freed, 0, budget);
                return;
            }

            foreach (string stale in Safely(() => Directory.EnumerateFiles(epoch, "*.tmp", SearchOption.AllDirectories)))
            {
                try { File.Delete(stale); }
                catch (Exception) { }
            }

            var entries = new List<(string Path, long Size, DateTime Written, byte Cost)>();
            long total = 0;
            // Only .rftx files count toward the budget.
            foreach (string entry in Safely(() => Directory.EnumerateFiles(epoch, "*.rftx", SearchOption.AllDirectories)))
            {
                try
                {
                    var info = new FileInfo(entry);
                    // CostOf returns 0 for a file it cannot read or whose header does not match,
                    // so such entries sort first and are evicted first.
                    entries.Add((entry, info.Length, info.LastWriteTimeUtc, CostOf(entry)));
                    total += info.Length;
                }
                catch (Exception) { }
            }
            // When the tier is within budget, nothing is evicted.
            if (total <= budget)
            {
                ReportSweep(epochs, removed, freed, total, budget);
                return;
            }

            // Evict the cheapest cost class first, oldest first within a class, until
            // within budget.
            entries.Sort(static (a, b) => a.Cost != b.Cost ? a.Cost.CompareTo(b.Cost) : a.Written.CompareTo(b.Written));
            foreach (var entry in entries)
            {
                // Eviction stops as soon as the total fits. A failed delete leaves the total
                // unchanged and moves on to the next entry.
                if (total <= budget) break;
                try { File.Delete(entry.Path); total -= entry.Size; freed += entry.Size; removed++; }
                catch (Exception) { }
            }

            ReportSweep(epochs, removed, freed, total, budget);
        }

        private static byte[] Deflate(byte[] raw)
        {
            using var output = new MemoryStream(raw.Length / 2);
            // leaveOpen keeps output usable after the DeflateStream is disposed. That dispose
            // writes the final block, so ToArray must come after it.
            using (var deflate = new System.IO.Compression.DeflateStream(output, System.IO.Compression.CompressionLevel.Optimal, true))
                deflate.Write(raw, 0, raw.Length);
            return output.ToArray();
        }

        private static bool InflateInto(byte[] compressed, int compressedLength, byte[] result, int expected)
        {
            if (expected <= 0) return false;
            try
            {
                using var source = new MemoryStream(compressed, 0, compressedLength);
                using var inflate = new System.IO.Compression.DeflateStream(source, System.IO.Compression.CompressionMode.Decompress);
                int at = 0;
                // Read may return fewer bytes than asked for, hence the loop. A zero read before
                // expected means the stream ended early.
                while (at < expected)
                {
                    int read = inflate.Read(result, at, expected - at);
                    if (read <= 0) return false;
                    at += read;
                }
                return inflate.ReadByte() == -1;  // anything past `expected` is corruption, not slack
            }
            catch (Exception) { return false; }
        }

        private static byte CostOf(string path)
        {
            try
            {
                using var r = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
                // Any file that is not a current-version entry gets cost 0, the first evicted.
                if (r is null || r.Get32() != Magic || r.Get32() != ContainerVersion) return 0;
                r.Seek(CostOffset);
                return r.Get8();
            }
            catch (Exception) { return 0; }
        }

        private static void ReportSweep(int epochs, int removed, long freed, long remaining, long budget)
            => GD.Print($"[tex] cache sweep: {epochs} stale epoch(s), {removed:N0} entry(s) evicted, " +
                $"{freed / 1048576.0:F1} MB freed, {remaining / 1048576.0:F1} MB held " +
                $"(budget {budget / 1048576.0:N1} MB)");

        private static long Length(string path)
        {
            try { return new FileInfo(path).Length; }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Fully-materialised enumeration, so a directory vanishing mid-walk yields an empty
        /// list instead of aborting the whole sweep.
        /// </summary>
        private static IReadOnlyList<string> Safely(Func<IEnumerable<string>> enumerate)
        {
            // ToList runs inside the try because enumeration is lazy and throws during iteration,
            // not at the call.
            try { return enumerate().ToList(); }
            catch (Exception) { return Array.Empty<string>(); }
        }

        private static string PathFor(string key)
            => $"{Root}/{key[..2]}/{key}.rftx";

        private static void WarnOnce(string message)
        {
            // Only the first warning of the process is pushed, whichever message it carries.
            if (Interlocked.Exchange(ref _warned, 1) == 0) GD.PushWarning(message);
        }

        private static int _warned;
    }
}
