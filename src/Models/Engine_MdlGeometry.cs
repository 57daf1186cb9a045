/*
 * Turns a model's mesh buffers into MdlGeometry surfaces, and separately tests finished positions
 * and indices for faces modelled on both sides. TryBuild walks the buffers in order and keeps a
 * running LOD0 vertex base so that each surface records which source vertices it came from. For
 * each buffer it takes one of three vertex paths, filters bone weights, turns the axes to Y-up,
 * byte-swaps the index stream, and then either splits the buffer per submesh or emits one surface.
 * On the lazy path a surface carries its buffer in VerticesIn instead of vertex arrays. Callers
 * decode those vertices later with TryRentRigidVertices and must hand the arrays back through
 * ReturnRigidVertices. All other pooled scratch is rented and returned within a single TryBuild
 * call.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Peldelix.Models;

// Decodes a model's mesh buffers into per-surface geometry. Vertices hold big-endian half
// positions and UVs; engine vertices also carry a packed normal (11/11/10 bits) and a packed
// tangent frame (x|y<<10|z<<20|sign<<31), both normalized on decode. Indices are 16-bit
// big-endian, read as literal triangle lists or as strips with a 0xFFFF restart marker.
// Positions, normals and tangents are converted from Z-up to Y-up at decode.
public static class Engine_MdlGeometry
{
    /// <summary>
    /// Byte size of a skinned engine vertex and of a vertex on the default path.
    /// </summary>
    private const int VertexStride = 28;
    /// <summary>
    /// Byte offset of the UV pair inside a 28-byte vertex.
    /// </summary>
    private const int UvOffset = 20;
    /// <summary>
    /// Byte size of a rigid engine vertex, also used to bounds-check lazy buffers.
    /// </summary>
    private const int RigidStride = 20;

    // True when at least half of the valid triangles have a reversed-winding twin over the
    // same welded positions, i.e. the mesh models both sides of its faces explicitly.
    public static bool DetectExplicitBothSides(ReadOnlySpan<float> positions, ReadOnlySpan<uint> indices)
    {
        // Integer division drops an incomplete trailing triple in both spans.
        int triangleCount = indices.Length / 3;
        int vertexCount = positions.Length / 3;
        if (triangleCount < 2 || vertexCount < 3) return false;

        // The rented array can be longer than vertexCount; only its first vertexCount entries are
        // written and read.
        int[] canonical = ArrayPool<int>.Shared.Rent(vertexCount);
        try
        {
            // Vertices are often duplicated for UV, normal or tangent breaks, so positions
            // are welded on a 0.5 mm grid.
            var spatial = new Dictionary<(int, int, int), int>(vertexCount);
            int spatialCount = 0;
            for (int i = 0; i < vertexCount; i++)
            {
                float x = positions[i * 3], y = positions[i * 3 + 1], z = positions[i * 3 + 2];
                // A non-finite position gets id -1, which later excludes every triangle that uses
                // it.
                if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) { canonical[i] = -1; continue; }
                // Each axis is scaled by 2048 and rounded, so a coordinate of 0.1234 becomes
                // 252.72 and then 253, and any two positions that round to the same cell share one
                // key.
                var key = ((int)MathF.Round(x * 2048f), (int)MathF.Round(y * 2048f), (int)MathF.Round(z * 2048f));
                // Ids are dense, 0 to spatialCount-1, and are given in first-seen order.
                if (!spatial.TryGetValue(key, out int id)) { id = spatialCount++; spatial[key] = id; }
                canonical[i] = id;
            }
            // Fewer than three distinct welded positions cannot form a non-degenerate triangle.
            if (spatialCount < 3) return false;

            var directed = new Dictionary<(int, int, int), int>(triangleCount);
            int valid = 0, reversedMatches = 0;
            for (int t = 0; t < triangleCount; t++)
            {
                uint ra = indices[t * 3], rb = indices[t * 3 + 1], rc = indices[t * 3 + 2];
                // A triangle with an out-of-range raw index is skipped and does not count as
                // valid.
                if (ra >= (uint)vertexCount || rb >= (uint)vertexCount || rc >= (uint)vertexCount) continue;
                int a = canonical[(int)ra], b = canonical[(int)rb], c = canonical[(int)rc];
                // Triangles that collapse after welding, or that touch a non-finite vertex, are
                // skipped.
                if (a < 0 || b < 0 || c < 0 || a == b || b == c || c == a) continue;
                valid++;

                (int, int, int) forward, reverse;
                // The triangle is rotated so its smallest id comes first, which keeps its winding.
                // The reversed key is the same rotation with the last two swapped. For example,
                // (5,2,9) gives forward (2,9,5) and reverse (2,5,9), and a later triangle (2,5,9)
                // has exactly that forward key.
                if (a < b && a < c) { forward = (a, b, c); reverse = (a, c, b); }
                else if (b < a && b < c) { forward = (b, c, a); reverse = (b, a, c); }
                else { forward = (c, a, b); reverse = (c, b, a); }
                // The dictionary counts unmatched faces per directed key. A twin uses up one
                // count, so each face pairs at most once and duplicate faces each need their own
                // twin.
                if (directed.TryGetValue(reverse, out int available) && available > 0)
                {
                    directed[reverse] = available - 1;
                    ++reversedMatches;
                }
                else
                {
                    directed.TryGetValue(forward, out int used);
                    directed[forward] = used + 1;
                }
            }
            // Each match pairs two valid triangles. With 10 valid triangles the test needs at
            // least 5 matches.
            return valid >= 2 && reversedMatches * 2 >= valid;
        }
        finally { ArrayPool<int>.Shared.Return(canonical); }
    }

    // clothRecords names the buffer indices that a cloth block refers to; their surfaces
    // carry that index as ClothRecord.
    public static bool TryBuild(byte[] data, MdlInfo info, out List<MdlGeometry> geometry)
    {
        // A set, so repeated record indices from several cloth blocks collapse to one.
        var clothRecords = new HashSet<int>();
        foreach (var cloth in info.ClothBlocks) clothRecords.Add((int)cloth.RecordIndex);
        // The body bytes are used when the info carries them; otherwise the whole input array is
        // read.
        return TryBuild(info.Body ?? data, info.MeshBuffers, info.Meshes, info.HideRegions,
            info.Bones.Count, out geometry, clothRecords);
    }

    internal static bool TryBuild(byte[] data, IReadOnlyList<MdlMeshBuffer> buffers,
        IReadOnlyList<MdlMesh> meshes, IReadOnlyList<string> hideRegions, int boneCount,
        out List<MdlGeometry> geometry, IReadOnlySet<int>? clothRecords = null)
    {
        // Always non-null, even when the result is false.
        geometry = new List<MdlGeometry>();
        // Starts at -1 and is incremented first, so it equals the buffer's position even for
        // buffers skipped with continue.
        int buffer = -1;
        int lod0Base = 0;                                  // LOD0 vertex base of the next buffer
        foreach (var mb in buffers)
        {
            ++buffer;
            int clothRecord = clothRecords != null && clothRecords.Contains(buffer) ? buffer : -1;
            // Shared buffers point back at their SharedVertexBase. The others take the running
            // base, which advances by every buffer's VertexCount, skipped ones included. Counts
            // 100 and 50 give bases 0 and 100, and the next buffer gets 150.
            int bufferBase = mb.SharesLod0Vertices ? mb.SharedVertexBase : lod0Base;
            lod0Base += (int)mb.VertexCount;
            // FaceCount counts 16-bit index elements here. It is widened to ulong before doubling
            // so the bounds check cannot overflow.
            if (mb.VertexCount == 0 || mb.FaceCount == 0
                || mb.FaceOffset + (long)(mb.FaceCount * 2ul) > data.Length) continue;

            var vertexCount = (int)mb.VertexCount;
            bool lazyVertex = TakesVerticesLazily(mb);
            // Split buffers decode into pooled arrays, because AddSubMeshSurfaces copies each
            // submesh's vertices out and the full arrays can then go back to the pool.
            bool splitSubmeshes = !lazyVertex && mb.SubMeshes.Count > 1
                && !mb.IsFoliagePath && (mb.IsEngineRigid || mb.IsEngineSkinned || mb.IsEngineTree);

            // uvs shares the same empty array; on the lazy path both stay empty.
            float[] positions = Array.Empty<float>();
            float[] uvs = positions;
            float[]? authoredNormals = null;
            float[]? tangents = null;
            int[]? boneIds = null;
            float[]? boneWeights = null;
            if (lazyVertex)
            {
                // The lazy path only checks that the rigid vertex bytes fit; nothing is decoded
                // here.
                if (mb.VertexOffset + (long)mb.VertexCount * RigidStride > data.Length) continue;
            }
            else if (splitSubmeshes)
            {
                // Rented arrays can be longer than needed, so later steps go by vertexCount rather
                // than by array length.
                if (!TryDecodeEngineVertices(data, mb, rent: true, out positions, out uvs, out authoredNormals, out tangents, out boneIds, out boneWeights)) continue;
            }
            else if (!TryDecodeVertices(data, mb, out positions, out uvs, out authoredNormals, out tangents, out boneIds, out boneWeights)) continue;

            // Only the skinned engine decode produces bone arrays.
            if (boneIds != null && boneWeights != null)
                FilterBoneWeights(boneIds, boneWeights, boneCount, vertexCount);

            // Z-up to Y-up at the decode point: positions, normals and tangent directions
            // are converted together. Lazy rigid vertices are converted later, only for a
            // surface that actually imports.
            if (!lazyVertex)
                ConvertToYUp(positions, authoredNormals, tangents, vertexCount);

            int stripCount = (int)mb.FaceCount;
            // Pool-rented once per buffer and byte-swapped in one pass.
            ushort[] strip = ArrayPool<ushort>.Shared.Rent(stripCount);
            var sw = strip.AsSpan(0, stripCount);
            // MemoryMarshal.Cast views the raw bytes as 16-bit elements, and ReverseEndianness
            // writes byte-swapped copies into the pooled buffer, leaving data untouched.
            BinaryPrimitives.ReverseEndianness(
                MemoryMarshal.Cast<byte, ushort>(data.AsSpan(mb.FaceOffset, stripCount * 2)), sw);

            // The strip span is only read inside AddSubMeshSurfaces, so it can go back to the pool
            // as soon as that call returns.
            if (mb.SubMeshes.Count > 1)
            {
                AddSubMeshSurfaces(geometry, meshes, hideRegions, mb, positions, uvs,
                    authoredNormals, tangents, boneIds, boneWeights, sw, bufferBase, clothRecord, lazyVertex);
                ArrayPool<ushort>.Shared.Return(strip);
                // Only the split path rented its vertex arrays. The engine decode always assigns
                // non-null normals and tangents there, which is why the null-forgiving returns
                // hold.
                if (splitSubmeshes)
                {
                    ArrayPool<float>.Shared.Return(positions);
                    ArrayPool<float>.Shared.Return(uvs);
                    ArrayPool<float>.Shared.Return(authoredNormals!);
                    ArrayPool<float>.Shared.Return(tangents!);
                    if (boneIds != null)
                    {
                        ArrayPool<int>.Shared.Return(boneIds);
                        ArrayPool<float>.Shared.Return(boneWeights!);
                    }
                }
                continue;
            }

            // A single submesh of primitive type 0 is a literal triangle list. A buffer
            // without submeshes is read as a list when no index is the 0xFFFF restart
            // marker, and walked as a strip otherwise.
            bool stripOnly = mb.SubMeshes.Count == 1 && mb.SubMeshes[0].PrimitiveType == 0;
            // For example, one submesh with PrimitiveType 2 is walked as a strip, while a buffer
            // with no submeshes and no 0xFFFF element is read as a list.
            bool fromTriangleList = mb.SubMeshes.Count == 1 ? stripOnly
                : sw.IndexOf((ushort)0xFFFF) < 0;

            // Sized for the strip walk's worst case; the rest of the pipeline sees the
            // result through an exact-length view.
            uint[] idxBuf = ArrayPool<uint>.Shared.Rent(stripCount * 3);
            // On the strip path idxLen is whatever the strip walk wrote; on the list path it is
            // set below.
            int idxLen = 0;
            if (!fromTriangleList)
                idxLen = MdlReader.BuildTrianglesFromStrip(sw, idxBuf);
            else
            {
                // A trailing incomplete triangle is dropped, so 10 elements give 9 indices.
                idxLen = sw.Length / 3 * 3;
                for (int ix = 0; ix < idxLen; ix++)
                    idxBuf[ix] = sw[ix];
            }

            ArrayPool<ushort>.Shared.Return(strip);

            uint maxIdx = 0;
            for (int ix = 0; ix < idxLen; ix++)
                if (idxBuf[ix] > maxIdx) maxIdx = idxBuf[ix];

            // Rejects the buffer when fewer than three indices remain or any index reaches past
            // VertexCount, returning the pooled buffer before skipping.
            if (idxLen < 3 || maxIdx >= mb.VertexCount) { ArrayPool<uint>.Shared.Return(idxBuf); continue; }
            var idxSpan = idxBuf.AsSpan(0, idxLen);
            // Copied to an exact-length array because idxBuf goes back to the pool below.
            var indices = idxSpan.ToArray();

            // Lazy surfaces get empty normals and no name. Other surfaces without authored normals
            // get smooth normals computed from their indices. SourceVertices runs from bufferBase
            // for vertexCount entries.
            geometry.Add(new MdlGeometry
            {
                Positions = positions,
                Uvs = uvs,
                Indices = indices,
                Normals = lazyVertex ? authoredNormals ?? Array.Empty<float>()
                    : authoredNormals ?? MdlReader.ComputeSmoothNormals(vertexCount, idxSpan, positions),
                AuthoredNormals = authoredNormals != null,
                Tangents = tangents ?? Array.Empty<float>(),
                BoneIds = boneIds ?? Array.Empty<int>(),
                BoneWeights = boneWeights ?? Array.Empty<float>(),
                Name = lazyVertex ? string.Empty : ResolveName(meshes, mb.MeshIndex, -1),
                // A single-surface buffer takes its mesh's first material.
                Material = ResolveMaterial(meshes, mb.MeshIndex, 0),
                SourceVertices = Identity(bufferBase, vertexCount),
                SharesLod0Vertices = mb.SharesLod0Vertices,
                VerticesIn = lazyVertex ? mb : null,
                ClothRecord = clothRecord
            });
            ArrayPool<uint>.Shared.Return(idxBuf);
        }

        // False when no buffer produced a surface.
        return geometry.Count > 0;
    }

    /// <summary>
    /// Lazy decoding applies only to rigid engine buffers that share LOD0 vertices and are not on
    /// the foliage path.
    /// </summary>
    private static bool TakesVerticesLazily(MdlMeshBuffer mb)
        => mb.SharesLod0Vertices && mb.IsEngineRigid && !mb.IsFoliagePath;

    /// <summary>
    /// The caller owns the arrays it receives, must pass them to ReturnRigidVertices, and must read
    /// only VertexCount entries because pooled arrays can be longer. The arrays are rented only
    /// when the result is true.
    /// </summary>
    internal static bool TryRentRigidVertices(byte[] data, MdlMeshBuffer mb,
        out float[] positions, out float[] uvs, out float[] normals, out float[] tangents)
    {
        // Bone outputs are discarded.
        if (!TryDecodeEngineVertices(data, mb, rent: true, out positions, out uvs, out normals, out tangents, out _, out _))
            return false;
        ConvertToYUp(positions, normals, tangents, (int)mb.VertexCount);
        return true;
    }

    // Hands the arrays rented by TryRentRigidVertices back to the shared pool.
    internal static void ReturnRigidVertices(float[] positions, float[] uvs,
        float[] normals, float[] tangents)
    {
        ArrayPool<float>.Shared.Return(positions);
        ArrayPool<float>.Shared.Return(uvs);
        ArrayPool<float>.Shared.Return(normals);
        ArrayPool<float>.Shared.Return(tangents);
    }

    /// <summary>
    /// Each array is sliced to vertexCount so the unused tail of a pooled array is not touched.
    /// </summary>
    private static void ConvertToYUp(float[]? positions, float[]? normals, float[]? tangents, int vertexCount)
    {
        ConvertZUpToYUp(positions.AsSpan(0, vertexCount * 3));
        if (normals != null) ConvertZUpToYUp(normals.AsSpan(0, vertexCount * 3));
        if (tangents != null) ConvertTangentsZUpToYUp(tangents.AsSpan(0, vertexCount * 4));
    }

    /// <summary>
    /// Maps (x,y,z) to (x,z,-y); for example (1,2,3) becomes (1,3,-2).
    /// </summary>
    private static void ConvertZUpToYUp(Span<float> values)
    {
        for (int i = 0; i + 2 < values.Length; i += 3)
        {
            var y = values[i + 1];
            values[i + 1] = values[i + 2];
            values[i + 2] = -y;
        }
    }

    /// <summary>
    /// Same turn applied to the xyz part of each xyzw tangent; the w handedness sign is left as it
    /// is.
    /// </summary>
    private static void ConvertTangentsZUpToYUp(Span<float> tangents)
    {
        for (int i = 0; i + 3 < tangents.Length; i += 4)
        {
            var y = tangents[i + 1];
            tangents[i + 1] = tangents[i + 2];
            tangents[i + 2] = -y;
        }
    }

    /// <summary>
    /// Compacts each vertex's four slots so the kept influences come first, zeroes the rest, and
    /// rescales the kept weights to sum to one. For example, ids (3,255,7,2) with weights
    /// (0.5,0.2,0.3,0) and boneCount 10 keep 3 and 7, and 0.5 and 0.3 over a total of 0.8 become
    /// 0.625 and 0.375. A boneCount of 0 turns off the skeleton-range check.
    /// </summary>
    private static void FilterBoneWeights(int[] boneIds, float[] boneWeights, int boneCount, int vertexCount)
    {
        for (int v = 0; v < vertexCount; v++)
        {
            int o = v * 4;
            int keep = 0;
            float total = 0;
            for (int k = 0; k < 4; k++)
            {
                int bone = boneIds[o + k];
                float weight = boneWeights[o + k];
                // 255 marks an unused slot; bones past the skeleton and non-positive
                // weights are dropped as well.
                if (bone >= 255 || boneCount > 0 && bone >= boneCount || weight <= 0) continue;
                boneIds[o + keep] = bone;
                boneWeights[o + keep] = weight;
                total += weight;
                keep++;
            }
            for (int k = keep; k < 4; k++) { boneIds[o + k] = 0; boneWeights[o + k] = 0; }
            // The 1e-6 floor keeps the division away from a near-zero total.
            if (keep > 0 && total > 1e-6f) { for (int k = 0; k < keep; k++) boneWeights[o + k] /= total; }
            else
            {
                // No surviving weight moves the vertex to root bone 0.
                boneIds[o] = 0; boneWeights[o] = 1f;
            }
        }
    }

    /// <summary>
    /// Three-output form that discards tangents and bone data.
    /// </summary>
    private static bool TryDecodeVertices(byte[] data, MdlMeshBuffer mb,
        out float[] positions, out float[] uvs, out float[]? normals)
        => TryDecodeVertices(data, mb, out positions, out uvs, out normals,
            out _, out _, out _);

    private static bool TryDecodeVertices(byte[] data, MdlMeshBuffer mb,
        out float[] positions, out float[] uvs, out float[]? normals,
        out float[]? tangents, out int[]? boneIds, out float[]? boneWeights)
    {
        // Every callee overwrites these wholesale; defaults keep the definite-assignment
        // contract without arrays that are dead the instant they are created.
        positions = Array.Empty<float>();
        uvs = Array.Empty<float>();
        normals = null;
        tangents = null;
        boneIds = null;
        boneWeights = null;
        // Foliage decoding is delegated; tangents and bone data stay null on that path.
        if (mb.IsFoliagePath) return Engine_MdlFoliage.TryDecodeVertices(data, mb, out positions, out uvs, out normals);
        if (mb.IsEngineRigid || mb.IsEngineSkinned || mb.IsEngineTree)
            return TryDecodeEngineVertices(data, mb, false, out positions, out uvs, out normals, out tangents, out boneIds, out boneWeights);
        // The alt path uses a 20-byte stride with UVs at 12, and the default path uses 28 with UVs
        // at 20. Only positions and UVs are read, so normals stay null and TryBuild computes
        // smooth normals.
        int stride = mb.IsAltPath ? 20 : VertexStride;
        int uvAt = mb.IsAltPath ? 12 : UvOffset;
        if (mb.VertexOffset + (long)mb.VertexCount * stride > data.Length) return false;

        positions = new float[(int)mb.VertexCount * 3];
        uvs = new float[(int)mb.VertexCount * 2];
        for (uint v = 0; v < mb.VertexCount; v++)
        {
            // Long multiplication keeps the byte offset from overflowing before the cast.
            int basep = mb.VertexOffset + (int)((long)v * stride);
            // Each half is assembled high byte first, which is big-endian order.
            positions[(int)v * 3 + 0] = MdlReader.HalfToFloat((ushort)(data[basep + 0] << 8 | data[basep + 1]));
            positions[(int)v * 3 + 1] = MdlReader.HalfToFloat((ushort)(data[basep + 2] << 8 | data[basep + 3]));
            positions[(int)v * 3 + 2] = MdlReader.HalfToFloat((ushort)(data[basep + 4] << 8 | data[basep + 5]));

            int uva = basep + uvAt;
            uvs[(int)v * 2 + 0] = MdlReader.HalfToFloat((ushort)(data[uva + 0] << 8 | data[uva + 1]));
            uvs[(int)v * 2 + 1] = MdlReader.HalfToFloat((ushort)(data[uva + 2] << 8 | data[uva + 3]));
        }
        return true;
    }

    private static bool TryDecodeEngineVertices(byte[] data, MdlMeshBuffer mb, bool rent,
        out float[] positions, out float[] uvs, out float[] normals,
        out float[] tangents, out int[]? boneIds, out float[]? boneWeights)
    {
        bool skinned = mb.IsEngineSkinned;
        bool tree = mb.IsEngineTree;
        // Skinned vertices are 28 bytes, tree vertices 36 and rigid vertices 20. UVs sit at 20 in
        // skinned vertices and at 12 in the others, and tangents sit at 24 and 16. Positions fill
        // bytes 0 to 5 and the packed normal starts at 8.
        int positionStride = skinned ? VertexStride : tree ? 36 : RigidStride;
        int uvAt = skinned ? UvOffset : 12;
        int tangentAt = skinned ? 24 : 16;
        positions = Array.Empty<float>();
        uvs = Array.Empty<float>();
        normals = Array.Empty<float>();
        tangents = Array.Empty<float>();
        boneIds = null;
        boneWeights = null;
        // The bounds check runs before any array is allocated or rented.
        if (mb.VertexOffset + (long)mb.VertexCount * positionStride > data.Length) return false;
        uint count = mb.VertexCount;
        // With rent set, arrays come from the shared pool and can be longer than count times the
        // component size.
        positions = rent ? ArrayPool<float>.Shared.Rent((int)count * 3) : new float[(int)count * 3];
        uvs = rent ? ArrayPool<float>.Shared.Rent((int)count * 2) : new float[(int)count * 2];
        normals = rent ? ArrayPool<float>.Shared.Rent((int)count * 3) : new float[(int)count * 3];
        tangents = rent ? ArrayPool<float>.Shared.Rent((int)count * 4) : new float[(int)count * 4];
        if (skinned)
        {
            boneIds = rent ? ArrayPool<int>.Shared.Rent((int)count * 4) : new int[(int)count * 4];
            boneWeights = rent ? ArrayPool<float>.Shared.Rent((int)count * 4) : new float[(int)count * 4];
        }
        // Lookup tables that turn the raw 11-bit and 10-bit fields into floats.
        var snorm11 = MdlReader.Snorm11;
        var snorm10 = MdlReader.Snorm10;
        for (uint v = 0; v < count; v++)
        {
            int basep = mb.VertexOffset + (int)((long)v * positionStride);
            positions[(int)v*3+0]=MdlReader.HalfToFloat((ushort)(data[basep+0]<<8|data[basep+1]));
            positions[(int)v*3+1]=MdlReader.HalfToFloat((ushort)(data[basep+2]<<8|data[basep+3]));
            positions[(int)v*3+2]=MdlReader.HalfToFloat((ushort)(data[basep+4]<<8|data[basep+5]));
            uint p=MdlReader.ReadU32BE(data,basep+8);
            // x comes from bits 0 to 10, y from bits 11 to 21, and z from bits 22 to 31.
            float nx=snorm11[(int)p&2047],ny=snorm11[(int)p>>>11&2047],nz=snorm10[(int)p>>>22],nl=MathF.Sqrt(nx*nx+ny*ny+nz*nz);
            // Normalised unless the length is near zero, in which case the vector is kept as read.
            if (nl>1e-6f){nx/=nl;ny/=nl;nz/=nl;}
            normals[(int)v*3+0]=nx;normals[(int)v*3+1]=ny;normals[(int)v*3+2]=nz;
            if (skinned)
            {
                // Skinned vertices keep four bone ids as raw bytes at 12 to 15 and four weight
                // bytes at 16 to 19. A weight is byte/255, so 255 gives 1.0 and 128 gives about
                // 0.502.
                boneIds![(int)v*4+0]=data[basep+12];
                boneIds[(int)v*4+1]=data[basep+13];
                boneIds[(int)v*4+2]=data[basep+14];
                boneIds[(int)v*4+3]=data[basep+15];
                boneWeights![(int)v*4+0]=data[basep+16]/255f;
                boneWeights[(int)v*4+1]=data[basep+17]/255f;
                boneWeights[(int)v*4+2]=data[basep+18]/255f;
                boneWeights[(int)v*4+3]=data[basep+19]/255f;
            }
            int uva=basep+uvAt;
            uvs[(int)v*2+0]=MdlReader.HalfToFloat((ushort)(data[uva+0]<<8|data[uva+1]));
            uvs[(int)v*2+1]=MdlReader.HalfToFloat((ushort)(data[uva+2]<<8|data[uva+3]));
            uint t=MdlReader.ReadU32BE(data,basep+tangentAt);
            // Tangent components sit in bits 0, 10 and 20, each 10 bits wide; bit 31 gives the w
            // sign.
            float tx=snorm10[(int)t&1023],ty=snorm10[(int)t>>>10&1023],tz=snorm10[(int)t>>>20&1023];
            float tangentSign=t>>>31==0?1:-1,tl=MathF.Sqrt(tx*tx+ty*ty+tz*tz);
            if(tl>1e-6f){tx/=tl;ty/=tl;tz/=tl;}
            tangents[(int)v*4]=tx;tangents[(int)v*4+1]=ty;tangents[(int)v*4+2]=tz;tangents[(int)v*4+3]=tangentSign;
        }
        return true;
    }
    /// <summary>
    /// Start 100 and count 3 give 100, 101, 102.
    /// </summary>
    private static int[] Identity(int start, int count)
    {
        var result = new int[count];
        for (int i = 0; i < count; i++) result[i] = start + i;
        return result;
    }

    private static void AddSubMeshSurfaces(List<MdlGeometry> geometry, IReadOnlyList<MdlMesh> meshes,
        IReadOnlyList<string> hideRegions, MdlMeshBuffer mb, float[] positions, float[] uvs,
        float[]? sourceNormals, float[]? sourceTangents,
        int[]? sourceBoneIds, float[]? sourceBoneWeights, ReadOnlySpan<ushort> strip, int bufferBase,
        int clothRecord = -1, bool lazyVertices = false)
    {
        // Splits one buffer's index stream into a surface per submesh, each with vertices
        // renumbered locally.
        var vertexCount = (int)mb.VertexCount;
        // Pool-rented scratch, returned at the one method exit.
        var remap = ArrayPool<uint>.Shared.Rent(vertexCount);
        var remapUsed = ArrayPool<uint>.Shared.Rent(vertexCount);
        var indexBuf = ArrayPool<uint>.Shared.Rent(strip.Length * 3);
        // remap maps a buffer vertex to its local index, with MaxValue meaning unused, and
        // remapUsed maps local indices back to buffer vertices. Only the first vertexCount entries
        // are filled, and those are all that is indexed.
        Array.Fill(remap, uint.MaxValue, 0, vertexCount);

        // Each submesh walks its own element span, running up to the next submesh's start,
        // and its indices are compacted to the vertices it actually uses.
        for (int s = 0; s < mb.SubMeshes.Count; s++)
        {
            MdlSubMesh submesh = mb.SubMeshes[s];
            uint elementStart = submesh.StartIndex;
            // Correct ranges need submeshes in ascending StartIndex order; an out-of-order pair
            // makes elementStart not less than elementEnd, and that submesh is skipped.
            uint elementEnd = (uint)(s + 1 < mb.SubMeshes.Count
                ? (int)mb.SubMeshes[s + 1].StartIndex : strip.Length);
            if (elementStart >= strip.Length || elementStart >= elementEnd) continue;
            // An end past the stream is clamped to the stream length.
            if (elementEnd > strip.Length) elementEnd = (uint)strip.Length;
            var span = strip[(int)elementStart..(int)elementEnd];

            // A triangle-list span whose face count is covered by its elements, or a single
            // triangle without a restart marker, is read as literal faces; anything else is
            // walked as a strip and clamped to the submesh's face count.
            bool contractual = submesh.PrimitiveType == 0
                ? submesh.FaceCount > 0 && span.Length >= submesh.FaceCount * 3
                : false;
            // A strip-type submesh is still read literally when it has exactly three elements, no
            // restart marker and a face count of 1.
            if (submesh.PrimitiveType != 0 && span.IndexOf((ushort)0xFFFF) < 0
                && submesh.FaceCount > 0 && span.Length == submesh.FaceCount * 3
                && submesh.FaceCount == 1)
                contractual = true;
            int used;
            if (contractual)
            {
                // Exactly FaceCount triangles are taken; any elements beyond them are ignored.
                used = (int)submesh.FaceCount * 3;
                for (int i = 0; i < used; i++)
                    indexBuf[i] = span[i];
            }
            else
            {
                used = MdlReader.BuildTrianglesFromStrip(span, indexBuf);
                int limit = (int)submesh.FaceCount * 3;
                // A face count of 0 leaves the strip output unclamped.
                if (submesh.FaceCount > 0 && used > limit)
                    used = limit;
            }

            if (used < 3) continue;
            uint corners = 0;
            // Local indices are given in first-use order. Indices (7,3,7,9) give 7→0, 3→1 and 9→2,
            // and source becomes bufferBase+7, +3 and +9.
            for (int i = 0; i < used; ++i)
            {
                uint src = indexBuf[i];
                // Out-of-range indices get no local slot, and below they map to vertex 0.
                if (src < mb.VertexCount && remap[src] == uint.MaxValue)
                {
                    remapUsed[corners] = src;
                    remap[src] = corners++;
                }
            }
            if (corners == 0) continue;
            int[] source = new int[(int)corners];
            for (uint i = 0; i < corners; ++i) source[i] = bufferBase + (int)remapUsed[i];
            var local = new uint[used];
            for (int i = 0; i < used; ++i)
            {
                uint src = indexBuf[i];
                local[i] = src < mb.VertexCount && remap[src] != uint.MaxValue ? remap[src] : 0;
            }
            // Only the entries touched here are reset, so the next submesh starts clean without
            // refilling the whole array.
            for (uint i = 0; i < corners; ++i) remap[remapUsed[i]] = uint.MaxValue;

            // Lazy surfaces carry only indices, the vertex mapping, material, region and their
            // buffer; vertex data is read later from VerticesIn.
            if (lazyVertices)
            {
                geometry.Add(new MdlGeometry
                {
                    Indices = local, ClothRecord = clothRecord,
                    Region = RegionName(hideRegions, submesh), Material = ResolveMaterial(meshes, mb.MeshIndex, submesh.MaterialIndex),
                    SourceVertices = source, SharesLod0Vertices = mb.SharesLod0Vertices,
                    VerticesIn = mb
                });
                continue;
            }

            // Each local vertex copies its attributes from the buffer-wide arrays, and bone data
            // is copied only when both bone arrays exist.
            var spos = new float[(int)corners * 3];
            var suv = new float[(int)corners * 2];
            var snorm = sourceNormals is null ? null : new float[(int)corners * 3];
            var stan = sourceTangents is null ? null : new float[(int)corners * 4];
            var sboneIds = sourceBoneIds is null ? null : new int[(int)corners * 4];
            var sboneW = sourceBoneWeights is null ? null : new float[(int)corners * 4];
            for (uint i = 0; i < corners; ++i)
            {
                uint origin = remapUsed[i];
                spos[(int)i*3+0]=positions[(int)origin*3+0]; spos[(int)i*3+1]=positions[(int)origin*3+1]; spos[(int)i*3+2]=positions[(int)origin*3+2];
                suv[(int)i*2+0]=uvs[(int)origin*2+0]; suv[(int)i*2+1]=uvs[(int)origin*2+1];
                if (snorm!=null&&sourceNormals!=null){snorm[(int)i*3+0]=sourceNormals[(int)origin*3+0];snorm[(int)i*3+1]=sourceNormals[(int)origin*3+1];snorm[(int)i*3+2]=sourceNormals[(int)origin*3+2];}
                if (stan!=null&&sourceTangents!=null){stan[(int)i*4+0]=sourceTangents[(int)origin*4+0];stan[(int)i*4+1]=sourceTangents[(int)origin*4+1];stan[(int)i*4+2]=sourceTangents[(int)origin*4+2];stan[(int)i*4+3]=sourceTangents[(int)origin*4+3];}
                if (sboneIds!=null&&sourceBoneIds!=null&&sboneW!=null&&sourceBoneWeights!=null)
                {
                    sboneIds[(int)i*4+0]=sourceBoneIds[(int)origin*4+0]; sboneIds[(int)i*4+1]=sourceBoneIds[(int)origin*4+1]; sboneIds[(int)i*4+2]=sourceBoneIds[(int)origin*4+2]; sboneIds[(int)i*4+3]=sourceBoneIds[(int)origin*4+3];
                    sboneW[(int)i*4+0]=sourceBoneWeights[(int)origin*4+0]; sboneW[(int)i*4+1]=sourceBoneWeights[(int)origin*4+1]; sboneW[(int)i*4+2]=sourceBoneWeights[(int)origin*4+2]; sboneW[(int)i*4+3]=sourceBoneWeights[(int)origin*4+3];
                }
            }
            // Without authored normals, smooth normals are computed from the submesh's own indices
            // and positions.
            geometry.Add(new MdlGeometry
            {
                Positions = spos,
                Uvs = suv,
                Indices = local,
                Normals = snorm ?? MdlReader.ComputeSmoothNormals((int)corners, local, spos),
                AuthoredNormals = snorm != null,
                Tangents = stan ?? Array.Empty<float>(),
                BoneIds = sboneIds ?? Array.Empty<int>(),
                BoneWeights = sboneW ?? Array.Empty<float>(),
                Name = ResolveName(meshes, mb.MeshIndex, s),
                ClothRecord = clothRecord,
                Region = RegionName(hideRegions, submesh),
                Material = ResolveMaterial(meshes, mb.MeshIndex, submesh.MaterialIndex),
                SourceVertices = source,
                SharesLod0Vertices = mb.SharesLod0Vertices
            });
        }
        ArrayPool<uint>.Shared.Return(remap);
        ArrayPool<uint>.Shared.Return(remapUsed);
        ArrayPool<uint>.Shared.Return(indexBuf);
    }

    // A region index past the named hide regions is shown as "#<index>"; the unset marker
    // yields an empty name.
    private static string RegionName(IReadOnlyList<string> hideRegions, MdlSubMesh sub)
        => sub.RegionIndex < hideRegions.Count ? hideRegions[(int)sub.RegionIndex]
            : sub.RegionIndex != uint.MaxValue ? "#" + sub.RegionIndex : string.Empty;

    private static MdlMaterial? ResolveMaterial(IReadOnlyList<MdlMesh> meshes, uint meshIndex, int materialIndex)
    {
        // Null when the mesh index is out of range or the mesh has no materials.
        if (meshIndex >= meshes.Count) return null;
        var mats = meshes[(int)meshIndex].Materials;
        if (mats.Count == 0) return null;
        // An out-of-range material index falls back to the first material; with three materials,
        // index 5 gives the first.
        return materialIndex < 0 || materialIndex >= mats.Count ? mats[0] : mats[materialIndex];
    }

    // Surfaces take their mesh's name, or "mesh_<index>" when it has none; a submesh
    // surface appends its position within the buffer.
    private static string ResolveName(IReadOnlyList<MdlMesh> meshes, uint meshIndex, int subIndex)
    {
        // An unnamed mesh 4 with subIndex 2 gives "mesh_4_2"; with subIndex -1 the name is
        // "mesh_4".
        var meshName = meshIndex < meshes.Count && meshes[(int)meshIndex].Name.Length != 0
            ? meshes[(int)meshIndex].Name : "mesh_" + meshIndex;
        return subIndex >= 0 ? meshName + "_" + subIndex : meshName;
    }
}
