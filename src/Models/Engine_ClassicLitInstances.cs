#pragma warning disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Godot;

namespace Peldelix.Models;

public static class Engine_ClassicLitInstances
{
    // An eighth of the lit instances is regraded each frame: a light moves between groups a few frames late, which is nothing a player can see.
    const int Slices = 8;
    static readonly int[] _counts = new int[3];
    static readonly bool[] _singleLocal = new bool[3];
    static int _slice, _attached;

    sealed class Entry
    {
        public GeometryInstance3D Node;
        public int Groups;
        public int Slice;
        public int SignatureHash;
        public bool Unpaired;
        public uint Entity, Record;
        public bool Identified, InTree;
        public Aabb Bounds;
        public uint Zone;
        public bool BoundsKnown;
        public readonly int[] Rows = new int[MaxGroups];
        public readonly int[] Counts = new int[MaxGroups];
        public readonly bool[] Single = new bool[MaxGroups];
        public readonly List<int> Lights = new();
        public ShaderMaterial[] Bases = Array.Empty<ShaderMaterial>();
        public bool[] BaseIsOverride = Array.Empty<bool>();
        public readonly int[] AppliedRows = new int[MaxGroups];
        /// <summary>
        /// long.MinValue never equals a recorded layout, so a new entry is always graded.
        /// </summary>
        public long Layout = long.MinValue;

        // (Fable 3) The node's own space, so a light can be tested against its local bounds.
        public Transform3D WorldToLocal = Transform3D.Identity;
        public float InvScale = 1f;
        public Aabb LocalBounds;
        public Engine_ClassicLights.Fable3Group.Key Key;
        public int BlockCount;
    }

    const int MaxGroups = 3;
    static readonly Dictionary<ulong, Entry> _entries = new();
    static readonly List<ulong> _gone = new();
    static readonly float[] _block = new float[Peldelix.Models.Engine_ClassicRegisters.LightBlockRegisters * 4];
    static readonly float[] _block3 = new float[160]; // (Fable 3) 40 vec4s for one group of eight.
    static readonly Engine_ClassicLights.Fable3Group.Stated[] _stated3 = new Engine_ClassicLights.Fable3Group.Stated[8];
    static readonly float[] _four = new float[4];

    // What every identical group is sharing: one row of parameter memory and the material behind it.
    sealed class SharedRow
    {
        public ulong Key;
        public int Row, References, Group;
        public Engine_ClassicMist.Volume Mist;
        public readonly List<int> Lights = new(7);
    }

    static readonly Dictionary<ulong, SharedRow> _sharedByKey = new();
    static readonly Dictionary<int, SharedRow> _sharedByRow = new();
    static readonly Dictionary<int, Engine_ClassicLights.Light> _byIndex = new();
    static readonly List<Engine_ClassicLights.Light> _members = new(7);

    /// <summary>
    /// The key holds the position, so a light that moved counts as newly arrived at its new place.
    /// </summary>
    static HashSet<(int Index, Vector3 Position)> _seen = new(), _present = new();
    static readonly List<Engine_ClassicLights.Light> _arrived = new();
    static long _frames;
    static int _lit;
    public static int AssignedThisFrame, SkippedThisFrame;
    public static int LastAssigned, LastSkipped;

    // What the common case costs: the grading fan-out of the remaining slice, timed together with the regrouping of every node.
    static long _zoneTicks;
    static long _variantTicks;
    static long _layout;

    static readonly List<Entry> _work = new();
    static readonly List<Found> _found = new();
    const int ParallelFrom = 64; // Below this many nodes the grading stays on the calling thread.

    static bool Fable3 => Peldelix.Core.Engine_Title.Active == Peldelix.Core.Engine_Title.Fable3;

    // What one node's grading produced, filled per work item so the grading can run in parallel.
    sealed class Found
    {
        public uint Zone;
        public bool Skip;
        public int Groups;
        public bool OnlyDirectional;
        public Engine_ClassicMist.Volume Mist;
        public Engine_ClassicLights.Fable3Group.Key Key;
        public readonly List<Engine_ClassicLights.Light> Set = new();
        public readonly List<Engine_ClassicLights.Light>[] Buckets = { new(), new(), new(), new() };
        public readonly List<Engine_ClassicLights.Light>[] Members = { new(7), new(7), new(7) };
    }

    public static void Attach(GeometryInstance3D node)
    {
        if (!Engine_ClassicMaterial.Active || node == null) { return; }
        var id = node.GetInstanceId();
        lock (_entries)
        {
            if (!_entries.ContainsKey(id))
            {
                // A materialised region's instances are created across frames, already in the tree; they are graded on their slice rather than immediately.
                var entry = new Entry { Node = node, Slice = _attached++ % Slices, InTree = node.IsInsideTree() };
                // The handlers keep InTree current, so Pump can drop a node that left the tree
                // without asking it each frame.
                _entries[id] = entry; node.TreeEntered += () => entry.InTree = true; node.TreeExiting += () => entry.InTree = false;
            }
        }
        Engine_ClassicFur.Attach(node);
    }

