/*
 * Picks triangle subsets for coarser levels of detail by dropping whole small disconnected pieces
 * of a mesh. Places joins vertices into pieces with union-find over triangles, optionally welding
 * vertices at equal positions. It gives every triangle of a small piece the same pseudo-random
 * value in [0,1), and -1 to triangles of larger pieces. Build keeps the triangles whose value
 * falls below each level's threshold, so larger pieces survive every level. IsTrunk reuses the
 * grouping to flag meshes made mostly of large pieces. Feature flags are read from config once, at
 * type initialization.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Models;

/// <summary>Decimated billboard-LOD triangle subsets for mid/distant foliage.</summary>
public static class Engine_TreeCardLods
{
    public const int CardTriangles = 4;
    public const float TrunkShare = 0.7f;
    public const string ClusterKey = "tree_cluster_lod";
    /// <summary>
    /// Minimum triangle count for Build, and the piece-size limit IsTrunk passes to Places.
    /// </summary>
    public const int ClusterTriangles = 32;
    public const string TrunkKey = "tree_trunk_lod";
    public static bool Enabled { get; } = ReadEnabled();
    public static bool FarLevelsEnabled { get; } = ReadFarLevels();
    /// <summary>
    /// Auto-property initializers run in textual order; ReadClusters reads Enabled, so Enabled must
    /// stay declared above this line.
    /// </summary>
    public static bool ClustersEnabled { get; } = ReadClusters();
    public static bool TrunksEnabled { get; } = ReadTrunks();

    /// <summary>
    /// Max is the exclusive upper bound on a triangle's value for it to be kept; Keep times extent
    /// gives the level's MaxPixels.
    /// </summary>
    private static readonly (float Max, float Keep)[] Levels = [(0.5f, 0.04f), (0.25f, 0.08f)];
    private static readonly (float Max, float Keep)[] FarLevels = [(0.5f, 0.04f), (0.25f, 0.08f), (0.125f, 0.16f), (0.0625f, 0.32f)];

    /// <summary>
    /// Passes no positions, so Places does no welding.
    /// </summary>
    public static List<(float MaxPixels, int[] Indices)> Build(
        ReadOnlySpan<int> indices, int vertexCount, float extent, bool far = false) => Build(indices, vertexCount, extent, far, default, CardTriangles);

    /// <summary>
    /// Returns an empty list for fewer than 32 triangles, a non-positive or non-finite extent, or
    /// an out-of-range index. A level is added only if it keeps at most 70% of the last added
    /// level's triangles and keeps at least one. For example, from 1000 triangles the first level
    /// needs 700 or fewer, and the next needs 70% of what the first kept.
    /// </summary>
    public static List<(float MaxPixels, int[] Indices)> Build(
        ReadOnlySpan<int> indices, int vertexCount, float extent, bool far, ReadOnlySpan<Godot.Vector3> positions, int cardTriangles)
    {
        var list = new List<(float, int[])>();
        int triangles = indices.Length / 3;
        if (triangles < ClusterTriangles || extent <= 0f || !float.IsFinite(extent))
        {
            return list;
        }

        var level = Places(indices, vertexCount, positions, cardTriangles);
        if (level is null)
        {
            return list;
        }

        var kept = new int[triangles * 3];
        int bestTriangles = triangles;
        foreach (var item in far ? FarLevels : Levels)
        {
            int count = 0;
            for (int i = 0; i < triangles; i++)
            {
                if (level[i] >= item.Max)
                {
                    continue;
                }

                kept[count++] = indices[i * 3];
                kept[count++] = indices[i * 3 + 1];
                kept[count++] = indices[i * 3 + 2];
            }

            if (count / 3 <= bestTriangles * 7 / 10 && count > 0)
            {
                // With extent 200, the default levels get MaxPixels of 8 and 16.
                list.Add((item.Keep * extent, kept.AsSpan(0, count).ToArray()));
                bestTriangles = count / 3;
            }
        }

        return list;
    }

    private static float[] Places(
        ReadOnlySpan<int> indices, int vertexCount, ReadOnlySpan<Godot.Vector3> positions, int cardTriangles)
    {
        int triangles = indices.Length / 3;
        if (vertexCount <= 0)
        {
            return null;
        }

        var parent = new int[vertexCount];
        for (int v = 0; v < vertexCount; v++)
        {
            parent[v] = v;
        }

        // Vertices with exactly equal positions join the first vertex seen there, so pieces split
        // only in the index buffer still group together.
        if (positions.Length == vertexCount)
        {
            var seen = new Dictionary<Godot.Vector3, int>(vertexCount);
            for (int v = 0; v < vertexCount; v++)
            {
                if (!seen.TryAdd(positions[v], v))
                {
                    parent[v] = seen[positions[v]];
                }
            }
        }

        for (int tri = 0; tri < triangles; tri++)
        {
            int a = indices[tri * 3];
            int b = indices[tri * 3 + 1];
            int c = indices[tri * 3 + 2];
            // The uint cast also rejects negative indices; returning null makes Build return empty
            // and IsTrunk return false.
            if ((uint)a >= vertexCount || (uint)b >= vertexCount || (uint)c >= vertexCount)
            {
                return null;
            }

            parent[Find(a)] = Find(b);
            parent[Find(b)] = Find(c);
        }

        var size = new int[vertexCount];
        var first = new int[vertexCount];
        var triPlace = new int[triangles];
        for (int tri = 0; tri < triangles; tri++)
        {
            int root = Find(indices[tri * 3]);
            triPlace[tri] = root;
            // Counts triangles per piece and records each piece's lowest triangle index.
            if (size[root]++ == 0)
            {
                first[root] = tri;
            }
        }

        var level = new float[triangles];
        for (int tri = 0; tri < triangles; tri++)
        {
            int place = triPlace[tri];
            // Seeding from the piece's first triangle gives all its triangles one shared value, so
            // a piece is kept or dropped whole.
            level[tri] = size[place] <= cardTriangles ? Hash01(first[place]) : -1f;
        }

        return level;

        // Path halving: each step points a vertex at its grandparent, shortening later lookups.
        int Find(int v)
        {
            while (parent[v] != v)
            {
                parent[v] = parent[parent[v]];
                v = parent[v];
            }

            return v;
        }
    }

    public static bool IsTrunk(ReadOnlySpan<int> indices, int vertexCount, ReadOnlySpan<Godot.Vector3> positions)
    {
        if (indices.Length < 3 || positions.Length != vertexCount)
        {
            return false;
        }

        var level = Places(indices, vertexCount, positions, ClusterTriangles);
        if (level is null)
        {
            return false;
        }

        int trunk = 0;
        foreach (float item in level)
        {
            if (item < 0f)
            {
                trunk++;
            }
        }

        // For example, 100 triangles need at least 70 in pieces with more than 32 triangles.
        return trunk >= level.Length * TrunkShare;
    }

    /// <summary>
    /// Fractional part of id times a fixed constant; id 0 gives 0, kept at every level, while id 1
    /// gives about 0.618, dropped at every level.
    /// </summary>
    private static float Hash01(int id)
    {
        return (float)(id * 0.6180339887498949 % 1.0);
    }

    /// <summary>
    /// Any config failure turns the flag off; ReadEnabled instead falls back to whether the
    /// platform is Android.
    /// </summary>
    private static bool ReadClusters()
    {
        try
        {
            return Enabled && Core.Engine_PeldelixConfig.Bool(Core.Engine_PeldelixConfig.Read(out _), ClusterKey, false);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool ReadTrunks()
    {
        try
        {
            return Core.Engine_PeldelixConfig.Bool(Core.Engine_PeldelixConfig.Read(out _), TrunkKey, false);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool ReadFarLevels()
    {
        try
        {
            return Core.Engine_PeldelixConfig.Bool(Core.Engine_PeldelixConfig.Read(out _), "tree_card_far_levels", false);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool ReadEnabled()
    {
        try
        {
            return Core.Engine_PeldelixConfig.Bool(Core.Engine_PeldelixConfig.Read(out _), "tree_card_lod", Core.Engine_Platform.IsAndroid);
        }
        catch (Exception)
        {
            return Core.Engine_Platform.IsAndroid;
        }
    }
}
