using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Godot;

using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Entities;

/// <summary>
///     Variants of a model's mesh with some surfaces hidden. Hidden surfaces are dropped. Visible surfaces that share
///     a mergeable shader material, a vertex layout and their LOD keys are joined into one surface, and each group
///     keeps its material slot. A variant carries the whole source mesh's bounds.
/// </summary>
public static class Engine_BodyVariants
{
    // Variants are cached per source mesh, keyed by the hidden-surface mask, for as long as the source mesh lives.

    #region Constants

    /// <summary>When off, no variants are built and every node shows its source mesh.</summary>
    public static bool Enabled = true;

    /// <summary>Shaders whose surfaces may be joined with other surfaces of the same material.</summary>
    private static readonly HashSet<string> MergeableShaders = new(StringComparer.Ordinal)
    {
        "res://src/Engine/material/standard_material.gdshader",
        "res://src/Engine/material/standard_material_culled.gdshader",
        "res://src/Engine/material/standard_material_wind.gdshader"
    };

    #endregion

    #region Fields

    /// <summary>
    /// Each source mesh maps to its variants keyed by hidden-surface mask. Entries go away with the
    /// source mesh. A null result is stored like any other, so a mask that changes nothing is not
    /// examined again.
    /// </summary>
    private static readonly ConditionalWeakTable<ArrayMesh, Dictionary<UInt128, ArrayMesh>> Cache = new();
    /// <summary>
    /// Holds the last source and variant noted per node, for as long as the node lives. A later
    /// note replaces the earlier one.
    /// </summary>
    private static readonly ConditionalWeakTable<MeshInstance3D, StrongBox<(ArrayMesh Source, ArrayMesh Variant)>> Shown = new();

    #endregion

    #region Properties

    /// <summary>Counts of variants built and of source surfaces dropped or merged away.</summary>
    public static int Built, SurfacesRemoved;

    #endregion

    #region Functions

    /// <summary>The source model's mesh this instance is currently showing, or null when it shows the model's own mesh.</summary>
    public static ArrayMesh? SourceOf(MeshInstance3D node)
    {
        // A record is ignored once the node's mesh is no longer the noted variant, so a mesh set
        // elsewhere is not mistaken for a variant.
        if (!Shown.TryGetValue(node, out StrongBox<(ArrayMesh Source, ArrayMesh Variant)>? shown) || node.Mesh != shown.Value.Variant)
        {
            return null;
        }

        return shown.Value.Source;
    }

    /// <summary>As <see cref="SourceOf(MeshInstance3D)" />, tested against the given mesh instead of the node's current one.</summary>
    public static ArrayMesh? SourceOf(MeshInstance3D node, Mesh mesh)
    {
        if (!Shown.TryGetValue(node, out StrongBox<(ArrayMesh Source, ArrayMesh Variant)>? shown) || mesh != shown.Value.Variant)
        {
            return null;
        }

        return shown.Value.Source;
    }

    /// <summary>The source mesh of the variant this node is showing, or the node's own mesh when it shows none.</summary>
    public static Mesh? SourceMesh(MeshInstance3D node) => SourceOf(node) ?? node.Mesh;

    /// <summary>
    /// Returns null when variants are off, when the source has more than 128 surfaces, or when
    /// hiding and merging would change nothing. Callers then show the source mesh.
    /// </summary>
    public static ArrayMesh? For(ArrayMesh source, UInt128 hidden)
    {
        // Nothing is cached while off, so switching back on builds from scratch.
        if (!Enabled)
        {
            return null;
        }
        Dictionary<UInt128, ArrayMesh> forSource = Cache.GetOrCreateValue(source);
        // The lock is per source mesh: one source's variants are built one at a time, while
        // different sources do not wait on each other.
        lock (forSource)
        {
            if (!forSource.TryGetValue(hidden, out ArrayMesh? variant))
            {
                variant = Build(source, hidden);
                forSource[hidden] = variant;
            }
            return variant;
        }
    }

    /// <summary>The source and variant last noted for this node.</summary>
    public static bool TryGetShown(MeshInstance3D node, out ArrayMesh? source, out ArrayMesh? variant)
    {
        // True whenever a note exists, even if the node now shows another mesh; unlike SourceOf,
        // this does not compare meshes.
        if (Shown.TryGetValue(node, out StrongBox<(ArrayMesh, ArrayMesh)>? shown))
        {
            (source, variant) = shown.Value;
            return true;
        }
        source = variant = null;
        return false;
    }

