/*
 * Drives a Godot Skeleton3D from the guest's per-entity animation state. Begin reads the guest's
 * leaves (clip key, time, weight, record uid and flags) once per guest frame, matches them to
 * persistent channels, smooths their weights and advances their playheads. Fold samples those
 * channels into per-bone buffers, crossfades the top record with a runner record, layers overlays
 * and additives, and then applies post ops, stated face rotations and morph. Write pushes the
 * result to the skeleton, and to a shadow skeleton when one is due, skipping bones that did not
 * change. Fold may run on thread-pool workers through PoseBatch, so Begin stores everything Fold
 * needs in the _fold fields and fetches masks on the calling thread. Decoded clip keys live in a
 * static, lock-guarded cache shared by every animator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Host;
using static Peldelix.Host.HostBridge;

namespace Peldelix.Animations;

/// <summary>
/// One instance per driven skeleton. The call order is Begin, then Fold (directly, or on a worker
/// via PoseBatch), then Write. Apply runs all three in sequence on the calling thread.
/// </summary>
public sealed class Engine_ClipAnimator : IThreadPoolWorkItem, Engine_ClipAnimator.IPoseBatchItem
{
    /// <summary>
    /// When SharedClips already holds this many entries, an insert first runs TrimSharedClips,
    /// which removes every entry stamped at or before the median LastTaken.
    /// </summary>
    private const int SharedClipCap = 2048;

    /// <summary>
    /// Write passes index 3 to Lap to record its own duration.
    /// </summary>
    internal static readonly Peldelix.Core.Engine_FrameWork FrameWork = new Peldelix.Core.Engine_FrameWork(
        "clip.prepare", "clip.sampleblend", "clip.post", "clip.publish");
    /// <summary>
    /// Keyed by decoder and clip key. A null value records a failed decode, so that clip is not
    /// decoded again. Every access takes a lock on this dictionary, because background decode tasks
    /// also write to it.
    /// </summary>
    private static readonly Dictionary<SharedKey, SharedClip?> SharedClips = new();
    /// <summary>
    /// Keys whose decode is running on a background task. While a key is listed here, SharedFor
    /// reports pending and the leaf that needs it is skipped for that frame.
    /// </summary>
    private static readonly HashSet<SharedKey> SharedPending = new();
    /// <summary>
    /// When true, clips are decoded once into shared managed keys and sampled directly. When false,
    /// each animator builds its own Godot Animation, and SampleRotation and SamplePosition
    /// interpolate through that resource.
    /// </summary>
    public static bool ManagedClipSampling = true;

    private readonly Skeleton3D _skeleton;
    private readonly string _skeletonName;
    /// <summary>
    /// Built lazily by BuildShared if it is still null, and passed to MapTracks to map clip tracks
    /// onto this skeleton's bones.
    /// </summary>
    private Dictionary<string, List<int>>? _boneCandidates;
    public int Driven;

    /// <summary>
    /// Cache of the last host read. Begin calls GetEntityAnimState again only when the guest frame
    /// or the entity changes, or when the frame counter is 0.
    /// </summary>
    private uint _readFrame;
    private uint _readEntity;
    private int _readCount;
    private uint _readFlags;

    /// <summary>
    /// Ring buffer of 256 samples recorded only for the animator whose Address equals WatchAddress.
    /// Indices are masked with &amp; 255, so the newest sample overwrites the oldest.
    /// </summary>
    private static readonly (ulong usec, float moved, float alpha, float topShare, int channels, int bones)[] Watch = new (ulong, float, float, float, int, int)[256];
    public static int ClipDrivenFrames, FallbackUnknownClip, SkippedNonFiniteLeaves;
    public static int FallbackProcedural, FallbackNoLeaves, FallbackRagdoll;

    /// <summary>
    /// Read once, when the type is initialised. Any failure while reading the config leaves
    /// collapsing switched off.
    /// </summary>
    private static readonly bool CollapseConstantTracks = ReadCollapseConstantTracks();

    private static bool ReadCollapseConstantTracks()
    {
        try
        {
            return Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "anim_collapse_constant_tracks", false);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Indexed by skeleton bone. Each value is the guest bone index, or a negative number when the
    /// bone has no guest counterpart. Masks, post-op chains and stated poses are all addressed by
    /// guest index through this map.
    /// </summary>
    private readonly int[] _modelToGuest;
    private readonly Engine_TitleRig _titleRig;
    /// <summary>
    /// True only when both the hip and the spine-control bone map to guest bones. It enables the
    /// correction in Fold that keeps the hip's children in place when an overlay turns the hip.
    /// </summary>
    private readonly bool _hipCompensates;
    private int[] _parents;
    private readonly bool _hasFacialRig;
    private readonly bool[] _isFacialBone;
    /// <summary>
    /// Runner record uid chosen by the previous Fold. It is compared with the new choice to count
    /// runner flips, and 0 means no runner.
    /// </summary>
    private uint _lastRunnerUid;
    /// <summary>
    /// Host time of the previous Begin that got past the early exits, used to derive dt. A value of
    /// 0 means dt has not been measured yet.
    /// </summary>
    private ulong _lastFrameUsec;
    /// <summary>
    /// Set by the owner. Write records watch samples only when this is nonzero and equals
    /// WatchAddress.
    /// </summary>
    public uint Address;
    private static uint _watchAddress;
    private static int _watchAt;
    public static long RunnerFlips, ShareSteps;
    public static float LargestShareStep;
    private readonly bool _isCharacterRig;
    public const int HipChildSlots = 6;
    /// <summary>
    /// Direct children of the hip, at most HipChildSlots of them, that are re-posed by hip
    /// compensation.
    /// </summary>
    private readonly int[] _hipChildren = System.Array.Empty<int>();
    /// <summary>
    /// The top share from the previous Fold. The next Fold measures how far the share jumped in one
    /// frame against it.
    /// </summary>
    private float _lastShare;
    private bool _haveLastShare;

    /// <summary>
    /// Counts consecutive reads that returned no leaves and had neither flag bit 2 nor flag bit 8
    /// set. After three such reads, _emptySkipRemaining makes the next 15 guest frames reuse the
    /// empty result without calling the host.
    /// </summary>
    private int _emptyControllerStreak;
    private int _emptySkipRemaining;
    private PoseBatch? _batch;
    private bool _inBatch;
    /// <summary>
    /// The _fold fields carry values from Begin to Fold and Write. This lets Fold run on another
    /// thread and Write run later without re-reading guest state.
    /// </summary>
    private Exception? _foldError;
    private int _foldBones;
    private double _foldPairAt;
    private float _foldAlpha;
    private bool _foldOnMain;
    private float _foldTopShare;
    private float _foldShareStep;
    private uint _foldTopKey;
    private int _foldRestBones;

    public static int HeldNoPrimaryFrames;
    /// <summary>
    /// Counts Writes in which more than half of the bones fell back to their rest pose.
    /// </summary>
    public int MostlyRestFrames { get; private set; }
    public int LastRestBones { get; private set; }
    private static int RestLogs;
    private ulong _lastRestLogMs;

    private const double MorphRefreshSeconds = 1.0;
    private bool _hasMorph;
    private uint _postOpsFrame;
    private uint _postOpsEntity;
    /// <summary>
    /// Per kind (0 uses the AimBones chain, 1 uses the LookBones chain): guest bone indices capped
    /// at 6, with the used length in _postChainLen.
    /// </summary>
    private readonly int[][] _postChain = new int[2][];
    private readonly int[] _postChainLen = new int[2];

    /// <summary>
    /// Fixed table of post-op slots. A slot keeps its smoothed targets and weight across frames, so
    /// an op that was already active eases toward new values instead of jumping.
    /// </summary>
    private const int MaxTakenPostOps = 8;
    private readonly uint[] _postOpUid = new uint[MaxTakenPostOps];
    private readonly int[] _postOpKind = new int[MaxTakenPostOps];
    private readonly int[] _postOpMode = new int[MaxTakenPostOps];
    private readonly float[] _postOpWeight = new float[MaxTakenPostOps];
    private readonly float[] _postOpRecordWeight = new float[MaxTakenPostOps];
    private readonly int[] _postOpTargetCount = new int[MaxTakenPostOps];
    private readonly bool[] _postOpActive = new bool[MaxTakenPostOps];
    private readonly bool[] _postOpSeen = new bool[MaxTakenPostOps];
    private readonly Quaternion[][] _postOpTargets = new Quaternion[MaxTakenPostOps][];
    /// <summary>
    /// Bit k is set when at least one op of kind k was taken this frame. ApplyPostOpsForRecord
    /// skips any kind whose bit is clear.
    /// </summary>
    private int _postKinds;
    private int _takenPostOpCount;
    public int PostOpsApplied { get; private set; }

    /// <summary>
    /// Keeps a copy of the host's post ops between reads. TakePostOps can then reuse it on later
    /// calls within the same guest frame.
    /// </summary>
    private readonly Engine_ClipAnimator.HeldPostOps _heldPostOps = new();

    /// <summary>
    /// Copies a GuestPostOps into arrays and lists that are reused between calls. The Value it
    /// builds refers to those held arrays and lists, so each Take overwrites what the previous
    /// Value exposed. A null source clears Value.
    /// </summary>
    internal sealed class HeldPostOps
    {
        public GuestPostOps? Value { get; private set; }

        public void Take(GuestPostOps? source)
        {
            if (source is not GuestPostOps taken)
            {
                Value = null;
                return;
            }
            _aim = CopyInto(_aim, taken.AimBones);
            _look = CopyInto(_look, taken.LookBones);
            _ops.Clear();
            for (int i = 0; i < taken.Ops.Count; i++)
            {
                var op = taken.Ops[i];
                if (_targets.Count <= i) _targets.Add(Array.Empty<Quaternion>());
                _targets[i] = CopyInto(_targets[i], op.Targets);
                // Each op is re-created with its targets pointing at the held copy, so the stored
                // op does not refer to the source's array.
                _ops.Add(op with { Targets = _targets[i] });
            }
            Value = new GuestPostOps(taken.AimOn, taken.LookOn, _aim, _look, _ops);
        }

        /// <summary>
        /// Reallocates only when the lengths differ; otherwise the held array is overwritten in
        /// place. With an empty source, the result is an empty array.
        /// </summary>
        private static T[] CopyInto<T>(T[] held, T[] source)
        {
            if (held.Length != source.Length)
                held = new T[source.Length];
            Array.Copy(source, held, source.Length);
            return held;
        }

        private int[] _aim = Array.Empty<int>();
        private int[] _look = Array.Empty<int>();
        private readonly List<GuestPostOp> _ops = new();
        private readonly List<Quaternion[]> _targets = new();
    }
    private Quaternion[] _faceRotation = Array.Empty<Quaternion>();
    private Quaternion[] _faceTarget = Array.Empty<Quaternion>();
    private bool[] _faceHas = Array.Empty<bool>();
    private bool _faceStated;
    private uint _faceFrame;
    private uint _faceEntity;
    private bool _morphWasApplied;
    /// <summary>
    /// Starts at negative infinity, so the first RefreshMorph always reads morph data from the
    /// host.
    /// </summary>
    private double _morphReadAt = double.NegativeInfinity;
    private int _laneCapturesSeen;
    private Vector3[] _morphOffset = Array.Empty<Vector3>();
    private Vector3[] _morphScale = Array.Empty<Vector3>();
    /// <summary>
    /// Skeleton bone chosen by RefreshMorph (the one mapped from guest bone 1 when the morph height
    /// is positive). ApplyMorph scales its X and Z position by _morphHeight. A value of -1 means
    /// there is no such bone.
    /// </summary>
    private int _morphHeightBone = -1;
    private float _morphHeight;
    /// <summary>
    /// Per-bone scales last handed to Rig.SetBoneScales. They are recomputed only when _scaleDirty
    /// is set or the rig's folded capture count changes.
    /// </summary>
    private Vector3[]? _skinScale;
    private bool _scaleDirty;
    /// <summary>
    /// Inverse of _modelToGuest, built in the constructor. Each value is a skeleton bone, or -1 for
    /// a guest bone that no skeleton bone maps to.
    /// </summary>
    private int[] _guestToModel = Array.Empty<int>();
    private uint _entity;

    private int _headBone = -1;
    private int _faceRootBone = -1;
    private int _jawBone = -1;
    private int _leftEyeBone = -1;
    private int _rightEyeBone = -1;

    /// <summary>
    /// The last pose Write sent to the skeleton, in two forms: as transforms for the approximate
    /// comparison, and as raw rotation and position for the exact bit-for-bit comparison.
    /// </summary>
    private Transform3D[] _written = Array.Empty<Transform3D>();
    private Quaternion[] _writtenRotation = Array.Empty<Quaternion>();
    private Vector3[] _writtenPosition = Array.Empty<Vector3>();

    /// <summary>
    /// Returns the recorded samples from oldest to newest. It starts at _watchAt - 255 and walks
    /// forward through the mask, skipping empty slots (usec 0) left after a clear.
    /// </summary>
    public static List<Dictionary<string, object?>> WatchTrace()
    {
        var list = new List<Dictionary<string, object?>>();
        int at = _watchAt;
        for (int i = 255; i >= 0; i--)
        {
            var f = Watch[(at - i) & 255];
            if (f.usec == 0)
                continue;
            list.Add(new Dictionary<string, object?>
            {
                ["usec"] = f.usec,
                ["moved"] = f.moved,
                ["alpha"] = f.alpha,
                ["topShare"] = f.topShare,
                ["channels"] = f.channels,
                ["bones"] = f.bones,
            });
        }
        return list;
    }

    /// <summary>
    /// Setting this clears the whole ring, so a trace never mixes samples from two watched
    /// addresses.
    /// </summary>
    public static uint WatchAddress
    {
        get => _watchAddress;
        set
        {
            _watchAddress = value;
            Array.Clear(Watch, 0, Watch.Length);
            _watchAt = 0;
        }
    }

    private static void NoteWatch(float moved, float alpha, float topShare, int channels, int bones)
    {
        // The counter is incremented before the write, so after a clear the first sample goes into
        // slot 1.
        int at = Interlocked.Increment(ref _watchAt);
        Watch[at & 255] = (Godot.Time.GetTicksUsec(), moved, alpha, topShare, channels, bones);
    }

    public uint LastTopKey { get; private set; }
    public float LastTopShare { get; private set; }
    public long RigRunnerFlips { get; private set; }
    public long RigShareSteps { get; private set; }
    public uint LastTopUid { get; private set; }
    public uint LastRunnerUid => _lastRunnerUid;
    public int LastChannels { get; private set; }
    public int LastOverlays { get; private set; }
    /// <summary>
    /// Compares against the process frame stamp set by Write, and by the settled early returns in
    /// Begin.
    /// </summary>
    public bool WroteThisFrame => _wroteFrame == Engine_ProcessFrame.Current;
    private ulong _wroteFrame = ulong.MaxValue;
    public int LastMovedBones { get; private set; }
    public static long SkippedBoneWrites, BoneWrites, SkeletonsWritten;
    private bool _hasWritten;
    public int BoneCount => _restRotation.Length;
    /// <summary>
    /// One channel per (record uid, clip key, occurrence index). A channel outlives the leaf that
    /// created it, so its weight and playhead can fade or continue smoothly.
    /// </summary>
    private readonly Dictionary<ChannelKey, Channel> _channels = new();
    /// <summary>
    /// Rebuilt on each Begin. It counts how often each (uid, clip) pair has appeared so far this
    /// frame and gives repeats distinct occurrence indices.
    /// </summary>
    private readonly Dictionary<ulong, int> _keyOccurrences = new();
    /// <summary>
    /// True when the shadow skeleton may differ from the main one. A Write that sends a shadow copy
    /// clears it, and a Write that moves bones without a shadow copy sets it again.
    /// </summary>
    private bool _shadowStale = true;
    /// <summary>
    /// Channel count at the last Write. It is one of the conditions Begin checks before it skips
    /// folding a pose that has not changed. The value -1 forces a fold.
    /// </summary>
    private int _writtenChannelCount = -1;
    /// <summary>
    /// Records that were active before this Begin: any channel with weight, or seen on the previous
    /// pass. InitialChannelPair uses this to start new channels of an already running record at
    /// share 0.
    /// </summary>
    private readonly HashSet<uint> _activeRecordUids = new();
    private readonly HashSet<uint> _seenRecordUids = new();
    private readonly List<ChannelKey> _dropped = new();
    private readonly HashSet<uint> _extraRunners = new();
    private readonly List<Channel> _overlays = new();
    public string LastFallback = string.Empty;

    private readonly Dictionary<uint, float> _recordWeight = new();
    private readonly Dictionary<uint, int> _recordOrder = new();
    /// <summary>
    /// Working copy of the leaves for this frame. _read keeps the raw host result, and
    /// DelayNetworkLeaves may replace _leaves with an older network snapshot.
    /// </summary>
    private readonly List<GuestAnimLeaf> _leaves = new();
    private readonly List<GuestAnimLeaf> _read = new();
    /// <summary>
    /// Accumulation buffers. A rotation holds the running weighted slerp average and its total
    /// weight. A position holds the weighted sum, which is divided by its weight when read. A bone
    /// with weight 0 reads as its rest pose.
    /// </summary>
    private Quaternion[] _rotation = Array.Empty<Quaternion>();
    private Vector3[] _position = Array.Empty<Vector3>();
    private float[] _rotationWeight = Array.Empty<float>();
    private float[] _positionWeight = Array.Empty<float>();
    private Quaternion[] _restRotation = Array.Empty<Quaternion>();
    private Vector3[] _restPosition = Array.Empty<Vector3>();
    private readonly Dictionary<ulong, byte[]> _masks = new();
    /// <summary>
    /// Second set of buffers, used first for the runner record's pose and then for each overlay
    /// group's pose before it is blended over the main buffers.
    /// </summary>
    private Quaternion[] _layerRotation = Array.Empty<Quaternion>();
    private Vector3[] _layerPosition = Array.Empty<Vector3>();
    private float[] _layerRotationWeight = Array.Empty<float>();
    private float[] _layerPositionWeight = Array.Empty<float>();

    private Quaternion[] _finalRotation = Array.Empty<Quaternion>();
    private Vector3[] _finalScale = Array.Empty<Vector3>();

    private Vector3[] _finalPosition = Array.Empty<Vector3>();
    private int _hipBone = -1;

    /// <summary>
    /// Caches rest poses and parents, builds the guest-to-model map and classifies the rig.
    /// Example: modelToGuest [3, -1, 0] gives guestCount 4 and _guestToModel [2, -1, -1, 0]. If two
    /// bones map to the same guest index, the later bone wins.
    /// </summary>
    public Engine_ClipAnimator(Skeleton3D skeleton, string skeletonName, int[] modelToGuest)
    {
        _skeleton = skeleton;
        _skeletonName = skeletonName;
        _modelToGuest = modelToGuest;
        // The rig description comes from the active title, so one must be active when an animator
        // is created.
        _titleRig = Peldelix.Core.Engine_TitleGame.Active.Rig;
        int count = skeleton.GetBoneCount();
        _finalPosition = new Vector3[count];
        _finalRotation = new Quaternion[count];
        _finalScale = new Vector3[count];
        Array.Fill(_finalScale, Vector3.One);
        int guestCount = 0;
        foreach (int guest in modelToGuest)
            guestCount = Math.Max(guestCount, guest + 1);
        _guestToModel = new int[guestCount];
        Array.Fill(_guestToModel, -1);
        for (int bone = 0; bone < modelToGuest.Length; bone++)
        {
            if (modelToGuest[bone] >= 0)
                _guestToModel[modelToGuest[bone]] = bone;
        }
        _rotation = new Quaternion[count];
        _position = new Vector3[count];
        _rotationWeight = new float[count];
        _positionWeight = new float[count];
        _layerRotation = new Quaternion[count];
        _layerPosition = new Vector3[count];
        _layerRotationWeight = new float[count];
        _layerPositionWeight = new float[count];
        _restRotation = new Quaternion[count];
        _restPosition = new Vector3[count];
        _parents = new int[count];
        var names = new string[count];
        for (int bone = 0; bone < count; bone++)
        {
            Transform3D rest = skeleton.GetBoneRest(bone);
            _restRotation[bone] = rest.Basis.GetRotationQuaternion();
            _restPosition[bone] = rest.Origin;
            _parents[bone] = skeleton.GetBoneParent(bone);
            names[bone] = skeleton.GetBoneName(bone);
        }
        _isFacialBone = ComputeFacialBoneMask(_titleRig, names, _parents, out _headBone, out _faceRootBone, out _jawBone, out _leftEyeBone, out _rightEyeBone);
        _hasFacialRig = _jawBone >= 0 && (_leftEyeBone >= 0 || _rightEyeBone >= 0);
        _isCharacterRig = IsCharacterRigShape(_hasFacialRig, count);
        _hipBone = _titleRig.Bone(names, Engine_TitleRig.RigRole.Hip);
        _hipCompensates = HipCompensation(_hipBone, _titleRig.Bone(names, Engine_TitleRig.RigRole.SpineControl), _parents, modelToGuest, out _hipChildren);
        _boneCandidates = Engine_AnimBuilder.BoneCandidates(skeleton);
    }

    /// <summary>
    /// Returns false, with no children, when the hip or the spine-control bone has no guest
    /// mapping. Otherwise it collects the hip's direct children that have a guest mapping, leaving
    /// out the spine-control bone, sorts them by guest index and keeps the first six. Example:
    /// children with guest indices 9, 4 and 7 come back ordered by 4, 7, 9.
    /// </summary>
    public static bool HipCompensation(int hip, int spineControl, IReadOnlyList<int> parents, IReadOnlyList<int> modelToGuest, out int[] children)
    {
        static int Guest(IReadOnlyList<int> map, int bone) => bone < 0 || bone >= map.Count ? -1 : map[bone];

        children = Array.Empty<int>();
        if (Guest(modelToGuest, hip) < 0 || Guest(modelToGuest, spineControl) < 0)
            return false;
        var found = new List<(int guest, int bone)>();
        for (int bone = 0; bone < parents.Count; bone++)
        {
            int guest = Guest(modelToGuest, bone);
            if (parents[bone] == hip && bone != spineControl && guest >= 0)
                found.Add((guest, bone));
        }
        found.Sort((x, y) => x.guest.CompareTo(y.guest));
        int count = Math.Min(found.Count, HipChildSlots);
        children = new int[count];
        for (int i = 0; i < count; i++)
            children[i] = found[i].bone;
        return true;
    }

    /// <summary>
    /// Marks the bones that stated facial rotations may override. Each role output is the last bone
    /// whose name matches that role, and the else-if chain gives each bone at most one role. A null
    /// rig.Face returns an all-false mask with every output at -1.
    /// </summary>
    public static bool[] ComputeFacialBoneMask(Engine_TitleRig rig, ReadOnlySpan<string> boneNames, ReadOnlySpan<int> boneParents, out int headBone, out int faceRootBone, out int jawBone, out int leftEyeBone, out int rightEyeBone)
    {
        int count = boneNames.Length;
        var mask = new bool[count];
        headBone = -1;
        faceRootBone = -1;
        jawBone = -1;
        leftEyeBone = -1;
        rightEyeBone = -1;
        var face = rig.Face;
        if (face is null)
            return mask;
        for (int bone = 0; bone < count; bone++)
        {
            string name = boneNames[bone];
            if (rig.Is(name, Engine_TitleRig.RigRole.Head))
                headBone = bone;
            else if (rig.Is(name, Engine_TitleRig.RigRole.FaceRoot))
                faceRootBone = bone;
            else if (rig.Is(name, Engine_TitleRig.RigRole.Jaw))
                jawBone = bone;
            else if (rig.Is(name, Engine_TitleRig.RigRole.LeftEye))
                leftEyeBone = bone;
            else if (rig.Is(name, Engine_TitleRig.RigRole.RightEye))
                rightEyeBone = bone;
        }
        // The face root is the anchor when present; otherwise the head is. With neither, no bone
        // is facial.
        int anchor = faceRootBone >= 0 ? faceRootBone : headBone;
        if (anchor < 0)
            return mask;
        for (int bone = 0; bone < count; bone++)
        {
            if (bone == headBone)
                continue;
            // Only bones carrying the face prefix, plus the face root itself, are candidates. The
            // head is never marked.
            if (!boneNames[bone].StartsWith(face.BonePrefix, StringComparison.OrdinalIgnoreCase) && bone != faceRootBone)
                continue;
            bool underAnchor = false;
            bool otherBranch = false;
            // Walks from the bone itself up through its parents. The bone counts as facial if the
            // walk reaches the anchor before meeting any bone whose name contains a non-facial
            // branch. The face root meets the anchor at once, so it is marked.
            for (int walk = bone; walk >= 0 && walk < boneParents.Length; walk = boneParents[walk])
            {
                if (walk == anchor)
                {
                    underAnchor = true;
                    break;
                }
                string walkName = boneNames[walk];
                foreach (string branch in face.NonFacialBranches)
                {
                    if (walkName.Contains(branch, StringComparison.OrdinalIgnoreCase))
                    {
                        otherBranch = true;
                        break;
                    }
                }
                if (otherBranch)
                    break;
            }
            if (underAnchor && !otherBranch)
                mask[bone] = true;
        }
        return mask;
    }

    /// <summary>
    /// Example: 19 bones and no face gives a prop rig, and 20 bones gives a character rig. Prop
    /// rigs skip morph and post ops, use the prop playhead path, and may report settled while they
    /// have no leaves.
    /// </summary>
    public static bool IsCharacterRigShape(bool hasFace, int boneCount)
        => hasFace || boneCount >= 20;

    public bool IsCharacterRig => _isCharacterRig;

    private static long _decodeBudgetFrame = -1;
    private static long _decodeBudgetTicks;
    /// <summary>
    /// 0.00035 seconds, i.e. 0.35 ms of synchronous decoding per drawn frame. The budget is static,
    /// so all animators share it; once it is used up, further decodes in that frame go to
    /// background tasks.
    /// </summary>
    private static readonly long MaxSyncDecodeTicksPerFrame = (long)(0.00035 * System.Diagnostics.Stopwatch.Frequency);
    public bool Alive => GodotObject.IsInstanceValid(_skeleton);

    public Engine_EntitySkeleton? Rig { get; set; }

    public bool Drives(Skeleton3D skeleton) => _skeleton == skeleton && Alive;

    /// <summary>
    /// Single-threaded path: Fold and Write run immediately whenever Begin asks for a fold. The
    /// returned value is Begin's, where false means the caller should use a fallback and
    /// LastFallback says why.
    /// </summary>
    public bool Apply(uint entity, bool writeBones = true)
    {
        bool result = Begin(entity, writeBones, out bool fold);
        if (fold)
        {
            Fold();
            Write();
        }
        return result;
    }

    /// <summary>
    /// Updates channels from the guest leaves and decides whether a new pose must be folded. True
    /// means the animator handled the frame, even when it writes nothing; false means a fallback is
    /// needed. fold is set only on the final path, after the _fold fields are filled.
    /// </summary>
    public bool Begin(uint entity, bool writeBones, out bool fold)
    {
        fold = false;
        IsSettled = false;
        // While a PoseBatch owns this animator, Fold may be reading the channels on a worker, so
        // Begin leaves every field alone.
        if (_inBatch)
            return true;
        _entity = entity;
        if (!Alive)
        {
            LastFallback = "skeleton freed";
            return false;
        }
        uint frame = Engine_GuestFrame.Frame;
        if (frame == 0 || frame != _readFrame || entity != _readEntity)
        {
            // During the skip window after repeated empty reads, _read still holds the last, empty
            // result, and only the frame stamp moves forward.
            if (entity == _readEntity && _emptySkipRemaining > 0)
            {
                _emptySkipRemaining--;
                _readFrame = frame;
            }
            else
            {
                _readCount = HostBridge.GetEntityAnimState(entity, _read, out _readFlags);
                _readFrame = frame;
                _readEntity = entity;
                // 10u is bits 2 and 8, the procedural and ragdoll flags tested below. A read that
                // has either flag, or any leaves, resets the streak. Example: three empty reads in
                // a row lead to the next 15 frames being skipped.
                if (_readCount == 0 && (_readFlags & 10u) == 0)
                {
                    if (++_emptyControllerStreak >= 3)
                        _emptySkipRemaining = 15;
                }
                else
                {
                    _emptyControllerStreak = 0;
                    _emptySkipRemaining = 0;
                }
            }
        }
        // Copied so that DelayNetworkLeaves can replace the working list without losing the raw
        // read.
        _leaves.Clear();
        _leaves.AddRange(_read);
        uint flags = _readFlags;
        int count = DelayNetworkLeaves(_readCount);
        if ((flags & 2u) != 0)
        {
            FallbackProcedural++;
            LastFallback = "procedural";
            return false;
        }
        if ((flags & 8u) != 0)
        {
            FallbackRagdoll++;
            LastFallback = "ragdoll";
            return false;
        }
        if (count == 0 || !Engine_AnimCatalog.EnsureLoaded())
        {
            // A prop rig that already holds a pose keeps it and reports itself settled, instead of
            // falling back, when the guest stops sending leaves.
            if (count == 0 && !IsCharacterRig && (_hasWritten || Rig is { HasAppliedPose: true, IsSettled: true }))
            {
                IsSettled = true;
                LastMovedBones = 0;
                LastFallback = string.Empty;
                _wroteFrame = Engine_ProcessFrame.Current;
                return true;
            }
            FallbackNoLeaves++;
            LastFallback = count == 0 ? "no leaves" : "catalog not loaded";
            return false;
        }
        ulong now = Engine_DrawnFrame.NowUsec;
        // Seconds since the last pass, capped at 0.25. It is 0 on the first pass or if the clock
        // did not advance. Example: 16,667 µs gives 0.016667.
        float dt = _lastFrameUsec == 0 || now <= _lastFrameUsec ? 0f : Mathf.Min((now - _lastFrameUsec) * 1e-6f, 0.25f);
        _lastFrameUsec = now;
        uint tick = Engine_TickClock.GuestGameTick;
        int bones = _parents?.Length ?? _skeleton.GetBoneCount();
        // Re-reads parents if the bone count differs from the cached array. The skeleton value is
        // used only when _parents is null.
        if (_parents == null || _parents.Length != bones)
        {
            _parents = new int[bones];
            for (int bone = 0; bone < bones; bone++)
                _parents[bone] = _skeleton.GetBoneParent(bone);
        }
        // Records active before this pass are noted, then every channel's Seen flag is reset so
        // the leaf loop can claim channels afresh.
        _activeRecordUids.Clear();
        _seenRecordUids.Clear();
        foreach (var channel in _channels.Values)
        {
            if (channel.Weight > 0.0001f || channel.Seen)
                _activeRecordUids.Add(channel.Leaf.Uid);
            channel.Seen = false;
        }
        double drawTick = Engine_DrawnFrame.DrawTick;
        int order = -1;
        bool pendingClip = false;
        _keyOccurrences.Clear();
        foreach (var leaf in _leaves)
        {
            order++;
            // A leaf whose weight or time is not finite is counted and ignored; it does not fail
            // the frame.
            if (!float.IsFinite(leaf.Weight) || !float.IsFinite(leaf.Time))
            {
                SkippedNonFiniteLeaves++;
                continue;
            }
            // A clip still decoding in the background makes the leaf wait a frame. A clip that
            // cannot be built at all fails the whole frame.
            var built = Ensure(leaf.Key, out bool pending);
            if (built == null)
            {
                if (pending)
                {
                    pendingClip = true;
                    continue;
                }
                FallbackUnknownClip++;
                LastFallback = $"unknown clip {leaf.Key:X8}";
                return false;
            }
            _seenRecordUids.Add(leaf.Uid);
            ulong playheadKey = PlayheadKey(leaf);
            // Repeats of the same (uid, clip) in one frame get occurrence 0, 1, 2 and so on.
            // Example: two leaves of the same clip in the same record map to keys At 0 and At 1.
            int occurrence = _keyOccurrences.TryGetValue(playheadKey, out int seenCount) ? seenCount : 0;
            _keyOccurrences[playheadKey] = occurrence + 1;
            var channelKey = new ChannelKey(leaf.Uid, leaf.Key, occurrence);
            _channels.TryGetValue(channelKey, out Channel? channel);
            // The channel at the exact key is kept only if no leaf claimed it earlier this pass
            // and its last stated time fits the leaf's timeline.
            if (channel != null && (channel.Seen || !CanReuseUnseenChannel(channel.StatedTime, leaf.PreviousTime, leaf.Time, built.Length, leaf.Loop, built.IsStatic)))
                channel = null;
            if (channel == null)
            {
                // Otherwise it takes the unclaimed channel of the same record, clip, additive and
                // overlay kind whose stated time is closest to the leaf's previous time.
                // Continuity therefore does not depend on the order of occurrences.
                float best = float.MaxValue;
                foreach (var (candidateKey, candidate) in _channels)
                {
                    if (candidateKey.Uid == leaf.Uid && candidateKey.Clip == leaf.Key && !candidate.Seen
                        && candidate.Leaf.Additive == leaf.Additive && candidate.Leaf.Overlay == leaf.Overlay
                        && CanReuseUnseenChannel(candidate.StatedTime, leaf.PreviousTime, leaf.Time, built.Length, leaf.Loop, built.IsStatic))
                    {
                        float gap = Mathf.Abs(candidate.StatedTime - leaf.PreviousTime);
                        if (gap < best)
                        {
                            best = gap;
                            channel = candidate;
                        }
                    }
                }
                if (channel == null)
                {
                    // No reusable channel exists, so a new one takes the first free occurrence
                    // index. It starts at weight 0, so its weight rises through the share
                    // smoothing instead of appearing at once.
                    int at = occurrence;
                    while (_channels.ContainsKey(new ChannelKey(leaf.Uid, leaf.Key, at)))
                        at++;
                    channelKey = new ChannelKey(leaf.Uid, leaf.Key, at);
                    channel = new Channel
                    {
                        Leaf = leaf,
                        Built = built,
                        StatedTime = leaf.Time,
                        Time = leaf.Time,
                        Weight = 0f,
                        LastUsec = now,
                    };
                    _channels[channelKey] = channel;
                }
            }
            else
            {
                // When the matched channel has drifted more than 0.1 s from the leaf's previous
                // time, the leaf moves to another unclaimed channel, but only if that one is at
                // least 0.05 s closer. Example: gap 0.3 and candidate 0.2 gives 0.25 < 0.3, so it
                // switches.
                float gap = Mathf.Abs(channel.StatedTime - leaf.PreviousTime);
                if (gap > 0.1f)
                {
                    foreach (var (candidateKey, candidate) in _channels)
                    {
                        if (candidateKey.Uid == leaf.Uid && candidateKey.Clip == leaf.Key && !candidate.Seen
                            && candidate.Leaf.Additive == leaf.Additive && candidate.Leaf.Overlay == leaf.Overlay
                            && CanReuseUnseenChannel(candidate.StatedTime, leaf.PreviousTime, leaf.Time, built.Length, leaf.Loop, built.IsStatic))
                        {
                            float candidateGap = Mathf.Abs(candidate.StatedTime - leaf.PreviousTime);
                            if (candidateGap + 0.05f < gap)
                            {
                                gap = candidateGap;
                                channel = candidate;
                            }
                        }
                    }
                }
            }
            // A second leaf that lands on a channel already claimed this pass adds its weight. The
            // heavier leaf's data is kept.
            if (channel.Seen)
            {
                channel.TargetWeight += leaf.Weight;
                channel.RecordCurrent = leaf.RecordCurrent;
                channel.TargetShare = channel.RecordCurrent > 1e-5f ? channel.TargetWeight / channel.RecordCurrent : 1f;
                if (leaf.Weight > channel.Leaf.Weight)
                    channel.Leaf = leaf;
            }
            else
            {
                channel.Leaf = leaf;
                channel.Seen = true;
                channel.Order = order;
                channel.TargetWeight = leaf.Weight;
                // Only positive blend times from the guest override the stored ones. Blend-out is
                // kept at 0.15 s or more.
                if (leaf.BlendIn > 0f)
                    channel.BlendIn = leaf.BlendIn;
                if (leaf.BlendOut > 0f)
                    channel.BlendOut = Mathf.Max(leaf.BlendOut, 0.15f);
                // The channel's fraction of its record's weight. Example: leaf weight 0.3 in a
                // record currently at 0.6 gives 0.5. A record weight near zero counts as a full
                // share.
                float share = leaf.RecordCurrent > 1e-5f ? leaf.Weight / leaf.RecordCurrent : 1f;
                // First observation ever: the weight pair and smoothed share are seeded by
                // InitialChannelPair.
                if (channel.WeightPairTick == uint.MaxValue)
                {
                    channel.WeightPairTick = tick;
                    channel.HasOlder = false;
                    (channel.RecordPrevious, channel.SmoothedShare) = InitialChannelPair(_activeRecordUids.Contains(leaf.Uid), leaf.RecordPrevious, leaf.RecordCurrent, share);
                    channel.RecordCurrent = leaf.RecordCurrent;
                    channel.TargetShare = share;
                    channel.ShareStepRate = ComputeShareStepRate(channel.SmoothedShare, share, channel.BlendIn);
                }
                else if (tick != channel.WeightPairTick)
                {
                    channel.HasOlder = tick == channel.WeightPairTick + 1;
                    channel.OlderPrevious = channel.RecordPrevious;
                    channel.OlderCurrent = channel.RecordCurrent;
                    channel.RecordPrevious = channel.RecordCurrent;
                    channel.RecordCurrent = leaf.RecordCurrent;
                    channel.TargetShare = share;
                    channel.ShareStepRate = ComputeShareStepRate(channel.SmoothedShare, share, channel.BlendIn);
                    channel.WeightPairTick = tick;
                }
                else
                {
                    channel.RecordCurrent = leaf.RecordCurrent;
                    channel.TargetShare = share;
                }
                ObservePlayhead(channel, leaf, tick, drawTick, !IsCharacterRig);
            }
        }
        // Position of the drawn frame between the previous and current guest tick; it is 1 when
        // there is no draw tick. Example: tick 101 and drawTick 100.4 give 0.4. A negative value
        // means drawing is more than a tick behind.
        double pairAt = double.IsNaN(drawTick) ? 1d : drawTick - (tick - 1d);
        float alpha = (float)Math.Clamp(pairAt, 0d, 1d);
        _dropped.Clear();
        float primaryWeight = 0f;
        foreach (var (channelKey, channel) in _channels)
        {
            // Each channel measures its own elapsed time, capped at 0.25 s, so a channel skipped
            // for a while does not take one huge step.
            float step = Mathf.Min((now - channel.LastUsec) * 1e-6f, 0.25f);
            channel.LastUsec = now;
            if (channel.Seen)
            {
                float recordWeight = RecordWeightAt(channel, pairAt);
                bool sibling = HasSiblingInRecord(channel.Leaf.Uid, channel);
                // A channel that is alone in its record and wants the full share snaps to 1.
                // Otherwise the share moves toward its target at ShareStepRate per second.
                channel.SmoothedShare = !sibling && channel.TargetShare >= 0.999f
                    ? 1f
                    : Mathf.MoveToward(channel.SmoothedShare, channel.TargetShare, channel.ShareStepRate * step);
                channel.Weight = channel.SmoothedShare * recordWeight;
            }
            else if (_seenRecordUids.Contains(channel.Leaf.Uid) && !pendingClip)
            {
                if (tick != channel.WeightPairTick)
                {
                    channel.HasOlder = tick == channel.WeightPairTick + 1;
                    channel.OlderPrevious = channel.RecordPrevious;
                    channel.OlderCurrent = channel.RecordCurrent;
                    channel.RecordPrevious = channel.RecordCurrent;
                    channel.TargetShare = 0f;
                    channel.ShareStepRate = ComputeShareStepRate(channel.SmoothedShare, 0f, channel.BlendOut);
                    channel.WeightPairTick = tick;
                }
                float recordWeight = RecordWeightAt(channel, pairAt);
                bool sibling = HasSiblingInRecord(channel.Leaf.Uid, channel);
                channel.SmoothedShare = sibling ? Mathf.MoveToward(channel.SmoothedShare, 0f, channel.ShareStepRate * step) : 0f;
                channel.Weight = channel.SmoothedShare * recordWeight;
                if (ShouldDropUnseenChannelInActiveRecord(true, false, channel.Weight, channel.SmoothedShare))
                {
                    _dropped.Add(channelKey);
                    continue;
                }
            }
            else
            {
                // The record is gone, or a clip is pending: the weight fades linearly over
                // BlendOut (at least 0.15 s). Example: BlendOut 0.2 fades at 5 per second, about
                // 0.083 per 16.7 ms step.
                if (ShouldDropUnseenChannelInActiveRecord(_seenRecordUids.Contains(channel.Leaf.Uid), pendingClip, 0f, 0f))
                {
                    _dropped.Add(channelKey);
                    continue;
                }
                float fadeRate = 1f / Mathf.Max(channel.BlendOut, 0.15f);
                channel.Weight = Mathf.MoveToward(channel.Weight, 0f, fadeRate * step);
                if (channel.Weight <= 0.0001f)
                {
                    _dropped.Add(channelKey);
                    continue;
                }
            }
            // Every channel still kept, seen or fading, advances its playhead. Only non-additive
            // weight counts toward primaryWeight.
            Advance(channel, step, drawTick, !IsCharacterRig);
            if (!channel.Leaf.Additive)
                primaryWeight += channel.Weight;
        }
        // Removals are deferred until after the loop because the dictionary cannot change while it
        // is enumerated.
        foreach (var key in _dropped)
            _channels.Remove(key);
        // If nothing but a still-decoding clip carries weight, the last written pose is kept
        // rather than falling back.
        if (primaryWeight <= 1e-5f && pendingClip && _hasWritten)
        {
            LastFallback = string.Empty;
            return true;
        }
        // Callers that only need channel state stop here: fold stays false and nothing is sampled.
        if (!writeBones)
            return true;
        if (primaryWeight <= 1e-5f)
        {
            if (!IsCharacterRig && (_hasWritten || Rig is { HasAppliedPose: true, IsSettled: true }))
            {
                IsSettled = true;
                LastMovedBones = 0;
                LastFallback = string.Empty;
                _wroteFrame = Engine_ProcessFrame.Current;
                return true;
            }
            FallbackNoLeaves++;
            LastFallback = "zero weight";
            return false;
        }
        // Needs a weighted primary channel. Failing that, it takes the seen primary with target
        // weight that has the highest priority, with the lower uid winning ties, and jumps its
        // weight straight to the target so the pose does not drop to rest.
        bool hasPrimary = false;
        Channel? held = null;
        foreach (var channel in _channels.Values)
        {
            if (channel.Leaf.Additive || channel.Leaf.Overlay)
                continue;
            if (channel.Weight > 1e-5f)
            {
                hasPrimary = true;
                break;
            }
            if (channel.Seen && channel.TargetWeight > 1e-5f
                && (held == null || channel.Leaf.Priority > held.Leaf.Priority
                    || channel.Leaf.Priority == held.Leaf.Priority && channel.Leaf.Uid < held.Leaf.Uid))
                held = channel;
        }
        if (!hasPrimary && held != null)
        {
            held.Weight = held.TargetWeight;
            hasPrimary = true;
        }
        if (!hasPrimary)
        {
            HeldNoPrimaryFrames++;
            LastFallback = string.Empty;
            return true;
        }
        // Skips folding when nothing can change the pose: no face, morph, post ops or scale
        // update, the same channel set as last written, and no shadow copy due (or the shadow
        // already current).
        if (!_hasFacialRig && _hasWritten && !_scaleDirty && !_hasMorph && _postKinds == 0
            && _channels.Count == _writtenChannelCount && _channels.Count > 0
            && (!Engine_ShadowSkeletons.WriteNow(_skeleton, out _) || !_shadowStale))
        {
            bool unchanged = true;
            foreach (var channel in _channels.Values)
            {
                // Every channel must match its written order and weight within 1e-5, and
                // non-static clips must also match their time. Any difference forces a fold.
                if (!channel.HasWritten || channel.WrittenOrder != channel.Order
                    || Mathf.Abs(channel.Weight - channel.WrittenWeight) > 1e-5f
                    || !channel.Built.IsStatic && Mathf.Abs(channel.Time - channel.WrittenTime) > 1e-5f)
                {
                    unchanged = false;
                    break;
                }
            }
            if (unchanged)
            {
                IsSettled = true;
                LastMovedBones = 0;
                _wroteFrame = Engine_ProcessFrame.Current;
                return true;
            }
        }
        // The mask cache is cleared when it grows large relative to the channels.
        if (_masks.Count + _channels.Count > 64)
            _masks.Clear();
        // Masks are fetched from the host here, on the calling thread. During Fold, MaskTaken only
        // reads this cache.
        foreach (var channel in _channels.Values)
        {
            if (channel.Leaf.Mask != 0)
                Mask(channel.Leaf.Uid, channel.Leaf.Mask);
        }
        if (IsCharacterRig)
        {
            RefreshMorph(bones);
            TakePostOps(dt);
        }
        else
        {
            _hasMorph = false;
            _postKinds = 0;
        }
        TakeStatedPose(dt, bones);
        _foldBones = bones;
        _foldPairAt = pairAt;
        _foldAlpha = alpha;
        _foldOnMain = false;
        // Any channel backed by a Godot Animation resource keeps its fold on the main thread.
        // PoseBatch checks FoldOnMain before handing work to workers.
        foreach (var channel in _channels.Values)
            _foldOnMain |= channel.Built.Animation is not null;
        fold = true;
        return true;
    }

    uint IPoseBatchItem.Address => _entity;

    bool IPoseBatchItem.InBatch
    {
        get => _inBatch;
        set => _inBatch = value;
    }

    Exception? IPoseBatchItem.FoldError
    {
        get => _foldError;
        set => _foldError = value;
    }

    /// <summary>
    /// Lets the animator itself be queued as a thread-pool item; it just folds.
    /// </summary>
    void IThreadPoolWorkItem.Execute() => Fold();

    public bool FoldOnMain => _foldOnMain;

    /// <summary>
    /// Produces _finalRotation and _finalPosition from the channels, using only state Begin
    /// prepared, and records the share, top clip and rest-bone count for Write. With no channels it
    /// only sets the rest count, and the final arrays keep their previous contents.
    /// </summary>
    public void Fold()
    {
        int bones = _foldBones;
        double pairAt = _foldPairAt;
        Channel? top = null;
        float topShare = 1f;
        if (_channels.Count == 0)
        {
            _foldRestBones = bones;
            return;
        }
        Channel? only = null;
        if (_channels.Count == 1)
        {
            foreach (var channel in _channels.Values)
            {
                only = channel;
                break;
            }
        }
        // Fast path: a single weighted primary channel is sampled at full weight with no crossfade
        // and no overlays.
        if (only != null && !only.Leaf.Additive && !only.Leaf.Overlay && only.Weight > 1e-5f)
        {
            top = only;
            topShare = 1f;
            LastTopUid = only.Leaf.Uid;
            LastTopKey = only.Leaf.Key;
            LastTopShare = 1f;
            _lastRunnerUid = 0;
            _foldTopShare = 1f;
            _foldTopKey = only.Leaf.Key;
            _foldShareStep = 0f;
            _lastShare = 1f;
            _haveLastShare = true;
            Array.Clear(_rotationWeight, 0, bones);
            Array.Clear(_positionWeight, 0, bones);
            _overlays.Clear();
            Sample(only.Built, only.Time, 1f, false, _rotation, _rotationWeight, _position, _positionWeight, bones);
            PostOpsApplied = ApplyPostOpsForRecord(only.Leaf.Uid, _rotation, _rotationWeight, bones);
        }
        else
        {
            // Sums weight per record, tracking the earliest order, and picks the top channel. The
            // winner flag beats no flag, then seen beats unseen, then higher priority, then later
            // order. Channels with no weight that were not seen are ignored.
            _recordWeight.Clear();
            _recordOrder.Clear();
            uint topUid = 0;
            int topOrder = -1;
            int topPriority = int.MinValue;
            bool haveTop = false;
            bool topSeen = false;
            foreach (var channel in _channels.Values)
            {
                if (channel.Leaf.Additive || channel.Leaf.Overlay)
                    continue;
                if (channel.Weight <= 1e-5f && !channel.Seen)
                    continue;
                uint uid = channel.Leaf.Uid;
                _recordWeight[uid] = _recordWeight.GetValueOrDefault(uid) + channel.Weight;
                _recordOrder[uid] = _recordOrder.TryGetValue(uid, out int firstOrder) ? Mathf.Min(firstOrder, channel.Order) : channel.Order;
                bool better = false;
                if (!haveTop)
                    better = true;
                else if (channel.Leaf.IsWinner != top!.Leaf.IsWinner)
                    better = channel.Leaf.IsWinner;
                else if (channel.Seen != topSeen)
                    better = channel.Seen;
                else if (channel.Leaf.Priority > topPriority || channel.Leaf.Priority == topPriority && channel.Order > topOrder)
                    better = true;
                if (better)
                {
                    haveTop = true;
                    topSeen = channel.Seen;
                    topUid = uid;
                    topOrder = channel.Order;
                    topPriority = channel.Leaf.Priority;
                    top = channel;
                }
            }
            // Runner choice. Without partner sets, the first runner-flagged record other than the
            // top is taken. With partner sets, the heaviest runner record is taken and the other
            // runner records become extra runners, whose weight is added to the runner's.
            bool partnerSet = _titleRig.StatesPartnerSet;
            uint runner = 0;
            float runnerWeight = 0f;
            _extraRunners.Clear();
            foreach (var channel in _channels.Values)
            {
                uint uid = channel.Leaf.Uid;
                if (uid != topUid && !channel.Leaf.Additive && !channel.Leaf.Overlay && channel.Leaf.IsRunner && channel.Weight > 0.0001f)
                {
                    if (!partnerSet)
                    {
                        runner = uid;
                        runnerWeight = _recordWeight.GetValueOrDefault(runner);
                        break;
                    }
                    if (runner == 0 || _recordWeight.GetValueOrDefault(uid) > _recordWeight.GetValueOrDefault(runner))
                    {
                        if (runner != 0)
                            _extraRunners.Add(runner);
                        runner = uid;
                    }
                    else if (uid != runner)
                    {
                        _extraRunners.Add(uid);
                    }
                }
            }
            if (partnerSet && runner != 0)
            {
                runnerWeight = _recordWeight.GetValueOrDefault(runner);
                foreach (uint extra in _extraRunners)
                    runnerWeight += _recordWeight.GetValueOrDefault(extra);
            }
            // With no runner-flagged record, the heaviest other record becomes the runner. On
            // equal weight, the one with the earlier order wins.
            if (runner == 0 && !partnerSet)
            {
                foreach (var (recordUid, weight) in _recordWeight)
                {
                    if (recordUid == topUid)
                        continue;
                    if (weight > runnerWeight || weight == runnerWeight && runner != 0 && RecordOrder(recordUid) < RecordOrder(runner))
                    {
                        runner = recordUid;
                        runnerWeight = weight;
                    }
                }
            }
            if (runner != _lastRunnerUid && _lastRunnerUid != 0 && runner != 0)
            {
                Interlocked.Increment(ref RunnerFlips);
                RigRunnerFlips++;
            }
            _lastRunnerUid = runner;
            LastTopUid = topUid;
            float topWeight = 0f;
            if (haveTop && top != null)
                topWeight = RecordWeightAt(top, pairAt);
            // Example: top record weight 0.6 and runner 0.2 give topShare 0.75. The rig's
            // thresholds then snap shares near the ends to exactly 1 or 0.
            if (runnerWeight > 0.0001f)
            {
                float total = topWeight + runnerWeight;
                topShare = total > 0.0001f ? Mathf.Clamp(topWeight / total, 0f, 1f) : 1f;
            }
            else
            {
                topShare = 1f;
            }
            if (topShare >= _titleRig.CrossfadeTopAlone)
                topShare = 1f;
            if (topShare <= _titleRig.CrossfadePartnerAlone)
                topShare = 0f;
            _foldShareStep = 0f;
            // A change in share of more than 0.1 from the last fold counts as a share step in both
            // the global and per-rig counters.
            if (_haveLastShare)
            {
                float shareStep = Mathf.Abs(topShare - _lastShare);
                _foldShareStep = shareStep;
                if (shareStep > 0.1f)
                {
                    Interlocked.Increment(ref ShareSteps);
                    RigShareSteps++;
                }
            }
            _lastShare = topShare;
            _haveLastShare = true;
            Array.Clear(_rotationWeight, 0, bones);
            Array.Clear(_positionWeight, 0, bones);
            // The layer buffers are cleared here only when the runner will be sampled into them;
            // each overlay group clears them again later.
            if (runner != 0 && topShare < 1f)
            {
                Array.Clear(_layerRotationWeight, 0, bones);
                Array.Clear(_layerPositionWeight, 0, bones);
            }
            _overlays.Clear();
            bool partnerSampled = false;
            float topRecordWeight = _recordWeight.GetValueOrDefault(topUid);
            float runnerTotal = runnerWeight;
            int runnerPriority = int.MinValue;
            if (runner != 0)
            {
                foreach (var channel in _channels.Values)
                {
                    if (channel.Leaf.Uid == runner && !channel.Leaf.Overlay && !channel.Leaf.Additive)
                    {
                        runnerPriority = channel.Leaf.Priority;
                        break;
                    }
                }
            }
            // When the top clip is static or at most 0.05 s long and the runner plays the same
            // clip key, the top takes the runner's time so both sample the same frame.
            if (runner != 0 && haveTop && top != null && (top.Built.IsStatic || top.Built.Length <= 0.05f))
            {
                foreach (var channel in _channels.Values)
                {
                    if (channel.Leaf.Uid == runner && !channel.Leaf.Overlay && !channel.Leaf.Additive)
                    {
                        if (channel.Leaf.Key == top.Leaf.Key)
                            top.Time = channel.Time;
                        break;
                    }
                }
            }
            foreach (var channel in _channels.Values)
            {
                var leaf = channel.Leaf;
                if (leaf.Overlay)
                {
                    // An overlay applies under a record when its priority mask shares a bit with
                    // that record's priority. Example: mask 0x6 with priority 2 applies. Under
                    // both records it is fully faded in; under one, it follows that record's
                    // share.
                    bool underTop = haveTop && ((int)leaf.PriorityMask & topPriority) != 0;
                    bool underRunner = runner != 0 && runnerPriority != int.MinValue && ((int)leaf.PriorityMask & runnerPriority) != 0;
                    if (channel.Weight > 0.0001f && (underTop || underRunner))
                    {
                        if (underTop && underRunner)
                            channel.OverlayFade = 1f;
                        else if (underTop)
                            channel.OverlayFade = topShare;
                        else
                            channel.OverlayFade = 1f - topShare;
                        if (channel.OverlayFade > 0.0001f)
                            _overlays.Add(channel);
                    }
                }
                else if (leaf.Additive)
                {
                    // Additive channels go into the overlay list only when they belong to the top,
                    // runner or extra-runner records.
                    if (channel.Weight > 0.0001f && haveTop && (leaf.Uid == topUid || leaf.Uid == runner || _extraRunners.Contains(leaf.Uid)))
                    {
                        channel.OverlayFade = 1f;
                        _overlays.Add(channel);
                    }
                }
                else if (leaf.Uid == topUid)
                {
                    // Each top channel is sampled with its fraction of the top record's weight, so
                    // the record as a whole sums to 1.
                    float share = topRecordWeight > 1e-5f ? channel.Weight / topRecordWeight : channel.SmoothedShare;
                    if (share > 1e-5f)
                        Sample(channel.Built, channel.Time, share, false, _rotation, _rotationWeight, _position, _positionWeight, bones);
                }
                else if (leaf.Uid == runner || _extraRunners.Contains(leaf.Uid))
                {
                    if (topShare < 1f)
                    {
                        float share = runnerTotal > 1e-5f ? channel.Weight / runnerTotal : channel.SmoothedShare;
                        if (share > 1e-5f)
                        {
                            Sample(channel.Built, channel.Time, share, false, _layerRotation, _layerRotationWeight, _layerPosition, _layerPositionWeight, bones);
                            partnerSampled = true;
                        }
                    }
                }
            }
            // Post ops are applied to each record's buffer before the crossfade, so each record is
            // corrected by its own ops.
            PostOpsApplied = ApplyPostOpsForRecord(topUid, _rotation, _rotationWeight, bones);
            if (partnerSampled)
            {
                PostOpsApplied += ApplyPostOpsForRecord(runner, _layerRotation, _layerRotationWeight, bones);
                // Per-bone crossfade: any bone posed by either record is blended by topShare, with
                // rest standing in for the missing side. Positions are blended only for non-root
                // bones.
                for (int bone = 0; bone < bones; bone++)
                {
                    bool hasTop = _rotationWeight[bone] > 0f;
                    bool hasPartner = _layerRotationWeight[bone] > 0f;
                    if (!hasTop && !hasPartner)
                        continue;
                    _rotation[bone] = CrossfadePrimaryRotation(hasTop, _rotation[bone], hasPartner, _layerRotation[bone], _restRotation[bone], topShare);
                    _rotationWeight[bone] = 1f;
                    if (_parents[bone] >= 0)
                    {
                        _position[bone] = CrossfadePrimaryPosition(_positionWeight[bone], _position[bone], _layerPositionWeight[bone], _layerPosition[bone], _restPosition[bone], topShare);
                        _positionWeight[bone] = 1f;
                    }
                }
            }
            // Overlays are ordered by track, then priority, then uid. Entries with the same uid
            // next to each other form one group.
            if (_overlays.Count > 1)
            {
                _overlays.Sort(static (a, b) =>
                {
                    if (a.Leaf.Track == b.Leaf.Track)
                    {
                        if (a.Leaf.Priority == b.Leaf.Priority)
                            return a.Leaf.Uid.CompareTo(b.Leaf.Uid);
                        return a.Leaf.Priority.CompareTo(b.Leaf.Priority);
                    }
                    return a.Leaf.Track.CompareTo(b.Leaf.Track);
                });
            }
            int start = 0;
            while (start < _overlays.Count)
            {
                uint groupUid = _overlays[start].Leaf.Uid;
                int end = start;
                float groupWeight = 0f;
                float groupRecord = 0f;
                uint maskNode = 0;
                // A group's weight is the sum of its faded weights, its record weight is the
                // largest faded record weight, and its mask comes from the first nonzero mask
                // node.
                for (; end < _overlays.Count && _overlays[end].Leaf.Uid == groupUid; end++)
                {
                    var overlay = _overlays[end];
                    groupWeight += overlay.Weight * overlay.OverlayFade;
                    float record = RecordWeightAt(overlay, pairAt) * overlay.OverlayFade;
                    if (record > groupRecord)
                        groupRecord = record;
                    if (maskNode == 0)
                        maskNode = overlay.Leaf.Mask;
                }
                Array.Clear(_layerRotationWeight, 0, bones);
                Array.Clear(_layerPositionWeight, 0, bones);
                for (int i = start; i < end; i++)
                {
                    var overlay = _overlays[i];
                    // Members are normalised by the group weight, so the group's sampled pose is a
                    // full-weight blend of its clips.
                    Sample(overlay.Built, overlay.Time, overlay.Weight * overlay.OverlayFade / Mathf.Max(groupWeight, 1e-5f), false, _layerRotation, _layerRotationWeight, _layerPosition, _layerPositionWeight, bones);
                }
                byte[] mask = MaskTaken(groupUid, maskNode);
                // The group blends in by the smaller of its summed weight and its record weight,
                // clamped to 0..1. Example: weight 0.8 and record 0.5 give 0.5.
                float groupAlpha = Mathf.Clamp(groupRecord > 1e-5f ? Mathf.Min(groupWeight, groupRecord) : groupWeight, 0f, 1f);
                int hip = _hipBone;
                // Hip compensation runs only when this rig supports it and the group touches the
                // hip, either with no mask or with a nonzero mask byte for the hip's guest bone.
                bool compensate = _hipCompensates && (mask.Length == 0
                    || hip < _modelToGuest.Length && _modelToGuest[hip] >= 0 && _modelToGuest[hip] < mask.Length && mask[_modelToGuest[hip]] != 0);
                Transform3D hipBefore = compensate ? PoseOf(hip) : Transform3D.Identity;
                for (int bone = 0; bone < bones; bone++)
                {
                    float boneAlpha = groupAlpha;
                    if (mask.Length != 0)
                    {
                        int guest = bone < _modelToGuest.Length ? _modelToGuest[bone] : -1;
                        // With a mask, each bone's alpha is scaled by its byte out of 255. Bones
                        // without a guest index inside the mask get no overlay.
                        boneAlpha = guest >= 0 && guest < mask.Length ? groupAlpha * (mask[guest] / 255f) : 0f;
                    }
                    if (boneAlpha <= 0.0001f)
                        continue;
                    Quaternion from = _rotationWeight[bone] > 0f ? _rotation[bone].Normalized() : _restRotation[bone];
                    Quaternion to = _layerRotationWeight[bone] > 0f ? _layerRotation[bone].Normalized() : _restRotation[bone];
                    _rotation[bone] = from.Slerp(to, boneAlpha);
                    _rotationWeight[bone] = 1f;
                    if (_parents[bone] >= 0)
                    {
                        Vector3 fromPosition = _positionWeight[bone] > 1e-5f ? _position[bone] / _positionWeight[bone] : _restPosition[bone];
                        Vector3 toPosition = _layerPositionWeight[bone] > 1e-5f ? _layerPosition[bone] / _layerPositionWeight[bone] : _restPosition[bone];
                        _position[bone] = fromPosition.Lerp(toPosition, boneAlpha);
                        _positionWeight[bone] = 1f;
                    }
                }
                // The hip keeps its old origin. Children are multiplied by the inverse of the
                // hip's change, so hipAfter times the new child pose equals hipBefore times the
                // old one: they keep their pose relative to the hip's parent while only the hip
                // turns.
                if (compensate)
                {
                    Transform3D hipAfter = PoseOf(hip);
                    hipAfter.Origin = hipBefore.Origin;
                    Transform3D correction = hipAfter.AffineInverse() * hipBefore;
                    foreach (int child in _hipChildren)
                    {
                        Transform3D pose = correction * PoseOf(child);
                        _rotation[child] = pose.Basis.GetRotationQuaternion().Normalized();
                        _rotationWeight[child] = 1f;
                        _position[child] = pose.Origin;
                        _positionWeight[child] = 1f;
                    }
                    _rotation[hip] = hipAfter.Basis.GetRotationQuaternion().Normalized();
                    _position[hip] = hipAfter.Origin;
                }
                start = end;
            }
        }
        LastOverlays = _overlays.Count;
        int restBones = 0;
        // Bones with no rotation weight fall back to rest and are counted. A stated facial
        // rotation, when present, replaces the sampled rotation on facial bones.
        for (int bone = 0; bone < bones; bone++)
        {
            if (_rotationWeight[bone] <= 0f)
                restBones++;
            Quaternion rotation = _rotationWeight[bone] > 0f ? _rotation[bone].Normalized() : _restRotation[bone];
            if (_faceStated && _isFacialBone[bone] && _faceHas[bone])
                rotation = _faceRotation[bone];
            Vector3 position = _positionWeight[bone] > 1e-5f ? _position[bone] / _positionWeight[bone] : _restPosition[bone];
            _finalRotation[bone] = rotation;
            _finalPosition[bone] = position;
        }
        ApplyMorph(bones);
        _foldTopShare = topShare;
        _foldTopKey = top != null ? top.Leaf.Key : 0;
        _foldRestBones = restBones;
    }

    /// <summary>
    /// Sends the folded pose to the skeleton and records what was written, so later frames can skip
    /// unchanged bones and Begin can detect an unchanged pose.
    /// </summary>
    public void Write()
    {
        long lap = Stopwatch.GetTimestamp();
        int bones = _foldBones;
        float alpha = _foldAlpha;
        float topShare = _foldTopShare;
        int restBones = _foldRestBones;
        if (_foldShareStep > LargestShareStep)
            LargestShareStep = _foldShareStep;
        // A change in bone count invalidates the written cache, so every bone is written.
        if (_written.Length != bones)
        {
            _written = new Transform3D[bones];
            _writtenRotation = new Quaternion[bones];
            _writtenPosition = new Vector3[bones];
            _hasWritten = false;
        }
        int moved = 0;
        float movedDistance = 0f;
        bool watched = Address != 0 && Address == WatchAddress;
        bool shadow = Engine_ShadowSkeletons.WriteNow(_skeleton, out Skeleton3D shadowSkeleton);
        bool refreshShadow = shadow && _shadowStale;
        var rig = Rig;
        // Skin scales are recomputed when morph changed them or the rig reports a different folded
        // capture count. With no captures the morph scale passes through unchanged; otherwise
        // SkinScale combines the captured values with it.
        if (rig != null && (_scaleDirty || rig.FoldedCaptures != _laneCapturesSeen))
        {
            if (_skinScale == null || _skinScale.Length != bones)
                _skinScale = new Vector3[bones];
            _laneCapturesSeen = rig.FoldedCaptures;
            for (int bone = 0; bone < bones; bone++)
            {
                _skinScale[bone] = _laneCapturesSeen == 0
                    ? _finalScale[bone]
                    : SkinScale(rig.FoldedLane(bone), rig.FoldedRecord(bone), _finalScale[bone]);
            }
            rig.SetBoneScales(_skinScale);
            _scaleDirty = false;
        }
        for (int bone = 0; bone < bones; bone++)
        {
            // A bit-identical pose is skipped before building a transform. Then an approximate
            // match is skipped as well, unless the shadow skeleton needs a full refresh.
            if (_hasWritten && !refreshShadow && SameRawPose(_finalRotation[bone], _finalPosition[bone], _writtenRotation[bone], _writtenPosition[bone]))
            {
                SkippedBoneWrites++;
                continue;
            }
            var pose = new Transform3D(new Basis(_finalRotation[bone]), _finalPosition[bone]);
            bool same = _hasWritten && pose.IsEqualApprox(_written[bone]);
            if (same && !refreshShadow)
            {
                SkippedBoneWrites++;
                continue;
            }
            // Only a pose that really differs goes to the main skeleton and counts as moved. The
            // shadow gets every bone that reaches this point.
            if (!same)
            {
                if (watched && _hasWritten)
                    movedDistance += _written[bone].Origin.DistanceTo(pose.Origin);
                _written[bone] = pose;
                _writtenRotation[bone] = _finalRotation[bone];
                _writtenPosition[bone] = _finalPosition[bone];
                moved++;
                _skeleton.SetBonePose(bone, pose);
            }
            if (shadow)
                shadowSkeleton.SetBonePose(bone, pose);
        }
        if (shadow)
            _shadowStale = false;
        else if (moved != 0)
            _shadowStale = true;
        if (watched && _hasWritten)
            NoteWatch(movedDistance, alpha, topShare, _channels.Count, moved);
        FrameWork.Lap(3, ref lap);
        _hasWritten = true;
        _writtenChannelCount = _channels.Count;
        // Snapshot compared by Begin's unchanged check on the next frame.
        foreach (var channel in _channels.Values)
        {
            channel.WrittenTime = channel.Time;
            channel.WrittenWeight = channel.Weight;
            channel.WrittenOrder = channel.Order;
            channel.HasWritten = true;
        }
        LastMovedBones = moved;
        _wroteFrame = Engine_ProcessFrame.Current;
        BoneWrites += moved;
        if (moved != 0)
            SkeletonsWritten++;
        LastRestBones = restBones;
        LastTopKey = _foldTopKey;
        LastTopShare = topShare;
        LastChannels = _channels.Count;
        // When more than half the bones are at rest, a detail line is printed, at most 24 times
        // per process and once per 3 s per animator.
        if (restBones * 2 > bones)
        {
            MostlyRestFrames++;
            ulong nowMs = Godot.Time.GetTicksMsec();
            if (RestLogs < 24 && nowMs - _lastRestLogMs > 3000)
            {
                RestLogs++;
                _lastRestLogMs = nowMs;
                var detail = new StringBuilder();
                foreach (var channel in _channels.Values)
                {
                    detail.Append($" [{channel.Leaf.Key:X8} uid {channel.Leaf.Uid} pri {channel.Leaf.Priority} trk {channel.Leaf.Track} w {channel.Weight:0.00}->{channel.TargetWeight:0.00} {(channel.Leaf.Overlay ? "OVL" : "PRI")}{(channel.Leaf.Additive ? " add" : "")} mask {channel.Leaf.Mask:X8} pm {channel.Leaf.PriorityMask:X} seen {channel.Seen} tracks {channel.Built.Animation?.GetTrackCount() ?? channel.Built.RotationTrack.Length}]");
                }
                GD.Print($"[rig-rest] '{_skeleton.Name}' {restBones}/{bones} rest, top {LastTopKey:X8} share {topShare:0.00} overlays {_overlays.Count}:{detail}");
            }
        }
        ClipDrivenFrames++;
        Driven++;
        LastFallback = string.Empty;
    }

    /// <summary>
    /// Adds one clip at the given weight into the target buffers. Root bones are never sampled. In
    /// additive mode, the rotation delta from the clip's time-0 pose is applied on top of bones
    /// that already have weight, and positions are left alone.
    /// </summary>
    private void Sample(Built built, float time, float weight, bool additive, Quaternion[] rotation, float[] rotationWeight, Vector3[] position, float[] positionWeight, int bones)
    {
        for (int bone = 0; bone < bones; bone++)
        {
            bool root = _parents[bone] < 0;
            int rotationTrack = built.RotationTrack[bone];
            if (rotationTrack >= 0 && !root)
            {
                Quaternion sampled = SampleRotation(built, bone, rotationTrack, time);
                if (additive)
                {
                    Quaternion delta = sampled * SampleRotation(built, bone, rotationTrack, 0f).Inverse();
                    if (rotationWeight[bone] > 0f)
                        rotation[bone] = (Quaternion.Identity.Slerp(delta, weight) * rotation[bone]).Normalized();
                }
                else
                {
                    Accumulate(ref rotation[bone], ref rotationWeight[bone], sampled, weight);
                }
            }
            int positionTrack = built.PositionTrack[bone];
            if (positionTrack >= 0 && !additive && !root)
            {
                Vector3 sampled = SamplePosition(built, bone, positionTrack, time);
                // Positions accumulate as a weighted sum. Readers divide by positionWeight to get
                // the average.
                position[bone] = positionWeight[bone] > 0f ? position[bone] + sampled * weight : sampled * weight;
                positionWeight[bone] += weight;
            }
        }
    }

    /// <summary>
    /// Fetches and caches a mask per (record uid, mask node), with the uid in the high 32 bits.
    /// Node 0 means no mask. If an insert takes the cache past 64 entries, it is emptied except for
    /// the new entry.
    /// </summary>
    private byte[] Mask(uint uid, uint maskNode)
    {
        if (maskNode == 0)
            return Array.Empty<byte>();
        ulong key = (ulong)uid << 32 | maskNode;
        if (!_masks.TryGetValue(key, out var mask))
        {
            mask = HostBridge.GetAnimMask(maskNode, out _);
            _masks[key] = mask;
            if (_masks.Count > 64)
            {
                _masks.Clear();
                _masks[key] = mask;
            }
        }
        return mask;
    }

    /// <summary>
    /// Cache-only lookup used during Fold. A mask that was not prefetched reads as empty, which
    /// means the group is unmasked.
    /// </summary>
    private byte[] MaskTaken(uint uid, uint maskNode)
    {
        if (maskNode != 0 && _masks.TryGetValue((ulong)uid << 32 | maskNode, out var mask))
            return mask;
        return Array.Empty<byte>();
    }

    /// <summary>
    /// Fills the post-op slots from the host's ops for this frame, keeping slot state from the last
    /// frame so active ops blend. Slots seen this frame become active, and _takenPostOpCount ends
    /// one past the highest active slot.
    /// </summary>
    private void TakePostOps(float dt)
    {
        _postKinds = 0;
        for (int slot = 0; slot < MaxTakenPostOps; slot++)
            _postOpSeen[slot] = false;
        uint frame = Engine_GuestFrame.Frame;
        if (frame == 0 || frame != _postOpsFrame || _entity != _postOpsEntity)
        {
            _heldPostOps.Take(HostBridge.GetAnimPostOps(_entity));
            _postOpsFrame = frame;
            _postOpsEntity = _entity;
        }
        if (_heldPostOps.Value is not GuestPostOps ops || ops.Ops.Count == 0)
        {
            for (int slot = 0; slot < MaxTakenPostOps; slot++)
                _postOpActive[slot] = false;
            _takenPostOpCount = 0;
            return;
        }
        for (int kind = 0; kind < 2; kind++)
        {
            int[] chain = kind == 0 ? ops.AimBones : ops.LookBones;
            int length = Math.Min(chain.Length, 6);
            int[] held = _postChain[kind] ??= new int[6];
            Array.Copy(chain, held, length);
            _postChainLen[kind] = length;
        }
        foreach (var op in ops.Ops)
        {
            // Ops with mode 0, negligible record weight, or a kind other than 0 or 1 are skipped.
            if (op.Mode == 0 || op.RecordWeight <= 0.0001f || (uint)op.Kind >= 2)
                continue;
            int slot = -1;
            for (int i = 0; i < MaxTakenPostOps; i++)
            {
                if ((_postOpSeen[i] || _postOpActive[i]) && _postOpUid[i] == op.RecordUid && _postOpKind[i] == op.Kind)
                {
                    slot = i;
                    break;
                }
            }
            // The same record and kind met twice in one frame keeps only the op with the higher
            // record weight.
            if (slot >= 0)
            {
                if (_postOpSeen[slot] && op.RecordWeight <= _postOpRecordWeight[slot])
                    continue;
            }
            else
            {
                // A new op takes a slot that is neither seen nor active. Failing that, it evicts
                // one not yet seen this frame. With all eight taken this frame, the op is dropped.
                for (int i = 0; i < MaxTakenPostOps; i++)
                {
                    if (!_postOpSeen[i] && !_postOpActive[i])
                    {
                        slot = i;
                        break;
                    }
                }
                if (slot < 0)
                {
                    for (int i = 0; i < MaxTakenPostOps; i++)
                    {
                        if (!_postOpSeen[i])
                        {
                            slot = i;
                            break;
                        }
                    }
                }
                if (slot < 0)
                    continue;
                _postOpActive[slot] = false;
            }
            bool blending = _postOpActive[slot] && !_postOpSeen[slot];
            // An op active last frame eases toward new values by 1 - e^(-18·dt). Example: dt 1/60
            // gives about 0.26 per frame. New ops, and frames with no dt, apply at once.
            float blend = !blending || dt <= 0f ? 1f : Mathf.Clamp(1f - Mathf.Exp(-18f * dt), 0f, 1f);
            int count = Math.Min(_postChainLen[op.Kind], Math.Min(op.Targets.Length, 6));
            Quaternion[] targets = _postOpTargets[slot] ??= new Quaternion[6];
            for (int i = 0; i < count; i++)
            {
                Quaternion target = op.Targets[i];
                targets[i] = !blending || i >= _postOpTargetCount[slot] ? target : SmoothPostOpTarget(targets[i], target, blend);
            }
            _postOpUid[slot] = op.RecordUid;
            _postOpKind[slot] = op.Kind;
            _postOpMode[slot] = op.Mode;
            _postOpWeight[slot] = blending ? Mathf.Lerp(_postOpWeight[slot], op.Weight, blend) : op.Weight;
            _postOpRecordWeight[slot] = op.RecordWeight;
            _postOpTargetCount[slot] = count;
            _postOpSeen[slot] = true;
            _postKinds |= 1 << op.Kind;
        }
        int taken = 0;
        for (int slot = 0; slot < MaxTakenPostOps; slot++)
        {
            _postOpActive[slot] = _postOpSeen[slot];
            if (_postOpSeen[slot])
                taken = slot + 1;
        }
        _takenPostOpCount = taken;
    }

    /// <summary>
    /// Invalid or near-zero targets pass through unchanged. Without a usable current value, or with
    /// blend near 1, the normalised target is returned. Otherwise the result is a shortest-path
    /// slerp.
    /// </summary>
    public static Quaternion SmoothPostOpTarget(Quaternion current, Quaternion target, float blend)
    {
        if (!target.IsFinite() || target.LengthSquared() < 1e-8f)
            return target;
        if (!current.IsFinite() || current.LengthSquared() < 1e-8f || blend >= 0.9999f)
            return target.Normalized();
        Quaternion from = current.Normalized();
        Quaternion to = target.Normalized();
        if (from.Dot(to) < 0f)
            to = -to;
        return from.Slerp(to, Mathf.Clamp(blend, 0f, 1f));
    }

    /// <summary>
    /// Blends one bone by mode: 1 adds the weighted target, 2 moves from the target toward current,
    /// 3 moves from current toward the target, 4 adds a weighted composition, and any other mode
    /// takes the target. Current is flipped into the target's hemisphere first, and a degenerate
    /// result keeps the input pose.
    /// </summary>
    public static Quaternion EvaluatePostOpBone(Quaternion currentPose, Quaternion targetPose, int mode, float weight)
    {
        if (!targetPose.IsFinite() || targetPose.LengthSquared() < 1e-8f)
            return currentPose;
        Quaternion current = currentPose;
        if (current.Dot(targetPose) < 0f)
            current = -current;
        Quaternion result = mode switch
        {
            1 => current + targetPose * weight,
            2 => targetPose + (current - targetPose) * weight,
            3 => current + (targetPose - current) * weight,
            4 => current + (current * targetPose - current) * weight,
            _ => targetPose,
        };
        if (!result.IsFinite() || result.LengthSquared() < 1e-8f)
            return currentPose;
        return result.Normalized();
    }

    /// <summary>
    /// For each active kind, uses the first slot belonging to this record or to uid 0. It maps the
    /// chain's guest bones to skeleton bones, converts targets with ToYUp, and writes the result at
    /// full weight. Returns the number of bones changed.
    /// </summary>
    private int ApplyPostOpsForRecord(uint recordUid, Quaternion[] rotation, float[] rotationWeight, int bones)
    {
        if (_postKinds == 0 || _takenPostOpCount == 0)
            return 0;
        int applied = 0;
        for (int kind = 0; kind < 2; kind++)
        {
            if ((_postKinds & 1 << kind) == 0)
                continue;
            int slot = -1;
            for (int i = 0; i < _takenPostOpCount; i++)
            {
                if (_postOpActive[i] && _postOpKind[i] == kind && (_postOpUid[i] == recordUid || _postOpUid[i] == 0))
                {
                    slot = i;
                    break;
                }
            }
            if (slot < 0)
                continue;
            int[] chain = _postChain[kind];
            Quaternion[] targets = _postOpTargets[slot];
            float weight = _postOpWeight[slot];
            int mode = _postOpMode[slot];
            int count = _postOpTargetCount[slot];
            for (int i = 0; i < count; i++)
            {
                int guest = chain[i];
                int bone = guest >= 0 && guest < _guestToModel.Length ? _guestToModel[guest] : -1;
                if (bone < 0 || bone >= bones)
                    continue;
                Quaternion target = targets[i];
                if (!target.IsFinite() || target.LengthSquared() < 1e-8f)
                    continue;
                Quaternion current = rotationWeight[bone] > 0f ? rotation[bone].Normalized() : _restRotation[bone];
                rotation[bone] = EvaluatePostOpBone(current, Engine_AnimSkeleton.ToYUp(target), mode, weight);
                rotationWeight[bone] = 1f;
                applied++;
            }
        }
        return applied;
    }

    /// <summary>
    /// Reads the host's stated pose once per guest frame. Lanes go to the rig, and facial targets
    /// are kept as local rotations (parent inverse times own). Facial rotations then ease toward
    /// the targets on every call.
    /// </summary>
    private void TakeStatedPose(float dt, int bones)
    {
        if (!_hasFacialRig)
        {
            _faceStated = false;
        }
        else if (_faceRotation.Length != bones)
        {
            _faceRotation = new Quaternion[bones];
            _faceTarget = new Quaternion[bones];
            _faceHas = new bool[bones];
            _faceStated = false;
        }
        uint frame = Engine_GuestFrame.Frame;
        if (frame == 0 || frame != _faceFrame || _entity != _faceEntity)
        {
            _faceFrame = frame;
            // A new entity forgets every facial target, so the next stated pose snaps instead of
            // blending from the previous entity's face.
            if (_entity != _faceEntity)
            {
                _faceEntity = _entity;
                _faceStated = false;
                Array.Fill(_faceHas, false);
            }
            BonePose? stated = HostBridge.GetEntityPose(_entity);
            if (stated is BonePose lanes && !lanes.Torn)
                Rig?.TakeStatedLanes(_entity, lanes);
            if (_hasFacialRig && stated is BonePose pose && !pose.Torn && pose.IsModelSpace)
            {
                bool snap = !_faceStated;
                for (int bone = 0; bone < bones; bone++)
                {
                    if (!_isFacialBone[bone])
                        continue;
                    int guest = bone < _modelToGuest.Length ? _modelToGuest[bone] : -1;
                    // Guest index 0 and unmapped bones are skipped, as are bones whose parent
                    // falls outside the stated pose.
                    if (guest <= 0 || guest >= pose.BoneCount)
                        continue;
                    int parent = pose.Parents[guest];
                    if (parent < 0 || parent >= pose.BoneCount)
                        continue;
                    Quaternion own = pose.Rotation(guest);
                    Quaternion parentRotation = pose.Rotation(parent);
                    if (!own.IsFinite() || !parentRotation.IsFinite() || own.LengthSquared() < 1e-8f || parentRotation.LengthSquared() < 1e-8f)
                        continue;
                    Quaternion target = Engine_EntitySkeleton.GuestRotation(parentRotation.Normalized().Inverse() * own.Normalized());
                    _faceTarget[bone] = target;
                    if (snap || !_faceHas[bone])
                        _faceRotation[bone] = target;
                    _faceHas[bone] = true;
                }
                _faceStated = true;
            }
        }
        if (!_hasFacialRig || !_faceStated || dt <= 0f)
            return;
        float blend = Mathf.Clamp(1f - Mathf.Exp(-18f * dt), 0f, 1f);
        for (int bone = 0; bone < bones; bone++)
        {
            if (_faceHas[bone])
                _faceRotation[bone] = _faceRotation[bone].Slerp(_faceTarget[bone], blend).Normalized();
        }
    }

    /// <summary>
    /// Re-reads morph data at most once per MorphRefreshSeconds. The offsets and scales are reset
    /// first, so bones missing from the new data return to neutral. _hasMorph is set only when some
    /// bone differs from neutral, or a height bone exists.
    /// </summary>
    private void RefreshMorph(int bones)
    {
        double now = Godot.Time.GetTicksMsec() / 1000d;
        if (now - _morphReadAt >= MorphRefreshSeconds)
        {
            _morphReadAt = now;
            if (_morphOffset.Length != bones)
            {
                _morphOffset = new Vector3[bones];
                _morphScale = new Vector3[bones];
            }
            Array.Fill(_morphOffset, Vector3.Zero);
            Array.Fill(_morphScale, Vector3.One);
            _hasMorph = false;
            _scaleDirty = true;
            _morphHeight = HostBridge.GetBoneMorphHeight(_entity);
            _morphHeightBone = -1;
            foreach (var morph in HostBridge.GetBoneMorph(_entity))
            {
                int bone = morph.Bone >= 0 && morph.Bone < _guestToModel.Length ? _guestToModel[morph.Bone] : -1;
                if (bone < 0 || bone >= bones)
                    continue;
                // Guest bone 1 with a positive morph height becomes the height bone even when its
                // offset and scale are neutral.
                if (morph.Bone == 1 && _morphHeight > 0f)
                {
                    _morphHeightBone = bone;
                    _hasMorph = true;
                }
                _morphOffset[bone] = Engine_AnimSkeleton.ToYUp(morph.Offset);
                _morphScale[bone] = Engine_AnimSkeleton.ToYUp(morph.Scale).Abs();
                if (morph.Offset.LengthSquared() > 1e-10f || (morph.Scale - Vector3.One).LengthSquared() > 1e-10f)
                    _hasMorph = true;
            }
        }
    }

    /// <summary>
    /// Forces the next RefreshMorph to read from the host and the next Write to recompute skin
    /// scales.
    /// </summary>
    public void InvalidateMorph()
    {
        _morphReadAt = double.NegativeInfinity;
        _scaleDirty = true;
    }

    /// <summary>
    /// Each position is scaled by its parent's morph scale and shifted by its own offset. The
    /// height bone instead has X and Z scaled by the height and Y shifted. Roots other than the
    /// height bone keep their position. When morph goes away, scales are reset to one once.
    /// </summary>
    private void ApplyMorph(int bones)
    {
        if (!_hasMorph)
        {
            if (_morphWasApplied)
            {
                Array.Fill(_finalScale, Vector3.One);
                _scaleDirty = true;
            }
            _morphWasApplied = false;
            return;
        }
        for (int bone = 0; bone < bones; bone++)
        {
            int parent = _parents[bone];
            Vector3 parentScale = parent >= 0 ? _morphScale[parent] : Vector3.One;
            Vector3 offset = _morphOffset[bone];
            Vector3 position = _finalPosition[bone];
            if (bone == _morphHeightBone)
            {
                position = new Vector3(position.X * _morphHeight, position.Y + offset.Y, position.Z * _morphHeight);
                _finalPosition[bone] = position * parentScale;
            }
            else if (parent >= 0)
            {
                _finalPosition[bone] = position * parentScale + offset;
            }
            _finalScale[bone] = _morphScale[bone];
        }
        _morphWasApplied = true;
    }

    /// <summary>
    /// Per axis: a lane of exactly 1 takes the current record value. Otherwise the lane is rescaled
    /// by how the record changed since capture. Example: lane 1.2, record 1.0 at capture and 1.1
    /// now give 1.32.
    /// </summary>
    internal static Vector3 SkinScale(Vector3 guestLane, Vector3 recordAtCapture, Vector3 recordNow)
        => new Vector3(
            Swap(guestLane.X, recordAtCapture.X, recordNow.X),
            Swap(guestLane.Y, recordAtCapture.Y, recordNow.Y),
            Swap(guestLane.Z, recordAtCapture.Z, recordNow.Z));

    private static float Swap(float lane, float atCapture, float now)
    {
        if (lane == 1f)
            return now;
        if (Mathf.Abs(atCapture) > 1e-6f)
            return lane / atCapture * now;
        return lane;
    }

    /// <summary>
    /// Reads a bone from the main buffers as a transform, with rest used where a buffer has no
    /// weight.
    /// </summary>
    private Transform3D PoseOf(int bone)
    {
        Quaternion rotation = _rotationWeight[bone] > 0f ? _rotation[bone].Normalized() : _restRotation[bone];
        Vector3 position = _positionWeight[bone] > 1e-5f ? _position[bone] / _positionWeight[bone] : _restPosition[bone];
        return new Transform3D(new Basis(rotation), position);
    }

    /// <summary>
    /// True when another channel of the same record has the same overlay and additive kind. A lone
    /// channel snaps its share, while one with siblings fades.
    /// </summary>
    private bool HasSiblingInRecord(uint uid, Channel self)
    {
        foreach (var channel in _channels.Values)
        {
            if (channel != self && channel.Leaf.Uid == uid && channel.Leaf.Overlay == self.Leaf.Overlay && channel.Leaf.Additive == self.Leaf.Additive)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Moves at 15 times the remaining gap per second, but never slower than one full share over
    /// the blend time (at least 0.133 s). Example: 0 to 1 with a 0.2 s blend gives 15/s; 0.9 to 1
    /// with 0.5 s gives 2/s.
    /// </summary>
    public static float ComputeShareStepRate(float currentShare, float targetShare, float blendSeconds)
        => Mathf.Max(Mathf.Abs(targetShare - currentShare) * 15f, 1f / Mathf.Max(blendSeconds, 0.133f));

    /// <summary>
    /// topShare 0 gives the partner's rotation and 1 gives the top's. A missing side uses rest.
    /// </summary>
    public static Quaternion CrossfadePrimaryRotation(bool hasTop, Quaternion topRotation, bool hasPartner, Quaternion partnerRotation, Quaternion restRotation, float topShare)
    {
        Quaternion top = hasTop ? topRotation.Normalized() : restRotation;
        return (hasPartner ? partnerRotation.Normalized() : restRotation).Slerp(top, topShare);
    }

    public static Vector3 CrossfadePrimaryPosition(float topWeight, Vector3 topAccum, float partnerWeight, Vector3 partnerAccum, Vector3 restPosition, float topShare)
    {
        Vector3 top = topWeight > 1e-5f ? topAccum / topWeight : restPosition;
        return (partnerWeight > 1e-5f ? partnerAccum / partnerWeight : restPosition).Lerp(top, topShare);
    }

    /// <summary>
    /// Running weighted average: each new rotation is slerped in by its share of the total.
    /// Example: 0.6 then 0.4 gives t = 0.4 / 1.0. It is flipped into the same hemisphere first, and
    /// the first sample sets the value directly.
    /// </summary>
    private static void Accumulate(ref Quaternion sum, ref float sumWeight, Quaternion q, float weight)
    {
        if (sumWeight <= 0f)
        {
            sum = q.Normalized();
            sumWeight = weight;
            return;
        }
        Quaternion current = sum.Normalized();
        Quaternion next = q.Normalized();
        if (current.Dot(next) < 0f)
            next = -next;
        float total = sumWeight + weight;
        sum = current.Slerp(next, Mathf.Clamp(weight / total, 0f, 1f));
        sumWeight = total;
    }

    /// <summary>
    /// A new channel in a record that was already active starts from the current record weight and
    /// share 0, so it fades in within the record. Full-share channels, and those in new records,
    /// start at the guest's values.
    /// </summary>
    public static (float recordPrevious, float smoothedShare) InitialChannelPair(bool recordAlreadyActive, float leafRecordPrevious, float leafRecordCurrent, float leafShare)
    {
        float recordPrevious = recordAlreadyActive ? leafRecordCurrent : leafRecordPrevious;
        float share = recordAlreadyActive && leafShare < 0.999f ? 0f : leafShare;
        return (recordPrevious, share);
    }

    public static bool ShouldDropUnseenChannelInActiveRecord(bool recordStillSeen, bool hadPendingClip, float interpolatedWeight = 0f, float smoothedShare = 0f)
        => recordStillSeen && !hadPendingClip && interpolatedWeight <= 0.0001f && smoothedShare <= 0.0001f;

    /// <summary>
    /// Reusable when the clip is static or very short, the leaf is holding still, or the stated
    /// time is within 0.2667 s of the previous time, or within EndMargin of the current time.
    /// Looping measures the distance around the loop: length 2, stated 1.95 and previous 0.05
    /// differ by 0.1.
    /// </summary>
    public static bool CanReuseUnseenChannel(float statedTime, float leafPreviousTime, float leafTime, float clipLength, bool loop, bool isStatic)
    {
        if (isStatic || clipLength <= 0.05f || leafPreviousTime == leafTime)
            return true;
        float fromPrevious = Mathf.Abs(statedTime - leafPreviousTime);
        float fromCurrent = Mathf.Abs(statedTime - leafTime);
        if (loop && clipLength > 0f)
        {
            fromPrevious = Mathf.Min(fromPrevious, Mathf.Abs(fromPrevious - clipLength));
            fromCurrent = Mathf.Min(fromCurrent, Mathf.Abs(fromCurrent - clipLength));
        }
        const float tolerance = 0.26666668f;
        return fromPrevious < tolerance || fromCurrent < EndMargin;
    }

    /// <summary>
    /// Non-network leaves on prop rigs use the prop observation. Otherwise a non-network leaf whose
    /// time did not move counts as held.
    /// </summary>
    private static void ObservePlayhead(Channel c, GuestAnimLeaf leaf, uint tick, double drawTick, bool isPropRig = false)
    {
        c.PlayheadTick = tick;
        c.StatedTime = leaf.Time;
        if (isPropRig && !leaf.Network)
        {
            c.Playhead.ObserveProp(leaf.PreviousTime, leaf.Time, tick, c.Built.Length, leaf.Loop, drawTick);
            return;
        }
        bool held = !leaf.Network && leaf.PreviousTime == leaf.Time;
        c.Playhead.Observe(leaf.PreviousTime, leaf.Time, tick, c.Built.Length, leaf.Loop, held, drawTick);
    }

    /// <summary>
    /// Network leaves play about 100 ms late from a history of snapshots. The newest snapshot at
    /// least that old is used, or the oldest one if none is. Older snapshots go back to a pool, and
    /// without network leaves the whole history is released.
    /// </summary>
    private int DelayNetworkLeaves(int count)
    {
        bool network = false;
        foreach (var leaf in _leaves)
        {
            if (leaf.Network)
            {
                network = true;
                break;
            }
        }
        if (!network)
        {
            foreach (var (_, list) in _networkHistory)
                _spareLeafLists.Push(list);
            _networkHistory.Clear();
            return count;
        }
        ulong now = Engine_DrawnFrame.NowUsec;
        var snapshot = _spareLeafLists.Count > 0 ? _spareLeafLists.Pop() : new List<GuestAnimLeaf>();
        snapshot.Clear();
        snapshot.AddRange(_leaves);
        _networkHistory.Add((now, snapshot));
        double playAt = now - NetworkPlaybackDelayUsec;
        int first = 0;
        for (int i = _networkHistory.Count - 1; i >= 0; i--)
        {
            if (_networkHistory[i].Item1 <= playAt)
            {
                first = i;
                break;
            }
        }
        for (int i = 0; i < first; i++)
            _spareLeafLists.Push(_networkHistory[i].Item2);
        _networkHistory.RemoveRange(0, first);
        _leaves.Clear();
        _leaves.AddRange(_networkHistory[0].Item2);
        return _leaves.Count;
    }

    /// <summary>
    /// Interpolates the record weight at the drawn position. Example: previous 0.2, current 0.6 and
    /// pairAt 0.25 give 0.3. A negative pairAt uses the older pair when it is consecutive.
    /// </summary>
    private static float RecordWeightAt(Channel c, double pairAt)
    {
        if (pairAt < 0d && c.HasOlder)
            return Mathf.Lerp(c.OlderPrevious, c.OlderCurrent, (float)Math.Clamp(pairAt + 1d, 0d, 1d));
        return Mathf.Lerp(c.RecordPrevious, c.RecordCurrent, (float)Math.Clamp(pairAt, 0d, 1d));
    }

    /// <summary>
    /// Loops wrap into 0..length. One-shots stop EndMargin short of the end. Seen channels on
    /// character rigs follow the guest-driven playhead, and all others freewheel.
    /// </summary>
    private static void Advance(Channel c, double seconds, double drawTick, bool isPropRig = false)
    {
        float length = c.Built.Length;
        if (length <= 0f)
        {
            c.Time = 0f;
            return;
        }
        double time = c.Seen && !isPropRig ? c.Playhead.Advance(seconds, drawTick) : c.Playhead.Freewheel(seconds, drawTick);
        if (c.Leaf.Loop)
        {
            time %= length;
            if (time < 0d)
                time += length;
            c.Time = (float)time;
            return;
        }
        c.Time = Mathf.Clamp((float)time, 0f, length - EndMargin);
    }

    private static ulong PlayheadKey(GuestAnimLeaf leaf) => (ulong)leaf.Uid << 32 | leaf.Key;

    private int RecordOrder(uint uid) => _recordOrder.GetValueOrDefault(uid, int.MaxValue);

    /// <summary>
    /// Diagnostic dump of the clips built for this skeleton. Shared clips have no Animation, so
    /// they report -1 tracks.
    /// </summary>
    public List<Dictionary<string, object?>> DescribeClips()
    {
        var clips = new List<Dictionary<string, object?>>();
        foreach (var (keyInt, built) in _clips)
        {
            uint key = keyInt;
            int tracks = 0;
            foreach (int t in built.RotationTrack)
            {
                if (t >= 0)
                    tracks++;
            }
            clips.Add(new Dictionary<string, object?>
            {
                ["key"] = $"{key:X8}",
                ["failed"] = built.Failed,
                ["tracks"] = built.Failed ? 0 : built.Animation?.GetTrackCount() ?? -1,
                ["shared"] = built.Animation is null,
                ["bonesWithRotation"] = tracks,
                ["bones"] = _skeleton.GetBoneCount(),
                ["firstTrackPath"] = built.Animation is { } an && an.GetTrackCount() > 0
                    ? an.TrackGetPath(0).ToString()
                    : null,
                ["skeletonName"] = _skeletonName,
                ["length"] = built.Length,
            });
        }
        return clips;
    }

    /// <summary>
    /// Diagnostic dump of the live leaves. It refills _leaves directly from the host; Begin
    /// rebuilds that list from _read before using it. Channel data is looked up only at occurrence
    /// 0.
    /// </summary>
    public List<Dictionary<string, object?>> Describe(uint entity)
    {
        var list = new List<Dictionary<string, object?>>();
        Peldelix.Host.HostBridge.GetEntityAnimState(entity, _leaves, out _);
        foreach (var leaf in _leaves)
        {
            var clip = Peldelix.Animations.Engine_AnimCatalog.Find(leaf.Key);
            list.Add(new Dictionary<string, object?>
            {
                ["clip"] = clip?.Name ?? $"{leaf.Key:X8}",
                ["time"] = leaf.Time,
                ["prev"] = leaf.PreviousTime,
                ["weight"] = leaf.Weight,
                ["loop"] = leaf.Loop,
                ["additive"] = leaf.Additive,
                ["priority"] = leaf.Priority,
                ["uid"] = leaf.Uid,
                ["playhead"] = _channels.TryGetValue(new ChannelKey(leaf.Uid, leaf.Key, 0), out var channel)
                    ? channel.Time : (float?)null,
                ["hostWeight"] = channel?.Weight,
                ["rate"] = channel?.Playhead.Rate,
                ["error"] = channel?.Playhead.Error,
                ["stamp"] = channel?.Playhead.Stamp,
                ["target"] = channel?.TargetWeight,
                ["overlay"] = leaf.Overlay,
                ["mask"] = $"{leaf.Mask:X8}",
                ["maskBytes"] = leaf.Mask != 0 ? Mask(leaf.Uid, leaf.Mask).Length : 0,
                ["prioMask"] = $"{leaf.PriorityMask:X}",
                ["track"] = leaf.Track,
                ["blendIn"] = leaf.BlendIn,
                ["blendOut"] = leaf.BlendOut,
                ["driven"] = Driven,
                ["lastFallback"] = LastFallback,
                ["length"] = clip?.DurationSeconds,
            });
        }
        return list;
    }

    /// <summary>
    /// Returns a cached build if it suits the current sampling mode. A pending shared decode is not
    /// cached, so it is retried on the next call. Failed builds are cached and read as null.
    /// </summary>
    private Built? Ensure(uint key, out bool pending)
    {
        pending = false;
        if (_clips.TryGetValue(key, out var built) && (ManagedClipSampling || built.Failed || built.Animation != null))
            return built.Failed ? null : built;
        if (ManagedClipSampling)
        {
            built = BuildShared(key, out pending);
            if (pending)
                return null;
        }
        else
        {
            built = BuildFromResource(key);
        }
        _clips[key] = built;
        return built.Failed ? null : built;
    }

    /// <summary>
    /// Maps each shared track onto a skeleton bone. If several tracks map to the same bone, the
    /// first one wins, and root bones get rotation only. A clip whose tracks are all constant is
    /// marked static.
    /// </summary>
    private Built BuildShared(uint key, out bool pending)
    {
        pending = false;
        var built = new Built { KeysLifted = true };
        var clip = Engine_AnimCatalog.Find(key);
        var shared = clip is null ? null : SharedFor(clip, key, out pending);
        if (pending || clip is null || shared is null)
        {
            built.Failed = true;
            return built;
        }
        _boneCandidates ??= Engine_AnimBuilder.BoneCandidates(_skeleton);
        var mapped = Engine_AnimBuilder.MapTracks(clip, _skeleton, _boneCandidates);
        if (mapped.Length == 0)
        {
            built.Failed = true;
            return built;
        }
        int count = _parents?.Length ?? _skeleton.GetBoneCount();
        built.Length = shared.Length;
        built.IsStatic = shared.IsStatic;
        built.RotationTrack = new int[count];
        built.PositionTrack = new int[count];
        built.RotationKeys = new Keys[count];
        built.PositionKeys = new Keys[count];
        Array.Fill(built.RotationTrack, -1);
        Array.Fill(built.PositionTrack, -1);
        bool allConstant = true;
        for (int c = 0; c < mapped.Length; c++)
        {
            int bone = mapped[c];
            if (bone < 0 || bone >= count || built.RotationTrack[bone] >= 0)
                continue;
            built.RotationTrack[bone] = c;
            built.RotationKeys[bone] = shared.Rotations[c];
            if (shared.Rotations[c].Animated)
                allConstant = false;
            if ((_parents is not null && bone < _parents.Length ? _parents[bone] : _skeleton.GetBoneParent(bone)) < 0)
                continue;
            built.PositionTrack[bone] = c;
            built.PositionKeys[bone] = shared.Positions[c];
            if (shared.Positions[c].Animated)
                allConstant = false;
        }
        built.IsStatic |= allConstant;
        return built;
    }

    /// <summary>
    /// True only for two or more keys that are all equal. A single key is never constant here,
    /// because it is not animated anyway.
    /// </summary>
    private static bool Constant(Quaternion[] keys)
    {
        for (int i = 1; i < keys.Length; i++)
            if (keys[i] != keys[0])
                return false;
        return keys.Length > 1;
    }

    private static bool Constant(Vector3[] keys)
    {
        for (int i = 1; i < keys.Length; i++)
            if (keys[i] != keys[0])
                return false;
        return keys.Length > 1;
    }

    /// <summary>
    /// Decodes a clip's keys into shareable per-track arrays. With collapsing on, an animated track
    /// whose values never change is stored as a single key, but it stays Animated, so the clip is
    /// not treated as static. Collapsed tracks share one time array.
    /// </summary>
    private static SharedClip? DecodeToSharedClip(AnimClip clip, Engine_AnimDecoder decoder)
    {
        var decoded = Engine_AnimBuilder.DecodeKeys(clip, decoder);
        if (decoded is null)
            return null;

        int n = decoded.Times.Length;
        var shared = new SharedClip
        {
            Length = decoded.Length,
            Rotations = new Keys[n],
            Positions = new Keys[n],
            LastTaken = System.Environment.TickCount64,
        };
        bool allStatic = true;
        bool collapseConstant = CollapseConstantTracks;
        float[]? constantTimes = null;
        for (int t = 0; t < n; t++)
        {
            var times = decoded.Times[t];
            bool animated = times.Length > 1;
            if (animated)
                allStatic = false;
            var rots = decoded.Rotations[t];
            var poss = decoded.Positions[t];
            if (collapseConstant && animated && Constant(rots))
            {
                shared.Rotations[t] = new Keys { Times = constantTimes ??= new float[] { times[0] }, Rotations = new[] { rots[0] }, Animated = true };
            }
            else
            {
                shared.Rotations[t] = new Keys { Times = times, Rotations = rots, Animated = animated };
            }
            if (collapseConstant && animated && Constant(poss))
            {
                shared.Positions[t] = new Keys { Times = constantTimes ??= new float[] { times[0] }, Positions = new[] { poss[0] }, Animated = true };
            }
            else
            {
                shared.Positions[t] = new Keys { Times = times, Positions = poss, Animated = animated };
            }
        }

        shared.IsStatic = allStatic;
        return shared;
    }

    /// <summary>
    /// Under the lock, returns a cached entry, or reports pending while a background decode runs.
    /// Within this frame's budget it decodes synchronously, outside the lock, and adds the time
    /// spent to the budget. Over the budget it queues a background decode and reports pending.
    /// </summary>
    private static SharedClip? SharedFor(AnimClip clip, uint key, out bool pending)
    {
        pending = false;
        var sharedKey = new SharedKey(Engine_AnimCatalog.ActiveDecoder, key);
        lock (SharedClips)
        {
            if (SharedClips.TryGetValue(sharedKey, out var cached))
            {
                if (cached is not null)
                    cached.LastTaken = System.Environment.TickCount64;
                return cached;
            }
            if (SharedPending.Contains(sharedKey))
            {
                pending = true;
                return null;
            }
            long frame = Engine_DrawnFrame.Frames;
            if (frame != _decodeBudgetFrame)
            {
                _decodeBudgetFrame = frame;
                _decodeBudgetTicks = 0;
            }
            if (_decodeBudgetTicks >= MaxSyncDecodeTicksPerFrame)
            {
                SharedPending.Add(sharedKey);
                pending = true;
                Engine_SpikeNotes.Note(Engine_SpikeNotes.Kind.ClipDecodeQueued, 0);
                Task.Run(() =>
                {
                    var work = DecodeToSharedClip(clip, sharedKey.Decoder);
                    lock (SharedClips)
                    {
                        if (SharedClips.Count >= SharedClipCap)
                            TrimSharedClips();
                        SharedClips[sharedKey] = work;
                        SharedPending.Remove(sharedKey);
                    }
                });
                return null;
            }
        }
        long start = Stopwatch.GetTimestamp();
        var result = DecodeToSharedClip(clip, sharedKey.Decoder);
        long took = Stopwatch.GetTimestamp() - start;
        Engine_SpikeNotes.Note(Engine_SpikeNotes.Kind.ClipDecode, took);
        lock (SharedClips)
        {
            _decodeBudgetTicks += took;
            if (SharedClips.Count >= SharedClipCap)
                TrimSharedClips();
            SharedClips[sharedKey] = result;
            return result;
        }
    }

    /// <summary>
    /// Removes every entry stamped at or before the median LastTaken, so about half or more are
    /// removed. Null entries count as stamp 0 and always go. Called only with the lock held.
    /// </summary>
    private static void TrimSharedClips()
    {
        var stamps = new List<long>(SharedClips.Count);
        foreach (var clip in SharedClips.Values)
            stamps.Add(clip != null ? clip.LastTaken : 0L);
        stamps.Sort();
        long median = stamps[stamps.Count / 2];
        var stale = new List<SharedKey>();
        foreach (var (sharedKey, clip) in SharedClips)
        {
            if ((clip?.LastTaken ?? 0L) <= median)
                stale.Add(sharedKey);
        }
        foreach (var sharedKey in stale)
            SharedClips.Remove(sharedKey);
    }

    /// <summary>
    /// Approximate memory held by the cache: 16 bytes per rotation, 12 per position and 4 per time.
    /// Each time array is counted once per clip by reference.
    /// </summary>
    internal static (long, long) SharedCensus()
    {
        lock (SharedClips)
        {
            long clips = 0;
            long bytes = 0;
            foreach (var shared in SharedClips.Values)
            {
                if (shared == null)
                    continue;
                clips++;
                var seenTimes = new HashSet<float[]>(ReferenceEqualityComparer.Instance);
                for (int t = 0; t < shared.Rotations.Length; t++)
                {
                    Keys rotations = shared.Rotations[t];
                    Keys positions = shared.Positions[t];
                    bytes += rotations.Rotations.Length * 16L + positions.Positions.Length * 12L;
                    if (seenTimes.Add(rotations.Times))
                        bytes += rotations.Times.Length * 4L;
                    if (seenTimes.Add(positions.Times))
                        bytes += positions.Times.Length * 4L;
                }
            }
            return (clips, bytes);
        }
    }

    private readonly Dictionary<uint, Built> _clips = new();

    /// <summary>
    /// Builds a Godot Animation for this skeleton and finds each bone's tracks by the path
    /// "skeleton:bone". LiftKeys then copies linear tracks into managed keys.
    /// </summary>
    private Built BuildFromResource(uint key)
    {
        var built = new Built();
        var clip = Engine_AnimCatalog.Find(key);
        var animation = clip is null ? null : Engine_AnimBuilder.Build(clip, Engine_AnimCatalog.ActiveDecoder, _skeleton, _skeletonName);
        if (animation is null)
        {
            built.Failed = true;
            return built;
        }
        int count = _skeleton.GetBoneCount();
        built.Animation = animation;
        built.Length = animation.Length;
        built.RotationTrack = new int[count];
        built.PositionTrack = new int[count];
        for (int bone = 0; bone < count; bone++)
        {
            string path = _skeletonName + ":" + _skeleton.GetBoneName(bone);
            built.RotationTrack[bone] = animation.FindTrack(path, Animation.TrackType.Rotation3D);
            built.PositionTrack[bone] = animation.FindTrack(path, Animation.TrackType.Position3D);
        }
        LiftKeys(built);
        return built;
    }

    /// <summary>
    /// Only linear tracks are lifted. Other tracks keep null keys, and sampling falls back to the
    /// Animation's own interpolation.
    /// </summary>
    private static void LiftKeys(Built built)
    {
        if (built.KeysLifted)
            return;
        built.KeysLifted = true;
        var animation = built.Animation;
        if (animation is null)
            return;
        built.RotationKeys = new Keys[built.RotationTrack.Length];
        built.PositionKeys = new Keys[built.PositionTrack.Length];
        for (int bone = 0; bone < built.RotationTrack.Length; bone++)
        {
            int track = built.RotationTrack[bone];
            if (track < 0 || animation.TrackGetInterpolationType(track) != Animation.InterpolationType.Linear)
                continue;
            int count = animation.TrackGetKeyCount(track);
            var keys = new Keys { Times = new float[count], Rotations = new Quaternion[count], Animated = count > 1 };
            for (int k = 0; k < count; k++)
            {
                keys.Times[k] = (float)animation.TrackGetKeyTime(track, k);
                keys.Rotations[k] = animation.TrackGetKeyValue(track, k).AsQuaternion();
            }
            built.RotationKeys[bone] = keys;
        }
        for (int bone = 0; bone < built.PositionTrack.Length; bone++)
        {
            int track = built.PositionTrack[bone];
            if (track < 0 || animation.TrackGetInterpolationType(track) != Animation.InterpolationType.Linear)
                continue;
            int count = animation.TrackGetKeyCount(track);
            var keys = new Keys { Times = new float[count], Positions = new Vector3[count], Animated = count > 1 };
            for (int k = 0; k < count; k++)
            {
                keys.Times[k] = (float)animation.TrackGetKeyTime(track, k);
                keys.Positions[k] = animation.TrackGetKeyValue(track, k).AsVector3();
            }
            built.PositionKeys[bone] = keys;
        }
    }

    /// <summary>
    /// Samples from managed keys when enabled and present. Otherwise it asks the Animation, or
    /// returns identity when there is none.
    /// </summary>
    private static Quaternion SampleRotation(Built built, int bone, int track, float time)
    {
        Keys? keys = ManagedClipSampling && bone < built.RotationKeys.Length ? built.RotationKeys[bone] : null;
        if (keys == null || keys.Times.Length == 0)
            return built.Animation?.RotationTrackInterpolate(track, time) ?? Quaternion.Identity;
        int at = keys.Span(time, out float c);
        if (at < keys.Times.Length - 1)
            return keys.Rotations[at].Slerp(keys.Rotations[at + 1], c);
        return keys.Rotations[at];
    }

    private static Vector3 SamplePosition(Built built, int bone, int track, float time)
    {
        Keys? keys = ManagedClipSampling && bone < built.PositionKeys.Length ? built.PositionKeys[bone] : null;
        if (keys == null || keys.Times.Length == 0)
            return built.Animation?.PositionTrackInterpolate(track, time) ?? Vector3.Zero;
        int at = keys.Span(time, out float c);
        if (at < keys.Times.Length - 1)
            return keys.Positions[at].Lerp(keys.Positions[at + 1], c);
        return keys.Positions[at];
    }

    public bool IsSettled { get; private set; }
    /// <summary>
    /// Makes the next Write send every bone and keeps Begin from skipping on an unchanged pose. The
    /// shadow is marked stale when a pose had been written.
    /// </summary>
    public void ForgetWrittenPose()
    {
        if (_hasWritten)
            _shadowStale = true;
        _hasWritten = false;
        _writtenChannelCount = -1;
        IsSettled = false;
    }

    /// <summary>
    /// Exact component comparison, the cheap check Write uses before the approximate one.
    /// </summary>
    public static bool SameRawPose(Quaternion rotation, Vector3 position, Quaternion writtenRotation, Vector3 writtenPosition)
    {
        return rotation.X == writtenRotation.X && rotation.Y == writtenRotation.Y
            && rotation.Z == writtenRotation.Z && rotation.W == writtenRotation.W
            && position.X == writtenPosition.X && position.Y == writtenPosition.Y
            && position.Z == writtenPosition.Z;
    }

    /// <summary>
    /// One-shot clips stop this far before their end. The same value is also a reuse tolerance in
    /// CanReuseUnseenChannel.
    /// </summary>
    private const float EndMargin = 0.001f;

    private const double NetworkPlaybackDelayUsec = 100_000.0;
    private readonly List<(ulong, List<GuestAnimLeaf>)> _networkHistory = new();
    private readonly Stack<List<GuestAnimLeaf>> _spareLeafLists = new();

    /// <summary>
    /// A clip prepared for one skeleton. The track arrays are indexed by bone, with -1 where the
    /// clip has no track, and the key arrays hold the managed keys for those tracks.
    /// </summary>
    private sealed class Built
    {
        public Animation? Animation;
        public float Length;
        public bool Failed;
        public bool KeysLifted;
        public bool IsStatic;
        public int[] RotationTrack = Array.Empty<int>();
        public int[] PositionTrack = Array.Empty<int>();
        public Keys[] RotationKeys = Array.Empty<Keys>();
        public Keys[] PositionKeys = Array.Empty<Keys>();
    }

    /// <summary>
    /// Decoded per-track keys shared by every animator that uses the same decoder and clip.
    /// LastTaken orders entries for trimming.
    /// </summary>
    private sealed class SharedClip
    {
        public float Length;
        public long LastTaken;
        public bool IsStatic;
        public Keys[] Rotations = Array.Empty<Keys>();
        public Keys[] Positions = Array.Empty<Keys>();
    }

    private readonly record struct SharedKey(Engine_AnimDecoder Decoder, uint Clip);

    /// <summary>
    /// Key times with rotation or position values for one track. Cursor remembers the last segment
    /// found, so steadily advancing lookups avoid a binary search.
    /// </summary>
    private sealed class Keys
    {
        public int Cursor;
        public bool Animated;

        /// <summary>
        /// Returns the segment start and the fraction into it. Times at or beyond either end clamp
        /// with fraction 0. Example: times [0, 0.5, 1] at t 0.75 give segment 1 and fraction 0.5.
        /// The cursor is reused, or moved one segment forward, before falling back to a search.
        /// </summary>
        public int Span(float t, out float c)
        {
            c = 0f;
            int n = Times.Length;
            if (n <= 1)
                return 0;
            if (t <= Times[0])
                return 0;
            if (t >= Times[n - 1])
                return n - 1;
            int lo = Cursor;
            if (lo < 0 || lo >= n - 1 || Times[lo] > t)
            {
                lo = LastAtOrBefore(t);
            }
            else if (lo < n - 2 && Times[lo + 1] <= t)
            {
                lo++;
                if (lo < n - 2 && Times[lo + 1] <= t)
                    lo = LastAtOrBefore(t);
            }
            Cursor = lo;
            float span = Times[lo + 1] - Times[lo];
            c = span > 0f ? (t - Times[lo]) / span : 0f;
            return lo;
        }

        /// <summary>
        /// Binary search over segment starts 0..n-2 for the last time not after t. The midpoint
        /// rounds up so the loop always shrinks.
        /// </summary>
        private int LastAtOrBefore(float t)
        {
            int lo = 0;
            int hi = Times.Length - 2;
            while (lo < hi)
            {
                int m = (lo + hi + 1) >> 1;
                if (Times[m] <= t)
                    lo = m;
                else
                    hi = m - 1;
            }
            return lo;
        }
        public float[] Times = Array.Empty<float>();
        public Quaternion[] Rotations = Array.Empty<Quaternion>();
        public Vector3[] Positions = Array.Empty<Vector3>();
    }

    /// <summary>
    /// Per-channel state: the leaf driving it, the guest's record weights for the last two ticks
    /// (and an older pair), the smoothed share, the playhead, and the values at the last Write.
    /// </summary>
    private sealed class Channel
    {
        public GuestAnimLeaf Leaf;
        public Built Built = null!;
        public float StatedTime;
        public float Time;
        public float Weight;
        public float TargetWeight;
        public float RecordPrevious;
        public float RecordCurrent;
        public float OlderPrevious;
        public float OlderCurrent;
        public bool HasOlder;
        public float SmoothedShare = 1f;
        public float TargetShare = 1f;
        public float ShareStepRate = 4f;
        public uint WeightPairTick = uint.MaxValue;
        public ulong LastUsec;
        public bool Seen;
        public int Order;
        public float WrittenTime = float.NaN;
        public float WrittenWeight = float.NaN;
        public int WrittenOrder = -1;
        public bool HasWritten;
        public uint PlayheadTick = uint.MaxValue;
        public float BlendIn = 0.2f;
        public float BlendOut = 0.2f;
        public float OverlayFade = 1f;
        public readonly Engine_ClipPlayhead Playhead = new();
    }

    /// <summary>
    /// At separates repeats of one clip within the same record in a single frame.
    /// </summary>
    private readonly record struct ChannelKey(uint Uid, uint Clip, int At);

    /// <summary>
    /// Folds many animators in parallel. The main thread adds them, workers claim them by index,
    /// and Finish folds main-only and leftover items, waits for the workers, then writes each
    /// result. It has at most eight workers, one fewer than the processor count, and always at
    /// least one.
    /// </summary>
    public sealed class PoseBatch
    {
        private readonly List<IPoseBatchItem> _rigs = new();
        private readonly object _gate = new();
        private readonly Engine_ClipAnimator.PoseBatch.WorkerToken[] _workers;
        private int _nextIndex;
        private int _activeWorkers;
        private int _epoch;
        private bool _closed = true;
        internal bool DispatchToThreadPool { get; set; } = true;

        internal int LastStolenCount { get; private set; }

        public PoseBatch()
        {
            int cap = Math.Clamp(System.Environment.ProcessorCount - 1, 1, 8);
            _workers = new WorkerToken[cap];
            for (int i = 0; i < cap; i++)
                _workers[i] = new WorkerToken(this);
        }

        public void Add(Engine_ClipAnimator rig)
        {
            rig._batch = this;
            AddItem(rig);
        }

        /// <summary>
        /// The first item of a batch starts a new epoch. Each added item queues at most one more
        /// worker token, until every token is queued.
        /// </summary>
        internal void AddItem(IPoseBatchItem rig)
        {
            if (_rigs.Count == 0)
            {
                lock (_gate)
                {
                    _epoch++;
                    _nextIndex = 0;
                    _activeWorkers = 0;
                    _closed = false;
                }
            }
            rig.InBatch = true;
            rig.FoldError = null;
            lock (_gate)
                _rigs.Add(rig);
            if (rig.FoldOnMain || !DispatchToThreadPool)
                return;
            for (int i = 0; i < _workers.Length; i++)
            {
                var worker = _workers[i];
                if (Interlocked.CompareExchange(ref worker.Queued, 1, 0) == 0)
                {
                    ThreadPool.UnsafeQueueUserWorkItem(worker, preferLocal: false);
                    return;
                }
            }
        }

        /// <summary>
        /// Claims items by index under the lock until none are left or Finish closes the batch. The
        /// epoch check ensures a worker finishing after a new batch started does not touch the new
        /// batch's count. The last worker out after close wakes Finish.
        /// </summary>
        private void RunWorkerSlice()
        {
            long gcStart = GC.GetAllocatedBytesForCurrentThread();
            try
            {
                while (true)
                {
                    IPoseBatchItem rig;
                    int epoch;
                    lock (_gate)
                    {
                        if (_closed || _nextIndex >= _rigs.Count)
                            return;
                        int index = _nextIndex++;
                        rig = _rigs[index];
                        if (rig.FoldOnMain)
                            continue;
                        epoch = _epoch;
                        _activeWorkers++;
                    }
                    try { rig.Fold(); }
                    catch (Exception ex) { rig.FoldError = ex; }
                    finally
                    {
                        lock (_gate)
                            if (epoch == _epoch && --_activeWorkers == 0 && _closed)
                                Monitor.PulseAll(_gate);
                    }
                }
            }
            finally
            {
                Engine_GcFrames.Note(ref Engine_GcFrames.PoseBatchBytes, GC.GetAllocatedBytesForCurrentThread() - gcStart);
            }
        }

        /// <summary>
        /// Queued keeps each token in the pool queue at most once at a time. It is cleared when the
        /// slice ends.
        /// </summary>
        private sealed class WorkerToken : IThreadPoolWorkItem
        {
            public readonly PoseBatch Batch;
            public int Queued;

            public WorkerToken(PoseBatch batch) => Batch = batch;

            public void Execute()
            {
                try { Batch.RunWorkerSlice(); }
                finally { Volatile.Write(ref Queued, 0); }
            }
        }

        /// <summary>
        /// Folds main-only items, then claims any items the workers have not started. After
        /// closing, it waits for workers still folding. Each item is then written, or its error is
        /// reported and the write skipped, before the list is cleared.
        /// </summary>
        public void Finish()
        {
            if (_rigs.Count == 0)
            {
                LastStolenCount = 0;
                return;
            }
            for (int i = 0; i < _rigs.Count; i++)
            {
                var item = _rigs[i];
                if (item.FoldOnMain)
                    item.Fold();
            }
            int stolen = 0;
            while (true)
            {
                IPoseBatchItem rig;
                lock (_gate)
                {
                    if (_nextIndex >= _rigs.Count)
                        break;
                    rig = _rigs[_nextIndex++];
                }
                if (rig.FoldOnMain)
                    continue;
                stolen++;
                try { rig.Fold(); }
                catch (Exception ex) { rig.FoldError = ex; }
            }
            LastStolenCount = stolen;
            lock (_gate)
            {
                _closed = true;
                if (_activeWorkers > 0)
                {
                    long wait = Stopwatch.GetTimestamp();
                    while (_activeWorkers > 0)
                        Monitor.Wait(_gate);
                    Engine_SpikeNotes.Since(Engine_SpikeNotes.Kind.PoseWait, wait);
                }
            }
            foreach (var rig in _rigs)
            {
                rig.InBatch = false;
                if (rig.FoldError is { } error)
                {
                    rig.FoldError = null;
                    if (!Engine_AppRoot.IsTestHost)
                        GD.PushError($"[anim] fold failed for 0x{rig.Address:X8}: {error}");
                    continue;
                }
                rig.Write();
            }
            lock (_gate)
                _rigs.Clear();
        }
    }

    internal interface IPoseBatchItem
    {
        bool FoldOnMain { get; }
        uint Address { get; }
        bool InBatch { get; set; }
        Exception? FoldError { get; set; }
        void Fold();
        void Write();
    }

}
