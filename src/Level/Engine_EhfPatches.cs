/*
 * Reads vista patches from a HeightFieldGraphicsFile and turns each into a TerrainMesh. TryBuild
 * checks the magic and the big-endian body extent in the 63-byte header, skips two texture blobs,
 * then walks each patch record: cell counts, 160-byte cells and a 24-byte AABB. Lattice points
 * from every cell of every patch go into two dictionaries keyed by snapped (x, y), shared across
 * patches. BuildPatch runs only after all records are read, so a patch can pick up heights stored
 * in any record. It samples those dictionaries at its own grid points, fills gaps from the nearest
 * known point, and emits positions, normals, UVs and indices.
 */
using Peldelix.Core;

namespace Peldelix.Level;

/// <summary>
/// One vista patch: its cell counts and the mesh BuildPatch made, whose lattice is (CellsX+1) by
/// (CellsY+1) points.
/// </summary>
public sealed class EhfVistaPatch
{
    public int CellsX { get; init; }
    public int CellsY { get; init; }
    public TerrainMesh Mesh { get; init; } = null!;

    /// <summary>The patch's own extent, read straight off the file.</summary>
    public float[] AabbMin { get; init; } = new float[3];
    /// <summary>
    /// Components [0] and [1] span the horizontal plane and map to mesh X and Z; component [2] is
    /// on the height axis.
    /// </summary>
    public float[] AabbMax { get; init; } = new float[3];
}

/// <summary>Reads the vista patches of a <c>HeightFieldGraphicsFile</c>: each patch's cell grid and AABB, with heights
/// taken off the per-cell lattice points. Patches whose lattice has no readable positions are dropped rather than
/// invented.</summary>
public static class Engine_EhfPatches
{
    private const string Magic = "HeightFieldGraphicsFile";
    /// <summary>
    /// The header ends with two big-endian u32 values at offsets 55 and 59: body start and body
    /// length.
    /// </summary>
    private const int HeaderLength = 63;
    /// <summary>
    /// Each cell record is 160 bytes. Its lattice point sits at byte 76 and a second, diagonal
    /// point at byte 112, each as three big-endian floats.
    /// </summary>
    private const int CellStride = 160;
    private const int LatticeOffset = 76;
    private const int LatticeDiagonalOffset = 112;

    /// <summary>
    /// Uses the active title to choose how texture blobs are skipped.
    /// </summary>
    public static bool TryBuild(byte[] ehf, out List<EhfVistaPatch> patches, out string error)
        => TryBuild(ehf, Engine_Title.Active, out patches, out error);

