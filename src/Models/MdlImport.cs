using System.Collections.Generic;

namespace Peldelix.Models;

// One import surface: a single material and up to four bone influences per vertex.
// Positions, normals and tangents are in model space (Z-up), converted from glTF's Y-up
// when the surface is built.
public sealed class MdlImportedSurface
{
    public int MaterialIndex = -1;
    public string MaterialName = string.Empty;
    public float[] Positions = [];       // xyz, model space
    public float[] Uvs = [];             // uv
    public float[] Normals = [];         // xyz, model space
    public float[] Tangents = [];        // xyzw, w = handedness sign
    public ushort[] Indices = [];        // glTF winding
    public int[] Joints = [];            // 4 per vertex; empty when unskinned
    public float[] Weights = [];         // 4 per vertex
    public string[] JointNames = [];     // joint names, slot order

    /// <summary>
    /// Joints without joint names do not count as skinned.
    /// </summary>
    public bool IsSkinned => Joints.Length != 0 && JointNames.Length != 0;
    public int VertexCount => Positions.Length / 3;
    public int TriangleCount => Indices.Length / 3;
}

// The glTF to MDL bridge: each glTF primitive becomes one import surface. Vertex colours
// are not carried.
public static class Engine_MdlImport
{
    /// <summary>
    /// The first primitive that fails ends the import with its error; surfaces built before it stay
    /// in the list.
    /// </summary>
    public static bool TryFromGltf(byte[] gltf, out List<MdlImportedSurface> surfaces, out string error)
    {
        surfaces = new List<MdlImportedSurface>();
        if (!Engine_GltfReader.TryRead(gltf, out var model, out error)) return false;
        foreach (var primitive in model.Primitives)
        {
            if (!TryFromPrimitive(primitive, out var surface, out error)) return false;
            surfaces.Add(surface);
        }
        return true;
    }

    public static bool TryFromPrimitive(GltfPrimitive primitive, out MdlImportedSurface surface, out string error)
    {
        surface = new MdlImportedSurface { MaterialIndex = primitive.Material, MaterialName = primitive.MaterialName };
        error = string.Empty;
        int vertexCount = primitive.VertexCount;
        if (vertexCount == 0) { error = $"mesh {primitive.Mesh} primitive {primitive.Primitive} has no vertices"; return false; }
        // Rejecting more than 65,535 vertices, together with the index check below, makes every
        // cast to ushort lossless.
        if (vertexCount > ushort.MaxValue)
        {
            error = $"{vertexCount} vertices; a model's indices are 16-bit, so a surface cannot " +
                "exceed 65,535. Split it, or decimate it.";
            return false;
        }

        surface.Positions = ToModelSpace(primitive.Positions, 3);
        surface.Normals = ToModelSpace(primitive.Normals, 3);
        surface.Tangents = ToModelSpace(primitive.Tangents, 4);
        surface.Uvs = (float[])primitive.Uvs.Clone();
        surface.Indices = new ushort[primitive.Indices.Length];
        for (int i = 0; i < primitive.Indices.Length; i++)
        {
            if (primitive.Indices[i] >= (uint)vertexCount)
            {
                error = $"an index reaches vertex {primitive.Indices[i]}, past the {vertexCount} in this surface";
                return false;
            }
            surface.Indices[i] = (ushort)primitive.Indices[i];
        }
        if (surface.Indices.Length % 3 != 0)
        {
            error = $"{surface.Indices.Length} indices is not a whole number of triangles";
            return false;
        }

        // Skin data is kept only when joints and weights both hold exactly four entries per
        // vertex; otherwise the surface stays unskinned.
        if (primitive.Joints.Length == vertexCount * 4 && primitive.Weights.Length == vertexCount * 4)
        {
            surface.Joints = (int[])primitive.Joints.Clone();
            surface.Weights = (float[])primitive.Weights.Clone();
            surface.JointNames = (string[])primitive.JointNames.Clone();
        }
        return true;
    }

    /// <summary>
    /// (x, y, z) becomes (x, -z, y), so (1, 3, -2) maps back to (1, 2, 3), undoing the decode-side
    /// conversion. With stride 4 the w sign is left as it is, and an empty array gives an empty
    /// copy.
    /// </summary>
    public static float[] ToModelSpace(float[] values, int stride)
    {
        var result = (float[])values.Clone();
        for (int i = 0; i + 2 < result.Length; i += stride)
        {
            float y = result[i + 1], z = result[i + 2];
            result[i + 1] = -z;
            result[i + 2] = y;
        }
        return result;
    }
}
