using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Peldelix.Gdb
{
    /// Managed-side anchor: what the loader believes the guest currently holds, and the command list that moves it to the files on disk.
    public static class GdbHotReload
    {
        public const string ReloadCommand = "gdb_reload";
        public const string RevertCommand = "gdb_revert";

        /// Hashes per revert line.
        public const int HashesPerLine = 60;

        /// Patch bundles are written as "<path>.gdb.tu"; stripping ".tu" gives the base ".gdb" they belong to.
        private const string TuSuffix = ".gdb.tu";
        private const string GdbSuffix = ".gdb";

        static readonly object Lock = new object();

        /// path -> bytes as the guest holds them.
        static Dictionary<string, byte[]> _loaded = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        /// Disk state staged for the next Apply; null when nothing is staged.
        static Dictionary<string, byte[]> _pending;

        /// Takes the composites' non-empty binaries by sub-path. A live snapshot is staged for the next Apply; otherwise it becomes the anchor and clears anything staged.
        public static void Observe(IEnumerable<CompositeGdbResult> composites, bool live)
        {
            // Keys ignore case, so a later composite whose sub-path differs only in case replaces
            // the earlier one. Missing or empty binaries and blank sub-paths are skipped, so a
            // file whose binary went empty drops out and Plan reverts all its records.
            var now = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in composites)
            {
                var bytes = c.Binary;
                if (bytes == null || bytes.Length == 0 || string.IsNullOrEmpty(c.SubPath))
                    continue;
                now[c.SubPath] = bytes;
            }

            lock (Lock)
            {
                if (live)
                {
                    // A live snapshot leaves the anchor untouched. A second live Observe before
                    // Apply replaces the first.
                    _pending = now;
                }
                else
                {
                    _loaded = now;
                    _pending = null;
                }
            }
        }

        /// A copy of what the loader believes the guest currently holds (path -> bytes).
        public static IReadOnlyDictionary<string, byte[]> Loaded
        {
            get
            {
                lock (Lock)
                    return new Dictionary<string, byte[]>(_loaded, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// Brings the guest in line with the files on disk: plans against the staged state (or the current anchor when nothing is staged), posts the commands when the guest is up, and re-anchors. Returns the commands posted; empty when the guest is not up.
        public static List<string> Apply(IReadOnlyList<string> changed)
        {
            Dictionary<string, byte[]> loaded, pending, merged;

            lock (Lock)
            {
                loaded = _loaded;
                pending = _pending;
                // Read and cleared under one lock, so a staged state is planned against by at most
                // one Apply.
                _pending = null;
            }

            // With nothing staged, both maps are the same, so reloads come only from the changed
            // paths and no revert is planned.
            merged = pending ?? loaded;
            // Planned and posted outside the lock, so Observe is not blocked while commands go
            // out.
            var cmds = Plan(loaded, merged, changed);
            if (!Host.HostBridge.IsGuestUp)
                cmds.Clear();

            foreach (var c in cmds)
                Host.HostBridge.PostModCommand(c);

            // Re-anchor to the state the plan was made against.
            lock (Lock)
                _loaded = merged;
            return cmds;
        }

        /// The command list for a change set; pure. One gdb_reload per changed .gdb, per file whose bytes differ from the loaded ones or that has a changed .gdb in its patch family,
        /// and per changed .gdb.tu that is in neither the loaded nor the disk state; then one
        /// gdb_revert per HashesPerLine record hashes removed, per loaded file.
        public static List<string> Plan(IReadOnlyDictionary<string, byte[]> loaded, IReadOnlyDictionary<string, byte[]> now, IEnumerable<string> changed)
        {
            var cmds = new List<string>();

            var changedList = changed.ToList();
            // A ".gdb.tu" path does not end in ".gdb", so bundles never land in this list.
            var changedGdbs = changedList
                .Where(p => p.EndsWith(GdbSuffix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var sent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var toSend = new List<string>();

            foreach (var p in changedGdbs)
            {
                // Key folds separators and case, so "Mods\X.gdb" and "mods/x.gdb" are reloaded
                // once.
                if (!sent.Add(Key(p)))
                    continue;
                toSend.Add(p);
            }

            foreach (var subPath in now.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                // A path missing from the loaded state counts as different.
                var different = !loaded.TryGetValue(subPath, out var was) || !was.AsSpan().SequenceEqual(now[subPath]);
                var anchors = changedGdbs.Any(b => SameFamily(b, subPath));
                if ((different || anchors) && sent.Add(Key(subPath)))
                    toSend.Add(subPath);
            }

            // Changed bundles that neither the disk state nor the loaded state knows by path.
            foreach (var tu in changedList
                         .Where(p => p.EndsWith(TuSuffix, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                // SamePath also matches on a trailing path segment, so a bundle known under a
                // shorter or longer relative path is skipped here.
                if (now.Keys.Any(k => SamePath(k, tu)) || loaded.Keys.Any(k => SamePath(k, tu)))
                    continue;
                if (sent.Add(Key(tu)))
                    toSend.Add(tu);
            }

            // All reloads come before any revert.
            foreach (var p in toSend)
                cmds.Add($"{ReloadCommand} {p}");

            foreach (var subPath in loaded.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                // SortedSet keeps hashes ascending and once each. A file gone from the disk state
                // reverts every hash it had. A loaded file that does not parse reverts none.
                var removed = new SortedSet<uint>(RecordIds(loaded[subPath]));
                if (now.TryGetValue(subPath, out var after))
                    removed.ExceptWith(RecordIds(after));
                if (removed.Count == 0)
                    continue;
                var sb = new StringBuilder();
                int inLine = 0;
                foreach (var h in removed)
                {
                    if (inLine == 0)
                        sb.Clear().Append(RevertCommand).Append(' ').Append(subPath);
                    // Each hash is written as eight uppercase hex digits, e.g. 0x0000ABCD. 130
                    // removed hashes give three lines of 60, 60 and 10.
                    sb.Append(" 0x").Append(h.ToString("X8"));
                    if (++inLine == HashesPerLine)
                    {
                        cmds.Add(sb.ToString());
                        inLine = 0;
                    }
                }

                // Flushes a partial last line. A count that is a multiple of HashesPerLine leaves
                // inLine at 0 and adds nothing here.
                if (inLine != 0)
                    cmds.Add(sb.ToString());
            }

            return cmds;
        }

        /// Record hashes in a container's body; none when the container does not parse.
        public static IEnumerable<uint> RecordIds(byte[] container)
        {
            if (!GdbView.TryParse(container, out var view, out _))
                yield break;
            for (int i = 0; i < view.RecordCount; i++)
                yield return view.RecordHash(i);
        }

        static string Key(string path) => path.Replace('\\', '/').ToLowerInvariant();

        /// Disk state may be a direct "Mods/x.gdb" or context-relative "x.gdb" for the same base.
        static bool SamePath(string a, string b)
        {
            var x = Key(a);
            var y = Key(b);
            // Matches only on a "/" boundary: "Mods/x.gdb" matches "x.gdb", but "Mods/ax.gdb" does
            // not.
            return x == y || x.EndsWith("/" + y, StringComparison.Ordinal) || y.EndsWith("/" + x, StringComparison.Ordinal);
        }

        /// A patch family member's base .gdb is the path with its trailing ".tu" stripped.
        static bool SameFamily(string basePath, string patchPath)
        {
            var p = Key(patchPath);
            if (!p.EndsWith(TuSuffix, StringComparison.Ordinal))
                return false;
            // Drops the three characters of ".tu", so "Mods/x.gdb.tu" pairs with "mods/x.gdb".
            return SamePath(basePath, p[..^3]);
        }
    }
}
