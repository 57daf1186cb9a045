/*
 * Hides parts of one entity's skeleton by shrinking bone pose scale, and in split screen can stand
 * per-view twin meshes in for the body so a part disappears from only one player's view. EnsureFor
 * maps a game address to a rule handle through the per-frame HandleOf table, then attaches or
 * updates a modifier kept as the skeleton's last child. On each processed frame, a change in
 * Engine_HiddenParts.Revision re-resolves part names into bone lists for every view, player one
 * and player two. A plan from Engine_ViewHides.Compose is rebuilt only when its key changes, then
 * applied through Pose and Twins. Shrunk bones, twins and the narrowed body are undone when the
 * plan drops them or the node leaves the tree.
 */
using System;
using System.Collections.Generic;

using Godot;

using Peldelix.Core;

namespace Peldelix.Entities;

public partial class Engine_HiddenPartModifier : SkeletonModifier3D
{
    /// <summary>
    /// Ensure finds an existing modifier by this child name, so one skeleton holds at most one
    /// added by it.
    /// </summary>
    public const string NodeName = "HiddenParts";

    /// <summary>
    /// Rule handle resolved from the entity's address; 0 means no rules, and Resolve then leaves
    /// every list empty.
    /// </summary>
    private uint _handle;
    /// <summary>
    /// Bumped on each re-resolve and used as the first slot of the plan key, so new bone lists
    /// force a new plan.
    /// </summary>
    private int _resolved;
    private int _headPlayer;
    /// <summary>
    /// Body mesh currently drawn narrowed, remembered so it can be restored even after the
    /// skeleton's parent changes.
    /// </summary>
    private MeshInstance3D _narrowed;

    public static Engine_HiddenPartModifier Ensure(Skeleton3D skeleton)
    {
        var modifier = skeleton.GetNodeOrNull<Engine_HiddenPartModifier>(NodeName);
        if (modifier is null)
        {
            modifier = new Engine_HiddenPartModifier { Name = NodeName };
            skeleton.AddChild(modifier);
        }

        // Skeleton modifiers run in child order, so keeping this one last applies its scaling
        // after the others; the index check avoids a move on every call.
        if (modifier.GetIndex() != skeleton.GetChildCount() - 1) skeleton.MoveChild(modifier, -1);
        return modifier;
    }

    public static void EnsureFor(Skeleton3D skeleton, uint address)
    {
        var handle = HandleOf(address);
        // With no handle, an existing modifier is cleared but none is created just to hide
        // nothing.
        var modifier = handle == 0 ? skeleton.GetNodeOrNull<Engine_HiddenPartModifier>(NodeName) : Ensure(skeleton);
        if (modifier is null || modifier._handle == handle) return;

        modifier._handle = handle;
        // Setting -1 makes the next frame's revision check fail, so the new handle's parts get
        // resolved.
        modifier._revision = -1;
    }

    public void StateHead(int player, int bone)
    {
        // Any player other than 1 or 2 becomes 0, which turns the head hide off.
        _headPlayer = player is 1 or 2 ? player : 0;
        _headBone = bone;
    }

    // Rules are keyed by handle, so each rule's handle is mapped to its
    // address once per frame.
    private static ulong _mapFrame = ulong.MaxValue;
    /// <summary>
    /// If two handles report the same address, the one enumerated last wins.
    /// </summary>
    private static readonly Dictionary<uint, uint> HandleByAddress = [];

    private static uint HandleOf(uint address)
    {
        // With no rules at all the map is not rebuilt and every address gets handle 0.
        if (Engine_HiddenParts.Count == 0) return 0;

        var frame = Godot.Engine.GetProcessFrames();
        if (frame != _mapFrame)
        {
            _mapFrame = frame;
            HandleByAddress.Clear();
            foreach (var handle in Engine_HiddenParts.Handles())
            {
                var value = Peldelix.Host.HostBridge.ModHandleAddress(handle);
                // Handles whose address comes back as 0 are left out of the map.
                if (value != 0) HandleByAddress[value] = handle;
            }
        }

        return HandleByAddress.TryGetValue(address, out var mapped) ? mapped : 0u;
    }