    public static void NoteShown(MeshInstance3D node, ArrayMesh source, ArrayMesh? variant)
        => Shown.AddOrUpdate(node, new StrongBox<(ArrayMesh, ArrayMesh)>((source, variant)));

    #endregion

    #region Private

    /// <summary>
    /// Bit n of the mask hides surface n. For example, a mask of 0b101 hides surfaces 0 and 2.
    /// </summary>
    private static ArrayMesh? Build(ArrayMesh source, UInt128 hidden)
    {
        int count = source.GetSurfaceCount();
        // The 128-bit mask cannot name more surfaces than this.
        if (count > 128)
        {
            return null;
        }
        // Visible triangle surfaces with a mergeable shader, an indexed layout and matching LOD keys are grouped by
        // material and layout; every other visible surface gets a group of its own.
        Dictionary<(Material?, string, string), int> groupOf = new();
        List<List<int>> groups = new();
        int skipped = 0;
        for(int surface = 0; surface < count; surface++)
        {
            if ((hidden & (UInt128.One << surface)) != UInt128.Zero)
            {
                continue;
            }
            // Counts the surfaces that stay visible, so it is zero only when every surface is
            // hidden.
            skipped += 1;
            Material? material = source.SurfaceGetMaterial(surface);
            if (material is not ShaderMaterial shaderMaterial || shaderMaterial.Shader is not { } shader
                || !MergeableShaders.Contains(Engine_ShaderVariant.FullPathOf(Engine_ShaderSpecialisation.PathOf(shader)))
                || source.SurfaceGetPrimitiveType(surface) != Mesh.PrimitiveType.Triangles)
            {
                groups.Add(new List<int> {surface});
                continue;
            }
            string layout = LayoutOf(source, surface);
            // Unindexed surfaces, and surfaces with a channel that holds no whole number of entries per vertex, stay apart.
            if (!layout.Contains($"i{(int) Variant.Type.PackedInt32Array};", StringComparison.Ordinal) || layout.Contains(":-1;", StringComparison.Ordinal))
            {
                groups.Add(new List<int> {surface});
                continue;
            }
            (Material?, string, string) key = (material, layout, AndroidBodyMerge.AnyLods ? "" : LodKeysOf(source, surface));
            if (groupOf.TryGetValue(key, out int at))
            {
                groups[at].Add(surface);
            }
            else
            {
                // Groups keep first-seen order, so each output surface sits where its first member
                // was.
                groupOf[key] = groups.Count;
                groups.Add(new List<int> {surface});
            }
        }
        // This equals count only when no surface is hidden and none merged, including a mesh with
        // no surfaces. The variant would then match the source.
        if (groups.Count == count)
        {
            return null;
        }
        if (skipped == 0)
        {
            // Everything hidden: nothing to draw, but a node needs a mesh it can point at.
            return new ArrayMesh { ResourceName = source.ResourceName };
        }
        ArrayMesh variant = new() { ResourceName = source.ResourceName };
        Godot.Collections.Array? prtDescriptors = source.HasMeta(Engine_MdlTransfer.SurfaceDescriptorsMeta) ? source.GetMeta(Engine_MdlTransfer.SurfaceDescriptorsMeta).AsGodotArray() : null;
        Godot.Collections.Array? prtTables = source.HasMeta(Engine_MdlTransfer.SurfaceTablesMeta) ? source.GetMeta(Engine_MdlTransfer.SurfaceTablesMeta).AsGodotArray() : null;
        Godot.Collections.Array keptDescriptors = new();
        Godot.Collections.Array keptTables = new();
        // The arrays are built on the caller's thread; only adding them to the mesh runs in the GPU upload.
        List<(Mesh.PrimitiveType Type, Godot.Collections.Array Arrays, Godot.Collections.Dictionary? Lods, string Name, Material? Material)> pending = new(groups.Count);
        // The upload budget is the summed estimate, at least 4096. For example, groups of 1000 and
        // 1500 bytes ask for 4096.
        long groupBytes = 0;
        foreach(List<int> group in groups)
        {
            int first = group[0];
            Godot.Collections.Array arrays = group.Count == 1
                ? Engine_MdlSurfaceArrays.Of(source, first)
                : Joined(source, group, out int[] _);
            Godot.Collections.Dictionary? lods = group.Count == 1
                ? Engine_MdlMesh.SurfaceLods(source, first)
                : AndroidBodyMerge.AnyLods ? AndroidBodyMerge.JoinedLods(source, group) : JoinedLods(source, group);
            groupBytes += Engine_ArrayMeshes.EstimateSurfaceBytes(arrays);
            pending.Add((source.SurfaceGetPrimitiveType(first), arrays, lods, source.SurfaceGetName(first), source.SurfaceGetMaterial(first)));
            // One slot per group: a lone surface keeps its own descriptor and table, a merged group gets empty ones.
            bool last = group.Count == 1;
            // The kept arrays get exactly one entry per output surface, in order. A lone surface
            // past the end of the source table gets an empty entry.
            keptDescriptors.Add(last && prtDescriptors is not null && first < prtDescriptors.Count
                ? prtDescriptors[first] : System.Array.Empty<int>());
            keptTables.Add(last && prtTables is not null && first < prtTables.Count
                ? prtTables[first] : System.Array.Empty<float>());
        }
        // Read here, before the upload callback runs.
        Aabb sourceAabb = source.GetAabb();
        Engine_ServerSyncs.RunGpuUpload(Math.Max(4096, groupBytes), () =>
        {
            foreach((Mesh.PrimitiveType Type, Godot.Collections.Array Arrays, Godot.Collections.Dictionary? Lods, string Name, Material? Material) entry in pending)
            {
                int added = Engine_MdlSurfaceArrays.AddDirect(variant, entry.Type, entry.Arrays, entry.Lods);
                variant.SurfaceSetName(added, entry.Name);
                variant.SurfaceSetMaterial(added, entry.Material);
            }
            // Per-surface metadata is written only when the source had both arrays.
            if (prtDescriptors is not null && prtTables is not null)
            {
                variant.SetMeta(Engine_MdlTransfer.SurfaceDescriptorsMeta, keptDescriptors);
                variant.SetMeta(Engine_MdlTransfer.SurfaceTablesMeta, keptTables);
                GC.KeepAlive(keptDescriptors);
                GC.KeepAlive(keptTables);
            }
            // Mesh-wide transfer metadata is copied as it is.
            foreach(StringName key in new[] { Engine_MdlTransfer.DescriptorMeta, Engine_MdlTransfer.TableMeta})
            {
                if (source.HasMeta(key))
                {
                    variant.SetMeta(key, source.GetMeta(key));
                }
            }
            // Bounds are the whole source mesh's.
            variant.CustomAabb = sourceAabb;
        });
        Built += 1;
        // Example: 10 surfaces, 3 hidden, and 4 of the rest joined into one gives 4 groups and
        // adds 6.
        SurfacesRemoved += count - groups.Count;
        return variant;
    }

