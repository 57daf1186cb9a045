using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Hero;

/// <summary>
/// The hero's skeletal morphs (fat, strong, tall): each kind weighs in with its morph type's weight
/// for the current stats, and its bone offsets are summed by that weight into one offset per bone.
/// </summary>
public static class Engine_SkeletalMorphs
{
    private static readonly SkeletalMorphKind[] Kinds =
        { SkeletalMorphKind.Fat, SkeletalMorphKind.Strong, SkeletalMorphKind.Tall };

    private static bool _reported;

    /// <summary>
    /// Offsets by bone name; empty when no kind weighs in or no kind's bone offsets are known.
    /// </summary>
    public static Dictionary<string, BoneMorphOffset> Accumulate(HeroMorphStats stats, bool female)
    {
        var offsets = new Dictionary<string, BoneMorphOffset>(StringComparer.Ordinal);
        foreach (SkeletalMorphKind kind in Kinds)
        {
            float weight = Weight(stats, kind);
            // Height is signed, so a negative tall weight moves the bones the other way.
            if (MathF.Abs(weight) <= Engine_HeroMorph.WeightFloor) continue;
            foreach ((string bone, Vector3 full) in BoneOffsets(kind, female))
            {
                Vector3 sum = offsets.TryGetValue(bone, out BoneMorphOffset held) ? held.Offset : Vector3.Zero;
                offsets[bone] = new BoneMorphOffset(sum + full * weight);
            }
        }
        return offsets;
    }

    /// <summary>
    /// The weight a kind has for the stats: the fat and strength morph types' weights, and the
    /// height for tall.
    /// </summary>
    private static float Weight(HeroMorphStats stats, SkeletalMorphKind kind) => kind switch
    {
        SkeletalMorphKind.Fat => Engine_HeroMorphState.Weight(stats, Engine_HeroMorphState.TypeFat),
        SkeletalMorphKind.Strong => Engine_HeroMorphState.Weight(stats, Engine_HeroMorphState.TypeStrength),
        SkeletalMorphKind.Tall => Engine_HeroMorphState.Weight(stats, 8u),
        _ => 0f,
    };

    /// <summary>
    /// A kind's bone offsets at full weight. They come from the character's base skeletal morph
    /// asset (GraphicAppearanceMorphComponent.BaseSkeletalMorphFilename), whose layout is not
    /// known, so no kind has any and the body keeps its rest pose.
    /// </summary>
    private static IReadOnlyList<(string Bone, Vector3 Offset)> BoneOffsets(SkeletalMorphKind kind, bool female)
    {
        if (!_reported)
        {
            _reported = true;
            GD.Print("[morph] skeletal morphs: the bone offsets of the fat, strong and tall morphs are not known "
                + "(the base skeletal morph asset's layout is not stated); the body keeps its rest pose");
        }
        return Array.Empty<(string, Vector3)>();
    }
}
