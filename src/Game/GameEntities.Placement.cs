using System.Diagnostics;

namespace Peldelix.Game;

using System.Runtime.InteropServices;
using Godot;
using Peldelix.Animations;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;

/// <summary>
/// Mirrors the reconstructed game's entities into scene nodes: their placement,
/// animation, light zones and the shapes they cast into volumetric light.
/// </summary>
public partial class GameEntities : Node3D
{
    /// <summary>
    /// Tallies position jumps and how a moving model's facing compares with its
    /// travel direction, printing the first few pairs.
    /// </summary>
    private void SampleFacing(uint address, MeshInstance3D node, Quaternion rotation)
    {
        // The first sample of an address only records its position. No jump or facing is tallied.
        Vector3 position = node.Transform.Origin;
        if (!_lastPosition.TryGetValue(address, out Vector3 previous))
        {
            _lastPosition[address] = position;
            return;
        }

        _lastPosition[address] = position;
        float jump = (position - previous).Length();
        // A move of more than 2 units between samples counts as a jump.
        if (jump > 2f)
        {
            _positionJumps++;
            if (jump > _worstJump) _worstJump = jump;
        }

        _positionSamples++;
        Vector3 step = position - previous;
        step.Y = 0f;
        // Horizontal steps under 0.015 are skipped so jitter gives no travel direction.
        if (step.Length() < 0.015f) return;
        // Godot models face -Z, so this is the model's forward in parent space.
        Vector3 heading = node.Transform.Basis * new Vector3(0f, 0f, -1f);
        Vector3 facingFlat = heading;
        facingFlat.Y = 0f;
        if (facingFlat.Length() < 0.0001f) return;
        // A signed angle from travel to facing about +Y, in degrees within ±180.
        float diffDegrees = Mathf.RadToDeg(step.Normalized().SignedAngleTo(facingFlat.Normalized(), Vector3.Up));

        _facingSamples++;
        _facingSum += diffDegrees;
        // 90° buckets, quadrant 0 being a travel direction the model already faces.
        int bucket = (int)Mathf.Round(Mathf.PosMod(diffDegrees, 360f) / 90f) % 4;
        _facingBuckets[bucket]++;

        // Models without a named source mesh are tallied apart from named ones.
        bool composite = Engine_BodyVariants.SourceMesh(node) is not ArrayMesh am || am.ResourceName.Length == 0;
        (composite ? _facingBucketsComposite : _facingBucketsNamed)[bucket]++;

        // Only the first 14 pairs print. The tallies above keep counting.
        if (_facingPairs >= 14) return;
        _facingPairs++;
        float travel = Mathf.RadToDeg(Vector3.Forward.SignedAngleTo(step.Normalized(), Vector3.Up));
        float facing = Mathf.RadToDeg(Vector3.Forward.SignedAngleTo(facingFlat.Normalized(), Vector3.Up));
        // Printed beside q to show when the rotation is not unit length.
        float qMagnitude = Mathf.Sqrt(
            rotation.X * rotation.X + rotation.Y * rotation.Y +
            rotation.Z * rotation.Z + rotation.W * rotation.W);
        GD.Print($"    [facing] 0x{address:X8} travel={travel,7:0.#}°  " +
                 $"facing={facing,7:0.#}°  diff={diffDegrees,7:0.#}°  " +
                 $"q=({rotation.X:0.###},{rotation.Y:0.###},{rotation.Z:0.###},{rotation.W:0.###}) " +
                 $"|q|={qMagnitude:0.###}  " +
                 $"fwd=({heading.X:0.##},{heading.Y:0.##},{heading.Z:0.##})  " +
                 $"{(composite ? "composite" : "single")}");
    }

