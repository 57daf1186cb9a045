/*
 * Builds a morphed copy of a neutral mesh by adding each target mesh's per-vertex offset from the
 * neutral, scaled by its weight. The path-based Blend resolves the meshes and gets each target's
 * weight from Engine_HeroMorphState.Weight. It drops targets at or below WeightFloor and hands the
 * rest to the mesh-based Blend. That overload computes every surface's arrays first and returns
 * the neutral mesh itself whenever nothing can be morphed. Otherwise it passes the surface adds to
 * Engine_ServerSyncs.RunGpuUpload and returns the new mesh.
 */
using Godot;
using Godot.Collections;
using Peldelix.Core;
using Peldelix.Models;
using Array = System.Array;

namespace Peldelix.Hero;

public static class Engine_HeroMorph
{
    // Targets whose weight is at or below this are skipped.
    public const float WeightFloor = 0.0001f;

    public static ArrayMesh? Blend(
        string neutralPath,
        IReadOnlyList<(uint Hash, string Path)> targets,
        HeroMorphStats stats,
        Func<string, ArrayMesh?> resolve)
    {
        // A missing neutral yields null, while targets that fail to resolve are just left out of
        // the blend.
        ArrayMesh? neutral = resolve(neutralPath);
        if (neutral is null) return null;
        var active = new List<(ArrayMesh Mesh, float Weight)>();
        foreach ((uint hash, string path) in targets)
        {
            float weight = Engine_HeroMorphState.Weight(stats, hash);
            if (weight <= WeightFloor) continue;
            ArrayMesh? target = resolve(path);
            if (target is not null) active.Add((target, weight));
        }
        return Blend(neutral, active);
    }

