using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Peldelix.Animations;
using Peldelix.Entities;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Physics;
using Peldelix.Core;

namespace Peldelix.Game;

/// <summary>
/// The indoor-entity instancer. Each frame it asks HostBridge what is live for
/// the current cell and positions one Godot mesh instance per entity.
/// </summary>
public partial class GameEntities : Node3D
{
    /// <summary>
    /// No entries are added on construction.
    /// </summary>
    private readonly HashSet<uint> _offscreenDeferred = new();

    /// <summary>
    /// Starts at -1, which no array index can be, so no gate is held before the first assignment.
    /// </summary>
    private int _heldGate = -1;
    /// <summary>
    /// One counter per entry of RigPropMissNames, so index i here always refers to the name at
    /// index i there.
    /// </summary>
    private readonly int[] _rigPropMiss = new int[RigPropMissNames.Length];

    // When each phase first ran since its deadline came due.
    private readonly long[] _dueTicks = new long[DuePhaseNames.Length];

    // Authored attachments.
    private readonly Engine_EntityAttachments _attachments = new();

    // One entry per placed mesh — its MeshInstance3D and its base transform.
    private readonly List<(uint Uid, MeshInstance3D Node, Transform3D Base)> _attached = new();
    /// <summary>
    /// Starts at uint.MaxValue before any feed tick has been stored, so a real tick value compares
    /// unequal to it unless the tick itself reaches uint.MaxValue.
    /// </summary>
    private uint _feedTickApplied = uint.MaxValue;
    private readonly Dictionary<uint, MeshInstance3D> _nodes = new();
    /// <summary>
    /// Starts at -1, which is not a valid bone index, until a head bone is found.
    /// </summary>
    private int _headPositionBone = -1;
    // Per-entity mesh + skeleton.
    private readonly Dictionary<uint, Mesh> _meshes = new();
    private readonly Dictionary<uint, Engine_EntitySkeleton> _skeletons = new();
    private readonly Dictionary<uint, uint> _lastModelHash = new();
    // One guest entity → its fallen body.
    private readonly Dictionary<uint, Engine_DisarticulatedRig> _disarticulated = new();

    // Scratch reused every frame instead of allocated per entity. Case-insensitive
    // because entity bone names have been seen in either case.
    private readonly Dictionary<string, (Vector3 pos, Quaternion rot)> _capturedBonesScratch = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fixed at 256 slots and readonly, so it can never grow. A guest with more than 256 bones does
    /// not fit, unlike _restGlobalsScratch below, which can be replaced with a larger array.
    /// </summary>
    private readonly Vector3[] _guestBonesScratch = new Vector3[256];
    // Per-bone rest transforms, reused every frame.
    private Transform3D[] _restGlobalsScratch = new Transform3D[256];
    // The last real frame's delta.
    private float _lastFrameDelta = 1f / 60f;

    // Fallen remains.
    private readonly Engine_CorpseManager _corpses = new();

    // Rigid entities the guest has shown visibly live but that are still walking
    // their own dead state.
    private readonly HashSet<uint> _sawEtherealAlive = new();

    // Per-corpse animation cache.
    private sealed class DeadCorpseTrack
    {
        public uint RecordHash;
        public string ModelPath;
        public bool RecordExcluded;
        public bool SawVisibleWhileDead;
        public bool FadePinned;
        public bool HasPinnedPos;
        public Vector3 PinnedPos;
        public float DeathAge;
        /// <summary>
        /// Dead-look tracking begins from Constructed until a real appearance is recorded.
        /// </summary>
        public HostBridge.EntityAppearance LastDeadLook = HostBridge.EntityAppearance.Constructed;
    }
    private readonly Dictionary<uint, DeadCorpseTrack> _deadCorpseState = new();

    // A corpse whose placement stamp changed while off screen.
    private sealed class PendingCrumble
    {
        public ulong UniqueId;
        public Transform3D EntityWorld;
        // The body's motion at the instant the mode changed.
        public Vector3 InheritedVelocity;
        /// <summary>
        /// Uses the same case-insensitive comparer as _capturedBonesScratch, so bone names copied
        /// between the two resolve to the same keys in both.
        /// </summary>
        public readonly Dictionary<string, (Vector3 pos, Quaternion rot)> Bones =
            new(StringComparer.OrdinalIgnoreCase);
    }
    private readonly Dictionary<uint, PendingCrumble> _pendingCrumble = new();

    private readonly HashSet<uint> _seen = new();
    /// <summary>
    /// Empty until an unknown-placement signature has been computed.
    /// </summary>
    private string _unknownSignature = string.Empty;
    // Job completion queue. Owner thread (PositionFromHost) drains once per frame.
    private readonly ConcurrentQueue<Action> _completions = new();
    /// <summary>
    /// Keys are compared ordinally and case-sensitively, unlike the bone-name dictionaries.
    /// </summary>
    private readonly HashSet<string> _compositeJobs = new(StringComparer.Ordinal);
    private readonly HashSet<uint> _meshJobs = new();
    private List<HostBridge.GuestEntity> _lastEntities = new();
    /// <summary>
    /// Holds the shared empty array rather than null, so it can be enumerated before the first
    /// frame fills it.
    /// </summary>
    private HostBridge.UnknownPlacement[] _lastUnknownVtables = Array.Empty<HostBridge.UnknownPlacement>();
    // Retirement-queue workers.
    private readonly Engine_RegionWorkers _retirementWorkers = new();

