using System;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Models;
using Godot;

namespace Peldelix.AndroidRuntime;

/// Joins the LOD tables of mesh surfaces that draw as one, on the phone, when the option is chosen.
public static class AndroidBodyMerge
{
    public const string Key = "android_body_merge_any_lods";

    /// <summary>
    /// Read once per process; config changes after the first read are not seen.
    /// </summary>
    public static bool AnyLods => Chosen.Value;

    public static bool Wanted(IReadOnlyDictionary<string, string> values)
        => Engine_PeldelixConfig.Bool(values, Key, true);

    private static readonly Lazy<bool> Chosen = new(Read);

    private static bool Read()
    {
        // Off the phone this is always false, whatever the config says.
        if (!Engine_Platform.IsAndroid)
            return false;
        // A config that fails to read counts as chosen, the same as a missing key.
        try { return Wanted(Engine_PeldelixConfig.Read(out _)); }
        catch (Exception) { return true; }
    }

    /// The LOD table for a surface built from the group's pieces. Null when no piece has any LODs.
    public static Godot.Collections.Dictionary JoinedLods(ArrayMesh source, List<int> group)
    {
        var pieces = new List<Piece>(group.Count);
        foreach (var index in group)
        {
            var arrays = Engine_MdlSurfaceArrays.Of(source, index, nameof(JoinedLods));
            pieces.Add(new Piece(arrays[(int)ArrayMesh.ArrayType.Index].AsInt32Array(),
                Engine_MdlSurfaceArrays.VertexCount(source, index),
                LevelsOf(Engine_MdlMesh.SurfaceLods(source, index))));
        }
        var joined = Join(pieces);
        if (joined is null)
            return null;
        var lods = new Godot.Collections.Dictionary();
        foreach (var (distance, indices) in joined)
            lods[distance] = indices;
        return lods;
    }

    /// One LOD table for several pieces that draw as one: at each distance any piece has a level
    /// for, every piece gives its last level at or before that distance, or all its indices when it
    /// has none, moved past the vertices of the pieces before it. Null when no piece has any LODs.
    public static List<(float Distance, int[] Indices)> Join(IReadOnlyList<Piece> pieces)
    {
        // A sorted union of every piece's LOD distances; distances shared by several pieces appear
        // once.
        var boundaries = new SortedSet<float>();
        foreach (var piece in pieces)
            foreach (var distance in piece.Levels.Keys)
                boundaries.Add(distance);
        if (boundaries.Count == 0)
            return null;

        var levels = new List<(float Distance, int[] Indices)>(boundaries.Count);
        var indices = new List<int>();
        foreach (var boundary in boundaries)
        {
            // The buffer is reused across boundaries; ToArray gives each level its own copy.
            indices.Clear();
            var offset = 0;
            foreach (var piece in pieces)
            {
                var current = piece.Indices;
                foreach (var (distance, level) in piece.Levels)
                {
                    // Relies on Levels being ascending: the first distance past the boundary ends
                    // the search.
                    if (distance > boundary)
                        break;
                    current = level;
                }
                foreach (var index in current)
                    indices.Add(offset + index);
                offset += piece.Vertices;
            }
            levels.Add((boundary, indices.ToArray()));
        }
        return levels;
    }

    private static SortedList<float, int[]> LevelsOf(Godot.Collections.Dictionary lods)
    {
        var levels = new SortedList<float, int[]>();
        if (lods is null)
            return levels;
        foreach (var pair in lods)
            levels[pair.Key.AsSingle()] = pair.Value.AsInt32Array();
        return levels;
    }

    /// `Levels` is ascending.
    public readonly record struct Piece(int[] Indices, int Vertices, SortedList<float, int[]> Levels);
}