    /// <summary>
    /// Each slot adds "type:entries-per-vertex;", and the index slot adds "i&lt;type&gt;;". An
    /// absent channel gives "0:0;".
    /// </summary>
    private static string LayoutOf(ArrayMesh source, int surface)
    {
        Godot.Collections.Array arrays = Engine_MdlSurfaceArrays.Of(source, surface);
        // A surface with no vertices gets -1 for every channel, so it is never merged.
        int vertices = arrays[(int) Mesh.ArrayType.Vertex].AsVector3Array().Length;
        System.Text.StringBuilder layout = new();
        for(int slot = 0; slot < arrays.Count; slot++)
        {
            Variant value = arrays[slot];
            if (slot == (int) Mesh.ArrayType.Index)
            {
                // Index-ness, not the count.
                layout.Append("i").Append((int) value.VariantType).Append(';');
                continue;
            }
            // Kind and per-vertex size: joined surfaces can share an index-ness while holding different channels.
            layout.Append((int) value.VariantType).Append(':').Append(PerVertex(value, vertices)).Append(';');
        }
        return layout.ToString();
    }

    /// <summary>
    /// Example: 400 floats over 100 vertices gives 4. 150 entries over 100 vertices, or any count
    /// over 0 vertices, gives -1. Kinds not listed count 0 entries.
    /// </summary>
    private static int PerVertex(Variant value, int vertices) =>
        (value.VariantType switch
        {
            Variant.Type.PackedVector3Array => value.AsVector3Array().Length,
            Variant.Type.PackedVector2Array => value.AsVector2Array().Length,
            Variant.Type.PackedColorArray => value.AsColorArray().Length,
            Variant.Type.PackedFloat32Array => value.AsFloat32Array().Length,
            Variant.Type.PackedInt32Array => value.AsInt32Array().Length,
            Variant.Type.PackedByteArray => value.AsByteArray().Length,
            _ => 0
        }) is var count && vertices != 0 && count % vertices == 0 ? count / vertices : -1;