    /// <summary>
    /// Places one displayed transform and remembers what is now on the node, so the
    /// walk stops writing it until a new one is drawn.
    /// </summary>
    /// <returns>Whether the transform was written.</returns>
    private bool Place(uint address, MeshInstance3D node, Transform3D drawn)
    {
        // The node is compared by reference, so a new node at an old address is always written
        // even when the transform matches.
        if (_written.TryGetValue(address, out var placed) &&
            ReferenceEquals(placed.Node, node) &&
            placed.Drawn.IsEqualApprox(drawn))
        {
            return false;
        }
        Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.EntityTransform);
        node.Transform = drawn;
        // Recorded before the shadow notice. Casters and the view test read this drawn transform,
        // not the node.
        _written[address] = (node, drawn);
        Engine_ShadowSkeletons.Placed(node);
        return true;
    }

    /// <summary>
    /// The principal hero's position, or null before the entities are placed.
    /// </summary>
    public static Vector3? HeroPosition { get; private set; }

    /// <summary>
    /// The second player's position, or null when there is none.
    /// </summary>
    public static Vector3? PlayerTwoPosition { get; private set; }

    // The second view's active level zone.
    public static uint SecondViewZone { get; private set; }

    /// <summary>
    /// Where the guest hero is, when one is recorded.
    /// </summary>
    public static Vector3? HeroGuestPosition { get; private set; }
    public static Quaternion? HeroGuestRotation { get; private set; }

    /// <summary>
    /// Copies the dynamic principals and dynamic proxies near one eye into
    /// short render-only volume casters. Returns the count written.
    /// </summary>
    public static int SnapshotVolumetricCasters(
        Vector3 eye, float maxDistance, Span<Engine_VolumetricLightShafts.VolumetricCapsule> dst)
    {
        // Guarantees at least one slot before dst[0] is written below.
        if (dst.IsEmpty || maxDistance <= 0f) return 0;
        GameEntities? self = Current;
        // Without a live, visible instance only the hero's position can answer.
        if (self is null || !GodotObject.IsInstanceValid(self) || !self.Visible)
        {
            if (HeroPosition is { } fallback &&
                fallback.DistanceSquaredTo(eye) <= maxDistance * maxDistance)
            {
                // Fallback body: radius 0.28 at 0.3 above the feet, tapering to 0.14 at 1.65.
                dst[0] = new Engine_VolumetricLightShafts.VolumetricCapsule(
                    fallback + new Vector3(0f, 0.3f, 0f), 0.28f,
                    fallback + new Vector3(0f, 1.65f, 0f), 0.14f);
                return 1;
            }
            return 0;
        }
        return self.SnapshotVolumetricCastersCore(eye, maxDistance, dst);
    }

    private int SnapshotVolumetricCastersCore(
        Vector3 eye, float maxDistance, Span<Engine_VolumetricLightShafts.VolumetricCapsule> dst)
    {
        // Outside the tree the node's own transform stands in for its global one.
        Transform3D levelsToWorld = IsInsideTree() ? GlobalTransform : Transform;
        float maxDistSq = maxDistance * maxDistance;
        int n = 0;

        // Pass 0 takes the principals and the large proxy, pass 1 everything else,
        // so the priority casters win the budget.
        for (int pass = 0; pass < 2 && n < dst.Length; pass++)
        {
            for (int i = 0; i < _dynamicCasterAddresses.Count && n < dst.Length; i++)
            {
                uint address = _dynamicCasterAddresses[i];
                // Address 0 is excluded, so an unset principal slot holding 0 never matches.
                bool principal = address != 0 &&
                                 (address == _principals.Hero ||
                                  address == _principals.GuestHero ||
                                  address == _principals.SyncedProxy);
                bool largeProxy = address != 0 && address == _principals.GuestProxy;
                bool priorityRole = principal || largeProxy;
                // Pass 0 keeps only priority roles and pass 1 only the rest. An entity never
                // placed has no drawn transform and casts nothing.
                if ((pass == 0) != priorityRole ||
                    !_written.TryGetValue(address, out var entry))
                {
                    continue;
                }

                // Drawn transforms are in this node's space. levelsToWorld carries them into the
                // eye's world space.
                Transform3D worldTransform = levelsToWorld * entry.Drawn;
                Vector3 origin = worldTransform.Origin;
                if (!origin.IsFinite() || origin.DistanceSquaredTo(eye) > maxDistSq)
                {
                    continue;
                }

                // The entity's local bounds, cached per node and per mesh, taken at
                // the drawn transform's scale.
                Vector3 localScale = entry.Drawn.Basis.Scale.Abs();
                (MeshInstance3D node, Aabb localBounds) cachedShape;
                Aabb shapeLocal;
                // The cache is keyed by address but checked against the node, so a replaced node
                // at the same address has its bounds taken again.
                if (_entityAabbCache.TryGetValue(address, out cachedShape) &&
                    ReferenceEquals(cachedShape.node, entry.Node))
                {
                    shapeLocal = cachedShape.localBounds;
                }
                else
                {
                    shapeLocal = new Aabb(new Vector3(-0.3f, 0f, -0.3f), new Vector3(0.6f, 1.8f, 0.6f));
                    Mesh? mesh = GodotObject.IsInstanceValid(entry.Node) ? entry.Node.Mesh : null;
                    if (mesh is not null)
                    {
                        // Keyed by mesh instance, so a mesh shared by many entities is measured
                        // once.
                        ulong meshId = mesh.GetInstanceId();
                        if (!_meshAabbCache.TryGetValue(meshId, out shapeLocal))
                        {
                            shapeLocal = mesh.GetAabb();
                            // An empty or non-finite bound falls back to the default
                            // box, cached either way.
                            if (!shapeLocal.Position.IsFinite() || !shapeLocal.Size.IsFinite() ||
                                shapeLocal.Size.LengthSquared() < 0.0001f)
                            {
                                shapeLocal = new Aabb(new Vector3(-0.3f, 0f, -0.3f), new Vector3(0.6f, 1.8f, 0.6f));
                            }
                            _meshAabbCache[meshId] = shapeLocal;
                        }
                    }
                    _entityAabbCache[address] = (entry.Node, shapeLocal);
                }
                Vector3 size = (shapeLocal.Size * localScale).Abs();
                // The cap height is the top of the bounds at the drawn scale, clamped to at most
                // 5.5.
                float capHeight = Math.Clamp(
                    shapeLocal.End.Y * localScale.Y, BoneSkinMargin, 5.5f);
                Vector3 up = worldTransform.Basis.Y.Normalized();
                Vector3 right = worldTransform.Basis.X.Normalized();

                Vector3 forward = worldTransform.Basis.Z.Normalized();
                if (principal)
                {
                    // With the default box at scale 1 and a cap height of 1.8: the radius is 0.6 ×
                    // 0.28 = 0.168, clamped up to 0.22. The core runs from 0.648 up to 1.66, with
                    // a top radius of about 0.106.
                    float coreRadius = Math.Clamp(MathF.Min(size.X, size.Z) * 0.28f, 0.22f, 0.38f);
                    dst[n++] = new Engine_VolumetricLightShafts.VolumetricCapsule(
                        origin + up * (capHeight * 0.36f),
                        coreRadius,
                        origin + up * MathF.Max(capHeight - 0.14f, 0.75f),
                        coreRadius * 0.48f);

                    // Two side capsules beside the core, when there is room for both.
                    if (n + 1 < dst.Length)
                    {
                        float armRadius = coreRadius * 0.58f;
                        // Example with a core radius of 0.22: the arms sit 0.092 to either side
                        // with radius 0.128.
                        Vector3 sideArm = right * (coreRadius * 0.42f);
                        dst[n++] = new Engine_VolumetricLightShafts.VolumetricCapsule(
                            origin + sideArm + up * 0.12f, armRadius,
                            origin + sideArm + up * (capHeight * 0.48f), armRadius * 0.5f);
                        dst[n++] = new Engine_VolumetricLightShafts.VolumetricCapsule(
                            origin - sideArm + up * 0.12f, armRadius,
                            origin - sideArm + up * (capHeight * 0.48f), armRadius * 0.5f);
                    }
                }
                else if (largeProxy || size.Z > size.Y * 1.18f)
                {
                    float largeRadius = Math.Clamp(capHeight * 0.32f, 0.16f, 0.48f);
                    // Example with a depth of 2: the half-length is 0.68, so the capsule spans
                    // 1.36 along forward.
                    float half = Math.Clamp(size.Z * 0.34f, 0.2f, 1.2f);
                    Vector3 centreLine = origin + up * (capHeight * 0.55f);
                    dst[n++] = new Engine_VolumetricLightShafts.VolumetricCapsule(
                        centreLine - forward * half, largeRadius,
                        centreLine + forward * half, largeRadius * 0.5f);
                }
                else
                {
                    float radius = Math.Clamp(MathF.Min(size.X, size.Z) * 0.30f, 0.20f, 0.65f);
                    dst[n++] = new Engine_VolumetricLightShafts.VolumetricCapsule(
                        origin + up * (radius * 0.85f), radius,
                        origin + up * MathF.Max(capHeight - radius * 0.5f, radius + 0.2f), radius * 0.48f);
                }
            }
        }

        // No caster in range: the hero alone, as in the fallback without an instance.
        if (n == 0)
        {
            if (HeroPosition is { } fallback &&
                fallback.DistanceSquaredTo(eye) <= maxDistSq)
            {
                dst[n++] = new Engine_VolumetricLightShafts.VolumetricCapsule(
                    fallback + new Vector3(0f, 0.3f, 0f), 0.28f,
                    fallback + new Vector3(0f, 1.65f, 0f), 0.14f);
            }
        }
        return n;
    }

    /// <summary>
    /// Whether the hero or any recorded dynamic caster stands within the radius
    /// of a probe, widened by one hand's reach.
    /// </summary>
    public static bool HasDynamicCasterNear(Vector3 position, float radius)
    {
        float reach = radius + 1.5f; // sphere plus one hand's bone reach
        float reachSq = reach * reach;
        // Example: a radius of 2 gives a reach of 3.5 and reachSq 12.25.
        if (HeroPosition is { } hero && position.DistanceSquaredTo(hero) <= reachSq)
        {
            return true;
        }
        if (_dynamicCasterPositions.Count == 0)
        {
            // With no caster recorded, the answer is yes only while the hero is unknown.
            return HeroPosition is null;
        }
        for (int i = 0; i < _dynamicCasterPositions.Count; i++)
        {
            if (position.DistanceSquaredTo(_dynamicCasterPositions[i]) <= reachSq)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Where a guest player renders, by entity address. False when none is recorded.
    /// </summary>
    public static bool TryGuestPosition(uint address, out Vector3 position)
    {
        bool found = _guestPlacements.TryGetValue(address, out var placed);
        position = placed.Position;
        return found;
    }

    /// <summary>
    /// The same entity's recorded rotation. False while that entity has no guest record.
    /// </summary>
    public static bool TryGuestRotation(uint address, out Quaternion rotation)
    {
        bool found = _guestPlacements.TryGetValue(address, out var placed);
        rotation = placed.Rotation;
        return found;
    }

    /// <summary>
    /// Advances the reblending rigs and clip animators that are in view, then steps
    /// the ragdolled rigs, in the render frame's pre-draw window.
    /// </summary>
    private void ResampleAnimation()
    {
        // The views are read first so the view checks below use this frame's eyes and planes.
        ReadPoseViews();
        Transform3D toWorld = GlobalTransform;
        ulong nowMs = Time.GetTicksMsec();

        // Reblending rigs drop out once settled; only those in view are worked.
        _arrived.Clear();
        foreach (uint address in _reblending)
        {
            // A missing or already settled rig is dropped without a view check.
            if (!_skeletons.TryGetValue(address, out Engine_EntitySkeleton? rig) || rig.IsSettled)
            {
                _arrived.Add(address);
            }
            else if (InViewForRepose(address, toWorld, nowMs))
            {
                rig.Reblend();
                if (rig.IsSettled) _arrived.Add(address);
            }
        }
        foreach (uint address in _arrived) _reblending.Remove(address);

        _arrived.Clear();
        foreach (uint address in _animating)
        {
            // A rig out of view stays in the set and is retried next frame.
            if (!_skeletons.TryGetValue(address, out Engine_EntitySkeleton? rig) ||
                !InViewForRepose(address, toWorld, nowMs))
            {
                continue;
            }

            Engine_ClipAnimator animator = ClipAnimatorFor(address, rig);
            // An animator already written this frame is not stepped again.
            if (animator.WroteThisFrame || !animator.Begin(address, true, out bool apply)) continue;
            if (animator.IsSettled) _arrived.Add(address);
            else if (apply) _poseBatch.Add(animator);
        }
        foreach (uint address in _arrived) _animating.Remove(address);

        // Flushed only after every animator of the frame is added.
        _poseBatch.Finish();

        // Ragdolled rigs step against the ground once per frame and write their
        // model-space poses; a finished or orphaned rig is dropped.
        if (_disarticulated.Count > 0)
        {
            _arrived.Clear();
            ulong frame = Engine_ProcessFrame.Current;
            foreach (var (address, rig) in _disarticulated)
            {
                if (!_nodes.TryGetValue(address, out MeshInstance3D? node) ||
                    !_skeletons.TryGetValue(address, out Engine_EntitySkeleton? entity) ||
                    !GodotObject.IsInstanceValid(node) ||
                    rig.ReassemblyFinished)
                {
                    _arrived.Add(address);
                    continue;
                }
                // A rig is stepped at most once per process frame, even if this method runs twice
                // in it.
                if (rig.LastSteppedFrame != frame)
                {
                    Transform3D nodeTransform = node.IsInsideTree()
                        ? node.GlobalTransform
                        : toWorld * node.Transform;
                    // Stepped with the previous frame's delta.
                    rig.Step(_lastFrameDelta, nodeTransform, SampleActiveGround, default, 0);
                    rig.LastSteppedFrame = frame;
                    entity.ApplyModelSpacePoses(rig.ModelPoses);
                }
            }
            foreach (uint address in _arrived)
            {
                _disarticulated.Remove(address);
                // Clears the skeleton's ragdoll flag once its ragdoll entry is dropped.
                if (_skeletons.TryGetValue(address, out Engine_EntitySkeleton? rig))
                {
                    rig.IsDisarticulated = false;
                }
            }
        }
    }

    /// <summary>
    /// Floor point and normal under a world point, for a ragdolled rig's contact.
    /// False where the level has no landscape to stand on.
    /// </summary>
    private static bool SampleActiveGround(Vector3 worldPos, out Vector3 contactPos, out Vector3 contactNormal)
    {
        Engine_SkyEnvironmentNode? sky = Engine_SkyEnvironmentNode.Current;
        Engine_LandscapeGround? ground = sky?.InteractionGround;
        // Without ground, or with a sky whose parent is not a Node3D, there is no contact, and the
        // normal reads flat.
        if (ground is null || sky!.GetParent() is not Node3D levelRoot)
        {
            contactPos = default;
            contactNormal = Vector3.Up;
            return false;
        }

        Transform3D levelToWorld = levelRoot.GlobalTransform;
        // Landscape heights are sampled in the level root's space.
        Vector3 local = levelToWorld.AffineInverse() * worldPos;
        if (!ground.TryHeight(local.X, local.Z, out float height))
        {
            contactPos = default;
            contactNormal = Vector3.Up;
            return false;
        }
        contactPos = levelToWorld * new Vector3(local.X, height, local.Z);

        // The normal from central differences a quarter unit either side.
        if (ground.TryHeight(local.X - 0.25f, local.Z, out float xMinus) &&
            ground.TryHeight(local.X + 0.25f, local.Z, out float xPlus) &&
            ground.TryHeight(local.X, local.Z - 0.25f, out float zMinus) &&
            ground.TryHeight(local.X, local.Z + 0.25f, out float zPlus))
        {
            // The 0.5 is the sample span (2 × 0.25), so this is the unnormalised surface normal.
            // For a slope rising 0.1 along +X, xMinus - xPlus = -0.1 gives (-0.1, 0.5, 0), which
            // leans away from the uphill side. The level basis is applied before normalising.
            Vector3 normal = levelToWorld.Basis * new Vector3(xMinus - xPlus, 0.5f, zMinus - zPlus);
            contactNormal = normal.IsFinite() && normal.LengthSquared() > 1e-06f
                ? normal.Normalized()
                : Vector3.Up;
        }
        else
        {
            // A point whose neighbour samples fall off the landscape still reports contact, with a
            // flat normal.
            contactNormal = Vector3.Up;
        }
        return true;
    }

    /// <summary>
    /// The light zone an entity is lit in. An attached part takes the zone of the
    /// entity it hangs from, up to four levels out; answers are cached per address.
    /// </summary>
    private uint EntityLightZoneOf(uint address, bool refresh = false)
    {
        uint root = address;
        // Follows at most four parents, stopping at 0 or at a part that names itself.
        for (int depth = 0; depth < 4; depth++)
        {
            uint parent = _attachments.ParentOf(root);
            if (parent == 0 || parent == root) break;
            root = parent;
        }

        // Cached by root. The part's own entry is filled too, so later lookups through the part
        // are direct.
        if (!refresh && _entityLightZone.TryGetValue(root, out uint cached))
        {
            if (root != address) _entityLightZone[address] = cached;
            return cached;
        }

        uint zone = HostBridge.GetEntityLightZone(root);
        _entityLightZone[root] = zone;
        if (root != address) _entityLightZone[address] = zone;
        return zone;
    }

    /// <summary>
    /// Re-reads an entity's light zone from the host, reporting the zone it had
    /// before (0 when none was cached).
    /// </summary>
    private uint RefreshEntityLightZone(uint address, out uint previous)
    {
        uint parent = _attachments.ParentOf(address);
        if (parent != 0 && parent != address)
        {
            // An attached part is refreshed through its root, but the reported previous zone is
            // the part's own cached entry.
            previous = _entityLightZone.TryGetValue(address, out uint known) ? known : 0;
            return EntityLightZoneOf(address, true);
        }

        uint zone = HostBridge.GetEntityLightZone(address);
        // One lookup both reads the old value and stores the new one. Nothing touches the
        // dictionary between taking the ref and writing through it, which keeps the ref valid.
        ref uint slot = ref CollectionsMarshal.GetValueRefOrAddDefault(_entityLightZone, address, out bool existed);
        previous = existed ? slot : 0;
        slot = zone;
        return zone;
    }

    /// <summary>
    /// Whether a building wall stands between a viewer and an entity: an indoor
    /// entity seen from outside beyond 55 units, one inside another building, or
    /// an outdoor entity seen from inside beyond 65 units. Zones 0 and 1 are outdoors.
    /// </summary>
    private bool IsBuildingOccluded(uint address, float eyeDistanceSq, uint viewerZone)
    {
        uint zone = EntityLightZoneOf(address);
        bool entityIndoors = zone != 0 && zone != 1;
        bool viewerIndoors = viewerZone != 0 && viewerZone != 1;
        // 3025 is 55² and 4225 is 65², matching the squared distance passed in.
        if (!viewerIndoors && entityIndoors && eyeDistanceSq > 3025f) return true;
        // Two different indoor zones are walled off at any distance.
        if (viewerIndoors && entityIndoors && zone != viewerZone) return true;
        if (viewerIndoors && !entityIndoors && eyeDistanceSq > 4225f) return true;
        return false;
    }

    /// <summary>
    /// Whether a rig should be posed this frame. Principals, unplaced rigs and
    /// frames without a view always pose; rigs beyond the full-rate radius never do.
    /// </summary>
    private bool InViewForRepose(uint address, Transform3D toWorld, ulong nowMs)
    {
        // No views, a principal, or a rig never placed: always posed.
        if (_poseViewCount == 0 || IsPrincipal(address) || !_written.TryGetValue(address, out var entry))
        {
            return true;
        }
        Transform3D rigWorld = toWorld * entry.Drawn;
        Vector3 origin = rigWorld.Origin;
        // Beyond the full-rate radius from every eye, the rig is never posed here.
        if (NearestEyeDistanceSq(origin) > PoseFullRateRadius * PoseFullRateRadius)
        {
            return false;
        }
        return PosedThisTick(address, true, rigWorld, nowMs);
    }

    /// <summary>
    /// The host's pose gate for a rig when it sets one, else whether any view
    /// reaches and sees the rig.
    /// </summary>
    private bool PosedThisTick(uint address, bool measurable, Transform3D rigWorld, ulong nowMs)
    {
        if (HostBridge.GetEntityPoseGate(address) is { } gate)
        {
            return gate;
        }
        Vector3 rigAt = rigWorld.Origin;
        // The drawn reach is widened by 3 units of margin.
        float reach = DrawnReach(address) + 3f;
        // An unmeasurable rig gets -1, which has every bit set, so it never counts as out of
        // reach.
        int views = measurable ? ViewsReaching(address, rigAt, reach) : -1;
        // With no view in reach, RigInView is not called, so the rig's last-seen time is not
        // refreshed and its hold keeps running down.
        return views != 0 && RigInView(address, measurable, rigWorld, views, nowMs);
    }

    /// <summary>
    /// A bit per view whose eye is within reach of the rig and not walled off from it.
    /// </summary>
    private int ViewsReaching(uint address, Vector3 rigAt, float reach)
    {
        int views = 0;
        for (int i = 0; i < _poseViewCount; i++)
        {
            float distanceSq = _poseViews[i].Eye.DistanceSquaredTo(rigAt);
            bool inReach = float.IsPositiveInfinity(reach) || distanceSq <= reach * reach;
            // View 0 is judged from the hero's zone and every other view from the second view's
            // zone.
            bool occluded = IsBuildingOccluded(address, distanceSq, i == 0 ? Engine_LightZones.HeroZone : SecondViewZone);
            if (inReach && !occluded)
            {
                // Bit i marks view i.
                views |= 1 << i;
            }
        }
        return views;
    }

    private float NearestEyeDistanceSq(Vector3 at)
    {
        // With no views this stays float.MaxValue.
        float nearest = float.MaxValue;
        for (int i = 0; i < _poseViewCount; i++)
        {
            float distanceSq = _poseViews[i].Eye.DistanceSquaredTo(at);
            if (distanceSq < nearest) nearest = distanceSq;
        }
        return nearest;
    }

    /// <summary>
    /// Whether a far rig poses on this step: at the configured far-rig rate when
    /// one is set, else whenever a tick completed during this walk.
    /// </summary>
    private bool FarRigPosesThisStep(uint address, ulong sinceWriteMs)
    {
        if (_farRigHz <= 0f)
        {
            return _tickCompletedThisWalk;
        }
        return Engine_FarRigPoseRate.Due(
            _tickCompletedThisWalk, _farRigFromSeconds, _farRigToSeconds, _farRigHz,
            FarRigPoseSpread, address, sinceWriteMs);
    }

    /// <summary>
    /// Read with a default of 0 before clamping.
    /// </summary>
    private static double ReadEntityCreateBudgetMs()
        => Engine_EntityCreateBudget.Clamp(
            Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "entity_create_budget_ms", 0f));

    /// <summary>
    /// Whether a rig is inside any of the given views - its origin, or else its
    /// host-reported view sphere. A rig first seen, or not measurable, counts as
    /// in view; one that leaves stays posed for <c>RigHoldMs</c>.
    /// </summary>
    private bool RigInView(uint address, bool measurable, Transform3D rigWorld, int views, ulong nowMs)
    {
        // A rig with no sighting on record is stamped and posed, so it always gets at least one
        // pose before the frustum test can hold it back.
        if (!measurable || _poseViewCount == 0 || !_rigSeenMs.ContainsKey(address))
        {
            _rigSeenMs[address] = nowMs;
            return true;
        }

        bool seen = SphereInViews(rigWorld.Origin, 0f, views);
        if (!seen && ViewSphereOf(address) is { } sphere)
        {
            (Vector3 centre, float radius) = Engine_ViewSphere.ToWorld(
                rigWorld, Engine_EntitySkeleton.Swizzle(sphere.Centre), sphere.Radius);
            seen = SphereInViews(centre, radius, views);
        }

        if (seen)
        {
            _rigSeenMs[address] = nowMs;
            return true;
        }
        // A rig that has dropped out of every view keeps posing for RigHoldMs after its last
        // sighting. nowMs comes from the same monotonic tick source as the stored time, so the
        // unsigned difference does not wrap.
        return nowMs - _rigSeenMs[address] <= RigHoldMs;
    }

    private bool SphereInViews(Vector3 centre, float radius, int views)
    {
        for (int i = 0; i < _poseViewCount; i++)
        {
            if ((views & (1 << i)) != 0 &&
                Engine_ViewSphere.InsideAll(_poseViews[i].Planes, centre, radius, RigViewMargin))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The host's view sphere for an entity, read at most once per guest frame.
    /// </summary>
    private (Vector3 Centre, float Radius)? ViewSphereOf(uint address)
    {
        uint frame = Engine_GuestFrame.Frame;
        // A null sphere is cached as well, so a host with no sphere is asked once per guest frame.
        if (_viewSpheres.TryGetValue(address, out var cached) && cached.Item1 == frame)
        {
            return cached.Item2;
        }
        (Vector3 Centre, float Radius)? sphere = HostBridge.GetEntityViewSphere(address);
        _viewSpheres[address] = (frame, sphere);
        return sphere;
    }

    private uint EntityLayers(in HostBridge.GuestEntity entity)
        => EntityLayers(in entity, IsDynamicShadowEntity(entity.Address));

    private uint EntityLayers(in HostBridge.GuestEntity entity, bool isDynamic)
    {
        uint layers = ZonedEntityLayers(in entity, isDynamic);
        if (!_collectedKeys.TryGetValue(entity.Address, out uint taken))
        {
            return layers;
        }
        return CollectedLayers(layers, taken);
    }

    /// <summary>
    /// Whether an entity moves, animates, hangs from another or carries a rig of
    /// more than eight bones, and so casts dynamic shadows.
    /// </summary>
    private bool IsDynamicShadowEntity(uint address)
    {
        if (IsPrincipal(address) ||
            _movers.Contains(address) ||
            _animating.Contains(address) ||
            _reblending.Contains(address) ||
            _awaitingRig.Contains(address) ||
            _attachments.ParentOf(address) != 0 ||
            _compositeParts.GetValueOrDefault(address)?.Length > 0)
        {
            return true;
        }
        if (_clipAnimators.TryGetValue(address, out Engine_ClipAnimator? animator) && animator.IsCharacterRig)
        {
            return true;
        }
        if (_skeletons.TryGetValue(address, out Engine_EntitySkeleton? skeleton) && skeleton.Mapped > 8)
        {
            return true;
        }
        // Reached last, only for an entity none of the cheaper checks claimed.
        if (_nodeMesh.TryGetValue(address, out var mesh) && Engine_MdlRig.TryFrom(mesh) is { } rig)
        {
            return rig.BoneCount > 8;
        }
        return false;
    }

    private uint ZonedEntityLayers(in HostBridge.GuestEntity entity, bool isDynamic)
    {
        uint layers = Engine_LevelLights.EntityLayersOf(
            entity.RecordHash, isDynamic || Engine_ClassicMaterial.Active);
        // Zoning is skipped when zones are off or the lighting frame is interior.
        if (!Engine_LightZones.Active || Engine_LightingFrame.CurrentInterior)
        {
            return layers;
        }

        uint zone = EntityLightZoneOf(entity.Address);
        // An entity whose zone is its own record reads as outdoors unless its
        // multi-mesh split holds only the second group.
        if (zone == (entity.RecordHash & 0x7FFFFFFFu))
        {
            if (!_multiMeshSplit.TryGetValue(entity.Address, out var split) ||
                split.Item1.Length != 0 || split.Item2.Length == 0)
            {
                zone = 1;
            }
        }
        return Engine_LightZones.Zoned(layers, zone);
    }

    private uint InteriorEntityLayers(in HostBridge.GuestEntity entity)
    {
        uint layers = Engine_LevelLights.EntityLayersOf(entity.RecordHash, Engine_ClassicMaterial.Active);
        if (!Engine_LightZones.Active)
        {
            return layers;
        }

        uint zone = EntityLightZoneOf(entity.Address);
        if (zone == 0 || zone == 1)
        {
            // Interior lighting never gets an outdoor zone. The record's hash with the top bit
            // cleared stands in for zones 0 and 1.
            zone = entity.RecordHash & 0x7FFFFFFFu;
        }
        return Engine_LightZones.Zoned(layers, zone);
    }

    /// <summary>
    /// Re-reads the collected-entity keys from the host once a second.
    /// </summary>
    private void RefreshCollectedKeys(double delta)
    {
        _collectedKeysAge += delta;
        if (_collectedKeysAge >= 1.0)
        {
            // Resetting to 0 rather than subtracting means a long frame triggers one refresh, not
            // several.
            _collectedKeysAge = 0;
            HostBridge.CollectedKeys(_collectedKeys);
        }
    }

    /// <summary>
    /// The layers a collected entity's copy answers on.
    ///
    /// Split-screen, a taken copy stays only on the other view's layer. Otherwise
    /// the copy is gone once it is taken - by both players in local co-op, by the
    /// local player's own bit online.
    /// </summary>
    private static uint CollectedLayers(uint layers, uint taken)
    {
        if (Engine_Views.Split)
        {
            // Split-screen ignores the incoming layers. A copy taken by player 1 keeps only bit 30
            // and one taken by player 2 keeps only bit 29. A copy taken by both (3), or any other
            // value, answers on no layer.
            uint kept = taken switch
            {
                1 => 1u << 30,
                2 => 1u << 29,
                _ => 0u,
            };
            return kept;
        }

        var active = Engine_TitleGame.Active;
        // Local co-op hides the copy only once both bits are set (taken == 3). Online, the client
        // tests bit 2 and everyone else tests bit 1. For example, an online client with taken == 1
        // still sees it.
        bool ownTaken = active.LocalCoop
            ? taken == 3
            : (taken & (active.OnlineClient ? 2 : 1)) != 0;
        return ownTaken ? 0u : layers;
    }

    /// <summary>
    /// Reads each view camera's eye and, once per process frame, its six frustum
    /// planes. Returns the number of views.
    /// </summary>
    private int ReadPoseViews()
    {
        System.Collections.Generic.IReadOnlyList<Camera3D> cameras =
            Engine_Views.Cameras(GetViewport()?.GetCamera3D());
        // Cameras beyond the available slots are ignored.
        int n = Math.Min(cameras.Count, _poseViews.Length);
        ulong planesFrame = Godot.Engine.GetProcessFrames();
        for (int i = 0; i < n; i++)
        {
            Camera3D camera = cameras[i];
            PoseView slot = _poseViews[i];
            // The eye is refreshed on every call even when the planes are reused.
            slot.Eye = camera.GlobalPosition;

            // Six plane crosses are camera state, not entity state. Recompute
            // only when a Godot process frame can actually have changed them.
            if (planesFrame == slot.PlanesFrame && ReferenceEquals(slot.Camera, camera)) continue;
            Projection projection = camera.GetCameraProjection();
            Transform3D cameraToWorld = camera.GetCameraTransform();
            Plane[] planes = slot.Planes;
            // Projection planes come out in camera space. The camera transform brings them into
            // world space. The slot order is near, far, left, top, right, bottom.
            planes[0] = cameraToWorld * projection.GetProjectionPlane(Projection.Planes.Near);
            planes[1] = cameraToWorld * projection.GetProjectionPlane(Projection.Planes.Far);
            planes[2] = cameraToWorld * projection.GetProjectionPlane(Projection.Planes.Left);
            planes[3] = cameraToWorld * projection.GetProjectionPlane(Projection.Planes.Top);
            planes[4] = cameraToWorld * projection.GetProjectionPlane(Projection.Planes.Right);
            planes[5] = cameraToWorld * projection.GetProjectionPlane(Projection.Planes.Bottom);
            slot.Camera = camera;
            slot.PlanesFrame = planesFrame;
        }
        _poseViewCount = n;
        return n;
    }

    /// <summary>
    /// Drives each moving adoptee's static twin from the adoptee's current world
    /// transform.
    /// </summary>
    private void ResampleAdopted()
    {
        // Nothing is driven unless something is both adopted and moving.
        if (_adoptions.Count == 0 || _movers.Count == 0) return;
        foreach (uint address in _movers)
        {
            if (_adoptions.TryGetValue(address, out (Engine_StaticTwins.Adoption Twin, ulong At) adopted) &&
                _nodes.TryGetValue(address, out MeshInstance3D? adoptee) &&
                GodotObject.IsInstanceValid(adoptee))
            {
                Engine_StaticTwins.Drive(adopted.Twin, AdoptedWorld(address, adoptee));
            }
        }
    }

    /// <summary>
    /// Runs the drawn-frame work - movers, animation, attached parts, adoptees and
    /// the shadow walk - timing each phase. From the walk only the attached parts
    /// and the shadow walk run.
    /// </summary>
    private void ApplyDrawn(bool fromWalk = false)
    {
        Peldelix.Entities.Engine_DrawnFrame.Frames++;
        // How the frame's wall time splits across the drawn work.
        long laps = Stopwatch.GetTimestamp();
        if (!fromWalk)
        {
            // Movers place their drawn transforms before animation reads them for its view checks.
            ResampleMovers();
            Engine_FramePhases.Lap("ent.drawn.movers", ref laps);
            ResampleAnimation();
            Engine_FramePhases.Lap("ent.drawn.animation", ref laps);
        }
        PlaceAttached();
        Engine_FramePhases.Lap("ent.drawn.attached", ref laps);
        if (!fromWalk)
        {
            ResampleAdopted();
            Engine_FramePhases.Lap("ent.drawn.adopted", ref laps);
        }
        // Twin edits queued off the half-rate beat land on it.
        Peldelix.Level.Engine_PropShadow.FlushDeferred();
        // The shadow walk ends only after every placement of this frame.
        Engine_ShadowSkeletons.EndWalk();
        Engine_FramePhases.Lap("ent.drawn.shadows", ref laps);

        // While a trace runs, sample the traced entity's placement.
        if (_traceRemaining > 0 && _nodes.TryGetValue(_traceAddress, out MeshInstance3D? probe) &&
            GodotObject.IsInstanceValid(probe))
        {
            _skeletons.TryGetValue(_traceAddress, out Engine_EntitySkeleton? rig);
            SampleTrace(_traceAddress, probe, StatedOf(_traceAddress, probe.Transform), rig);
        }
    }

    /// <summary>
    /// Recomputes each tick mover's drawn transform from its timeline and places it
    /// when the mover is in view, dropping a mover whose interpolation has settled.
    /// </summary>
    private void ResampleMovers()
    {
        if (_movers.Count == 0) return;
        ReadPoseViews();
        Transform3D toWorld = GlobalTransform;
        ulong nowMs = Time.GetTicksMsec();
        // One draw tick for every mover this frame.
        _arrived.Clear();
        // Read once so every mover advances against the same draw tick.
        double frameTick = Engine_DrawnFrame.DrawTick;
        foreach (uint address in _movers)
        {
            if (!_bodies.TryGetValue(address, out Engine_TickTimeline? body) ||
                !_nodes.TryGetValue(address, out MeshInstance3D? node) ||
                !GodotObject.IsInstanceValid(node))
            {
                _arrived.Add(address);
                continue;
            }
            if (body.Settled) { _arrived.Add(address); continue; }
            Transform3D drawn = body.Advance(Engine_DrawnFrame.NowUsec, frameTick);
            // A mover out of view still advances its timeline but keeps its previous placement.
            if (InViewForRepose(address, toWorld, nowMs))
            {
                if (_lastLook.TryGetValue(address, out HostBridge.EntityAppearance look))
                    drawn = Engine_EntityAppearance.Scaled(drawn, look);
                Place(address, node, drawn);
            }
            // A mover that settles in this step is dropped after its last placement.
            if (body.Settled) _arrived.Add(address);
        }
        foreach (uint address in _arrived) _movers.Remove(address);
    }

    /// <summary>
    /// The tick a placed transform is stamped with: one past the newest recorded
    /// tick, held within one tick of the frame's, when a non-empty body has moved
    /// and its newest tick is not behind the frame; otherwise the frame's tick.
    /// </summary>
    public static double ResolvePlacementStamp(uint frameTick, double newestTick, bool bodyEmpty, bool moved)
        => !bodyEmpty && moved && frameTick <= newestTick
            ? Math.Clamp(newestTick + 1.0, frameTick, frameTick + 1.0)
            : frameTick;
}
