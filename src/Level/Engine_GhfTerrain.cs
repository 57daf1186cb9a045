/*
 * Decodes a possibly gzipped .ghf heightfield into a validated float grid and turns such a grid
 * into mesh arrays. TryDecode unpacks the bytes and reads a big-endian header for the origin and
 * dimensions. It then checks that the buffer holds every 14-byte cell record and reads one height
 * per record from a title-dependent body offset, tracking the minimum and maximum as it goes.
 * BuildMesh takes the resulting GhfHeights and lays out vertices row by row, with z as the row. It
 * derives smoothed normals from neighbouring heights through the edge-clamping At helper and can
 * also emit two triangles per grid square.
 */
using System.Runtime.CompilerServices;
using Peldelix.Core;

namespace Peldelix.Level;

/// <summary>World height intended at GHF CELL CENTERS, meaning every consumer must use the same cell-centred convention.</summary>
public static class Engine_GhfTerrain
{
    public const int HeaderSize = 20; // origin x/z, width at +12, height at +16
    public const int CellStride = 14;
    public const float CellSize = 0.5f;

    /// <summary>
    /// Extra bytes skipped before each cell's height: 8 for one title and 0 for all others. The
    /// value shifts only where heights are read, not the size check in TryDecode.
    /// </summary>
    public static int HeightOffsetFor(Engine_Title title) => title == Engine_Title.Fable3 ? 8 : 0;

    /// <summary>Decode a .ghf using the launcher's title-aware body offset.</summary>
    public static bool TryDecode(byte[] bankBytes, out GhfHeights heights, out string error)
        => TryDecode(bankBytes, Engine_Title.Active, out heights, out error);

    public static bool TryDecode(byte[] bankBytes, Engine_Title title, out GhfHeights heights, out string error)
    {
        // The outputs are set first, so every failure return leaves heights null and a message in
        // error.
        heights = null;
        error = string.Empty;

        byte[] ghf;
        try { ghf = Gunzip(bankBytes); }
        catch (Exception ex) { error = "gunzip failed: " + ex.Message; return false; }
        // Gunzip passes input it does not recognise as gzip through unchanged, so raw .ghf bytes
        // also reach this check.
        if (ghf.Length < HeaderSize) { error = "too small to hold a .ghf header"; return false; }

        var ox = ReadF32(ghf, 0);
        var oz = ReadF32(ghf, 4);
        // IsSane rejects NaN, infinities and magnitudes of 1e6 or more, so a garbage header fails
        // here rather than producing a far-off tile.
        if (!IsSane(ox) || !IsSane(oz)) { error = $"implausible origin ({ox}, {oz})"; return false; }

        var w = ReadU32(ghf, 12);
        var h = ReadU32(ghf, 16);
        // With both sides capped at 8192, cells is at most 67,108,864, and the largest record
        // offset (about 940 million) still fits the int cast in the read loop.
        if (w < 2 || h < 2 || w > 8192 || h > 8192)
        { error = $"implausible dimensions {w}x{h}"; return false; }

        var cells = checked((long)w * h);
        var body = HeaderSize + HeightOffsetFor(title);
        // Example: a 3x3 grid needs 20 + 9 × 14 = 146 bytes. With the 8-byte offset, the last
        // height read ends at 28 + 8 × 14 + 4 = 144, so this bound covers both offsets.
        var needed = HeaderSize + cells * CellStride; // 14-byte cell records
        if (ghf.Length < needed)
        { error = $"truncated: {w}x{h} needs {needed:N0} bytes, body has {ghf.Length:N0}"; return false; }

        var values = new float[cells];
        var min = float.PositiveInfinity;
        var max = float.NegativeInfinity;
        for (long i = 0; i < cells; i++)
        {
            // Only the first four bytes of each record are read, as a big-endian float; the
            // remaining ten bytes of the stride are skipped.
            var v = ReadF32(ghf, (int)(body + i * CellStride));
            // A single bad cell rejects the whole tile; nothing is clamped or patched.
            if (!IsSane(v)) { error = $"cell {i:N0} of {cells:N0} is {v}"; return false; }
            values[i] = v;
            if (v < min) min = v;
            if (v > max) max = v;
        }

        heights = new GhfHeights
        {
            Width = (int)w, Height = (int)h, Values = values,
            MinHeight = min, MaxHeight = max, OriginX = ox, OriginZ = oz,
        };
        return true;
    }

