using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Animations;

/// <summary>
/// Where a skeleton keeps its standard parts: a mapping from named roles to the
/// bone names a title's skeleton uses, plus the per-title switches the animation
/// code asks about.
/// </summary>
public class Engine_TitleRig
{
    /// <summary>No rig at all — for skeletons that carry no named parts.</summary>
    public static readonly Engine_TitleRig None = new();

    /// <summary>A face rig: the prefix its facial bones carry and the branches under
    /// it that are not facial.</summary>
    public sealed record FaceRig(string BonePrefix, IReadOnlyList<string> NonFacialBranches);

    /// <summary>A named part of a skeleton that a rig may map to a bone.</summary>
    public enum RigRole
    {
        Hip,
        SpineControl,
        Head,
        Neck,
        Chest,
        Jaw,
        LeftEye,
        RightEye,
        FaceRoot,
        LeftHeel,
        RightHeel,
        LeftFoot,
        RightFoot,
        LeftToeTip,
        RightToeTip,
        LeftToe,
        RightToe,
    }

    /// <summary>The name a role goes by on this rig. The default names no role.</summary>
    public virtual string RoleName(RigRole role) => null;

    /// <summary>The bone name a role resolves to on this rig, or <c>null</c>.</summary>
    public string BoneName(RigRole role)
    {
        // A role resolves in two steps, first to the rig name and then to the bone name.
        // Overriding either method changes the result.
        string rigName = RoleName(role);
        return rigName == null ? null : BoneName(rigName);
    }

    /// <summary>The bone name a standard name resolves to on this rig.</summary>
    public virtual string BoneName(string rigName) => rigName;

