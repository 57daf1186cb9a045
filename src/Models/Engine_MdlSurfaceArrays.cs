using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;

#nullable enable

namespace Peldelix.Models
{
    /// <summary>
    /// Surface arrays bound to the Mesh resource itself.
    ///
    /// A resource's <c>Meta</c> belongs to the resource, not to any node or utility
    /// built on it, so the store travels with the mesh and is shared by every user
    /// of it.
    ///
    /// Every read falls back to the server for anything not recorded (mods authoring
    /// their own meshes), so correctness never depends on recording being complete;
    /// recording is the optimisation.
    /// </summary>
    public static class Engine_MdlSurfaceArrays
    {
        /// <summary>
        /// Both stores are Godot arrays indexed by surface number. Slots never recorded hold Nil,
        /// and every reader treats Nil as absent.
        /// </summary>
        private static readonly StringName ArraysMeta = "_peldelix_surface_arrays";
        private static readonly StringName LodsMeta = "_peldelix_surface_lod_levels";
        /// <summary>
        /// One lock guards both stores. Each write reads the meta array, pads it and sets it back,
        /// so unguarded writers could drop each other's slots.
        /// </summary>
        private static readonly object Gate = new();
        private static long _recordedBytes;
        private static int _readbacks;

        /// <summary>
        /// Builds a lods dictionary and its packed table side by side, for callers that pass both
        /// to Add.
        /// </summary>
        public sealed class Levels
        {
            public void Add(float key, System.ReadOnlySpan<int> indices)
            {
                // Variant.CreateFrom takes a writable span, so this views the same ints without
                // copying them.
                using var v = Variant.CreateFrom(System.Runtime.InteropServices.MemoryMarshal.CreateSpan(
                    ref System.Runtime.InteropServices.MemoryMarshal.GetReference(indices), indices.Length));
                Lods[key] = v;
                // A repeated key replaces its entry: the table keeps one entry per level.
                _table.RemoveAll(known => known.Key == key);
                // The triangle count is the index count over three: 300 indices give 100.
                _table.Add((key, indices.Length / 3));
            }

            /// <summary>
            /// Pack sorts the table in place, so later Adds append to an already sorted list.
            /// </summary>
            public float[] Packed() => Pack(_table);
            public Godot.Collections.Dictionary Lods { get; } = new();
            private readonly List<(float Key, int Triangles)> _table = new();
        }

        /// <summary>Surfaces read back because nothing was recorded.</summary>
        public static int Readbacks => _readbacks;

        /// <summary>Estimated CPU bytes recorded into the stores.</summary>
        public static long RecordedBytes => Interlocked.Read(ref _recordedBytes);

        /// <summary>
        /// The engine's own <c>add_surface_from_arrays</c>, recorded: what was asked for
        /// and in which layout is exactly what every later reader needs, and none of it
        /// has to come from the server. Returns the surface index, or -1 when no surface
        /// was added.
        /// </summary>
        public static int Add(ArrayMesh mesh, Mesh.PrimitiveType primitive, Godot.Collections.Array arrays, Godot.Collections.Dictionary lods)
            => Add(mesh, primitive, arrays, lods, null);

        /// <summary>
        /// As <see cref="Add(ArrayMesh,Mesh.PrimitiveType,Godot.Collections.Array,Godot.Collections.Dictionary)"/>,
        /// but a caller that already rebuilds its level set per surface supplies the
        /// packed table itself rather than paying a second sort and pack that always
        /// produces the same layout.
        /// </summary>
        public static int Add(ArrayMesh mesh, Mesh.PrimitiveType primitive, Godot.Collections.Array arrays, Godot.Collections.Dictionary lods, float[]? levelTable)
        {
            // The engine gets the shaped arrays, but the caller's own arrays are what gets
            // recorded below.
            var shaped = AndroidLeanTreeStreams.ForGodot(arrays);
            var before = mesh.GetSurfaceCount();
            Engine_ArrayMeshes.AddSurface(mesh, primitive, shaped, null, lods, Engine_MdlTransfer.FormatOf(shaped) | AndroidMeshCompression.FlagFor(primitive, shaped));
            var after = mesh.GetSurfaceCount();
            // No new surface means nothing to record. Otherwise the new surface is taken to be the
            // last one.
            if (after <= before) return -1;
            var index = after - 1;
            // The shallow copy gives the store its own outer array. An explicit table wins over
            // LevelsOf, and a null lods records no table at all.
            Record(mesh, index, arrays.Duplicate(false), lods is null ? null : (levelTable ?? LevelsOf(lods)));
            return index;
        }

        /// <summary>
        /// The engine's direct path, recorded with the same arrays and level set.
        /// </summary>
        public static int AddDirect(ArrayMesh mesh, Mesh.PrimitiveType primitive, Godot.Collections.Array arrays, Godot.Collections.Dictionary lods, float[]? levelTable = null)
        {
            var shaped = AndroidLeanTreeStreams.ForGodot(arrays);
            var before = mesh.GetSurfaceCount();
            Engine_ArrayMeshes.AddSurfaceDirect(mesh, primitive, shaped, null, lods, Engine_MdlTransfer.FormatOf(shaped) | AndroidMeshCompression.FlagFor(primitive, shaped));
            var after = mesh.GetSurfaceCount();
            if (after <= before) return -1;
            var index = after - 1;
            Record(mesh, index, arrays.Duplicate(false), lods is null ? null : (levelTable ?? LevelsOf(lods)));
            return index;
        }

