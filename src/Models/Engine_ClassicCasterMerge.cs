using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;

namespace Peldelix.Models
{
    /// <summary>
    /// Engine_ClassicCasterMerge: the caster depth pass, but it joins.
    ///
    /// A model's opaque, joinable surfaces collapse into ONE surface per cull mode
    /// (back, front, both) with the shared depth-only material; every other surface
    /// stays as its own surface with its own material, after the merged ones.
    ///
    /// Results are cached per source mesh in a ConditionalWeakTable, so they unload
    /// with the mesh.
    /// </summary>
    public static class Engine_ClassicCasterMerge
    {
        /// <summary>Surfaces folded away since Godot started, all meshes.</summary>
        public static int SurfacesJoined;

        /// <summary>ArrayMeshes built.</summary>
        public static int MeshesBuilt;

        static readonly ConditionalWeakTable<ArrayMesh, Dictionary<(bool, UInt128), ArrayMesh>> Cache = new();
        /// <summary>
        /// Index matches the cull slot from CullOf: 0 back, 1 front, 2 disabled. Each shader loads
        /// on first use.
        /// </summary>
        static readonly Lazy<ShaderMaterial>[] Depth = new Lazy<ShaderMaterial>[] { new(() => new ShaderMaterial { Shader = GD.Load<Shader>("res://src/Engine/material/classic_caster_depth_back.gdshader") })
                                                                                 , new(() => new ShaderMaterial { Shader = GD.Load<Shader>("res://src/Engine/material/classic_caster_depth_front.gdshader") })
                                                                                 , new(() => new ShaderMaterial { Shader = GD.Load<Shader>("res://src/Engine/material/classic_caster_depth_both.gdshader") }) };
        static readonly ConditionalWeakTable<ArrayMesh, Dictionary<bool, CellShape>> CellCache = new();

        /// <param name="twoSided">Every merged surface goes to the cull-disabled slot, and
        /// kept surfaces get a two-sided copy of their material.</param>
        /// <param name="hidden">Surfaces whose bit is set are left out entirely.</param>
        public static ArrayMesh For(ArrayMesh source, bool twoSided, UInt128 hidden = default)
        {
            Dictionary<(bool, UInt128), ArrayMesh> ByMesh = Cache.GetOrCreateValue(source);
            // The lock is per source mesh, so different meshes build at once while requests for
            // one mesh wait for a single build.
            lock (ByMesh)
            {
                // A null result from Build is stored too, so TryGetValue then finds it and the
                // mesh is not built again.
                if (!ByMesh.TryGetValue((twoSided, hidden), out ArrayMesh built))
                {
                    built = Build(source, twoSided, hidden);
                    ByMesh[(twoSided, hidden)] = built;
                }
                return built;
            }
        }

        /// <summary>Cull slot of a render mode: 2 = cull_disabled, 1 = cull_front, 0 = back.</summary>
        static int CullOf(string renderMode)
        => renderMode.Contains("cull_disabled", StringComparison.Ordinal) ? 2 : renderMode.Contains("cull_front", StringComparison.Ordinal) ? 1 : 0;

        /// <summary>One cull's shared caster-depth material.</summary>
        internal static ShaderMaterial DepthMaterial(int cull) => Depth[cull].Value;

        /// <summary>The joined ground geometry of a mesh, cached per (source, twoSided).</summary>
        internal static CellShape CellGeometry(ArrayMesh source, bool twoSided)
        {
            Dictionary<bool, CellShape> byMesh = CellCache.GetOrCreateValue(source);
            lock (byMesh)
            {
                if (!byMesh.TryGetValue(twoSided, out CellShape shape))
                {
                    shape = BuildCellGeometry(source, twoSided);
                    byMesh[twoSided] = shape;
                }
                return shape;
            }
        }