    public static ArrayMesh? Blend(
        ArrayMesh neutral,
        IReadOnlyList<(ArrayMesh Mesh, float Weight)> targets)
    {
        int count = neutral.GetSurfaceCount();
        // The same neutral instance comes back, not a copy, when there is nothing to blend.
        if (count == 0 || targets.Count == 0) return neutral;
        // A single target with a different surface count cancels the whole blend.
        foreach ((ArrayMesh mesh, _) in targets)
            if (mesh.GetSurfaceCount() != count) return neutral;

        float sum = 0f;
        foreach ((_, float weight) in targets) sum += weight;
        int dominant = -1;
        // The dominant target is the one whose weight beats every other target and also the
        // neutral's own share, 1 minus the sum. With weights 0.3 and 0.5 the share is 0.2, so
        // index 1 wins. With 0.2 and 0.1 the share is 0.7, so dominant stays -1 and the neutral
        // tangents are kept.
        float best = 1f - sum;
        for (int i = 0; i < targets.Count; i++)
            if (targets[i].Weight > best) { best = targets[i].Weight; dominant = i; }

        // The surfaces are computed here; only the mesh uploads run through
        // the GPU upload queue.
        var result = new ArrayMesh();
        // Set once any surface is blended. If none is, the prepared arrays are discarded.
        bool morphed = false;
        var pendingSurfaces =
            new List<(Mesh.PrimitiveType Primitive, Godot.Collections.Array Surface,
                      Dictionary? Lods, string Name, Material? Material)>(count);

        long uploadBytes = 0;
        for (int surface = 0; surface < count; surface++)
        {
            // These neutral arrays are edited below and become the result surface's arrays.
            Godot.Collections.Array arrays = Engine_MdlSurfaceArrays.Of(neutral, surface, "Blend");
            var baseVertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            // A surface without normals gets an empty array, which turns off normal blending for
            // it.
            var baseNormals = arrays[(int)Mesh.ArrayType.Normal].VariantType is Variant.Type.PackedVector3Array
                ? arrays[(int)Mesh.ArrayType.Normal].AsVector3Array() : Array.Empty<Vector3>();
            var offsets = new List<(Vector3[] Vertices, Vector3[] Normals, float Weight)>();
            // A surface with no vertices is passed through unmorphed.
            bool compatible = baseVertices.Length > 0;
            foreach ((ArrayMesh mesh, float weight) in targets)
            {
                Godot.Collections.Array target = Engine_MdlSurfaceArrays.Of(mesh, surface, "Blend");
                var vertices = target[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                // A target with another vertex count leaves this surface unmorphed.
                if (vertices.Length != baseVertices.Length) { compatible = false; break; }
                var normals = target[(int)Mesh.ArrayType.Normal].VariantType is Variant.Type.PackedVector3Array
                    ? target[(int)Mesh.ArrayType.Normal].AsVector3Array() : Array.Empty<Vector3>();
                offsets.Add((vertices, normals, weight));
            }
            if (compatible)
            {
                // Each target's offset is measured against the untouched neutral vertices, not the
                // running sum. Base x=1 with targets x=2 at weight 0.5 and x=0 at weight 0.25
                // gives 1 + 0.5 − 0.25 = 1.25.
                var vertices = (Vector3[])baseVertices.Clone();
                var normals = (Vector3[])baseNormals.Clone();
                // Normals are blended only if the neutral has them and every target has the same
                // number. Otherwise the neutral normals stay.
                bool normalsCompatible = normals.Length > 0;
                foreach ((Vector3[] target, Vector3[] targetNormals, float weight) in offsets)
                {
                    for (int i = 0; i < vertices.Length; i++)
                        vertices[i] += (target[i] - baseVertices[i]) * weight;
                    if (targetNormals.Length != baseNormals.Length) normalsCompatible = false;
                }
                if (normalsCompatible)
                {
                    foreach ((_, Vector3[] targetNormals, float weight) in offsets)
                        for (int i = 0; i < normals.Length; i++)
                            normals[i] += (targetNormals[i] - baseNormals[i]) * weight;
                    // A weighted sum of unit normals shrinks with spread.
                    for (int i = 0; i < normals.Length; i++)
                        normals[i] = normals[i].LengthSquared() > 1e-12f ? normals[i].Normalized() : baseNormals[i];
                    // Near-zero blends fall back to the neutral normal, so each normal written is
                    // unit length or the neutral's own.
                    arrays[(int)Mesh.ArrayType.Normal] = normals;
                }
                arrays[(int)Mesh.ArrayType.Vertex] = vertices;

                if (dominant >= 0)
                {
                    // Borrowing the dominant target's tangents keeps bump
                    // maps under the morph.
                    Variant borrowed = Engine_MdlSurfaceArrays.Of(targets[dominant].Mesh, surface, "Blend")
                        [(int)Mesh.ArrayType.Tangent];
                    // The tangents are swapped only when both are float arrays of equal length.
                    if (borrowed.VariantType is Variant.Type.PackedFloat32Array
                        && arrays[(int)Mesh.ArrayType.Tangent].VariantType is Variant.Type.PackedFloat32Array
                        && borrowed.AsFloat32Array().Length == arrays[(int)Mesh.ArrayType.Tangent].AsFloat32Array().Length)
                        arrays[(int)Mesh.ArrayType.Tangent] = borrowed;
                }
                morphed = true;
            }
            // Unmorphed surfaces are still added, so the result keeps the neutral's surface count
            // and order.
            uploadBytes += Engine_ArrayMeshes.EstimateSurfaceBytes(arrays);
            pendingSurfaces.Add((
                neutral.SurfaceGetPrimitiveType(surface),
                arrays,
                Engine_MdlMesh.SurfaceLods(neutral, surface),
                neutral.SurfaceGetName(surface),
                neutral.SurfaceGetMaterial(surface)));
        }
        if (!morphed) return neutral;
        Engine_ServerSyncs.RunGpuUpload(
            Math.Max(4096L, uploadBytes),
            () =>
        {
            for (int i = 0; i < pendingSurfaces.Count; i++)
            {
                (Mesh.PrimitiveType primitive, Godot.Collections.Array surface, Dictionary? lods, string name, Material? material) = pendingSurfaces[i];
                // LODs, name and material come from the neutral surface at the index AddDirect
                // returns.
                int index = Engine_MdlSurfaceArrays.AddDirect(
                    result, primitive, surface, lods, null);
                result.SurfaceSetName(index, name);
                result.SurfaceSetMaterial(index, material);
            }
        });
        // The neutral's meta is copied onto the result too.
        Engine_MdlSurfaceArrays.CopyMeta(neutral, result);
        return result;
    }
}
