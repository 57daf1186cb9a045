/*
 * Spawns particle-effect nodes for level placements by walking database records to find the
 * effects each placement references, then placing each effect on a model bone when one is named.
 * HuntFxAttachments walks emitter and attacher references breadth-first and reads fields through
 * Parent chains with Inherited. ResolvePlacementAttachments adds a candle-flame fallback for lamps
 * on sticks. Spawn resolves attachments per placement, and its local SpawnAttachment builds the
 * transform via TryDummyTransform (GMD skeleton first, then a mesh rig), drops non-sustaining
 * effects and duplicates, and adds a FableFx node. Sustain answers, skeletons and rigs are cached
 * in static dictionaries guarded by locks.
 */
using Godot;
using Peldelix.Fx;
using Peldelix.Gdb;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>
/// Map FX spawns: FableFx emitters at level placements.
/// </summary>
public static class Engine_LevelFx
{
    /// <summary>
    /// Hashes compared against GdbField.Hash and Raw; Null is treated like 0 as an empty reference
    /// throughout.
    /// </summary>
    public const uint ParticleEffect = 0x5B00_9F68u;
    public const uint ParticleEmitter = 0x4EDC_9083u;
    public const uint Null = 0x811C_9DC5u;
    public const uint SilverKeyTemplate = 0x4AB4_C31A;
    public const uint SilverKeyTemplateDynamic = 0xEA7C_60E5;
    public const uint LampOnStickTemplate = 0xB4BD_3E22;
    public const uint CandleFlame = 0x6E4B_B265;