    // Serial walk time per structural row.
    private readonly long[] _rowTicks = new long[4];
    /// <summary>
    /// Sized 4 to match _rowTicks and _stillRows, so one row index addresses all three arrays.
    /// </summary>
    private readonly int[] _rowCounts = new int[4];
    /// <summary>
    /// -1 means no row is open, because it lies outside the four row indices.
    /// </summary>
    private int _rowOpen = -1;
    // The rows whose serial walk is closed at a count of zero, and their combined
    // cost.
    private readonly int[] _stillRows = new int[4];
    private int _stillTicksThisWalk = 30;
    private readonly Dictionary<uint, Engine_ClipAnimator> _clipAnimators = new();
    /// <summary>
    /// NaN compares unequal to every position, itself included, so an equality test against it
    /// fails until a real hero position is stored.
    /// </summary>
    private Vector3 _lastHeroZonePos = new(float.NaN, float.NaN, float.NaN);
    // Structural facts per settled child.
    private readonly Dictionary<uint, ChildFacts> _childFacts = new();
    // The settled children's MeshInstance3Ds for this walk.
    private readonly Dictionary<uint, MeshInstance3D> _followers = new();
    // Node → local transform at their pose stage.
    private readonly Dictionary<uint, Transform3D> _attachedStated = new();
    // Attached bodies that went down this walk and that Apply's action loop must
    // not walk again in the same pass.
    private readonly HashSet<uint> _justDetached = new();
    // Scratch reused every walk.
    private readonly List<uint> _unfollowed = new();
    // A hero-rooted child into an entity not yet in the index.
    private readonly HashSet<uint> _unrigged = new();
    // A hero-rooted child waiting for its own entity to enter the index.
    private readonly HashSet<uint> _awaitingRig = new();
    private readonly Dictionary<uint, float[]> _drawRanges = new();