    public static void Pump()
    {
        _frames++;
        var lights = Engine_ClassicLights.Lights;

        // With no shown light and no mist there is nothing to grade a node against.
        bool shown = false; foreach (var l in lights) { if (l.Type != 10) { shown = true; break; } }
        bool mist = Peldelix.Models.Engine_ClassicMist.Volumes.Count != 0;

        // The set itself is spatial and changes a lamp at a time: a light that arrived or moved pulls the nodes it reaches into this frame's grading.
        _byIndex.Clear(); _arrived.Clear(); _present.Clear();
        foreach (var l in lights)
        {
            _byIndex[l.Index] = l;
            var p = (l.Index, l.Position);
            _present.Add(p);
            if (l.Type != 10 && !_seen.Contains(p)) { _arrived.Add(l); }
        }
        (_seen, _present) = (_present, _seen);
        _layout = Layout(lights);
        int work = AssignedThisFrame, skip = SkippedThisFrame;
        LastAssigned = work; LastSkipped = skip;
        AssignedThisFrame = SkippedThisFrame = 0;

        lock (_entries)
        {
            _gone.Clear(); _work.Clear();
            _zoneTicks = 0; _variantTicks = 0; long t = Stopwatch.GetTimestamp();
            foreach (var pair in _entries)
            {
                var entry = pair.Value;
                // A node off this frame's slice is graded only when an arrived light reaches it.
                if (entry.Slice != _slice && !Touches(entry, _arrived)) { continue; }
                // The key is only collected here, because the dictionary cannot be changed while
                // it is enumerated; removal follows after Assign.
                if (!GodotObject.IsInstanceValid(entry.Node) || !entry.InTree) { Release(entry); _gone.Add(pair.Key); continue; }
                // Without lights or mist, grouped nodes drop their rows and materials. Nothing
                // else is graded.
                if (!shown && !mist) { if (entry.Groups != 0) { Release(entry); ApplyGroups(entry, 0, null); } continue; }
                Prepare(entry);
                _work.Add(entry);
            }
            // The grading fans out across worker threads once the list is long enough; the variant building stays on this thread and is timed next to it.
            Assign(lights);
            Peldelix.Core.Engine_FramePhases.Lap("classic.lit.assign", ref t);
            // Stopwatch ticks are converted to milliseconds.
            double ms = 1_000.0 / Stopwatch.Frequency;
            Peldelix.Core.Engine_FramePhases.Record("classic.lit.zone", _zoneTicks * ms);
            Peldelix.Core.Engine_FramePhases.Record("classic.lit.variant", _variantTicks * ms);
            Peldelix.Core.Engine_FramePhases.Record("classic.lit.compose", Engine_ClassicMaterial.VariantComposeTicks * ms);
            // Build time is reported without the compose time that it includes.
            Peldelix.Core.Engine_FramePhases.Record("classic.lit.build", (Engine_ClassicMaterial.VariantBuildTicks - Engine_ClassicMaterial.VariantComposeTicks) * ms);
            Peldelix.Core.Engine_FramePhases.Record("classic.lit.lookup", Engine_ClassicMaterial.VariantLookupTicks * ms);
            Engine_ClassicMaterial.VariantComposeTicks = Engine_ClassicMaterial.VariantBuildTicks = Engine_ClassicMaterial.VariantLookupTicks = 0;
            foreach (var id in _gone) { _entries.Remove(id); }

            // Sharing is what makes identical groups cheap: each shared row is written once per frame, however many nodes use it.
            using (Peldelix.Core.Engine_FramePhases.Measure("classic.lit.rows"))
            foreach (var shared in _sharedByRow.Values) { Write(shared); }
        }
        // The slice advances after grading, so each entry is regraded at least once every eight
        // frames.
        _slice = (_slice + 1) % Slices;
        Peldelix.Level.Engine_ClassicVistaMist.Pump();

        // How many nodes are drawn under at least one group.
        _lit = 0; foreach (var e in _entries.Values) { if (e.Groups != 0) { _lit++; } }
    }

    // Identical groups share one row: the key is the group slot, the mist volume and every member's index and position.
    static int AcquireShared(int group, List<Engine_ClassicLights.Light> members, Engine_ClassicMist.Volume mist)
    {
        // FNV-1a over 64-bit words: this is the standard offset basis, and 1099511628211 is the
        // FNV prime.
        ulong key = 14695981039346656037UL;
        void Mix(ulong v) { key = (key ^ v) * 1099511628211UL; }
        Mix((ulong)group);
        Mix(mist?.Viewport?.GetInstanceId() ?? 0);
        foreach (var l in members) { Mix((uint)l.Index); Mix(((ulong)BitConverter.SingleToUInt32Bits(l.Position.X) << 32) | BitConverter.SingleToUInt32Bits(l.Position.Y)); }
        if (_sharedByKey.TryGetValue(key, out var shared)) { shared.References++; return shared.Row; }
        int row = Engine_ClassicConstants.AcquireRow();
        // Row 0 means none is free; 0 is also the empty value in Entry.Rows, and ReleaseShared
        // ignores it.
        if (row == 0) { return 0; }
        shared = new SharedRow { Key = key, Row = row, References = 1, Group = group, Mist = mist };
        // The members are registered in _byIndex so that Write can resolve them on this same
        // frame.
        foreach (var l in members) { shared.Lights.Add(l.Index); _byIndex[l.Index] = l; }
        _sharedByKey[key] = shared; _sharedByRow[row] = shared;
        Write(shared);
        return row;
    }

    static void ReleaseShared(int row)
    {
        if (row == 0 || !_sharedByRow.TryGetValue(row, out var shared)) { return; }
        // Only the last reference frees the row.
        if (--shared.References > 0) { return; }
        _sharedByRow.Remove(row); _sharedByKey.Remove(shared.Key);
        Engine_ClassicConstants.ReleaseRow(row);
    }

