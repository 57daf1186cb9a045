using System;
using System.Collections.Generic;
using System.Threading;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime;

// Far cluster levels for Android only.
//
// A skinned body gets coarser level meshes synthesised at load once
// `android_character_far_lod_cm` is set. Each level clusters the
// vertices of the level above it into cells of that many centimetres
// (and SecondCellRatio times as many for the second level) and is
// appended after the levels the file already has, so the authored levels
// stay at the near end of the range.
//
// This is off by default: `android_character_far_lod_cm` is 0.
//
// A skinned body with a cloth record is left alone: the cloth solver owns
// its vertex storage.
public static class AndroidCharacterFarLods
{
    public const string Key = "android_character_far_lod_cm";

    /// <summary>Second cell size relative to the first.</summary>
    public const float SecondCellRatio = 2.5f;

    /// <summary>Cells per UV unit in the cluster key.</summary>
    public const int UvCells = 8;

    /// <summary>
    /// Each synthesised level starts at least this factor past the level
    /// before it.
    /// </summary>
    public const float KeyStep = 1.25f;
    public const float MinCentimetres = 1f;
    public const float MaxCentimetres = 50f;

    /// <summary>
    /// Levels added over all loads. It is written with Interlocked and read with Volatile so
    /// concurrent Append calls can share it.
    /// </summary>
    private static int _levels;

    public static int LevelsAdded => Volatile.Read(ref _levels);

    public static float Wanted(IReadOnlyDictionary<string, string> values)
    {
        float cm = Engine_PeldelixConfig.Float(values, Key, 0f);
        // Zero or negative turns the feature off; anything else lands in [1, 50], so 0.5 becomes 1
        // and 80 becomes 50.
        return cm <= 0f ? 0f : Math.Clamp(cm, MinCentimetres, MaxCentimetres);
    }
    public static float[] CellsFor(float centimetres)
    {
        // Centimetres to metres: 4 gives cells of 0.04 and 0.10.
        return centimetres <= 0f ? [] : [centimetres / 100f, centimetres / 100f * SecondCellRatio];
    }
    /// <summary>
    /// -1 marks the value as not yet read. It is read once, and nothing here resets it on a config
    /// change.
    /// </summary>
    private static float _centimetres = -1f;
    public static float Centimetres
    {
        get
        {
            if (_centimetres >= 0f) return _centimetres;
            float v = 0f;
            // Off on other platforms and whenever the config cannot be read.
            try { v = Engine_Platform.IsAndroid ? Wanted(Engine_PeldelixConfig.Read(out _)) : 0f; }
            catch (Exception) { v = 0f; }
            _centimetres = v;
            return _centimetres;
        }
    }

    public static void Append(MdlInfo info, List<MdlGeometry> surfaces)
    {
        float cm = Centimetres;
        // Nothing is added when off, when no surface is skinned, or under the classic material
        // path.
        if (cm <= 0f || info.SkinnedCount == 0 || Engine_ClassicMaterial.Active) return;
        float[] cells = CellsFor(cm);

        foreach (MdlGeometry surface in surfaces)
        {
            // Bodies shipped without their own LODs get the generated ones
            // first, so the clustered levels continue from the last of them.
            if (surface.Lods.Count == 0 && surface.HasBones && info.MovementMode != 2 &&
                Engine_MdlAutoLod.Skinned)
                Generated(surface);
            _ = Interlocked.Add(ref _levels, Append(surface, cells));
        }
    }

    private static void Generated(MdlGeometry geo)
    {
        int vertexCount = geo.VertexCount;
        // Needs three position floats and three normal floats for every vertex.
        if (geo.VerticesIn != null ||
            geo.Positions.Length < vertexCount * 3 ||
            geo.Normals.Length < vertexCount * 3)
            return;
        var points = new Vector3[vertexCount];
        var packedNormals = new Vector3[vertexCount];
        for (int i = 0; i < vertexCount; ++i)
        {
            points[i] = new Vector3(geo.Positions[i * 3], geo.Positions[i * 3 + 1], geo.Positions[i * 3 + 2]);
            packedNormals[i] = new Vector3(geo.Normals[i * 3], geo.Normals[i * 3 + 1], geo.Normals[i * 3 + 2]);
        }
        var sourceArrays = new Godot.Collections.Array();
        // Godot expects one slot per ArrayType; slots left unset stay null.
        sourceArrays.Resize((int)Mesh.ArrayType.Max);
        sourceArrays[(int)Mesh.ArrayType.Vertex] = points;
        sourceArrays[(int)Mesh.ArrayType.Normal] = packedNormals;
        sourceArrays[(int)Mesh.ArrayType.Index] = Array.ConvertAll(geo.Indices, i => (int)i);
        Engine_MdlSurfaceArrays.Levels? generated = Engine_MdlAutoLod.Generate(
            points,
            geo.Indices.Length,
            sourceArrays);
        // Without generated levels the surface keeps none, so clustering starts from the full
        // index list.
        if (generated == null)
            return;
        var levels = new List<(float, uint[])>();
        foreach (KeyValuePair<Variant, Variant> entry in generated.Lods)
            levels.Add((entry.Key.AsSingle(), Array.ConvertAll(entry.Value.AsInt32Array(), i => (uint)i)));
        // Nearest level first, as the renderer reads them.
        levels.Sort((x, y) => x.Item1.CompareTo(y.Item1));
        // Only reached for a surface with no levels, so these become its whole list.
        geo.Lods.AddRange(levels);
    }

