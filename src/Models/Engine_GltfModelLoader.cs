using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Peldelix.Models;

/// <summary>
/// One triangulated mesh primitive with its vertex streams. Positions and
/// Normals are interleaved xyz triples; Tangents are xyzw with w = ±1 (the
/// bitangent handedness, as glTF states it); Uvs are interleaved uv pairs;
/// Indices are a triangle list remapped onto this primitive's own vertices.
/// The vertex streams are parallel arrays of VertexCount entries (normals,
/// UVs, tangents, joints and weights are omitted when the asset carries no
/// such stream).
/// </summary>
public sealed class GltfPrimitive
{
    public int Mesh;
    /// <summary>Index of this primitive in its mesh's primitives array, 0-based.</summary>
    public int Primitive;
    public string MeshName = string.Empty;
    /// <summary>
    /// -1 means no material. A non-negative value indexes GltfModel.MaterialNames, so check it
    /// before that lookup.
    /// </summary>
    public int Material = -1;
    public string MaterialName = string.Empty;
    public float[] Positions = Array.Empty<float>();
    public float[] Normals = Array.Empty<float>();
    /// <summary>xyzw, or empty. w is the tangent-bitangent handedness sign.</summary>
    public float[] Tangents = Array.Empty<float>();
    /// <summary>
    /// Two floats per vertex, so the length is 2 × VertexCount when present.
    /// </summary>
    public float[] Uvs = Array.Empty<float>();
    /// <summary>glTF JOINTS_0: up to four per-vertex joint indices, interleaved
    /// four per vertex; empty when the asset carries no such stream.</summary>
    public int[] Joints = Array.Empty<int>();
    /// <summary>glTF WEIGHTS_0: each joint's pull on the vertex, four per vertex
    /// parallel to <see cref="Joints"/>; empty when Joints is.</summary>
    public float[] Weights = Array.Empty<float>();
    /// <summary>Node names for the joint indices in <see cref="Joints"/>; empty
    /// unless the asset carries a rig.</summary>
    public string[] JointNames = Array.Empty<string>();
    /// <summary>
    /// Counts whole xyz triples only: 12 floats give 4 vertices, and a trailing partial triple is
    /// dropped.
    /// </summary>
    public int VertexCount => Positions.Length / 3;
    /// <summary>uint32 so one primitive can exceed the 65,535 vertices a uint16
    /// index reaches.</summary>
    public uint[] Indices = Array.Empty<uint>();
    /// <summary>
    /// 36 indices give 12 triangles.
    /// </summary>
    public int TriangleCount => Indices.Length / 3;
}

/// <summary>
/// Holds primitives from every mesh, and each primitive's Mesh and Primitive fields tell them
/// apart.
/// </summary>
public sealed class GltfModel
{
    public List<GltfPrimitive> Primitives = new();
    /// <summary>Material names by glTF material index, for matching textures to
    /// primitives.</summary>
    public string[] MaterialNames = Array.Empty<string>();
}
