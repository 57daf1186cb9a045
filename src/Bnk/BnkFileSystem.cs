/*
 * Builds one case-insensitive virtual directory tree over a game's data: Mount opens every .bnk
 * under the game root, then an optional update folder, then loose files, then title-specific loose
 * data, then mod overlays, in that order. Index walks each archive's entries into the tree through
 * Insert. A later or larger copy of a path becomes the active file, and the copies it displaces
 * are kept as its alternates. Nested banks are expanded in place and reparsed on demand through
 * NestedSlot, with heap-backed ones charged to a shared LRU budget. Errors are collected in
 * Failures instead of thrown, so a bad bank only drops itself.
 */
using Peldelix.Core;
using Peldelix.Mods;
using Peldelix.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Bnk
{
    /// <summary>
    /// The whole game's data as one overlay. Every .bnk under the game root
    /// is mounted in sorted order, nested banks are expanded in place, and
    /// lookups resolve by /-separated virtual path. .bnk.dat companions never
    /// appear as virtual files: they are only the payload of the bank they
    /// pair with.
    /// </summary>
    public sealed class BnkFileSystem : IDisposable
    {
        /// <summary>
        /// Root of the virtual tree; the empty virtual directory resolves to it.
        /// </summary>
        private readonly Node _root = new Node();
        /// <summary>
        /// Every archive opened by Mount, IndexUpdateRoot and IndexOverlay; Dispose closes all of
        /// them.
        /// </summary>
        private readonly List<BnkArchive> _archives = new List<BnkArchive>();
        /// <summary>
        /// Human-readable "source: message" lines for every bank, folder or file that could not be
        /// opened or expanded.
        /// </summary>
        private readonly List<string> _failures = new List<string>();
        /// <summary>
        /// The nested-expand budget for heap-backed nested banks; the default is
        /// per platform (see <see cref="BnkNestedCachePolicy"/>).
        /// </summary>
        private static readonly long NestedCacheBudget = BnkNestedCachePolicy.DefaultBytes(Engine_Platform.IsAndroid);
        /// <summary>Bytes currently charged to the nested cache; public static so
        /// the debug surface can read them.</summary>
        public static long NestedResidentBytes;
        /// <summary>
        /// Running totals for the debug surface: mapped bytes are only ever added, and loads count
        /// each parse, including a reparse after eviction.
        /// </summary>
        public static long NestedMappedBytes;
        public static long NestedLoads;
        public static long NestedEvictions;
        /// <summary>Bytes currently charged by the nested slots held in the LRU.</summary>
        private long _nestedLoadedBytes;
        /// <summary>
        /// One-entry cache of the last directory node Insert resolved, so consecutive inserts into
        /// the same folder skip the tree walk.
        /// </summary>
        private Node _lastDirectoryNode;
        private string _lastDirectory = string.Empty;

        /// <summary>
        /// FileCount counts distinct virtual paths, with aliases counted separately;
        /// ShadowedFileCount counts each insert that landed on an existing path.
        /// </summary>
        public int FileCount { get; private set; }
        public int NestedArchiveCount { get; private set; }
        public int ShadowedFileCount { get; private set; }

        public IReadOnlyDictionary<string, BnkContainer> Containers => _containers;
        /// <summary>
        /// Filled only for nested banks that TryExpandNested managed to expand, keyed by their
        /// normalized virtual path.
        /// </summary>
        private readonly Dictionary<string, BnkContainer> _containers =
            new Dictionary<string, BnkContainer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A nested .bnk's parsed container plus a lazy entry reader.</summary>
        public bool TryGetContainer(string virtualPath, out BnkContainer container)
        {
            // The key is normalized, so backslashes and outer slashes in the argument still match;
            // the comparer ignores case.
            return _containers.TryGetValue(Normalize(virtualPath), out container);
        }

        /// <summary>
        /// One cached nested slot. The nested archive is parsed on first touch;
        /// heap-backed slots are charged to the LRU, which evicts the coldest
        /// nested archives past the budget.</summary>
        private sealed class NestedSlot
        {
            /// <summary>
            /// Key doubles as the archive name passed to TryOpenMapped and TryOpenBytes when the
            /// slot reparses.
            /// </summary>
            public required string Key;
            public required BnkEntryReader ReadOuter;     // reader for bytes of the container entry
            public required BnkEntry Container;
            public BnkMappedRange Map;                    // zero-copy mapping of the nested .bnk span
            public Action<BnkArchive> AttachData;         // resolve+attach the .bnk.dat (before parse)
            /// <summary>
            /// Volatile because NestedArchive reads it without a lock on the fast path; eviction
            /// sets it back to null to force a reparse.
            /// </summary>
            public volatile BnkArchive Archive;
            public long Bytes;                            // resident cost charged to _nestedLoadedBytes
            public LinkedListNode<NestedSlot> Node;
            public readonly object LoadLock = new object();
        }
        /// <summary>
        /// Guards the LRU list, _nestedLoadedBytes and NestedResidentBytes; each slot's own
        /// LoadLock only serialises that slot's parse.
        /// </summary>
        private readonly object _nestedLock = new object();
        /// <summary>
        /// Most recently used slot first; eviction takes from the end.
        /// </summary>
        private readonly LinkedList<NestedSlot> _nestedLoaded = new LinkedList<NestedSlot>();

        /// <summary>
        /// One virtual directory; its subdirectory and file lists are created only when the first
        /// child is written.
        /// </summary>
        private sealed class Node
        {
            /// <summary>
            /// Shared empty lists returned by the read-only accessors so leaf nodes allocate
            /// nothing; they must never be written to, which is why all writes go through the
            /// Writable properties.
            /// </summary>
            private static readonly SortedList<string, Node> NoDirectories = new SortedList<string, Node>(0);
            private static readonly SortedList<string, BnkFile> NoFiles = new SortedList<string, BnkFile>(0);

            private SortedList<string, Node> _directories;
            private SortedList<string, BnkFile> _files;

            public SortedList<string, Node> Directories => _directories ?? NoDirectories;
            public SortedList<string, BnkFile> Files => _files ?? NoFiles;

            /// <summary>
            /// These create the real lists with OrdinalIgnoreCase, which is what makes every lookup
            /// in the tree case-insensitive.
            /// </summary>
            public SortedList<string, Node> WritableDirectories =>
                _directories ??= new SortedList<string, Node>(StringComparer.OrdinalIgnoreCase);
            public SortedList<string, BnkFile> WritableFiles =>
                _files ??= new SortedList<string, BnkFile>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The parsed nested archive for a slot, parsing it on first
        /// touch exactly once even under concurrent reads. Throws
        /// InvalidDataException when the nested bytes are not a .bnk.</summary>
        private BnkArchive NestedArchive(NestedSlot slot)
        {
            // Double-checked load: the unlocked read covers the common case, and the second read
            // under LoadLock stops two threads from parsing the same slot twice.
            BnkArchive archive = slot.Archive;
            if (archive == null)
            {
                lock (slot.LoadLock)
                {
                    archive = slot.Archive;
                    // The mapped path parses straight over the zero-copy view of the outer entry,
                    // so only heap memory attached for a separate .bnk.dat counts against the
                    // budget.
                    if (archive == null && slot.Map != null)
                    {
                        if (!BnkArchive.TryOpenMapped(slot.Key, slot.Map, out archive, out string mappedError) || archive == null)
                        {
                            throw new InvalidDataException(mappedError);
                        }
                        // The data must be attached before anything reads entries, matching the
                        // order TryExpandNested uses at mount time.
                        slot.AttachData?.Invoke(archive);
                        slot.Archive = archive;
                        Interlocked.Increment(ref NestedLoads);
                        Interlocked.Add(ref NestedMappedBytes, slot.Map.Length);
                        // A mapped slot with no heap data is never put in the LRU, so it keeps its
                        // archive once parsed.
                        if (archive.AttachedHeapBytes > 0)
                        {
                            slot.Bytes = archive.AttachedHeapBytes;   // heap .bnk.dat portion
                            Retain(slot);
                        }
                    }
                    if (archive == null)
                    {
                        // Heap path: the whole nested .bnk is read into memory, so its cost is the
                        // byte length plus any attached data. For example, a 3 MB bank with 1 MB
                        // of heap data charges 4 MB. Read errors from the outer reader propagate
                        // to the caller unchanged.
                        byte[] bytes = slot.ReadOuter.Read(slot.Container);
                        if (!BnkArchive.TryOpenBytes(slot.Key, bytes, out archive, out string nestedError) || archive == null)
                        {
                            throw new InvalidDataException(nestedError);
                        }
                        slot.AttachData?.Invoke(archive);
                        slot.Bytes = bytes.Length + archive.AttachedHeapBytes;
                        slot.Archive = archive;
                        Interlocked.Increment(ref NestedLoads);
                        Retain(slot);
                    }
                }
            }
            // Runs on every access, including right after a load, so the slot just used moves to
            // the front of the LRU.
            Touch(slot);
            return archive;
        }

        /// <summary>
        /// Puts a freshly parsed heap-backed slot at the front of the LRU and charges its bytes. It
        /// then evicts from the cold end until the total fits the budget, always keeping at least
        /// one slot. For example, with a 100-byte budget holding a 60-byte slot, adding a 50-byte
        /// slot gives 110, so the 60-byte slot is dropped and 50 remain. Evicted slots lose their
        /// archive and Node, so their next read goes back through NestedArchive and reparses.
        /// </summary>
        private void Retain(NestedSlot slot)
        {
            lock (_nestedLock)
            {
                slot.Node = _nestedLoaded.AddFirst(slot);
                _nestedLoadedBytes += slot.Bytes;
                while (_nestedLoadedBytes > NestedCacheBudget && _nestedLoaded.Count > 1)
                {
                    NestedSlot victim = _nestedLoaded.Last.Value;
                    _nestedLoaded.RemoveLast();
                    _nestedLoadedBytes -= victim.Bytes;
                    victim.Node = null;
                    victim.Bytes = 0;
                    victim.Archive = null;
                    NestedEvictions++;
                }
                NestedResidentBytes = _nestedLoadedBytes;
            }
        }

        /// <summary>
        /// Moves a slot to the front only while it is actually in the LRU list. Slots that were
        /// evicted or never retained have no Node, or a Node from no list, and are left alone.
        /// </summary>
        private void Touch(NestedSlot slot)
        {
            lock (_nestedLock)
            {
                if (slot.Node?.List == _nestedLoaded && slot.Node != _nestedLoaded.First)
                {
                    _nestedLoaded.Remove(slot.Node);
                    _nestedLoaded.AddFirst(slot.Node);
                }
            }
        }

        /// <summary>Mapped .bnk.dat side files by disk path.</summary>
        private readonly Dictionary<string, BnkMappedRange> _dataFiles = new Dictionary<string, BnkMappedRange>(StringComparer.Ordinal);
        /// <summary>
        /// File streams behind the mapped side files, kept open until Dispose because the mappings
        /// in _dataFiles are made over them.
        /// </summary>
        private readonly List<FileStream> _dataFileStreams = new List<FileStream>();

        /// <summary>The top-level mounted archives.</summary>
        public IReadOnlyList<BnkArchive> Archives => _archives;
        /// <summary>
        /// Disk paths of the side .bnk.dat files that ResolveBankData mapped.
        /// </summary>
        public IEnumerable<string> DataFilePaths => _dataFiles.Keys;

        /// <summary>
        /// Grows during Mount; a caller inspects it afterwards to see what was skipped.
        /// </summary>
        public IReadOnlyList<string> Failures => _failures;

        /// <summary>
        /// Builds the whole overlay in a fixed order, because later layers win on shared paths.
        /// Game banks first, sorted case-insensitively; then update banks, which always replace;
        /// then loose files; then the title hook; then overlays in list order. With expandNested
        /// false, nested banks stay plain files. A null looseExtensions indexes every loose file; a
        /// list restricts indexing to those extensions.
        /// </summary>
        public static BnkFileSystem Mount(string gameDirectory, bool expandNested = true,
            IReadOnlyList<string> looseExtensions = null, IReadOnlyList<(string, string)> overlays = null,
            string updateRoot = null)
        {
            var fileSystem = new BnkFileSystem();
            // A missing or empty game directory yields an empty, usable file system rather than an
            // exception.
            if (string.IsNullOrEmpty(gameDirectory) || !Directory.Exists(gameDirectory)) return fileSystem;
            IEnumerable<string> banks;
            try
            {
                // ToList forces the lazy directory walk inside the try, so I/O errors from deep
                // folders are caught here.
                banks = EnumerateByExtension(gameDirectory, ".bnk").ToList();
            }
            catch (Exception ex)
            {
                fileSystem._failures.Add(gameDirectory + ": " + ex.Message);
                return fileSystem;
            }
            foreach (string path in banks.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                if (BnkArchive.TryOpen(path, out BnkArchive archive, out string error) && archive != null)
                {
                    fileSystem._archives.Add(archive);
                    // Game banks have no source mod and preferNew stays null, so on a collision
                    // the larger copy wins.
                    fileSystem.Index(archive, BnkEntryReader.Of(archive), 0, expandNested, gameDirectory);
                }
                else
                {
                    fileSystem._failures.Add(Path.GetFileName(path) + ": " + error);
                }
            }
            fileSystem.IndexUpdateRoot(updateRoot, expandNested);
            if (looseExtensions == null)
            {
                fileSystem.IndexAllLoose(gameDirectory);
            }
            else
            {
                fileSystem.IndexLoose(gameDirectory, looseExtensions);
            }
            // Runs after generic loose indexing and before overlays, so overlay files can still
            // replace whatever it adds.
            Engine_TitleGame.Active.IndexLooseData(fileSystem, gameDirectory);
            if (overlays != null)
            {
                foreach ((string name, string assetRoot) in overlays)
                {
                    fileSystem.IndexOverlay(name, assetRoot, expandNested);
                }
            }
            return fileSystem;
        }

        // Banks of an update folder always replace the same paths of the base game.
        private void IndexUpdateRoot(string updateRoot, bool expandNested)
        {
            // Same walk as the game root, except that Index gets preferNew true, so update banks
            // replace base copies whatever their size.
            if (string.IsNullOrEmpty(updateRoot) || !Directory.Exists(updateRoot)) return;
            IEnumerable<string> banks;
            try
            {
                banks = EnumerateByExtension(updateRoot, ".bnk").ToList();
            }
            catch (Exception ex)
            {
                _failures.Add(updateRoot + ": " + ex.Message);
                return;
            }
            foreach (string path in banks.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                if (BnkArchive.TryOpen(path, out BnkArchive archive, out string error) && archive != null)
                {
                    _archives.Add(archive);
                    Index(archive, BnkEntryReader.Of(archive), 0, expandNested, updateRoot, "", true);
                }
                else
                {
                    _failures.Add(Path.GetFileName(path) + ": " + error);
                }
            }
        }

        // A mod overlay is either a mod package file or a folder of banks and loose files.
        private void IndexOverlay(string name, string assetRoot, bool expandNested)
        {
            if (string.IsNullOrEmpty(assetRoot)) return;
            // A file path counts as an overlay only if the title recognises it as a mod package;
            // any other file path falls through and is ignored by the Directory.Exists check.
            if (File.Exists(assetRoot) && Engine_Title.IsModPackagePath(assetRoot))
            {
                if (F2ModPackage.TryOpen(assetRoot, out F2ModPackage package, out string error) && package != null)
                {
                    foreach (F2ModEntry entry in package.Entries)
                    {
                        // Bookkeeping, native code and Lua entries belong to the mod loader, not
                        // to the asset tree.
                        if (IsModBookkeeping(Path.GetFileName(entry.Path)) || ModNative.IsNativePath(entry.Path) || ModLua.IsModLuaPath(entry.Path))
                            continue;
                        // Bytes are read from the package only when the file is first read;
                        // AddVirtualFile also inserts every alias of the entry's path.
                        AddVirtualFile(entry.Path, assetRoot, (long)entry.Size, () => package.ReadEntryBytes(entry), name);
                    }
                }
                else
                {
                    _failures.Add(name + ": " + error);
                }
                return;
            }
            if (!Directory.Exists(assetRoot)) return;
            IEnumerable<string> banks;
            try
            {
                banks = EnumerateByExtension(assetRoot, ".bnk").ToList();
            }
            catch (Exception ex)
            {
                _failures.Add(name + ": " + ex.Message);
                return;
            }
            foreach (string path in banks.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                if (BnkArchive.TryOpen(path, out BnkArchive archive, out string error) && archive != null)
                {
                    _archives.Add(archive);
                    // Passing the overlay name as source mod makes each of its files replace
                    // existing copies and lets Promote find them later.
                    Index(archive, BnkEntryReader.Of(archive), 0, expandNested, assetRoot, name);
                }
                else
                {
                    _failures.Add($"{name}/{Path.GetFileName(path)}: {error}");
                }
            }
            // Loose files of a folder overlay are indexed after its banks, so a loose file
            // replaces a bank copy of the same path within that mod.
            IndexAllLoose(assetRoot, name);
        }

        /// <summary>Makes the copy of a path supplied by the given mod the active one;
        /// the others stay as its alternates.</summary>
        public bool Promote(string virtualPath, string modName)
        {
            // Returns true without changes when the requested mod's copy is already active, and
            // false when the path or that mod's copy does not exist.
            if (string.IsNullOrEmpty(modName) || !TryGetFile(virtualPath, out BnkFile current)) return false;
            if (string.Equals(current.SourceMod, modName, StringComparison.OrdinalIgnoreCase)) return true;
            BnkFile promoted = null;
            foreach (BnkFile alternate in current.Alternates)
            {
                if (string.Equals(alternate.SourceMod, modName, StringComparison.OrdinalIgnoreCase))
                {
                    promoted = alternate;
                    break;
                }
            }
            if (promoted == null) return false;
            // The owning directory is resolved again because the active file is replaced in that
            // node's file list under the same leaf name.
            string normalized = Normalize(virtualPath);
            int separator = normalized.LastIndexOf('/');
            Node owner = Resolve(separator < 0 ? string.Empty : normalized.Substring(0, separator));
            if (owner == null) return false;
            // Reorders the chain, e.g. active A with alternates [B (mod x), C] becomes active B
            // with alternates [A, C]. The old active copy goes first, and the rest keep their
            // order.
            var alternates = new List<BnkFile> { current };
            foreach (BnkFile alternate in current.Alternates)
            {
                if (alternate != promoted) alternates.Add(alternate);
            }
            current.Alternates.Clear();
            promoted.Alternates.Clear();
            promoted.Alternates.AddRange(alternates);
            owner.WritableFiles[separator < 0 ? normalized : normalized.Substring(separator + 1)] = promoted;
            return true;
        }

        /// <summary>The bytes of the oldest copy of a path (its last alternate), or null.</summary>
        public byte[] ReadBaseBytes(string virtualPath)
        {
            string normalized = Normalize(virtualPath);
            if (!TryGetFile(normalized, out BnkFile file)) return null;
            // With no alternates, the active file is also the base; any read failure is turned
            // into null rather than thrown.
            BnkFile original = file.Alternates.Count > 0 ? file.Alternates[file.Alternates.Count - 1] : file;
            try
            {
                return original.ReadAllBytes();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Adds a file from outside the mounted banks under its path and all its aliases.</summary>
        public void AddVirtualFile(string virtualPath, string sourcePath, long size, Func<byte[]> read, string sourceMod = "")
        {
            // Paths that normalize to empty, such as "/" or "", are ignored.
            string normalized = Normalize(virtualPath);
            if (normalized.Length == 0) return;
            // Size and StoredSize are clamped because BnkEntry stores uint, so a file over 4 GiB
            // reports uint.MaxValue; the entry is a stand-alone record, not part of any archive.
            var entry = new BnkEntry
            {
                RelativePath = normalized,
                Size = (uint)Math.Min(size, uint.MaxValue),
                StoredSize = (uint)Math.Min(size, uint.MaxValue),
            };
            // The entry argument of the reader is ignored; every copy, including the aliases,
            // calls the same read delegate. preferNew is true, so an added file always becomes the
            // active copy.
            Insert(normalized, new BnkFile(sourcePath, entry, normalized, new Func<BnkEntry, byte[]>(_ => read()), true, sourceMod), true);
            foreach (string alias in AliasesFor(normalized))
            {
                var aliasEntry = new BnkEntry { RelativePath = alias, Size = entry.Size, StoredSize = entry.StoredSize };
                Insert(alias, new BnkFile(sourcePath, aliasEntry, alias, new Func<BnkEntry, byte[]>(_ => read()), true, sourceMod), true);
            }
        }

        /// <summary>
        /// Lazy recursive walk yielding files that end in any of the given extensions,
        /// case-insensitively; a dot is added when missing, so "bnk" and ".bnk" match alike.
        /// </summary>
        private static IEnumerable<string> EnumerateByExtension(string root, params string[] extensions)
        {
            foreach (string path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                foreach (string extension in extensions)
                {
                    string suffix = extension.StartsWith('.') ? extension : "." + extension;
                    if (path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        yield return path;
                        // Stops at the first matching extension so a file is yielded once even
                        // when several extensions match it.
                        break;
                    }
                }
            }
        }

        // Indexes every file under a root except banks, bank data and boot images;
        // for a mod, its bookkeeping and source files are skipped too.
        private void IndexAllLoose(string gameDirectory, string sourceMod = "")
        {
            IEnumerable<string> files;
            try
            {
                // Listed eagerly so walk errors are caught here and the files can be sorted.
                files = Directory.EnumerateFiles(gameDirectory, "*", SearchOption.AllDirectories).ToList();
            }
            catch (Exception ex)
            {
                _failures.Add(gameDirectory + " (loose): " + ex.Message);
                return;
            }
            foreach (string path in files.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                // Banks are indexed by their archives, and .bnk.dat files only serve as bank
                // payload; .xex and .xexp files are skipped too.
                if (path.EndsWith(".bnk", StringComparison.OrdinalIgnoreCase) || IsBankData(path) ||
                    path.EndsWith(".xex", StringComparison.OrdinalIgnoreCase) ||
                    path.EndsWith(".xexp", StringComparison.OrdinalIgnoreCase)) continue;
                // Bookkeeping names are skipped only for mods; at the game root a file called
                // mod.toml would be indexed.
                if (sourceMod.Length != 0 && IsModBookkeeping(Path.GetFileName(path))) continue;
                string relative;
                long size;
                try
                {
                    relative = Path.GetRelativePath(gameDirectory, path);
                    size = new FileInfo(path).Length;
                }
                catch (Exception ex)
                {
                    _failures.Add(path + ": " + ex.Message);
                    continue;
                }
                // GetRelativePath yields OS separators, so Normalize turns them into the tree's
                // forward slashes.
                string virtualPath = Normalize(relative);
                if (virtualPath.Length == 0) continue;
                var pseudo = new BnkEntry
                {
                    RelativePath = virtualPath,
                    Size = (uint)Math.Min(size, uint.MaxValue),
                    StoredSize = (uint)Math.Min(size, uint.MaxValue),
                };
                // Copied into a local so each reader closure reads its own file.
                string diskPath = path;
                Insert(virtualPath, new BnkFile(diskPath, pseudo, virtualPath,
                    new Func<BnkEntry, byte[]>(_ => File.ReadAllBytes(diskPath)), true, sourceMod), true);
                // Alias copies replace existing files only for mods; at the game root they fall
                // back to the size rule in Insert, so a larger bank copy under the alias stays
                // active.
                foreach (string alias in AliasesFor(virtualPath))
                {
                    var aliasEntry = new BnkEntry { RelativePath = alias, Size = pseudo.Size, StoredSize = pseudo.StoredSize };
                    Insert(alias, new BnkFile(diskPath, aliasEntry, alias,
                        new Func<BnkEntry, byte[]>(_ => File.ReadAllBytes(diskPath)), true, sourceMod), sourceMod.Length != 0);
                }
            }
        }

        // Loose file extensions a caller can choose to index from the game root.
        public static readonly string[] DefaultLooseExtensions = { ".gdb", ".list", ".animation_toc", ".animation_data" };

        // Mod source and build-tool files that are never served as game assets.
        private static readonly string[] ModSourceSuffixes =
        {
            ".babel.csv", ".gdb.csv", ".tex.png", ".mdl.glb", ".mdl.gltf", ".save.tu",
        };

        /// <summary>The running game's language folder.</summary>
        public static string ActiveCulture => Engine_GameCulture.Current;

        /// <summary>
        /// Yields the other spellings of a path: with and without the "data/"
        /// root, a path in the active language folder also without that folder,
        /// and a language path that names no culture folder also under the
        /// active culture's folder.
        /// </summary>
        public static IEnumerable<string> AliasesFor(string normalized)
        {
            // Works on an already normalized path; the original spelling itself is never yielded.
            if (string.IsNullOrEmpty(normalized)) yield break;
            // "data/" is the optional root. Both the bare and the rooted form are always added, so
            // "ui/a.txt" and "data/ui/a.txt" alias each other.
            string stripped = normalized.StartsWith("data/", StringComparison.OrdinalIgnoreCase)
                ? normalized.Substring("data/".Length) : normalized;
            if (stripped.Length == 0) yield break;
            var aliases = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string rooted = "data/" + stripped;
            aliases.Add(stripped);
            aliases.Add(rooted);
            if (stripped.StartsWith("language/", StringComparison.OrdinalIgnoreCase))
            {
                // Looks for the folder right after "language/". A path directly under it, such as
                // "language/a.txt", has no such folder, and its IndexOf result -1 fails this test,
                // so it gets no language alias.
                int folderEnd = stripped.IndexOf('/', "language/".Length);
                if (folderEnd > "language/".Length)
                {
                    string folder = stripped.Substring("language/".Length, folderEnd - "language/".Length);
                    // If the active culture were "en", "data/language/en/ui.txt" would also yield
                    // "language/ui.txt" and "data/language/ui.txt".
                    if (IsCultureFolder(folder))
                    {
                        string tail = stripped.Substring(folderEnd + 1);
                        string alias = "language/" + tail;
                        aliases.Add(alias);
                        aliases.Add("data/" + alias);
                    }
                    else if (!IsAnyCultureFolder(folder))
                    {
                        string tail = stripped.Substring("language/".Length);
                        string alias = "language/" + ActiveCulture + "/" + tail;
                        aliases.Add(alias);
                        aliases.Add("data/" + alias);
                    }
                }
            }
            // The set removes duplicates case-insensitively, and the filter drops the input path
            // itself.
            foreach (string alias in aliases)
            {
                if (!alias.Equals(normalized, StringComparison.OrdinalIgnoreCase)) yield return alias;
            }
        }

        /// <summary>
        /// True for mod metadata (mod.toml, manifest.json, *.import) and mod source formats; only
        /// the file name is checked.
        /// </summary>
        private static bool IsModBookkeeping(string leaf)
        {
            if (leaf.Equals("mod.toml", StringComparison.OrdinalIgnoreCase) ||
                leaf.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) ||
                leaf.EndsWith(".import", StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string suffix in ModSourceSuffixes)
            {
                if (leaf.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Culture names known from the text bank's language order; IsAnyCultureFolder also accepts
        /// anything the engine accepts as a culture code.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> KnownCultures =
            new System.Collections.Generic.HashSet<string>(Peldelix.Text.TextBank.LanguageOrder, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Compares against the culture active when the alias is computed, so aliases depend on the
        /// culture at index time.
        /// </summary>
        private static bool IsCultureFolder(string segment)
            => string.Equals(segment, ActiveCulture, StringComparison.OrdinalIgnoreCase);
        private static bool IsAnyCultureFolder(string segment)
            => KnownCultures.Contains(segment) || Engine_GameCulture.IsCultureCode(segment);

        // Walks the game root for the given extensions (case-insensitive).
        // Each file gets a lazy disk reader and replaces any bank copy of its path.
        private void IndexLoose(string gameDirectory, IReadOnlyList<string> extensions)
        {
            // The pattern string is only used to label failures; matching goes through
            // EnumerateByExtension.
            foreach (string ext in extensions)
            {
                string pattern = ext.StartsWith('.') ? "*" + ext : "*." + ext;
                System.Collections.Generic.IEnumerable<string> files;
                try
                {
                    files = EnumerateByExtension(gameDirectory, ext).ToList();
                }
                catch (Exception ex)
                {
                    _failures.Add($"{gameDirectory} ({pattern}): {ex.Message}");
                    continue;
                }
                foreach (string path in files.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                {
                    string relative;
                    long size;
                    try
                    {
                        relative = Path.GetRelativePath(gameDirectory, path);
                        size = new FileInfo(path).Length;
                    }
                    catch (Exception ex)
                    {
                        _failures.Add(path + ": " + ex.Message);
                        continue;
                    }
                    string virtualPath = Normalize(relative);
                    if (virtualPath.Length == 0) continue;
                    var pseudo = new BnkEntry
                    {
                        RelativePath = virtualPath,
                        Size = (uint)Math.Min(size, uint.MaxValue),
                        StoredSize = (uint)Math.Min(size, uint.MaxValue),
                    };
                    string diskPath = path;
                    // Unlike IndexAllLoose, no aliases are added here, and every file replaces any
                    // bank copy of its exact path.
                    Insert(virtualPath, new BnkFile(diskPath, pseudo, virtualPath,
                        new Func<BnkEntry, byte[]>(_ => File.ReadAllBytes(diskPath)), true, ""), true);
                }
            }
        }

        /// <summary>
        /// Checked on both disk paths and virtual paths; a name like "x.bnk.dat" is never a .bnk.
        /// </summary>
        private static bool IsBankData(string path) =>
            path.EndsWith(".bnk.dat", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Indexes one archive's entries into the tree. depth is 0 for a mounted bank and grows by
        /// one per nested level. A null preferNew means mod files replace and game files compete on
        /// size.
        /// </summary>
        private void Index(BnkArchive archive, BnkEntryReader read, int depth, bool expandNested, string dataRoot,
            string sourceMod = "", bool? preferNew = null)
        {
            // First pass pairs each "x.bnk" with an "x.bnk.dat" entry of the same archive, so the
            // second pass can find it by appending ".dat".
            Dictionary<string, BnkEntry> dataEntries = null;   // paired .bnk.dat payload tails
            foreach (BnkEntry e in archive.Entries)
            {
                if (IsBankData(e.RelativePath))
                {
                    dataEntries ??= new Dictionary<string, BnkEntry>(StringComparer.OrdinalIgnoreCase);
                    dataEntries[Normalize(e.RelativePath)] = e;
                }
            }
            foreach (BnkEntry entry in archive.Entries)
            {
                string normalized = Normalize(entry.RelativePath);
                if (normalized.Length == 0 || IsBankData(normalized)) continue;   // .bnk.dat payload tails are not virtual files

                // Nested banks are expanded only below MaxNestingDepth. When expansion fails, the
                // bank falls through and is inserted as an ordinary file.
                if (normalized.EndsWith(".bnk", StringComparison.OrdinalIgnoreCase) && expandNested && depth < MaxNestingDepth)
                {
                    BnkEntry data = null;
                    dataEntries?.TryGetValue(normalized + ".dat", out data);
                    if (TryExpandNested(archive, entry, read, depth, normalized, data, dataRoot, sourceMod, preferNew))
                        continue;
                }
                Insert(normalized, new BnkFile(archive.ArchivePath, entry, normalized, read, false, sourceMod), preferNew ?? (sourceMod.Length != 0));
            }
        }

        /// <summary>
        /// Banks at depth 4 are still indexed, but .bnk entries inside them stay plain files.
        /// </summary>
        public const int MaxNestingDepth = 4;

        /// <summary>
        /// Opens a nested bank, indexes its entries one level deeper and registers it as a
        /// container, then also inserts the .bnk itself as a file. Returns false after recording a
        /// failure when the bank cannot be opened, or its separate data cannot be found, so the
        /// caller inserts it as a plain file instead.
        /// </summary>
        private bool TryExpandNested(BnkArchive archive, BnkEntry entry, BnkEntryReader read, int depth,
            string normalized, BnkEntry dataEntry, string dataRoot, string sourceMod = "", bool? preferNew = null)
        {
            BnkArchive nested = null;
            BnkMappedRange map = null;    // zero-copy view of the nested .bnk span
            // Prefers a zero-copy view of the entry's span; entries that cannot be mapped are read
            // fully into memory.
            if (archive.TryMapEntry(entry, out map) && map != null)
            {
                if (!BnkArchive.TryOpenMapped(normalized, map, out nested, out string mappedError) || nested == null)
                {
                    _failures.Add(normalized + ": " + mappedError);
                    return false;
                }
            }
            else
            {
                // Reset because TryMapEntry may have left a value; a null map later marks the slot
                // as heap-backed.
                map = null;
                byte[] bytes;
                try { bytes = read.Read(entry); }
                catch (Exception ex) { _failures.Add(normalized + ": " + ex.Message); return false; }
                if (!BnkArchive.TryOpenBytes(normalized, bytes, out nested, out string nestedError) || nested == null)
                {
                    _failures.Add(normalized + ": " + nestedError);
                    return false;
                }
            }

            // A nested bank whose data lives outside its own span must get that
            // data attached before its entries index; without it the bank is not expanded.
            Action<BnkArchive> attachData = null;
            // The attach action is kept on the slot so every later reparse reattaches the same
            // data before use.
            if (nested.DataIsSeparate)
            {
                attachData = ResolveBankData(archive, read, normalized, dataEntry, dataRoot);
                if (attachData == null)
                {
                    nested.Dispose();
                    _failures.Add(normalized + ": its data " + normalized + ".dat is in no mounted bank and not on disk");
                    return false;
                }
                attachData(nested);
            }

            // Reads of nested entries go through the slot, which reparses the
            // nested archive on demand.
            var slot = new NestedSlot { Key = normalized, ReadOuter = read, Container = entry, Map = map, AttachData = attachData };
            // All four read forms go through NestedArchive, so the first read after an eviction
            // reparses the bank transparently.
            var nestedRead = new BnkEntryReader(
                target => NestedArchive(slot).ReadEntryBytes(target),
                (target, destination, offset) => NestedArchive(slot).ReadEntryInto(target, destination, offset),
                (target, count) => NestedArchive(slot).ReadEntryHead(target, count),
                (target, destination) => NestedArchive(slot).ReadEntryRange(target, destination));
            try
            {
                NestedArchiveCount++;
                // The entry list is captured once here and reused by the container factory even
                // after a heap-backed archive is disposed below.
                IReadOnlyList<BnkEntry> nestedEntries = nested.Entries;   // parse exactly once; shared by every access
                _containers[normalized] = new BnkContainer(normalized, archive.ArchivePath, () =>
                {
                    var files = new System.Collections.Generic.List<BnkFile>(nestedEntries.Count);
                    foreach (BnkEntry e in nestedEntries)
                        files.Add(new BnkFile(normalized, e, Normalize(e.RelativePath), nestedRead, false, sourceMod));
                    return files;
                });
                // Recursion always expands, since this method only runs when the caller's
                // expandNested was true.
                Index(nested, nestedRead, depth + 1, expandNested: true, dataRoot, sourceMod, preferNew);
            }
            finally { if (map == null) nested.Dispose(); }
            // A mapped slot starts already parsed and is not put in the LRU here.
            if (map != null)
            {
                slot.Archive = nested;
                Interlocked.Increment(ref NestedLoads);
                Interlocked.Add(ref NestedMappedBytes, map.Length);
            }
            // The container .bnk stays visible as a file alongside its expanded contents.
            Insert(normalized, new BnkFile(archive.ArchivePath, entry, normalized, read, false, sourceMod), preferNew: preferNew ?? (sourceMod.Length != 0));
            return true;
        }

        /// <summary>
        /// Resolves a nested bank's .dat as an attach action: a .bnk.dat entry in
        /// the outer bank wins, then a side file under the data root, then one
        /// next to the outer bank on disk. Side files are mapped once and shared.
        /// Returns null when no candidate has the data.
        /// </summary>
        private Action<BnkArchive> ResolveBankData(BnkArchive outer, BnkEntryReader readOuter,
            string normalized, BnkEntry dataEntry, string dataRoot)
        {
            // A .bnk.dat entry inside the outer bank is used first; the side files on disk are
            // only checked when there is none.
            if (dataEntry != null)
            {
                // Zero-copy view when the outer bank is mapped, otherwise the
                // managed reader.
                if (outer.TryMapEntry(dataEntry, out BnkMappedRange map) && map != null)
                    return nested => nested.AttachData(map.OpenStream(), map);
                // Fallback copies the whole .dat entry into memory on each attach; the null range
                // marks it as not mapped.
                return nested => nested.AttachData(new MemoryStream(readOuter.Read(dataEntry), writable: false), null);
            }
            // First disk candidate is dataRoot joined with the nested bank's virtual path plus
            // ".dat"; the second is the same relative path beside the outer bank file, tried only
            // when that bank's path is rooted.
            string sibling = dataRoot.Length == 0 ? string.Empty : Path.Combine(dataRoot, normalized + ".dat");
            if (sibling.Length == 0 || !File.Exists(sibling))
            {
                string outerPath = Path.IsPathRooted(outer.ArchivePath)
                    ? Path.GetDirectoryName(outer.ArchivePath) : null;
                sibling = string.IsNullOrEmpty(outerPath) ? string.Empty : Path.Combine(outerPath, normalized + ".dat");
                if (sibling.Length == 0 || !File.Exists(sibling)) return null;
            }
            // Mapped once per disk path and shared by every nested bank that resolves to it; both
            // the map and its stream live until Dispose.
            if (!_dataFiles.TryGetValue(sibling, out BnkMappedRange whole))
            {
                // Shared read, write and delete access lets other processes keep using the file
                // while it is mapped here.
                var stream = new FileStream(sibling, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                if (!BnkMappedRange.TryMapFile(stream, out whole) || whole == null)
                {
                    stream.Dispose();
                    return null;   // unreadable/unmappable side file: not usable
                }
                _dataFileStreams.Add(stream);
                _dataFiles[sibling] = whole;
            }
            return nested => nested.AttachData(whole.OpenStream(), whole);
        }

        /// <summary>
        /// Walks or creates each component of a directory path and caches the result for Insert.
        /// Components are compared case-insensitively, so the first spelling seen becomes the
        /// stored directory name.
        /// </summary>
        private Node DirectoryForInsert(string directory)
        {
            Node current = _root;
            foreach (string component in directory.Split('/'))
            {
                if (!current.Directories.TryGetValue(component, out Node child))
                {
                    child = new Node();
                    current.WritableDirectories[component] = child;
                }
                current = child;
            }
            _lastDirectory = directory;
            _lastDirectoryNode = current;
            return current;
        }

        /// <summary>
        /// Places a file at its path. A new path just counts and stores it. On a collision the new
        /// file wins when preferNew is set or it is strictly larger, e.g. 200 bytes against 120.
        /// The winner collects the loser plus the loser's alternates, so the chain stays flat on
        /// the active copy; otherwise the new file joins the existing copy's alternates. Equal
        /// sizes keep the first copy.
        /// </summary>
        private void Insert(string normalized, BnkFile file, bool preferNew = false)
        {
            int separator = normalized.LastIndexOf('/');
            Node owner = _root;
            string leaf = normalized;
            if (separator >= 0)
            {
                ReadOnlySpan<char> directory = normalized.AsSpan(0, separator);
                // Reuses the cached node only when the directory text matches exactly; any
                // difference takes the slow walk.
                owner = _lastDirectoryNode is not null && directory.SequenceEqual(_lastDirectory.AsSpan())
                    ? _lastDirectoryNode : DirectoryForInsert(directory.ToString());
                leaf = normalized.Substring(separator + 1);
            }
            if (!owner.Files.TryGetValue(leaf, out BnkFile existing))
            {
                FileCount++;
                owner.WritableFiles[leaf] = file;
                return;
            }
            ShadowedFileCount++;
            // The new copy adopts the stored virtual path of the existing one, so both report the
            // same spelling.
            file.SharePath(existing.VirtualPath);
            if (preferNew || file.Size > existing.Size)
            {
                owner.WritableFiles[leaf] = file;
                file.Alternates.Add(existing);
                file.Alternates.AddRange(existing.Alternates);
                existing.Alternates.Clear();
            }
            else
            {
                existing.Alternates.Add(file);
            }
        }

        /// <summary>Enumerates virtual subdirectory names directly under the given virtual
        /// directory. An unknown directory yields nothing.</summary>
        public IEnumerable<string> EnumerateDirectories(string virtualDirectory)
        {
            // An unknown directory gives an empty sequence, not null; the empty path lists the top
            // level.
            Node node = Resolve(virtualDirectory);
            return node?.Directories.Keys ?? Enumerable.Empty<string>();
        }

        public IEnumerable<string> EnumerateFiles(string virtualDirectory)
        {
            // Lists only the active copy's leaf names, in the node's case-insensitive sorted
            // order.
            Node node = Resolve(virtualDirectory);
            return node?.Files.Keys ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// The empty path always exists because it resolves to the root.
        /// </summary>
        public bool DirectoryExists(string virtualDirectory) => Resolve(virtualDirectory) != null;

        /// <summary>Looks a file up by its full virtual path.</summary>
        public bool TryGetFile(string virtualPath, out BnkFile file)
        {
            file = null;
            // The directory and leaf are split on the last slash, so "a.txt" looks in the root and
            // "x/y/a.txt" in x/y.
            string normalized = Normalize(virtualPath);
            if (normalized.Length == 0) return false;
            int separator = normalized.LastIndexOf('/');
            string directory = separator < 0 ? string.Empty : normalized.Substring(0, separator);
            string leaf = separator < 0 ? normalized : normalized.Substring(separator + 1);
            Node node = Resolve(directory);
            return node != null && node.Files.TryGetValue(leaf, out file);
        }

        /// <summary>
        /// Yields every active file depth-first through an explicit stack; alternates are not
        /// yielded, and the order across directories is not sorted.
        /// </summary>
        public IEnumerable<BnkFile> EnumerateAllFiles()
        {
            var pending = new Stack<Node>();
            pending.Push(_root);
            while (pending.Count > 0)
            {
                Node node = pending.Pop();
                foreach (BnkFile file in node.Files.Values) yield return file;
                foreach (Node child in node.Directories.Values) pending.Push(child);
            }
        }

        /// <summary>
        /// Read-only walk that returns null at the first missing component, without creating nodes.
        /// </summary>
        private Node Resolve(string virtualDirectory)
        {
            string normalized = Normalize(virtualDirectory);
            Node current = _root;
            if (normalized.Length == 0) return current;
            foreach (string component in normalized.Split('/'))
            {
                if (!current.Directories.TryGetValue(component, out Node child)) return null;
                current = child;
            }
            return current;
        }

        /// <summary>
        /// Turns backslashes into slashes and trims leading and trailing slashes only; case and
        /// inner doubled slashes are kept, e.g. "\data\x\" becomes "data/x".
        /// </summary>
        private static string Normalize(string path) => path.Replace('\\', '/').Trim('/');

        /// <summary>
        /// Closes mounted archives, then the side-file mappings, then the streams under them;
        /// BnkFile objects still in the tree should not be read afterwards.
        /// </summary>
        public void Dispose()
        {
            foreach (BnkArchive archive in _archives) archive.Dispose();
            _archives.Clear();
            foreach (BnkMappedRange range in _dataFiles.Values) range.Dispose();
            foreach (FileStream stream in _dataFileStreams) stream.Dispose();
            _dataFiles.Clear();
            _dataFileStreams.Clear();
        }
    }
}