    private readonly HashSet<uint> _rigged = new();
    /// <summary>
    /// -1 means no count is recorded yet, since no real count is negative and the first count
    /// always differs from it.
    /// </summary>
    private int _lastCount = -1;
    /// <summary>
    /// Starts true so place hides are built on the first walk.
    /// </summary>
    private bool _dirtyPlaceHides = true;
    // The addresses Watch keeps reconciled on every walk (Due answers true for them).
    private readonly HashSet<uint> _watched = new();
    private readonly HashSet<uint> _liveRecords = new();
    private readonly HashSet<uint> _deactivatedLayers = new();
    private readonly HashSet<uint> _drawnRecords = new();
    private readonly List<(string Place, Vector3 Pos)> _drawnPlaces = new();
    private readonly List<(uint Uid, string ModelPath)> _drawnKeys = new();
    private readonly Dictionary<uint, (Engine_StaticTwins.Adoption A, ulong FacingV)> _adoptions = new();
    private readonly Dictionary<Mesh, int> _dominantBones = new();
    private readonly Dictionary<uint, string> _modelKeys = new();
    private readonly Dictionary<uint, ulong> _nodeUid = new();
    private readonly List<uint> _gone = new();
    private readonly Dictionary<uint, int> _stubReturns = new();
    private readonly Dictionary<uint, (ulong UniqueId, uint[] Eyes)> _eyes = new();
    private readonly Dictionary<uint, (uint Model, uint[] Eyes, uint[] Combined)> _bodyAndEyes = new();
    private readonly Dictionary<uint, (uint Generation, HostBridge.GuestPartMorph[] Morphs)> _partMorphs = new();
    private readonly Dictionary<uint, (uint Generation, HostBridge.GuestTextureComposite[] Layers)> _textureLayers = new();
    private readonly Dictionary<uint, (uint[] Body, uint[] Interior)> _multiMeshSplit = new();
    private readonly Dictionary<uint, Godot.Mesh> _interiorMeshesPending = new();
    private readonly Dictionary<uint, MeshInstance3D> _interiorNodes = new();
    private readonly Dictionary<uint, uint[]> _compositeParts = new();
    private readonly Dictionary<uint, ulong> _nothingToDraw = new();
    private readonly Engine_EntitySkipIndex _skipIndex = new();
    private int _skipAttachmentsVersion = -1;
    // Shown mesh per child node.
    private readonly Dictionary<uint, Mesh> _nodeMesh = new();
    private readonly Dictionary<uint, int> _still = new();
    private readonly Dictionary<Mesh, bool> _meshHasCloth = new();
    private readonly HashSet<uint> _relit = new();
    private readonly Dictionary<uint, uint[]> _meshParts = new();
    private readonly Dictionary<ulong, Mesh> _composedBySignature = new();
    private readonly Dictionary<ulong, string> _composedKeyBySignature = new();
    // Per composite name.
    private readonly Dictionary<string, int> _compositeFailures = new();
    private readonly Dictionary<string, Mesh> _composed = new();
    // Per uid, across walks: consecutive walks the entity spent with a record
    // present and extents still empty.
    private readonly Dictionary<uint, int> _extentHeldStreak = new();
    // uid → node + transform written this walk.
    private readonly Dictionary<uint, (MeshInstance3D Node, Transform3D Drawn)> _written = new();
    // Measured AABB per distinct shown mesh.
    private readonly Dictionary<ulong, Aabb> _meshAabbCache = new();
    private readonly Dictionary<uint, (MeshInstance3D Node, Aabb MeshData)> _entityAabbCache = new();
    // Entities whose node has to move every walk rather than hold still.
    private readonly HashSet<uint> _movers = new();
    private readonly List<uint> _arrived = new();
    // Per-walk scratch.
    private readonly HashSet<uint> _reblending = new();
    // Entities that either posted work or carry an already-resolved pose.
    private readonly HashSet<uint> _animating = new();
    /// <summary>
    /// A single batch instance is reused across walks rather than allocated per frame.
    /// </summary>
    private readonly Peldelix.Animations.Engine_ClipAnimator.PoseBatch _poseBatch = new();
    private readonly List<(uint, MeshInstance3D, Engine_EntitySkeleton)> _afterPose = new();
    private readonly Dictionary<uint, uint> _entityLightZone = new();
    private readonly Dictionary<uint, uint> _entityLayers = new();
    // True only for a walk that ran its tick and poured the results.
    private bool _tickCompletedThisWalk = true;
    // One sphere per live record: (node instance id, sphere or null).
    private readonly Dictionary<uint, (uint NodeId, (Vector3 Center, float Radius)? Sphere)> _viewSpheres = new();
    // Hashes of this tick's collected entities.
    private readonly Dictionary<uint, uint> _collectedKeys = new();
    // Seconds since _collectedKeys was rebuilt; the maximum forces the first
    // walk to build.
    private double _collectedKeysAge = double.MaxValue;
    // The per-walk views.
    private sealed class PoseView
    {
        public Vector3 Eye;
        /// <summary>
        /// The null-forgiving initializer leaves this null until a camera is assigned, so it must
        /// be set before the view is used.
        /// </summary>
        public Camera3D Camera = null!;
        /// <summary>
        /// Six planes, one for each side of the view frustum.
        /// </summary>
        public readonly Plane[] Planes = new Plane[6];
        // The frame the planes were last computed for.
        public ulong PlanesFrame = ulong.MaxValue;
    }
    /// <summary>
    /// Exactly two views, at index 0 and index 1.
    /// </summary>
    private readonly PoseView[] _poseViews = { new(), new() };
    private readonly Dictionary<uint, ulong> _rigSeenMs = new();
    private readonly Dictionary<uint, ulong> _boneWriteAskedMs = new();
    private readonly Dictionary<uint, (Vector3 Position, long Frame)> _lastLit = new();
    // One animation body per record the tick pours.
    private readonly Dictionary<uint, Peldelix.Core.Engine_TickTimeline> _bodies = new();
    // Per-sample trace entries.
    private readonly List<(ulong, uint, Vector3, Vector3, Vector3, double, double)> _trace = new();
    // The view last shown.
    private readonly Dictionary<uint, HostBridge.EntityAppearance> _lastLook = new();
    // Trailing identical-state frames.
    private readonly int[] _stateRepeats = new int[4];
    /// <summary>
    /// Each facing histogram has four buckets and is indexed the same way as _facingBuckets.
    /// </summary>
    private readonly int[] _facingBucketsComposite = new int[4];
    private readonly int[] _facingBucketsNamed = new int[4];
    private readonly Dictionary<uint, Vector3> _lastPosition = new();
    private readonly int[] _facingBuckets = new int[4];
    private readonly Engine_DynamicFootBones _heroFeet = new();

    /// <summary>
    /// Godot creates nodes through a parameterless constructor. All state is set by the field
    /// initializers above.
    /// </summary>
    public GameEntities()
    {
    }

    /// <summary>
    /// As a readonly record struct it compares by value across all five fields, including the mesh
    /// and node references.
    /// </summary>
    private readonly record struct ChildFacts(MeshInstance3D Node, Mesh Shown, int IndexVersion, string Model, bool Furniture);

    /// <summary>
    /// ExceptionDispatchInfo lets a failure captured while preloading be rethrown later with its
    /// original stack trace. Mesh is meant to be used only when no error was captured.
    /// </summary>
    private readonly record struct PreloadedPart(Mesh Mesh, System.Runtime.ExceptionServices.ExceptionDispatchInfo Error);
}
