using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;

namespace Peldelix.Game;

/// <summary>
/// The state of the entity walk that the other pieces read and count into: the walk's settings
/// (read from the config by ReloadWalkConfig or set by the debug server), the figures the debug
/// server publishes, and the per-walk counters behind them.
/// </summary>
public partial class GameEntities
{
    // Names of the meta an entity node carries: its model hash and its `.save` record.
    public const string MetaEntityModel = "entity_model";
    public const string MetaEntityRecord = "entity_record";

    // The child that draws a building's interior.
    private const string InteriorChildName = "Interior";

    // Padding in metres around a rig's bone extent, for the skin that hangs off the bones.
    private const float BoneSkinMargin = 0.1f;

    // A stated extent is grown by this much so small movements stay inside it.
    private const float ExtentHysteresis = 0.25f;

    // Composite and mesh builds running off the main thread at once.
    private const int InFlightLimit = 4;

    // Surface parts created in one frame.
    private const int MaxCreationsPerFrame = 32;

    // A guest position past this on any axis is not a real placement.
    private const float MaxPlacementCoordinate = 100000f;

    // The spread of still entities over the walks: the address hash is shifted down by this.
    private const int DueHashShift = 16;

    // How long a rig that left every view keeps posing.
    private const ulong RigHoldMs = 500;

    // Margin in metres of the view test for rigs.
    private const float RigViewMargin = 1f;

    // The phases the row timing records: one per row of OpenRow.
    private static readonly string[] RowPhaseNames = { "ent.row.character", "ent.row.rigprop", "ent.row.changed", "ent.row.still" };

    // The phases the due timing records: still entities whose recheck came due.
    private static readonly string[] DuePhaseNames = { "ent.due.still" };

    // Why a rig prop was not held, one counter each (_rigPropMiss).
    private static readonly string[] RigPropMissNames = { "notIndexed", "moved", "changed", "unsettled" };

    /// <summary>The static twins of the region, retired as their entities are drawn.</summary>
    public Engine_StaticTwins Twins { get; init; }

    // Walk settings.
    public static bool SkipIndexEnabled;
    public static int StillReconcileScale = 1;
    public static float FarRigPoseHz;
    public static bool FarRigPoseSpread = true;
    public static double EntityCreateBudgetMs;
    public static float PoseFullRateRadius = AndroidRuntime.AndroidPoseRate.GameRadius;
    public static int OffscreenRigWalks = 1;
    public static bool FeedEveryFrame;
    public static bool HoldRigProps = true;
    public static bool HoldBuildings = true;
    public static bool SkipHeroRendering;

    // Figures the debug server publishes.
    public static long AttachedOnStated;
    public static long BlendedEntities;
    public static long LiveOnlyEntities;
    public static long NonUnitRotations;
    public static long FarRigsHeld;
    public static long FarRigsWritten;
    public static long FeedFramesSkipped;
    public static long SkipIndexHits;
    public static long SkipIndexHeld;
    public static int LastWalkEntities;
    public static int LastWalkPosed;
    public static int LastWalkPosedWritten;
    public static int LastWalkPastPrologue;
    public static int LastWalkMovers;
    public static int LastWalkRigs;
    public static int LastWalkNodes;
    public static int LastWalkAttached;
    public static int LastWalkRigPropsHeld;
    public static int LastWalkBuildingsHeld;
    public static int LastWalkReparked;
    public static int OffscreenDeferred;
    public static readonly int[] TimedRowCounts = new int[4];
    public static readonly int[] TimedStillRows = new int[4];
    private static int[] _rigPropMissPublished = new int[RigPropMissNames.Length];
    private static long _creationsDeferred;
    private static long _unchangedSkippedTotal;

    // Where each guest player renders, by entity address.
    private static readonly Dictionary<uint, (Vector3 Position, Quaternion Rotation)> _guestPlacements = new();

    // The part paths of a source mesh, and of a model hash.
    private static readonly ConditionalWeakTable<Mesh, string[]> _partPathsByMesh = new();
    private static readonly Dictionary<uint, string[]> _partPathsByModelHash = new();

    // The guest's principal entities this walk; 0 where there is none.
    private (uint Hero, uint GuestHero, uint SyncedProxy, uint GuestProxy, uint Target, uint Scout,
        uint Materialise, uint PlayerBrain) _principals;

    private Engine_EntityBatches _batches;
    private SubViewport _closeup;
    private readonly List<uint> _dynamicCasterAddresses = new();
    private static readonly List<Vector3> _dynamicCasterPositions = new();
    private int _poseViewCount;
    private int _offscreenDeferredThisWalk;
    private float _farRigHz;
    private double _farRigFromSeconds;
    private double _farRigToSeconds;
    private uint _traceAddress;
    private int _traceRemaining;
    private bool _everSettled;
    private bool _reconciledOnce;
    private bool _walkedWhileWorldActive;
    private int _awaitingBuild;
    private int _awaitingCreate;
    private int _awaitingStub;
    private int _rigReports;
    private int _alignReports;
    private long _builtParts;
    private long _multiMeshParts;
    private long _locomotionDriven;
    private long _compositePartsDrawn;
    private long _compositePartsMissing;
    private long _compositePartsUnresolved;
    private long _compositesMorphed;
    private long _extentOverflow;
    private long _extentHeld;
    private long _extentStated;