        /// <summary>A surface's LOD set from the packed readable table, or null.</summary>
        public static (float MinDistance, int Triangles)[]? LodsOf(Mesh mesh, int surface)
        {
            var table = LevelTable(mesh, surface);
            if (table is null) return null;
            // Floats are read in pairs: [10, 500, 40, 120] gives (10, 500) and (40, 120). An odd
            // trailing float is dropped.
            var levels = new (float, int)[table.Length / 2];
            for (var i = 0; i < levels.Length; i++) levels[i] = (table[i * 2], (int)table[i * 2 + 1]);
            return levels.Length == 0 ? null : levels;
        }

        /// <summary>A surface's LOD set as the packed list, or null.</summary>
        public static float[]? LevelTable(Mesh mesh, int surface)
        {
            if (surface < 0) return null;
            lock (Gate)
            {
                if (!mesh.HasMeta(LodsMeta)
                    || mesh.GetMeta(LodsMeta).AsGodotArray() is not { } all
                    || surface >= all.Count
                    || all[surface].VariantType != Variant.Type.PackedFloat32Array) return null;
                return all[surface].AsFloat32Array();
            }
        }

        /// <summary>Records the level set of a surface already in place.</summary>
        public static void RecordLevels(Mesh mesh, int surface, Godot.Collections.Dictionary lods)
        {
            // An empty or null level set leaves any earlier table in place.
            if (surface < 0 || LevelsOf(lods) is not { } levels) return;
            lock (Gate)
            {
                var all = mesh.HasMeta(LodsMeta) ? mesh.GetMeta(LodsMeta).AsGodotArray() : new Godot.Collections.Array();
                while (all.Count <= surface) all.Add(new Variant());
                all[surface] = levels;
                // The array is set back on every call, since a fresh array exists only locally
                // until stored.
                mesh.SetMeta(LodsMeta, all);
            }
        }

        /// <summary>
        /// A level set packed as <c>[distance, triangles]</c> pairs sorted nearest
        /// first. Null when there are no levels.
        /// </summary>
        static float[]? LevelsOf(Godot.Collections.Dictionary lods)
        {
            if (lods is null || lods.Count == 0) return null;
            var levels = new List<(float Distance, int Triangles)>(lods.Count);
            foreach (var key in lods.Keys)
                levels.Add((key.AsSingle(), lods[key].AsInt32Array().Length / 3));
            return Pack(levels);
        }

        private static float[] Pack(List<(float Distance, int Triangles)> levels)
        {
            // This sorts the caller's list in place.
            levels.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            var table = new float[levels.Count * 2];
            for (var i = 0; i < levels.Count; i++)
            {
                table[i * 2] = levels[i].Distance;
                table[i * 2 + 1] = levels[i].Triangles;
            }
            return table;
        }

        /// <summary>
        /// Surface arrays: recorded arrays when present, otherwise read back from the
        /// server. Returned arrays are duplicates, so callers may mutate them without
        /// corrupting the store.
        /// </summary>
        public static Godot.Collections.Array Of(Mesh mesh, int surface, [CallerMemberName] string caller = "")
        {
            if (surface < 0) return new Godot.Collections.Array();
            lock (Gate)
            {
                if (mesh.HasMeta(ArraysMeta)
                    && mesh.GetMeta(ArraysMeta).AsGodotArray() is { } all
                    && surface < all.Count
                    && all[surface].VariantType == Variant.Type.Array)
                    return all[surface].AsGodotArray().Duplicate(false);
            }
            // A lost device gets an empty array and no record, so a later call retries the
            // readback.
            if (Engine_RdHealth.IsDeviceLost)
            {
                Engine_RdHealth.NoteSuppressed();
                return new Godot.Collections.Array();
            }
            // Logged for the first eight readbacks, then at powers of two.
            var n = Interlocked.Increment(ref _readbacks);
            // n & (n - 1) is zero only for powers of two, so after #8 the log shows #16, #32, #64
            // and so on.
            if (n <= 8 || (n & (n - 1)) == 0)
                GD.Print($"[surface-arrays] readback #{n}: '{mesh.ResourceName}' surface {surface} " +
                         $"was never recorded; read back from the GPU for {caller}");
            var recovered = Engine_ServerSyncs.SurfaceArrays(mesh, surface);
            // The store keeps the copy and the caller gets the original, so mutating the result
            // never reaches the store. A readback records no level table.
            Record(mesh, surface, recovered.Duplicate(false));
            return recovered;
        }

