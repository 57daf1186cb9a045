/*
 * Resolves GDB animation records to clips and model bindings in three passes over one view. First
 * it finds each record's animation key, either on the record or up its parent chain, and maps it
 * to a clip index. Next, reference or string fields pointing at those records or keys rename
 * clips. Last, each record gathers model file hashes and clip references, and the method emits
 * deduplicated bindings. BuildParentMap must run before the other walks, because they read its
 * parent index array. The parent array, the per-field inherited lookups and the group expansions
 * are static caches that hold the most recent view until ReleaseScratch clears them.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Peldelix.Gdb;
using Peldelix.Models;

namespace Peldelix.Animations;

/// <summary>
/// GDB pass that turns GDB animation records into clip labels and
/// model/clip bindings. A record names its animation key directly, through an
/// inherited parent field, or through an animation group; a clip is bound to
/// every model reached through the record's component, owner or appearance
/// composite chain.
/// </summary>
public static class Engine_AnimGdbScan
{
    private const uint ParentField = 1600329685u;
    private const uint AnimationField = 2402448525u;
    private const uint SkeletonName = 3285216826u;
    private const uint RetargetSkeletonName = 1680034546u;
    private const uint NodeSequences = 1666604677u;
    private const uint AnimationSets = 4184701316u;
    private const uint AnimationSequences = 3794221471u;
    private const uint ComponentField = 567481034u;
    /// <summary>
    /// Treated like zero: FindInherited, PushUnique and the composite walk all count a field
    /// holding this value as unset.
    /// </summary>
    private const uint EmptyHash = 2166136261u;
    /// <summary>
    /// Caps every parent-chain and link walk, so a cycle of parent references ends after 64 steps;
    /// it also sizes FindInherited's stack buffer.
    /// </summary>
    private const int MaxDepth = 64;

    /// <summary>
    /// Maps a group record hash to its deduplicated clip refs; BuildParentMap resets it because
    /// entries depend on the view's records.
    /// </summary>
    private static Dictionary<uint, List<ClipRef>> _groupCache;
    /// <summary>
    /// Maps a record index to its parent's index, or -1 when the record has no parent or the parent
    /// cannot be resolved.
    /// </summary>
    private static int[] _parentOf;
    /// <summary>
    /// For each field hash, holds one InheritedEntry per record index; the arrays are reused across
    /// views and cleared rather than reallocated.
    /// </summary>
    private static Dictionary<uint, InheritedEntry[]> _inherited;
    /// <summary>
    /// Counts the leading slots in each _inherited array that belong to the current view, so the
    /// next BuildParentMap knows how far to clear.
    /// </summary>
    private static int _inheritedUsed;

    /// <summary>
    /// Fields whose value names a group record; CollectClipRefs expands each one it finds through
    /// GroupRefs.
    /// </summary>
    private static readonly uint[] GroupFields =
    [
        NodeSequences, AnimationSets, AnimationSequences,
    ];

    /// <summary>
    /// Indexes the GDB animation records against <paramref name="byKey0"/>
    /// (animation key to clip index), replaces generated clip names
    /// ("id_"/"gdb_") with GDB labels, and appends one binding per new
    /// (model, clip, animation key) triple. Returns the number of bindings
    /// added. Safe to call repeatedly.
    /// </summary>
    public static int Scan(
        GdbView view,
        IReadOnlyDictionary<uint, int> byKey0,
        List<AnimClip> clips,
        List<ModelAnimationBinding> bindings,
        HashSet<(uint ModelPathHash, int ClipIndex, uint AnimationKey)> seen)
    {
        // Must come first: TryFindAnimation and FindInherited read _parentOf, and rebuilding it
        // also invalidates caches left over from an earlier view.
        BuildParentMap(view);
        Dictionary<uint, AnimationRecord> records = new();
        // Keyed by the parent's hash rather than its index, so GroupRefs can descend from a group
        // record to every record naming it as parent.
        Dictionary<uint, List<int>> children = ChildrenByParent(view);
        int added = 0;
        // Reused for every record in the binding pass; each buffer is cleared before use.
        Scratch scratch = new();
        List<uint> modelHashes = scratch.ModelHashes;
        RefSet refs = scratch.Refs;

        for (int owner = 0; owner < view.RecordCount; owner++)
        {
            uint ownerHash = view.RecordHash(owner);
            // animationOwner is the record that actually holds the key, which may be an ancestor
            // of owner.
            if (!TryFindAnimation(view, owner, out uint anim, out int animationOwner))
                continue;
            // Records whose key has no extracted clip are left out of the index, so the later
            // passes never see them.
            if (!byKey0.TryGetValue(anim, out int index))
                continue;

            string label = LabelForAnimationSource(view, ownerHash, anim);
            // Every record that inherits a known key is indexed under its own hash, so a reference
            // to a child record also resolves to the clip.
            records[ownerHash] = new AnimationRecord { ClipIndex = index, AnimHash = anim, Label = label };
            // Only the defining record renames the clip. AssignLabel replaces only generated
            // names, so the first real label wins; a fallback "gdb_…" label can still be replaced
            // later.
            if (animationOwner == owner)
                AssignLabel(clips, index, label);
        }

        // Fields that reference an animation record or an animation key name that clip.
        for (int record = 0; record < view.RecordCount; record++)
        {
            /// <summary>
            /// Any reference field whose target is an indexed animation record, or any string field
            /// equal to a known key, lends its field name to that clip, unless the name is generic.
            /// </summary>
            foreach ((uint fieldHash, GdbFieldType type, uint raw) in view.RawFields(record))
            {
                if (type == GdbFieldType.Reference && records.TryGetValue(raw, out AnimationRecord referenced))
                    AssignFieldLabel(view, clips, referenced.ClipIndex, fieldHash);
                else if (type == GdbFieldType.String && byKey0.TryGetValue(raw, out int keyClip))
                    AssignFieldLabel(view, clips, keyClip, fieldHash);
            }
        }

        for (int record = 0; record < view.RecordCount; record++)
        {
            modelHashes.Clear();
            /// <summary>
            /// Records that reach no model are skipped before any clip references are gathered for
            /// them.
            /// </summary>
            CollectAnimatedModelHashes(view, record, modelHashes, scratch);
            if (modelHashes.Count == 0)
                continue;

            refs.Clear();
            CollectClipRefs(view, record, children, records, byKey0, refs);
            if (refs.Items.Count == 0)
                continue;
            /// <summary>
            /// The return values are ignored here. A missing field yields 0, a field holding
            /// EmptyHash passes EmptyHash through, and both hashes are shared by every binding of
            /// this record.
            /// </summary>
            FindInherited(view, record, SkeletonName, out uint skeletonHash);
            FindInherited(view, record, RetargetSkeletonName, out uint retargetHash);
            foreach (uint modelHash in modelHashes)
            {
                foreach (ClipRef reference in refs.Items)
                {
                    // The caller owns seen, so a triple bound by an earlier call or by another
                    // record is not added again; out-of-range clip indices are dropped.
                    if (reference.ClipIndex < 0
                        || reference.ClipIndex >= clips.Count
                        || !seen.Add((modelHash, reference.ClipIndex, reference.AnimationKey)))
                        continue;

                    // AnimationName falls back to the clip's current name when the ref has no
                    // label, while SourceName keeps the ref label even when it is empty.
                    bindings.Add(new ModelAnimationBinding
                    {
                        ModelPathHash = modelHash,
                        SkeletonFileHash = skeletonHash,
                        RetargetSkeletonFileHash = retargetHash,
                        AnimationRecordHash = reference.AnimationRecordHash,
                        AnimationKey = reference.AnimationKey,
                        SourceRecordHash = view.RecordHash(record),
                        ClipIndex = reference.ClipIndex,
                        AnimationName = reference.Label.Length != 0 ? reference.Label : clips[reference.ClipIndex].Name,
                        SourceName = reference.Label,
                    });
                    added++;
                }
            }
        }

        return added;
    }

    /// <summary>Drops the per-view caches built by <see cref="Scan"/>.</summary>
    public static void ReleaseScratch()
    {
        // Nulling _inherited discards the reused arrays, so the next scan allocates fresh ones.
        _parentOf = null;
        _inherited = null;
        _inheritedUsed = 0;
        _groupCache = null;
    }

    private static Dictionary<uint, List<int>> ChildrenByParent(GdbView view)
    {
        // Reads only each record's own parent field; a parent hash is kept even if it resolves to
        // no record, and zero means no parent.
        Dictionary<uint, List<int>> children = new();
        for (int record = 0; record < view.RecordCount; record++)
        {
            if (!view.TryFindLocalRaw(record, ParentField, (int)GdbFieldType.Reference, out uint parent, out _) || parent == 0)
                continue;
            if (!children.TryGetValue(parent, out List<int> list))
            {
                list = new List<int>();
                children[parent] = list;
            }
            list.Add(record);
        }
        return children;
    }

    private static void BuildParentMap(GdbView view)
    {
        int[] parentOf = new int[view.RecordCount];
        for (int record = 0; record < view.RecordCount; record++)
        {
            /// <summary>
            /// A parent is kept only when it is a nonzero reference that resolves to a record other
            /// than this one. A self-reference becomes -1; longer cycles are left for MaxDepth to
            /// stop.
            /// </summary>
            parentOf[record] = view.TryFindLocalRaw(record, ParentField, (int)GdbFieldType.Reference, out uint parent, out _)
                               && parent != 0
                               && view.TryLookup(parent, out int parentIndex)
                               && parentIndex != record
                ? parentIndex
                : -1;
        }
        _parentOf = parentOf;
        // Group expansions were built against the previous view's records, so they are dropped.
        _groupCache = null;
        if (_inherited != null)
        {
            // Only the first _inheritedUsed slots were filled for the previous view; clearing them
            // resets every Done flag without reallocating.
            foreach (InheritedEntry[] entries in _inherited.Values)
                Array.Clear(entries, 0, Math.Min(_inheritedUsed, entries.Length));
        }
        _inheritedUsed = parentOf.Length;
    }

    private static bool TryLocalValue(GdbView view, int record, uint fieldHash, out uint raw)
    {
        foreach ((uint hash, GdbFieldType type, uint value) in view.RawFields(record))
        {
            // Accepts a field whose raw type code is any one of four listed values, and returns
            // the first field with a matching hash.
            if (hash == fieldHash && (byte)type is 3 or 4 or 6 or 7)
            {
                raw = value;
                return true;
            }
        }
        raw = 0;
        return false;
    }

    /// <summary>
    /// Looks a field up on the record or, failing that, along its parent
    /// chain. Results are cached per field for every record walked.
    /// </summary>
    private static bool FindInherited(GdbView view, int record, uint fieldHash, out uint raw)
    {
        raw = 0;
        int[] parentOf = _parentOf ?? Array.Empty<int>();
        if (record < 0 || record >= parentOf.Length)
            return false;
        _inherited ??= new Dictionary<uint, InheritedEntry[]>();
        // An array sized for a smaller view is replaced; a larger one is reused, which is why
        // BuildParentMap clears it.
        if (!_inherited.TryGetValue(fieldHash, out InheritedEntry[] cache) || cache.Length < parentOf.Length)
        {
            cache = new InheritedEntry[parentOf.Length];
            _inherited[fieldHash] = cache;
        }

        // Records walked without a cached answer; all of them receive the final result, so later
        // lookups from any of them stop at once.
        Span<int> pending = stackalloc int[MaxDepth];
        int pendingCount = 0;
        int current = record;
        // The default result applies when the walk runs off the chain or reaches MaxDepth: done,
        // not found, raw 0, and it is cached like any other answer.
        InheritedEntry result = new() { Done = true };
        for (int depth = 0; depth < MaxDepth; depth++)
        {
            if (current < 0 || current >= parentOf.Length)
                break;
            // A cached ancestor ends the walk, and its answer, found or not, then applies to every
            // record below it.
            if (cache[current].Done)
            {
                result = cache[current];
                break;
            }
            if (TryLocalValue(view, current, fieldHash, out uint value))
            {
                result = new InheritedEntry { Done = true, Found = true, Raw = value };
                cache[current] = result;
                break;
            }
            pending[pendingCount++] = current;
            current = parentOf[current];
        }

        // For example, take record 5 whose parent is 2, whose parent is -1, with the field only on
        // 2. Then pending holds only 5, 2 is cached as found with its value, and 5 receives that
        // same entry here.
        foreach (int visited in pending[..pendingCount])
            cache[visited] = result;
        raw = result.Raw;
        // Raw is still handed back when it equals EmptyHash, but the call then reports false, so
        // callers treat the field as unset.
        return result.Found && result.Raw != 0 && result.Raw != EmptyHash;
    }

    /// <summary>
    /// Walks the same parent chain as FindInherited but without its cache, and reports the index of
    /// the record that defines the key.
    /// </summary>
    private static bool TryFindAnimation(GdbView view, int record, out uint raw, out int owner)
    {
        int[] parentOf = _parentOf;
        for (int current = record, depth = 0; depth < MaxDepth && current >= 0; depth++)
        {
            // Only a String-typed animation field counts here.
            if (view.TryFindLocalRaw(current, AnimationField, (int)GdbFieldType.String, out raw, out _))
            {
                owner = current;
                return true;
            }
            current = parentOf[current];
        }
        raw = 0;
        owner = -1;
        return false;
    }

    /// <summary>
    /// Adds every value of three fixed field hashes typed Float, String or ResourceReference, on
    /// the record and each ancestor, nearest first. Unlike the composite walk, an ancestor still
    /// adds its value when a nearer record set the same field.
    /// </summary>
    private static void CollectModelFileHashes(GdbView view, int record, List<uint> outHashes)
    {
        int[] parentOf = _parentOf ?? Array.Empty<int>();
        for (int current = record, depth = 0;
             depth < MaxDepth && current >= 0 && current < parentOf.Length;
             current = parentOf[current], depth++)
        {
            foreach ((uint fieldHash, GdbFieldType type, uint raw) in view.RawFields(current))
            {
                if (type != GdbFieldType.Float && type != GdbFieldType.String && type != GdbFieldType.ResourceReference)
                    continue;
                if (fieldHash is 202890062u or 1468939259u or 1468939256u)
                    PushUnique(outHashes, raw);
            }
        }
    }

    /// <summary>
    /// A component hash that resolves to no record contributes nothing.
    /// </summary>
    private static void CollectComponent(GdbView view, uint componentHash, List<uint> outHashes)
    {
        if (view.TryLookup(componentHash, out int component))
            CollectModelFileHashes(view, component, outHashes);
    }

    /// <summary>
    /// Adds model hashes from three sources in turn: the inherited component, components set
    /// locally along the owner's parent chain, and the composites reached from the record's
    /// appearance. PushUnique keeps the list free of repeats, zeros and EmptyHash.
    /// </summary>
    private static void CollectAnimatedModelHashes(GdbView view, int record, List<uint> outHashes, Scratch scratch)
    {
        if (FindInherited(view, record, ComponentField, out uint component))
            CollectComponent(view, component, outHashes);

        // Each ancestor of the owner contributes its own local component, so a component defined
        // at several levels adds all of them.
        if (FindInherited(view, record, 2813783894u, out uint owner) && view.TryLookup(owner, out int ownerIndex))
        {
            int[] parentOf = _parentOf ?? Array.Empty<int>();
            for (int current = ownerIndex, depth = 0;
                 depth < MaxDepth && current >= 0 && current < parentOf.Length;
                 current = parentOf[current], depth++)
            {
                if (view.TryFindLocalRaw(current, ComponentField, (int)GdbFieldType.Reference, out uint localComponent, out _))
                    CollectComponent(view, localComponent, outHashes);
            }
        }

        // Composite expansion needs an inherited appearance reference and, on that appearance
        // record, an inherited composite reference; if either is missing or unresolved, only the
        // component sources apply.
        if (!FindInherited(view, record, 223009306u, out uint appearance) || !view.TryLookup(appearance, out int appearanceIndex))
            return;
        if (!FindInherited(view, appearanceIndex, 2097110754u, out uint composite) || !view.TryLookup(composite, out int compositeIndex))
            return;

        Stack<int> composites = scratch.Composites;
        HashSet<int> visited = scratch.Visited;
        HashSet<uint> resolved = scratch.Resolved;
        HashSet<int> chain = scratch.Chain;
        composites.Clear();
        visited.Clear();
        composites.Push(compositeIndex);
        // visited both stops link cycles from repeating work and bounds the search at 512 distinct
        // composites.
        while (composites.Count != 0 && visited.Count < 512)
        {
            int start = composites.Pop();
            if (!visited.Add(start))
                continue;
            // resolved and chain are reset for each starting composite, because nearest-wins
            // applies only within that composite's own parent chain.
            resolved.Clear();
            chain.Clear();
            int current = start;
            for (int depth = 0; depth < MaxDepth; depth++)
            {
                // chain ends a parent loop inside one composite as soon as a record repeats,
                // before MaxDepth would.
                if (!chain.Add(current))
                    break;
                foreach ((uint fieldHash, GdbFieldType type, uint raw) in view.RawFields(current))
                {
                    // Nearest definition of a field wins along the parent chain.
                    if (fieldHash == ParentField || !resolved.Add(fieldHash))
                        continue;
                    // The model-field test and the appearance-link test are independent, so one
                    // ResourceReference field can count as both.
                    if (Engine_AnimGdbHashes.IsModelField(fieldHash)
                        && (type == GdbFieldType.Float || type == GdbFieldType.String || type == GdbFieldType.ResourceReference))
                        PushUnique(outHashes, raw);
                    if ((type == GdbFieldType.Reference || type == GdbFieldType.ResourceReference)
                        && Engine_AnimGdbHashes.IsAppearanceLink(fieldHash)
                        && raw != 0
                        && raw != EmptyHash
                        && view.TryLookup(raw, out int linked))
                        composites.Push(linked);
                }
                // The parent is read from the record itself rather than from _parentOf, so a
                // self-parent is stopped by chain instead of being removed in advance.
                if (!view.TryFindLocalRaw(current, ParentField, (int)GdbFieldType.Reference, out uint parent, out _) || !view.TryLookup(parent, out int parentIndex))
                    break;
                current = parentIndex;
            }
        }
    }

    /// <summary>
    /// Gathers refs from the record, then from the one record named by an inherited link field,
    /// unless that link points back to the record. Each scope adds its inherited animation key and
    /// the contents of any group named by GroupFields; RefSet drops repeats of a clip and key pair.
    /// </summary>
    private static void CollectClipRefs(
        GdbView view,
        int record,
        Dictionary<uint, List<int>> children,
        Dictionary<uint, AnimationRecord> records,
        IReadOnlyDictionary<uint, int> byKey0,
        RefSet outRefs)
    {
        void CollectScope(int scopeRecord)
        {
            // AnimationRecordHash is the scope record's hash, even when the key was inherited from
            // an ancestor.
            if (FindInherited(view, scopeRecord, AnimationField, out uint anim) && byKey0.TryGetValue(anim, out int index))
            {
                outRefs.Add(new ClipRef
                {
                    ClipIndex = index,
                    AnimationRecordHash = view.RecordHash(scopeRecord),
                    AnimationKey = anim,
                    Label = LabelForAnimationSource(view, view.RecordHash(scopeRecord), anim),
                });
            }
            foreach (uint groupField in GroupFields)
            {
                if (!FindInherited(view, scopeRecord, groupField, out uint group))
                    continue;
                foreach (ClipRef reference in GroupRefs(view, group, children, records, byKey0))
                    outRefs.Add(reference);
            }
        }

        CollectScope(record);
        if (FindInherited(view, record, 2086915551u, out uint linked)
            && view.TryLookup(linked, out int linkedIndex)
            && linkedIndex != record)
            CollectScope(linkedIndex);
    }

    private static List<ClipRef> GroupRefs(
        GdbView view,
        uint groupHash,
        Dictionary<uint, List<int>> children,
        Dictionary<uint, AnimationRecord> records,
        IReadOnlyDictionary<uint, int> byKey0)
    {
        _groupCache ??= new Dictionary<uint, List<ClipRef>>();
        if (_groupCache.TryGetValue(groupHash, out List<ClipRef> cached))
            return cached;
        RefSet refs = new();
        // The entry is registered before the walk, so an unresolved group caches an empty list and
        // each group is expanded at most once per view; callers get the cached list itself.
        _groupCache[groupHash] = refs.Items;
        if (!view.TryLookup(groupHash, out int groupIndex))
            return refs.Items;

        Stack<int> pending = new();
        HashSet<int> visited = new();
        pending.Push(groupIndex);
        // Walks the group and every record whose parent field names it, depth-first, with visited
        // stopping repeats.
        while (pending.Count != 0)
        {
            int current = pending.Pop();
            if (!visited.Add(current))
                continue;
            foreach ((uint fieldHash, GdbFieldType type, uint raw) in view.RawFields(current))
            {
                if (type != GdbFieldType.String && type != GdbFieldType.Reference)
                    continue;
                string label = NameForHash(view, fieldHash);
                // Fields with no known name, or with a generic or numbered-slot name, add nothing;
                // otherwise the field's name becomes the ref's label.
                if (IsGenericFieldName(fieldHash, label))
                    continue;
                // A reference to an indexed record carries that record's hash and key, while a
                // bare string key gets AnimationRecordHash 0.
                if (type == GdbFieldType.Reference && records.TryGetValue(raw, out AnimationRecord referenced))
                    refs.Add(new ClipRef { ClipIndex = referenced.ClipIndex, AnimationRecordHash = raw, AnimationKey = referenced.AnimHash, Label = label });
                else if (type == GdbFieldType.String && byKey0.TryGetValue(raw, out int keyClip))
                    refs.Add(new ClipRef { ClipIndex = keyClip, AnimationRecordHash = 0, AnimationKey = raw, Label = label });
            }
            if (children.TryGetValue(view.RecordHash(current), out List<int> childRecords))
            {
                foreach (int child in childRecords)
                    pending.Push(child);
            }
        }
        return refs.Items;
    }

    private static void PushUnique(List<uint> values, uint value)
    {
        if (value == 0 || value == EmptyHash)
            return;
        if (!values.Contains(value))
            values.Add(value);
    }

    private static string NameForHash(GdbView view, uint hash) =>
        view.Names.TryGetValue(hash, out string name) ? name : string.Empty;

    /// <summary>
    /// Tries the name of the animation key, then the name of the record hash, then the view's
    /// record name, and finally a generated label. For example, hash 0x1A2B gives "gdb_00001a2b",
    /// which AssignLabel may still replace later.
    /// </summary>
    private static string LabelForAnimationSource(GdbView view, uint recordHash, uint animHash)
    {
        string label = NameForHash(view, animHash);
        if (label.Length != 0)
            return label;
        label = NameForHash(view, recordHash);
        if (label.Length != 0)
            return label;
        if (view.RecordNames.TryGetValue(recordHash, out string recordName) && recordName.Length != 0)
            return recordName;
        return $"gdb_{recordHash:x8}";
    }

    private static bool IsGenericFieldName(uint hash, string label)
    {
        // Structural fields never serve as labels, whatever name they carry.
        if (hash is 1237151687u or ParentField or 2024929180u or AnimationField or AnimationSets)
            return true;
        if (hash == RetargetSkeletonName || hash == SkeletonName)
            return true;
        // For example, "WalkFile" is rejected for ending in File and "Walk" is kept, while "Anim3"
        // is rejected through IsNumberedSlot.
        return label.Length == 0
               || label == "Animation"
               || label == "Animations"
               || label == "AnimationName"
               || label == "AnimName"
               || label == "parent"
               || label.EndsWith("File", StringComparison.Ordinal)
               || IsNumberedSlot(label);
    }

    /// <summary>True for "Anim3", "Animation12", "Entry1", "Slot2" and the like.</summary>
    private static bool IsNumberedSlot(string label)
    {
        // For example, "Slot12" trims to end 4 with stem "Slot", so it returns true; "12" gives
        // end 0 and "Slot" gives end equal to the length, so both return false.
        int end = label.Length;
        while (end > 0 && char.IsDigit(label[end - 1]))
            end--;
        if (end == label.Length || end == 0)
            return false;
        ReadOnlySpan<char> stem = label.AsSpan(0, end);
        return stem is "Anim" or "Animation" or "Entry" or "Slot";
    }

    private static void AssignFieldLabel(GdbView view, List<AnimClip> clips, int index, uint fieldHash)
    {
        string label = NameForHash(view, fieldHash);
        if (!IsGenericFieldName(fieldHash, label))
            AssignLabel(clips, index, label);
    }

    /// <summary>Only generated names ("id_"/"gdb_") are replaced.</summary>
    private static void AssignLabel(List<AnimClip> clips, int index, string label)
    {
        if (index < 0 || index >= clips.Count || label.Length == 0)
            return;
        AnimClip clip = clips[index];
        // Once a clip carries a real name it keeps it; a label that itself starts with "gdb_" can
        // still be replaced later.
        if (clip.Name.StartsWith("id_", StringComparison.Ordinal) || clip.Name.StartsWith("gdb_", StringComparison.Ordinal))
            clip.Name = label;
    }

    private sealed class AnimationRecord
    {
        public int ClipIndex;
        public uint AnimHash;
        public string Label = string.Empty;
    }

    private sealed class RefSet
    {
        public readonly List<ClipRef> Items = new();
        /// <summary>
        /// Keyed by clip and key only, so the first label and record hash added for a pair are the
        /// ones kept.
        /// </summary>
        private readonly HashSet<(int ClipIndex, uint AnimationKey)> _seen = new();

        public void Clear()
        {
            Items.Clear();
            _seen.Clear();
        }

        public void Add(ClipRef reference)
        {
            if (_seen.Add((reference.ClipIndex, reference.AnimationKey)))
                Items.Add(reference);
        }
    }

    private sealed class Scratch
    {
        public readonly List<uint> ModelHashes = new();
        public readonly RefSet Refs = new();
        public readonly Stack<int> Composites = new();
        public readonly HashSet<int> Visited = new();
        public readonly HashSet<int> Chain = new();
        public readonly HashSet<uint> Resolved = new();
    }

    private sealed class ClipRef
    {
        public int ClipIndex;
        public uint AnimationRecordHash;
        public uint AnimationKey;
        public string Label = string.Empty;
    }

    /// <summary>
    /// Done marks a cached answer. An all-default entry means not yet computed, which is why
    /// clearing an array invalidates its whole cache.
    /// </summary>
    private struct InheritedEntry
    {
        public bool Done;
        public bool Found;
        public uint Raw;
    }
}