    public static bool TryBuild(byte[] ehf, Engine_Title title, out List<EhfVistaPatch> patches, out string error)
    {
        patches = new List<EhfVistaPatch>();
        error = string.Empty;
        if (ehf == null || ehf.Length < HeaderLength || !HasMagic(ehf))
        {
            error = "not a HeightFieldGraphicsFile";
            return false;
        }
        long bodyStart = ReadU32(ehf, 55);
        long bodyLength = ReadU32(ehf, 59);
        if (bodyStart + bodyLength > ehf.Length)
        {
            error = "body extent past end of file";
            return false;
        }
        int cursor = (int)bodyStart;
        long bodyEnd = bodyStart + bodyLength;
        // The two blobs come before the patch block and vary in size, so they are walked rather
        // than jumped over.
        if (!TrySkipTexBlob(ehf, ref cursor, bodyEnd, title) || !TrySkipTexBlob(ehf, ref cursor, bodyEnd, title))
        {
            error = "could not skip the leading texture blobs";
            return false;
        }
        if (cursor + 8 > bodyEnd)
        {
            error = "truncated before the patch block";
            return false;
        }
        // The four bytes before the patch count are skipped unread.
        cursor += 4;
        uint patchCount = ReadU32(ehf, cursor);
        cursor += 4;
        // A count of 0 or above 4096 fails the read.
        if (patchCount == 0 || patchCount > 4096)
        {
            error = $"implausible patch count {patchCount}";
            return false;
        }

        var headers = new List<(int CellsX, int CellsY, float[] Min, float[] Max)>((int)patchCount);
        var lattice = new Dictionary<long, float>();
        var latticeDiagonal = new Dictionary<long, float>();
        for (uint p = 0; p < patchCount; p++)
        {
            if (cursor + 16 > bodyEnd)
            {
                error = $"truncated reading patch {p} header";
                return false;
            }
            // Eight unread bytes come before each patch's cell counts.
            cursor += 8;
            uint cellsX = ReadU32(ehf, cursor);
            cursor += 4;
            uint cellsY = ReadU32(ehf, cursor);
            cursor += 4;
            if (cellsX == 0 || cellsY == 0 || cellsX > 1024 || cellsY > 1024)
            {
                error = $"patch {p} has implausible dimensions {cellsX}x{cellsY}";
                return false;
            }
            long cells = (long)cellsX * cellsY;
            long cellsStart = cursor;
            long aabbAt = cellsStart + cells * CellStride;
            // The 65536-cell cap and the AABB bound also keep every cell read below in range,
            // since the last float in a cell ends at byte 124 of 160.
            if (cells > 65536 || aabbAt + 24 > bodyEnd)
            {
                error = $"patch {p} overruns the body";
                return false;
            }
            var min = new float[3];
            var max = new float[3];
            // The AABB is six floats right after the cells: min x, y, z, then max x, y, z.
            for (var a = 0; a < 3; a++)
            {
                min[a] = ReadF32(ehf, (int)(aabbAt + a * 4));
                max[a] = ReadF32(ehf, (int)(aabbAt + 12 + a * 4));
            }
            for (long cell = 0; cell < cells; cell++)
            {
                long at = cellsStart + cell * CellStride;
                float x = ReadF32(ehf, (int)(at + LatticeOffset));
                float y = ReadF32(ehf, (int)(at + LatticeOffset + 4));
                float z = ReadF32(ehf, (int)(at + LatticeOffset + 8));
                // Primary points overwrite, so a later cell at the same snapped (x, y) wins;
                // diagonal points use TryAdd, so the first one wins. The file's z is the height.
                if (IsSane(x) && IsSane(y) && IsSane(z))
                    lattice[Key(x, y)] = z;
                float dx = ReadF32(ehf, (int)(at + LatticeDiagonalOffset));
                float dy = ReadF32(ehf, (int)(at + LatticeDiagonalOffset + 4));
                float dz = ReadF32(ehf, (int)(at + LatticeDiagonalOffset + 8));
                if (IsSane(dx) && IsSane(dy) && IsSane(dz))
                    latticeDiagonal.TryAdd(Key(dx, dy), dz);
            }
            // Headers are kept so meshes are built only after every patch has fed the shared
            // dictionaries.
            headers.Add(((int)cellsX, (int)cellsY, min, max));
            cursor = (int)(aabbAt + 24);
        }
        // A file with no lattice point at all fails. A patch with no points of its own is only
        // dropped later.
        if (lattice.Count == 0)
        {
            error = "no usable lattice points";
            return false;
        }
        foreach (var (cellsX, cellsY, min, max) in headers)
        {
            var patch = BuildPatch(cellsX, cellsY, min, max, lattice, latticeDiagonal);
            if (patch != null) patches.Add(patch);
        }
        if (patches.Count == 0)
        {
            error = "no patch produced geometry";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null when the AABB gives no positive finite step, or when none of the patch's grid
    /// points matches a lattice key.
    /// </summary>
    private static EhfVistaPatch? BuildPatch(int cellsX, int cellsY, float[] min, float[] max,
        Dictionary<long, float> lattice, Dictionary<long, float> latticeDiagonal)
    {
        float originX = min[0];
        float originZ = min[1];
        // Width of one cell. For example, min 0, max 64 and 16 cells give 4 units, with points at
        // 0, 4, …, 64.
        float stepX = (max[0] - min[0]) / cellsX;
        float stepZ = (max[1] - min[1]) / cellsY;
        if (!(stepX > 0f) || !(stepZ > 0f) || !float.IsFinite(stepX) || !float.IsFinite(stepZ)) return null;

        int vw = cellsX + 1;
        int vh = cellsY + 1;
        var heights = new float[vw * vh];
        var known = new bool[vw * vh];
        for (var j = 0; j < vh; j++)
        for (var i = 0; i < vw; i++)
        {
            // Grid coordinates are snapped the same way as lattice points, so float drift under an
            // eighth of a unit still matches. Primary points take priority over diagonal ones.
            long key = Key(originX + stepX * i, originZ + stepZ * j);
            if (lattice.TryGetValue(key, out float h) || latticeDiagonal.TryGetValue(key, out h))
            {
                heights[j * vw + i] = h;
                known[j * vw + i] = true;
            }
        }
        var knownIndices = new List<int>();
        for (var k = 0; k < known.Length; k++)
            if (known[k]) knownIndices.Add(k);
        if (knownIndices.Count == 0) return null;

        // Points the lattice does not cover take the height of the nearest covered point.
        for (var j = 0; j < vh; j++)
        for (var i = 0; i < vw; i++)
        {
            int at = j * vw + i;
            if (known[at]) continue;
            // With knownIndices non-empty, this starting value is always replaced by the first
            // point examined. The strict comparison keeps the lowest index on ties, and the cost
            // grows with unknown times known points.
            float nearest = min[2];
            int best = int.MaxValue;
            foreach (int k in knownIndices)
            {
                // Manhattan distance in grid steps.
                int distance = Math.Abs(k % vw - i) + Math.Abs(k / vw - j);
                if (distance < best)
                {
                    best = distance;
                    nearest = heights[k];
                }
            }
            heights[at] = nearest;
        }

        var positions = new float[vw * vh * 3];
        var normals = new float[vw * vh * 3];
        var uvs = new float[vw * vh * 2];
        var indices = new int[cellsX * cellsY * 6];
        float spanX = max[0] - min[0];
        float spanZ = max[1] - min[1];
        float invX = spanX > 0f ? 1f / spanX : 0f;
        float invZ = spanZ > 0f ? 1f / spanZ : 0f;
        float lowest = float.PositiveInfinity;
        float highest = float.NegativeInfinity;
        for (var j = 0; j < vh; j++)
        for (var i = 0; i < vw; i++)
        {
            int v = j * vw + i;
            float x = originX + stepX * i;
            float z = originZ + stepZ * j;
            float y = heights[v];
            positions[v * 3] = x;
            positions[v * 3 + 1] = y;
            positions[v * 3 + 2] = z;
            // UVs run from 0 to 1 across the AABB.
            uvs[v * 2] = (x - originX) * invX;
            uvs[v * 2 + 1] = (z - originZ) * invZ;
            if (y < lowest) lowest = y;
            if (y > highest) highest = y;

            float left = HeightAt(heights, vw, vh, i - 1, j);
            float right = HeightAt(heights, vw, vh, i + 1, j);
            float rear = HeightAt(heights, vw, vh, i, j - 1);
            float front = HeightAt(heights, vw, vh, i, j + 1);
            // Central difference scaled by cell sizes so non-square cells get the right slope.
            // With stepX = stepZ = s this is s times (left−right, 2s, rear−front).
            float nx = (left - right) * stepZ;
            float ny = 2f * stepX * stepZ;
            float nz = (rear - front) * stepX;
            float length = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
            // A near-zero length falls back to straight up.
            if (length > 1e-6f)
            {
                nx /= length;
                ny /= length;
                nz /= length;
            }
            else
            {
                nx = 0f;
                ny = 1f;
                nz = 0f;
            }
            normals[v * 3] = nx;
            normals[v * 3 + 1] = ny;
            normals[v * 3 + 2] = nz;
        }

        var n = 0;
        for (var j = 0; j + 1 < vh; j++)
        for (var i = 0; i + 1 < vw; i++)
        {
            int i00 = j * vw + i;
            int i10 = i00 + 1;
            int i01 = (j + 1) * vw + i;
            int i11 = i01 + 1;
            // Triangles are (i00, i10, i01) and (i10, i11, i01). The loops fill exactly
            // cellsX*cellsY*6 indices.
            indices[n++] = i00;
            indices[n++] = i10;
            indices[n++] = i01;
            indices[n++] = i10;
            indices[n++] = i11;
            indices[n++] = i01;
        }

        return new EhfVistaPatch
        {
            CellsX = cellsX,
            CellsY = cellsY,
            AabbMin = min,
            AabbMax = max,
            Mesh = new TerrainMesh
            {
                Width = vw,
                Height = vh,
                Positions = positions,
                Normals = normals,
                Uvs = uvs,
                Indices = indices,
                MinHeight = float.IsFinite(lowest) ? lowest : 0f,
                MaxHeight = float.IsFinite(highest) ? highest : 0f
            }
        };
    }

    private static float HeightAt(float[] heights, int vw, int vh, int i, int j)
    {
        i = Math.Clamp(i, 0, vw - 1);
        j = Math.Clamp(j, 0, vh - 1);
        return heights[j * vw + i];
    }

    /// <summary>Lattice key: x and y snapped to a quarter unit.</summary>
    private static long Key(float x, float y)
    {
        // Quarter-unit snap; for example, x 10.13 gives round(40.52) = 41. Math.Round sends halves
        // to even, so 0.125 gives round(0.5) = 0. The uint casts keep negative bits, x fills the
        // high 32 bits and y the low 32.
        int qx = (int)Math.Round(x * 4d);
        int qy = (int)Math.Round(y * 4d);
        return (long)(uint)qx << 32 | (uint)qy;
    }

    /// <summary>
    /// Rejects NaN, infinities and magnitudes of 1e6 or more, so such points are never stored.
    /// </summary>
    private static bool IsSane(float v) => float.IsFinite(v) && MathF.Abs(v) < 1e6f;

    private static bool TrySkipTexBlob(byte[] data, ref int cursor, long bodyEnd, Engine_Title title)
    {
        // For this one title, the blob is read with Engine_EhfBody's reader and the cursor resumes
        // at the end it reports.
        if (ReferenceEquals(title, Engine_Title.Fable3))
        {
            if (!Engine_EhfBody.TryReadFable3Blob(data, cursor, bodyEnd, out EhfTexBlob blob, out _))
                return false;
            cursor = (int)blob.End;
            return true;
        }

        long start = cursor;
        // Otherwise a blob needs at least 96 bytes and must start with marker 0xFFFFFFFE. A header
        // size above 256 fails.
        if (start + 96 > bodyEnd || ReadU32(data, (int)start) != 0xFFFFFFFEu)
            return false;
        uint format = ReadU32(data, (int)start + 24);
        uint headerSize = ReadU32(data, (int)start + 32);
        if (headerSize > 256)
            return false;
        long end;
        // Format 98 has no length field; its payload is width*height*2 bytes after the header.
        // Other formats store a u32 payload length at header+4, with the payload starting at
        // header+8.
        if (format == 98)
        {
            uint width = ReadU32(data, (int)start + 16);
            uint height = ReadU32(data, (int)start + 20);
            end = start + headerSize + (long)width * height * 2;
        }
        else
        {
            if (start + headerSize + 8 > bodyEnd)
                return false;
            uint payloadLength = ReadU32(data, (int)(start + headerSize + 4));
            end = start + headerSize + 8 + payloadLength;
        }
        // An end past the body, or not past the start, fails.
        if (end > bodyEnd || end <= start)
            return false;
        cursor = (int)end;
        return true;
    }

    private static bool HasMagic(byte[] data)
    {
        // The caller has already checked that the data is at least 63 bytes, so comparing the
        // magic's characters as bytes stays in bounds.
        for (var i = 0; i < Magic.Length; i++)
            if (data[i] != Magic[i]) return false;
        return true;
    }

    /// <summary>
    /// Big-endian: the first byte is the most significant.
    /// </summary>
    private static uint ReadU32(byte[] data, int at) =>
        (uint)data[at] << 24 | (uint)data[at + 1] << 16 | (uint)data[at + 2] << 8 | data[at + 3];

    /// <summary>
    /// Reinterprets the big-endian bits as an IEEE single.
    /// </summary>
    private static float ReadF32(byte[] data, int at) => BitConverter.Int32BitsToSingle((int)ReadU32(data, at));
}