    internal static int Append(MdlGeometry geo, float[] cells)
    {
        // A non-negative ClothRecord marks cloth. These surfaces, and those with VerticesIn, are
        // left untouched and add no levels.
        if (!geo.HasBones || geo.ClothRecord >= 0 || geo.VerticesIn != null ||
            geo.Indices.Length < 3)
            return 0;
        // Clustering only ever reads these original vertices, so vertices appended for an earlier
        // cell are never clustered again, and index values past this count are skipped.
        int level0VertexCount = geo.VertexCount;
        // AppendVertices copies each of these streams by representative index, so every one must
        // cover all original vertices.
        if (geo.Positions.Length < level0VertexCount * 3 ||
            geo.Uvs.Length < level0VertexCount * 2 ||
            geo.BoneIds.Length < level0VertexCount * 4 ||
            geo.BoneWeights.Length < level0VertexCount * 4)
            return 0;
        uint[] baseIndices;
        float baseThreshold;
        if (geo.Lods.Count == 0)
        {
            baseIndices = geo.Indices;
            baseThreshold = 0f;
        }
        else
        {
            var last = geo.Lods[^1];
            baseIndices = last.Item2;
            baseThreshold = last.Item1;
        }
        int previousIndexCount = baseIndices.Length;
        int added = 0;
        foreach (float cell in cells)
        {
            // Every cell clusters the same base index list, not the level just added; the second
            // cell differs only by being coarser.
            Clustered clustered = Cluster(geo.Positions, geo.Normals, geo.Uvs, baseIndices,
                level0VertexCount, cell);
            // A level is kept only if it drops at least 30% of the indices of
            // the level above it.
            if (clustered.Indices.Length < 3 || clustered.Indices.Length > previousIndexCount * 7 / 10)
                continue;
            int first = geo.VertexCount;
            // New vertices go after all existing ones, and first is their offset for the indices
            // below.
            AppendVertices(geo, clustered);
            var indices = new uint[clustered.Indices.Length];
            for (int i = 0; i < indices.Length; ++i)
                indices[i] = (uint)(first + clustered.Indices[i]);
            // Thresholds rise strictly once there is a base. A last authored level at 0.2 with
            // cells 0.04 and 0.10 gives 0.25, then 0.3125. With no levels the base is 0, giving
            // 0.04, then 0.10.
            float distance = MathF.Max(cell, baseThreshold * KeyStep);
            geo.Lods.Add((distance, indices));
            baseThreshold = distance;
            previousIndexCount = indices.Length;
            ++added;
        }
        return added;
    }