    static void Write(SharedRow shared)
    {
        if (Fable3) { WriteFable3(shared); return; }

        // The block is cleared first, because a member that is no longer listed is skipped and
        // must leave no stale values behind.
        Array.Clear(_block);
        int count = 0;
        _members.Clear();
        foreach (var i in shared.Lights)
        {
            // A member light that is gone is left out, and the row is written with the rest.
            if (!_byIndex.TryGetValue(i, out var l)) { continue; }
            _members.Add(l);
            Engine_ClassicLights.PackInto(_block, l, count++);
            // One shadow caster per group, packed into the same block the lookups read.
            if (l.Primary && (l.Type == 10 || l.Type == 9)) { Engine_ClassicLights.PackCaster(_block, l); }
        }
        // Which lamps stand between a self-shading spot and what it lights, computed once from what is there and held in the same group row.
        Engine_ClassicSpotShadows.WriteRow(shared.Row, Engine_ClassicSpotShadows.ShadowingSpot(_members), _block);
        // Fragment lighting reads the whole block; the vertex side gets its own form of it.
        Engine_ClassicConstants.SetRowBlock(true, shared.Row, Peldelix.Models.Engine_ClassicRegisters.Ps.LightPositions, _block);
        Engine_ClassicConstants.SetRowBlock(false, shared.Row, Peldelix.Models.Engine_ClassicRegisters.Vs.LightPositions, Engine_ClassicLights.VertexBlock(_block));
        // The second factor is 1 only for the first group.
        _four[0] = 1; _four[1] = shared.Group == 0 ? 1 : 0; _four[2] = 0; _four[3] = 0;
        Engine_ClassicConstants.SetRowBlock(true, shared.Row, Peldelix.Models.Engine_ClassicRegisters.Ps.AtmosphericFactors, _four);
        if (shared.Mist != null) { Engine_ClassicMist.WriteRegisters(shared.Mist, shared.Row); }
    }

    // (Fable 3) A group graded to one record: the packed block, with its last two vec4s cleared.
    static void WriteFable3(SharedRow shared)
    {
        _members.Clear();
        foreach (var i in shared.Lights)
        {
            if (!_byIndex.TryGetValue(i, out var l)) { continue; }
            _stated3[_members.Count] = Engine_ClassicLights.StatedOf(l);
            _members.Add(l);
        }
        Engine_ClassicLights.Fable3Group.PackGroup(_block3, _members, _stated3);
        // Floats 152 to 159 are the last two vec4s of the 40.
        Array.Clear(_block3, 152, 8);
        // The pixel side reads the whole block; the vertex side all but its last four registers.
        Engine_ClassicConstants.SetRowBlock(true, shared.Row, Engine_ClassicRegisters.Ps.LightPositions, _block3.AsSpan(0, 160));
        // 144 floats make 36 vec4s.
        Engine_ClassicConstants.SetRowBlock(false, shared.Row, Engine_ClassicRegisters.Vs.LightPositions, _block3.AsSpan(0, 144));
        _four[0] = 1; _four[1] = 1; _four[2] = 0; _four[3] = 0;
        Engine_ClassicConstants.SetRowBlock(true, shared.Row, Engine_ClassicRegisters.Ps.AtmosphericFactors, _four);
        if (shared.Mist != null) { Engine_ClassicMist.WriteRegisters(shared.Mist, shared.Row); }
    }

    // Everything that can change which lights a node is graded against, and a key so that an unchanged world costs one comparison per node.
    static long Layout(IReadOnlyList<Engine_ClassicLights.Light> lights)
    {
        long h = Engine_ClassicLights.FrustumHash();
        void Mix(long v) { h = (h ^ v) * 1099511628211; }
        foreach (var l in lights)
        {
            Mix(l.Index); Mix(l.Type); Mix(l.Flags); Mix(l.Zone);
            Mix(BitConverter.SingleToInt32Bits(l.Radius));
            Mix(BitConverter.SingleToInt32Bits(l.Position.X)); Mix(BitConverter.SingleToInt32Bits(l.Position.Y)); Mix(BitConverter.SingleToInt32Bits(l.Position.Z));
        }
        foreach (var m in Engine_ClassicMist.Volumes) { Mix(m.Row); Mix((long)(m.Viewport?.GetInstanceId() ?? 0)); Mix(m.Min.GetHashCode()); Mix(m.Max.GetHashCode()); }
        // long.MinValue marks an entry whose layout is not recorded, so a hash that lands on it is
        // moved to 0 and can never match that mark.
        return h == long.MinValue ? 0 : h;
    }

    // Whether a newly arrived or moved light reaches this node's box; a light whose volume does not reach it cannot change its groups.
    static bool Touches(Entry entry, List<Engine_ClassicLights.Light> arrived)
    {
        if (arrived.Count == 0 || !entry.BoundsKnown) { return false; }
        var box = entry.Bounds; var a = box.Position; var b = box.End;
        foreach (var l in arrived)
        {
            // Light positions are mapped into node space by negating X and swapping Y and Z, the
            // same mapping Compute uses.
            var lit = new Vector3(-l.Position.X, l.Position.Z, l.Position.Y);
            if ((lit.Clamp(a, b) - lit).LengthSquared() <= l.Radius * l.Radius) { return true; }
        }
        return false;
    }

    // The groups the node is currently drawn under, each a shared row and the length of the light set it was built from.
    public static int GroupsOf(GeometryInstance3D node, Span<int> rows, Span<int> counts, Span<bool> single)
    {
        lock (_entries)
        {
            if (!_entries.TryGetValue(node.GetInstanceId(), out var entry)) { return 0; }
            // The copy is bounded by the shortest span, so a caller may pass spans smaller than
            // three.
            int n = Math.Min(entry.Groups, Math.Min(rows.Length, Math.Min(counts.Length, single.Length)));
            for (int i = 0; i < n; i++) { rows[i] = entry.Rows[i]; counts[i] = entry.Counts[i]; single[i] = entry.Single[i]; }
            return n;
        }
    }