    // The game's clock against Godot's (SampleSimClock).
    private ulong _simClockStartMsec;
    private uint _simTickLast;
    private long _simAdvances;
    private long _simStatesSkipped;
    private int _framesOnThisState;
    private long _renderFrames;

    // Travel against facing (SampleFacing).
    private long _positionJumps;
    private long _positionSamples;
    private float _worstJump;
    private long _facingSamples;
    private double _facingSum;
    private int _facingPairs;

    // The due row nested in a still row: -1 while none is open.
    private int _dueOpen = -1;
    private long _dueOpenFrom;

    public override void _EnterTree()
    {
        Current = this;
        Instance = this;
        // The entities come up with the level: the models built while it loads are counted until
        // the load cover is released (ReportLoadBuilds).
        Engine_LoadEntityBuilds.Collecting = true;
        // The walk settings are read once, then follow the config's live changes.
        if (_walkConfigHooked) return;
        _walkConfigHooked = true;
        foreach (string name in new[] { "entity_skip_index", "motion_arrival_fit", "entity_still_reconcile_scale",
            "far_rig_pose_hz", "entity_create_budget_ms", "far_rig_pose_spread" }) ReloadWalkConfig(name);
        Engine_PeldelixConfig.OnConfigChanged += (name, _) => ReloadWalkConfig(name);
    }

    private static bool _walkConfigHooked;

    /// <summary>Ends the count of the level load's model builds and reports it.</summary>
    public void ReportLoadBuilds()
    {
        Engine_LoadEntityBuilds.Collecting = false;
        GD.Print("[game-entities] level load builds: " + Engine_LoadEntityBuilds.Take());
    }

    /// <summary>Opens the due row of a still entity whose recheck came due.</summary>
    private void OpenDueRow(bool due, long from)
    {
        if (!due) return;
        _dueOpen = 0;
        _dueOpenFrom = from;
    }

    private void CloseDueRow()
    {
        if (_dueOpen < 0) return;
        _dueTicks[_dueOpen] += System.Diagnostics.Stopwatch.GetTimestamp() - _dueOpenFrom;
        _dueOpen = -1;
    }

    private void RecordDuePhases(double toMs)
    {
        for (int i = 0; i < DuePhaseNames.Length; i++)
        {
            Engine_FramePhases.Record(DuePhaseNames[i], _dueTicks[i] * toMs, false);
            _dueTicks[i] = 0;
        }
    }

    /// <summary>Publishes this walk's rig prop misses for the debug server.</summary>
    private void PublishRigPropMiss() => _rigPropMissPublished = (int[])_rigPropMiss.Clone();

    /// <summary>The last walk's rig prop misses by reason.</summary>
    public static Dictionary<string, int> RigPropMissCounts()
    {
        var counts = new Dictionary<string, int>();
        for (int i = 0; i < RigPropMissNames.Length; i++)
            counts[RigPropMissNames[i]] = _rigPropMissPublished[i];
        return counts;
    }

    /// <summary>The node drawing an entity, or null.</summary>
    public MeshInstance3D NodeFor(uint address) =>
        _nodes.TryGetValue(address, out var node) && IsInstanceValid(node) ? node : null;

    /// <summary>The drawn height of an entity above its origin, or null when it is not drawn.</summary>
    public float? DrawnHeight(uint address)
    {
        if (NodeFor(address) is not { } node) return null;
        return node.GetAabb().End.Y * node.GlobalTransform.Basis.Scale.Y;
    }

    /// <summary>The mesh, world pose and visibility layers an entity is drawn with, for the decorate
    /// ghost and picking; false when it has no live node in the tree or no mesh.</summary>
    public bool TryDecorationGeometry(uint address, out Mesh mesh, out Transform3D pose, out uint layers)
    {
        if (NodeFor(address) is { Mesh: { } drawn } node && node.IsInsideTree())
        {
            mesh = drawn;
            pose = node.GlobalTransform;
            layers = node.Layers;
            return true;
        }
        mesh = null;
        pose = Transform3D.Identity;
        layers = 0;
        return false;
    }

    /// <summary>A building's interior child (see SyncInteriorMesh): its mesh and world pose.</summary>
    public bool TryDecorationInterior(uint building, out Mesh mesh, out Transform3D transform)
    {
        if (_interiorNodes.TryGetValue(building, out var interior) && IsInstanceValid(interior)
            && interior.IsInsideTree() && interior.Mesh is { } drawn)
        {
            mesh = drawn;
            transform = interior.GlobalTransform;
            return true;
        }
        mesh = null;
        transform = Transform3D.Identity;
        return false;
    }
}
