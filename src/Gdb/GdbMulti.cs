using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Peldelix.Gdb
{
    /// One location of a record in one GdbView.
    public readonly struct GdbCursor
    {
        public GdbCursor(GdbView view, int record)
        {
            View = view;
            Record = record;
        }

        public GdbView View { get; }
        public int Record { get; }
        /// <summary>
        /// A default cursor has no view and is invalid.
        /// </summary>
        public bool Valid => View != null;
    }

    /// Unified view over base.gdb and layered overlays.
    /// Falls back across layers when a record or field is missing.
    public sealed class GdbMulti
    {
        /// Construction-time tables, shared between multis built over the same ordered views.
        private readonly Tables _tables;
        private readonly List<GdbView> _views;
        private readonly Dictionary<uint, GdbCursor> _index;
        private readonly Dictionary<uint, List<GdbCursor>> _layers;
        private readonly Dictionary<uint, uint> _aliasesByTarget;

        /// Live multis, for the memory census.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GdbMulti, object> Live
            = new System.Runtime.CompilerServices.ConditionalWeakTable<GdbMulti, object>();

        /// Weak registry of construction-time tables (<see cref="Tables"/>).
        private static readonly List<WeakReference<Tables>> SharedTables = new List<WeakReference<Tables>>();

        internal static (long liveMultis, long liveBytes) LiveCensus()
        {
            long multis = 0, bytes = 0;
            var countedViews = new HashSet<GdbView>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
            var countedTables = new HashSet<Tables>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
            // Tables shared by several multis, and views shared by several tables, are counted
            // once by reference. The per-entry sizes are a rough estimate, not a measurement.
            foreach (var kv in Live)
            {
                var m = kv.Key;
                multis++;
                if (countedTables.Add(m._tables))
                    bytes += m._index.Count * 40L + m._layers.Count * 120L;
                foreach (var v in m._views)
                    if (countedViews.Add(v))
                        bytes += v.HeldBytes;
            }

            return (multis, bytes);
        }

        public IReadOnlyList<GdbView> Views => _views;
        private GdbMulti(Tables tables)
        {
            _tables = tables;
            _views = tables.Views;
            _index = tables.Index;
            _layers = tables.Layers;
            _aliasesByTarget = tables.AliasesByTarget;
            // The key is weak, so being registered does not keep a multi alive.
            Live.AddOrUpdate(this, null);
        }

        /// Construction tables for one ordered view set, shared across every multi built over exactly that set.
        private sealed class Tables
        {
            public readonly List<GdbView> Views;
            public readonly Dictionary<uint, GdbCursor> Index = new Dictionary<uint, GdbCursor>();
            public readonly Dictionary<uint, List<GdbCursor>> Layers = new Dictionary<uint, List<GdbCursor>>();
            public readonly Dictionary<uint, uint> AliasesByTarget = new Dictionary<uint, uint>();

            Tables(List<GdbView> views)
            {
                Views = views;
                BuildIndex();
            }

            public static Tables For(List<GdbView> views)
            {
                lock (SharedTables)
                {
                    // Walks backwards so that removing a collected entry does not skip the next
                    // one.
                    for (int i = SharedTables.Count - 1; i >= 0; i--)
                    {
                        if (!SharedTables[i].TryGetTarget(out var t))
                        {
                            SharedTables.RemoveAt(i);
                            continue;
                        }

                        // Matching is by reference and order, so the same views in another order
                        // get their own tables.
                        if (SameViews(t.Views, views))
                            return t;
                    }
                }

                var fresh = new Tables(views);
                lock (SharedTables)
                    SharedTables.Add(new WeakReference<Tables>(fresh));
                return fresh;
            }

            static bool SameViews(List<GdbView> a, List<GdbView> b)
            {
                if (a.Count != b.Count)
                    return false;
                for (int i = 0; i < a.Count; i++)
                    if (!ReferenceEquals(a[i], b[i]))
                        return false;
                return true;
            }

            void BuildIndex()
            {
                int records = 0, aliases = 0;
                foreach (var v in Views)
                {
                    records += v.RecordCount;
                    aliases += v.AliasCount;
                }

                // Sized for records plus aliases, since alias hashes go into the same index.
                Index.EnsureCapacity(records + aliases);
                AliasesByTarget.EnsureCapacity(aliases);
                foreach (var v in Views)
                {
                    for (int r = 0; r < v.RecordCount; r++)
                    {
                        uint h = v.RecordHash(r);
                        if (h == 0 || h == 2166136261)
                            continue; // never indexed - these aren't names
                        var cursor = new GdbCursor(v, r);
                        // A later view overwrites the slot, so the index holds the newest layer's
                        // cursor.
                        ref var slot = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrAddDefault(Index, h, out var existed);
                        if (existed)
                        {
                            // Layers holds only hashes found in more than one view. Each chain
                            // starts with the displaced older cursor, so it runs oldest to newest.
                            if (!Layers.TryGetValue(h, out var chain))
                            {
                                chain = new List<GdbCursor>(2) { slot };
                                Layers[h] = chain;
                            }

                            chain.Add(cursor);
                        }

                        slot = cursor;
                    }
                }

                // Aliases run after all records, so a target defined in any layer, including a
                // later one, can be found.
                foreach (var v in Views)
                {
                    for (int a = 0; a < v.AliasCount; a++)
                    {
                        v.AliasPair(a, out uint src, out uint dst);
                        if (src == 0 || src == 2166136261)
                            continue;
                        if (Index.TryGetValue(dst, out var target))
                        {
                            // TryAdd lets a real record or an earlier alias keep its hash. Only
                            // the first alias per target is kept for NameOf.
                            Index.TryAdd(src, target);
                            AliasesByTarget.TryAdd(dst, src);
                        }
                    }
                }
            }
        }

        /// Builds a unified set from raw .gdb blobs in layering order (first = base, rest = overlays, later wins).
        public static GdbMulti Build(IEnumerable<byte[]> gdbs)
        {
            var views = new List<GdbView>();
            foreach (var b in gdbs)
                AddView(views, b);
            return new GdbMulti(Tables.For(views));
        }

        /// Builds a unified set from already-open layers in layering order.
        public static GdbMulti Build(IReadOnlyList<GdbView> views) => new GdbMulti(Tables.For(new List<GdbView>(views)));

        /// Adds the shared view of a blob; a view already in the list is replaced by a fresh parse.
        private static void AddView(List<GdbView> views, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || !GdbView.TryParseShared(bytes, out var view, out _))
                return;
            // When the view from TryParseShared is already listed, a separate TryParse view is
            // added instead, so one view object never appears twice. If that parse fails, the
            // repeat is dropped.
            if (!views.Contains(view) || GdbView.TryParse(bytes, out view, out _))
                views.Add(view);
        }

        /// Like Build(IEnumerable) but reuses an already-built base multi: its views are taken as-is, overlays are appended after them.
        public static GdbMulti BuildWithOverlays(GdbMulti baseMulti, IEnumerable<byte[]> overlayGdbs)
        {
            var views = new List<GdbView>();
            // Reusing the base's view objects lets Tables.For match tables already built over the
            // same views.
            if (baseMulti != null)
                views.AddRange(baseMulti._views);
            if (overlayGdbs != null)
                foreach (var b in overlayGdbs)
                    AddView(views, b);
            return new GdbMulti(Tables.For(views));
        }

        /// <summary>
        /// Alias entries are counted too, so this can exceed the number of distinct records.
        /// </summary>
        public int RecordCount => _index.Count;

        /// Unified record lookup by precomputed hash.
        public bool TryLookup(uint hash, out GdbCursor cursor)
        {
            // 0 and the FNV-1a seed are reserved and never real records.
            cursor = default;
            return hash != 0 && hash != 2166136261 && _index.TryGetValue(hash, out cursor);
        }

        /// Index in Views of the view whose record won the cross-layer lookup for this hash, or -1.
        public int ViewIndexOf(uint hash)
        {
            // An alias hash resolves to the view of its target.
            if (hash == 0 || hash == 2166136261 || !_index.TryGetValue(hash, out var c))
                return -1;
            for (int i = 0; i < _views.Count; i++)
                if (ReferenceEquals(_views[i], c.View))
                    return i;
            return -1;
        }

        /// Resolves a field walking the inherit chain across layers (base -> overlay -> ...).
        public bool TryFindInherited(GdbCursor start, uint fieldHash, int expectedType, out GdbCursor owner, out uint value, out GdbFieldType type)
        {
            owner = default;
            value = 0;
            type = GdbFieldType.Bool;
            if (!start.Valid)
                return false;
            if (start.View.TryFindLocalRaw(start.Record, fieldHash, expectedType, out value, out type))
            {
                owner = start;
                return true;
            }

            // Visited hashes live inline first; only a longer chain spills into the set.
            Span<uint> visited = stackalloc uint[32];
            int visitedCount = 0;
            HashSet<uint> visitedMore = null;

            uint cur = start.View.RecordHash(start.Record);
            // A record with hash 0 is never indexed, so its own parent link (field 1600329685u,
            // type 6) seeds the walk instead.
            if (cur == 0 && start.View.TryFindLocalRaw(start.Record, 1600329685u, (int)GdbFieldType.Reference, out var selfInh, out _))
                cur = selfInh;
            // The visited check ends the walk on a parent cycle. A reserved hash or an unknown
            // parent ends it as well.
            while (cur != 0 && cur != 2166136261 && FirstVisit(visited, ref visitedCount, ref visitedMore, cur))
            {
                uint nextInherit = 0;
                if (_layers.TryGetValue(cur, out var chain))
                {
                    // Walk overlay layers newest->oldest.
                    for (int i = chain.Count - 1; i >= 0; i--)
                    {
                        var c = chain[i];
                        if (c.View.TryFindLocalRaw(c.Record, fieldHash, expectedType, out value, out type))
                        {
                            owner = c;
                            return true;
                        }

                        // The newest layer that names a parent decides where the walk goes next.
                        // Older layers are still searched for the field first.
                        if (nextInherit == 0 && c.View.TryFindLocalRaw(c.Record, 1600329685u, (int)GdbFieldType.Reference, out uint inh, out _)
                            && inh != 0 && inh != 2166136261)
                            nextInherit = inh;
                    }
                }
                else if (TryLookup(cur, out var single))
                {
                    if (single.View.TryFindLocalRaw(single.Record, fieldHash, expectedType, out value, out type))
                    {
                        owner = single;
                        return true;
                    }

                    if (single.View.TryFindLocalRaw(single.Record, 1600329685u, (int)GdbFieldType.Reference, out uint inh, out _)
                        && inh != 0 && inh != 2166136261)
                        nextInherit = inh;
                }

                cur = nextInherit;
            }

            return false;
        }

        /// True on a hash this chain walk has not visited: the inline span first, the spilled set only past it.
        private static bool FirstVisit(Span<uint> visited, ref int count, ref HashSet<uint> more, uint hash)
        {
            // Once the span is full, new hashes go only into the set. The span is still checked
            // first.
            var head = visited[..count];
            for (int i = 0; i < head.Length; i++)
                if (head[i] == hash)
                    return false;
            if (more != null)
                return more.Add(hash);
            if (count < visited.Length)
            {
                visited[count++] = hash;
                return true;
            }

            more = new HashSet<uint> { hash };
            return true;
        }

        /// Cross-layer name lookup by hash: any view's in-record name wins first, then any view's name table, in view order; then one alias hop by target hash into the name tables.
        public string NameOf(uint hash)
        {
            // In-record names in any view win over every name table, including a newer view's
            // table.
            foreach (var v in _views)
                if (v.RecordNames.TryGetValue(hash, out var rn) && rn.Length > 0)
                    return rn;

            foreach (var v in _views)
                if (v.Names.TryGetValue(hash, out var name) && name.Length > 0)
                    return name;
            // Makes a single hop, and only into name tables, not record names.
            if (_aliasesByTarget.TryGetValue(hash, out var src))
                foreach (var v in _views)
                    if (v.Names.TryGetValue(src, out var name) && name.Length > 0)
                        return name;
            return string.Empty;
        }

        /// All fields an instance exposes, walking the inherit chain and the record's other layers. Base parent first, more derived records override.
        public IEnumerable<(uint Hash, GdbFieldType Type, uint Value)> InheritedFields(GdbCursor start)
        {
            if (!start.Valid)
                yield break;

            // Collect the chain start..root first (with a cycle guard).
            var chain = new List<GdbCursor>();
            var visited = new HashSet<uint>();
            var cur = start;
            // The chain is capped at 64 links. A parent already seen, or one not found, stops it
            // early.
            for (int guard = 0; guard < 64 && cur.Valid; guard++)
            {
                chain.Add(cur);
                if (!cur.View.TryFindLocalRaw(cur.Record, 1600329685u, (int)GdbFieldType.Reference, out uint parent, out _) || parent == 0 || parent == 2166136261)
                    break;
                if (!visited.Add(parent))
                    break;
                if (!TryLookup(parent, out cur))
                    break;
            }

            // The same record in other layers, newest->oldest, each with its own inherit chain.
            {
                uint h = start.View.RecordHash(start.Record);
                if (h != 0 && _layers.TryGetValue(h, out var layerChain))
                    for (int i = layerChain.Count - 1; i >= 0; i--)
                    {
                        var c = layerChain[i];
                        // The start layer was walked above. The other layers, with their parent
                        // chains, share the same visited set, so a parent reached once is not
                        // appended again.
                        if (ReferenceEquals(c.View, start.View)) continue;
                        var curExtra = c;
                        for (int guard = 0; guard < 64 && curExtra.Valid; guard++)
                        {
                            chain.Add(curExtra);
                            if (!curExtra.View.TryFindLocalRaw(curExtra.Record, 1600329685u, (int)GdbFieldType.Reference, out uint parent, out _) || parent == 0 || parent == 2166136261)
                                break;
                            if (!visited.Add(parent))
                                break;
                            if (!TryLookup(parent, out curExtra))
                                break;
                        }
                    }
            }

            // Puts the roots of the older layers first and start last.
            chain.Reverse();
            var emitted = new HashSet<uint>();
            foreach (var c in chain)
            {
                foreach (var (hash, ftype, value) in c.View.DeclaredFields(c.Record))
                {
                    // The parent link is never emitted as a field. Each hash is emitted once, at
                    // its first position in this order.
                    if (hash == 1600329685u || !emitted.Add(hash))
                        continue;
                    var t = (ftype, value);

                    // The last record in the chain carrying the same field overrides.
                    foreach (var c2 in chain)
                        if (c2.View.TryFindLocalRaw(c2.Record, hash, -1, out uint ov, out var oType))
                            t = (oType, ov);
                    yield return (hash, t.ftype, t.value);
                }
            }
        }
    }
}