    /// <summary>The surface's LOD keys, sorted, as hexadecimal bit patterns; empty when it has none.</summary>
    private static string LodKeysOf(ArrayMesh source, int surface)
    {
        Godot.Collections.Dictionary? lods = Engine_MdlMesh.SurfaceLods(source, surface);
        if (lods is null)
        {
            return "";
        }
        List<float> keys = new(lods.Count);
        foreach(Variant key in lods.Keys)
        {
            keys.Add(key.AsSingle());
        }
        keys.Sort();
        // Bit patterns compare keys exactly, and sorting makes the string independent of
        // dictionary order. For example, 0.5f becomes "3F000000".
        return string.Join(',', keys.ConvertAll(k => BitConverter.SingleToInt32Bits(k).ToString("X8")));
    }

    /// <summary>
    /// Group members share one layout, so slot counts and kinds follow the first surface. Slots of
    /// other kinds keep the first surface's value.
    /// </summary>
    private static Godot.Collections.Array Joined(ArrayMesh source, List<int> group, out int[] offsets)
    {
        List<Godot.Collections.Array> arrays = new(group.Count);
        foreach(int surface in group)
        {
            arrays.Add(Engine_MdlSurfaceArrays.Of(source, surface));
        }
        offsets = new int[group.Count];
        int total = 0;
        for(int i = 0; i < arrays.Count; i++)
        {
            // Vertices before surface i. For sizes 100 and 40, the offsets are 0 and 100, so index
            // 5 of the second surface becomes 105.
            offsets[i] = total;
            total += arrays[i][(int) Mesh.ArrayType.Vertex].AsVector3Array().Length;
        }
        Godot.Collections.Array merged = new();
        merged.Resize(arrays[0].Count);
        for(int slot = 0; slot < arrays[0].Count; slot++)
        {
            Variant template = arrays[0][slot];
            if (slot == (int) Mesh.ArrayType.Index)
            {
                // Triangle lists: each surface's indices, shifted by its vertex offset.
                List<int> indices = new();
                for(int i = 0; i < arrays.Count; i++)
                {
                    foreach(int value in arrays[i][slot].AsInt32Array())
                    {
                        indices.Add(offsets[i] + value);
                    }
                }
                merged[slot] = indices.ToArray();
                continue;
            }
            merged[slot] = template.VariantType switch
            {
                Variant.Type.PackedVector3Array => Concat<Vector3>(arrays, slot, v => v.AsVector3Array()),
                Variant.Type.PackedVector2Array => Concat<Vector2>(arrays, slot, v => v.AsVector2Array()),
                Variant.Type.PackedColorArray => Concat<Color>(arrays, slot, v => v.AsColorArray()),
                Variant.Type.PackedFloat32Array => Concat<float>(arrays, slot, v => v.AsFloat32Array()),
                Variant.Type.PackedInt32Array => Concat<int>(arrays, slot, v => v.AsInt32Array()),
                Variant.Type.PackedByteArray => Concat<byte>(arrays, slot, v => v.AsByteArray()),
                _ => template
            };
        }
        return merged;
    }

    private static Variant Concat<T>(List<Godot.Collections.Array> parts, int slot, Func<Variant, T[]> read)
    {
        List<T> all = new();
        foreach(Godot.Collections.Array part in parts)
        {
            // Concatenates in group order, matching the vertex offsets.
            all.AddRange(read(part[slot]));
        }
        return Variant.From(all.ToArray());
    }

    private static Godot.Collections.Dictionary? JoinedLods(ArrayMesh source, List<int> group)
    {
        // Uses only the first surface's keys and expects every member to have each of them. It
        // returns null when the first has no LODs.
        Godot.Collections.Dictionary? first = Engine_MdlMesh.SurfaceLods(source, group[0]);
        if (first is null)
        {
            return null;
        }
        int[] offsets = new int[group.Count];
        int total = 0;
        for(int i = 0; i < group.Count; i++)
        {
            offsets[i] = total;
            // These offsets must equal Joined's, so LOD indices point at the same vertices as the
            // joined index array.
            total += Engine_MdlSurfaceArrays.VertexCount(source, group[i]);
        }
        Godot.Collections.Dictionary joined = new();
        foreach(Variant key in first.Keys)
        {
            List<int> merged = new();
            for(int i = 0; i < group.Count; i++)
            {
                foreach(int index in Engine_MdlMesh.SurfaceLods(source, group[i])![key].AsInt32Array())
                {
                    merged.Add(offsets[i] + index);
                }
            }
            joined[key] = merged.ToArray();
        }
        return joined;
    }

    #endregion
}