    /// <summary>
    /// Cluster the described vertices into cells of <paramref name="cell"/> metres
    /// keyed on the quantised position and the UV, keep one representative
    /// vertex per cell, and drop the triangles the collapse made degenerate.
    ///
    /// The UV half of the key keeps texture seams apart: two materials can
    /// share a position, and a position-only key would merge them.
    ///
    /// Pure over the arrays it is handed, so it can run on synthetic
    /// geometry in tests.
    /// </summary>
    public static Clustered Cluster(ReadOnlySpan<float> positions, ReadOnlySpan<float> normals,
        ReadOnlySpan<float> uvs, ReadOnlySpan<uint> indices, int vertexCount, float cell)
    {
        var result = new Clustered();
        // The negated test also rejects NaN; both early exits return all-empty arrays.
        if (!(cell > 0f) || indices.Length < 3)
            return result;
        // Clustered normals only when the source actually has them.
        bool hasNormals = normals.Length >= vertexCount * 3;

        float inverse = 1f / cell;
        var cells = new Dictionary<(int, int, int), int>();
        var corners = new Dictionary<(int, int, int), int>();
        var cornerOf = new int[vertexCount];
        var cellOf = new int[vertexCount];
        Array.Fill(cornerOf, -1);
        // Per cell: position sum and vertex count. Per corner: its cell, the
        // normal sum, the representative vertex and its squared distance to
        // the cell centroid.
        var centroidNumerator = new List<(double X, double Y, double Z, int Count)>();
        var corner = new List<int>();
        var normal = new List<(float X, float Y, float Z)>();
        var representative = new List<int>();
        var nearest = new List<float>();

        // Trailing indices that do not complete a triangle are ignored: 10 indices give 9.
        int usable = indices.Length - indices.Length % 3;
        for (int t = 0; t < usable; t++)
        {
            int v = (int)indices[t];
            // A vertex shared by many triangles adds to its cell once, so the centroid weights
            // vertices, not triangle uses.
            if ((uint)v >= (uint)vertexCount || cornerOf[v] >= 0)
                continue;
            float px = positions[v * 3], py = positions[v * 3 + 1], pz = positions[v * 3 + 2];
            // Floor rather than truncation gives small negative coordinates their own cell: with a
            // 0.04 cell, -0.01 keys to -1 and 0.01 to 0.
            var key = ((int)MathF.Floor(px * inverse), (int)MathF.Floor(py * inverse), (int)MathF.Floor(pz * inverse));
            if (!cells.TryGetValue(key, out int position))
            {
                position = centroidNumerator.Count;
                cells[key] = position;
                centroidNumerator.Add((0, 0, 0, 0));
            }
            var sum = centroidNumerator[position];
            centroidNumerator[position] = (sum.X + px, sum.Y + py, sum.Z + pz, sum.Count + 1);
            cellOf[v] = position;
            float u = uvs[v * 2], q = uvs[v * 2 + 1];
            // With UvCells at 8, UVs 0.30 and 0.40 fall in cells 2 and 3 and become separate
            // corners.
            var cornerKey = (position, UvCell(u), UvCell(q));
            if (!corners.TryGetValue(cornerKey, out int slot))
            {
                slot = corner.Count;
                corners[cornerKey] = slot;
                corner.Add(position);
                normal.Add((0, 0, 0));
                representative.Add(v);
                nearest.Add(float.MaxValue);
            }
            cornerOf[v] = slot;
            if (hasNormals)
            {
                var n = normal[slot];
                normal[slot] = (n.X + normals[v * 3], n.Y + normals[v * 3 + 1], n.Z + normals[v * 3 + 2]);
            }
        }

        // The representative is the corner's vertex nearest its cell centroid.
        for (int v = 0; v < vertexCount; v++)
        {
            int slot = cornerOf[v];
            if (slot < 0)
                continue;
            var sum = centroidNumerator[cellOf[v]];
            float dx = positions[v * 3] - (float)(sum.X / sum.Count);
            float dy = positions[v * 3 + 1] - (float)(sum.Y / sum.Count);
            float dz = positions[v * 3 + 2] - (float)(sum.Z / sum.Count);
            float distance = dx * dx + dy * dy + dz * dz;
            // Strict less-than, so on a tie the lowest-numbered vertex stays the representative.
            if (distance < nearest[slot])
            {
                nearest[slot] = distance;
                representative[slot] = v;
            }
        }

        var seen = new HashSet<(int, int, int)>();
        var kept = new List<int>();
        var remap = new int[corner.Count];
        Array.Fill(remap, -1);
        var survivors = new List<int>();
        for (int t = 0; t < usable; t += 3)
        {
            int a = (int)indices[t], b = (int)indices[t + 1], c = (int)indices[t + 2];
            if ((uint)a >= (uint)vertexCount || (uint)b >= (uint)vertexCount || (uint)c >= (uint)vertexCount)
                continue;
            // An in-range vertex of a usable triangle always has a slot, because the first pass
            // visited every such index.
            int slotA = cornerOf[a], slotB = cornerOf[b], slotC = cornerOf[c];
            int cellA = corner[slotA], cellB = corner[slotB], cellC = corner[slotC];
            // Corners in different UV cells of one spatial cell still count as collapsed here.
            if (cellA == cellB || cellB == cellC || cellA == cellC)
                continue;
            // Rotate the corner triple so the same triangle hashes once.
            var triangle = slotA < slotB && slotA < slotC ? (slotA, slotB, slotC)
                         : slotB < slotC ? (slotB, slotC, slotA)
                                         : (slotC, slotA, slotB);
            if (!seen.Add(triangle))
                continue;
            // Indices are emitted in the unrotated corner order, so the winding survives;
            // surviving corners are numbered by first use.
            foreach (int source in new[] { slotA, slotB, slotC })
            {
                if (remap[source] < 0) { remap[source] = survivors.Count; survivors.Add(source); }
                kept.Add(remap[source]);
            }
        }
        result.Indices = kept.ToArray();
        result.Representatives = new int[survivors.Count];
        result.Positions = new float[survivors.Count * 3];
        result.Normals = new float[survivors.Count * 3];
        for (int i = 0; i < survivors.Count; i++)
        {
            int slot = survivors[i];
            int at = representative[slot];
            result.Representatives[i] = at;

            // Every corner of a cell gets the cell centroid, so corners split by UV still meet at
            // one point.
            var sum = centroidNumerator[corner[slot]];
            result.Positions[i * 3] = (float)(sum.X / sum.Count);
            result.Positions[i * 3 + 1] = (float)(sum.Y / sum.Count);
            result.Positions[i * 3 + 2] = (float)(sum.Z / sum.Count);

            // The corner's own averaged normal where it has one, else the
            // representative's, else straight up.
            var n = normal[slot];
            float length = MathF.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
            // Below this length the summed normals cancelled out or were never summed.
            if (length > 1e-6f)
            {
                n = (n.X / length, n.Y / length, n.Z / length);
            }
            else if (hasNormals)
            {
                n = (normals[at * 3], normals[at * 3 + 1], normals[at * 3 + 2]);
            }
            else
            {
                n = (0f, 1f, 0f);
            }
            result.Normals[i * 3] = n.X;
            result.Normals[i * 3 + 1] = n.Y;
            result.Normals[i * 3 + 2] = n.Z;
        }
        return result;
    }

