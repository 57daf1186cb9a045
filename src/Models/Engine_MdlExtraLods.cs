/*
 * Picks extra LOD levels for one surface, and the first path that yields any levels wins. For tree
 * meshes (MovementMode 2), tree cards come first. Trunk-shaped tree meshes that got no cards then
 * go to the auto generator with far tiers and a lower index floor. Other meshes use the default
 * generator, with boned geometry included only when skinned generation is on. Null means no
 * levels.
 */
using System;
using Godot;
using Godot.Collections;
using Peldelix.Core;
using Array = Godot.Collections.Array;

namespace Peldelix.Models;

public static class Engine_MdlExtraLods
{
    /// <summary>
    /// Public and raised with Interlocked once per card level, summed over every surface.
    /// </summary>
    public static int TreeCardLevels; // tiers that took the tree-card path
    internal const int TrunkMinIndices = 150;

    internal static Engine_MdlSurfaceArrays.Levels? For(MdlInfo info, MdlGeometry geo, ReadOnlySpan<Vector3> vertices, Array surface, ReadOnlySpan<int> indices)
    {
        Engine_MdlSurfaceArrays.Levels? extra = null;
        if (info.MovementMode == 2 && Engine_TreeCardLods.Enabled)
        {
            // Build needs the longest bounding-box side; vertices[0] assumes a non-empty span.
            var mn = vertices[0]; var mx = vertices[0];
            foreach (var v in vertices) { mn = mn.Min(v); mx = mx.Max(v); }
            var ext = mx - mn;
            bool clusters = Engine_TreeCardLods.ClustersEnabled;
            // With clusters on, positions are passed and 32 is used instead of 4; otherwise the
            // span is default, which is empty.
            var cards = Engine_TreeCardLods.Build(indices, vertices.Length, MathF.Max(ext.X, MathF.Max(ext.Y, ext.Z)),
                Engine_TreeCardLods.FarLevelsEnabled, clusters ? vertices : default, clusters ? 32 : 4);
            foreach (var (d, idx) in cards)
            {
                extra ??= new();
                extra.Add(d, idx);
                System.Threading.Interlocked.Increment(ref TreeCardLevels);
            }
        }
        // Trunks: the generator starts at 600 indices by default, so trunks get a lower floor.
        if (extra == null && info.MovementMode == 2 && Engine_TreeCardLods.TrunksEnabled && Engine_MdlAutoLod.Enabled
            && Engine_TreeCardLods.IsTrunk(indices, vertices.Length, vertices))
            extra = Engine_MdlAutoLod.GenerateFor(vertices, indices.Length, surface, far: true, minIndices: TrunkMinIndices);

        // skinned meshes only when opted in (see Engine_MdlAutoLod.Skinned)
        if (extra == null && (!geo.HasBones || Engine_MdlAutoLod.Skinned)
            && info.MovementMode != 2 && Engine_MdlAutoLod.Enabled)
            extra = Engine_MdlAutoLod.Generate(vertices, indices.Length, surface);
        return extra;
    }
}
