/*
 * Adds one modifier per skeleton that, each frame, tells the shared hidden-part modifier whether
 * to hide the head bone, or its neck parent, for player one or two. Ensure keys on the node name,
 * so a later call only rebinds the player and the hidden-part modifier. The bone is chosen once,
 * at creation. Each frame then reads the host's camera mode and passes the player when hidden,
 * else 0.
 */
using System;
using Godot;
using Peldelix.Animations;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Mods;

namespace Peldelix.Entities;

/// <summary>
/// Hides the model's head, or the neck it hangs from, through the skeleton's
/// hidden-part modifier while its owner is in first person.
/// </summary>
public partial class Engine_FirstPersonHead : SkeletonModifier3D
{
    public const string NodeName = "FirstPersonHead";

    int _bone = -1;
    int _player;
    Engine_HiddenPartModifier _parts;

    public static bool Ensure(Skeleton3D skeleton, int player)
    {
        // An existing node keeps its first chosen bone; only the player and the parts link are
        // refreshed.
        if (skeleton.GetNodeOrNull<Engine_FirstPersonHead>(NodeName) is { } existing)
        {
            existing._player = player;
            existing._parts = Engine_HiddenPartModifier.Ensure(skeleton);
            return true;
        }
        int head = HeadBone(skeleton);
        // With no head found by name or rig role, no modifier is added and false is returned.
        if (head < 0) return false;
        int target = head;
        int parent = skeleton.GetBoneParent(head);
        // Hide from the neck when the head's parent is one.
        if (parent >= 0
            && (skeleton.GetBoneName(parent).ToLowerInvariant().EndsWith("neck")
                || Engine_TitleGame.Active.Rig.Is(
                    skeleton.GetBoneName(parent), Engine_TitleRig.RigRole.Neck)))
            target = parent;
        var modifier = new Engine_FirstPersonHead
        {
            Name = NodeName,
            _bone = target,
            _player = player,
        };
        skeleton.AddChild(modifier);
        modifier._parts = Engine_HiddenPartModifier.Ensure(skeleton);
        return true;
    }

    public override void _ProcessModificationWithDelta(double delta)
    {
        if (GetSkeleton() is null || _bone < 0
            || _parts is null || !GodotObject.IsInstanceValid(_parts))
            return;
        // Only ports 1 and 2 query the host; others, or a missing host, get -1, which never equals
        // the first-person mode.
        int camera = _player == 1 || _player == 2
            ? ModGodot.Host?.camera_mode(_player) ?? -1 : -1;
        // While the world build is held, heads stay visible.
        bool hiddenHead = !GameWorld.WorldBuildHeld
            && Engine_FirstPersonView.HeadHidden(_player, camera);
        _parts.StateHead(hiddenHead ? _player : 0, _bone);
    }

    static int HeadBone(Skeleton3D skeleton)
    {
        for (int b = 0; b < skeleton.GetBoneCount(); b++)
        {
            string name = skeleton.GetBoneName(b).ToLowerInvariant();
            // A parent not ending in "head" picks the topmost of chained head bones, e.g. Head
            // under Neck rather than HeadTop under Head.
            if (name.EndsWith("head")
                && skeleton.GetBoneParent(b) is var parent
                && (parent < 0
                    || !skeleton.GetBoneName(parent).ToLowerInvariant()
                        .EndsWith("head")))
                return b;
        }
        return Engine_TitleGame.Active.Rig.Bone(skeleton, Engine_TitleRig.RigRole.Head);
    }
}
