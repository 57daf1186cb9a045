using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Models;

namespace Peldelix.Animations;

/// <summary>
/// MDL bone tables published as a bone-only <see cref="Skeleton3D"/> named
/// "Skeleton3D", with rest poses taken from the MDL bone transforms when
/// they are present.
/// </summary>
public static partial class Engine_AnimSkeleton
{
    public const string SkeletonName = "Skeleton3D";

    /// <summary>
    /// Maps Z-up vectors to Godot's Y-up: Z becomes Y and Y becomes -Z.
    /// A proper rotation (determinant 1) of -90 degrees about X.
    /// </summary>
    public static readonly Basis ZUpToYUp = new(
        new Vector3(1f, 0f, 0f),
        new Vector3(0f, 0f, -1f),
        new Vector3(0f, 1f, 0f));

    /// <summary><see cref="ZUpToYUp"/> as a quaternion.</summary>
    public static readonly Quaternion ZUpToYUpRotation = ZUpToYUp.GetRotationQuaternion();

    public static Vector3 ToYUp(Vector3 position)
    {
        // For example, (1, 2, 3) maps to (1, 3, -2).
        return ZUpToYUp * position;
    }

    public static Quaternion ToYUp(Quaternion rotation)
    {
        return ZUpToYUpRotation * rotation * ZUpToYUpRotation.Inverse();
    }

    public static Skeleton3D Build(MdlInfo info)
    {
        // Returns null when there are no bones, so callers must handle a missing skeleton.
        if (info == null || info.Bones.Count == 0)
            return null;
        string[] names = new string[info.Bones.Count];
        int[] parents = new int[info.Bones.Count];
        for (int i = 0; i < info.Bones.Count; i++)
        {
            names[i] = info.Bones[i].Name;
            parents[i] = info.Bones[i].ParentId;
        }
        var skeleton = Build(names, parents);
        if (!info.HasBoneTransforms)
            return skeleton;
        // Only bones with a matching transform entry get a rest. Any extra bones keep Godot's
        // default rest.
        for (int i = 0; i < info.Bones.Count && i < info.BoneTransforms.Count; i++)
            ApplyRest(skeleton, i, info.BoneTransforms[i]);
        return skeleton;
    }

    public static Skeleton3D Build(Engine_MdlRig rig)
    {
        if (rig.BoneCount == 0)
            return null;
        var skeleton = Build(rig.Names, rig.Parents);
        ApplyRests(skeleton, rig);
        return skeleton;
    }

    public static void ApplyRests(Skeleton3D skeleton, Engine_MdlRig rig)
    {
        // Rest stores 11 floats per bone, so bone 3 reads Rest[33] through Rest[43].
        float[] transform = new float[11];
        // Clamped to the smaller bone count, so a skeleton with fewer bones than the rig is not
        // indexed past its end.
        int count = Math.Min(rig.BoneCount, skeleton.GetBoneCount());
        for (int bone = 0; bone < count; bone++)
        {
            Array.Copy(rig.Rest, bone * 11, transform, 0, transform.Length);
            ApplyRest(skeleton, bone, transform);
        }
    }

    private static Skeleton3D Build(IReadOnlyList<string> names, IReadOnlyList<int> parents)
    {
        var skeleton = new Skeleton3D
        {
            Name = SkeletonName,
            ModifierCallbackModeProcess = Skeleton3D.ModifierCallbackModeProcessEnum.Manual,
        };
        for (int i = 0; i < names.Count; i++)
            skeleton.AddBone(names[i].Length != 0 ? names[i] : $"bone_{i}");
        // Parents are set only after all bones exist, because a parent may come later in the list.
        for (int i = 0; i < names.Count; i++)
        {
            int parent = parents[i];
            // An out-of-range or self parent leaves the bone as a root.
            if (parent >= 0 && parent < names.Count && parent != i)
                skeleton.SetBoneParent(i, parent);
        }
        return skeleton;
    }

    private static void ApplyRest(Skeleton3D skeleton, int bone, float[] transform)
    {
        // If TryBuildRest rejects the transform, the bone keeps its previous rest and pose.
        if (!TryBuildRest(transform, out Transform3D rest))
            return;
        // The pose is set to the rest as well, so the skeleton shows its rest before any animation
        // is applied.
        skeleton.SetBoneRest(bone, rest);
        skeleton.SetBonePosePosition(bone, rest.Origin);
        skeleton.SetBonePoseRotation(bone, rest.Basis.GetRotationQuaternion());
        skeleton.SetBonePoseScale(bone, rest.Basis.Scale);
    }

    /// <summary>
    /// An MDL bone transform (quaternion in 0-3, translation in 4-6, scale in 7-9) as a Y-up rest.
    /// Rejected when it is shorter than that, or its quaternion or translation is degenerate or
    /// not finite; a bad scale becomes 1 through SafeScale.
    /// </summary>
    private static bool TryBuildRest(float[] transform, out Transform3D rest)
    {
        rest = Transform3D.Identity;
        if (transform == null || transform.Length < 10)
            return false;
        var rotation = new Quaternion(transform[0], transform[1], transform[2], transform[3]);
        var origin = new Vector3(transform[4], transform[5], transform[6]);
        float lengthSquared = rotation.LengthSquared();
        if (!float.IsFinite(lengthSquared) || lengthSquared <= 1e-8f || !origin.IsFinite())
            return false;
        var scale = new Vector3(SafeScale(transform[7]), SafeScale(transform[8]), SafeScale(transform[9]));
        Basis game = new Basis(rotation.Normalized()) * Basis.FromScale(scale);
        rest = new Transform3D(ZUpToYUp * game * ZUpToYUp.Inverse(), ToYUp(origin));
        return true;
    }

    private static float SafeScale(float value)
    {
        // A non-finite scale, or one within 1e-6 of zero, becomes 1.
        return (!float.IsFinite(value) || Mathf.Abs(value) <= 0.000001f) ? 1f : value;
    }

    public static List<string> BoneNames(Skeleton3D skeleton)
    {
        var names = new List<string>(skeleton.GetBoneCount());
        for (int i = 0; i < skeleton.GetBoneCount(); i++)
            names.Add(skeleton.GetBoneName(i));
        return names;
    }
}