    private int _revision = -1;
    private readonly List<int> _every = [];
    private readonly List<int> _one = [];
    private readonly List<int> _two = [];
    private int _headBone = -1;

    /// <summary>
    /// The initial -1 in the first slot never equals a real key, because _resolved is at least 1
    /// once a plan is built.
    /// </summary>
    private (int, int, int, bool, bool, bool) _planKey = (-1, 0, -1, false, false, false);
    private Engine_ViewHides.Plan _plan = Engine_ViewHides.Plan.None;
    /// <summary>
    /// Bones this modifier has shrunk, kept so they can be rescaled to rest when a later plan
    /// leaves them out.
    /// </summary>
    private int[] _posed = [];

    private readonly Engine_ViewTwin[] _twins = new Engine_ViewTwin[2];

    public override void _EnterTree()
    {
        Engine_Views.ViewsChanged += OnViewsChanged;
    }

    public override void _ExitTree()
    {
        Engine_Views.ViewsChanged -= OnViewsChanged;
        DropTwins();
    }

    public override void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();
        if (skeleton is null) return;

        var revision = Engine_HiddenParts.Revision;
        if (revision != _revision)
        {
            _revision = revision;
            _resolved++;
            Resolve(skeleton, _every, 0);
            Resolve(skeleton, _one, 1);
            Resolve(skeleton, _two, 2);
        }

        var boneCount = skeleton.GetBoneCount();
        // The head only counts when a player is set and the bone index fits this skeleton; for
        // example, bone 5 on a 3-bone rig gives head 0.
        var head = _headPlayer != 0 && _headBone is >= 0 && _headBone < boneCount ? _headPlayer : 0;
        // Skip only when there is nothing to hide and nothing left to undo from an earlier frame.
        if (head == 0 && _every.Count == 0 && _one.Count == 0 && _two.Count == 0 && _posed.Length == 0
            && _twins[0] is null && _twins[1] is null && _narrowed is null) return;

        var body = skeleton.GetParent() as MeshInstance3D;
        // Per-view hiding needs split views and a skinned body mesh to build twins from.
        var perView = Engine_Views.Split && body is { Skin: not null };
        var local = Engine_TitleGame.Active;
        var oneViewed = Engine_ViewHides.Viewed(1, local.LocalCoop, local.OnlineClient);
        var twoViewed = Engine_ViewHides.Viewed(2, local.LocalCoop, local.OnlineClient);

        var key = (_resolved, head, _headBone, perView, oneViewed, twoViewed);
        if (key != _planKey)
        {
            _planKey = key;
            _plan = Plan(skeleton, head, perView, oneViewed, twoViewed);
        }

