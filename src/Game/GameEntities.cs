using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Peldelix.Animations;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Fx;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;
using Peldelix.Physics;

namespace Peldelix.Game;

public partial class GameEntities : Node3D
{
    /// <summary>
    /// Each case rereads the whole config but takes only the named key, so one changed setting
    /// never resets the others. An unrecognised name is ignored.
    /// </summary>
    private static void ReloadWalkConfig(string name)
    {
        switch (name)
        {
            case "entity_skip_index":
                SkipIndexEnabled = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _),
                    "entity_skip_index", false);
                break;
            case "motion_arrival_fit":
                Engine_TickTimeline.Configure(Engine_PeldelixConfig.Read(out _));
                break;
            case "entity_still_reconcile_scale":
                StillReconcileScale = ReadStillReconcileScale();
                break;
            case "far_rig_pose_hz":
                FarRigPoseHz = Engine_FarRigPoseRate.Clamp(
                    Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "far_rig_pose_hz", 0f));
                break;
            case "entity_create_budget_ms":
                EntityCreateBudgetMs = ReadEntityCreateBudgetMs();
                break;
            case "far_rig_pose_spread":
                FarRigPoseSpread = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _),
                    "far_rig_pose_spread", true);
                break;
        }
    }

    /// <summary>
    /// The three frame scopes open before any work, so the whole walk is measured. They also close
    /// on the early return below.
    /// </summary>
    public override void _Process(double delta)
    {
        _lastFrameDelta = (float)delta;
        _guestWalkElapsed += delta;
        using var frame = Engine_ClipAnimator.FrameWork.BeginFrame();
        using var frameLatch = Engine_ProcessFrame.Begin();
        using var perfScope = Engine_FramePhases.Measure("entities_process");
        RefreshCollectedKeys(delta);
        ProcessBody(delta);
        // This check runs after the walk, so the walk still runs while the world is inactive. Only
        // the corpses are cleared instead of stepped.
        if (_shuttingDown || (HostBridge.IsInGame && !HostBridge.WorldIsActive()))
        {
            ClearCorpseState();
            return;
        }
        // Corpses are stepped only when there are some, so an empty set never calls for the eye
        // position or ground sampling.
        if (_corpses.Count > 0) _corpses.Step((float)delta, CurrentEyePosition(),
            SampleActiveGround);
    }

    /// <summary>
    /// Returns 0 when section timing is off, so no timestamp is read.
    /// </summary>
    private long SectionClock() => _timeSections ? Stopwatch.GetTimestamp() : 0;

    private void BeginRowTiming()
    {
        Array.Clear(_rowTicks);
        Array.Clear(_rowCounts);
        Array.Clear(_stillRows);
        // -1 means no row is open; CloseRow depends on this.
        _rowOpen = -1;
    }

    /// <summary>
    /// Rows: 0 is rigged with a character rig or no animator, 1 is rigged with any other clip
    /// animator, 2 is unrigged and changed, 3 is unrigged and unchanged. Nothing is counted while
    /// section timing is off.
    /// </summary>
    private void OpenRow(in HostBridge.GuestEntity entity, long from)
    {
        if (!_timeSections) return;
        int row;
        if (_skeletons.ContainsKey(entity.Address))
        {
            row = _clipAnimators.TryGetValue(entity.Address, out var anim)
                && !anim.IsCharacterRig
                ? 1 : 0;
        }
        else
        {
            row = entity.Changed ? 2 : 3;
            if (row == 3)
            {
                // The first matching case wins. Due comes before a missing node, which comes
                // before a zero model hash; the zero-hash case counts only while fewer than 10
                // reports were made.
                int stillRow = Due(entity.Address, _stillTicksThisWalk) ? 0
                    : !_nodes.ContainsKey(entity.Address) ? 1
                    : entity.ModelHash == 0 && _reports < 10 ? 2
                    : 3;
                _stillRows[stillRow]++;
                // A still entity can also open a nested due row, which CloseRow closes first.
                OpenDueRow(stillRow == 0, from);
            }
        }
        _rowOpen = row;
        _rowOpenFrom = from;
        _rowCounts[row]++;
    }

    private void CloseRow()
    {
        // With no row open this is a no-op, so a second close adds nothing.
        if (_rowOpen < 0) return;
        CloseDueRow();
        _rowTicks[_rowOpen] += Stopwatch.GetTimestamp() - _rowOpenFrom;
        _rowOpen = -1;
    }

    private void RecordSections(long prologueTicks, long skipTicks, long clipTicks,
        long drawnTicks, double restMs, double toMs)
    {
        // toMs is a factor per tick. With a factor of 0.0001, 25,000 ticks record as 2.5 ms.
        Engine_FramePhases.Record("ent.prologue", prologueTicks * toMs);
        Engine_FramePhases.Record("ent.skip", skipTicks * toMs);
        Engine_FramePhases.Record("ent.clip", clipTicks * toMs);
        Engine_FramePhases.Record("ent.drawn", drawnTicks * toMs);
        // Clamped so the rest is never recorded as a negative phase.
        Engine_FramePhases.Record("ent.rest", Math.Max(0, restMs));
        // RowPhaseNames must be no longer than _rowTicks, _rowCounts and TimedRowCounts.
        for (int i = 0; i < RowPhaseNames.Length; i++)
        {
            Engine_FramePhases.Record(RowPhaseNames[i], _rowTicks[i] * toMs);
            TimedRowCounts[i] = _rowCounts[i];
        }
        Array.Copy(_stillRows, TimedStillRows, _stillRows.Length);
        RecordDuePhases(toMs);
    }

    private void PublishRowCounts(int entities, int posed, int posedWritten, int pastPrologue)
    {
        LastWalkEntities = entities;
        LastWalkPosed = posed;
        LastWalkPosedWritten = posedWritten;
        LastWalkPastPrologue = pastPrologue;
        LastWalkMovers = _movers.Count;
        LastWalkRigs = _skeletons.Count;
        LastWalkNodes = _nodes.Count;
        LastWalkAttached = _attached.Count;
        OffscreenDeferred = _offscreenDeferredThisWalk;
        LastWalkRigPropsHeld = _rigPropsHeld;
        LastWalkBuildingsHeld = _buildingsHeld;
        LastWalkReparked = _reparked;
        PublishRigPropMiss();
    }

    /// <summary>
    /// The cached driver for `rig`, or a fresh one over its pose proxy when
    /// none is cached or the cached one drives another node. The hero's morph
    /// preview is invalidated on every call for the hero.
    /// </summary>
    private Engine_ClipAnimator ClipAnimatorFor(uint address, Engine_EntitySkeleton rig)
    {
        // A cached animator that drives another node belongs to an earlier build of the entity. It
        // is replaced rather than reused.
        if (!_clipAnimators.TryGetValue(address, out var animator) || !animator.Drives(rig.Node))
        {
            animator = new Engine_ClipAnimator(rig.Node, rig.Node.Name, rig.ModelToGuest);
            _clipAnimators[address] = animator;
        }
        // Rig and Address are reassigned on every call, including for a cached animator, so they
        // track the current rig.
        animator.Rig = rig;
        animator.Address = address;
        if (address == _morphPreviewHero) animator.InvalidateMorph();
        return animator;
    }

    /// <summary>
    /// Attaches locomotion to a clip-driven node once: a child named
    /// "Locomotion" marks a node that already has one.
    /// </summary>
    private void DriveLocomotion(uint address, MeshInstance3D node, Engine_EntitySkeleton rig)
    {
        if (node.GetNodeOrNull<Engine_LocomotionAnimator>("Locomotion") != null) return;
        var locomotion = new Engine_LocomotionAnimator { Name = "Locomotion", EntityAddress = address };
        node.AddChild(locomotion);
        // Unless the source mesh is a prepared entity resource, locomotion is driven with no model
        // hashes.
        uint[] hashes = Engine_BodyVariants.SourceMesh(node) is Engine_EntityResource prepared
            ? prepared.ModelHashes.ToArray() : Array.Empty<uint>();
        locomotion.Drive(rig.Node, rig.Node.Name, hashes);
        _locomotionDriven++;
    }

    private void PlaceAttached()
    {
        foreach (var (child, childNode, stated) in _attached)
        {
            uint parent = _attachments.ParentOf(child);
            var placed = stated;
            var (childModel, childFurniture) = ChildFactsOf(child, childNode);
            // Furniture is never composed onto its parent here. It keeps its stated pose, as does
            // any child whose parent has no node or rig, or whose placement is declined.
            bool onStated =
                !childFurniture &&
                _nodes.TryGetValue(parent, out var parentNode) &&
                _skeletons.TryGetValue(parent, out var rig) &&
                PlaceOnParent(child, stated, parent, parentNode, rig,
                    childFurniture, childModel, out placed);
            // This counts children left at their stated pose, furniture included.
            if (!onStated) AttachedOnStated++;
            bool principal = IsPrincipal(parent);
            bool followerSynced = Engine_ShadowProxy.MarkFollower(childNode, true, principal);
            // The child follows its parent's side of the exterior seam; an
            // interior bit is dropped.
            if (_entityLayers.TryGetValue(parent, out uint parentLayer))
            {
                bool parentExterior = (parentLayer & 8192u) != 0;
                bool childExterior = (childNode.Layers & 8192u) != 0;
                bool childInterior = (childNode.Layers & 512u) != 0;
                // Relayering is skipped under classic materials and in interior lighting frames.
                if ((parentExterior != childExterior || childInterior)
                    && !Engine_ClassicMaterial.Active
                    && !Engine_LightingFrame.CurrentInterior)
                {
                    // Worked cases with a parent on the exterior side. Child 8192|512|4 becomes
                    // 8192|4 because only the interior bit goes. Child 1|65536|4 becomes
                    // 4|8192|1024. The reverse move clears 8192 and 1024 and sets 1 and 65536.
                    uint others = childNode.Layers & ~512u;
                    uint relayered = parentExterior == childExterior
                        ? others
                        : parentExterior
                            ? ((others & ~(65536u | 1u)) | 8192u | 1024u)
                            : ((others & ~(8192u | 1024u)) | 1u | 65536u);
                    _entityLayers[child] = relayered;
                    childNode.Layers = relayered;
                    followerSynced = true;
                }
            }
            if (followerSynced) Engine_ShadowProxy.Sync(childNode);
            if (_skeletons.TryGetValue(child, out var childRig))
                Engine_ShadowSkeletons.SetEveryFrame(childRig.Node, principal);
            Engine_ShadowSkeletons.SetFollowerEveryFrame(childNode, principal);
            // Followers are registered again on every pass. The child's own timeline is dropped,
            // so StatedOf takes its pose from _attachedStated.
            _followers[child] = childNode;
            _attachedStated[child] = stated;
            Place(child, childNode, placed);
            _bodies.Remove(child);
        }
        // A follower whose node is gone or whose parent was detached leaves
        // the follower set.
        foreach (var (child, node) in _followers)
        {
            if (!GodotObject.IsInstanceValid(node)) _unfollowed.Add(child);
            else if (_attachments.ParentOf(child) == 0)
            {
                _unfollowed.Add(child);
                if (Engine_ShadowProxy.MarkFollower(node, false, false))
                    Engine_ShadowProxy.Sync(node);
            }
        }
        // Every per-child cache is cleared here. _justDetached records the child, and its
        // skip-index entry is invalidated.
        foreach (uint child in _unfollowed)
        {
            _followers.Remove(child);
            _attachedStated.Remove(child);
            _childFacts.Remove(child);
            _written.Remove(child);
            _justDetached.Add(child);
            _skipIndex.Invalidate(child);
        }
        _unfollowed.Clear();
    }

    /// <summary>
    /// Composes <paramref name="childStated"/> through the child's parent
    /// node. Reports false, leaving <paramref name="placed"/> at the stated
    /// pose, when the child has no parent or the parent has no live node.
    /// </summary>
    public bool TryPlaceAttachedEntity(uint child, Transform3D childStated,
        out Transform3D placed)
    {
        // Set before any return so a false result still yields the stated pose.
        placed = childStated;
        if (child == 0) return false;
        uint parent = _attachments.ParentOf(child);
        if (parent == 0 || !_nodes.TryGetValue(parent, out var parentNode)
            || !GodotObject.IsInstanceValid(parentNode)) return false;
        // rig stays null for an unrigged parent and is passed on as null.
        _skeletons.TryGetValue(parent, out var rig);
        return _attachments.TryPlace(child, childStated,
            StatedOf(parent, parentNode.Transform), parentNode.Transform, rig,
            PartPaths(parentNode), out placed);
    }

    /// <summary>
    /// An entity node's current stated and drawn poses. Returns false with
    /// both identity when the address has no live node.
    /// </summary>
    public bool TryGetStatedAndDrawnTransform(uint address, out Transform3D stated, out Transform3D drawn)
    {
        if (address != 0
            && _nodes.TryGetValue(address, out var node)
            && GodotObject.IsInstanceValid(node))
        {
            // Prefers the last pose this code wrote over the node's own transform.
            drawn = _written.TryGetValue(address, out var written) ? written.Item2 : node.Transform;
            stated = StatedOf(address, drawn);
            return true;
        }

        stated = Transform3D.Identity;
        drawn = Transform3D.Identity;
        return false;
    }

    /// <summary>
    /// The stated effect pose mapped from the attach target's stated space
    /// into its drawn space. An unusable stated transform, or a non-finite
    /// result, leaves the effect pose unmapped.
    /// </summary>
    public static Transform3D MapAttachedTargetTransform(Transform3D targetStated,
        Transform3D targetDrawn, Transform3D effectStated)
    {
        // A near-singular basis cannot be inverted usefully. A uniform scale of 0.01 gives a
        // determinant of 1e-6, which is already rejected.
        float det = targetStated.Basis.Determinant();
        if (!float.IsFinite(det) || Mathf.Abs(det) <= 1e-6f) return effectStated;
        // The effect's offset from the target's stated pose is reapplied to its drawn pose. With
        // identity bases, a target stated at x=10 and drawn at x=12 moves an effect stated at x=11
        // to x=13.
        Transform3D mapped = targetDrawn * (targetStated.AffineInverse() * effectStated);
        return mapped.Origin.IsFinite() ? mapped : effectStated;
    }

    /// <summary>
    /// An attached effect's placement: through the owning entity's parent
    /// first, else mapped through the attach target's stated and drawn poses
    /// (see <see cref="MapAttachedTargetTransform"/>).
    /// </summary>
    public bool TryPlaceAttachedEffect(uint owner, uint attachedTarget,
        Transform3D effectStated, out Transform3D placed)
    {
        if (owner != 0 && TryPlaceAttachedEntity(owner, effectStated, out placed))
            return true;
        // Reports true whenever the target has a live node, even if the mapping fell back to the
        // stated pose.
        if (attachedTarget != 0
            && TryGetStatedAndDrawnTransform(attachedTarget, out var targetStated,
                out var targetDrawn))
        {
            placed = MapAttachedTargetTransform(targetStated, targetDrawn, effectStated);
            return true;
        }
        placed = effectStated;
        return false;
    }

    /// <summary>
    /// A guest point on an entity, mapped from the entity's stated pose to its drawn one (see
    /// <see cref="MapAttachedTargetTransform"/>); the plain converted point when it has no live node.
    /// </summary>
    public Vector3 WorldAnchorFor(uint address, Vector3 guest)
    {
        Vector3 anchor = GameWorld.GuestToGodot(guest);
        return TryGetStatedAndDrawnTransform(address, out var stated, out var drawn)
            ? MapAttachedTargetTransform(stated, drawn, new Transform3D(Basis.Identity, anchor)).Origin
            : anchor;
    }

    /// <summary>
    /// The attached child's model path and whether it is furniture, memoized
    /// per child and re-resolved when its node, its mesh or the prop index
    /// version changes.
    /// </summary>
    private (string, bool) ChildFactsOf(uint child, MeshInstance3D node)
    {
        var mesh = node.Mesh;
        int version = Engine_PropModelIndex.Version;
        // A cache hit needs the same node, the same mesh and the same index version. A change to
        // any one resolves the facts again.
        if (_childFacts.TryGetValue(child, out var facts) && facts.Node == node
            && facts.Shown == mesh && facts.IndexVersion == version)
            return (facts.Model, facts.Furniture);
        string model = ChildModelPathOf(node);
        bool furniture = IsFurnitureEntity(node);
        _childFacts[child] = new ChildFacts(node, mesh, version, model, furniture);
        return (model, furniture);
    }

    /// <summary>
    /// Composes the child's stated pose onto its parent's drawn transform,
    /// or declines.
    /// </summary>
    private bool PlaceOnParent(uint child, Transform3D stated, uint parent,
        MeshInstance3D parentNode, Engine_EntitySkeleton rig, bool isFurniture,
        string childModel, out Transform3D placed)
    {
        var parentDrawn = parentNode.Transform;
        var parentStated = StatedOf(parent, parentDrawn);
        return _attachments.TryPlace(child, stated, parentStated, parentDrawn,
            rig, PartPaths(parentNode), out placed, isFurniture, childModel);
    }

    /// <summary>
    /// The last stated pose recorded for the entity, else the newest pose of
    /// its timeline, else the drawn pose.
    /// </summary>
    private Transform3D StatedOf(uint address, Transform3D drawn)
    {
        if (_attachedStated.TryGetValue(address, out var stated)) return stated;
        return _bodies.TryGetValue(address, out var timeline) ? timeline.Newest : drawn;
    }

    /// <summary>
    /// The surface-part model paths of a prepared entity mesh, falling back
    /// to the model its model hash resolves to, or empty when it has none.
    /// </summary>
    private static string[] PartPaths(MeshInstance3D node)
    {
        var mesh = Engine_BodyVariants.SourceMesh(node);
        if (mesh != null)
        {
            // The mesh cache also stores empty results, so a mesh with no parts is not scanned
            // again.
            if (!_partPathsByMesh.TryGetValue(mesh, out var parts))
            {
                parts = PartPathsOf(mesh);
                _partPathsByMesh.AddOrUpdate(mesh, parts);
            }
            if (parts.Length != 0) return parts;
        }
        if (node.HasMeta(MetaEntityModel))
        {
            uint hash = (uint)node.GetMeta(MetaEntityModel).AsInt64();
            if (hash != 0)
            {
                // Only the hash cache is taken under a lock.
                lock (_partPathsByModelHash)
                {
                    if (_partPathsByModelHash.TryGetValue(hash, out var cached)) return cached;
                }
                string path = Engine_PropModelIndex.Resolve(hash);
                var parts = string.IsNullOrEmpty(path) ? Array.Empty<string>() : [path];
                // An unresolved hash is not cached, so a later resolve can still supply its path.
                if (parts.Length != 0)
                    lock (_partPathsByModelHash) _partPathsByModelHash[hash] = parts;
                return parts;
            }
        }
        return Array.Empty<string>();
    }

    private static string[] PartPathsOf(Mesh mesh)
    {
        return Engine_MdlComposite.ModelPathsOf(mesh);
    }

    /// <summary>
    /// The entity's own prop model path as resolved from its model hash,
    /// falling back to its first part path, then its mesh's resource path or
    /// name.
    /// </summary>
    private static string ChildModelPathOf(MeshInstance3D node)
    {
        if (node.HasMeta(MetaEntityModel))
        {
            var resolved = Engine_PropModelIndex.Resolve((uint)node.GetMeta(MetaEntityModel).AsInt64());
            if (!string.IsNullOrEmpty(resolved)) return resolved;
        }
        // Returns null when neither the hash, the parts nor the mesh names give a path.
        string[] parts = PartPaths(node);
        if (parts.Length != 0 && !string.IsNullOrEmpty(parts[0])) return parts[0];
        if (node.Mesh != null)
        {
            if (!string.IsNullOrEmpty(node.Mesh.ResourcePath)) return node.Mesh.ResourcePath;
            if (!string.IsNullOrEmpty(node.Mesh.ResourceName)) return node.Mesh.ResourceName;
        }
        return null;
    }

    /// <summary>
    /// True for entities held by their parent: those whose record hash marks
    /// them as held, and those whose model path is a furniture model.
    /// </summary>
    private static bool IsFurnitureEntity(MeshInstance3D node)
    {
        if (node.HasMeta(MetaEntityRecord)
            && (uint)node.GetMeta(MetaEntityRecord).AsInt64() == 3684789194u)
            return true;
        string path = ChildModelPathOf(node);
        return path != null && IsFurnitureModelPath(path);
    }

    public static bool IsFurnitureModelPath(string path)
        => Engine_EntityAttachments.IsFurnitureModelPath(path);

    /// <summary>
    /// The entity's displaced surfaces collected into a parts mesh: adopted
    /// as displacement parts outside classic materials, otherwise drawn as a
    /// second node over the same skeleton.
    /// </summary>
    private void AttachDisplacementParts(uint address, MeshInstance3D node, Mesh mesh)
    {
        bool classic = Engine_ClassicMaterial.Active;
        // This needs an ArrayMesh with a skin, a skeleton node that resolves, and both part metas.
        // Without any of them, nothing is attached.
        if (mesh is not ArrayMesh prepared || node.Skin == null
            || node.GetNodeOrNull(node.Skeleton) is not Node skeleton
            || !prepared.HasMeta(Engine_MdlComposite.SurfacePartsMetaName)
            || !prepared.HasMeta(Engine_MdlComposite.PartHashesMetaName))
            return;
        uint[] displaced = HostBridge.GetEntityDisplacementParts(address);
        if (displaced.Length == 0) return;
        var surfaceParts = prepared.GetMeta(Engine_MdlComposite.SurfacePartsMetaName).AsInt32Array();
        uint[] partHashes = Array.ConvertAll(
            prepared.GetMeta(Engine_MdlComposite.PartHashesMetaName).AsInt64Array(), v => (uint)v);
        var parts = new ArrayMesh();
        System.UInt128 surfaces = System.UInt128.Zero;
        // The surface index doubles as its bit in the mask. The loop also stops at
        // MaxCreationsPerFrame and at the end of the surface-part list.
        for (int surface = 0;
            surface < prepared.GetSurfaceCount()
            && surface < MaxCreationsPerFrame
            && surface < surfaceParts.Length; surface++)
        {
            int part = surfaceParts[surface];
            if (part < 0 || part >= partHashes.Length
                || Array.IndexOf(displaced, partHashes[part]) < 0)
                continue;
            surfaces |= System.UInt128.One << surface;
            var surfaceArrays = Engine_MdlSurfaceArrays.Of(prepared, surface, nameof(AttachDisplacementParts));
            // Vertex colors are dropped from the copy outside classic materials.
            if (!classic) surfaceArrays[(int)Mesh.ArrayType.Color] = default;
            int partSurface = Engine_MdlSurfaceArrays.Add(parts, Mesh.PrimitiveType.Triangles,
                surfaceArrays, null);
            parts.SurfaceSetMaterial(partSurface, classic
                ? Engine_ClassicDisplacement.MeshMaterial(prepared.SurfaceGetMaterial(surface))
                : Engine_DisplacementMeshes.PartMaterial(prepared.SurfaceGetMaterial(surface)));
        }
        // When no surface matches, nothing is attached and the new mesh is discarded.
        if (surfaces == System.UInt128.Zero) return;
        if (!classic)
        {
            Engine_DisplacementMeshes.AdoptParts(node, parts);
            Engine_HiddenClusters.SetDisplacedSurfaces(node, surfaces);
            return;
        }
        var overlay = new MeshInstance3D
        {
            Name = "DisplacementParts", Mesh = parts, Skin = node.Skin,
            Layers = 67108864u,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        node.AddChild(overlay);
        // The path is taken after AddChild, once overlay and skeleton share a tree. The overlay
        // reuses the node's skin and casts no shadow.
        overlay.Skeleton = overlay.GetPathTo(skeleton);
        Engine_ClassicDisplacement.Track(overlay);
        Engine_HiddenClusters.SetDisplacedSurfaces(node, surfaces);
    }

    private bool TryRig(uint address, MeshInstance3D node, Mesh mesh, bool syncProxy = true)
    {
        var rig = Engine_EntitySkeleton.TryBuild(address, Engine_MdlRig.TryFrom(mesh));
        if (rig == null) return false;
        node.AddChild(rig.Node);
        // The path is set after AddChild, because GetPathTo needs the rig node in the same tree.
        node.Skeleton = node.GetPathTo(rig.Node);
        node.Skin = rig.Skin;
        AndroidCharacterLevers.Rigged(node);
        _skeletons[address] = rig;
        // Once rigged, its displaced surfaces get their parts over the same skeleton.
        AttachDisplacementParts(address, node, mesh);
        // A rigged entity must refresh its cluster cut.
        _skipIndex.Invalidate(address);
        if (syncProxy)
            Engine_ShadowProxy.Sync(node);
        // Only the first 8 rigs are reported.
        if (_alignReports < 8)
        {
            _alignReports++;
            GD.Print($"[rig] '{(mesh as ArrayMesh)?.ResourceName}' " +
                     $"model={rig.BoneCount} guest={rig.GuestBoneCount} " +
                     $"mapped={rig.Mapped} " +
                     $"({rig.BoneCount - rig.Mapped} model bones unposed, " +
                     $"{rig.GuestOnly} guest bones unused)" +
                     (rig.Mapped == 0 ? " — no name matches the guest skeleton; the guest's own map leaves it at rest too" : ""));
        }
        _dirtyPlaceHides = true;
        return true;
    }

    private void RetryRigs()
    {
        // Retries run only on ticks divisible by 30, for example 30, 60 and 90.
        if (_awaitingRig.Count == 0 || _ticks % 30 != 0) return;
        _rigged.Clear();
        foreach (uint address in _awaitingRig)
        {
            // An entity whose node or source mesh is gone is dropped from the wait list too, not
            // only one that rigged.
            if (!_nodes.TryGetValue(address, out var node) || !GodotObject.IsInstanceValid(node))
            {
                _rigged.Add(address);
                continue;
            }
            var mesh = Engine_BodyVariants.SourceMesh(node);
            if (mesh == null)
            {
                _rigged.Add(address);
                continue;
            }
            // A failed rig leaves the entity waiting for the next retry.
            if (TryRig(address, node, mesh))
            {
                // Clears the node's visibility-range end, which Godot treats as no end.
                node.VisibilityRangeEnd = 0f;
                Engine_PropDrawRange.Apply(node, null);
                Engine_ShadowReach.Release(node);
                Engine_ShadowProxy.Sync(node);
                _lastModelHash.TryGetValue(address, out uint rigHash);
                _nodeUid.TryGetValue(address, out ulong rigUid);
                TryStartPendingCrumble(address, node, mesh, GlobalTransform, rigHash, rigUid);
                _rigged.Add(address);
            }
        }
        // Removals are collected first because _awaitingRig cannot change while it is enumerated.
        foreach (uint address in _rigged)
        {
            _awaitingRig.Remove(address);
            _unrigged.Remove(address);
        }
    }

    /// <summary>
    /// A non-principal entity's guest-declared draw range stamped onto the
    /// node, registering it as a classic caster while classic materials are
    /// active.
    /// </summary>
    private bool StateDrawRange(uint address, GeometryInstance3D node)
    {
        // Returns false for the principal entity, when the guest gives no range, and when no
        // ladder results.
        if (IsPrincipal(address) || !HostBridge.GetEntityDrawRange(address, out float stamped, out float casterEnd)
            || Engine_PropDrawRange.EntityRange(stamped, casterEnd) is not float[] ladder)
            return false;
        _drawRanges[address] = ladder;
        Engine_PropDrawRange.StampEntity(node, ladder);
        if (Engine_ClassicMaterial.Active)
        {
            Engine_ClassicCasters.Mark(node, CastingOf(address, node), Engine_PropDrawRange.Reach(ladder));
            Engine_ClassicCasters.Register(node, true);
        }
        return true;
    }

    /// <summary>
    /// The entity's casting flags from its caster-flags stamp, or the default
    /// when it has none. Skinned meshes lose the skin casting bit.
    /// </summary>
    private static byte CastingOf(uint address, GeometryInstance3D node)
    {
        if (HostBridge.GetEntityCasterFlags(address) is not uint flags)
            return 3;
        byte casting = Engine_ClassicShadows.CastingOf(flags);
        // Clears the 4 bit only. A casting value of 7 becomes 3.
        if (node is MeshInstance3D instance && instance.Skin != null) casting &= 0xFB;
        return casting;
    }

    /// <summary>
    /// The reach of the entity's stamped draw range, or +infinity while it
    /// carries none.
    /// </summary>
    private float DrawnReach(uint address)
    {
        return _drawRanges.TryGetValue(address, out float[] ladder)
            ? Engine_PropDrawRange.Reach(ladder)
            : float.PositiveInfinity;
    }

    /// <summary>
    /// True once the entities have walked with the world active, no mesh
    /// build or node creation is pending and the first reconcile has run.
    /// </summary>
    public bool ReadyForRelease => _ticks > 1 && (!HostBridge.IsInGame
                                                   || _walkedWhileWorldActive)
                                 && _awaitingBuild == 0
                                 && _awaitingCreate == 0
                                 && _reconciledOnce;

    /// <summary>
    /// True after two walks past the load screen with at least one entity.
    /// </summary>
    public bool HasInitialWalk => _postLoadScreenWalks >= 2 && _lastEntities.Count > 0;

    public string DescribeHero()
    {
        uint address = HostBridge.HeroEntityAddress();
        if (address == 0) return "hero: the guest names none";
        return _nodes.TryGetValue(address, out var node) && GodotObject.IsInstanceValid(node)
            ? $"hero {address:X8}: node built, {(node.IsVisibleInTree() ? "visible" : "HIDDEN")}"
            : $"hero {address:X8}: NO NODE yet";
    }

    /// <summary>
    /// The checks follow ReadyForRelease's order and name the first unmet one. Keep the two in
    /// step.
    /// </summary>
    public string ReleaseWait => _ticks <= 1
        ? "the first entity pass"
        : HostBridge.IsInGame && !_walkedWhileWorldActive
            ? "guest world activation walk"
            : _awaitingBuild > 0
                ? $"{_awaitingBuild} entity mesh build(s) ({_awaitingStub} stub(s) not counted)"
                : _awaitingCreate > 0
                    ? $"{_awaitingCreate} entity node(s) not yet created"
                    : _reconciledOnce ? "nothing" : "the first twin reconcile";

    private bool Due(uint address, int period)
    {
        // A watched entity is due every frame.
        return (_watched.Count != 0 && _watched.Contains(address))
            || (uint)(_ticks + (int)(address * 2654435761u >> DueHashShift)) % (uint)period == 0u;
    }

    /// <summary>
    /// Keeps these two addresses reconciled every frame.
    /// </summary>
    public void Watch(uint first, uint second)
    {
        // Each call replaces the previous pair. Zero addresses are skipped, so Watch(0, 0) stops
        // watching.
        _watched.Clear();
        if (first != 0) _watched.Add(first);
        if (second != 0) _watched.Add(second);
    }

    /// <summary>
    /// Collects the drawn keys and the world position of each one whose
    /// node is live and in the tree.
    /// </summary>
    private void FillDrawnPlaces()
    {
        _skipIndex.AddDrawn(_drawnRecords, _drawnKeys);
        _drawnPlaces.Clear();
        foreach (var (address, key) in _drawnKeys)
        {
            // Nodes that are dead or outside the tree are skipped, because GlobalTransform needs
            // the tree.
            if (_nodes.TryGetValue(address, out var node)
                && GodotObject.IsInstanceValid(node) && node.IsInsideTree())
                _drawnPlaces.Add((key, node.GlobalTransform.Origin));
        }
    }

    public int AdoptedEntities => _adoptions.Count;

    /// <summary>
    /// The mesh's bone with the highest total skin weight over all surfaces,
    /// cached per mesh. Zero when the mesh carries no skinning.
    /// </summary>
    private int DominantBone(Mesh mesh)
    {
        // A zero result is cached as well, so a mesh without skinning is scanned only once.
        if (_dominantBones.TryGetValue(mesh, out int cached)) return cached;
        int dominant = 0;
        if (mesh is ArrayMesh array && array.GetSurfaceCount() > 0)
        {
            var totals = new Dictionary<int, float>();
            for (int surface = 0; surface < array.GetSurfaceCount(); surface++)
            {
                var arrays = Engine_MdlSurfaceArrays.Of(array, surface, nameof(DominantBone));
                var bones = arrays[(int)Mesh.ArrayType.Bones];
                var weights = arrays[(int)Mesh.ArrayType.Weights];
                if (bones.VariantType == Variant.Type.Nil || weights.VariantType == Variant.Type.Nil) continue;
                int[] boneArray = bones.AsInt32Array();
                float[] weightArray = weights.AsFloat32Array();
                // Bones and weights are paired only up to the shorter array.
                for (int i = 0; i < boneArray.Length && i < weightArray.Length; i++)
                {
                    totals.TryGetValue(boneArray[i], out float sum);
                    totals[boneArray[i]] = sum + weightArray[i];
                }
            }
            // Starting below zero lets a bone whose total is 0 still win. Ties keep the first bone
            // seen. With weights 0.6 and 0.5 on bone 2 against 0.9 on bone 5, bone 2 wins at 1.1.
            float best = -1f;
            foreach (var (bone, sum) in totals)
            {
                if (sum > best)
                {
                    best = sum;
                    dominant = bone;
                }
            }
        }
        _dominantBones[mesh] = dominant;
        return dominant;
    }
}