    /// <summary>Whether a bone is the one named for this role.</summary>
    public bool Is(string boneName, RigRole role)
    {
        string rigName = RoleName(role);
        // The match ignores case. A role the rig does not name never matches, even for a null bone
        // name.
        return rigName != null && string.Equals(boneName, BoneName(rigName), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The bone a role binds to — -1 where a skeleton carries no such bone.</summary>
    public int Bone(IReadOnlyList<string> boneNames, RigRole role)
    {
        string rigName = RoleName(role);
        return rigName == null ? -1 : Find(boneNames, BoneName(rigName));
    }

    /// <summary>As <see cref="Bone(IReadOnlyList{string},RigRole)"/>, against
    /// a live skeleton.</summary>
    public int Bone(Skeleton3D skeleton, RigRole role)
    {
        string rigName = RoleName(role);
        if (rigName == null) return -1;
        string name = BoneName(rigName);
        for (int b = 0; b < skeleton.GetBoneCount(); b++)
            if (string.Equals(skeleton.GetBoneName(b), name, StringComparison.OrdinalIgnoreCase))
                return b;
        return -1;
    }

    /// <summary>The first bone in the skeleton whose name matches either role's bone
    /// name. -1 where neither is present.</summary>
    public int Bone(Skeleton3D skeleton, RigRole role, RigRole otherwise)
    {
        // Bones are tested in skeleton order, and a bone matching either name returns at once. If
        // the fallback bone comes before the wanted bone in the skeleton, the fallback wins. The
        // first role is not preferred.
        string wanted = BoneName(role);
        string fallback = BoneName(otherwise);
        if (wanted == null && fallback == null) return -1;
        for (int b = 0; b < skeleton.GetBoneCount(); b++)
        {
            string name = skeleton.GetBoneName(b);
            if ((wanted != null && string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase))
                || (fallback != null && string.Equals(name, fallback, StringComparison.OrdinalIgnoreCase)))
                return b;
        }
        return -1;
    }

    /// <summary>One bone by name, case-insensitively; -1 where absent.</summary>
    public static int Find(IReadOnlyList<string> boneNames, string name)
    {
        // The first match wins, and later duplicates are ignored.
        for (int i = 0; i < boneNames.Count; i++)
            if (string.Equals(boneNames[i], name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>The face rig a skeleton carries, or <c>null</c> where it carries none.</summary>
    public virtual FaceRig Face => null;

    /// <summary>The bone a cutscene focal dummy resolves to, or -1.</summary>
    public virtual int FocalBone(IReadOnlyList<string> boneNames, string dummy) => FocalBone(boneNames, dummy, null);

    /// <param name="isPosed">Whether a bone may be taken; <c>null</c> accepts every bone.</param>
    public virtual int FocalBone(IReadOnlyList<string> boneNames, string dummy, System.Func<int, bool> isPosed)
    {
        // A null or empty bone list or dummy name gives -1.
        if (boneNames == null || boneNames.Count == 0 || string.IsNullOrEmpty(dummy)) return -1;
        // These two dummy names take the head, not the eye roles.
        if (string.Equals(dummy, "Focal_Eye", StringComparison.OrdinalIgnoreCase)
            || string.Equals(dummy, "Focal_Eye_DummyObject", StringComparison.OrdinalIgnoreCase))
            return ResolveFocalRole(boneNames, RigRole.Head, "Head", isPosed);

        const string prefix = "Character.Focal.";
        if (!dummy.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return -1;
        // The order of these tests matters. Eye.L and Eye_L are tested before the bare "Eye"
        // catch-all, and "Character.Focal.Chest_01" resolves to the chest.
        string part = dummy.Substring(prefix.Length);

        // Prefix matches: Mouth/Head take the head, Chest/Torso the chest, the eyes
        // prefer their own roles and fall back to the head.
        if (part.StartsWith("Chest", StringComparison.OrdinalIgnoreCase)
            || part.StartsWith("Torso", StringComparison.OrdinalIgnoreCase))
            return ResolveFocalRole(boneNames, RigRole.Chest, "Chest", isPosed);

        if (part.StartsWith("Mouth", StringComparison.OrdinalIgnoreCase)
            || part.StartsWith("Head", StringComparison.OrdinalIgnoreCase))
            return ResolveFocalRole(boneNames, RigRole.Head, "Head", isPosed);

        // An eye that is not named by the rig, or not posed, falls back to the head.
        if (part.StartsWith("Eye.L", StringComparison.OrdinalIgnoreCase)
            || part.StartsWith("Eye_L", StringComparison.OrdinalIgnoreCase))
        {
            int left = ResolveRoleOnly(boneNames, RigRole.LeftEye, isPosed);
            return left >= 0 ? left : ResolveFocalRole(boneNames, RigRole.Head, "Head", isPosed);
        }
        if (part.StartsWith("Eye.R", StringComparison.OrdinalIgnoreCase)
            || part.StartsWith("Eye_R", StringComparison.OrdinalIgnoreCase))
        {
            int right = ResolveRoleOnly(boneNames, RigRole.RightEye, isPosed);
            return right >= 0 ? right : ResolveFocalRole(boneNames, RigRole.Head, "Head", isPosed);
        }
        if (part.StartsWith("Eye", StringComparison.OrdinalIgnoreCase))
            return ResolveFocalRole(boneNames, RigRole.Head, "Head", isPosed);
        return -1;
    }

    /// <summary>
    /// A role's bone if the rig names it and it passes the posed test; otherwise -1,
    /// with no fallback.
    /// </summary>
    private int ResolveRoleOnly(IReadOnlyList<string> boneNames, RigRole role, Func<int, bool> isPosed)
    {
        int bone = Bone(boneNames, role);
        if (bone >= 0 && (isPosed == null || isPosed(bone))) return bone;
        return -1;
    }

    /// <summary>
    /// A role's bone if it passes the posed test, else the bone with the fallback
    /// name if that passes; failing both, whichever of the two was found, or -1.
    /// </summary>
    private int ResolveFocalRole(IReadOnlyList<string> boneNames, RigRole role, string fallbackName, Func<int, bool> isPosed)
    {
        // If neither bone passes the posed test, the unposed role bone still beats the unposed
        // fallback-named bone. For example, a role bone of 5 and a "Head" bone of 7, both unposed,
        // give 5. The result is -1 only when neither bone exists.
        int bone = Bone(boneNames, role);
        if (bone >= 0 && (isPosed == null || isPosed(bone))) return bone;
        int named = Find(boneNames, fallbackName);
        if (named >= 0 && (isPosed == null || isPosed(named))) return named;
        return bone >= 0 ? bone : named;
    }

    /// <summary>Whether a newly bound skeleton is a pile of loose pieces: its model path
    /// names crumble or skeleton pieces, or six or more of its bones hang off nothing.</summary>
    public virtual bool IsDisarticulatedCrumble(uint prevModelHash, uint newModelHash, string modelPath, ReadOnlySpan<int> parents)
    {
        // This holds only on the first binding, where the previous hash is 0 and the new one is
        // not. Skeletons with fewer than four bones are never crumbles.
        if (prevModelHash != 0 || newModelHash == 0 || parents.Length < 4) return false;

        if (!string.IsNullOrEmpty(modelPath)
            && (modelPath.Contains("crumble", StringComparison.OrdinalIgnoreCase)
                || modelPath.Contains("skeleton_pieces", StringComparison.OrdinalIgnoreCase)))
            return true;

        // Count the bones with no parent; where the root itself is parentless, bones
        // parented to the root count as loose too.
        int parentless = 0; bool rootParented = parents[0] < 0;
        for (int i = 0; i < parents.Length; i++)
        {
            int parent = parents[i];
            if (parent >= 0 && (!rootParented || parent != 0)) continue;
            // The count stops at the sixth loose bone.
            if (++parentless >= 6) return true;
        }
        return false;
    }

    /// <summary>Whether this rig switches to a partner state set. <c>false</c> by default.</summary>
    public virtual bool StatesPartnerSet => false;

    /// <summary>The crossfade weight while the rig is the top actor alone.</summary>
    public virtual float CrossfadeTopAlone => 1.0f;

    /// <summary>See <see cref="CrossfadeTopAlone"/>.</summary>
    public virtual float CrossfadePartnerAlone => 0.0f;

    /// <summary>Whether reach includes the guest's rest. <c>false</c> by default.</summary>
    public virtual bool ReachIncludesGuestRest => false;
}