    // (Fable 3) The key and block count of the node's one group, when it has one.
    public static bool Fable3GroupOf(GeometryInstance3D node, out Engine_ClassicLights.Fable3Group.Key key, out int blockCount)
    {
        lock (_entries)
        {
            if (_entries.TryGetValue(node.GetInstanceId(), out var entry) && entry.Groups != 0)
            {
                key = entry.Key; blockCount = entry.BlockCount; return true;
            }
        }
        key = default; blockCount = 0; return false;
    }

    public static int SharedRows => _sharedByRow.Count;
    public static (int Attached, int LitWork) Counts => (_entries.Count, _lit);

    static void Prepare(Entry entry)
    {
        if (!entry.Identified)
        {
            (entry.Entity, entry.Record) = Engine_ClassicZones.Identify(entry.Node);
            entry.Identified = true;
        }
        // An entity-tagged node can move, so its bounds are re-read on every grading.
        if (!entry.BoundsKnown || entry.Entity != 0)
        {
            entry.Bounds = entry.Node.GlobalTransform * Peldelix.Core.Engine_ServerSyncs.LocalAabb(entry.Node);
            entry.BoundsKnown = true;
            // (Fable 3) The node's local bounds and inverse transform, taken once per grading.
            if (Fable3)
            {
                var global = entry.Node.GlobalTransform;
                entry.LocalBounds = entry.Node.GetAabb();
                entry.WorldToLocal = global.AffineInverse();
                // The radius is brought into local space using the X axis length alone. For
                // example, a scale of 2 turns a radius of 10 into 5. A zero scale gives 0 rather
                // than dividing.
                float scale = global.Basis.X.Length();
                entry.InvScale = scale != 0 ? 1f / scale : 0f;
            }
        }
    }

    static void Assign(IReadOnlyList<Engine_ClassicLights.Light> lights)
    {
        // _found only grows and is reused; Found i belongs to _work[i] alone, so parallel
        // iterations never share one.
        while (_found.Count < _work.Count) { _found.Add(new Found()); }
        // Long lists are graded in parallel; the results are applied on this thread.
        long g = Stopwatch.GetTimestamp();
        // Compute writes only into its own Found. The apply loop below touches shared rows and
        // nodes, so it stays on this thread.
        if (_work.Count >= ParallelFrom) { Parallel.For(0, _work.Count, i => Compute(_work[i], _found[i], lights)); }
        else { for (int i = 0; i < _work.Count; i++) { Compute(_work[i], _found[i], lights); } }
        _zoneTicks += Stopwatch.GetTimestamp() - g;
        for (int i = 0; i < _work.Count; i++)
        {
            var entry = _work[i]; var found = _found[i];
            if (found.Skip) { SkippedThisFrame++; continue; }
            AssignedThisFrame++;
            // The layout is only recorded once the node's groups were applied completely, so an incomplete node is graded again.
            entry.Layout = long.MinValue;
            entry.Zone = found.Zone;
            if (Fable3) { entry.Key = found.Key; entry.BlockCount = Engine_ClassicLights.Fable3Group.BlockCount(found.Members[0]); }
            if (Apply(entry, found) && entry.SignatureHash != int.MinValue) { entry.Layout = _layout; }
        }
    }

    // The node's zone is what every lighting decision further down inherits.
    static void Compute(Entry entry, Found found, IReadOnlyList<Engine_ClassicLights.Light> lights)
    {
        if (Fable3) { ComputeFable3(entry, found, lights); return; }
        var box = entry.Bounds; var boxMin = box.Position; var boxMax = box.End;
        uint zone = Engine_ClassicZones.Of(entry.Entity, entry.Record);
        found.Zone = zone;
        // A static node that keeps its zone under an unchanged layout keeps its groups.
        found.Skip = entry.Entity == 0 && entry.Layout == _layout && entry.Zone == zone;
        if (found.Skip) { return; }
        var buckets = found.Buckets;
        foreach (var b in buckets) { b.Clear(); }
        // Lights are visited last-first, so within a bucket the later lights of the list take the
        // earlier member slots.
        for (int i = lights.Count - 1; i >= 0; i--)
        {
            var l = lights[i];
            if (!Engine_ClassicZones.Lights(l.Zone, zone)) { continue; }
            if (l.Type == 10) { buckets[0].Add(l); continue; }
            var clamp = new Vector3(-l.Position.X, l.Position.Z, l.Position.Y).Clamp(boxMin, boxMax);
            var fromBox = new Vector3(-l.Position.X, l.Position.Z, l.Position.Y) - clamp;
            if (fromBox.LengthSquared() > l.Radius * l.Radius) { continue; }
            if (l.Type == 9)
            {
                // A directional counts only where its frustum reaches the box; shadow casters go ahead of the rest.
                if (!Engine_ClassicLights.InFrustum(l.Index, new Vector3(-boxMax.X, boxMin.Z, boxMin.Y), new Vector3(-boxMin.X, boxMax.Z, boxMax.Y))) { continue; }
                buckets[l.Casts && !l.NoShadow ? 1 : 3].Add(l);
                continue;
            }
            buckets[2].Add(l);
        }
        int groups = 0;
        var members = found.Members;
        for (int i = 0; i < MaxGroups; i++) { members[i].Clear(); }
        // Buckets fill the groups in order: bucket 0, then shadow-casting directionals, then other
        // lights, then non-casting directionals. Whatever comes after 21 members is dropped. For
        // example, 25 reaching lights fill groups of 7, 7 and 7, and the last 4 are left out.
        for (int b = 0; b < 4; b++)
        {
            var bucket = buckets[b];
            foreach (var l in bucket)
            {
                // Seven lights per group, at most three groups: every group after the first is another pass over the node.
                if (groups == 0 || members[groups - 1].Count == 7)
                {
                    if (groups == MaxGroups) { break; }
                    groups++;
                }
                members[groups - 1].Add(l);
            }
        }
        found.Groups = groups;
        // True when the only group holds nothing but bucket-0 lights; Apply treats that without
        // mist as no groups at all.
        found.OnlyDirectional = groups == 1 && buckets[1].Count + buckets[2].Count + buckets[3].Count == 0;
        found.Mist = groups == 0 ? null : Engine_ClassicMist.VolumeFor(box);
    }

