/*
 * Builds a Godot Skeleton3D from a model rig, pairs each model bone with a guest bone (by tree
 * path when guest parents are given, otherwise by name) and poses it from the guest's pose so the
 * bound skin deforms. Each Follow call reads the guest pose through HostBridge and screens it:
 * missing, torn, wrong bone count, unknown space, local-looking votes and implausible values are
 * each counted and dropped. Accepted poses are stored as model-space transforms in a small pool of
 * buffers, keyed by timestamps in an Engine_StampRing. WriteBlended finds the draw tick between
 * two stamps, interpolates, turns globals into parent-relative locals and writes them to the
 * skeleton and, when due, its shadow, then folds per-bone scales into the skin's bind poses. The
 * static counters are shared by every instance, and BeginFrame resets the per-frame ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Godot;
using Peldelix.Animations;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Models;

namespace Peldelix.Entities;

/// <summary>
/// The guest's own skeleton for one entity: a <see cref="Skeleton3D"/> built from the model's rig,
/// whose bones are matched to the guest's bones and posed from the guest's pose each frame, so the
/// skin bound to the mesh deforms with it.
/// </summary>
public sealed class Engine_EntitySkeleton
{
    /// <summary>
    /// Node created in Build and owned by this instance; WriteBlended and ApplyModelSpacePoses
    /// write its bone poses.
    /// </summary>
    private readonly Skeleton3D _skeleton;
    /// <summary>
    /// True when the shadow skeleton last got the same locals as _skeleton; ForgetLastPose clears
    /// it, and IsSettled needs it.
    /// </summary>
    private bool _shadowSynced;
    private readonly Engine_MdlRig _rig;
    /// <summary>
    /// Indexed by model bone, holding the paired guest bone or -1; unmapped bones are skipped by
    /// every pose write and keep the rig rest that SetRest set.
    /// </summary>
    private readonly int[] _modelToGuest;

    /// <summary>Entities with no pose record this frame.</summary>
    public static int NoPose;
    /// <summary>Poses read torn.</summary>
    public static int TornPoses;
    /// <summary>Poses whose bone count did not match the guest skeleton.</summary>
    public static int CountMismatch;
    /// <summary>The most recent count mismatch's pair, (have, want).</summary>
    public static (int Have, int Want) LastMismatch;
    /// <summary>Poses whose space was neither local nor model.</summary>
    public static int NeverPosed;
    /// <summary>Worst scale reading of the last frame.</summary>
    public static float WorstScaleDeviation;
    /// <summary>Bones whose translation length matches their local offset.</summary>
    public static int BonesLookingLocal;
    /// <summary>Bones whose translation length matches their distance from the root.</summary>
    public static int BonesLookingModel;
    /// <summary>Rigs whose composition read the translation as local, multiplying by the parent.</summary>
    public static int RigsLocalBranch;
    /// <summary>Rigs that read it as model space already, parent untouched.</summary>
    public static int RigsModelBranch;

    /// <summary>
    /// Model-space transforms built from local guest data, indexed by guest bone, allocated with
    /// room for 256 only when the compose-local branch runs.
    /// </summary>
    private Transform3D[] _composed;
    private readonly int _guestBones;
    /// <summary>
    /// Read from the environment on first use and then shared by every instance for the rest of the
    /// process.
    /// </summary>
    private static bool? _bindOnly;
    private static bool? _composeLocal;
    /// <summary>
    /// Inverse of each bone's global rest, taken once in the constructor; SetBoneScales puts a
    /// scale basis in front of it to form each bind pose.
    /// </summary>
    private readonly Transform3D[] _inverseRest;
    /// <summary>
    /// Scale last written into each bind pose, starting at one, so a repeated scale skips the
    /// SetBindPose call.
    /// </summary>
    private readonly Vector3[] _skinScale;
    public static long SkinScaleWrites;
    /// <summary>
    /// Largest rest distance of any bone from the skeleton origin, floored at 0.25; LocalVotes uses
    /// 2% of it as the tie tolerance.
    /// </summary>
    private readonly float _restReach;
    public static int ImplausiblePoses;
    /// <summary>
    /// Translation length above which Plausible refuses a pose and TrySampleGuestWorldBones skips a
    /// bone.
    /// </summary>
    public const float MaxBoneCoordinate = 10000f;
    /// <summary>
    /// Created on first use by IsPosedPredicate, so repeated reads hand back one delegate.
    /// </summary>
    private Func<int, bool> _isPosedPredicate;
    /// <summary>
    /// Shared caps: at most 12 refusal lines and 12 jump lines are printed across all instances.
    /// </summary>
    private static int _refusalsLogged;
    private static int _jumpsLogged;
    /// <summary>
    /// Consecutive poses voted local; reset once a pose gets past the vote, and the streak is
    /// logged when it reaches LocalStuckFrames.
    /// </summary>
    private int _localReads;
    private const int LocalStuckFrames = 300;
    public static int LocalStuckRigs;
    public static int LocalPosesHeld;
    public static int FlagLocalDataModel;
    public static int MixedPosesHeld;
    public static int PoseJumps;
    public static int PoseChanges;
    public static int PoseApplies;
    /// <summary>
    /// Per-instance copies of PoseChanges and PoseApplies, read through ChangeCounts.
    /// </summary>
    private int _myChanges;
    private int _myApplies;
    /// <summary>
    /// Last translation and rotation per guest bone (room for 256), used to detect change and
    /// jumps; the valid flag is false until a pose is seen and after ForgetLastPose or a dropped
    /// changed pose.
    /// </summary>
    private Vector3[] _lastTranslation;
    private Quaternion[] _lastRotation;
    private bool _lastTranslationValid;
    /// <summary>
    /// For each model bone, the guest index of its model parent or -1, built once when LocalVotes
    /// first runs.
    /// </summary>
    private int[] _voteParents;
    /// <summary>
    /// ProbeBonesOut checks only every 64th call and reports at most once per instance.
    /// </summary>
    private bool _bonesOutReported;
    private int _bonesOutTicks;
    public static double ReadMs;
    public static double WriteMs;
    /// <summary>
    /// Set when the morph record read differed from the one before it, so TakeFoldedLanes reads
    /// again next time even if no lane changed.
    /// </summary>
    private bool _foldPending;
    /// <summary>
    /// The ring holds six stamps and the pool seven buffers; FreeBuffer checks at most five live
    /// slots, so some buffer is unreferenced when a new one is needed.
    /// </summary>
    private const int PoseSlots = 6;
    private const int PoseBuffers = 7;
    /// <summary>
    /// Pool of transform arrays indexed by model bone, holding model-space transforms in Godot axes
    /// with unit scale; created on first use.
    /// </summary>
    private Transform3D[][] _buffers;
    /// <summary>
    /// Per-write scratch of bone globals, filled in bone order so each parent is ready before its
    /// children.
    /// </summary>
    private Transform3D[] _globals;
    public static long AlphaAtZero;
    public static long AlphaBetween;
    public static long AlphaAtOne;
    public static long BlendedPoses;
    public static long HeldPoses;
    /// <summary>
    /// _alphaAt indexes AlphaRing through its low eight bits; _lastNotedUsec throttles NoteAlpha.
    /// </summary>
    private static int _alphaAt;
    private static ulong _lastNotedUsec;
    /// <summary>
    /// Span handed to _poses.Locate with the draw tick; Locate decides from it when a pose counts
    /// as stale.
    /// </summary>
    private const uint StaleSpanTicks = 4u;
    /// <summary>
    /// Buffer version and whether that write was unblended; with _wroteBuffer they let WriteBlended
    /// skip writing the same content twice.
    /// </summary>
    private int _wroteVersion;
    private bool _wroteSettled;
    public static long WritesSkipped;
    /// <summary>
    /// Cached parent inverses for one write; _inverted marks which are filled, so each parent is
    /// inverted at most once per write.
    /// </summary>
    private Transform3D[] _inverses;
    private bool[] _inverted;
    /// <summary>
    /// Scratch for composing local guest data, indexed by guest bone and sized 256 on first use.
    /// </summary>
    private Quaternion[] _rotation;
    private Vector3[] _translation;
    private Vector3[] _scale;

    private readonly bool _reachIncludesGuestRest =
        Engine_TitleGame.Active.Rig.ReachIncludesGuestRest;

    /// <summary>
    /// -2 means the hip bone has not been searched for yet, -1 means none was found; PoseYawDegrees
    /// fills it in.
    /// </summary>
    private int _hipBone = -2;
    /// <summary>
    /// Process frame of the last pose write; Reblend compares against it so a bone set is written
    /// at most once per frame that way.
    /// </summary>
    private ulong _blendedFrame = ulong.MaxValue;
    /// <summary>
    /// Per-bone scales and morph records captured together by TakeFoldedLanes; empty until the
    /// first capture.
    /// </summary>
    private Vector3[] _foldedLane = Array.Empty<Vector3>();
    private Vector3[] _foldedRecord = Array.Empty<Vector3>();
    /// <summary>
    /// Morph record per model bone from the previous read, compared with the next read to judge
    /// stability.
    /// </summary>
    private Vector3[] _recordRead = Array.Empty<Vector3>();
    private Vector3[] _recordByGuest = Array.Empty<Vector3>();
    /// <summary>
    /// Bumped whenever a buffer is refilled, so a reused buffer index is not mistaken for content
    /// already written.
    /// </summary>
    private readonly int[] _bufferVersion = new int[PoseBuffers];
    /// <summary>
    /// Stamp ring of PoseSlots entries; the slot index it returns selects an entry of _slotBuffer.
    /// </summary>
    private readonly Engine_StampRing _poses = new Engine_StampRing(PoseSlots);
    /// <summary>
    /// For each ring slot, the pool buffer holding its transforms; an unchanged pose shares its
    /// buffer with the slot before it.
    /// </summary>
    private readonly int[] _slotBuffer = new int[PoseSlots];
    /// <summary>
    /// Newest per-model-bone scale in Godot axis order, pushed into the bind poses by WriteBlended.
    /// </summary>
    private Vector3[] _newestScale = Array.Empty<Vector3>();
    /// <summary>
    /// Buffer of the last full write, -1 before any.
    /// </summary>
    private int _wroteBuffer = -1;

    /// <summary>
    /// Messages already printed by Build, so each distinct unmapped report appears once per
    /// process.
    /// </summary>
    private static readonly HashSet<string> _reportedUnmapped = new();
    public static Vector3 WorstScale = Vector3.One;
    /// <summary>
    /// Rig root names already logged as stuck, capped at 128 entries.
    /// </summary>
    private static readonly HashSet<string> _stuckLogged = new();
    /// <summary>
    /// Ring of 256 alpha samples, filled by NoteAlpha and read back by AlphaTrace.
    /// </summary>
    private static readonly (ulong Usec, float Alpha, double Span)[] AlphaRing = new (ulong, float, double)[256];
    /// <summary>
    /// Columns map (x, y, z) to (x, z, -y), the same as Swizzle; MeshMapInverse maps back, so
    /// MeshMap * B * MeshMapInverse restates a guest-axis rotation in Godot axes.
    /// </summary>
    private static readonly Basis MeshMap = new Basis(new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f));
    private static readonly Basis MeshMapInverse = new Basis(new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0f, -1f, 0f));

    /// <summary>
    /// Bones the guest poses.
    /// </summary>
    public int Mapped { get; }

    /// <summary>
    /// Bones it does not: the guest's own, beyond the model's set.
    /// </summary>
    public int GuestOnly { get; }

    public string BindGapBone { get; init; } = string.Empty;

    /// <summary>
    /// Largest distance, at build time, between a mapped bone's guest rest origin and its model
    /// rest origin; BindGapBone names that bone.
    /// </summary>
    public float BindGap { get; init; }

    /// <summary>
    /// Furthest guest rest origin from the guest root, or zero when no guest rest was given.
    /// </summary>
    public float GuestRestReach { get; init; }

    public Skin Skin { get; }

    /// <summary>
    /// Number of times TakeFoldedLanes copied a stable pair of scales and records.
    /// </summary>
    public int FoldedCaptures { get; private set; }

    /// <summary>
    /// Set while the body is drawn without this skeleton.
    /// </summary>
    public bool IsDisarticulated { get; set; }

    /// <summary>
    /// Created on first read and reused, so callers get a stable delegate over IsPosed.
    /// </summary>
    public Func<int, bool> IsPosedPredicate => _isPosedPredicate ??= IsPosed;

    public int[] Parents => _rig.Parents;

    public (int Changes, int Applies) ChangeCounts => (_myChanges, _myApplies);

    /// <summary>
    /// True once any stamp is in the ring; ForgetLastPose makes it false again.
    /// </summary>
    public bool HasAppliedPose => _poses.Count > 0;

    public int LocalReads => _localReads;

    public Skeleton3D Node => _skeleton;

    public int BoneCount => _rig.BoneCount;

    public int GuestBoneCount => _guestBones;

    public int[] ModelToGuest => _modelToGuest;

    public IReadOnlyList<string> BoneNames => _rig.Names;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true with no poses, or when the newest slot's
    /// buffer at its current version was written unblended and the shadow matched that write.
    /// </summary>
    public bool IsSettled =>
        _poses.Count == 0
        || _wroteSettled
        && _wroteBuffer == _slotBuffer[_poses.Slot(0)]
        && _wroteVersion == _bufferVersion[_wroteBuffer]
        && _shadowSynced;

    /// <summary>
    /// Runs after SetRest has given every bone its rest, so the global rests read here are final.
    /// </summary>
    private Engine_EntitySkeleton(Skeleton3D skeleton, Engine_MdlRig rig, int[] modelToGuest, int guestBones, int mapped)
    {
        _skeleton = skeleton;
        _rig = rig;
        _modelToGuest = modelToGuest;
        _hipBone = -2;
        _guestBones = guestBones;
        Mapped = mapped;
        GuestOnly = guestBones - mapped;

        var reach = 0f;
        // Reach is the furthest global rest origin; a rig bunched at the origin still gets the
        // 0.25 floor.
        for (var bone = 0; bone < skeleton.GetBoneCount(); bone++)
            reach = Mathf.Max(reach, skeleton.GetBoneGlobalRest(bone).Origin.Length());
        _restReach = Mathf.Max(reach, 0.25f);

        var count = skeleton.GetBoneCount();
        _inverseRest = new Transform3D[count];
        _skinScale = new Vector3[count];
        for (var bone = 0; bone < count; bone++)
        {
            // Inverse rests are taken before any scale is applied, so SetBoneScales can rebuild
            // each bind pose from them.
            _inverseRest[bone] = skeleton.GetBoneGlobalRest(bone).AffineInverse();
            _skinScale[bone] = Vector3.One;
        }
        // The skin starts at the rest bind poses; SetBoneScales later rewrites individual bind
        // poses.
        Skin = skeleton.CreateSkinFromRestTransforms();
    }

    /// <summary>
    /// Resets only the per-frame readings; TornPoses, ImplausiblePoses, timing and the other totals
    /// keep adding up.
    /// </summary>
    public static void BeginFrame()
    {
        NoPose = 0;
        CountMismatch = 0;
        NeverPosed = 0;
        WorstScaleDeviation = 0f;
        WorstScale = Vector3.One;
        BonesLookingLocal = 0;
        BonesLookingModel = 0;
        RigsLocalBranch = 0;
        RigsModelBranch = 0;
    }

    /// <summary>
    /// Diagnostic vote per mapped bone: the pose translation length is compared with the rig's
    /// local offset length and with the bone's rest distance from the origin; e.g. local 0.3, root
    /// distance 1.2, pose length 1.1 gives 0.8 against 0.1, so the bone looks model-space.
    /// </summary>
    private void Classify(in HostBridge.BonePose pose)
    {
        for (var rigBone = 0; rigBone < _modelToGuest.Length; rigBone++)
        {
            var guestBone = _modelToGuest[rigBone];
            if (guestBone < 0) continue;
            var poseLength = pose.Translation(guestBone).Length();
            var ourRest = _rig.Translation(rigBone).Length();
            var rootDistance = _skeleton.GetBoneGlobalRest(rigBone).Origin.Length();
            if (Mathf.Abs(rootDistance - ourRest) < 0.05f)
                continue;              // both readings agree here
            if (Mathf.Abs(poseLength - ourRest) <= Mathf.Abs(poseLength - rootDistance)) BonesLookingLocal++;
            else BonesLookingModel++;
        }
    }

    /// <summary>
    /// Returns one for an index out of range, which includes every index before the first capture,
    /// when the array is empty.
    /// </summary>
    public Vector3 FoldedLane(int model)
    {
        if (model < 0 || model >= _foldedLane.Length) return Vector3.One;
        return _foldedLane[model];
    }

    public Vector3 FoldedRecord(int model)
    {
        if (model < 0 || model >= _foldedRecord.Length) return Vector3.One;
        return _foldedRecord[model];
    }

    /// <summary>
    /// Non-finite scales, or any axis under 1e-6, fall back to one; each bind pose becomes scale
    /// basis times inverse rest, so the mesh is scaled in the bone's own space.
    /// </summary>
    public void SetBoneScales(ReadOnlySpan<Vector3> scales)
    {
        var count = Math.Min(scales.Length, _inverseRest.Length);
        for (var bone = 0; bone < count; bone++)
        {
            var scale = scales[bone];
            if (!scale.IsFinite() || Mathf.Abs(scale.X) < 1e-06f || Mathf.Abs(scale.Y) < 1e-06f || Mathf.Abs(scale.Z) < 1e-06f)
                scale = Vector3.One;
            if (scale.IsEqualApprox(_skinScale[bone])) continue;
            _skinScale[bone] = scale;
            Skin.SetBindPose(bone, new Transform3D(Basis.FromScale(scale), Vector3.Zero) * _inverseRest[bone]);
            SkinScaleWrites++;
        }
    }

    /// <summary>
    /// Copies at most as many bones as both the rig and destination hold; the rest of destination
    /// is untouched.
    /// </summary>
    public void CopyRestGlobals(Span<Transform3D> destination)
    {
        var count = Math.Min(_rig.BoneCount, destination.Length);
        for (var bone = 0; bone < count; bone++)
            destination[bone] = _skeleton.GetBoneGlobalRest(bone);
    }

    /// <summary>
    /// A rotation passes when its squared length is between 0.5 and 2; e.g. a quaternion of length
    /// 0.6 has 0.36 and is refused. reason is null on success.
    /// </summary>
    public static bool IsPlausibleBone(Vector3 translation, Quaternion rotation, Vector3 scale, out string reason)
    {
        if (!translation.IsFinite() || !rotation.IsFinite() || !scale.IsFinite())
        {
            reason = "not finite";
            return false;
        }
        if (translation.Length() > MaxBoneCoordinate)
        {
            reason = "beyond world ceiling";
            return false;
        }
        var lengthSquared = rotation.LengthSquared();
        if (lengthSquared < 0.5f || lengthSquared > 2f)
        {
            reason = "rotation not unit";
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Position counts as changed beyond 1e-4 units; rotation compares dot² with the product of
    /// squared norms, so q and -q match, and unit quaternions must turn about 0.115 degrees to
    /// count; a near-zero quaternion reads as unchanged.
    /// </summary>
    public static bool HasBonePoseChanged(Vector3 prevPos, Vector3 curPos, Quaternion prevRot, Quaternion curRot)
    {
        if (curPos.DistanceSquaredTo(prevPos) > 1e-08f) return true;
        var dot = prevRot.Dot(curRot);
        var norms = prevRot.LengthSquared() * curRot.LengthSquared();
        return norms > 1e-12f && dot * dot < 0.999999f * norms;
    }

    /// <summary>
    /// Empties the ring, so HasAppliedPose goes false, IsSettled goes true, and the next accepted
    /// pose is handled as the first.
    /// </summary>
    public void ForgetLastPose()
    {
        _lastTranslationValid = false;
        _poses.Clear();
        _wroteSettled = false;
        _shadowSynced = false;
    }

    /// <summary>
    /// The first implausible mapped bone rejects the whole pose; bones the model does not use are
    /// not checked.
    /// </summary>
    private bool Plausible(in HostBridge.BonePose pose)
    {
        for (var modelBone = 0; modelBone < _modelToGuest.Length; modelBone++)
        {
            var guestBone = _modelToGuest[modelBone];
            if (guestBone < 0) continue;
            var translation = pose.Translation(guestBone);
            var rotation = pose.Rotation(guestBone);
            var scale = pose.Scale(guestBone);
            if (IsPlausibleBone(translation, rotation, scale, out var reason)) continue;
            if (_refusalsLogged < 12)
            {
                _refusalsLogged++;
                GD.Print($"[rig-refuse] '{_skeleton.Name}' bone {guestBone} '{BoneName(modelBone)}': {reason} |t|={translation.Length():0.000} |q|²={rotation.LengthSquared():0.000} scale={scale}");
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// For each mapped bone with a mapped model parent, "local" measures the translation length and
    /// "model" the distance from the parent's translation, each against the rig offset length;
    /// readings closer than the tolerance are skipped, e.g. reach 1.5 gives 0.03.
    /// </summary>
    private (int Local, int Model, bool Mixed) LocalVotes(in HostBridge.BonePose pose)
    {
        var local = 0;
        var model = 0;
        var highestModel = -1;
        var lowestLocal = int.MaxValue;
        var tolerance = Mathf.Max(_restReach * 0.02f, 0.0001f);
        _voteParents ??= VoteParents();
        for (var modelBone = 0; modelBone < _modelToGuest.Length; modelBone++)
        {
            var guestBone = _modelToGuest[modelBone];
            var guestParent = _voteParents[modelBone];
            if (guestBone < 0 || guestParent < 0) continue;
            var translation = pose.Translation(guestBone);
            var restLength = _rig.Translation(modelBone).Length();
            var asLocal = Mathf.Abs(translation.Length() - restLength);
            var asModel = Mathf.Abs((translation - pose.Translation(guestParent)).Length() - restLength);
            if (Mathf.Abs(asLocal - asModel) < tolerance) continue;
            if (asLocal < asModel)
            {
                local++;
                lowestLocal = Mathf.Min(lowestLocal, guestBone);
            }
            else
            {
                model++;
                highestModel = Mathf.Max(highestModel, guestBone);
            }
        }
        // Mixed needs at least two votes each way with every local-looking guest index above every
        // model-looking one.
        return (local, model, local >= 2 && model >= 2 && lowestLocal > highestModel);
    }

    /// <summary>
    /// Uses the skeleton's parents, which Build copied from the rig, mapped into guest indices.
    /// </summary>
    private int[] VoteParents()
    {
        var parents = new int[_modelToGuest.Length];
        for (var bone = 0; bone < parents.Length; bone++)
        {
            var parent = _skeleton.GetBoneParent(bone);
            parents[bone] = parent >= 0 && parent < _modelToGuest.Length ? _modelToGuest[parent] : -1;
        }
        return parents;
    }

    /// <summary>
    /// Every 64th call, lists up to eight bones whose posed origin lies more than 4 units from the
    /// skeleton origin; one report per instance.
    /// </summary>
    private void ProbeBonesOut(uint entity)
    {
        if (IsDisarticulated || _bonesOutReported) return;
        if ((++_bonesOutTicks & 63) != 0) return;

        var outliers = new List<string>();
        var worst = 0f;
        for (var bone = 0; bone < _skeleton.GetBoneCount(); bone++)
        {
            var distance = _skeleton.GetBoneGlobalPose(bone).Origin.Length();
            if (distance <= 4f) continue;
            worst = Mathf.Max(worst, distance);
            if (outliers.Count < 8)
                outliers.Add($"{_skeleton.GetBoneName(bone)}@{distance:0.0}m");
        }
        if (outliers.Count == 0) return;
        _bonesOutReported = true;
        GD.Print($"[rig] BONES OUT on entity 0x{entity:X8} ('{_skeleton.Name}', {_skeleton.GetBoneCount()} bone(s)): worst {worst:0.0}m — {string.Join(" ", outliers)}");
    }

    /// <summary>
    /// True only for an in-range model bone that has a guest bone.
    /// </summary>
    public bool IsPosed(int modelBone) =>
        modelBone >= 0 && modelBone < _modelToGuest.Length && _modelToGuest[modelBone] >= 0;

    /// <summary>
    /// Compares against the rig's own names, not the cleaned names given to skeleton bones; the
    /// first case-insensitive match wins.
    /// </summary>
    public bool TryBone(string name, out int bone)
    {
        for (var index = 0; index < _rig.BoneCount; index++)
        {
            if (string.Equals(_rig.Names[index], name, StringComparison.OrdinalIgnoreCase))
            {
                bone = index;
                return true;
            }
        }
        bone = -1;
        return false;
    }

    /// <summary>
    /// Looks the role up by name through the active title's rig; a negative result means no bone.
    /// </summary>
    public bool TryBone(Engine_TitleRig.RigRole role, out int bone)
    {
        bone = Engine_TitleGame.Active.Rig.Bone((IReadOnlyList<string>)_rig.Names, role);
        return bone >= 0;
    }

    /// <summary>
    /// Reads the current guest pose directly, bypassing the buffers and blending; only untorn
    /// model-space poses qualify, and the scale is kept in the result.
    /// </summary>
    public bool TryGuestBoneGlobal(uint entity, int modelBone, out Transform3D global)
    {
        global = Transform3D.Identity;
        if (modelBone < 0 || modelBone >= _modelToGuest.Length) return false;
        var guestBone = _modelToGuest[modelBone];
        if (guestBone < 0) return false;
        if (HostBridge.GetEntityPose(entity) is not { } pose) return false;
        if (pose.Torn || !pose.IsModelSpace || guestBone >= pose.BoneCount) return false;
        global = ToGodot(pose.Rotation(guestBone), pose.Translation(guestBone), pose.Scale(guestBone));
        return global.Origin.IsFinite();
    }

    public string BoneName(int modelBone)
    {
        if (modelBone < 0 || modelBone >= _rig.BoneCount) return "<out of range>";
        return _rig.Names[modelBone];
    }

    /// <summary>
    /// The first call picks the first mapped bone whose name contains "Hip" (case-sensitive),
    /// falling back to the Hip role if mapped; the choice is cached in _hipBone.
    /// </summary>
    public float PoseYawDegrees()
    {
        if (_hipBone == -2)
        {
            _hipBone = -1;
            for (var bone = 0; bone < _rig.BoneCount; bone++)
            {
                if (_rig.Names[bone].Contains("Hip") && _modelToGuest[bone] >= 0)
                {
                    _hipBone = bone;
                    break;
                }
            }
            if (_hipBone < 0 && TryBone(Engine_TitleRig.RigRole.Hip, out var hip)
                && hip < _modelToGuest.Length && _modelToGuest[hip] >= 0)
                _hipBone = hip;
        }
        if (_hipBone < 0) return float.NaN;

        // The hip's posed basis turns -Z, the result is flattened onto the ground plane, and the
        // signed angle about up is returned; a hip facing -X gives 90, and facing straight up or
        // down gives NaN.
        var forward = new Vector3(0f, 0f, -1f);
        var facing = _skeleton.GetBoneGlobalPose(_hipBone).Basis * forward;
        facing.Y = 0f;
        if (facing.Length() < 0.0001f) return float.NaN;
        return Mathf.RadToDeg(forward.SignedAngleTo(facing.Normalized(), Vector3.Up));
    }

    /// <summary>
    /// The first bone seeds a zero-size box and the rest expand it; an empty rig gives the default
    /// box.
    /// </summary>
    public Aabb Bounds(bool rest)
    {
        var bounds = default(Aabb);
        for (var bone = 0; bone < _rig.BoneCount; bone++)
        {
            var point = rest ? _skeleton.GetBoneGlobalRest(bone).Origin : _skeleton.GetBoneGlobalPose(bone).Origin;
            bounds = bone == 0 ? new Aabb(point, Vector3.Zero) : bounds.Expand(point);
        }
        return bounds;
    }

    /// <summary>
    /// Mixes this skeleton's worst bone with the static readings, so the vote and scale lines
    /// describe every skeleton processed this frame.
    /// </summary>
    public string DescribeOutlier()
    {
        if (_rig.BoneCount == 0) return string.Empty;

        // Distances are measured from bone 0's posed origin, not the skeleton origin.
        var root = _skeleton.GetBoneGlobalPose(0).Origin;
        var worstBone = -1;
        var worstDistance = 0f;
        for (var bone = 0; bone < _rig.BoneCount; bone++)
        {
            var distance = _skeleton.GetBoneGlobalPose(bone).Origin.DistanceTo(root);
            if (distance > worstDistance)
            {
                worstDistance = distance;
                worstBone = bone;
            }
        }
        if (worstBone < 0) return " — every bone sits on the root";

        var parentBone = _rig.Parents[worstBone];
        string parent;
        if (parentBone < 0 || parentBone >= _rig.BoneCount)
        {
            parent = "<root>";
        }
        else
        {
            var parentOrigin = _skeleton.GetBoneGlobalPose(parentBone).Origin;
            parent = $"'{_rig.Names[parentBone]}'[{parentBone}] at {parentOrigin} ({parentOrigin.DistanceTo(root):0.###} out)";
        }

        var guestBone = _modelToGuest[worstBone];
        var votes = BonesLookingLocal + BonesLookingModel;
        var reading = votes != 0
            ? $"{(BonesLookingModel > BonesLookingLocal ? "MODEL SPACE" : "LOCAL")}: {BonesLookingModel} of {votes} bones match their distance from the root "
              + $"rather than their local offset ({RigsModelBranch} rig(s) taken as model, {RigsLocalBranch} composed)"
            : "— no bone could tell the two apart";

        return $"\n    worst bone scale this frame {WorstScale} ({WorstScaleDeviation:0.####} off unity)"
               + $"\n    raw pose translations look {reading}"
               + $"\n    furthest bone '{_rig.Names[worstBone]}'[{worstBone}] is {worstDistance:0.###} "
               + $"from the root at {_skeleton.GetBoneGlobalPose(worstBone).Origin}, "
               + $"rest {_skeleton.GetBoneGlobalRest(worstBone).Origin}; "
               + "parent " + parent
               + "; guest bone " + (guestBone < 0 ? "NONE — holding rest" : guestBone.ToString());
    }

    /// <summary>
    /// Returns null when there is no rig or the guest reports no bone names.
    /// </summary>
    public static Engine_EntitySkeleton TryBuild(uint entity, Engine_MdlRig? rig)
    {
        if (rig is not { } modelRig) return null;
        var guestNames = HostBridge.GetEntityBoneNames(entity);
        if (guestNames == null || guestNames.Length == 0) return null;
        return Build(modelRig, guestNames, HostBridge.GetEntityRestPose(entity), HostBridge.GetEntityBoneParents(entity));
    }

    /// <summary>
    /// Manual modifier mode keeps Godot from running skeleton modifiers on its own each process
    /// step.
    /// </summary>
    public static Engine_EntitySkeleton Build(Engine_MdlRig rig, string[] guestNames, HostBridge.BonePose? guestRest = default, int[] guestParents = null)
    {
        var skeleton = new Skeleton3D
        {
            Name = "Skeleton",
            ModifierCallbackModeProcess = Skeleton3D.ModifierCallbackModeProcessEnum.Manual,
        };

        var taken = new HashSet<string>(rig.BoneCount);
        for (var bone = 0; bone < rig.BoneCount; bone++)
        {
            var name = bone < rig.Names.Length ? rig.Names[bone] : string.Empty;
            // Colons and slashes become underscores, an empty name becomes bone_N and a repeated
            // name gets _N; e.g. "Arm" at bones 3 and 7 gives "Arm" and "Arm_7".
            name = name.Replace(':', '_').Replace('/', '_').Trim();
            if (name.Length == 0) name = $"bone_{bone}";
            if (!taken.Add(name))
            {
                name = $"{name}_{bone}";
                taken.Add(name);
            }
            skeleton.AddBone(name);
        }
        // A short bone count would put the skin's bone indices out of step with the rig, so the
        // node is freed and nothing is built.
        if (skeleton.GetBoneCount() != rig.BoneCount)
        {
            GD.PushError($"[rig] skeleton took {skeleton.GetBoneCount()} of the model's {rig.BoneCount} bones; refusing to bind a skin to it");
            skeleton.QueueFree();
            return null;
        }
        for (var bone = 0; bone < rig.BoneCount; bone++)
        {
            var parent = rig.Parents[bone];
            // Invalid or self parents are left unset, which makes that bone a root.
            if (parent >= 0 && parent < rig.BoneCount && parent != bone)
                skeleton.SetBoneParent(bone, parent);
        }

        // On repeated guest names the first index wins; empty names are never matched.
        var byName = new Dictionary<string, int>(guestNames.Length);
        for (var guest = 0; guest < guestNames.Length; guest++)
        {
            if (guestNames[guest].Length != 0)
                byName.TryAdd(guestNames[guest], guest);
        }

        // Tree mapping is used only when each guest name has a parent entry; otherwise matching is
        // by name alone.
        var byTree = guestParents != null && guestParents.Length == guestNames.Length
            ? MapByTree(rig, guestNames, guestParents)
            : null;

        var modelToGuest = new int[rig.BoneCount];
        var unmapped = new List<string>();
        var mapped = 0;
        for (var bone = 0; bone < rig.BoneCount; bone++)
        {
            modelToGuest[bone] = byTree != null
                ? byTree[bone]
                : byName.TryGetValue(rig.Names[bone], out var guest) ? guest : -1;
            // Only unmapped bones with a parent are listed; an unmapped root is counted in neither
            // list.
            if (modelToGuest[bone] >= 0)
            {
                mapped++;
            }
            else if (rig.Parents[bone] >= 0)
            {
                var children = 0;
                for (var other = 0; other < rig.BoneCount; other++)
                {
                    if (rig.Parents[other] == bone) children++;
                }
                unmapped.Add($"'{rig.Names[bone]}'[{bone}] parent={rig.Parents[bone]} children={children}");
            }
        }

        // Rests are set before the constructor runs, since it reads global rests from the
        // skeleton.
        var (gap, gapBone, guestReach) = SetRest(skeleton, rig, modelToGuest, guestRest);

        if (unmapped.Count != 0)
        {
            var message = $"[rig] {unmapped.Count} model bone(s) with no guest bone of that "
                          + "name keep their local rest under their parent (the guest's unmapped palette "
                          + "entry, sub_8222E2B8): " + string.Join(", ", unmapped);
            if (_reportedUnmapped.Add(message)) GD.Print(message);
        }
        if (mapped == 0 && unmapped.Count != 0)
        {
            var message = $"[rig] model names {{{string.Join(", ", rig.Names)}}} share none "
                          + $"with the guest skeleton {{{string.Join(", ", guestNames)}}} — the guest leaves "
                          + "this mesh at rest too";
            if (_reportedUnmapped.Add(message)) GD.Print(message);
        }

        return new Engine_EntitySkeleton(skeleton, rig, modelToGuest, guestNames.Length, mapped)
        {
            BindGap = gap,
            BindGapBone = gapBone,
            GuestRestReach = guestReach,
        };
    }

    /// <summary>
    /// Maps a model bone to the guest child with the same name under the guest bone its model
    /// parent mapped to; -2 marks bones not yet resolved.
    /// </summary>
    private static int[] MapByTree(Engine_MdlRig rig, string[] guestNames, int[] guestParents)
    {
        // The first guest bone with parent -1 is taken as the guest root.
        var guestRoot = Array.IndexOf(guestParents, -1);
        var children = new Dictionary<(int, string), int>(guestNames.Length);
        for (var guest = 0; guest < guestNames.Length; guest++)
        {
            if (guestParents[guest] >= 0 && guestNames[guest].Length != 0)
                children.TryAdd((guestParents[guest], guestNames[guest]), guest);
        }

        var map = new int[rig.BoneCount];

        // A model root maps to the guest root only when the names match, but a child of a model
        // root is looked up directly under the guest root either way; e.g. model Hip→Spine→Chest
        // resolves Spine as ("root", "Spine") and Chest under Spine's guest bone.
        int Resolve(int modelBone, int depth)
        {
            if (map[modelBone] != -2) return map[modelBone];
            var parent = rig.Parents[modelBone];
            // depth beyond the bone count stops a parent cycle, treating the bone as a root.
            if (parent < 0 || parent >= rig.BoneCount || parent == modelBone || depth > rig.BoneCount)
            {
                map[modelBone] = guestRoot >= 0 && rig.Names[modelBone] == guestNames[guestRoot] ? guestRoot : -1;
                return map[modelBone];
            }
            var guestParent = rig.Parents[parent] < 0 ? guestRoot : Resolve(parent, depth + 1);
            map[modelBone] = guestParent >= 0 && children.TryGetValue((guestParent, rig.Names[modelBone]), out var guest) ? guest : -1;
            return map[modelBone];
        }

        Array.Fill(map, -2);
        for (var bone = 0; bone < rig.BoneCount; bone++)
            Resolve(bone, 0);
        return map;
    }

    /// <summary>
    /// Writes again only when no write has happened in the current process frame.
    /// </summary>
    public void Reblend()
    {
        if (_blendedFrame != Engine_ProcessFrame.Current)
            WriteBlended();
    }

    public void Follow(uint entity) => Follow(entity, true);

    /// <summary>
    /// Time spent reading and writing is summed into the static ReadMs and WriteMs, which
    /// BeginFrame does not reset.
    /// </summary>
    public void Follow(uint entity, bool write)
    {
        var start = Stopwatch.GetTimestamp();
        FollowInner(entity);
        var read = Stopwatch.GetTimestamp();
        if (write) WriteBlended();
        var written = Stopwatch.GetTimestamp();
        ProbeBonesOut(entity);
        var msPerTick = 1000d / Stopwatch.Frequency;
        ReadMs += (read - start) * msPerTick;
        WriteMs += (written - read) * msPerTick;
    }

    private void FollowInner(uint entity)
    {
        _bindOnly ??= OS.GetEnvironment("PELDELIX_RIG_BIND_ONLY") == "1";
        // With PELDELIX_RIG_BIND_ONLY set to 1, no pose is read and the skeleton stays at rest.
        if (_bindOnly.Value) return;

        // Each early return leaves the buffers as they were, so the skeleton goes on showing the
        // poses already stored.
        if (HostBridge.GetEntityPose(entity) is not { } pose)
        {
            NoPose++;
            return;
        }
        if (pose.Torn)
        {
            TornPoses++;
            return;
        }
        if (pose.BoneCount != _guestBones)
        {
            CountMismatch++;
            LastMismatch = (pose.BoneCount, _guestBones);
            return;
        }
        // Only spaces 1 and 2 are accepted; anything else counts as never posed.
        if (pose.Space != 1u && pose.Space != 2u)
        {
            NeverPosed++;
            return;
        }

        // Voting is skipped while the body is drawn without this skeleton.
        if (!IsDisarticulated)
        {
            var (localVotes, modelVotes, mixed) = LocalVotes(in pose);
            if (mixed)
            {
                MixedPosesHeld++;
                return;
            }
            // A local-looking pose is held back rather than composed; the streak is logged once
            // when it reaches exactly LocalStuckFrames.
            if (localVotes > modelVotes)
            {
                LocalPosesHeld++;
                if (++_localReads == LocalStuckFrames)
                {
                    LocalStuckRigs++;
                    if (_stuckLogged.Count < 128 && _stuckLogged.Add(_rig.Names[0]))
                        GD.Print($"[rig-stuck] entity 0x{entity:X8} '{_skeleton.Name}' rig '{_rig.Names[0]}' bones {_guestBones} has read LOCAL for {LocalStuckFrames} frames (space={pose.Space}, votes local {localVotes} model {modelVotes}, reach {_restReach:0.000})");
                }
                return;
            }
        }
        // Reaching here ends any local streak.
        _localReads = 0;
        if (pose.Space == 1u) FlagLocalDataModel++;
        if (!Plausible(in pose))
        {
            ImplausiblePoses++;
            return;
        }

        // Runs only on poses about to be used, so the vote counters describe accepted poses.
        Classify(in pose);

        _composeLocal ??= OS.GetEnvironment("PELDELIX_RIG_COMPOSE_LOCAL") == "1";
        // Poses are composed from locals only with PELDELIX_RIG_COMPOSE_LOCAL set and a pose that is
        // not model space. Otherwise translations are taken as model space.
        var modelSpace = !_composeLocal.Value || pose.IsModelSpace;
        if (modelSpace) RigsModelBranch++;
        else RigsLocalBranch++;

        if (!modelSpace)
        {
            _composed ??= new Transform3D[256];
            _rotation ??= new Quaternion[256];
            _translation ??= new Vector3[256];
            _scale ??= new Vector3[256];
            // Bone 0 is forced to identity; a bone whose parent comes earlier is composed from it,
            // any other bone keeps its own values; scale is stored per bone, not composed.
            for (var bone = 0; bone < _guestBones; bone++)
            {
                var rotation = GuestRotation(pose.Rotation(bone));
                var translation = Swizzle(pose.Translation(bone));
                var rawScale = pose.Scale(bone);
                var scale = new Vector3(rawScale.X, rawScale.Z, rawScale.Y);
                if (!rotation.IsFinite() || !translation.IsFinite() || !scale.IsFinite())
                {
                    rotation = Quaternion.Identity;
                    translation = Vector3.Zero;
                    scale = Vector3.One;
                }
                // Largest distance of any axis from one, tracked across every skeleton this frame.
                var deviation = Mathf.Max(Mathf.Abs(scale.X - 1f), Mathf.Max(Mathf.Abs(scale.Y - 1f), Mathf.Abs(scale.Z - 1f)));
                if (deviation > WorstScaleDeviation)
                {
                    WorstScaleDeviation = deviation;
                    WorstScale = scale;
                }
                var parent = pose.Parents[bone];
                if (bone == 0)
                {
                    _translation[0] = Vector3.Zero;
                    _rotation[0] = Quaternion.Identity;
                    _scale[0] = Vector3.One;
                }
                else if (parent >= 0 && parent < bone)
                {
                    _translation[bone] = _translation[parent] + _rotation[parent] * translation;
                    _rotation[bone] = _rotation[parent] * rotation;
                    _scale[bone] = scale;
                }
                else
                {
                    _translation[bone] = translation;
                    _rotation[bone] = rotation;
                    _scale[bone] = scale;
                }
                _composed[bone] = new Transform3D(new Basis(_rotation[bone]), _translation[bone]);
            }
        }

        _lastTranslation ??= new Vector3[256];
        _lastRotation ??= new Quaternion[256];
        var changed = false;
        PoseApplies++;
        _myApplies++;
        // After the first changed bone no more change checks run, but every mapped bone is still
        // checked for a jump over 1.5 units and recorded.
        for (var modelBone = 0; modelBone < _modelToGuest.Length; modelBone++)
        {
            var guestBone = _modelToGuest[modelBone];
            if (guestBone < 0) continue;
            var translation = pose.Translation(guestBone);
            var rotation = pose.Rotation(guestBone);
            if (_lastTranslationValid && !changed
                && HasBonePoseChanged(_lastTranslation[guestBone], translation, _lastRotation[guestBone], rotation))
            {
                changed = true;
                PoseChanges++;
                _myChanges++;
            }
            if (_lastTranslationValid && translation.DistanceTo(_lastTranslation[guestBone]) > 1.5f)
            {
                PoseJumps++;
                if (_jumpsLogged < 12)
                {
                    _jumpsLogged++;
                    GD.Print($"[rig-jump] '{_skeleton.Name}' bone {guestBone} '{BoneName(modelBone)}' {_lastTranslation[guestBone]} -> {translation} torn={pose.Torn} space={pose.Space} tick={HostBridge.SimTick}");
                }
            }
            _lastTranslation[guestBone] = translation;
            _lastRotation[guestBone] = rotation;
        }
        var first = !_lastTranslationValid;
        _lastTranslationValid = true;

        if (_newestScale.Length != _rig.BoneCount)
        {
            _newestScale = new Vector3[_rig.BoneCount];
            Array.Fill(_newestScale, Vector3.One);
        }

        // With no game tick nothing is stamped; if the pose changed, the last pose is marked
        // unknown so the next call takes the fill path as a first pose.
        var tick = Engine_TickClock.GuestGameTick;
        if (tick == 0u)
        {
            if (changed) _lastTranslationValid = false;
            return;
        }
        var stamp = Engine_TickClock.FrameStamp;
        // Without a frame stamp the ring supplies one from the tick; a stamp not newer than the
        // newest is dropped the same way.
        if (double.IsNaN(stamp))
            stamp = _poses.NextHalfTick(tick);
        else if (_poses.Count != 0 && stamp <= _poses.NewestStamp)
        {
            if (changed) _lastTranslationValid = false;
            return;
        }

        // An unchanged pose takes a new stamp but reuses the newest slot's buffer, read before
        // Push moves the ring on.
        if (!changed && !first && _poses.Count != 0)
        {
            var held = _slotBuffer[_poses.Slot(0)];
            _slotBuffer[_poses.Push(stamp)] = held;
            return;
        }

        // The free buffer is chosen before Push, so the slots it checks are the ones still live.
        var buffer = FreeBuffer();
        var target = _buffers[buffer] ??= new Transform3D[_rig.BoneCount];
        // New content in this buffer bumps its version so a matching earlier write is not taken as
        // current.
        _bufferVersion[buffer]++;
        _slotBuffer[_poses.Push(stamp)] = buffer;
        Engine_TickClock.Observe(tick, Time.GetTicksUsec());
        for (var modelBone = 0; modelBone < _modelToGuest.Length; modelBone++)
        {
            var guestBone = _modelToGuest[modelBone];
            if (guestBone < 0) continue;
            // Scale leaves the transform: the model branch reorders the guest scale as (x, z, y),
            // the local branch uses the scale already reordered, and the transforms themselves
            // carry unit scale.
            var rawScale = modelSpace ? pose.Scale(guestBone) : _scale[guestBone];
            var scale = modelSpace ? new Vector3(rawScale.X, rawScale.Z, rawScale.Y) : rawScale;
            _newestScale[modelBone] = scale.IsFinite() ? scale : Vector3.One;
            target[modelBone] = modelSpace
                ? ToGodot(pose.Rotation(guestBone), pose.Translation(guestBone), Vector3.One)
                : _composed[guestBone];
        }
        TakeFoldedLanes(entity);
    }

    /// <summary>
    /// Takes scales from a pose handed in, without storing any transforms; invalid poses are
    /// ignored.
    /// </summary>
    public void TakeStatedLanes(uint entity, HostBridge.BonePose pose)
    {
        if (pose.Torn || pose.BoneCount != _guestBones || pose.Space != 1u && pose.Space != 2u) return;
        if (_newestScale.Length != _rig.BoneCount)
        {
            _newestScale = new Vector3[_rig.BoneCount];
            Array.Fill(_newestScale, Vector3.One);
        }
        for (var modelBone = 0; modelBone < _modelToGuest.Length && modelBone < _newestScale.Length; modelBone++)
        {
            var guestBone = _modelToGuest[modelBone];
            if (guestBone < 0 || guestBone >= pose.BoneCount) continue;
            var rawScale = pose.Scale(guestBone);
            var scale = new Vector3(rawScale.X, rawScale.Z, rawScale.Y);
            _newestScale[modelBone] = scale.IsFinite() ? scale : Vector3.One;
        }
        TakeFoldedLanes(entity);
    }

    /// <summary>
    /// Captures scales and morph records together only after two reads of the morph record agree,
    /// and only when a lane changed or an earlier capture is still pending.
    /// </summary>
    private void TakeFoldedLanes(uint entity)
    {
        var count = _newestScale.Length;
        var laneChanged = _foldedLane.Length != count;
        for (var bone = 0; !laneChanged && bone < count; bone++)
            laneChanged = _newestScale[bone] != _foldedLane[bone];
        if (!laneChanged && !_foldPending) return;

        if (_recordByGuest.Length != _guestBones)
            _recordByGuest = new Vector3[_guestBones];
        Array.Fill(_recordByGuest, Vector3.One);
        foreach (var morph in HostBridge.GetBoneMorph(entity))
        {
            // Morph scales are made positive and reordered as (x, z, y) to match the lanes.
            if (morph.Bone >= 0 && morph.Bone < _guestBones)
                _recordByGuest[morph.Bone] = new Vector3(Mathf.Abs(morph.Scale.X), Mathf.Abs(morph.Scale.Z), Mathf.Abs(morph.Scale.Y));
        }

        var stable = _recordRead.Length == count;
        if (!stable) _recordRead = new Vector3[count];
        for (var bone = 0; bone < count; bone++)
        {
            var guestBone = bone < _modelToGuest.Length ? _modelToGuest[bone] : -1;
            var record = guestBone >= 0 && guestBone < _guestBones ? _recordByGuest[guestBone] : Vector3.One;
            stable = stable && record == _recordRead[bone];
            _recordRead[bone] = record;
        }
        // A record that differs from the last read defers the capture to the next call.
        _foldPending = !stable;
        if (!stable) return;

        if (_foldedLane.Length != count)
        {
            _foldedLane = new Vector3[count];
            _foldedRecord = new Vector3[count];
        }
        Array.Copy(_newestScale, _foldedLane, count);
        Array.Copy(_recordRead, _foldedRecord, count);
        FoldedCaptures++;
    }

    /// <summary>
    /// Returns the first pool buffer not used by the newest min(count, 5) slots; 0 only if every
    /// buffer is in use.
    /// </summary>
    private int FreeBuffer()
    {
        _buffers ??= new Transform3D[PoseBuffers][];
        var live = Math.Min(_poses.Count, PoseSlots - 1);
        for (var buffer = 0; buffer < PoseBuffers; buffer++)
        {
            var used = false;
            for (var slot = 0; slot < live; slot++)
            {
                if (_slotBuffer[_poses.Slot(slot)] == buffer)
                {
                    used = true;
                    break;
                }
            }
            if (!used) return buffer;
        }
        return 0;
    }

    /// <summary>
    /// Locate gives the slots around the draw tick and the fraction between them; the default is
    /// the newest-side slot at full weight.
    /// </summary>
    private void WriteBlended()
    {
        if (_poses.Count == 0 || _buffers == null) return;
        _blendedFrame = Engine_ProcessFrame.Current;

        var drawTick = Engine_DrawnFrame.DrawTick;
        var where = _poses.Locate(drawTick, StaleSpanTicks, out var fromSlot, out var toSlot, out var located);
        var from = _slotBuffer[toSlot];
        var to = from;
        var alpha = 1f;
        switch (where)
        {
            case Engine_StampRing.Where.Between:
                from = _slotBuffer[fromSlot];
                alpha = (float)located;
                BlendedPoses++;
                // The noted span is the gap between the two newest stamps.
                NoteAlpha(alpha, _poses.Stamp(0) - _poses.Stamp(1));
                break;
            case Engine_StampRing.Where.Stale:
                HeldPoses++;
                break;
            case Engine_StampRing.Where.After:
                // A draw tick past the newest stamp, with two or more poses, is reported to the
                // tick clock as starved.
                if (_poses.Count >= 2 && drawTick > _poses.NewestStamp)
                    Engine_TickClock.NoteStarved(_poses.NewestStamp);
                break;
        }

        // Alpha is tallied only with two or more poses and a draw tick.
        if (_poses.Count >= 2 && !double.IsNaN(drawTick))
        {
            if (alpha <= 0.001f) AlphaAtZero++;
            else if (alpha >= 0.999f) AlphaAtOne++;
            else AlphaBetween++;
        }

        // Collapses to a single buffer at full weight: the same buffer or alpha one uses "to",
        // alpha zero or below uses "from".
        if (from == to || alpha >= 1f)
        {
            from = to;
            alpha = 1f;
        }
        else if (alpha <= 0f)
        {
            to = from;
            alpha = 1f;
        }

        var fromPoses = _buffers[from];
        var toPoses = _buffers[to];
        // Unchanged means the same buffer at the same version was last written unblended, so the
        // main skeleton needs no new poses.
        var unchanged = alpha >= 1f && _wroteSettled && _wroteBuffer == to && _wroteVersion == _bufferVersion[to];
        // The shadow is written when WriteNow says so and either the pose changed or the shadow
        // has not yet caught up.
        var writeShadow = Engine_ShadowSkeletons.WriteNow(_skeleton, out var shadow) && (!unchanged || !_shadowSynced);
        if (unchanged && !writeShadow)
        {
            WritesSkipped++;
            return;
        }

        _globals ??= new Transform3D[_rig.BoneCount];
        _inverses ??= new Transform3D[_rig.BoneCount];
        if (_inverted == null) _inverted = new bool[_rig.BoneCount];
        else Array.Clear(_inverted);

        // Globals are built in bone order; a parent index that is not lower than the bone falls
        // back to identity.
        for (var bone = 0; bone < _modelToGuest.Length; bone++)
        {
            var parent = _rig.Parents[bone];
            var hasParent = parent >= 0 && parent < bone;
            var parentGlobal = hasParent ? _globals[parent] : Transform3D.Identity;
            var guestBone = _modelToGuest[bone];
            Transform3D global;
            // Mapped bones take the buffered global, blended when alpha is below one; unmapped
            // bones compose the rig's local rest under the parent's global.
            if (guestBone >= 0)
                global = alpha < 1f ? fromPoses[bone].InterpolateWith(toPoses[bone], alpha) : toPoses[bone];
            else
                global = parentGlobal * ToGodot(_rig.Rotation(bone), _rig.Translation(bone), _rig.Scale(bone));
            _globals[bone] = global;
            if (guestBone < 0) continue;

            // Each written pose is the global brought into its parent's space; e.g. a parent at
            // (0, 1, 0) with no turn and a global at (0, 1.5, 0) gives a local at (0, 0.5, 0).
            var local = global;
            if (hasParent)
            {
                if (!_inverted[parent])
                {
                    _inverses[parent] = _globals[parent].AffineInverse();
                    _inverted[parent] = true;
                }
                local = _inverses[parent] * global;
            }
            if (!unchanged) _skeleton.SetBonePose(bone, local);
            if (writeShadow) shadow.SetBonePose(bone, local);
        }

        // Scales are applied only on a full write, and that write's buffer, version and blend
        // state are recorded for the next skip check.
        if (!unchanged)
        {
            SetBoneScales(_newestScale);
            _wroteBuffer = to;
            _wroteVersion = _bufferVersion[to];
            _wroteSettled = alpha >= 1f;
            _shadowSynced = writeShadow;
            return;
        }
        // Only the shadow was written, and it now matches the main skeleton.
        _shadowSynced = true;
    }

    /// <summary>
    /// Keyed by rig name, so a repeated name keeps the last bone; bases are orthonormalized first
    /// because the posed basis may carry scale.
    /// </summary>
    public void CaptureWorldBones(Transform3D entityWorld, Dictionary<string, (Vector3, Quaternion)> destination)
    {
        destination.Clear();
        for (var bone = 0; bone < _rig.BoneCount; bone++)
        {
            var world = entityWorld * _skeleton.GetBoneGlobalPose(bone);
            if (world.Origin.IsFinite())
                destination[_rig.Names[bone]] = (world.Origin, world.Basis.Orthonormalized().GetRotationQuaternion());
        }
    }

    /// <summary>
    /// Writes NaN for unmapped, non-finite or too-far bones; entries past the sampled count are
    /// untouched, and it reports success only if a bone was valid.
    /// </summary>
    public bool TrySampleGuestWorldBones(uint entity, Transform3D entityWorld, Span<Vector3> outWorldPositions, out int validCount)
    {
        validCount = 0;
        if (HostBridge.GetEntityPose(entity) is not { } pose) return false;
        if (pose.Torn || pose.BoneCount != _guestBones || pose.Space != 1u && pose.Space != 2u) return false;

        var count = Math.Min(_modelToGuest.Length, outWorldPositions.Length);
        var missing = new Vector3(float.NaN, float.NaN, float.NaN);
        for (var modelBone = 0; modelBone < count; modelBone++)
        {
            outWorldPositions[modelBone] = missing;
            var guestBone = _modelToGuest[modelBone];
            if (guestBone < 0) continue;
            var translation = pose.Translation(guestBone);
            if (!translation.IsFinite() || translation.Length() > MaxBoneCoordinate) continue;
            var world = entityWorld * Swizzle(translation);
            if (!world.IsFinite()) continue;
            outWorldPositions[modelBone] = world;
            validCount++;
        }
        return validCount > 0;
    }

    /// <summary>
    /// Writes poses straight to the skeleton without the ring; clearing _wroteSettled keeps the
    /// next WriteBlended from skipping as unchanged.
    /// </summary>
    public void ApplyModelSpacePoses(ReadOnlySpan<Transform3D> modelPoses)
    {
        var count = Math.Min(_rig.BoneCount, modelPoses.Length);
        if (count <= 0) return;
        _blendedFrame = Engine_ProcessFrame.Current;
        _wroteSettled = false;
        var writeShadow = Engine_ShadowSkeletons.WriteNow(_skeleton, out var shadow);

        _globals ??= new Transform3D[_rig.BoneCount];
        _inverses ??= new Transform3D[_rig.BoneCount];
        if (_inverted == null) _inverted = new bool[_rig.BoneCount];
        else Array.Clear(_inverted);

        // Every global is filled before any local is made, so a parent later in order is also
        // usable here; a non-finite origin becomes identity.
        for (var bone = 0; bone < count; bone++)
        {
            var global = modelPoses[bone];
            if (!global.Origin.IsFinite()) global = Transform3D.Identity;
            _globals[bone] = global;
        }
        for (var bone = 0; bone < count; bone++)
        {
            var parent = _rig.Parents[bone];
            var local = _globals[bone];
            if (parent >= 0 && parent < count && parent != bone)
            {
                if (!_inverted[parent])
                {
                    _inverses[parent] = _globals[parent].AffineInverse();
                    _inverted[parent] = true;
                }
                local = _inverses[parent] * local;
            }
            _skeleton.SetBonePose(bone, local);
            if (writeShadow) shadow.SetBonePose(bone, local);
        }
        _shadowSynced = writeShadow;
    }

    /// <summary>
    /// At most one sample per millisecond; the increment is atomic and wraps through the low eight
    /// bits.
    /// </summary>
    private static void NoteAlpha(float alpha, double span)
    {
        var now = Time.GetTicksUsec();
        if (now - _lastNotedUsec < 1000ul) return;
        _lastNotedUsec = now;
        var at = Interlocked.Increment(ref _alphaAt);
        AlphaRing[at & 255] = (now, alpha, span);
    }

    /// <summary>
    /// Walks from the oldest slot to the newest and skips entries never written, which have a zero
    /// time.
    /// </summary>
    public static List<Dictionary<string, object>> AlphaTrace()
    {
        var trace = new List<Dictionary<string, object>>();
        var at = _alphaAt;
        for (var back = 255; back >= 0; back--)
        {
            var (usec, alpha, span) = AlphaRing[(at - back) & 255];
            if (usec == 0ul) continue;
            trace.Add(new Dictionary<string, object>
            {
                ["usec"] = usec,
                ["alpha"] = alpha,
                ["span"] = span,
            });
        }
        return trace;
    }

    /// <summary>
    /// Composes guest rest globals like the local branch, with each bone's own scale applied but
    /// not inherited, then builds model globals from the rig and records the largest origin gap
    /// between paired bones.
    /// </summary>
    private static (float Gap, string GapBone, float GuestReach) SetRest(Skeleton3D skeleton, Engine_MdlRig rig, int[] modelToGuest, HostBridge.BonePose? guestRest)
    {
        var gap = 0f;
        var gapBone = string.Empty;
        Transform3D[] guestGlobals = null;
        if (guestRest is { } rest && rest.BoneCount > 0)
        {
            guestGlobals = new Transform3D[rest.BoneCount];
            var rotations = new Quaternion[rest.BoneCount];
            var translations = new Vector3[rest.BoneCount];
            for (var bone = 0; bone < rest.BoneCount; bone++)
            {
                var rotation = GuestRotation(rest.Rotation(bone));
                var translation = Swizzle(rest.Translation(bone));
                var rawScale = rest.Scale(bone);
                var scale = new Vector3(rawScale.X, rawScale.Z, rawScale.Y);
                var parent = rest.Parents[bone];
                if (bone == 0)
                {
                    rotations[0] = Quaternion.Identity;
                    translations[0] = Vector3.Zero;
                    scale = Vector3.One;
                }
                else if (parent >= 0 && parent < bone)
                {
                    translations[bone] = translations[parent] + rotations[parent] * translation;
                    rotations[bone] = rotations[parent] * rotation;
                }
                else
                {
                    translations[bone] = translation;
                    rotations[bone] = rotation;
                }
                guestGlobals[bone] = new Transform3D(new Basis(rotations[bone]).ScaledLocal(scale), translations[bone]);
            }
        }

        var modelGlobals = new Transform3D[rig.BoneCount];
        for (var bone = 0; bone < rig.BoneCount; bone++)
        {
            var local = ToGodot(rig.Rotation(bone), rig.Translation(bone), rig.Scale(bone));
            var parent = rig.Parents[bone];
            var parentGlobal = parent >= 0 && parent < bone ? modelGlobals[parent] : Transform3D.Identity;
            modelGlobals[bone] = parentGlobal * local;
            var guestBone = modelToGuest[bone];
            if (guestGlobals != null && guestBone >= 0 && guestBone < guestGlobals.Length)
            {
                var distance = guestGlobals[guestBone].Origin.DistanceTo(modelGlobals[bone].Origin);
                if (distance > gap)
                {
                    gap = distance;
                    gapBone = rig.Names[bone];
                }
            }
            // Rest and current pose are both set to the rig local, so unmapped bones hold this
            // pose from here on.
            skeleton.SetBoneRest(bone, local);
            skeleton.SetBonePosePosition(bone, local.Origin);
            skeleton.SetBonePoseRotation(bone, local.Basis.GetRotationQuaternion());
            skeleton.SetBonePoseScale(bone, local.Basis.Scale);
        }

        var reach = 0f;
        if (guestGlobals != null)
        {
            foreach (var global in guestGlobals)
                reach = Mathf.Max(reach, global.Origin.Length());
        }
        return (gap, gapBone, reach);
    }

    /// <summary>
    /// A zero or non-finite quaternion becomes identity before the axis change; non-finite scale or
    /// translation gives an identity transform.
    /// </summary>
    private static Transform3D ToGodot(Quaternion rotation, Vector3 guestTranslation, Vector3 guestScale)
    {
        var lengthSquared = rotation.LengthSquared();
        var basis = float.IsFinite(lengthSquared) && lengthSquared > 1e-08f ? new Basis(rotation.Normalized()) : Basis.Identity;
        basis = MeshMap * basis * MeshMapInverse;
        var scale = new Vector3(guestScale.X, guestScale.Z, guestScale.Y);
        var translation = Swizzle(guestTranslation);
        if (!scale.IsFinite() || !translation.IsFinite()) return Transform3D.Identity;
        basis = basis.ScaledLocal(scale);
        return new Transform3D(basis, translation);
    }

    /// <summary>
    /// Guest (x, y, z) becomes Godot (x, z, -y); e.g. (1, 2, 3) becomes (1, 3, -2).
    /// </summary>
    internal static Vector3 Swizzle(Vector3 guest) => new Vector3(guest.X, guest.Z, -guest.Y);

    /// <summary>
    /// Normalizes, restates the rotation in Godot axes through MeshMap and returns it as a
    /// quaternion; a degenerate input gives identity.
    /// </summary>
    internal static Quaternion GuestRotation(Quaternion rotation)
    {
        var lengthSquared = rotation.LengthSquared();
        var basis = float.IsFinite(lengthSquared) && lengthSquared > 1e-08f ? new Basis(rotation.Normalized()) : Basis.Identity;
        return (MeshMap * basis * MeshMapInverse).GetRotationQuaternion();
    }

    /// <summary>
    /// For each skeleton bone matching filter (all when empty), lists angles between drawn
    /// rotation, model rest, guest rest and live guest rotation, with "-" where a source is
    /// missing.
    /// </summary>
    public List<string> DescribeLocalSources(uint entity, string filter)
    {
        string Degrees(Quaternion from, Quaternion to) =>
            $"{Mathf.RadToDeg(from.Normalized().AngleTo(to.Normalized())):0.0}";

        var lines = new List<string>();

        Quaternion[] reference = null;
        if (HostBridge.GetEntityRestPose(entity) is { } rest)
        {
            reference = new Quaternion[rest.BoneCount];
            for (var bone = 0; bone < rest.BoneCount; bone++)
                reference[bone] = GuestRotation(rest.Rotation(bone));
        }

        Quaternion[] live = null;
        if (HostBridge.GetEntityPose(entity) is { } pose && !pose.Torn)
        {
            live = new Quaternion[pose.BoneCount];
            for (var bone = 0; bone < pose.BoneCount; bone++)
            {
                var rotation = GuestRotation(pose.Rotation(bone));
                var parent = pose.Parents[bone];
                // Model-space live rotations are made parent-relative so they compare with local
                // rotations.
                live[bone] = pose.IsModelSpace && parent >= 0 && parent < pose.BoneCount
                    ? GuestRotation(pose.Rotation(parent)).Inverse() * rotation
                    : rotation;
            }
        }

        for (var bone = 0; bone < _skeleton.GetBoneCount(); bone++)
        {
            var name = _skeleton.GetBoneName(bone);
            if (filter.Length != 0 && !name.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
            var drawn = _skeleton.GetBonePoseRotation(bone);
            var model = _skeleton.GetBoneRest(bone).Basis.GetRotationQuaternion();
            var guest = _modelToGuest[bone];
            var hasReference = reference != null && guest >= 0 && guest < reference.Length;
            var hasLive = live != null && guest >= 0 && guest < live.Length;
            var drawnToReference = hasReference ? Degrees(drawn, reference[guest]) : "-";
            var drawnToLive = hasLive ? Degrees(drawn, live[guest]) : "-";
            var referenceToLive = hasReference && hasLive ? Degrees(reference[guest], live[guest]) : "-";
            var modelToLive = hasLive ? Degrees(model, live[guest]) : "-";
            lines.Add($"{bone} '{name}' guest={guest} drawn~mdl={Degrees(drawn, model)} drawn~ref={drawnToReference} "
                      + $"drawn~live={drawnToLive} ref~live={referenceToLive} mdl~live={modelToLive}");
        }
        return lines;
    }
}
