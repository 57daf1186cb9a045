/*
 * Builds a per-owner census of what a given camera would draw. It walks every GeometryInstance3D
 * under a root and keeps visible, non-shadow-only instances on layer bit 1 whose world bounds
 * reach the camera frustum. It tallies their surfaces, material passes, materials and shaders into
 * buckets keyed by the owning class name and the material family. Buckets sit in a
 * SortedDictionary, so rows come out ordered by key, and totals are summed over all rows. OwnerOf
 * shares one cache across a single Describe call, and Inside does the frustum test.
 */
using System.Collections.Generic;
using Godot;

namespace Peldelix.Core;

public static class Engine_DrawCensus
{
    /// <summary>
    /// Counters for one bucket. Keys holds (mesh RID, surface index, pass RID) triples, so the same
    /// surface drawn with the same pass by several non-batched instances counts once. Materials and
    /// Shaders hold RID ids, so each distinct resource counts once per bucket.
    /// </summary>
    private sealed class Tally
    {
        public int Nodes;
        public int Surfaces;
        public int Passes;
        public int LightPasses;
        /// <summary>
        /// Counts surfaces whose material instance was already used by an earlier surface of the
        /// same node.
        /// </summary>
        public int SameMaterialSurfaces;
        /// <summary>
        /// Batched surfaces are not deduplicated, so every pass on a MultiMesh surface adds one
        /// here.
        /// </summary>
        public int BatchPasses;
        public readonly HashSet<(ulong Mesh, int Surface, ulong Material)> Keys = new();
        public readonly HashSet<ulong> Materials = new();
        public readonly HashSet<ulong> Shaders = new();
    }