    // (Fable 3) One group per node: a volume light must also reach the node in its own space, a directional must reach the box with its frustum, and static lights are left out.
    static void ComputeFable3(Entry entry, Found found, IReadOnlyList<Engine_ClassicLights.Light> lights)
    {
        var box = entry.Bounds; var boxMin = box.Position; var boxMax = box.End;
        uint zone = Engine_ClassicZones.Of(entry.Entity, entry.Record);
        found.Zone = zone;
        found.Skip = entry.Entity == 0 && entry.Layout == _layout && entry.Zone == zone;
        if (found.Skip) { return; }
        var set = found.Set;
        set.Clear();
        var interior = entry.LocalBounds; var localMin = interior.Position; var localMax = interior.End;
        foreach (var l in lights)
        {
            if (!Engine_ClassicZones.Lights(l.Zone, zone)) { continue; }
            var lit = new Vector3(-l.Position.X, l.Position.Z, l.Position.Y);
            if ((lit.Clamp(boxMin, boxMax) - lit).LengthSquared() > l.Radius * l.Radius) { continue; }
            if (l.Type == 8)
            {
                var local = entry.WorldToLocal * lit;
                float rl = l.Radius * entry.InvScale;
                if ((local.Clamp(localMin, localMax) - local).LengthSquared() > rl * rl) { continue; }
            }
            else if (l.Type == 9 && !Engine_ClassicLights.InFrustum(l.Index, new Vector3(-boxMax.X, boxMin.Z, boxMin.Y), new Vector3(-boxMin.X, boxMax.Z, boxMax.Y))) { continue; }
            // Static lights still pass every test above but are never added.
            if (!l.Static) { set.Add(l); }
        }
        found.Key = Engine_ClassicLights.Fable3Group.Count(set);
        var members = found.Members;
        for (int i = 0; i < MaxGroups; i++) { members[i].Clear(); }
        Engine_ClassicLights.Fable3Group.Select(set, members[0]);
        int groups = members[0].Count != 0 ? 1 : 0;
        found.Groups = groups;
        // A node whose one group is the steady frame set draws straight, without a group block.
        found.OnlyDirectional = groups == 1 && IsFrameGroup(members[0]);
        found.Mist = groups == 0 ? null : Engine_ClassicMist.VolumeFor(box);
    }

    // Whether a group is exactly the frame set, compared by light index in order.
    static bool IsFrameGroup(List<Engine_ClassicLights.Light> group)
    {
        var frame = Engine_ClassicLights.Fable3FrameGroup;
        if (group.Count != frame.Count) { return false; }
        for (int i = 0; i < group.Count; i++) { if (group[i].Index != frame[i]) { return false; } }
        return true;
    }

    static bool Apply(Entry entry, Found found)
    {
        int groups = found.Groups;
        // No groups, or only bucket-0 lights without mist: the node is stripped of any groups it
        // had. That counts as complete.
        if (groups == 0 || (found.OnlyDirectional && found.Mist == null)) { if (entry.Groups != 0) { Release(entry); ApplyGroups(entry, 0, null); } return true; }
        var mist = found.Mist;
        var counts = _counts;
        var singleLocal = _singleLocal;
        for (int i = 0; i < MaxGroups; i++) { counts[i] = 0; singleLocal[i] = false; }
        var complete = true;
        for (int i = 0; i < groups; i++)
        {
            var members = found.Members[i];
            counts[i] = members.Count;
            int shown = 0;
            foreach (var l in members) { if (l.Type != 10) { shown++; } }
            singleLocal[i] = members.Count == 1 && shown == 1;
            int row = AcquireShared(i, members, mist);
            // With no free row, the node keeps only the groups acquired so far; returning
            // incomplete leaves its layout unrecorded, so the node is graded again.
            if (row == 0) { groups = i; complete = false; break; }
            // The new row is acquired before the old one is released, so a group that keys to the
            // same row goes from one reference to two and back to one, instead of freeing the row
            // and writing it again.
            ReleaseShared(entry.Rows[i]); entry.Rows[i] = row;
        }
        // Rows of groups the node no longer uses are handed back.
        for (int i = groups; i < MaxGroups; i++) { ReleaseShared(entry.Rows[i]); entry.Rows[i] = 0; }
        entry.Groups = groups;
        ApplyGroups(entry, groups, mist);
        return complete;
    }

    static void ApplyGroups(Entry entry, int groups, Engine_ClassicMist.Volume mist)
    {
        long t = Stopwatch.GetTimestamp();
        try { ApplyGroupsTimed(entry, groups, mist); }
        finally { _variantTicks += Stopwatch.GetTimestamp() - t; }
    }

