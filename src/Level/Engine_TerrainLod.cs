using System;
using System.Collections.Generic;
using System.Threading;
using Godot;

namespace Peldelix.Level;

/// <summary>
/// Coarser levels for a ground grid surface: each level keeps every 2nd, 4th, 8th... row and column
/// inside the surface, while its border keeps every vertex, so neighbouring chunks (which share
/// their border row) never open a seam whatever levels they draw. A level's key is its largest
/// height error against the full grid, the edge length Godot compares against the view. Levels that
/// save less than half of the previous level's triangles are not kept, and at most MaxLevels are.
/// </summary>
public static class Engine_TerrainLod
{
    public const int MaxLevels = 4;

    private static int _surfacesWithLods;

    /// <summary>Surfaces that kept at least one coarser level.</summary>
    public static int SurfacesWithLods => Volatile.Read(ref _surfacesWithLods);

    /// <summary>
    /// The levels of a row-major grid surface (its first triangle is 0, width, 1 as the grid
    /// builders write it), or null when the surface is not such a grid or no level is worth
    /// keeping.
    /// </summary>
    public static Godot.Collections.Dictionary? For(ArrayMesh mesh, Godot.Collections.Array arrays,
        Vector3[] positions, Vector3[] normals, int[] indices)
    {
        if (indices.Length < 6 || indices[0] != 0 || indices[2] != 1)
            return null;
        int width = indices[1];
        if (width < 3 || positions.Length % width != 0)
            return null;
        int height = positions.Length / width;
        if (height < 3 || indices.Length != (width - 1) * (height - 1) * 6)
            return null;

        Godot.Collections.Dictionary? lods = null;
        int previousTriangles = indices.Length / 3;
        float previousError = 0f;
        for (int level = 1, step = 2; level <= MaxLevels && step < Math.Max(width, height) - 1; level++, step *= 2)
        {
            int[] coarse = Build(width, height, step);
            int triangles = coarse.Length / 3;
            if (triangles * 2 > previousTriangles)
                break;
            float error = MathF.Max(HeightError(positions, width, height, step), previousError * 1.001f + 1e-4f);
            lods ??= new Godot.Collections.Dictionary();
            lods[error] = coarse;
            previousTriangles = triangles;
            previousError = error;
        }
        if (lods != null)
            Interlocked.Increment(ref _surfacesWithLods);
        return lods;
    }

    /// <summary>
    /// One level's triangles: a coarse cell per step-sized block, fanned from its top-left corner
    /// over its outline, which holds every vertex along the surface border.
    /// </summary>
    private static int[] Build(int width, int height, int step)
    {
        var result = new List<int>();
        var outline = new List<(int X, int Z)>();
        for (int z0 = 0; z0 < height - 1; z0 += step)
        {
            int z1 = Math.Min(z0 + step, height - 1);
            for (int x0 = 0; x0 < width - 1; x0 += step)
            {
                int x1 = Math.Min(x0 + step, width - 1);
                outline.Clear();
                // Top-left, down the left edge, along the bottom, up the right, back along the
                // top: the order the grid's own triangles wind in.
                for (int z = z0; z < z1; z += x0 == 0 ? 1 : z1 - z0) outline.Add((x0, z));
                for (int x = x0; x < x1; x += z1 == height - 1 ? 1 : x1 - x0) outline.Add((x, z1));
                for (int z = z1; z > z0; z -= x1 == width - 1 ? 1 : z1 - z0) outline.Add((x1, z));
                for (int x = x1; x > x0; x -= z0 == 0 ? 1 : x1 - x0) outline.Add((x, z0));
                var anchor = outline[0];
                for (int i = 1; i + 1 < outline.Count; i++)
                {
                    var a = outline[i];
                    var b = outline[i + 1];
                    // Points on an edge through the anchor make no area.
                    if ((a.X == anchor.X && b.X == anchor.X) || (a.Z == anchor.Z && b.Z == anchor.Z))
                        continue;
                    result.Add(anchor.Z * width + anchor.X);
                    result.Add(a.Z * width + a.X);
                    result.Add(b.Z * width + b.X);
                }
            }
        }
        return result.ToArray();
    }

    /// <summary>The largest height difference between the grid and its coarse cells' bilinear surface.</summary>
    private static float HeightError(Vector3[] positions, int width, int height, int step)
    {
        float error = 0f;
        for (int z = 0; z < height; z++)
        {
            int z0 = Math.Min(z / step * step, height - 1), z1 = Math.Min(z0 + step, height - 1);
            float tz = z1 > z0 ? (float)(z - z0) / (z1 - z0) : 0f;
            for (int x = 0; x < width; x++)
            {
                int x0 = Math.Min(x / step * step, width - 1), x1 = Math.Min(x0 + step, width - 1);
                float tx = x1 > x0 ? (float)(x - x0) / (x1 - x0) : 0f;
                float top = Mathf.Lerp(positions[z0 * width + x0].Y, positions[z0 * width + x1].Y, tx);
                float bottom = Mathf.Lerp(positions[z1 * width + x0].Y, positions[z1 * width + x1].Y, tx);
                error = MathF.Max(error, MathF.Abs(positions[z * width + x].Y - Mathf.Lerp(top, bottom, tz)));
            }
        }
        return error;
    }
}
