/*
 * Builds simplified index buffers (levels of detail) for triangle surfaces with Godot's
 * SurfaceTool, gated by config flags that are read once and cached, with any read failure falling
 * back to the default. Far and Skinned are false whenever Enabled is false. GenerateFor simplifies
 * the coarsest tier first and keeps only levels that cut indices by at least 30% against the
 * previous kept level.
 */
using System;
using System.Threading;
using Godot;
using Godot.Collections;
using Peldelix.Core;
using Array = Godot.Collections.Array;

namespace Peldelix.Models;

public static class Engine_MdlAutoLod
{
    public const string FarKey = "mesh_auto_lod_far";
    /// <summary>
    /// Tier errors, finest first; each is later multiplied by the longest bounding-box side to give
    /// that level's switch distance.
    /// </summary>
    static readonly float[] Errors = [0.002f, 0.008f, 0.03f];
    static readonly float[] FarErrors = [0.002f, 0.008f, 0.03f, 0.08f, 0.2f];
    public static float[] ErrorsFor(bool far) => far ? FarErrors : Errors;
    static bool? _far; // off unless the user opts in
    /// <summary>
    /// The ??= caches false as well as true, so config changes after the first read are not seen.
    /// </summary>
    public static bool Far => _far ??= Enabled && ReadFar();
    static bool ReadFar() { try { return Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), FarKey, false); } catch (Exception) { return false; } }
    static int _generated;
    /// <summary>
    /// Read with Volatile because GenerateFor increments it with Interlocked.
    /// </summary>
    public static int Generated => Volatile.Read(ref _generated);
    static bool? _enabled;
    public static bool Enabled => _enabled ??= ReadEnabled();
    static bool? _skinned;
    public static bool Skinned => _skinned ??= Enabled && ReadSkinned();
    public const string SkinnedKey = "mesh_auto_lod_skinned";
    static bool ReadSkinned() { try { return Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), SkinnedKey, false); } catch (Exception) { return false; } }

    // Android generates by default; the mesh_auto_lod config key overrides.
    static bool ReadEnabled()
    {
        try { return Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "mesh_auto_lod", Engine_Platform.IsAndroid); }
        catch (Exception) { return Engine_Platform.IsAndroid; }
    }

    internal static Engine_MdlSurfaceArrays.Levels? Generate(ReadOnlySpan<Vector3> vertices, int indexCount, Array surface)
        => GenerateFor(vertices, indexCount, surface, Far);

    // Levels with >=30% index reduction only. Generated coarsest first so the finer ones can be skipped early.
    // 'far' adds the two extra coarse tiers for distance passes.
    internal static Engine_MdlSurfaceArrays.Levels? GenerateFor(ReadOnlySpan<Vector3> vertices, int indexCount, Array surface, bool far, int minIndices = 600)
    {
        // An empty span would also make vertices[0] below throw.
        if (indexCount < minIndices || vertices.Length == 0) return null;
        var mn = vertices[0]; var mx = vertices[0];
        foreach (var v in vertices) { mn = mn.Min(v); mx = mx.Max(v); }
        var ext = mx - mn;
        float diag = MathF.Max(ext.X, MathF.Max(ext.Y, ext.Z));
        // The negated test also rejects NaN; a zero extent, with every vertex at one point, would
        // give every level a zero distance.
        if (!(diag > 0f)) return null;
        // Only positions, normals and indices are handed to the simplifier.
        var cols = new Array();
        // Slots that are not copied stay null, so only positions, normals and indices reach the
        // simplifier.
        cols.Resize((int)Mesh.ArrayType.Max);
        cols[(int)Mesh.ArrayType.Vertex] = surface[(int)Mesh.ArrayType.Vertex];
        cols[(int)Mesh.ArrayType.Normal] = surface[(int)Mesh.ArrayType.Normal];
        cols[(int)Mesh.ArrayType.Index] = surface[(int)Mesh.ArrayType.Index];
        using var st = new SurfaceTool();
        st.CreateFromArrays(cols, Mesh.PrimitiveType.Triangles);
        GC.KeepAlive(cols);
        var errs = ErrorsFor(far);
        var gen = new int[errs.Length][];
        for (int i = errs.Length - 1; i >= 0; i--)
        {
            // The 3 is the target index count, so the error threshold is what stops
            // simplification.
            var idx = st.GenerateLod(errs[i], 3);
            gen[i] = idx;
            // With 1000 indices, a result of 750 is above 700, so no finer tier can reach a 30%
            // cut; their gen entries stay null and are skipped below.
            if (idx.Length > indexCount * 7 / 10 && idx.Length < indexCount) break; // finer levels won't qualify either
        }
        Engine_MdlSurfaceArrays.Levels? levels = null;
        int lastLen = indexCount;
        for (int i = 0; i < errs.Length; i++)
        {
            var idx = gen[i];
            // Example: 1000 indices, tiers giving 600, 450 and 200 keep 600 (at most 700), skip
            // 450 (over 420) and keep 200; at least 3 indices means one triangle.
            if (idx != null && idx.Length >= 3 && idx.Length <= lastLen * 7 / 10) // >=30% reduction vs last kept, not vs original
            {
                levels ??= new();
                // A longest side of 4 with error 0.008 gives distance 0.032.
                levels.Add(errs[i] * diag, idx); // LodDistance = error * longest AABB side
                lastLen = idx.Length;
            }
        }
        // Counts surfaces, not levels.
        if (levels != null) Interlocked.Increment(ref _generated);
        return levels;
    }
}