        // Pose and twins are applied every frame even when the plan is reused from the cache.
        Pose(skeleton, _plan.Pose);
        Twins(skeleton, body, _plan);
    }

    private Engine_ViewHides.Plan Plan(Skeleton3D skeleton, int head, bool perView, bool oneViewed, bool twoViewed)
    {
        // Copies, so adding the head bone never leaks into the resolved lists.
        var one = new List<int>(_one);
        var two = new List<int>(_two);
        if (head == 1) one.Add(_headBone);
        else if (head == 2) two.Add(_headBone);

        // Compose receives each bone's parent index, with entries in bone order.
        var parents = new int[skeleton.GetBoneCount()];
        for (var i = 0; i < parents.Length; i++) parents[i] = skeleton.GetBoneParent(i);
        return Engine_ViewHides.Compose(_every, one, two, perView, oneViewed, twoViewed, parents);
    }

    private void Pose(Skeleton3D skeleton, int[] pose)
    {
        var count = skeleton.GetBoneCount();
        // Restore bones the plan no longer applies. This scale is only ever
        // pushed by this path, so Vector3.One is the bone at rest.
        if (pose != _posed)
        {
            foreach (var bone in _posed)
            {
                // Reference comparison: a cached plan hands back the same array, so this restore
                // pass runs only after a rebuild.
                if (Array.IndexOf(pose, bone) < 0 && bone < count) skeleton.SetBonePoseScale(bone, Vector3.One);
            }

            _posed = pose;
        }

        foreach (var bone in pose)
        {
            // Indices past the current bone count are skipped rather than passed to the skeleton.
            if (bone < count) skeleton.SetBonePoseScale(bone, Vector3.One * 0.001f);
        }
    }

    // The two twins are the plain model narrowed to the one view's side of the
    // body, each posed to collapse on its own side.
    private void Twins(Skeleton3D skeleton, MeshInstance3D body, Engine_ViewHides.Plan plan)
    {
        for (var slot = 0; slot < _twins.Length; slot++)
        {
            var target = plan.View(slot);
            var twin = _twins[slot];
            // An existing twin is released when its view has nothing to hide, the body is gone, or
            // it no longer collapses the target bones.
            if (twin is not null && (target.Length == 0 || body is null || !twin.Collapses(target)))
            {
                twin.Release();
                twin = null;
            }

            if (target.Length > 0 && body is not null)
            {
                // Create can return null, leaving the slot empty for this frame.
                twin ??= Engine_ViewTwin.Create(body, skeleton, target);
                twin?.Update(slot);
            }

            _twins[slot] = twin;
        }

        // The body is drawn narrowed while any twin stands in for it, and
        // restored once none does.
        var firstTwin = _twins[0] is not null;
        var secondTwin = _twins[1] is not null;
        if (body is not null && (firstTwin || secondTwin))
        {
            // When the body mesh has changed, the previously narrowed one is restored before the
            // new one is narrowed.
            if (_narrowed is not null && _narrowed != body) Engine_ViewTwin.DrawBody(_narrowed, false, false);
            Engine_ViewTwin.DrawBody(body, firstTwin, secondTwin);
            _narrowed = body;
        }
        else if (_narrowed is not null)
        {
            Engine_ViewTwin.DrawBody(_narrowed, false, false);
            _narrowed = null;
        }
    }

    private void OnViewsChanged()
    {
        // Leaving split screen drops twins immediately instead of waiting for the next processed
        // frame.
        if (!Engine_Views.Split) DropTwins();
    }

    private void DropTwins()
    {
        for (var slot = 0; slot < _twins.Length; slot++)
        {
            _twins[slot]?.Release();
            _twins[slot] = null;
        }

        if (_narrowed is not null)
        {
            Engine_ViewTwin.DrawBody(_narrowed, false, false);
            _narrowed = null;
        }

        // Resetting the key makes the next frame compose a fresh plan.
        _planKey = (-1, 0, -1, false, false, false);
    }

    private void Resolve(Skeleton3D skeleton, List<int> into, int player)
    {
        into.Clear();
        if (_handle == 0) return;
        foreach (var part in Engine_HiddenParts.Of(_handle, player))
        {
            var bone = Bone(skeleton, part);
            // Unresolved names are dropped, and two names that reach the same bone add it only
            // once.
            if (bone >= 0 && !into.Contains(bone)) into.Add(bone);
        }
    }

    // Resolve the literal name first, then through the game's bone map.
    // Case-insensitive, so `b pelvis` resolves without knowing the rig's casing.
    private static int Bone(Skeleton3D skeleton, string part)
    {
        var direct = Named(skeleton, part);
        if (direct >= 0) return direct;
        var mapped = Engine_TitleGame.Active.Rig.BoneName(part);
        // A map result equal to the input was already tried directly, so it is reported as not
        // found.
        return mapped == part ? -1 : Named(skeleton, mapped);
    }

    private static int Named(Skeleton3D skeleton, string part)
    {
        // The exact lookup runs first; the linear scan only runs when it fails.
        var found = skeleton.FindBone(part);
        if (found >= 0) return found;
        for (var i = 0; i < skeleton.GetBoneCount(); i++)
        {
            if (string.Equals(skeleton.GetBoneName(i), part, StringComparison.OrdinalIgnoreCase)) return i;
        }

        return -1;
    }
}