    static void ApplyGroupsTimed(Entry entry, int groups, Engine_ClassicMist.Volume mist)
    {
        var node = entry.Node;
        // The signature is the group shape and the mist row; only a changed signature rebuilds the materials.
        int signature = groups;
        // For example, two groups of 7 and 3 lights, neither single, with no mist:
        // ((2*31+14)*31+6)*31-1 = 73221.
        for (int i = 0; i < groups; i++) { signature = signature * 31 + _counts[i] * 2 + (_singleLocal[i] ? 1 : 0); }
        signature = signature * 31 + (mist != null ? mist.Row : -1);
        if (signature != entry.SignatureHash)
        {
            entry.SignatureHash = signature;
            // The chain is snapshotted before the build: handing on live _counts/_singleLocal references could give neighbouring nodes the same variant.
            var capCounts = groups == 0 ? Array.Empty<int>() : _counts.AsSpan(0, groups).ToArray();
            var capSingle = groups == 0 ? Array.Empty<bool>() : _singleLocal.AsSpan(0, groups).ToArray();
            // A variant still compiling defers the node: it is drawn with its base material and graded again.
            Engine_ClassicMaterial.Deferred = false;
            bool chained = groups == 0 || ApplyChains(entry, capCounts, capSingle, mist);
            // The node goes back to its base materials and gives up its rows. Setting
            // SignatureHash to int.MinValue makes the next grading rebuild, and in Assign it keeps
            // the layout from being recorded.
            if (Engine_ClassicMaterial.Deferred) { Engine_ClassicMaterial.Deferred = false; entry.SignatureHash = int.MinValue; entry.Unpaired = false; ApplyChains(entry, Array.Empty<int>(), Array.Empty<bool>(), null); Release(entry); groups = 0; }
            else
            {
                entry.Unpaired = !chained;
                if (entry.Unpaired) { ApplyChains(entry, Array.Empty<int>(), Array.Empty<bool>(), null); }
            }
        }
        // An unpaired node is held at zero groups even while its signature stays the same, so it
        // never points at rows its materials cannot read.
        if (entry.Unpaired && groups != 0) { Release(entry); groups = 0; }
        for (int i = 0; i < MaxGroups; i++)
        {
            entry.Counts[i] = i < groups ? _counts[i] : 0;
            entry.Single[i] = i < groups && _singleLocal[i];
        }
        for (int i = 0; i < MaxGroups; i++)
        {
            int row = i < groups ? entry.Rows[i] : 0;
            // Only a changed row is written. AppliedRows starts at 0, so a node that never had a
            // group is never touched.
            if (entry.AppliedRows[i] == row) { continue; }
            entry.AppliedRows[i] = row;
            node.SetInstanceShaderParameter(RowUniform(i), row);
        }
    }

    static bool ApplyChains(Entry entry, int[] counts, bool[] singleLocal, Engine_ClassicMist.Volume mist)
    {
        var node = entry.Node;
        bool complete = true;
        // The bases are read before the first write.
        if (node is MeshInstance3D meshNode && meshNode.Mesh != null)
        {
            var mesh = meshNode.Mesh;
            int surfaces = mesh.GetSurfaceCount();
            Bases(entry, surfaces, i => (
                meshNode.GetSurfaceOverrideMaterial(i) as ShaderMaterial,
                mesh.SurfaceGetMaterial(i) as ShaderMaterial));
            var chains = new ShaderMaterial[surfaces];
            for (int i = 0; i < surfaces; i++)
            {
                chains[i] = Chain(entry.Bases[i], counts, singleLocal, mist);
                // A surface only counts as failed when it has a base, there are groups, and no
                // chain was built.
                complete &= entry.Bases[i] == null || counts.Length == 0 || chains[i] != null;
            }
            if (!complete) { return false; } // No surface is touched on a node whose chain is incomplete.
            for (int i = 0; i < surfaces; i++)
            {
                if (entry.Bases[i] == null) { continue; }
                // Without a chain, an override base is put back; a carried base is shown by
                // clearing the override.
                meshNode.SetSurfaceOverrideMaterial(i, chains[i] ?? (entry.BaseIsOverride[i] ? entry.Bases[i] : null));
            }
            return true;
        }
        if (node is MultiMeshInstance3D batchNode && batchNode.Multimesh?.Mesh is { } shared)
        {
            int surfaces = shared.GetSurfaceCount();
            // A batched mesh with several surfaces takes a chain per surface from the first group only; a single surface keeps the one chain on the node itself.
            if (surfaces > 1)
            {
                Bases(entry, surfaces, i => (null, shared.SurfaceGetMaterial(i) as ShaderMaterial));
                // Only the first group's count and flag are used here.
                var cs = counts.Length == 0 ? counts : new[] { counts[0] };
                var cg = singleLocal.Length == 0 ? singleLocal : new[] { singleLocal[0] };
                var chains = new ShaderMaterial[surfaces];
                for (int i = 0; i < surfaces; i++)
                {
                    chains[i] = Chain(entry.Bases[i], cs, cg, mist);
                    complete &= entry.Bases[i] == null || cs.Length == 0 || chains[i] != null;
                }
                if (!complete) { return false; }
                for (int i = 0; i < surfaces; i++)
                {
                    if (entry.Bases[i] == null) { continue; }
                    var wanted = chains[i] ?? entry.Bases[i];
                    // This changes the shared mesh resource, not the node, so it is compared first
                    // to avoid setting an unchanged surface.
                    if (shared.SurfaceGetMaterial(i) != wanted) { shared.SurfaceSetMaterial(i, wanted); }
                }
                return true;
            }
            Bases(entry, 1, _ => (batchNode.MaterialOverride as ShaderMaterial,
                shared.SurfaceGetMaterial(0) as ShaderMaterial));
            if (entry.Bases[0] != null)
            {
                var chain = Chain(entry.Bases[0], counts, singleLocal, mist);
                // Applying nothing when the chain failed keeps the old material; returning false
                // marks the node unpaired.
                if (chain == null && counts.Length != 0) { return false; } // Left as it is rather than stripped of the light.
                batchNode.MaterialOverride = chain ?? (entry.BaseIsOverride[0] ? entry.Bases[0] : null);
            }
        }
        return complete;
    }

