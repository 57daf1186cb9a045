/*
 * Groups geometry pieces into surfaces by a string key built from the material fields, the tangent
 * and bone stream flags, the region and the cloth record. ByMaterial walks the list once, skipping
 * pieces with no vertices or triangles, and collects groups in first-seen order so the output
 * keeps the input's order. Groups of one are passed through, and larger groups go to Concatenate,
 * which lays their vertex arrays end to end and shifts each part's indices by the vertices placed
 * before it.
 */
namespace Peldelix.Models;

using System;
using System.Collections.Generic;

// Shared between the height-field merge and the body path: groups geometry pieces that draw as the
// same surface.
static class Engine_MdlMerge {
    // Every material field the shader reads.
    internal static string MaterialKey(MdlMaterial material) {
        // A null material still yields a fixed key, so pieces without a material group together
        // instead of failing.
        if (material == null) return "<none>";
        return string.Join('|',
            material.Diffuse, material.Normal, material.Specular,
            material.EnvironmentMap, material.SelfIllumination, material.ShaderType.ToString());
    }

    // Everything that makes pieces draw as one surface: material, vertex streams, region and cloth record.
    internal static string SurfaceKey(MdlGeometry geo) {
        // The cloth suffix is added only for a non-negative record; for example, a tangent,
        // unskinned piece in region 3 with cloth record 2 ends in "|t|-|3|cloth2".
        return MaterialKey(geo.Material) +
            (geo.HasTangents ? "|t" : "|-") + (geo.HasBones ? "|b" : "|-") + "|" + geo.Region +
            (geo.ClothRecord >= 0 ? "|cloth" + geo.ClothRecord : string.Empty);
    }

    // Drops empty pieces and merges pieces with the same surface key into one.
    internal static List<MdlGeometry> ByMaterial(List<MdlGeometry> geometry) {
        // With zero or one piece the list is returned as is, and an empty piece is not dropped.
        if (geometry.Count < 2) return geometry;

        var order = new List<string>();
        var parts = new Dictionary<string, List<MdlGeometry>>();
        foreach (var geo in geometry) {
            if (geo.VertexCount == 0 || geo.TriangleCount == 0) continue;
            string key = SurfaceKey(geo);
            if (!parts.TryGetValue(key, out var group)) {
                group = [];
                parts[key] = group;
                order.Add(key);
            }
            group.Add(geo);
        }
        // Equal counts mean no piece was empty and no key repeated, so the original list is
        // returned rather than a copy.
        if (order.Count == geometry.Count) return geometry;

        var merged = new List<MdlGeometry>(order.Count);
        foreach (var key in order) {
            var group = parts[key];
            merged.Add(group.Count == 1 ? group[0] : Concatenate(group));
        }
        return merged;
    }

    // Vertices are offset rather than shared.
    private static MdlGeometry Concatenate(List<MdlGeometry> parts) {
        int vertices = 0;
        int triangles = 0;
        foreach (var part in parts) {
            vertices += part.VertexCount;
            // This counts index entries, not triangles, and sizes the merged index array directly.
            triangles += part.Indices.Length;
        }
        var first = parts[0];
        var merged = new MdlGeometry {
            Name = first.Name,
            Region = first.Region,
            ClothRecord = first.ClothRecord,
            Material = first.Material,
            Positions = new float[vertices * 3],
            Normals = new float[vertices * 3],
            Uvs = new float[vertices * 2],
            Indices = new uint[triangles],
            SourceVertices = new int[vertices],
        };
        // The first part's stream flags hold for the whole group, because these flags are part of
        // the key that grouped them.
        if (first.HasTangents) merged.Tangents = new float[vertices * 4];
        if (first.HasBones) {
            merged.BoneIds = new int[vertices * 4];
            merged.BoneWeights = new float[vertices * 4];
        }

        int v = 0;
        int t = 0;
        foreach (var part in parts) {
            int count = part.VertexCount;
            Array.Copy(part.Positions, 0, merged.Positions, v * 3, count * 3);
            Array.Copy(part.Normals, 0, merged.Normals, v * 3, count * 3);
            Array.Copy(part.Uvs, 0, merged.Uvs, v * 2, count * 2);

            // A piece without a full source table contributes -1 for each of its vertices.
            if (part.SourceVertices.Length == count) Array.Copy(part.SourceVertices, 0, merged.SourceVertices, v, count);
            else Array.Fill(merged.SourceVertices, -1, v, count);
            if (merged.Tangents.Length > 0 && part.HasTangents) Array.Copy(part.Tangents, 0, merged.Tangents, v * 4, count * 4);
            if (merged.BoneIds.Length > 0 && part.HasBones) {
                Array.Copy(part.BoneIds, 0, merged.BoneIds, v * 4, count * 4);
                Array.Copy(part.BoneWeights, 0, merged.BoneWeights, v * 4, count * 4);
            }
            // Each index is offset by the vertices already copied; if the first part had 4
            // vertices, the second part's index 2 becomes 6.
            foreach (uint index in part.Indices) merged.Indices[t++] = (uint)(index + v);
            v += count;
        }
        return merged;
    }
}