    /// <summary>
    /// Heightfield to a renderable mesh: a (W×H)-vertex grid, (W-1)×(H-1)×2 triangles, one normal per
    /// vertex so lighting is smooth, positions at origin plus grid spacing and UVs spanning
    /// 0..1 across the whole tile. Pure, no Godot types, deterministic.
    /// </summary>
    /// <param name="indices">
    /// False when the caller only needs positions, normals and UVs; <c>Indices</c> is then empty.
    /// </param>
    public static TerrainMesh BuildMesh(GhfHeights heights, bool indices = true)
    {
        var width = heights.Width;
        var height = heights.Height;
        var vertexCount = (long)width * height;
        var quadCount = (long)(width - 1) * (height - 1);
        var positions = new float[vertexCount * 3];
        var normals = new float[vertexCount * 3];
        var uvs = new float[vertexCount * 2];
        // With indices false this array is empty, and the index loop below never runs.
        var triangleIndices = indices ? new int[quadCount * 6] : Array.Empty<int>();
        var values = heights.Values;
        var spacing = heights.Spacing;

        for (var z = 0; z < height; z++)
        {
            for (var x = 0; x < width; x++)
            {
                var vertex = (long)z * width + x;
                // Vertex (x, z) sits at the origin plus x and z times spacing, with the stored
                // height as Y. Its index, z * width + x, matches the layout of Values.
                positions[vertex * 3] = heights.OriginX + x * spacing;
                positions[vertex * 3 + 1] = values[vertex];
                positions[vertex * 3 + 2] = heights.OriginZ + z * spacing;
                // UVs run from 0 at the first column to 1 at the last. The width > 1 guard avoids
                // dividing by zero for a single column.
                uvs[vertex * 2] = width > 1 ? (float)x / (width - 1) : 0f;
                uvs[vertex * 2 + 1] = height > 1 ? (float)z / (height - 1) : 0f;
            }
        }

        for (var z = 0; z < height; z++)
        {
            for (var x = 0; x < width; x++)
            {
                // Central differences give the normal (h(x-1) - h(x+1), 2 × spacing, h(z-1) -
                // h(z+1)) before normalising. For example, with spacing 0.5, a left neighbour of
                // 1, a right neighbour of 0 and flat z, it is (1, 1, 0), which normalises to about
                // (0.707, 0.707, 0). At the borders, At repeats the edge value in place of the
                // missing neighbour.
                var nx = At(values, width, height, x - 1, z) - At(values, width, height, x + 1, z);
                var ny = 2f * spacing;
                var nz = At(values, width, height, x, z - 1) - At(values, width, height, x, z + 1);
                var length = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
                // The length is at least 2 × spacing, so this branch is reached only for zero or
                // tiny spacing or a NaN length. In that case the normal falls back to straight up.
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

                var vertex = (long)z * width + x;
                normals[vertex * 3] = nx;
                normals[vertex * 3 + 1] = ny;
                normals[vertex * 3 + 2] = nz;
            }
        }

        long next = 0;
        // The indices flag sits in the loop condition, so no square is emitted when only vertex
        // data was requested.
        for (var z = 0; indices && z + 1 < height; z++)
        {
            for (var x = 0; x + 1 < width; x++)
            {
                var topLeft = z * width + x;
                var topRight = topLeft + 1;
                var bottomLeft = (z + 1) * width + x;
                var bottomRight = bottomLeft + 1;
                // Each square yields (topLeft, bottomLeft, topRight) and (topRight, bottomLeft,
                // bottomRight), which share the bottomLeft–topRight diagonal. For width 3, the
                // first square gives 0, 3, 1 and 1, 3, 4.
                triangleIndices[next++] = topLeft;
                triangleIndices[next++] = bottomLeft;
                triangleIndices[next++] = topRight;
                triangleIndices[next++] = topRight;
                triangleIndices[next++] = bottomLeft;
                triangleIndices[next++] = bottomRight;
            }
        }

        return new TerrainMesh
        {
            Width = width,
            Height = height,
            Positions = positions,
            Normals = normals,
            Uvs = uvs,
            Indices = triangleIndices,
            MinHeight = heights.MinHeight,
            MaxHeight = heights.MaxHeight,
        };
    }

    /// <summary>
    /// Reads a height with both coordinates clamped into the grid, so a neighbour lookup past an
    /// edge returns the border sample.
    /// </summary>
    private static float At(float[] values, int w, int h, int x, int y)
    {
        if (x < 0) x = 0;
        else if (x >= w) x = w - 1;
        if (y < 0) y = 0;
        else if (y >= h) y = h - 1;
        return values[(long)y * w + x];
    }

    private static byte[] Gunzip(byte[] input)
    {
        // Input that IsGzip does not accept is returned unchanged. Decompression errors propagate
        // to the catch in TryDecode.
        if (!Engine_GameGzip.IsGzip(input)) return input;
        using var src = new MemoryStream(input);
        using var gz = new System.IO.Compression.GZipStream(src, System.IO.Compression.CompressionMode.Decompress);
        using var dst = new MemoryStream();
        gz.CopyTo(dst);
        return dst.ToArray();
    }

    /// <summary>
    /// Big-endian: the byte at position at is the most significant, and four readable bytes must
    /// follow it.
    /// </summary>
    private static uint ReadU32(byte[] data, int at)
        => (uint)((data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3]);

    private static bool IsSane(float v) => float.IsFinite(v) && MathF.Abs(v) < 1e6f;

    /// <summary>
    /// Reinterprets the word's bits as an IEEE float rather than converting its numeric value.
    /// </summary>
    private static float ReadF32(byte[] data, int at) => BitConverter.Int32BitsToSingle((int)ReadU32(data, at));
}