    // Forms a node may need once nearby fixtures light it, built ahead of time within a budget.
    static readonly Queue<(Entry Entry, int[] Counts, bool[] Single)> _warm = new();
    static readonly Queue<ShaderMaterial> _shaderWarm = new();

    // Every group shape a node could reach from the fixtures that touch its bounds, with and without the directional, once per distinct chain and shape.
    public static void PlanWarm(IReadOnlyList<(Vector3 Position, float Radius)> fixtures)
    {
        _warm.Clear();
        if (fixtures.Count == 0) { return; }
        var warmSeen = new HashSet<(int Chain, int Tail)>();
        lock (_entries)
        {
            foreach (var entry in _entries.Values)
            {
                if (!GodotObject.IsInstanceValid(entry.Node) || !entry.Node.IsInsideTree() || !ReadBases(entry)) { continue; }
                var box = entry.Node.GlobalTransform * Peldelix.Core.Engine_ServerSyncs.LocalAabb(entry.Node);
                int reach = 0;
                foreach (var (p, r) in fixtures) { var c = p.Clamp(box.Position, box.End) - p; if (c.LengthSquared() <= r * r) { reach++; } }
                if (reach == 0) { continue; }
                // The hash of the base instance ids means nodes with identical bases are planned
                // once per shape.
                int chain = 17; foreach (var b in entry.Bases) { chain = chain * 31 + (b != null ? b.GetInstanceId().GetHashCode() : 0); }
                for (int directional = 0; directional <= 1; directional++)
                    for (int total = directional + 1; total <= Math.Min(reach + directional, MaxPerDraw); total++)
                {
                    var (counts, single) = Shape(total, directional);
                    int tail = Tail(counts, single, 0, 0);
                    if (!warmSeen.Add((chain, tail))) { continue; }
                    _warm.Enqueue((entry, counts, single));
                }
            }
        }
    }

    // The most lights one draw takes: eight for Fable 3, three groups of seven otherwise; Shape splits a set of that size the way the grading does.
    static int MaxPerDraw => Fable3 ? 8 : 21;
    static (int[] Counts, bool[] Single) Shape(int total, int directional)
    {
        if (Fable3) { return (new[] { total }, new[] { total == 1 && directional == 0 }); }
        // This rounds up: 16 lights give n = 3, with counts 7, 7 and 2.
        int n = (total + 6) / 7;
        var counts = new int[n]; var single = new bool[n];
        for (int i = 0; i < n; i++)
        {
            counts[i] = Math.Min(7, total - i * 7);
            // A first group of one is single only when the directional is not among its lights.
            single[i] = counts[i] == 1 && (i > 0 || directional == 0);
        }
        return (counts, single);
    }

    // Resolves every surface's base material without touching the node.
    static bool ReadBases(Entry entry)
    {
        var node = entry.Node;
        if (node is MeshInstance3D meshNode && meshNode.Mesh != null)
        {
            Bases(entry, meshNode.Mesh.GetSurfaceCount(), i => (
                meshNode.GetSurfaceOverrideMaterial(i) as ShaderMaterial,
                meshNode.Mesh.SurfaceGetMaterial(i) as ShaderMaterial));
            return true;
        }
        if (node is MultiMeshInstance3D batchNode && batchNode.Multimesh?.Mesh is { } shared)
        {
            int surfaces = shared.GetSurfaceCount();
            if (surfaces == 1)
                Bases(entry, 1, _ => (batchNode.MaterialOverride as ShaderMaterial, shared.SurfaceGetMaterial(0) as ShaderMaterial));
            else
                Bases(entry, surfaces, i => (null, shared.SurfaceGetMaterial(i) as ShaderMaterial));
            return true;
        }
        return false;
    }

    static void Bases(Entry entry, int surfaces, Func<int, (ShaderMaterial Override, ShaderMaterial Carried)> read)
    {
        if (entry.Bases.Length != surfaces)
        {
            entry.Bases = new ShaderMaterial[surfaces];
            entry.BaseIsOverride = new bool[surfaces];
        }
        for (int i = 0; i < surfaces; i++)
        {
            var (fromOverride, carried) = read(i);
            // A carried group variant is traced back to its source, so the chain is never wound onto a variant a second time.
            if (carried != null && carried.HasMeta(Engine_ClassicMaterial.GroupVariantMeta)) { carried = carried.GetMeta(Engine_ClassicMaterial.GroupSourceMeta, default).Obj as ShaderMaterial ?? carried; }
            if (fromOverride != null && !fromOverride.HasMeta(Engine_ClassicMaterial.GroupVariantMeta))
            {
                // An override that is not a classic material yields no base, so that surface is
                // left alone.
                entry.Bases[i] = fromOverride.HasMeta(Engine_ClassicMaterial.ClassicMeta) ? fromOverride : null;
                entry.BaseIsOverride[i] = true;
            }
            else if (entry.Bases[i] == null || !GodotObject.IsInstanceValid(entry.Bases[i]))
            {
                entry.Bases[i] = carried?.HasMeta(Engine_ClassicMaterial.ClassicMeta) == true ? carried : null;
                entry.BaseIsOverride[i] = false;
            }
        }
    }