    public static Dictionary<string, object> Describe(Node root, Camera3D camera)
    {
        // World-space planes that Inside tests against each instance's transformed AABB.
        var frustum = camera.GetFrustum();
        var tallies = new SortedDictionary<string, Tally>();
        // Cache for OwnerOf, keyed by ancestor instance id, so later instances under an already
        // named ancestor stop climbing there.
        var owners = new Dictionary<ulong, string>();
        // Reused for every instance and cleared before each one, so SameMaterialSurfaces only sees
        // repeats within one node.
        var seenMaterials = new HashSet<ulong>();
        // Searches recursively, and with owned set to false it also finds nodes that have no scene
        // owner.
        foreach (var candidate in root.FindChildren("*", "GeometryInstance3D", true, false))
        {
            // Only the lowest render layer bit is checked, not the camera's cull mask.
            if (candidate is not GeometryInstance3D instance
                || !instance.IsVisibleInTree()
                || (instance.Layers & 1u) == 0u
                || instance.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
                continue;
            // Only MeshInstance3D and MultiMeshInstance3D supply a mesh. Any other
            // GeometryInstance3D, or a MultiMesh without a mesh, yields null and is skipped below.
            var mesh = instance is MeshInstance3D meshInstance ? meshInstance.Mesh
                : instance is MultiMeshInstance3D multiMesh ? multiMesh.Multimesh?.Mesh
                : null;
            if (mesh == null || !Inside(frustum, instance.GlobalTransform * instance.GetAabb()))
                continue;
            var owner = OwnerOf(instance, owners);
            seenMaterials.Clear();
            var batched = instance is MultiMeshInstance3D;
            for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
            {
                // Material precedence: the instance-wide override first, then the per-surface
                // override (MeshInstance3D only), then the mesh's own surface material.
                var material = instance.MaterialOverride
                    ?? ((instance as MeshInstance3D)?.GetSurfaceOverrideMaterial(surface))
                    ?? mesh.SurfaceGetMaterial(surface);
                // A node owned by Foo whose material has family "rock" lands in bucket "Foo rock",
                // or in "Foo batch:rock" when it is a MultiMesh. A null material gives "none", and
                // missing metadata gives "other".
                var family = material == null ? "none" : material.GetMeta("xenos_family", "other").AsString();
                var tally = TallyOf(tallies, owner + (batched ? " batch:" : " ") + family);
                tally.Surfaces++;
                if (material != null && !seenMaterials.Add(material.GetInstanceId()))
                    tally.SameMaterialSurfaces++;
                var passes = 0;
                // Follows the NextPass chain. The 32-pass cap guarantees the loop ends even if a
                // chain links back on itself.
                for (var pass = material; pass != null && passes < 32; pass = pass.NextPass)
                {
                    passes++;
                    tally.Materials.Add(pass.GetRid().Id);
                    if (pass is ShaderMaterial shaderMaterial && shaderMaterial.Shader != null)
                        tally.Shaders.Add(shaderMaterial.Shader.GetRid().Id);
                    if (pass.HasMeta("xenos_group_variant"))
                        tally.LightPasses++;
                    if (batched)
                        tally.BatchPasses++;
                    else
                        tally.Keys.Add((mesh.GetRid().Id, surface, pass.GetRid().Id));
                }
                tally.Passes += passes;
            }
            // Node counts go to a separate "nodes" bucket, such as "Foo nodes", so a row holds
            // either surface data or a node count. A node is counted even when its mesh has no
            // surfaces.
            TallyOf(tallies, owner + (batched ? " batch:" : " ") + "nodes").Nodes++;
        }

        var rows = new List<Dictionary<string, object>>();
        var totalPasses = 0;
        var totalDraws = 0;
        foreach (var (name, tally) in tallies)
        {
            // Example: three plain instances share surface 0 with a two-pass material. Passes
            // becomes 6 but Keys holds 2 triples, so mergedDraws is 2.
            var merged = tally.Keys.Count + tally.BatchPasses;
            totalPasses += tally.Passes;
            totalDraws += merged;
            rows.Add(new Dictionary<string, object>
            {
                ["name"] = name,
                ["nodes"] = tally.Nodes,
                ["surfaces"] = tally.Surfaces,
                ["passes"] = tally.Passes,
                ["lightPasses"] = tally.LightPasses,
                ["mergedDraws"] = merged,
                ["sameMaterialSurfaces"] = tally.SameMaterialSurfaces,
                ["materials"] = tally.Materials.Count,
                ["shaders"] = tally.Shaders.Count,
            });
        }
        return new Dictionary<string, object>
        {
            ["passes"] = totalPasses,
            ["mergedDraws"] = totalDraws,
            ["rows"] = rows,
        } ;
    }

    /// <summary>
    /// Get-or-create, so every bucket exists from its first use.
    /// </summary>
    private static Tally TallyOf(SortedDictionary<string, Tally> tallies, string key)
    {
        if (!tallies.TryGetValue(key, out var tally))
        {
            tally = new Tally();
            tallies[key] = tally;
        }
        return tally;
    }

    /// <summary>
    /// Walks from the parent, so the node's own type never counts. The owner is the nearest
    /// ancestor whose type namespace starts with "Peldelix". Only matching ancestors are cached. With
    /// no match the walk repeats every call and returns "other".
    /// </summary>
    internal static string OwnerOf(Node node, Dictionary<ulong, string> cache)
    {
        for (var ancestor = node.GetParent(); ancestor != null; ancestor = ancestor.GetParent())
        {
            if (cache.TryGetValue(ancestor.GetInstanceId(), out var cached))
                return cached;
            // Types with no namespace give null and are skipped. The ordinal prefix match accepts
            // any namespace that begins with these characters.
            if (ancestor.GetType().Namespace is { } @namespace
                && @namespace.StartsWith("Peldelix", System.StringComparison.Ordinal))
            {
                cache[ancestor.GetInstanceId()] = ancestor.GetType().Name;
                return ancestor.GetType().Name;
            }
        }
        return "other";
    }

    /// <summary>
    /// Projects the box's half-size onto each plane normal to get its reach, and rejects the box
    /// only when its center lies farther than that on the positive side of some plane. Example:
    /// half-size (1,2,1) with normal (0,1,0) gives a radius of 2, so a center 2.5 along the normal
    /// returns false. Boxes near frustum corners can still pass.
    /// </summary>
    private static bool Inside(Godot.Collections.Array<Godot.Plane> planes, Godot.Aabb box)
    {
        var center = box.GetCenter();
        var extents = box.Size * 0.5f;
        foreach (var plane in planes)
        {
            var radius = Godot.Mathf.Abs(plane.Normal.X) * extents.X
                + Godot.Mathf.Abs(plane.Normal.Y) * extents.Y
                + Godot.Mathf.Abs(plane.Normal.Z) * extents.Z;
            if (plane.DistanceTo(center) > radius)
                return false;
        }
        return true;
    }
}