        /// <summary>
        /// Carries metadata across a mesh substitution. The stores are deliberately
        /// skipped: they describe the old mesh's surfaces.
        /// </summary>
        public static void CopyMeta(Mesh from, Mesh to)
        {
            foreach (StringName key in from.GetMetaList())
                if (key != ArraysMeta && key != LodsMeta) to.SetMeta(key, from.GetMeta(key));
        }

        /// <summary>Drops a recording that no longer matches its mesh.</summary>
        public static void Forget(Mesh mesh)
        {
            // Only the arrays are dropped; the level table stays with the mesh.
            lock (Gate) if (mesh.HasMeta(ArraysMeta)) mesh.RemoveMeta(ArraysMeta);
        }

        public static int VertexCount(Mesh mesh, int surface)
        {
            // Returns 0 for a negative or rejected index and for an empty array set.
            if (surface < 0) return 0;
            // ArrayMesh reports its own counts; an out-of-range surface index is skipped.
            if (mesh is ArrayMesh am)
            {
                if (!Engine_RdHealth.ShouldAcceptSurfaceIndex(surface, am.GetSurfaceCount())) return 0;
                return am.SurfaceGetArrayLen(surface);
            }
            // Other mesh types may trigger a GPU readback here. Slot 0 holds the vertex positions.
            var arrays = Of(mesh, surface);
            if (arrays.Count <= 0) return 0;
            return arrays[0].AsVector3Array().Length;
        }

        public static bool Skinned(Mesh mesh, int surface)
        {
            if (surface < 0) return false;
            if (mesh is ArrayMesh am)
            {
                if (!Engine_RdHealth.ShouldAcceptSurfaceIndex(surface, am.GetSurfaceCount())) return false;
                var format = am.SurfaceGetFormat(surface);
                return (format & Mesh.ArrayFormat.FormatBones) != 0
                    && (format & Mesh.ArrayFormat.FormatWeights) != 0;
            }
            var arrays = Of(mesh, surface);
            // Slots 10 and 11 are the bone and weight streams, and both must be present.
            return arrays.Count > 11
                && arrays[10].VariantType != Variant.Type.Nil
                && arrays[11].VariantType != Variant.Type.Nil;
        }

        private static void Record(Mesh mesh, int surface, Godot.Collections.Array arrays, float[]? lods = null)
        {
            if (surface < 0) return;
            // Byte estimate from format and counts, never from readback.
            var estimated = mesh is ArrayMesh am ? EstimatedBytes(am, surface) : 0L;
            lock (Gate)
            {
                var all = mesh.HasMeta(ArraysMeta) ? mesh.GetMeta(ArraysMeta).AsGodotArray() : new Godot.Collections.Array();
                while (all.Count <= surface) all.Add(new Variant());
                all[surface] = arrays;
                mesh.SetMeta(ArraysMeta, all);
                if (lods is not null)
                {
                    var levels = mesh.HasMeta(LodsMeta) ? mesh.GetMeta(LodsMeta).AsGodotArray() : new Godot.Collections.Array();
                    while (levels.Count <= surface) levels.Add(new Variant());
                    levels[surface] = lods;
                    mesh.SetMeta(LodsMeta, levels);
                }
            }
            Interlocked.Add(ref _recordedBytes, estimated);
        }

        /// <summary>
        /// Position, normal and one UV give 32 bytes per vertex. For example, 1,000 vertices with
        /// 3,000 indices estimate 32,000 + 12,000 = 44,000 bytes. CUSTOM3 is not counted.
        /// </summary>
        private static long EstimatedBytes(ArrayMesh mesh, int surface)
        {
            if (!Engine_RdHealth.ShouldAcceptSurfaceIndex(surface, mesh.GetSurfaceCount())) return 0L;
            var format = mesh.SurfaceGetFormat(surface);
            // Position, normal, tangent, colour, two UVs, two skin streams and three
            // custom channels at their float sizes, plus 32-bit indices.
            var perVertex = 12L
                + ((format & Mesh.ArrayFormat.FormatNormal) != 0 ? 12 : 0)
                + ((format & Mesh.ArrayFormat.FormatTangent) != 0 ? 16 : 0)
                + ((format & Mesh.ArrayFormat.FormatColor) != 0 ? 16 : 0)
                + ((format & Mesh.ArrayFormat.FormatTexUV) != 0 ? 8 : 0)
                + ((format & Mesh.ArrayFormat.FormatTexUV2) != 0 ? 8 : 0)
                + ((format & Mesh.ArrayFormat.FormatBones) != 0 ? 16 : 0)
                + ((format & Mesh.ArrayFormat.FormatWeights) != 0 ? 16 : 0)
                + ((format & Mesh.ArrayFormat.FormatCustom0) != 0 ? 16 : 0)
                + ((format & Mesh.ArrayFormat.FormatCustom1) != 0 ? 16 : 0)
                + ((format & Mesh.ArrayFormat.FormatCustom2) != 0 ? 16 : 0);
            // Indices are counted at four bytes each, whatever their stored width.
            return perVertex * mesh.SurfaceGetArrayLen(surface) + 4L * mesh.SurfaceGetArrayIndexLen(surface);
        }
    }
}