    /// <summary>
    /// For example 0.99 gives 7, 1.0 gives 8 and -0.01 gives -1.
    /// </summary>
    static int UvCell(float value) =>
        // A NaN or huge UV would otherwise overflow the cast.
        float.IsFinite(value) ? (int)Math.Clamp(MathF.Floor(value * UvCells), -1e6f, 1e6f) : 0;

    /// <summary>
    /// Appends the cluster's vertices after the existing ones: new positions
    /// and normals, and every other attribute copied from the representative.
    /// </summary>
    static void AppendVertices(MdlGeometry geo, Clustered level)
    {
        int baseCount = geo.VertexCount;
        int[] reps = level.Representatives;
        geo.Positions = Grow(geo.Positions, 3, baseCount, level.Positions);
        // Optional streams are extended only when they already cover every vertex; otherwise they
        // stay as they were.
        if (geo.Normals.Length >= baseCount * 3)
            geo.Normals = Grow(geo.Normals, 3, baseCount, level.Normals);
        geo.Uvs = Copy(geo.Uvs, 2, baseCount, reps);
        if (geo.Tangents.Length >= baseCount * 4)
            geo.Tangents = Copy(geo.Tangents, 4, baseCount, reps);
        geo.BoneIds = Copy(geo.BoneIds, 4, baseCount, reps);
        geo.BoneWeights = Copy(geo.BoneWeights, 4, baseCount, reps);
        // SourceVertices is extended only when it holds exactly one entry per vertex.
        if (geo.SourceVertices.Length == baseCount)
            geo.SourceVertices = Copy(geo.SourceVertices, 1, baseCount, reps);
    }

    static float[] Grow(float[] head, int width, int baseCount, float[] tail)
    {
        var grown = new float[baseCount * width + tail.Length];
        // Anything in head past baseCount entries is dropped, and a shorter head leaves zeros.
        Array.Copy(head, grown, Math.Min(head.Length, baseCount * width));
        Array.Copy(tail, 0, grown, baseCount * width, tail.Length);
        return grown;
    }

    static T[] Copy<T>(T[] head, int width, int baseCount, int[] reps)
    {
        var grown = new T[(baseCount + reps.Length) * width];
        Array.Copy(head, grown, Math.Min(head.Length, baseCount * width));
        for (int i = 0; i < reps.Length; i++)
            Array.Copy(head, reps[i] * width, grown, (baseCount + i) * width, width);
        return grown;
    }

    public sealed class Clustered
    {
        /// <summary>
        /// For each output vertex: the source vertex its other attributes come from, plus three
        /// position floats and three normal floats. Indices hold three entries per triangle into
        /// these.
        /// </summary>
        public int[] Representatives = Array.Empty<int>();
        public float[] Positions = Array.Empty<float>();
        public float[] Normals = Array.Empty<float>();
        public int[] Indices = Array.Empty<int>();
    }
}