    /// <summary>
    /// Matches only the direct parent template, not the whole Parent chain; failing that, an entity
    /// name starting with the lamp prefix (case-insensitive) counts, and a null name gives false.
    /// </summary>
    public static bool IsLampOnStickPlacement(GdbPlacement placement)
    {
        if (placement.ParentHash == LampOnStickTemplate)
        {
            return true;
        }

        return placement.EntityName != null
            && placement.EntityName.StartsWith("NewLamp_on_stick", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares only the direct parent hash against the two key templates.
    /// </summary>
    public static bool IsSilverKeyPlacement(GdbPlacement placement) =>
        placement.ParentHash is SilverKeyTemplate or SilverKeyTemplateDynamic;

    public const uint ParticleEmitterComponent = 0x19EE_D53C;
    public const uint ParticleAttacherComponent = 0x1951_6626;
    public const uint ParticlesToAttach = 0x4B6E_0B22;
    public const uint AttachedParticle = 0x8FD6_1CD7;
    public const uint Parent = 0x5F63_17D5;
    public const uint DummyObject = 0xF4DF_0382;

    // The positional nudge a particle entity may carry past its emitter's bone.
    public const uint OffsetFromDummy = 0xE867_B8A0;
    // A bool: orient the particle to its attachment point.
    public const uint OrientParticleToAttachmentPoint = 0xF825_B96A;
    /// <summary>
    /// When set, Spawn uses this bank instead of the shared one; ClearCaches resets it to null.
    /// </summary>
    static FxBank? _bankOverrideForTesting;

    /// <summary>
    /// Effect is the emitter hash and an empty Dummy means no bone. Offset is subtracted in the
    /// emitter's local frame. Value equality of the record struct lets HuntFxAttachments dedupe
    /// identical tuples with a HashSet.
    /// </summary>
    public readonly record struct FxAttachment(uint Effect, string Dummy, Vector3 Offset, bool Orient);

    /// <summary>
    /// The candle flame on the "Prop.Layout.Light" dummy is added only when the hunt found nothing
    /// and the placement is a lamp on a stick, so authored effects always win.
    /// </summary>
    public static List<FxAttachment> ResolvePlacementAttachments(GdbPlacement placement, List<GdbView> views)
    {
        List<FxAttachment> attachments = HuntFxAttachments(placement.Hash, views);
        if (attachments.Count == 0 && IsLampOnStickPlacement(placement))
        {
            attachments.Add(new FxAttachment(CandleFlame, "Prop.Layout.Light", Vector3.Zero, false));
        }

        return attachments;
    }

    /// <summary>
    /// The lock is released while EffectSustains runs (with 12f as its argument), so two threads
    /// missing on the same hash may both compute it; the later store wins.
    /// </summary>
    public static bool IsAmbientEffect(FxBank bank, uint effectHash)
    {
        lock (SustainCache)
        {
            if (SustainCache.TryGetValue(effectHash, out bool cached))
            {
                return cached;
            }
        }

        bool ambient = Engine_FxSystem.EffectSustains(bank, effectHash, 12f);
        lock (SustainCache)
        {
            SustainCache[effectHash] = ambient;
        }

        return ambient;
    }

    /// <summary>
    /// Effect hash to sustain answer; ClearCaches does not empty it.
    /// </summary>
    static readonly Dictionary<uint, bool> SustainCache = new Dictionary<uint, bool>();

    /// <summary>Spawns one <see cref="FableFx"/> per emitter referenced by a placement.</summary>
    /// <param name="attachTo">
    /// Placements whose entity links a ParticleAttacher land as transform children of the
    /// model they mount on; the rest hang off <paramref name="container"/>.
    /// </param>
    /// <param name="modelPaths">
    /// Each placed model path by placement record - the bone lives in the GMD it names.
    /// </param>
    public static int Spawn(Node3D container, GdbView levelView, List<GdbView> supplementalViews,
        List<GdbPlacement> placements, Dictionary<uint, string>? modelPaths = null,
        Dictionary<uint, Node3D>? attachTo = null, Lighting.LightProbeField? probes = null, bool syntheticOnly = false)
    {
        // Nothing is spawned and 0 is returned while classic material mode is active and the guest
        // is up.
        if (Models.Engine_ClassicMaterial.Active && Host.HostBridge.IsGuestUp)
        {
            return 0;
        }

        // A test override takes precedence; with no bank at all, nothing spawns.
        FxBank? bank = _bankOverrideForTesting ?? FableFx.SharedBank();
        if (bank == null)
        {
            return 0;
        }

        // The level view goes first, so lookups that stop at the first view holding a hash prefer
        // level records over supplemental ones.
        var views = new List<GdbView>(supplementalViews.Count + 1) { levelView };
        views.AddRange(supplementalViews);

        // Keyed by (placement record, effect hash, dummy) and storing the first spawn's origin, so
        // repeats are skipped and repeats at another spot are counted apart.
        var emitted = new Dictionary<(uint, uint, string), Vector3>();
        int count = 0;
        int oneShotSkips = 0;
        int placementsWithFx = 0;
        int attached = 0;
        int missedBone = 0;
        int duplicate = 0;
        int duplicateElsewhere = 0; // same node, different spot
        int displaced = 0;
        int lights = 0;
        int attractors = 0;
        int splines = 0;
        int orbitals = 0;
        var noModel = new List<string>();
        var noNode = new List<string>();
        // Any non-empty value of PELDELIX_FX_DUMP turns on one dump line per bone-mounted
        // attachment.
        bool dumpPlacements = OS.GetEnvironment("PELDELIX_FX_DUMP").Length != 0;
        foreach (GdbPlacement placement in placements)
        {
            // Synthetic-only runs take lamp-on-stick placements that carry no authored particle.
            if (syntheticOnly && !IsLampOnStickPlacement(placement))
            {
                continue;
            }

            // A lamp with authored attachments is skipped here, so synthetic-only runs spawn just
            // the fallback candle flames.
            if (syntheticOnly && HuntFxAttachments(placement.Hash, views).Count > 0)
            {
                continue;
            }

            foreach (FxAttachment attachment in ResolvePlacementAttachments(placement, views))
            {
                // Zero, Null and hashes the bank lacks are skipped. placementsWithFx counts
                // successful spawns, so a placement with two spawned emitters adds 2.
                if (attachment.Effect != 0 && attachment.Effect != Null && bank.FindByHash(attachment.Effect) != null)
                {
                    if (SpawnAttachment(placement, attachment.Effect, out _, dummy: attachment.Dummy, offset: attachment.Offset, orient: attachment.Orient))
                    {
                        ++placementsWithFx;
                    }
                }
            }
        }

        // The summary prints only when something spawned or a one-shot was skipped.
        if (count > 0 || oneShotSkips > 0)
        {
            GD.Print($"[fx] level spawn: {count} ({placementsWithFx} authored; {attached} on a bone ({displaced} offset from it), {missedBone} stated a bone we could not find; {oneShotSkips} one-shot placement(s) skipped, {duplicate} already emitted "
                + $"({duplicateElsewhere} of them somewhere else)); {lights} cast a light, {attractors} pull with an attractor, {splines} ride a spline, {orbitals} orbit");
            if (noModel.Count > 0)
            {
                GD.Print("[fx]     no model for: " + string.Join(", ", noModel));
            }

            if (noNode.Count > 0)
            {
                GD.Print("[fx]     model carries no such node: " + string.Join(", ", noNode));
            }
        }

        // The number of FableFx nodes added, across container and mounted hosts.
        return count;

        // Captures the counters, bank and maps of Spawn. Order matters: bone, Z flip, offset,
        // rotation strip, orthonormalize; only then the ambient filter, dedupe and node creation,
        // so skipped effects still update missedBone and attached.
        bool SpawnAttachment(GdbPlacement placement, uint hash, out Vector3 origin, bool bypassAmbient = false, string dummy = "", Vector3 offset = default, bool orient = false)
        {
            // A mounted placement starts from identity because its host node already carries the
            // placement transform; otherwise the placement's own transform is built.
            Node3D? host = attachTo != null && attachTo.TryGetValue(placement.Hash, out Node3D? mounted) ? mounted : null;
            Transform3D transform = host == null ? Engine_LevelProps.BuildTransform(placement) : Transform3D.Identity;
            Vector3 placed = transform.Origin;
            var boneLocal = Vector3.Zero;
            string bone = "none";
            string modelDump = "";
            if (dummy.Length > 0)
            {
                // A missing or empty model path counts as a missed bone; the log list is capped at
                // 12 names.
                modelDump = modelPaths != null && modelPaths.TryGetValue(placement.Hash, out string? m) && m != null ? m : "";
                if (modelDump == null || modelDump.Length == 0)
                {
                    ++missedBone;
                    if (noModel.Count < 12)
                    {
                        noModel.Add((placement.EntityName ?? "?") + "[" + dummy + "]");
                    }
                }
                else if (TryDummyTransform(modelDump, dummy, out Transform3D local))
                {
                    // The bone transform multiplies on the right, so it is applied in the
                    // placement's frame.
                    transform *= local;
                    boneLocal = local.Origin;
                    bone = "gmd";
                    ++attached;
                }
                else
                {
                    // Fall back to the companion model's skeleton.
                    string? companion = Engine_LevelProps.CompanionPath(modelDump);
                    // Tried only when the named model's skeleton and rig both lack the dummy.
                    if (companion != null && companion.Length > 0 && TryDummyTransform(companion, dummy, out Transform3D fromCompanion))
                    {
                        transform *= fromCompanion;
                        boneLocal = fromCompanion.Origin;
                        bone = "companion";
                        ++attached;
                    }
                    else
                    {
                        ++missedBone;
                        if (noNode.Count < 12)
                        {
                            noNode.Add(modelDump + "[" + dummy + "]");
                        }
                    }
                }
            }

            // Flip Z from mesh space into sim space.
            transform = new Transform3D(transform.Basis * SimFromMesh, transform.Origin);
            // The offset is negated in local space after the flip: with an identity placement,
            // offset (0,0,1) becomes (0,0,-1), and the flipped basis maps that to a world move of
            // (0,0,+1).
            if (offset != Vector3.Zero)
            {
                transform *= new Transform3D(Basis.Identity, -offset);
                ++displaced;
            }

            // Without orient, a bone-mounted emitter keeps the identity rotation.
            if (dummy.Length > 0 && !orient)
            {
                // Drops rotation and scale, keeping only the position the bone chain produced.
                transform = new Transform3D(Basis.Identity, transform.Origin);
            }

            // Strips scale and shear left by placement or bone scaling so the emitter is never
            // scaled.
            transform = new Transform3D(transform.Basis.Orthonormalized(), transform.Origin);
            origin = transform.Origin;
            if (dumpPlacements && dummy.Length > 0)
            {
                GD.Print($"[fx-dump] {placement.EntityName ?? "?"} rec={placement.Hash:X8} "
                    + $"maps={modelPaths?.Count ?? -1} {hash:X8} dummy='{dummy}' "
                    + $"bone={bone} placed={placed} boneLocal={boneLocal} "
                    + $"final={transform.Origin} parented={host != null} "
                    + $"model={modelDump}");
            }

            // One-shot effects are rejected before the dedupe check, so they never enter emitted.
            if (!bypassAmbient && !IsAmbientEffect(bank, hash))
            {
                ++oneShotSkips;
                return false;
            }

            var key = (placement.Hash, hash, dummy);
            if (!emitted.TryAdd(key, transform.Origin))
            {
                ++duplicate;
                // A squared distance above 0.01 means more than 0.1 units apart.
                if (emitted[key].DistanceSquaredTo(transform.Origin) > 0.01f)
                {
                    ++duplicateElsewhere;
                }

                return false;
            }

            // The running count in Name keeps sibling node names distinct.
            var fx = new FableFx
            {
                Name = $"Fx_{hash:X8}_{count}",
                EffectName = $"FX_{hash:X8}",
                Transform = transform,
            };
            // Walks from the host up to the container, premultiplying each Node3D parent's
            // transform, giving a container-relative position for the probe sample; with no host
            // the loop does not run and the transform is already container-relative.
            if (probes != null)
            {
                Transform3D worldTransform = transform;
                Node? probeRoot = host;
                while (probeRoot is Node3D parentNode && probeRoot != container)
                {
                    worldTransform = parentNode.Transform * worldTransform;
                    probeRoot = probeRoot.GetParent();
                }

                Lighting.Engine_LevelBakedLighting.StoreProbeSample(fx, worldTransform.Origin, probes);
            }

            (host ?? container).AddChild(fx);
            ++count;

            // These tallies feed only the summary log.
            FxBank.FxComposition composition = bank.Composition(hash);
            lights += composition.Lights;
            attractors += composition.Attractors;
            splines += composition.Splines;
            orbitals += composition.Orbitals;
            return true;
        }
    }

    /// <summary>
    /// Example: "Prop.Fire.Effect_1.Foo.par" splits to five parts, loses "Prop", then "Foo.par"
    /// (trailing par drops two), then Effect_1 gives suffix "1", yielding "Fire_DummyObject1";
    /// Effect_0 adds no suffix, and fewer than two segments gives empty.
    /// </summary>
    public static string DummyBoneName(string dummyPath)
    {
        if (dummyPath.Length == 0)
        {
            return string.Empty;
        }

        // RemoveEmptyEntries keeps doubled or trailing dots from producing empty segments.
        var parts = new List<string>(dummyPath.Split('.', StringSplitOptions.RemoveEmptyEntries));
        if (parts.Count < 2)
        {
            return string.Empty;
        }

        parts.RemoveAt(0);
        if (parts.Count >= 2 && parts[parts.Count - 1].Equals("par", StringComparison.OrdinalIgnoreCase))
        {
            parts.RemoveRange(parts.Count - 2, 2);
        }

        string suffix = string.Empty;
        if (parts.Count > 0
            && parts[parts.Count - 1].StartsWith("Effect_", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(parts[parts.Count - 1].AsSpan("Effect_".Length), out int effectIndex))
        {
            parts.RemoveAt(parts.Count - 1);
            suffix = effectIndex == 0 ? string.Empty : effectIndex.ToString();
        }

        if (parts.Count > 0)
        {
            return string.Join('_', parts) + "_DummyObject" + suffix;
        }

        return string.Empty;
    }

    /// <summary>
    /// Emitters reachable from a record through its emitter and attacher references,
    /// breadth-first and budget-limited.
    /// </summary>
    public static List<FxAttachment> HuntFxAttachments(uint root, List<GdbView> views)
    {
        var attachments = new List<FxAttachment>();
        var seenAttachments = new HashSet<FxAttachment>();
        // The root is pre-marked visited so references looping back to it are never enqueued.
        var visited = new HashSet<uint> { root };
        // Each node carries the dummy, offset and orientation inherited from the
        // nearest ancestor that named them.
        var queue = new Queue<(uint Hash, int Depth, bool ChildAttacher, string Bone, Vector3 Offset, bool Orient)>();
        queue.Enqueue((root, 0, false, string.Empty, Vector3.Zero, false));
        // At most 512 records are dequeued; anything still queued is dropped.
        int budget = 512;
        while (queue.Count > 0 && budget-- > 0)
        {
            (uint hash, int depth, bool childAttacher, string bone, Vector3 nudge, bool orient) = queue.Dequeue();
            // Only the first view holding the hash is processed; every path through the body ends
            // in break.
            foreach (GdbView view in views)
            {
                if (!view.TryLookup(hash, out int index))
                {
                    continue;
                }

                List<GdbField> fields = view.Fields(index);
                // A non-empty dummy on this record's Parent chain replaces the one inherited from
                // the queue ancestor.
                string ownBone = Inherited(views, hash, DummyObject, GdbFieldType.String) is { Text.Length: > 0 } own
                    ? own.Text : bone;
                Vector3 ownOffset = nudge;
                // The offset field is a reference to a record whose float components
                // ReadOffsetVector assembles.
                if (Inherited(views, hash, OffsetFromDummy, GdbFieldType.Reference) is { Raw: not 0 and not Null } organ)
                {
                    ownOffset = ReadOffsetVector(views, organ.Raw);
                }

                bool ownOrient = orient;
                if (Inherited(views, hash, OrientParticleToAttachmentPoint, GdbFieldType.Bool) is { } baked)
                {
                    ownOrient = baked.AsBool;
                }

                // A textual emitter name is hashed with FxBank.Fnv1Lower; otherwise the raw value
                // is taken as the effect hash.
                if (Inherited(views, hash, ParticleEmitter, GdbFieldType.String) is { Raw: not 0 and not Null } ownerEmitter)
                {
                    uint ownerHash = ownerEmitter.Text.Length > 0
                        ? FxBank.Fnv1Lower(ownerEmitter.Text)
                        : ownerEmitter.Raw;
                    var attachment = new FxAttachment(ownerHash, ownBone, ownOffset, ownOrient);
                    // Identical tuples are kept once; the same effect on another dummy or offset
                    // is a separate attachment.
                    if (ownerHash != 0 && ownerHash != Null && seenAttachments.Add(attachment))
                    {
                        attachments.Add(attachment);
                    }
                }

                // A record at depth 6 may still yield an emitter, but its references are not
                // followed.
                if (depth >= 6)
                {
                    break;
                }

                // Emitter, emitter-component and attacher-component links are followed through the
                // Parent chain; their children get ChildAttacher false.
                foreach (uint childHash in new[] { ParticleEmitter, ParticleEmitterComponent, ParticleAttacherComponent })
                {
                    if (Inherited(views, hash, childHash, GdbFieldType.Reference) is { Raw: not 0 and not Null } link
                        && visited.Add(link.Raw))
                    {
                        queue.Enqueue((link.Raw, depth + 1, false, ownBone, ownOffset, ownOrient));
                    }
                }

                // For the record's own fields, ParticlesToAttach and AttachedParticle references
                // are followed; under those, ChildAttacher is true and every non-empty reference
                // field is followed.
                foreach (GdbField field in fields)
                {
                    if (field.IsReference && field.Raw != 0 && field.Raw != Null
                        && (field.Hash is ParticlesToAttach or AttachedParticle || childAttacher)
                        && visited.Add(field.Raw))
                    {
                        queue.Enqueue((field.Raw, depth + 1, true, ownBone, ownOffset, ownOrient));
                    }
                }
                break;
            }
        }

        return attachments;
    }

    // The first record on the Parent chain that names the field wins.
    // Cycle-guarded and depth-capped.
    public static GdbField? Inherited(List<GdbView> views, uint entry, uint fieldHash, GdbFieldType type)
    {
        // At most 64 hops; the seen set stops Parent cycles, and a record found in no view, or
        // with no Parent reference, ends the climb with null.
        uint record = entry;
        var seen = new HashSet<uint>();
        for (int hop = 0; hop < 64 && record != 0 && record != Null && seen.Add(record); hop++)
        {
            GdbView? owner = null;
            int index = -1;
            foreach (GdbView view in views)
            {
                if (view.TryLookup(record, out index))
                {
                    owner = view;
                    break;
                }
            }

            if (owner == null)
            {
                return null;
            }

            if (owner.TryFindLocal(index, fieldHash, (byte)type, out GdbField strict))
            {
                return strict;
            }

            // A String hit on a Reference read still outranks climbing past this record.
            if (type == GdbFieldType.Reference
                && owner.TryFindLocal(index, fieldHash, (byte)GdbFieldType.String, out GdbField wrongKind))
            {
                return wrongKind;
            }

            if (!owner.TryFindLocal(index, Parent, (byte)GdbFieldType.Reference, out GdbField parent)
                || parent.Raw == 0)
            {
                return null;
            }

            record = parent.Raw;
        }

        return null;
    }

    /// <summary>
    /// The first view holding the record supplies three float fields, taken as X, Y, Z in that
    /// order; a record in no view gives zero.
    /// </summary>
    static Vector3 ReadOffsetVector(List<GdbView> views, uint recordHash)
    {
        foreach (GdbView view in views)
        {
            if (view.TryLookup(recordHash, out int index))
            {
                return new Vector3(
                    OffsetComponent(view, index, 84696391u),
                    OffsetComponent(view, index, 84696389u),
                    OffsetComponent(view, index, 84696390u));
            }
        }

        return Vector3.Zero;
    }

    /// <summary>
    /// A missing field or a NaN or infinite value reads as 0.
    /// </summary>
    static float OffsetComponent(GdbView view, int index, uint hash)
    {
        if (!view.TryFindFieldOwner(index, hash, (byte)GdbFieldType.Float, out GdbField field, out _)
            || !float.IsFinite(field.AsFloat))
        {
            return 0f;
        }

        return field.AsFloat;
    }

    /// <summary>
    /// Multiplied on the right of a basis, it negates the basis's third column.
    /// </summary>
    static readonly Basis SimFromMesh = Basis.FromScale(new Vector3(1, 1, -1));

    /// <summary>
    /// Null results are cached too, so a failed load is not retried until ClearCaches.
    /// </summary>
    static readonly Dictionary<string, Engine_MdlRig?> RigCache = new Dictionary<string, Engine_MdlRig?>();

    static readonly Dictionary<string, Engine_GmdSkeleton?> GmdCache = new Dictionary<string, Engine_GmdSkeleton?>();

    /// <summary>
    /// Model-space transform of a single bone, or false.
    /// </summary>
    public static bool TryDummyTransform(string modelPath, string dummy, out Transform3D bone)
    {
        // bone stays identity whenever false is returned.
        bone = Transform3D.Identity;
        if (dummy.Length == 0)
        {
            return false;
        }

        bool cachedSkeleton;
        Engine_GmdSkeleton? skeleton;
        lock (GmdCache)
        {
            cachedSkeleton = GmdCache.TryGetValue(modelPath, out skeleton);
        }

        // Parsing happens outside the lock, so concurrent misses may parse the same file twice;
        // the later store wins.
        if (!cachedSkeleton)
        {
            skeleton = Engine_GmdSkeleton.TryParse(Engine_BnkMeshLoader.ReadBytes(modelPath + ".gmd"));
            lock (GmdCache)
            {
                GmdCache[modelPath] = skeleton;
            }
        }

        // The mesh rig is consulted only when the GMD skeleton is missing or lacks the dummy.
        if (skeleton != null && skeleton.TryResolve(dummy, out bone))
        {
            return true;
        }

        bool cachedRig;
        Engine_MdlRig? rig;
        lock (RigCache)
        {
            cachedRig = RigCache.TryGetValue(modelPath, out rig);
        }

        if (!cachedRig)
        {
            var mesh = ResourceLoader.Load<Mesh>("game://" + modelPath, cacheMode: ResourceLoader.CacheMode.Reuse);
            rig = Engine_MdlRig.TryFrom(mesh);
            lock (RigCache)
            {
                RigCache[modelPath] = rig;
            }
        }

        if (rig is not Engine_MdlRig hit)
        {
            return false;
        }

        // Exact name first (case-insensitive), then the name DummyBoneName derives from the dummy
        // path.
        int node = Array.FindIndex(hit.Names, n => n.Equals(dummy, StringComparison.OrdinalIgnoreCase));
        if (node < 0)
        {
            string derived = DummyBoneName(dummy);
            if (derived.Length > 0)
            {
                node = Array.FindIndex(hit.Names, n => n.Equals(derived, StringComparison.OrdinalIgnoreCase));
            }
        }

        if (node < 0)
        {
            return false;
        }

        Transform3D acc = Transform3D.Identity;
        // Follows Parents until a negative index, premultiplying each node's rotation, scale and
        // translation, so acc ends as root times each child down to the node.
        for (int i = node; i >= 0; i = hit.Parents[i])
        {
            acc = new Transform3D(new Basis(hit.Rotation(i)).Scaled(hit.Scale(i)), hit.Translation(i)) * acc;
        }

        bone = acc;
        return true;
    }

    public static void InjectBankForTesting(FxBank bank) => _bankOverrideForTesting = bank;

    /// <summary>
    /// Seeds the cache so TryDummyTransform skips reading that path's file.
    /// </summary>
    public static void InjectGmdForTesting(string modelPath, Engine_GmdSkeleton skeleton)
    {
        lock (GmdCache)
        {
            GmdCache[modelPath] = skeleton;
        }
    }

    /// <summary>
    /// Resets the bank override and both model caches; the sustain cache is kept.
    /// </summary>
    public static void ClearCaches()
    {
        _bankOverrideForTesting = null;
        lock (RigCache)
        {
            RigCache.Clear();
        }

        lock (GmdCache)
        {
            GmdCache.Clear();
        }
    }
}
