using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Host;
using Peldelix.Level;

namespace Peldelix.Physics;

/// <summary>
/// One solver per body <c>MeshInstance3D</c>: its cloth pieces share one transform and one skeleton.
/// The pieces are packed into a patched copy of the body mesh (ClothPatch) that stands in for the
/// surfaces they replace. Pieces either simulate here or draw the poses the guest states for them.
/// </summary>
[Tool, GlobalClass]
public partial class Engine_ClothBody : MeshInstance3D
{
    public const string NodeName = "ClothBody";
    public const string DistanceScaleKey = "cloth_distance_scale";
    public static float? DistanceScaleOverride;

    private static long _distanceScaleGeneration = -1;
    private static float _cachedDistanceScale = 1;

    /// <summary>Launcher setting: 1.0 keeps the stated distances, 0 leaves every body skinned, 2.0 doubles every range.</summary>
    public static float ClothDistanceScale
    {
        get
        {
            if (DistanceScaleOverride.HasValue)
                return Math.Clamp(DistanceScaleOverride.Value, 0, 10);
            long generation = Engine_Switches.Generation;
            if (generation == Volatile.Read(ref _distanceScaleGeneration))
                return _cachedDistanceScale;
            float scale;
            try
            {
                scale = Math.Clamp(Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), DistanceScaleKey, 1), 0, 10);
            }
            catch (Exception)
            {
                // An unreadable config falls back to the stated distances rather than turning
                // cloth off.
                scale = 1;
            }
            _cachedDistanceScale = scale;
            // The generation is published after the cached scale with a release write, so a reader
            // whose volatile read sees the new generation also sees its scale.
            Volatile.Write(ref _distanceScaleGeneration, generation);
            return scale;
        }
    }

    public const float DefaultMaxClothDistance = 20f;
    public const float FadeStart = 0.85f;
    public const float FrameDtClamp = 0.2f;
    public const float SubstepRate = 20f;
    public const float TeleportResetDistanceSquared = 1f;
    public const int FarRefreshFrames = 4;
    public const float SleepMoveSquared = 1e-8f;
    public const int SleepAfterSteps = 60;
    public const float WakeMoveSquared = 1e-8f;

    /// <summary>The gravity handed to every instance.</summary>
    public static readonly PhysVec4 GravityDown = new PhysVec4(0, -9.8f, 0, 0);

    // Instrumentation for Describe, reset by each call.
    private static long _solveTicks, _uploadTicks, _mainTicks;
    /// <summary>
    /// Updated with Interlocked because Solve, run through ClothSolveGate, adds to them as well.
    /// </summary>
    private static int _stepped, _slept, _frames, _lagged;

    private static readonly List<WeakReference<Engine_ClothBody>> Registry = new();

    private readonly List<ClothInstance> _instances = new();
    private readonly List<ClothPiece> _pieces = new();

    /// <summary>The patched mesh the pieces are packed into; null until bound.</summary>
    private ClothPatch? _patch;

    /// <summary>Currently drawn vertex positions per instance, world space, dense per piece like the buffers.</summary>
    private readonly List<PhysVec4[]> _drawn = new();

    /// <summary>The source mesh <see cref="_patch"/> was captured from.</summary>
    private ArrayMesh? _source;

    /// <summary>
    /// The body skeleton this cloth pins to, shared by every piece of the body. Null when the body
    /// has none.
    /// </summary>
    private Skeleton3D? _skeleton;

    /// <summary>
    /// Per used bone per instance: the skin's bind pose, or the inverse of the skeleton's global rest
    /// where the skin has none. Cleared when the skeleton changes and rebuilt on the next palette fill.
    /// </summary>
    private readonly List<Transform3D[]> _inverseRest = new();

    /// <summary>Per instance: the dense joint indices its collider/driver bones reference, so palette upload skips the rest.</summary>
    private readonly List<int[]> _usedBones = new();

    private ClothSolveGate? _solveGate;
    private float _jobDt;
    private int _jobSteps = 1;
    private bool _jobStepped;
    private int _farFrames;
    private bool _sleeping;
    private PhysMat4 _sleptAt;
    private Vector3 _sleptWind;
    private UInt128 _appliedCollapse;
    private long _lastSolveTicks;
    private long _lastUploadTicks;

    /// <summary>The box every cloth vertex stays inside, grown when cloth leaves it so culling never drops a body that is on screen.</summary>
    private Aabb _bounds;

    /// <summary>The cloth poses come from the guest instead of being simulated here.</summary>
    private bool _stated;
    private bool _castsOwnShadow;
    private UInt128 _statedDrawn;
    private readonly List<StatedPose> _statedPoses = new();
    private bool _statedLogged;
    private bool _unjoinedLogged;
    private bool _skeletonChecked;
    private Skin? _skin;

    [Export]
    public bool Simulate { get; set; } = true;

    private sealed class StatedPose
    {
        public uint Model;
        public uint Key;
        public uint Sequence;
        public bool Drawn;
        public int PoseCount;
        public PhysVec4 Min, Max;

        /// <summary>
        /// Four pose slots; Fetch never reads more poses than this.
        /// </summary>
        public readonly float[][] Poses = { Array.Empty<float>(), Array.Empty<float>(), Array.Empty<float>(), Array.Empty<float>() };
        public readonly double[] Frames = new double[4];
        /// <summary>
        /// -1 marks the fraction and its pose pair as not yet computed for the current publish.
        /// </summary>
        public float Fraction = -1;
        public int Older = -1, Newer = -1;
        public PhysVec4[] Positions = Array.Empty<PhysVec4>();
        public PhysVec4[] Normals = Array.Empty<PhysVec4>();
        public PhysVec4[] Tangents = Array.Empty<PhysVec4>();
    }
    private static HostBridge.GuestClothPiece[] _statedRows = new HostBridge.GuestClothPiece[32];

    public IReadOnlyList<ClothInstance> Instances => _instances;

    /// <summary>How many cloth pieces are bound; 0 until bound.</summary>
    public int PieceCount => _pieces.Count;

    /// <summary>The body surfaces the cloth stands in for. 0 until bound.</summary>
    public UInt128 DrivenMask => _patch?.DrivenMask ?? UInt128.Zero;

    /// <summary>The mesh the solve was bound to.</summary>
    public bool Bound(Mesh? mesh) => _source != null && ReferenceEquals(_source, mesh);
    private static Godot.StringName? _entityAddressMeta;
    private static Godot.StringName EntityAddressMeta => _entityAddressMeta ??= "entity_address";

    /// <summary>
    /// The stated distance scaled by the launcher knob (clamped to 0..10); 0 when either value is not
    /// a positive finite number.
    /// </summary>
    public static float EffectiveMaxDistance(float statedDistance, float scale)
    {
        // Stated 20 m at scale 1.5 gives 30 m; a scale of 25 is held to 10, giving 200 m.
        if (!float.IsFinite(statedDistance) || statedDistance <= 0 || !float.IsFinite(scale) || scale <= 0)
            return 0;
        return statedDistance * System.Math.Clamp(scale, 0f, 10f);
    }

    private static float StatedMaxDistance(MeshInstance3D parent)
    {
        // Entity address 0, or no address at all, uses the default 20 m range.
        uint entity = parent.HasMeta(EntityAddressMeta)
            ? (uint)parent.GetMeta(EntityAddressMeta).AsInt64()
            : 0;
        return entity != 0 && HostBridge.GetEntityClothDistance(entity, out float distance)
            ? distance : DefaultMaxClothDistance;
    }

    // Per-view frustum planes, refreshed once per frame per camera and shared by every body.
    private static readonly ulong[] _frustumFrame = { ulong.MaxValue, ulong.MaxValue };
    private static readonly ulong[] _frustumCamera = new ulong[2];
    private static readonly Plane[][] _frustum = { Array.Empty<Plane>(), Array.Empty<Plane>() };

    private static Plane[] FrameFrustum(Camera3D camera, int view)
    {
        ulong frame = Engine.GetProcessFrames();
        ulong cameraId = camera.GetInstanceId();
        // The planes are rebuilt once per frame and camera for each of the two view slots; every
        // body in that frame shares them.
        if (frame != _frustumFrame[view] || cameraId != _frustumCamera[view])
        {
            // get_frustum allocates on every call and rebuilds six planes.
            Godot.Collections.Array<Plane> planes = camera.GetFrustum();
            // The array is reused unless the camera returns a different number of planes.
            if (_frustum[view].Length != planes.Count)
                _frustum[view] = new Plane[planes.Count];
            for (int plane = 0; plane < planes.Count; plane++)
                _frustum[view][plane] = planes[plane];
            _frustumFrame[view] = frame;
            _frustumCamera[view] = cameraId;
        }
        return _frustum[view];
    }

    /// <summary>
    /// The LOD weight (1 = full cloth, 0 = inert skinned mesh) from every live render view: by
    /// distance from the nearest camera, solid inside FadeStart x range, linear to 0 at the range.
    /// <paramref name="inView"/> is false when the scale is 0, the body is past the range plus a 6 m
    /// pad, or no view's frustum holds any instance's bounding sphere.
    /// </summary>
    private float FadeWeight(MeshInstance3D parent, out bool inView)
    {
        float scale = ClothDistanceScale;
        if (scale <= 0)
        {
            inView = false;
            return 0;
        }
        inView = true;
        IReadOnlyList<Camera3D> cameras = Core.Engine_Views.Cameras(GetViewport()?.GetCamera3D());
        // With no camera to measure from, the cloth stays at full weight and counts as in view.
        if (cameras.Count == 0)
            return 1;
        float maxDistance = EffectiveMaxDistance(StatedMaxDistance(parent), scale);
        if (maxDistance <= 0)
        {
            inView = false;
            return 0;
        }
        Vector3 position = parent.GlobalPosition;
        float nearest = float.MaxValue;
        // At most as many views as there are frustum slots, two, are measured and tested.
        int views = Math.Min(cameras.Count, _frustum.Length);
        for (int view = 0; view < views; view++)
            nearest = Math.Min(nearest, position.DistanceSquaredTo(cameras[view].GlobalPosition));

        // Past the range plus a 6 m pad no view needs the cloth, so the frustum test below only runs
        // near a camera.
        float pad = maxDistance + 6;
        // Compared squared to skip a square root on far bodies: a 20 m range gives a 26 m pad and
        // a 676 bound.
        if (nearest >= pad * pad)
        {
            inView = false;
            return 0;
        }

        float distance = Mathf.Sqrt(nearest);
        inView = InView(cameras, views, parent);
        if (!inView || distance >= maxDistance)
            return 0;
        float solid = maxDistance * FadeStart;
        if (distance <= solid)
            return 1;
        // Linear between the solid radius and the range: at a 20 m range the solid radius is 17 m,
        // so 18.5 m gives (20 - 18.5) / 3 = 0.5.
        return (maxDistance - distance) / (maxDistance - solid);
    }

    /// <summary>
    /// Whether any live view's frustum holds an instance's bounding sphere, moved by the parent's
    /// transform and scaled by its average axis scale, with a 0.5 m minimum radius.
    /// </summary>
    private bool InView(IReadOnlyList<Camera3D> cameras, int views, MeshInstance3D parent)
    {
        Transform3D transform = parent.GlobalTransform;
        // The basis scale length is the root of the summed squared axis scales, so dividing by the
        // square root of 3 gives their root mean square: scales (1, 2, 2) have length 3, and 3 x
        // 0.577 = 1.73 = sqrt((1 + 4 + 4) / 3).
        float maxScale = transform.Basis.Scale.Length() * 0.57735026f; // root mean square of the axis scales
        bool visible = false;
        for (int view = 0; view < views; view++)
        {
            Plane[] planes = FrameFrustum(cameras[view], view);
            foreach (ClothInstance instance in _instances)
            {
                PhysVec4 sphere = instance.BoundsSphere;
                Vector3 center = transform * new Vector3(sphere.X, sphere.Y, sphere.Z);
                // A 0.5 m floor keeps tiny or zero-scaled pieces from being culled too eagerly.
                float radius = Mathf.Max(sphere.W * maxScale, 0.5f);
                bool planesSee = true;
                for (int plane = 0; plane < planes.Length; plane++)
                    if (planes[plane].DistanceTo(center) > radius)
                    {
                        planesSee = false;
                        break;
                    }
                if (planesSee)
                    visible = true;
            }
        }
        return visible;
    }

    //
    // One-shot body binding and detach.
    //

    /// <summary>The cloth body under a mesh instance, or null.</summary>
    public static Engine_ClothBody? Of(Node node) => node.GetNodeOrNull<Engine_ClothBody>(NodeName);

    /// <summary>Removes and frees the cloth body under a mesh instance, clearing its cloth surfaces.</summary>
    public static void Detach(MeshInstance3D node)
    {
        Engine_ClothBody? clothBody = Of(node);
        if (clothBody == null)
            return;
        Engine_HiddenClusters.SetClothSurfaces(node, UInt128.Zero, false);
        // Any solve still in flight is finished before the node leaves the tree and is freed.
        clothBody.Collect();
        node.RemoveChild(clothBody);
        clothBody.QueueFree();
    }

    /// <summary>
    /// Puts the cloth of <paramref name="modelPaths"/> that <paramref name="mesh"/> draws under a cloth
    /// body of <paramref name="node"/>. A body already bound to the mesh is kept; any other is
    /// detached first, and none is made when the mesh carries no capturable cloth. The guest's own
    /// poses are drawn instead of a host solve while the guest states them.
    /// </summary>
    public static Engine_ClothBody? Attach(MeshInstance3D node, Mesh? mesh, IReadOnlyList<string> modelPaths)
    {
        Engine_ClothBody? existing = Of(node);
        if (existing != null && existing.Bound(mesh))
            return existing;
        Detach(node);
        if (mesh is not ArrayMesh source || modelPaths.Count == 0)
            return null;

        List<ClothPiece> pieces = Engine_ClothPieces.ForMesh(modelPaths, source, Engine_PropStreamer.Resolve);
        // Capture makes a surface only for capturable pieces, so only those get a piece index.
        pieces.RemoveAll(piece => !ClothPatch.Capturable(piece));
        if (pieces.Count == 0 || ClothPatch.Capture(pieces) is not { } patch)
            return null;

        Engine_ClothBody body = new() { Name = NodeName };
        node.AddChild(body);
        body.Bind(source, pieces, patch, HostBridge.ClothStated);
        Engine_HiddenClusters.SetClothSurfaces(node, patch.DrivenMask, body._castsOwnShadow);
        return body;
    }

    /// <inheritdoc cref="Attach(MeshInstance3D, Mesh?, IReadOnlyList{string})"/>
    public static Engine_ClothBody? Attach(MeshInstance3D node, Mesh? mesh, string modelPath) =>
        Attach(node, mesh, new[] { modelPath });

    /// <summary>
    /// Binds the pieces of <paramref name="source"/> to this body: stated pieces only get pose slots,
    /// the rest get a simulated instance each, packed and uploaded at once.
    /// </summary>
    private void Bind(ArrayMesh source, List<ClothPiece> pieces, ClothPatch patch, bool stated)
    {
        _source = source;
        _patch = patch;
        _stated = stated;
        // These lists share one index per piece and are rebuilt together; stated bodies fill only
        // _pieces and _statedPoses.
        _pieces.Clear();
        _instances.Clear();
        _drawn.Clear();
        _inverseRest.Clear();
        _usedBones.Clear();
        _statedPoses.Clear();
        _statedDrawn = UInt128.Zero;

        if (stated)
        {
            foreach (ClothPiece piece in pieces)
            {
                int vertexCount = piece.Asset.VertexCount;
                _pieces.Add(piece);
                _statedPoses.Add(new StatedPose
                {
                    Model = Engine_PropModelIndex.PathHash(piece.ModelPath),
                    Positions = new PhysVec4[vertexCount],
                    Normals = new PhysVec4[vertexCount],
                    Tangents = new PhysVec4[vertexCount],
                });
            }
            Mesh = patch.Built;
            // A stated body starts hidden; it only shows once its poses are drawn.
            Visible = false;
            GD.Print($"[cloth] {source.ResourceName}: {_pieces.Count} piece(s) bound to the guest's own cloth "
                + $"(no host solve), standing in for {PopCount(patch.DrivenMask)} body surface(s) while it draws them");
            return;
        }

        foreach (ClothPiece piece in pieces)
        {
            ClothInstance instance = ClothInstance.Create();
            instance.GravityDirWorld = GravityDown;
            instance.Bind(piece.Asset);
            _pieces.Add(piece);
            _instances.Add(instance);
            _drawn.Add(new PhysVec4[piece.Asset.VertexCount]);
            _inverseRest.Add(Array.Empty<Transform3D>());
            _usedBones.Add(UsedBones(piece.Asset));
        }
        Mesh = patch.Built;
        // The first upload carries the packed initial pose, and the bounds are taken from it.
        PackAll();
        _patch.Upload();
        ApplyBounds();
        GD.Print($"[physics] {source.ResourceName}: {_instances.Count} cloth piece(s) bound, "
            + $"standing in for {PopCount(patch.DrivenMask)} body surface(s)");
    }

    /// <summary>The sorted cloth bone indices the driver and colliders of an asset reference.</summary>
    private static int[] UsedBones(ClothAsset asset)
    {
        HashSet<int> bones = new();
        if (asset.Driver != null)
        {
            foreach (byte bone in asset.Driver.BoneIndices)
                bones.Add(bone);
        }
        foreach (SphereCollider sphere in asset.Spheres)
            if (sphere.BoneIndex >= 0)
                bones.Add(sphere.BoneIndex);
        foreach (PlaneCollider plane in asset.Planes)
            if (plane.BoneIndex >= 0)
                bones.Add(plane.BoneIndex);
        foreach (CapsuleCollider capsule in asset.Capsules)
            if (capsule.BoneIndex >= 0)
                bones.Add(capsule.BoneIndex);
        foreach (BoxCollider box in asset.Boxes)
            if (box.BoneIndex >= 0)
                bones.Add(box.BoneIndex);
        // Sorting here is what lets FillPalette take the last entry as the highest bone; the set
        // has already dropped duplicates and the -1 of colliders with no bone.
        List<int> sorted = new(bones);
        sorted.Sort();
        return sorted.ToArray();
    }

    //
    // _Ready / _ExitTree / _Process
    //

    public override void _Ready()
    {
        // LandAll and Describe walk the registry under this same lock; weak references keep freed
        // bodies from being held alive.
        lock (Registry)
            Registry.Add(new WeakReference<Engine_ClothBody>(this));
        SetProcess(true);
    }

    /// <summary>
    /// Uploads, on the main thread, every body's solve step that finished since the last call
    /// (ClothSolveGate.HasUnuploadedStep).
    /// </summary>
    public static void LandAll()
    {
        lock (Registry)
        {
            foreach (WeakReference<Engine_ClothBody> reference in Registry)
            {
                if (reference.TryGetTarget(out Engine_ClothBody? body) && GodotObject.IsInstanceValid(body))
                    body.Land();
            }
        }
    }

    private void Land()
    {
        if (_solveGate is not { HasUnuploadedStep: true } || _patch == null)
            return;

        // Counted into laggedPerFrame when the gate reports the latest step unclaimed.
        if (!_solveGate.IsLatestClaimed)
        {
            Interlocked.Increment(ref _lagged);
        }
        // The upload reads the packed mesh, so any step still writing it is finished first.
        Collect();

        // Only one upload is made per finished step.
        if (!_solveGate.TryConsumeUpload())
            return;

        long uploadStart = Stopwatch.GetTimestamp();
        _patch.Upload();
        ApplyBounds();
        SyncCollapse();
        _lastUploadTicks = Stopwatch.GetTimestamp() - uploadStart;
        Interlocked.Add(ref _uploadTicks, _lastUploadTicks);
    }

    public override void _ExitTree()
    {
        Collect();
        // Drops this body along with any entries whose target was already collected.
        lock (Registry)
            Registry.RemoveAll(r => !r.TryGetTarget(out Engine_ClothBody? body) || ReferenceEquals(body, this));
    }

    /// <summary>
    /// Finishes a pending solve step (ClothSolveGate.CompleteOrSteal); a failed solve is logged and
    /// the skinned mesh kept.
    /// </summary>
    private void Collect()
    {
        if (_solveGate is not { HasPendingStep: true })
            return;
        try
        {
            _solveGate.CompleteOrSteal();
        }
        catch (Exception exc)
        {
            GD.PushError("[physics] cloth solve failed: " + exc.Message); // give up, keep the skinned mesh
        }
    }

    public override void _Process(double delta)
    {
        long frameStart = Stopwatch.GetTimestamp();

        // _stated: the guest supplies the poses; this side only draws them.
        if (_stated)
        {
            if (_patch != null && GetParent() is MeshInstance3D statedParent)
                DrawStated(statedParent);
            return;
        }

        if (_patch == null || _instances.Count == 0 || GetParent() is not MeshInstance3D parent)
        {
            Collect(); // no fresh solve will swap the buffers under that job
            return;
        }

        // A finished solve is uploaded first; a step still in flight skips this frame.
        Land();
        // The solve in flight reads the transforms, wind and palette written below, so they may
        // only change once it has finished.
        if (_solveGate is { HasPendingStep: true })
            return;

        if (!Bound(Peldelix.Entities.Engine_BodyVariants.SourceMesh(parent)))
        {
            // This mesh was replaced after capture, so the cloth asset no longer matches.
            // Skip it rather than draw cloth onto the new mesh.
            Visible = false;
            return;
        }

        Visible = parent.IsVisibleInTree();
        if (!Visible)
            return;

        EnsureSkeleton(parent);

        // Graduated LOD: full cloth inside the fade range, linear fade to the skinned pose at the range.
        bool candidate = true;
        // With Simulate off the weight is 0 but the body still counts as a candidate, so it is
        // refreshed on the faded schedule.
        float lodWeight = Simulate ? FadeWeight(parent, out candidate) : 0;

        // A faded body only refreshes every FarRefreshFrames frames, and not at all when it has no
        // skeleton or is out of view.
        bool bent = lodWeight > 0;
        if (!bent)
        {
            if (_skeleton == null || !candidate)
            {
                Interlocked.Increment(ref _slept);
                return;
            }
            // With FarRefreshFrames at 4, three frames return early and the fourth refreshes and
            // restarts the count.
            if (++_farFrames < FarRefreshFrames)
                return;
            _farFrames = 0;
        }

        PhysMat4 parentWorld = Engine_PhysicsMatrix.FromTransform3D(parent.GlobalTransform);
        Vector3 wind = Engine_Weather.WindWorld;

        if (_sleeping)
        {
            if (!Woken(parentWorld, wind))
            {
                Interlocked.Increment(ref _slept);
                return;
            }
            _sleeping = false;
        }

        float frameDt = Math.Clamp((float)delta, 0, FrameDtClamp);
        // At least one substep even at a zero delta, so subDt never exceeds 1 / SubstepRate =
        // 0.05 s: 0.016 s gives 1 step of 0.016 s, 0.1 s gives 2 steps of 0.05 s, and a 0.5 s
        // hitch clamps to 0.2 s, giving 4 steps of 0.05 s.
        float steps = MathF.Max(1, MathF.Ceiling(frameDt * SubstepRate));
        float subDt = frameDt / steps;

        for (int index = 0; index < _instances.Count; index++)
        {
            ClothInstance instance = _instances[index];
            instance.LodWeight = lodWeight;
            instance.WindDirWorld = PhysVec4.FromVector3(wind, 0);
            // The previous transform is saved before the new one is written, since Solve compares
            // the two for its teleport test.
            instance.XformPrev = instance.XformCur;
            instance.XformCur = parentWorld;

            FillPalette(index);
        }

        // A faded body still runs the solver with a zero step so its pose is repacked, but with
        // _jobStepped false it can never fall asleep.
        _jobDt = bent ? subDt : 0;
        _jobSteps = bent ? (int)steps : 1;
        _jobStepped = bent;
        (_solveGate ??= new ClothSolveGate(Solve)).Schedule();
        Interlocked.Increment(ref _stepped);
        Interlocked.Add(ref _mainTicks, Stopwatch.GetTimestamp() - frameStart);
    }

    //
    // Stated poses: the guest's own cloth, fetched per publish. No host solve runs.
    //

    /// <summary>
    /// Copies one publish's poses into the slot's buffers; drawing happens in DrawStated. False on a
    /// publish with no usable pose, so the caller retries later rather than binding an empty answer.
    /// </summary>
    private static bool Fetch(StatedPose pose, in HostBridge.GuestClothPiece stated)
    {
        // Each pose takes 12 floats per vertex, so 500 vertices need 6000; buffers only grow and
        // are reused across publishes.
        int needed = stated.VertexCount * 12;
        int posesOut = Math.Min(stated.PoseCount, pose.Poses.Length);
        int count = 0;
        for (int index = 0; index < posesOut; index++)
        {
            if (pose.Poses[index].Length < needed)
                pose.Poses[index] = new float[needed];
            int length = HostBridge.GetClothPieceVertices(stated.Key, index, pose.Poses[index], out double frame);
            // A pose whose vertex count does not match ends the fetch; the poses read before it
            // are kept.
            if (length != stated.VertexCount)
                break;
            pose.Frames[index] = frame;
            count++;
        }
        // With no pose read, key, sequence and counts keep their old values, so the next publish
        // is tried again.
        if (count == 0)
            return false;
        pose.PoseCount = count;
        pose.Key = stated.Key;
        pose.Sequence = stated.Sequence;
        pose.Fraction = -1; // recomputed against the guest frame the next draw reads
        pose.Older = -1;
        pose.Newer = -1;
        return true;
    }

    /// <summary>
    /// Draws the poses the guest states for this body's pieces: each piece is joined to the guest
    /// row of its model and record, a new publish is fetched, and the two poses around the draw tick
    /// are blended, packed and uploaded. The body shows while any piece is drawn.
    /// </summary>
    private void DrawStated(MeshInstance3D parent)
    {
        uint entity = parent.HasMeta(EntityAddressMeta)
            ? (uint)parent.GetMeta(EntityAddressMeta).AsInt64()
            : 0;
        int rows = HostBridge.GetEntityClothPieces(entity, _statedRows);
        double drawTick = Engine_DrawnFrame.DrawTick;
        Span<double> stamps = stackalloc double[4];
        UInt128 drawn = UInt128.Zero;
        bool packed = false;

        for (int index = 0; index < _statedPoses.Count && index < 128; index++)
        {
            StatedPose pose = _statedPoses[index];
            ClothPiece piece = _pieces[index];
            int row = -1;
            for (int candidate = 0; candidate < rows; candidate++)
            {
                HostBridge.GuestClothPiece statedRow = _statedRows[candidate];
                if (statedRow.Model == pose.Model
                    && Engine_ClothStated.Record(statedRow.Skinned, statedRow.Slot, piece.RigidRecords) == piece.Record)
                {
                    row = candidate;
                    break;
                }
            }
            if (row < 0)
            {
                if (!_unjoinedLogged && rows > 0)
                {
                    _unjoinedLogged = true;
                    GD.Print($"[cloth] {piece.ModelPath}: record {piece.Record} has no row among the guest's {rows} stated piece(s)");
                }
                pose.Drawn = false;
                continue;
            }

            HostBridge.GuestClothPiece stated = _statedRows[row];
            // A failed fetch keeps the previous publish, which is drawn while the guest still draws
            // the piece.
            if ((stated.Key != pose.Key || stated.Sequence != pose.Sequence) && stated.Drawn)
                Fetch(pose, in stated);
            pose.Drawn = stated.Drawn && pose.PoseCount > 0;
            if (!pose.Drawn)
                continue;
            drawn |= UInt128.One << index;

            for (int slot = 0; slot < pose.PoseCount; slot++)
                stamps[slot] = pose.Frames[slot];
            var (older, newer, fraction) = Engine_ClothStated.Locate(stamps[..pose.PoseCount], drawTick);
            if (older == pose.Older && newer == pose.Newer && fraction == pose.Fraction)
                continue;
            pose.Older = older;
            pose.Newer = newer;
            pose.Fraction = fraction;
            (pose.Min, pose.Max) = Engine_ClothStated.Blend(pose.Poses[older], pose.Poses[newer], fraction,
                piece.Asset.VertexCount, pose.Positions, pose.Normals, pose.Tangents);
            _patch!.Pack(index, pose.Positions, pose.Normals, pose.Tangents);
            packed = true;
        }

        bool shownChanged = drawn != _statedDrawn;
        _statedDrawn = drawn;
        if (packed)
        {
            _patch!.Upload();
            ApplyStatedBounds();
        }
        if (packed || shownChanged)
            SyncCollapse();
        Visible = drawn != UInt128.Zero && parent.IsVisibleInTree();
        if (drawn != UInt128.Zero && !_statedLogged)
        {
            _statedLogged = true;
            GD.Print($"[cloth] {parent.Name}: drawing {PopCount(drawn)} of {_statedPoses.Count} stated piece(s)");
        }
    }

    /// <summary>
    /// Grows <see cref="CustomAabb"/> to cover the bounds of every drawn stated pose.
    /// </summary>
    private void ApplyStatedBounds()
    {
        bool any = false;
        Vector3 unionMin = Vector3.Zero;
        Vector3 unionMax = Vector3.Zero;
        foreach (StatedPose pose in _statedPoses)
        {
            if (!pose.Drawn)
                continue; // hidden pieces cannot extend a visible body's bounds
            Vector3 lo = new(pose.Min.X, pose.Min.Y, pose.Min.Z);
            Vector3 hi = new(pose.Max.X, pose.Max.Y, pose.Max.Z);
            // Skips non-finite corners and inverted boxes whose minimum exceeds the maximum.
            if (!lo.IsFinite() || !hi.IsFinite() || lo.X > hi.X)
                continue;
            unionMin = any ? unionMin.Min(lo) : lo;
            unionMax = any ? unionMax.Max(hi) : hi;
            any = true;
        }
        if (!any)
            return;
        // Each side is at least 0.01 m, so a flat pose still has a volume.
        Aabb bounds = new(unionMin, (unionMax - unionMin).Max(new Vector3(0.01f, 0.01f, 0.01f)));
        // A zero size means no box has been set yet; a box that still holds the new one skips the
        // CustomAabb write.
        if (_bounds.Size != Vector3.Zero && _bounds.Encloses(bounds))
            return;
        // The new box replaces the old one with 0.25 m added on every side, so small motion stays
        // inside and does not rewrite it each frame.
        _bounds = bounds.Grow(0.25f);
        CustomAabb = _bounds;
    }

    private void Solve()
    {
        long solveStart = Stopwatch.GetTimestamp();

        // Allocated bytes of this solve, for the GC frame statistics.
        long clothBytes0 = GC.GetAllocatedBytesForCurrentThread();

        // Only a stepped body with no skeleton may fall asleep, once every instance has stayed
        // still for SleepAfterSteps steps.
        bool advance = _jobStepped && _skeleton == null;

        for (int index = 0; index < _instances.Count; index++)
        {
            ClothInstance instance = _instances[index];
            // Parent motion above the bound in one frame is a teleport: reset to the skinned pose.
            PhysVec4 step = PhysVec4.Sub(in instance.XformCur.R3, in instance.XformPrev.R3);
            // The row-3 difference of the current and previous transforms is over 1 m squared,
            // e.g. a 1.2 m jump gives 1.44, so the cloth restarts from the skinned pose instead of
            // whipping across the gap.
            if (PhysVec4.MSum3(in step, in step).X > TeleportResetDistanceSquared)
                instance.ResetToSkinned();
            Engine_ClothSolver.TransformCollidersToWorld(instance);
            for (int substep = 0; substep < _jobSteps; substep++)
            {
                Engine_ClothSolver.SimulateInstance(instance, _jobDt);
                // The body's motion over the frame is followed once, in the first substep.
                instance.XformPrev = instance.XformCur;
            }

            int collided = 0;
            foreach (PhysVec4 flag in instance.CollidedFlags)
                if (flag.X != 0)
                    collided++;
            instance.CollidedVertices = collided;

            PhysVec4[] drawn = _drawn[index];
            Engine_ClothSolver.DrawnPositions(instance, drawn);
            Engine_ClothSolver.ComputeNormals(instance, drawn);
            Engine_ClothSolver.ComputeTangents(instance, drawn);
            _patch!.Pack(index, drawn, instance.VertexNormals, instance.Tangents);
            // Sleep needs SleepAfterSteps consecutive still steps; any move above the threshold
            // restarts the count at 0.
            if (instance.LastMoveSquared < SleepMoveSquared)
                instance.StillSteps++;
            else instance.StillSteps = 0;
            advance &= instance.StillSteps >= SleepAfterSteps;
        }

        if (advance)
        {
            _sleeping = true;
            // Every instance got the same parent transform and wind this frame, so instance 0
            // stands for the whole body when Woken compares later.
            _sleptAt = _instances[0].XformCur;
            _sleptWind = new Vector3(_instances[0].WindDirWorld.X, _instances[0].WindDirWorld.Y, _instances[0].WindDirWorld.Z);
        }

        _lastSolveTicks = Stopwatch.GetTimestamp() - solveStart;
        Interlocked.Add(ref _solveTicks, _lastSolveTicks);

        Core.Engine_GcFrames.Note(ref Core.Engine_GcFrames.ClothBytes,
            System.GC.GetAllocatedBytesForCurrentThread() - clothBytes0);
    }

    /// <summary>The parent's transform or the wind moved since the body fell asleep, so it owes another step.</summary>
    private bool Woken(in PhysMat4 world, Vector3 wind)
    {
        // The thresholds are squared, so 1e-8 means a change above 1e-4 in the wind or in any
        // transform row wakes the body.
        if (wind.DistanceSquaredTo(_sleptWind) > WakeMoveSquared)
            return true;
        for (int row = 0; row < 4; row++)
        {
            PhysVec4 delta = PhysVec4.Sub(world[row], _sleptAt[row]);
            if (PhysVec4.MSum4(in delta, in delta).X > WakeMoveSquared)
                return true;
        }
        return false;
    }

    /// <summary>Packs every instance's drawn pose into the mesh outside a solve.</summary>
    private void PackAll()
    {
        for (int index = 0; index < _instances.Count; index++)
        {
            ClothInstance instance = _instances[index];
            PhysVec4[] drawn = _drawn[index];
            Engine_ClothSolver.DrawnPositions(instance, drawn);
            Engine_ClothSolver.ComputeNormals(instance, drawn); // after the positions it derives, like the solve
            Engine_ClothSolver.ComputeTangents(instance, drawn);
            _patch!.Pack(index, drawn, instance.VertexNormals, instance.Tangents);
        }
    }

    /// <summary>Grows <see cref="CustomAabb"/> to cover the bounds of every instance's drawn pose.</summary>
    private void ApplyBounds()
    {
        bool any = false;
        Vector3 unionMin = Vector3.Zero;
        Vector3 unionMax = Vector3.Zero;
        foreach (ClothInstance instance in _instances)
        {
            Vector3 lo = new(instance.BoundsMin.X, instance.BoundsMin.Y, instance.BoundsMin.Z);
            Vector3 hi = new(instance.BoundsMax.X, instance.BoundsMax.Y, instance.BoundsMax.Z);
            if (!lo.IsFinite() || !hi.IsFinite())
                continue;
            if (!any) { unionMin = lo; unionMax = hi; any = true; }
            else { unionMin = unionMin.Min(lo); unionMax = unionMax.Max(hi); }
        }
        if (!any)
            return;
        Aabb bounds = new(unionMin, (unionMax - unionMin).Max(new Vector3(0.01f, 0.01f, 0.01f)));
        if (_bounds.Size != Vector3.Zero && _bounds.Encloses(bounds))
            return;
        _bounds = bounds.Grow(0.25f);
        CustomAabb = _bounds;
    }

    //
    // Skeleton and skinning palette
    //

    /// <summary>Looks the parent's skeleton up again at once.</summary>
    public void RefreshSkeleton(MeshInstance3D parent)
    {
        _skeletonChecked = false;
        EnsureSkeleton(parent);
    }

    private void EnsureSkeleton(MeshInstance3D parent)
    {
        if (_skeleton != null && GodotObject.IsInstanceValid(_skeleton))
        {
            using NodePath current = parent.Skeleton;
            // The parent still points at the same live skeleton, so nothing needs looking up.
            if (ReferenceEquals(current.IsEmpty ? null : parent.GetNodeOrNull<Skeleton3D>(current), _skeleton))
                return;
        }
        // A body without a skeleton looks again only every 32nd frame.
        if (_skeletonChecked && _skeleton == null && (Engine_FramePhases.FrameIndex & 31) != 0)
            return;
        _skeletonChecked = true;

        using NodePath path = parent.Skeleton;
        Skeleton3D? skeleton = path.IsEmpty ? null : parent.GetNodeOrNull<Skeleton3D>(path);
        if (ReferenceEquals(skeleton, _skeleton))
            return;
        _skeleton = skeleton;
        _skin = parent.Skin;
        // Cached bind poses and inverse rests belong to the old skeleton and skin; emptying them
        // makes the next palette fill rebuild them.
        for (int index = 0; index < _inverseRest.Count; index++)
            _inverseRest[index] = Array.Empty<Transform3D>();
    }

    /// <summary>Fills one instance's bone poses and skinning rows from the current skeleton pose.</summary>
    private void FillPalette(int index)
    {
        ClothInstance instance = _instances[index];
        ClothPiece piece = _pieces[index];
        Skeleton3D? skeleton = _skeleton;
        int[] used = _usedBones[index];
        if (skeleton == null || used.Length == 0)
        {
            instance.BoneMatrices = Array.Empty<PhysVec4>();
            instance.BonePoses = Array.Empty<PhysMat4>();
            return;
        }

        // UsedBones returns the set sorted, so the last entry is the highest bone: used {2, 5, 9}
        // sizes BonePoses to 10 and BoneMatrices to 30 rows.
        int boneCount = used[used.Length - 1] + 1;
        if (instance.BonePoses.Length != boneCount)
        {
            // Fresh arrays start as identity, so bone slots no collider or driver uses stay
            // identity, never zero matrices.
            instance.BonePoses = new PhysMat4[boneCount];
            instance.BoneMatrices = new PhysVec4[boneCount * 3];
            for (int bone = 0; bone < boneCount; bone++)
            {
                Engine_PhysicsMatrix.LoadIdentity(ref instance.BonePoses[bone]);
                Engine_PhysicsMatrix.SkinRows(in instance.BonePoses[bone],
                    out instance.BoneMatrices[bone * 3], out instance.BoneMatrices[bone * 3 + 1], out instance.BoneMatrices[bone * 3 + 2]);
            }
        }

        // The skin's bind pose is used where one exists for this bone; otherwise the inverse
        // global rest stands in. Both are cached per instance until the skeleton changes.
        Transform3D[] inverseRest = _inverseRest[index];
        if (inverseRest.Length != boneCount)
        {
            inverseRest = new Transform3D[boneCount];
            Skin? skin = _skin;
            int bindCount = skin?.GetBindCount() ?? 0;
            foreach (int bone in used)
            {
                int skeletonBone = SkeletonBone(piece, bone, skeleton);
                int bindIndex = skeletonBone >= 0 && skin != null ? BindIndex(skin, bindCount, skeleton, skeletonBone) : -1;
                inverseRest[bone] = bindIndex >= 0 ? skin!.GetBindPose(bindIndex)
                    : skeletonBone >= 0 ? skeleton.GetBoneGlobalRest(skeletonBone).AffineInverse() : Transform3D.Identity;
            }
            _inverseRest[index] = inverseRest;
        }

        foreach (int bone in used)
        {
            int skeletonBone = SkeletonBone(piece, bone, skeleton);
            Transform3D pose = skeletonBone >= 0 ? skeleton.GetBoneGlobalPose(skeletonBone) : Transform3D.Identity;
            Transform3D bind = inverseRest[bone];
            Transform3D skinning = skeletonBone >= 0 ? pose * bind : Transform3D.Identity;
            instance.BonePoses[bone] = Engine_PhysicsMatrix.FromTransform3D(pose);
            PhysMat4 rows = Engine_PhysicsMatrix.FromTransform3D(skinning);
            Engine_PhysicsMatrix.SkinRows(in rows,
                out instance.BoneMatrices[bone * 3], out instance.BoneMatrices[bone * 3 + 1], out instance.BoneMatrices[bone * 3 + 2]);
        }
    }

    /// <summary>The skin bind whose bone is the given skeleton bone, or -1 when none is.</summary>
    private static int BindIndex(Skin skin, int bindCount, Skeleton3D skeleton, int skeletonBone)
    {
        for (int bind = 0; bind < bindCount; bind++)
        {
            string name = skin.GetBindName(bind);
            int bone = string.IsNullOrEmpty(name) ? skin.GetBindBone(bind) : skeleton.FindBone(name);
            if (bone == skeletonBone)
                return bind;
        }
        return -1;
    }

    /// <summary>The skeleton bone a cloth bone maps to, or -1 when it is outside the skeleton.</summary>
    private static int SkeletonBone(ClothPiece piece, int clothBone, Skeleton3D skeleton)
    {
        int[] remap = piece.BoneRemap;
        // Cloth bones past the remap table map to the skeleton bone of the same index.
        int bone = clothBone < remap.Length ? remap[clothBone] : clothBone;
        if (bone < 0 || bone >= skeleton.GetBoneCount())
            return -1;
        return bone;
    }

    /// <summary>
    /// Collapses each cloth surface whose hidden body surfaces are all hidden on the parent, or whose
    /// stated piece is not drawn; only surfaces whose state changed get a new override material.
    /// </summary>
    private void SyncCollapse()
    {
        if (_patch == null || GetParent() is not MeshInstance3D parent)
            return;
        UInt128 clusters = Engine_HiddenClusters.ClusterMask(parent);
        UInt128 collapse = UInt128.Zero;
        // Capped at 128 because each surface is one bit of a UInt128.
        for (int surface = 0; surface < _patch.SurfaceCount && surface < _pieces.Count && surface < 128; surface++)
        {
            UInt128 hidden = _pieces[surface].HiddenSurfaces;
            // A piece collapses only when every one of its hidden surfaces is hidden: hidden
            // 0b0110 collapses under clusters 0b0111 but not 0b0100, and an empty mask never
            // collapses this way.
            if ((hidden != UInt128.Zero && (clusters & hidden) == hidden) || (_stated && !_statedPoses[surface].Drawn))
                collapse |= UInt128.One << surface;
        }
        // Override materials are only touched for surfaces whose bit changed since the last apply.
        if (collapse == _appliedCollapse)
            return;
        for (int surface = 0; surface < _patch.SurfaceCount && surface < _pieces.Count && surface < 128; surface++)
        {
            UInt128 bit = UInt128.One << surface;
            if ((collapse & bit) != (_appliedCollapse & bit))
                SetSurfaceOverrideMaterial(surface, (collapse & bit) != UInt128.Zero ? Engine_HiddenClusters.CollapsedMaterial : null);
        }
        _appliedCollapse = collapse;
    }

    /// <summary>Puts every simulated piece back on its skinned pose and uploads it.</summary>
    public void ResetToSkinned()
    {
        if (_stated)
            return;
        // A pending solve is finished first so its result cannot overwrite the reset pose.
        Collect();
        foreach (ClothInstance instance in _instances)
            instance.ResetToSkinned();
        PackAll();
        _patch?.Upload();
        ApplyBounds();
    }

    /// <summary>Uploads the last finished step and stops processing.</summary>
    public void Freeze()
    {
        Land();
        _sleeping = true;
        SetProcess(false);
    }

    //
    // Diagnostics
    //

    private static int PopCount(UInt128 mask) =>
        System.Numerics.BitOperations.PopCount((ulong)(mask & ulong.MaxValue)) +
        System.Numerics.BitOperations.PopCount((ulong)(mask >> 64));

    /// <summary>The per-body cloth cost plus the per-frame totals since the previous call, which starts a new window.</summary>
    public static Dictionary<string, object> Describe()
    {
        List<Dictionary<string, object>> rows = new();
        double ticksToMs = 1000.0 / Stopwatch.Frequency;
        int sleeping = 0, vertices = 0;

        lock (Registry)
        {
            foreach (WeakReference<Engine_ClothBody> reference in Registry)
            {
                if (!reference.TryGetTarget(out Engine_ClothBody? body) || !GodotObject.IsInstanceValid(body))
                    continue;

                int bodyVertices = 0, collided = 0, iterations = 0;
                float residual = 0, weight = 0;
                List<string> meshNames = new();
                int statedDrawn = 0;
                // Only stated bodies fill _statedPoses and only simulated ones fill _instances, so
                // each body is counted by one of these loops.
                for (int index = 0; index < body._statedPoses.Count; index++)
                {
                    bodyVertices += body._pieces[index].Asset.VertexCount;
                    statedDrawn += body._statedPoses[index].Drawn ? 1 : 0;
                    string path = body._pieces[index].ModelPath;
                    int slash = path.LastIndexOf('/');
                    meshNames.Add(slash < 0 ? path : path[(slash + 1)..]);
                }
                for (int index = 0; index < body._instances.Count; index++)
                {
                    ClothInstance instance = body._instances[index];
                    bodyVertices += instance.PosCur.Length;
                    collided += instance.CollidedVertices;
                    iterations = Math.Max(iterations, instance.RelaxIterations);
                    residual = Math.Max(residual, instance.Residual);
                    // Every instance of a body gets the same weight each frame, so the last one
                    // stands for the body.
                    weight = instance.LodWeight;
                    string path = body._pieces[index].ModelPath;
                    int slash = path.LastIndexOf('/');
                    meshNames.Add(slash < 0 ? path : path[(slash + 1)..]);
                }
                vertices += bodyVertices;
                if (body._sleeping)
                    sleeping++;

                rows.Add(new Dictionary<string, object>
                {
                    ["node"] = body.GetParent()?.Name.ToString() ?? string.Empty,
                    ["models"] = meshNames,
                    ["pieces"] = body._pieces.Count,
                    ["stated"] = body._stated,
                    ["statedDrawn"] = statedDrawn,
                    ["vertices"] = bodyVertices,
                    ["visible"] = body.Visible,
                    ["rigged"] = body._skeleton != null,
                    ["weight"] = weight,
                    ["iterations"] = iterations,
                    ["residual"] = residual,
                    ["collided"] = collided,
                    ["sleeping"] = body._sleeping,
                    ["solveMs"] = body._lastSolveTicks * ticksToMs,
                    ["uploadMs"] = body._lastUploadTicks * ticksToMs,
                    ["position"] = body.GlobalPosition.ToString(),
                    ["aabb"] = body._bounds.ToString(),
                });
            }
        }

        // At least 1, so two calls in the same frame do not divide by zero.
        int frames = Math.Max(1, Engine.GetFramesDrawn() - _frames);
        Dictionary<string, object> totals = new()
        {
            ["bodies"] = rows.Count,
            ["sleeping"] = sleeping,
            ["vertices"] = vertices,
            ["framesSampled"] = frames,
            ["solveMsPerFrame"] = (_solveTicks * ticksToMs) / frames,
            ["uploadMsPerFrame"] = (_uploadTicks * ticksToMs) / frames,
            ["mainPrepMsPerFrame"] = (_mainTicks * ticksToMs) / frames,
            ["stepsPerFrame"] = _stepped / (double)frames,
            ["sleptPerFrame"] = _slept / (double)frames,
            ["laggedPerFrame"] = _lagged / (double)frames,
            ["distanceScale"] = ClothDistanceScale,
        };

        // Totals are per window, not per process lifetime.
        _solveTicks = _uploadTicks = _mainTicks = 0;
        _stepped = _slept = _lagged = 0;
        _frames = Engine.GetFramesDrawn();

        return new Dictionary<string, object> { ["totals"] = totals, ["bodies"] = rows };
    }

    /// <summary>
    /// One read-only Inspector line per bound piece, under a "Cloth" group.
    /// </summary>
    public override Godot.Collections.Array<Godot.Collections.Dictionary> _GetPropertyList()
    {
        var properties = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        if (_pieces.Count == 0)
            return properties;
        properties.Add(new Godot.Collections.Dictionary
        {
            ["name"] = "Cloth",
            ["type"] = (int)Godot.Variant.Type.Nil,
            ["usage"] = (int)Godot.PropertyUsageFlags.Group,
            ["hint_string"] = string.Empty,
        });
        for (int index = 0; index < _pieces.Count; index++)
            properties.Add(new Godot.Collections.Dictionary
            {
                ["name"] = "Piece " + (index + 1),
                ["type"] = (int)Godot.Variant.Type.String,
                ["usage"] = (int)(Godot.PropertyUsageFlags.ReadOnly | Godot.PropertyUsageFlags.Editor),
            });
        return properties;
    }

    public override Godot.Variant _Get(Godot.StringName property)
    {
        string name = (string)property;
        // Pieces are numbered from 1; any other name or number out of range returns an empty
        // Variant.
        if (!name.StartsWith("Piece ", StringComparison.Ordinal) || !int.TryParse(name["Piece ".Length..], out int piece)
                || piece < 1 || piece > _pieces.Count)
            return default;
        ClothAsset asset = _pieces[piece - 1].Asset;
        if (_stated)
        {
            StatedPose statedPose = _statedPoses[piece - 1];
            return $"{asset.VertexCount} verts, record {_pieces[piece - 1].Record}, stated by the guest, "
                + (statedPose.Drawn
                    ? $"drawn as cloth (publish {statedPose.Sequence}, {statedPose.PoseCount} pose(s), newest at guest frame {statedPose.Frames[0]:0.00})"
                    : "drawn skinned by the body");
        }
        ClothInstance instance = _instances[piece - 1];
        return $"{asset.VertexCount} verts, {asset.EdgeCount} edges, sim [{asset.SimBegin}..{asset.SimEnd}), {asset.Spheres.Length}s/{asset.Planes.Length}p/{asset.Capsules.Length}c/{asset.Boxes.Length}b "
            + $"colliders, {asset.WeldCount} welds, {instance.RelaxIterations} iter, "
            + $"residual {instance.Residual:0.####}, fade {instance.LodWeight:0.00}";
    }
}
