using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Android index reordering for the post-transform vertex cache (android_optimize_index_order):
/// an opaque surface's triangles, and those of each of its LOD levels, are put in an order that
/// reuses recently shaded vertices, so a tile-based GPU shades fewer of them. Only the order
/// changes: the same triangles, each with its own winding. Blended surfaces keep the order they
/// were authored in, since that order is their draw order.
/// </summary>
public static class AndroidIndexOrder
{
    public const string Key = "android_optimize_index_order";

    // The scoring follows the linear-speed vertex cache optimisation: a 32-entry LRU cache, the
    // last triangle's three vertices at a fixed score, older entries decaying with their position,
    // and a boost for vertices with few triangles left so no vertex is stranded.
    private const int CacheSize = 32;
    private const float CacheDecayPower = 1.5f;
    private const float LastTriangleScore = 0.75f;
    private const float ValenceBoostScale = 2.0f;
    private const float ValenceBoostPower = 0.5f;

    private static bool? _enabled;

    /// <summary>True on Android when the config switch is on; read once per launch.</summary>
    private static bool Enabled => _enabled ??= ReadEnabled();

    private static bool ReadEnabled()
    {
        if (!Engine_Platform.IsAndroid)
        {
            return false;
        }
        try
        {
            return Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), Key, false);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reorders the surface's index array and every LOD level's indices in place, when the switch
    /// is on and the material is not blended.
    /// </summary>
    public static void Apply(MdlMaterial? material, Godot.Collections.Array arrays, Engine_MdlSurfaceArrays.Levels? levels)
    {
        if (!Enabled || Blended(material))
        {
            return;
        }

        int[] indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
        if (indices.Length < 6)
        {
            return;
        }
        arrays[(int)Mesh.ArrayType.Index] = Optimize(indices);

        if (levels == null)
        {
            return;
        }
        var reordered = new List<(float Key, int[] Indices)>(levels.Lods.Count);
        foreach (var (key, value) in levels.Lods)
        {
            reordered.Add((key.AsSingle(), Optimize(value.AsInt32Array())));
        }
        // Add replaces the level under the same key, with the same triangle count.
        foreach (var (key, lodIndices) in reordered)
        {
            levels.Add(key, lodIndices);
        }
    }

    // As the material builder decides it: translucency is read from the diffuse file's header.
    private static bool Blended(MdlMaterial? material) =>
        material != null && !string.IsNullOrWhiteSpace(material.Diffuse)
        && Engine_TexLibrary.IsTranslucent(material.Diffuse, Engine_BnkMeshLoader.ReadTextureHeader);

    /// <summary>
    /// The triangle list's indices in vertex-cache order: every triangle once, each with its three
    /// indices as they were. A list whose length is not a multiple of three, or with a negative
    /// index, is returned unchanged.
    /// </summary>
    public static int[] Optimize(int[] indices)
    {
        int triangleCount = indices.Length / 3;
        if (indices.Length % 3 != 0 || triangleCount < 2)
        {
            return indices;
        }
        int vertexCount = 0;
        foreach (int index in indices)
        {
            if (index < 0)
            {
                return indices;
            }
            vertexCount = Math.Max(vertexCount, index + 1);
        }

        // Each vertex's triangles, as one flat list with offsets.
        var remaining = new int[vertexCount];
        foreach (int index in indices)
        {
            remaining[index]++;
        }
        var offsets = new int[vertexCount + 1];
        for (int v = 0; v < vertexCount; v++)
        {
            offsets[v + 1] = offsets[v] + remaining[v];
        }
        var adjacency = new int[indices.Length];
        var fill = (int[])offsets.Clone();
        for (int t = 0; t < triangleCount; t++)
        {
            for (int k = 0; k < 3; k++)
            {
                adjacency[fill[indices[t * 3 + k]]++] = t;
            }
        }

        var vertexScore = new float[vertexCount];
        for (int v = 0; v < vertexCount; v++)
        {
            vertexScore[v] = Score(-1, remaining[v]);
        }

        var emitted = new bool[triangleCount];
        var output = new int[indices.Length];
        var cache = new List<int>(CacheSize + 3);
        var next = new List<int>(CacheSize + 3);
        int scan = 0;
        int best = -1;
        for (int written = 0; written < triangleCount; written++)
        {
            if (best < 0)
            {
                // A dead end: nothing in the cache has a triangle left, so the next triangle in
                // the original order starts afresh.
                while (emitted[scan])
                {
                    scan++;
                }
                best = scan;
            }

            emitted[best] = true;
            next.Clear();
            for (int k = 0; k < 3; k++)
            {
                int v = indices[best * 3 + k];
                output[written * 3 + k] = v;
                next.Add(v);
                // The emitted triangle leaves this vertex's remaining list.
                int start = offsets[v], end = offsets[v] + remaining[v];
                for (int i = start; i < end; i++)
                {
                    if (adjacency[i] == best)
                    {
                        adjacency[i] = adjacency[end - 1];
                        break;
                    }
                }
                remaining[v]--;
            }
            foreach (int v in cache)
            {
                if (!next.Contains(v))
                {
                    next.Add(v);
                }
            }
            // Vertices pushed past the cache's end lose their cache score.
            for (int i = CacheSize; i < next.Count; i++)
            {
                vertexScore[next[i]] = Score(-1, remaining[next[i]]);
            }
            if (next.Count > CacheSize)
            {
                next.RemoveRange(CacheSize, next.Count - CacheSize);
            }
            (cache, next) = (next, cache);
            for (int i = 0; i < cache.Count; i++)
            {
                vertexScore[cache[i]] = Score(i, remaining[cache[i]]);
            }

            // Only triangles of cached vertices changed score; the best of them goes next.
            best = -1;
            float bestScore = float.NegativeInfinity;
            foreach (int v in cache)
            {
                for (int i = offsets[v], end = offsets[v] + remaining[v]; i < end; i++)
                {
                    int t = adjacency[i];
                    float score = vertexScore[indices[t * 3]] + vertexScore[indices[t * 3 + 1]] + vertexScore[indices[t * 3 + 2]];
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = t;
                    }
                }
            }
        }
        return output;
    }

    private static float Score(int cachePosition, int remainingTriangles)
    {
        if (remainingTriangles == 0)
        {
            return -1f;
        }
        float score = 0f;
        if (cachePosition >= 0)
        {
            score = cachePosition < 3
                ? LastTriangleScore
                : MathF.Pow(1f - (cachePosition - 3) / (float)(CacheSize - 3), CacheDecayPower);
        }
        return score + ValenceBoostScale * MathF.Pow(remainingTriangles, -ValenceBoostPower);
    }
}
