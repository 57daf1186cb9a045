/*
 * Finds a named clip for a model's skeleton and adds it to a Godot AnimationLibrary under its
 * cleaned name. A later call for the same name then returns the stored entry without building it
 * again. Building goes through the catalog's bindings for each model hash, and the first clip that
 * builds is the one added.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Animations;

public static class Engine_ClipLibrary
{
    /// <summary>Clips whose names contain one of these play once instead of looping.</summary>
    private static readonly string[] OneShotMarkers = { "into", "outof", "turn" };

    /// <summary>A clip's name in the library, built the first time the model wears it. Null when nothing in
    /// the archive by that name belongs to the model's skeleton.</summary>
    public static string Ensure(AnimationLibrary library, Skeleton3D skeleton, string skeletonName,
        IEnumerable<uint> modelHashes, string animationName)
    {
        if (animationName.Length == 0)
        {
            return null;
        }

        var clean = Engine_AnimNaming.CleanClipName(animationName);
        // The cleaned name is the cache key, so two raw names that clean to the same string share
        // one entry, whichever was built first.
        if (library.HasAnimation(clean))
        {
            return clean;
        }

        if (!Engine_AnimCatalog.EnsureLoaded())
        {
            return null;
        }

        foreach (var hash in modelHashes)
        {
            foreach (var binding in Engine_AnimCatalog.BindingsForModelHash(hash))
            {
                // The raw name, not the cleaned one, is matched here, ignoring case. A missing
                // clip or a failed build moves on to the next binding or hash.
                if (!string.Equals(binding.AnimationName, animationName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var clip = Engine_AnimCatalog.ClipAt(binding.ClipIndex);
                if (clip == null)
                {
                    continue;
                }

                var animation = Engine_AnimBuilder.Build(clip, Engine_AnimCatalog.ActiveDecoder, skeleton, skeletonName);
                if (animation == null)
                {
                    continue;
                }

                // For example "TurnLeft" contains "turn" and plays once, while "Walk" loops.
                animation.LoopMode = Loops(animationName) ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None;
                library.AddAnimation(clean, animation);

                return clean;
            }
        }

        return null;
    }

    private static bool Loops(string animationName)
    {
        foreach (var marker in OneShotMarkers)
        {
            if (animationName.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }
}