    // Every group of a node is part of one nextpass chain through the node's own base material: the first group's variant carries the rest.
    static ShaderMaterial Chain(ShaderMaterial source, int[] counts, bool[] singleLocal, Engine_ClassicMist.Volume mist)
    {
        if (source == null || counts.Length == 0) { return null; }
        if (source.HasMeta(Engine_ClassicMaterial.LayerChainMeta)) { return LayerChain(source, counts, singleLocal, mist); }
        var head = Engine_ClassicMaterial.ForLightGroup(source, counts[0], singleLocal[0], 0, mist, Tail(counts, singleLocal, 1, 0));
        var next = head;
        for (int i = 1; i < counts.Length && next != null; i++)
        {
            var pass = Engine_ClassicMaterial.ForLightGroup(source, counts[i], singleLocal[i], i, mist, Tail(counts, singleLocal, i + 1, 0));
            next.NextPass = pass; next = pass;
        }
        // A source with a translucent pass gets that pass's first-group variant appended to the chain.
        if (next != null && source.HasMeta(Engine_ClassicMaterial.TranslucentPassMeta))
        {
            var translucent = source.GetMeta(Engine_ClassicMaterial.TranslucentPassMeta, default).Obj as ShaderMaterial;
            if (translucent != null) { next.NextPass = Engine_ClassicMaterial.ForLightGroup(translucent, counts[0], singleLocal[0], 0, mist, 0); }
        }
        return head;
    }

    // A layered source: every layer of its pass chain gets its own groups, appended in order.
    static ShaderMaterial LayerChain(ShaderMaterial source, int[] counts, bool[] singleLocal, Engine_ClassicMist.Volume mist)
    {
        ShaderMaterial head = null, tail = null;
        int chainLayer = 0;
        Material pass = source;
        while (pass is ShaderMaterial layer)
        {
            for (int g = 0; g < counts.Length; g++)
            {
                var built = Engine_ClassicMaterial.ForLightGroup(layer, counts[g], singleLocal[g], g, mist, Tail(counts, singleLocal, g + 1, chainLayer + 1));
                // A failed first group fails the whole chain; a failed later group ends only this
                // layer.
                if (built == null) { if (g == 0) { return null; } break; }
                if (tail == null) { head = built; } else { tail.NextPass = built; }
                tail = built;
            }
            pass = layer.NextPass as ShaderMaterial;
            chainLayer++;
        }
        return head;
    }

    // A signature is the whole cache index, so two chains share a variant exactly when their compositions match at every depth.
    static int Tail(int[] counts, bool[] singleLocal, int from, int nextLayer)
    {
        int h = 17 + nextLayer;
        for (int i = from; i < counts.Length; i++) { h = h * 31 + counts[i] * 2 + (singleLocal[i] ? 1 : 0); }
        // The remaining count is mixed in, so a shorter tail with the same shapes still gives a
        // different value.
        return h * 31 + (counts.Length - from);
    }

    static StringName RowUniform(int group) => group switch
    {
        0 => "xr_light_row",
        1 => "xr_light_row2",
        _ => "xr_light_row3",
    };

    static void Release(Entry entry)
    {
        for (int i = 0; i < MaxGroups; i++) { ReleaseShared(entry.Rows[i]); entry.Rows[i] = 0; }
        entry.Groups = 0;
    }

    public static void PlanShaderWarm()
    {
        _shaderWarm.Clear();
        var seen = new HashSet<ulong>();
        void Collect(ShaderMaterial material)
        {
            bool layered = material != null && material.HasMeta(Engine_ClassicMaterial.LayerChainMeta);
            Material m = material;
            while (m is ShaderMaterial layer)
            {
                if (seen.Add(layer.GetInstanceId())) { _shaderWarm.Enqueue(layer); }
                // The translucent pass has its own shaders, so it is warmed alongside the layer that carries it.
                if (layer.HasMeta(Engine_ClassicMaterial.TranslucentPassMeta) && layer.GetMeta(Engine_ClassicMaterial.TranslucentPassMeta, default).Obj is ShaderMaterial tr
                    && seen.Add(tr.GetInstanceId())) { _shaderWarm.Enqueue(tr); }
                // Only layered materials are followed down NextPass; a plain material stops after
                // itself.
                m = layered ? layer.NextPass : null;
            }
        }
        lock (_entries)
        {
            foreach (var entry in _entries.Values)
            {
                if (!GodotObject.IsInstanceValid(entry.Node) || !entry.Node.IsInsideTree() || !ReadBases(entry)) { continue; }
                foreach (var b in entry.Bases) { Collect(b); }
            }
        }
    }

    public static void PumpShaderWarm(long budgetTicks)
    {
        long sw = Stopwatch.GetTimestamp();
        while (_shaderWarm.Count > 0 && Stopwatch.GetTimestamp() - sw < budgetTicks)
        {
            var layer = _shaderWarm.Dequeue();
            if (GodotObject.IsInstanceValid(layer)) { Engine_ClassicMaterial.WarmGroupShaders(layer); }
        }
    }

    // Builds queued forms within the budget.
    public static void PumpWarm(long budgetTicks)
    {
        long t = Stopwatch.GetTimestamp();
        // Requeued forms are counted so the loop stops once only those remain.
        int requeued = 0;
        lock (_entries)
        while (_warm.Count > requeued && Stopwatch.GetTimestamp() - t < budgetTicks)
        {
            var (entry, counts, single) = _warm.Dequeue();
            if (!GodotObject.IsInstanceValid(entry.Node)) { continue; }
            Engine_ClassicMaterial.Deferred = false;
            // The chains are built only so they are ready; the materials returned are not kept
            // here.
            foreach (var source in entry.Bases) { Chain(source, counts, single, null); }
            // The shader is still compiling: the form goes back rather than being counted warm.
            if (Engine_ClassicMaterial.Deferred) { Engine_ClassicMaterial.Deferred = false; _warm.Enqueue((entry, counts, single)); requeued++; }
        }
    }

    public static int WarmPending => _warm.Count;
    // Drops everything not yet built.
    public static void ClearWarm() { _warm.Clear(); _shaderWarm.Clear(); }
    public static int ShaderWarmPending => _shaderWarm.Count;
}
