/*
 * When the Android config asks for it, builds per-surface LOD index sets that contain only
 * fur-shell triangles. Cut walks each LOD level's triangle list and keeps the triangles whose
 * three vertices all pass the fur test. It remaps their indices into the shell mesh through map
 * and records the levels that come out smaller than the full shell. The count of added levels is
 * updated with interlocked operations so that several threads can call For.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime;

public static class AndroidFurShellLods
{
    public const string Key = "android_fur_shell_lods";
    /// <summary>
    /// ExecutionAndPublication makes Read run only once, even when several threads read On for the
    /// first time together.
    /// </summary>
    private static readonly Lazy<bool> Chosen = new(Read, LazyThreadSafetyMode.ExecutionAndPublication);
    private static int _levels;
    public static bool On => Chosen.Value;
    /// <summary>
    /// The volatile read pairs with the interlocked increment in Cut.
    /// </summary>
    public static int LevelsAdded => Volatile.Read(ref _levels);
    public static bool Wanted(IReadOnlyDictionary<string, string> values) => Engine_PeldelixConfig.Bool(values, AndroidFurShellLods.Key);

    private static bool Read()
    {
        if (!Engine_Platform.IsAndroid)
        {
            return false;
        }
        try
        {
            return Wanted(Engine_PeldelixConfig.Read(out string _));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when the option is off; otherwise it passes the source surface's LOD table to
    /// Cut.
    /// </summary>
    public static Godot.Collections.Dictionary For(ArrayMesh source, int surface, Func<int, bool> fur, Func<int, int> map, int shellIndices)
    {
        if (!On)
        {
            return null;
        }
        return AndroidFurShellLods.Cut(Engine_MdlMesh.SurfaceLods(source, surface), fur, map, shellIndices);
    }

    public static Godot.Collections.Dictionary Cut(Godot.Collections.Dictionary levels, Func<int, bool> fur, Func<int, int> map, int shellIndices)
    {
        // Null is returned both when there are no LODs and when no level qualifies, so callers
        // must handle null.
        if (levels == null || levels.Count == 0)
        {
            return null;
        }
        Godot.Collections.Dictionary built = null;
        List<int> keep = new();
        foreach (KeyValuePair<Variant, Variant> level in levels)
        {
            keep.Clear();
            int[] indices = level.Value.AsInt32Array();
            // The i + 2 < Length condition drops a trailing partial triangle.
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                int a = indices[i];
                int b = indices[i + 1];
                int c = indices[i + 2];
                if (fur(a) && fur(b) && fur(c))
                {
                    keep.Add(map(a));
                    keep.Add(map(b));
                    keep.Add(map(c));
                }
            }
            // A level is kept only if it has at least one triangle and fewer indices than the full
            // shell. With a 300-index shell, a level keeping 150 is stored, while one keeping 300
            // is dropped because it reduces nothing. Stored levels keep the source keys.
            if (keep.Count >= 3 && keep.Count < shellIndices)
            {
                built ??= new Godot.Collections.Dictionary();
                // ToArray copies the indices because keep is reused for the next level.
                built[level.Key] = keep.ToArray();
                Interlocked.Increment(ref _levels);
            }
        }
        return built;
    }
}