        /// <summary>
        /// The surfaces the cell geometry did not join, as one mesh with their own
        /// materials, built once and held on the shape.
        /// </summary>
        internal static ArrayMesh KeptOnly(ArrayMesh source, bool twoSided, CellShape shape)
        {
            if (shape.KeptMesh != null) return shape.KeptMesh;
            ArrayMesh kept = new ArrayMesh();
            for (int s = 0; s < source.GetSurfaceCount(); s++)
            {
                Material material = source.SurfaceGetMaterial(s);
                Mesh.PrimitiveType primitive = source.SurfaceGetPrimitiveType(s);
                // Same test BuildCellGeometry uses to join, so this mesh holds what the cell
                // geometry left out.
                if (primitive == Mesh.PrimitiveType.Triangles && Joinable(material)) continue;
                Engine_MdlSurfaceArrays.Add(kept, primitive, Engine_MdlSurfaceArrays.Of(source, s, "KeptOnly"), Engine_MdlMesh.SurfaceLods(source, s));
                kept.SurfaceSetMaterial(kept.GetSurfaceCount() - 1, material != null && twoSided ? Engine_ClassicMaterial.TwoSidedCopy(material) : material);
            }
            // Bounds come from the source so the kept mesh culls with the joined geometry.
            kept.CustomAabb = source.GetAabb();
            shape.KeptMesh = kept;
            return kept;
        }

