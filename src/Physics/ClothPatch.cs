/*
 * Builds one Godot ArrayMesh with a triangle surface for each usable cloth piece, then streams
 * simulated vertex data into it. Capture seeds each surface from the bind pose, UVs and indices,
 * allocates a pair of byte buffers per surface, and ORs the captured pieces' hidden-surface bits
 * into DrivenMask. Each frame, Pack encodes one surface's positions, normals and tangents into its
 * buffers, and Upload copies every surface's buffers into the mesh's vertex regions, so Pack has
 * to run before Upload for a new frame to appear. Capturable applies the same rejection rules as
 * Capture to a single piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Core;
using Array = Godot.Collections.Array;

namespace Peldelix.Physics;

public sealed class ClothPatch
{
    /// <summary>
    /// Per-surface staging buffers sized at capture time: 12 bytes per vertex for positions and 8
    /// bytes per vertex for the encoded normal and tangent.
    /// </summary>
    private sealed class Surface
    {
        public int VertexCount { get; init; }
        public byte[] PositionBytes { get; init; } = System.Array.Empty<byte>();
        public byte[] NormalTangentBytes { get; init; } = System.Array.Empty<byte>();
    }

    private readonly List<Surface> _surfaces;
    private readonly ArrayMesh _mesh;

    public ArrayMesh Built => _mesh;

    public UInt128 DrivenMask { get; }

    public int SurfaceCount => _surfaces.Count;

    private ClothPatch(ArrayMesh mesh, List<Surface> surfaces, UInt128 mask)
    {
        _mesh      = mesh;
        _surfaces  = surfaces;
        DrivenMask = mask;
    }

    /// <summary>
    /// Rejects a piece with no vertices, fewer than three indices, or any index in its whole
    /// triangles that reaches the vertex count. A trailing partial triangle is not checked, so
    /// indices [0,1,2,5] on three vertices still pass.
    /// </summary>
    public static bool Capturable(ClothPiece piece)
    {
        ClothAsset asset = piece.Asset;
        int verts = asset.VertexCount;
        if (verts == 0 || asset.Indices.Length < 3)
        {
            return false;
        }

        int whole = asset.Indices.Length - (asset.Indices.Length % 3);
        for (int i = 0; i < whole; i++)
        {
            if (asset.Indices[i] >= verts)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns null when no piece survives. A skipped piece adds no surface, so surface numbers,
    /// and Pack's piece argument, count only captured pieces: if pieces A, B, C are given and B is
    /// rejected, A is surface 0 and C is surface 1.
    /// </summary>
    public static ClothPatch? Capture(IReadOnlyList<ClothPiece> pieces)
    {
        var surfaces = new List<Surface>();
        var mesh = new ArrayMesh();
        UInt128 driven = UInt128.Zero;

        foreach (ClothPiece piece in pieces)
        {
            var asset = piece.Asset;
            int verts = asset.VertexCount;
            if (verts == 0 || asset.Indices.Length < 3)
            {
                continue;
            }

            // Seed positions from the bind pose and normals/tangents with fixed
            // defaults until the first packed frame is uploaded.
            var position = new Vector3[verts];
            var normal   = new Vector3[verts];
            var tangent  = new float[verts * 4];
            for (int v = 0; v < verts; v++)
            {
                var p    = asset.BindPos[v];
                position[v]    = new Vector3(p.X, p.Y, p.Z);
                normal[v]      = Vector3.Up;
                // Tangent stride is vec4 everywhere: Godot reads 4 floats per vertex.
                tangent[v * 4]     = 1.0f;
                tangent[v * 4 + 3] = 1.0f;
            }

            var uv = new Vector2[verts];
            // UVs are read as interleaved (u, v) pairs, and vertices beyond the UV data keep (0,
            // 0).
            for (int v = 0; v < verts && v * 2 + 1 < asset.Uvs.Length; v++)
            {
                uv[v] = new Vector2(asset.Uvs[v * 2], asset.Uvs[v * 2 + 1]);
            }

            // Rounds down to whole triangles, so 8 indices become 6.
            int index = asset.Indices.Length - (asset.Indices.Length % 3);
            var indices = new int[index];
            bool wellFormed = true;
            for (int i = 0; i < index; i++)
            {
                int value = asset.Indices[i];
                if (value >= verts)
                {
                    wellFormed = false;
                    break;
                }
                indices[i] = value;
            }
            if (!wellFormed)
            {
                continue;
            }

            var arrays = new Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex]  = position;
            arrays[(int)Mesh.ArrayType.Normal]  = normal;
            arrays[(int)Mesh.ArrayType.Tangent] = tangent;
            arrays[(int)Mesh.ArrayType.TexUV]   = uv;
            arrays[(int)Mesh.ArrayType.Index]   = indices;
            Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays, null, null, 0);

            // The surface just added is the mesh's last one. It matches the Surface entry appended
            // below because the mesh starts empty and both lists grow together.
            int materialSurface = mesh.GetSurfaceCount() - 1;
            if (piece.Material != null)
            {
                mesh.SurfaceSetMaterial(materialSurface, piece.Material);
            }

            surfaces.Add(new Surface
            {
                VertexCount        = verts,
                PositionBytes      = new byte[verts * 12],
                NormalTangentBytes = new byte[verts * 8],
            });

            // Only pieces that reached this point contribute their hidden-surface bits.
            driven |= piece.HiddenSurfaces;
        }

        return surfaces.Count == 0
            ? null
            : new ClothPatch(mesh, surfaces, driven);
    }

    // --- Vertex packing -------------------------------------------------------
    //
    // Two byte regions per surface: positions as three 32-bit floats
    // (12 bytes/vertex), then the normal and the tangent as octahedral-encoded
    // pairs of 16-bit values (8 bytes/vertex).

    public void Pack(int piece, PhysVec4[] positions, PhysVec4[] normals, PhysVec4[] tangents)
    {
        // An out-of-range surface number is ignored without error.
        if (piece < 0 || piece >= _surfaces.Count)
        {
            return;
        }

        Surface surface = _surfaces[piece];
        // Vertices past the shorter of the two lengths keep whatever bytes they held from the
        // previous Pack.
        int vertexCount = Math.Min(surface.VertexCount, positions.Length);
        var positionView  = surface.PositionBytes.AsSpan();
        var normalView    = surface.NormalTangentBytes.AsSpan();

        for (int v = 0; v < vertexCount; v++)
        {
            var p  = positions[v];
            // BitConverter writes in the machine's byte order.
            BitConverter.TryWriteBytes(positionView.Slice(v * 12    , 4), p.X);
            BitConverter.TryWriteBytes(positionView.Slice(v * 12 + 4, 4), p.Y);
            BitConverter.TryWriteBytes(positionView.Slice(v * 12 + 8, 4), p.Z);

            // Normal: two 16-bit values at v*8; a missing or zero normal points up.
            var n = v < normals.Length ? normals[v] : PhysVec4.Zero;
            // Besides giving a usable default, this keeps OctahedronEncode from dividing by a zero
            // component sum.
            if (n.X == 0 && n.Y == 0 && n.Z == 0)
            {
                n = new PhysVec4(0, 1, 0, 0);
            }
            OctahedronEncode(in n, out float nx, out float ny);
            BitConverter.TryWriteBytes(normalView.Slice(v * 8, 2), ToU16(nx));
            BitConverter.TryWriteBytes(normalView.Slice(v * 8 + 2, 2), ToU16(ny));

            // Tangent: two 16-bit values at v*8 + 4, with the sign taken from W.
            PhysVec4 t = v < tangents.Length ? tangents[v] : new PhysVec4(1, 0, 0, 1);
            // A vertex past the tangent array gets (1,0,0,1): the +X direction with a positive
            // sign.
            OctahedronTangentEncode(in t, t.W, out float tx, out float ty);
            ushort tyBits     = ToU16(ty);

            ushort txBits     = ToU16(tx);
            // The specific pair (0, 65535) is stored as (65535, 65535); every other pair is stored
            // unchanged.
            if (txBits == 0 && tyBits == 65535)
            {
                txBits = 65535;
            }

            BitConverter.TryWriteBytes(normalView.Slice(v * 8 + 4, 2), txBits);
            BitConverter.TryWriteBytes(normalView.Slice(v * 8 + 6, 2), tyBits);
        }
    }

    /// <summary>
    /// Submits every piece's packed buffers to the mesh.
    /// </summary>
    public void Upload()
    {
        // Surface i is written to mesh surface i. The normal/tangent region starts immediately
        // after the positions, at byte VertexCount * 12.
        for (int i = 0; i < _surfaces.Count; i++)
        {
            Surface surface = _surfaces[i];

            _mesh.SurfaceUpdateVertexRegion(i, 0, surface.PositionBytes);
            _mesh.SurfaceUpdateVertexRegion(i, surface.PositionBytes.Length, surface.NormalTangentBytes);
        }
    }

    /// <summary>
    /// Scales [0,1] to 0..65535, clamps, and truncates: 0.5 gives 32767, and 1.2 gives 65535.
    /// </summary>
    private static ushort ToU16(float unit) => (ushort)Math.Clamp(unit * 65535.0f, 0.0f, 65535.0f);

    // Octahedral encoding of a direction into two values in [0, 1].
    private static void OctahedronEncode(in PhysVec4 v, out float x, out float y)
    {
        // Dividing by the component-abs sum puts the point on the octahedron |x|+|y|+|z| = 1. The
        // upper half keeps (px, py), the lower half folds outward, and both are remapped from
        // [-1,1] to [0,1]. For example, (0,1,0) gives (0.5, 1), and (0,0,-1) folds to (1,1) and
        // then maps to (1,1).
        float sum = MathF.Abs(v.X) + MathF.Abs(v.Y) + MathF.Abs(v.Z);
        float px  = v.X / sum;
        float py  = v.Y / sum;

        if (v.Z / sum >= 0.0f)
        {
            x = px;
            y = py;
        }
        else
        {
            x = (1.0f - MathF.Abs(py)) * (px >= 0.0f ? 1.0f : -1.0f);
            y = (1.0f - MathF.Abs(px)) * (py >= 0.0f ? 1.0f : -1.0f);
        }

        x = x * 0.5f + 0.5f;
        y = y * 0.5f + 0.5f;
    }

    // As OctahedronEncode, with y folded into one half of the range by the sign.
    private static void OctahedronTangentEncode(in PhysVec4 t, float sign, out float x, out float y)
    {
        OctahedronEncode(in t, out x, out y);
        // y is raised to a small floor, squeezed into [0.5, 1], and mirrored into [0, 0.5] when
        // the sign is negative. For example, y = 0.6 becomes 0.8, or 0.2 when negative, so the
        // half that y lands in carries the tangent sign.
        y = MathF.Max(y, 3.051851e-05f);
        y = y * 0.5f + 0.5f;
        y = sign >= 0.0f ? y : 1.0f - y;
    }
}