        static ArrayMesh Build(ArrayMesh source, bool twoSided, UInt128 hidden)
        {
            int n = source.GetSurfaceCount();
            // One surface has nothing to join with, and the hidden mask is a UInt128 with one bit
            // per surface, so meshes with more than 128 surfaces cannot be described. Blend shapes
            // are not carried into the merged arrays, so those meshes also return null.
            if (n < 2 || n > 128 || source.GetBlendShapeCount() != 0) return null;
            ArrayMesh.ArrayFormat format0 = source.SurfaceGetFormat(0);
            bool bones = (format0 & ArrayMesh.ArrayFormat.FormatBones) != 0;
            ArrayMesh.ArrayFormat skewLayout = format0 & ArrayMesh.ArrayFormat.FlagUse8BoneWeights;
            // Every merged surface shares one vertex format, so all surfaces must agree on having
            // bones and on the 4-or-8 weight layout; a single mismatch gives up on the whole mesh.
            for (int s = 1; s < n; s++)
            {
                ArrayMesh.ArrayFormat format = source.SurfaceGetFormat(s);
                if (((format & ArrayMesh.ArrayFormat.FormatBones) != 0) != bones || ((format & ArrayMesh.ArrayFormat.FlagUse8BoneWeights) != skewLayout)) return null;
            }

            // One bucket per cull slot; merged is the number of surfaces joined into it.
            (List<Vector3> pos, List<int> idx, List<int> bone, List<float> weight, List<(int, int[], List<(float, int[])>)> lods, int merged)[] merge = new (List<Vector3>, List<int>, List<int>, List<float>, List<(int, int[], List<(float, int[])>)>, int)[3];

            var kept = new List<(Godot.Collections.Array arrays, Material material, Godot.Collections.Dictionary lods, Mesh.PrimitiveType primitive)>();
            for (int s = 0; s < n; s++)
            {
                //Don't render any skin that is hidden in the body selection.
                if ((hidden & (UInt128.One << s)) != UInt128.Zero)
                    continue;

                Material material = source.SurfaceGetMaterial(s);
                Godot.Collections.Array arrays = Engine_MdlSurfaceArrays.Of(source, s, "Build");
                Godot.Collections.Dictionary lods = Engine_MdlMesh.SurfaceLods(source, s);
                Mesh.PrimitiveType primitive = source.SurfaceGetPrimitiveType(s);
                // A missing or differently typed array becomes empty, which sends the surface to
                // the kept list below.
                Vector3[] pa = arrays[(int)Mesh.ArrayType.Vertex].VariantType == Variant.Type.PackedVector3Array ? arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array() : System.Array.Empty<Vector3>();
                int[] ia = arrays[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.PackedInt32Array ? arrays[(int)Mesh.ArrayType.Index].AsInt32Array() : System.Array.Empty<int>();
                int[] ba = bones && arrays[(int)Mesh.ArrayType.Bones].VariantType == Variant.Type.PackedInt32Array ? arrays[(int)Mesh.ArrayType.Bones].AsInt32Array() : System.Array.Empty<int>();
                float[] wa = bones && arrays[(int)Mesh.ArrayType.Weights].VariantType == Variant.Type.PackedFloat32Array ? arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array() : System.Array.Empty<float>();

                // Bone indices and weights hold rigStride entries per vertex: 100 vertices with
                // 8-weight skinning need 800 of each. A surface whose rig arrays do not match that
                // length is kept whole rather than joined, because it would shift every later
                // surface's rig data.
                UInt32 rigStride = skewLayout != 0 ? (UInt32)8 : 4;
                if (primitive != Mesh.PrimitiveType.Triangles || !Joinable(material) || pa.Length == 0 || ia.Length == 0 || (bones && (ba.Length != pa.Length * rigStride || wa.Length != pa.Length * rigStride))) { kept.Add((arrays, material, lods, primitive)); continue; }

                // Joinable has already required a ShaderMaterial, so the cast holds.
                int cull = twoSided ? 2 : CullOf(Engine_ClassicMaterial.RenderModeOf((ShaderMaterial)material));
                merge[cull].pos ??= new();
                merge[cull].idx ??= new();
                merge[cull].bone ??= new();
                merge[cull].weight ??= new();
                merge[cull].bone.AddRange(ba);
                merge[cull].weight.AddRange(wa);
                merge[cull].lods ??= new();
                // Indices are rebased onto the bucket: if earlier surfaces hold 100 vertices,
                // index 5 becomes 105.
                int baseVertex = merge[cull].pos.Count;
                merge[cull].pos.AddRange(pa);
                foreach (int ix in ia) merge[cull].idx.Add(baseVertex + ix);
                // Remaps are sorted by LOD key ascending so MergedLods gets each surface's levels
                // in order.
                List<(float, int[])> remaps = new List<(float, int[])>();
                if (lods != null)
                {
                    foreach (Variant key in lods.Keys) remaps.Add((key.AsSingle(), lods[key].AsInt32Array()));
                    remaps.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                }
                merge[cull].lods.Add((baseVertex, ia, remaps));
                merge[cull].merged++;
            }
            int mergedSurfaces = 0; foreach (var m in merge) mergedSurfaces += m.merged;
            int mergedCulls = 0; foreach (var m in merge) mergedCulls += m.merged > 0 ? 1 : 0;
            // Surfaces saved are joined surfaces minus the slots they fill: three back-cull
            // surfaces give 3 - 1 = 2. With no saving the source is as good, unless a hidden mask
            // still calls for a mesh without those surfaces.
            if (mergedSurfaces - mergedCulls < 1 && hidden == default) return null;

            ArrayMesh bake = new ArrayMesh();
            for (int cull = 0; cull < 3; cull++)
            {
                if (merge[cull].merged == 0) continue;
                Godot.Collections.Array arrays = new Godot.Collections.Array();
                arrays.Resize((int)Mesh.ArrayType.Max);
                arrays[(int)Mesh.ArrayType.Vertex] = merge[cull].pos.ToArray();
                arrays[(int)Mesh.ArrayType.Index] = merge[cull].idx.ToArray();
                if (bones)
                {
                    arrays[(int)Mesh.ArrayType.Bones] = merge[cull].bone.ToArray();
                    arrays[(int)Mesh.ArrayType.Weights] = merge[cull].weight.ToArray();
                }
                // Only positions, indices and rig data are written, since the depth material needs
                // nothing else.
                Engine_ArrayMeshes.AddSurface(bake, Mesh.PrimitiveType.Triangles, arrays, null, Engine_ShadowProxy.MergedLods(merge[cull].lods), skewLayout);
                bake.SurfaceSetMaterial(bake.GetSurfaceCount() - 1, Depth[cull].Value);
            }
            // Merged surfaces come first, kept surfaces follow in source order.
            foreach (var surf in kept)
            {
                Engine_MdlSurfaceArrays.Add(bake, surf.primitive, surf.arrays, surf.lods);
                bake.SurfaceSetMaterial(bake.GetSurfaceCount() - 1, surf.material != null && twoSided ? Engine_ClassicMaterial.TwoSidedCopy(surf.material) : surf.material);
            }
            // Bounds come from the full source so culling is unchanged when surfaces are hidden or
            // regrouped.
            bake.CustomAabb = source.GetAabb();
            // Interlocked because builds for different meshes run on different threads.
            Interlocked.Add(ref SurfacesJoined, mergedSurfaces);
            Interlocked.Increment(ref MeshesBuilt);
            return bake;
        }

        /// <summary>
        /// Joins every joinable triangle surface of a mesh into one group per cull slot;
        /// returns null for skinned or blend-shape meshes and for meshes with nothing to join.
        /// </summary>
        private static CellShape BuildCellGeometry(ArrayMesh source, bool twoSided)
        {
            int n = source.GetSurfaceCount();
            if (n < 1 || source.GetBlendShapeCount() != 0) return null;
            List<Vector3>[] pos = new List<Vector3>[3];
            List<int>[] idx = new List<int>[3];
            List<(int, int[], List<(float, int[])>)>[] lods = new List<(int, int[], List<(float, int[])>)>[3];
            bool keep = false;
            for (int s = 0; s < n; s++)
            {
                Material material = source.SurfaceGetMaterial(s);
                // Any skinned surface, joined or not, makes the whole mesh unfit for cell
                // geometry.
                if ((source.SurfaceGetFormat(s) & ArrayMesh.ArrayFormat.FormatBones) != 0) return null;
                if (source.SurfaceGetPrimitiveType(s) != Mesh.PrimitiveType.Triangles || !Joinable(material))
                {
                    keep = true;
                    continue;
                }
                Godot.Collections.Array arrays = Engine_MdlSurfaceArrays.Of(source, s, "BuildCellGeometry");
                // Unlike Build, a joinable surface missing its vertex or index array aborts the
                // whole mesh instead of being kept.
                if (arrays[(int)Mesh.ArrayType.Vertex].VariantType != Variant.Type.PackedVector3Array || arrays[(int)Mesh.ArrayType.Index].VariantType != Variant.Type.PackedInt32Array) return null;
                Vector3[] pa = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                int[] ia = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
                // An empty joinable surface is dropped and does not count as kept.
                if (pa.Length == 0 || ia.Length == 0) continue;
                int cull = twoSided ? 2 : CullOf(Engine_ClassicMaterial.RenderModeOf((ShaderMaterial)material));
                pos[cull] ??= new();
                idx[cull] ??= new();
                lods[cull] ??= new();
                int start = pos[cull].Count;
                pos[cull].AddRange(pa);
                foreach (int ix in ia) idx[cull].Add(start + ix);
                List<(float, int[])> remaps = new();
                Godot.Collections.Dictionary surfaceLods = Engine_MdlMesh.SurfaceLods(source, s);
                if (surfaceLods != null)
                {
                    foreach (Variant key in surfaceLods.Keys) remaps.Add((key.AsSingle(), surfaceLods[key].AsInt32Array()));
                    remaps.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                }
                lods[cull].Add((start, ia, remaps));
            }
            Group[] groups = new Group[3];
            bool any = false;
            for (int i = 0; i < 3; i++)
            {
                if (pos[i] == null) continue;
                groups[i] = new Group { Positions = pos[i].ToArray(), Indices = idx[i].ToArray(), Levels = lods[i] };
                any = true;
            }
            // Null when no surface was joined; HasKept still reports surfaces left for KeptOnly.
            return any ? new CellShape { Groups = groups, HasKept = keep } : null;
        }

        /// <summary>
        /// The one place that decides a surface is opaque and joinable: a classic
        /// standard-material shader with no defines, without spec-constant bit 2,
        /// and not blended.
        /// </summary>
        internal static bool Joinable(Material material)
        {
            // A null material fails the type test, so surfaces without a material are never
            // joined.
            return material is ShaderMaterial shader && shader.HasMeta(Engine_ClassicMaterial.ClassicMeta)
            && shader.GetMeta(Engine_ClassicMaterial.FamilyMetaName, string.Empty).AsString() == "STANDARDMATERIAL"
            && shader.GetMeta(Engine_ClassicMaterial.DefinesMeta, string.Empty).AsString().Length == 0
            && (shader.GetShaderParameter("xr_spec_constants").AsUInt32() & 2u) == 0
            && !Engine_ClassicMaterial.RenderModeOf(shader).Contains("blend_", StringComparison.Ordinal);
        }

        /// <summary>One cull slot's joined triangles.</summary>
        internal sealed class Group
        {
            public required Vector3[] Positions;
            public required int[] Indices;

            /// <summary>Per joined surface: (base vertex, indices, that surface's LOD remaps ascending).</summary>
            public required List<(int, int[], List<(float, int[])>)> Levels;
        }

        /// <summary>A mesh's joined ground geometry.</summary>
        internal sealed class CellShape
        {
            /// <summary>Per cull slot; null where nothing was joined.</summary>
            public required Group[] Groups;

            /// <summary>Any surface that was not joined.</summary>
            public required bool HasKept;

            /// <summary>The not-joined surfaces as one mesh, built by <see cref="KeptOnly"/>.</summary>
            public ArrayMesh KeptMesh;
        }
    }
}
