using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Lighting;
using Peldelix.Textures;

namespace Peldelix.Models
{
    /// <summary>
    /// Builds an <see cref="ArrayMesh"/> from a Fable MDL byte image.
    ///
    /// Triangle lists only, one surface per material, each with its own
    /// material, LOD index streams and per-vertex extras.
    /// </summary>
    public static class Engine_MdlMesh
    {
        /// <summary>
        /// Meta key on the mesh holding a <c>PackedInt32Array</c> mapping
        /// each exported vertex slot back to its index in the source vertex
        /// stream, -1 where a surface has no such mapping.
        /// </summary>
        public const string SourceVertexMapMeta = "mdl_source_vertices";

        /// <summary>
        /// Total vertex count over the model's mesh buffers.
        /// </summary>
        public const string SourceVertexTotalMeta = "mdl_source_vertex_total";

        /// <summary>
        /// <c>PackedStringArray</c>, parallel to the surfaces, naming the
        /// region each surface was built from.
        /// </summary>
        public const string SurfaceRegionsMeta = "mdl_surface_regions";

        /// <summary>
        /// The file's stated bounding sphere as <c>PackedFloat32Array</c>(4).
        /// </summary>
        public const string BoundSphereMeta = "mdl_bound_sphere";

        /// <summary>
        /// Fur blocks: an array of dictionaries naming each block's vertex range,
        /// its fur parameters and its per-vertex colours and lanes. Absent on
        /// every model without fur.
        /// </summary>
        public const string FurMeta = "mdl_fur";

        /// <summary>
        /// Geometric self-shadow: a <c>PackedFloat32Array</c> of one ambient factor per
        /// vertex. Absent when self-shadowing is not gathered for the model.
        /// </summary>
        public const string SelfAoMeta = "fable_self_ao";

        /// <summary>
        /// Per-surface LOD index streams: an array of dictionaries parallel to the
        /// surfaces. Absent when no surface holds a LOD.
        /// </summary>
        public const string SurfaceLodsMeta = "mdl_surface_lods";

        /// <summary>
        /// Surfaces that were given LOD index streams.
        /// </summary>
        public static int SurfacesWithLods;

        /// <summary>
        /// Surfaces carrying a transfer stream.
        /// </summary>
        public static int SurfacesWithTransfer;

        /// <summary>
        /// Surfaces of a model with LODs that were given none.
        /// </summary>
        public static int SurfacesWithoutLods;

        /// <summary>
        /// Level totals over all models: levels kept on surfaces, and levels rejected or dropped.
        /// </summary>
        public static int LodLevelsAttached;
        public static int LodLevelsDropped;

        /// <summary>
        /// Set once the first model with levels has been printed.
        /// </summary>
        static bool _lodsReported;

        /// <summary>
        /// Largest vertex distance from the origin worth keeping. A surface with a
        /// vertex beyond it, or with a non-finite one, is dropped: one poisoned
        /// position is enough to break the renderer's depth sort. This sanity bound
        /// is not a Fable constant.
        /// </summary>
        const float MaxVertexReach = 1e6f;
        /// <summary>
        /// Surfaces dropped for a non-finite or out-of-reach vertex.
        /// </summary>
        public static int NonFiniteSurfaces;

        /// <summary>Per-bone parent table: <c>PackedInt32Array</c>, -1 at the root.</summary>
        public const string BoneParentsMeta = "bone_parents";
        public const string BoneNamesMeta = "bone_names";
        /// <summary>
        /// The first answer per mesh is cached, so a later change to the regions meta is not seen.
        /// A mesh without the meta yields an empty array.
        /// </summary>
        public static string[] SurfaceRegions(Mesh mesh)
        {
            if (RegionCache.TryGetValue(mesh, out var regions))
            {
                return regions;
            }
            regions = mesh.HasMeta(SurfaceRegionsMeta)
                ? mesh.GetMeta(SurfaceRegionsMeta).AsStringArray()
                : Array.Empty<string>();
            // AddOrUpdate rather than Add: two threads may miss the cache together, and Add would
            // throw on the second.
            RegionCache.AddOrUpdate(mesh, regions);
            return regions;
        }
        /// <summary>
        /// Weak keys: the cache never keeps a mesh alive.
        /// </summary>
        static readonly ConditionalWeakTable<Mesh, string[]> RegionCache = new();

        /// <summary>
        /// A surface's per-LOD index streams, keyed by edge-length threshold,
        /// or null for a surface that holds none.
        /// Metadata, not Godot's mesh LOD, so the view distance stays the guest's.
        /// </summary>
        public static Godot.Collections.Dictionary SurfaceLods(Mesh mesh, int surface)
        {
            if (!mesh.HasMeta(SurfaceLodsMeta))
            {
                return null;
            }
            var surfaces = mesh.GetMeta(SurfaceLodsMeta).AsGodotArray();
            // A negative or out-of-range index, or a non-dictionary entry, means no LODs.
            if (surface < 0 || surface >= surfaces.Count || surfaces[surface].VariantType != Variant.Type.Dictionary)
            {
                return null;
            }
            var lods = surfaces[surface].AsGodotDictionary();
            return lods.Count == 0 ? null : lods;
        }
        public const string BoneRestMeta = "bone_rest";

        /// <summary>
        /// Floats per bone in the rest table.
        /// </summary>
        public const int BoneRestStride = 11;

        public static ArrayMesh TryCreateMesh(byte[] data, out string error)
        {
            return TryCreateMesh(data, string.Empty, out error);
        }

        static readonly HashSet<string> _fallbacksReported = new();

        /// <summary>
        /// One print per model/surface a session: every material that fell back
        /// is named here, never silent. Capped at 256 entries.
        /// </summary>
        static void ReportFallback(string model, string surface, MdlMaterial record)
        {
            lock (_fallbacksReported)
            {
                // The key is model and surface, so each pair prints once. Once 256 pairs are
                // recorded, every later fallback is silent. Printing happens outside the lock.
                if (_fallbacksReported.Count >= 256 || !_fallbacksReported.Add($"{model}|{surface}"))
                {
                    return;
                }
            }
            // This is a record that exists but names no texture at all, which the data itself
            // intends.
            var bareFlat = record != null
                && record.Diffuse.Length == 0 && record.Normal.Length == 0
                && record.Specular.Length == 0 && record.SelfIllumination.Length == 0
                && record.EnvironmentMap.Length == 0;
            GD.Print(record == null ? $"[material] UNTEXTURED {model} '{surface}': no material record" :
                bareFlat
                    ? $"[material] untextured by the data {model} '{surface}': the texture set names no " +
                      $"texture; the guest binds its white and flat-normal defaults and draws DiffuseColour"
                    : $"[material] UNTEXTURED {model} '{surface}': diffuse '{record.Diffuse}' normal '{record.Normal}' " +
                      $"specular '{record.Specular}' self-illum '{record.SelfIllumination}' envmap '{record.EnvironmentMap}'");
        }

        /// <summary>
        /// <paramref name="virtualPath"/> identifies the model when its info is parsed.
        /// </summary>
        public static ArrayMesh TryCreateMesh(byte[] data, string virtualPath, out string error)
        {
            return TryCreateMesh(data, virtualPath, out error, out _);
        }

        /// <param name="isStub">
        /// Set only when the answer is "nothing ever carried this model's shape",
        /// never for a transient miss.
        /// </param>
        public static ArrayMesh TryCreateMesh(byte[] data, string virtualPath, out string error, out bool isStub)
        {
            isStub = false;
            if (!Engine_MdlData.TryParseInfo(data, virtualPath, out MdlInfo info, out error))
            {
                return null;
            }
            if (info.IsStub)
            {
                isStub = true;
                error = info.BodyBytesStated > 0
                    ? $"no body entry in any bank: the {16 + info.HeaderSize}-byte header " +
                      $"states {info.BodyBytesStated:N0} byte(s) of geometry across {info.LodCount} LOD(s), which the shipped banks never cooked in; the guest's " +
                      $"composite bank drops the name and draws nothing"
                    : "header only, no geometry";
                return null;
            }
            if (!Engine_MdlGeometry.TryBuild(data, info, out List<MdlGeometry> meshes))
            {
                // Only a model that declares no meshes counts as a stub; undecodable geometry is a
                // failure that may not recur.
                isStub = info.MeshCount == 0;
                error = info.MeshCount == 0 ? "the model declares no meshes" : "no decodable geometry";
                return null;
            }

            var mesh = new ArrayMesh();
            int surfaceCount = 0;
            // The lighting mode is stored only for files of version 46 and later.
            if (info.Version >= 46)
            {
                mesh.SetMeta("fable3_lighting_mode", (int)info.GlobalLightingMode);
            }
            var regions = new List<string>();
            int sourceTotal = 0;
            // This sums every mesh buffer, including ones whose surfaces are later skipped or
            // dropped.
            foreach (var b in info.MeshBuffers)
            {
                sourceTotal += (int)b.VertexCount;
            }

            // One surface per material.
            var physical = Engine_MdlMerge.ByMaterial(meshes);
            var (lodSurfaces, lodDropped) = Engine_MdlLods.Attach(data, info, physical);
            AndroidCharacterFarLods.Append(info, physical);
            var surfaceLods = new Godot.Collections.Array();
            int keptForSource = 0;
            foreach (var g in physical)
            {
                keptForSource += g.VertexCount;
            }
            var sourceList = new List<int>(keptForSource);
            // Self-shadow is gathered only outside the classic material path, for modern models
            // that do not sway (movement mode 2) and that kept some vertices.
            bool gatherAo = !Engine_ClassicMaterial.Active && Engine_LightingFrame.ModernModel
                && info.MovementMode != 2 && keptForSource > 0;
            var aoList = new List<float>(gatherAo ? keptForSource : 0);
            bool aoAny = gatherAo;
            // Indexed by physical group, so it is read with the loop's surface index, not the
            // emitted one.
            float[][] surfaceAo = gatherAo
                ? Engine_ModelSelfAo.GetOrComputeSurfaceSelfAo(info, physical, virtualPath)
                : Array.Empty<float[]>();
            var pendingSurfaces = new List<(Godot.Collections.Array arrays, Godot.Collections.Dictionary lods,
                float[] varying, string name, Material material)>(physical.Count);
            long deviceBytes = 0;
            for (int surface = 0; surface < physical.Count; surface++)
            {
                var group = physical[surface];
                // Skipped surfaces add nothing to regions, surfaceLods, sourceList or aoList.
                // Those stay parallel to the emitted surfaces, while surfaceAo stays indexed by
                // the physical group.
                if (group.VertexCount == 0 || group.TriangleCount == 0)
                {
                    continue;
                }
                int vertexCount = group.VertexCount;
                // These casts reinterpret the group's own buffers rather than copying them, so the
                // UV repair below writes back into group.Uvs. Each buffer must hold at least
                // vertexCount * 3 (or * 2) floats, or the slice throws.
                var vertices = MemoryMarshal.Cast<float, Vector3>(group.Positions.AsSpan(0, vertexCount * 3));
                var normals = MemoryMarshal.Cast<float, Vector3>(group.Normals.AsSpan(0, vertexCount * 3));
                var uvs = MemoryMarshal.Cast<float, Vector2>(group.Uvs.AsSpan(0, vertexCount * 2));
                bool reachFinite = true;
                // One bad vertex poisons Godot's depth sort and hangs the app, so
                // the surface is dropped outright rather than papered over.
                for (int v = 0; v < vertices.Length; v++)
                {
                    // A non-finite UV is zeroed in place instead of dropping the surface. Only
                    // positions decide whether the surface is kept. The scan stops at the first
                    // bad position, but that surface is dropped anyway.
                    if (!uvs[v].IsFinite())
                    {
                        uvs[v] = Vector2.Zero;
                    }
                    // Length is the distance from the origin, so (1e6, 1, 0) already exceeds the
                    // bound and drops the surface.
                    if (!vertices[v].IsFinite() || vertices[v].Length() > MaxVertexReach)
                    {
                        reachFinite = false;
                        break;
                    }
                }
                if (!reachFinite)
                {
                    Interlocked.Increment(ref NonFiniteSurfaces);
                    GD.PushWarning($"[mdl] surface '{group.Name}' of '{virtualPath}' has a non-finite vertex; " +
                        "the surface is dropped rather than handed to the renderer, which would hang on the depth sort.");
                    continue;
                }
                var indices = MemoryMarshal.Cast<uint, int>(group.Indices.AsSpan());
                var arrays = new Godot.Collections.Array();
                // Mesh.ArrayType.Max
                arrays.Resize(13);
                SetArray(arrays, Mesh.ArrayType.Vertex, Variant.CreateFrom(vertices));
                SetArray(arrays, Mesh.ArrayType.Normal, Variant.CreateFrom(normals));
                SetArray(arrays, Mesh.ArrayType.TexUV, Variant.CreateFrom(uvs));
                SetArray(arrays, Mesh.ArrayType.Index, Variant.CreateFrom(indices));

                // Lightmap UVs are only mapped for unskinned models with a full source map. Source
                // vertex 5 reads floats 10 and 11; an out-of-range pair gives zero.
                if (info.LightmapUvs.Length != 0 && info.SkinnedCount == 0 && group.SourceVertices.Length == group.VertexCount)
                {
                    // The rented buffer may be longer than vertexCount, so only the sliced span is
                    // handed on.
                    var lightmap = ArrayPool<Vector2>.Shared.Rent(vertexCount);
                    var lightmapSpan = lightmap.AsSpan(0, vertexCount);
                    for (int v = 0; v < vertexCount; v++)
                    {
                        int at = group.SourceVertices[v] * 2;
                        lightmapSpan[v] = at >= 0 && at + 1 < info.LightmapUvs.Length
                            ? new Vector2(info.LightmapUvs[at], info.LightmapUvs[at + 1])
                            : default;
                    }
                    SetArray(arrays, Mesh.ArrayType.TexUV2, Variant.CreateFrom(lightmapSpan));
                    ArrayPool<Vector2>.Shared.Return(lightmap);
                }
                bool hasTangents = false;
                // A tangent stream whose x, y and z are all zero counts as absent; w is not looked
                // at.
                for (int t = 0; t + 3 < group.Tangents.Length; t += 4)
                {
                    if (group.Tangents[t] != 0f || group.Tangents[t + 1] != 0f || group.Tangents[t + 2] != 0f)
                    {
                        hasTangents = true;
                        break;
                    }
                }
                // Both the stated flag and non-zero data are needed, and the same result picks the
                // material variant below.
                if (group.HasTangents && hasTangents)
                {
                    SetArray(arrays, Mesh.ArrayType.Tangent,
                        Variant.CreateFrom(group.Tangents.AsSpan(0, vertexCount * 4)));
                }
                if (group.HasBones)
                {
                    // Four bone ids and four weights per vertex.
                    SetArray(arrays, Mesh.ArrayType.Bones,
                        Variant.CreateFrom(group.BoneIds.AsSpan(0, vertexCount * 4)));
                    SetArray(arrays, Mesh.ArrayType.Weights,
                        Variant.CreateFrom(group.BoneWeights.AsSpan(0, vertexCount * 4)));
                }

                Engine_MdlSurfaceArrays.Levels surfaceLod = null;
                if (group.Lods.Count != 0)
                {
                    // A level must be non-empty and strictly shorter than the full index list. A
                    // rejected one leaves the attached count and joins the dropped count, so the
                    // totals reported below stay true.
                    int lodLimit = indices.Length;
                    foreach (var (threshold, lodIndices) in group.Lods)
                    {
                        if (lodIndices.Length == 0 || lodIndices.Length >= lodLimit)
                        {
                            lodSurfaces--;
                            lodDropped++;
                            continue;
                        }
                        // The container is created only on the first accepted level. A surface
                        // whose levels were all rejected stays null and can still receive
                        // generated levels.
                        surfaceLod ??= new();
                        surfaceLod.Add(threshold, MemoryMarshal.Cast<uint, int>(lodIndices.AsSpan()));
                    }
                }

                // A surface without LOD streams of its own may still get generated ones.
                surfaceLod ??= Engine_MdlExtraLods.For(info, group, vertices, arrays, indices);
                AndroidIndexOrder.Apply(group.Material, arrays, surfaceLod);
                var lods = surfaceLod?.Lods;
                // Raw tree streams, read through the source vertices on the classic
                // branch or for models that sway.
                float[] treeBendRaw = Array.Empty<float>();
                float[] treeBendWeight = treeBendRaw;
                float[] treeLeafRaw = treeBendRaw;
                bool treeFromStream = (Engine_ClassicMaterial.Active || info.MovementMode == 2)
                    && group.SourceVertices.Length == group.VertexCount
                    && Engine_MdlTreeStreams.TryRead(data, info, group.SourceVertices,
                        out treeBendRaw, out treeBendWeight, out treeLeafRaw);
                if (treeFromStream)
                {
                    // Slots 6 to 9 are Godot's Custom0 to Custom3. The tree path fills Custom1 to
                    // Custom3, so the transfer branches below must either share Custom3 or step
                    // aside.
                    arrays[7] = treeBendWeight;
                    arrays[8] = treeLeafRaw;
                    arrays[9] = treeBendRaw;
                }

                if (Engine_ClassicMaterial.Active && group.SourceVertices.Length == group.VertexCount
                    && Engine_MdlTransfer.TryRaw(data, info, group.SourceVertices, out var sh, out var shUv))
                {
                    // The transfer coefficients take Custom0. Custom3 carries four floats per
                    // vertex and is shared with the tree bend when both exist.
                    arrays[6] = sh;
                    if (treeFromStream)
                    {
                        // One attribute, two jobs: the index is for the coefficients, the rest for the bend.
                        for (int v = 0; v < group.VertexCount; v++)
                        {
                            // Only lane 0 of each vertex is replaced; vertex 2 writes element 8,
                            // and elements 9 to 11 keep the bend values.
                            treeBendRaw[v * 4] = shUv[v * 4];
                        }
                        arrays[9] = treeBendRaw;
                    }
                    else
                    {
                        arrays[9] = shUv;
                    }
                    // The table is set on the mesh, not the surface, so every transferring surface
                    // writes it again from the same info.
                    mesh.SetMeta(Engine_MdlTransfer.DescriptorMeta, System.Array.ConvertAll(info.ShDescriptor, v => (int)v));
                    mesh.SetMeta(Engine_MdlTransfer.TableMeta, info.ShProbeData);
                    Interlocked.Increment(ref SurfacesWithTransfer);
                }
                else if (!treeFromStream && !Engine_LightingFrame.ModernModel && group.SourceVertices.Length == group.VertexCount
                    && Engine_MdlTransfer.TryExpand(data, info, group.SourceVertices,
                        out var shR, out var shG, out var shB))
                {
                    arrays[6] = shR;
                    arrays[7] = shG;
                    arrays[8] = shB;
                    Interlocked.Increment(ref SurfacesWithTransfer);
                }
                else if (gatherAo && !treeFromStream
                    && (uint)surface < (uint)surfaceAo.Length && surfaceAo[surface].Length == vertexCount)
                {
                    // The self-shadow factor rides in the vertex colour's alpha.
                    var ao = new Color[vertexCount];
                    float[] self = surfaceAo[surface];
                    for (int v = 0; v < vertexCount; v++)
                    {
                        ao[v] = new Color(1f, 1f, 1f, self[v]);
                    }
                    arrays[3] = ao;
                }

                // Static, non-swaying models outside mesh kinds 1 and 4 whose diffuse
                // texture header carries flag bits 160 may draw both sides, when the
                // mesh asks for it explicitly.
                bool hullCull = info.MovementMode == 0 && !info.SwaysInWind && info.MeshKind is not (1 or 4)
                                && !string.IsNullOrEmpty(group.Material?.Diffuse)
                                && (Engine_TexLibrary.HeaderFlags(group.Material.Diffuse,
                                    Engine_BnkMeshLoader.ReadTextureHeader) & 160) != 0;
                bool foliageCard = hullCull && group.HasExplicitBothSides;
                // A null material means the shared build failed; the fallback is reported once and
                // still drawn.
                var material = Engine_MdlMaterial.TryCreateShared(group.Material, info, group.AuthoredNormals,
                    hasTangents, foliageCard);
                if (material == null)
                {
                    ReportFallback(virtualPath, group.Name, group.Material);
                    material = Engine_MdlMaterial.Fallback(group.Material);
                }

                // The estimate sizes the upload; 4096 bytes is the floor passed on.
                deviceBytes += Engine_ArrayMeshes.EstimateSurfaceBytes(arrays);
                pendingSurfaces.Add((arrays, lods, surfaceLod?.Packed(), group.Name, material));
                // An empty dictionary stands in for a surface without levels, keeping the array
                // parallel to the surfaces; SurfaceLods reads it back as null.
                surfaceLods.Add(lods ?? new Godot.Collections.Dictionary());
                if (lods != null)
                {
                    Interlocked.Increment(ref SurfacesWithLods);
                }
                else if (info.Lods.Count != 0)
                {
                    Interlocked.Increment(ref SurfacesWithoutLods);
                }
                // When the group has no full source map, -1 fills its slots so later surfaces
                // still line up with their exported vertices.
                if (group.SourceVertices.Length == vertexCount)
                {
                    sourceList.AddRange(group.SourceVertices);
                }
                else
                {
                    sourceList.AddRange(Enumerable.Repeat(-1, vertexCount));
                }
                if (aoAny)
                {
                    if ((uint)surface < (uint)surfaceAo.Length && surfaceAo[surface].Length == vertexCount)
                    {
                        aoList.AddRange(surfaceAo[surface]);
                    }
                    else
                    {
                        // A factor of 1 means no self-shadow and keeps the per-vertex list aligned
                        // across surfaces that lacked data.
                        aoList.AddRange(Enumerable.Repeat(1f, vertexCount));
                    }
                }
                regions.Add(group.Region);
                surfaceCount++;
            }

            // Every group was empty or dropped, so nothing is uploaded and no metadata is kept.
            if (surfaceCount == 0)
            {
                error = "no surfaces produced";
                return null;
            }

            // The CPU-side build above runs on the calling thread; the surfaces are
            // added in one GPU upload, in order, so the per-surface LOD bookkeeping
            // below keeps its indices.
            Engine_ServerSyncs.RunGpuUpload(Math.Max(4096, deviceBytes), () =>
            {
                // AddDirect returns the new surface's index; names and materials are set through
                // it.
                for (int i = 0; i < pendingSurfaces.Count; i++)
                {
                    var (arrays, lods, varying, name, material) = pendingSurfaces[i];
                    int index = Engine_MdlSurfaceArrays.AddDirect(
                        mesh, Mesh.PrimitiveType.Triangles, arrays, lods, varying);
                    if (name.Length != 0)
                    {
                        mesh.SurfaceSetName(index, name);
                    }
                    if (material != null)
                    {
                        mesh.SurfaceSetMaterial(index, material);
                    }
                }
            });
            // The span's contents go into a Variant that is disposed once the meta holds it.
            using (var map = Variant.CreateFrom(CollectionsMarshal.AsSpan(sourceList)))
            {
                mesh.SetMeta(SourceVertexMapMeta, map);
            }
            mesh.SetMeta(SourceVertexTotalMeta, sourceTotal);
            if (aoList.Count > 0)
            {
                mesh.SetMeta(SelfAoMeta, aoList.ToArray());
            }
            mesh.SetMeta(SurfaceRegionsMeta, regions.ToArray());
            if (info.FileBoundingSphere.Length == 4)
            {
                mesh.SetMeta(BoundSphereMeta, info.FileBoundingSphere);
            }
            var fur = FurOf(data, info);
            if (fur != null)
            {
                mesh.SetMeta(FurMeta, fur);
            }
            Interlocked.Add(ref LodLevelsAttached, lodSurfaces);
            Interlocked.Add(ref LodLevelsDropped, lodDropped);
            // The LOD meta is written only while attached levels remain after rejections.
            if (lodSurfaces != 0)
            {
                mesh.SetMeta(SurfaceLodsMeta, surfaceLods);
                // Once a run, not once per model: the aggregate counters
                // say how much, this says that the path ran and with what it fed.
                if (!_lodsReported)
                {
                    _lodsReported = true;
                    // Level keys are edge lengths, each with its triangle count.
                    var keyed = new StringBuilder();
                    foreach (var group in physical)
                    {
                        foreach (var (threshold, lods) in group.Lods)
                        {
                            // Keys come from every group's levels, rejected ones included; 300
                            // indices print as 100tri.
                            keyed.Append(keyed.Length == 0 ? " " : ", ").Append($"{threshold:0.####}:{(lods.Length / 3)}tri");
                        }
                    }
                    GD.Print($"[mdl] lods: first model with surface LODs is '{virtualPath}': {lodSurfaces} level(s) over {surfaceCount} surface(s) from {info.Lods.Count} " +
                        $"coarser payload(s), {lodDropped} dropped; edge-length keys{keyed}. " +
                        "Further models are counted, not printed.");
                }
            }
            if (info.Bones.Count != 0)
            {
                var parents = new int[info.Bones.Count];
                var names = new string[info.Bones.Count];
                for (int i = 0; i < info.Bones.Count; i++)
                {
                    parents[i] = info.Bones[i].ParentId;
                    names[i] = info.Bones[i].Name;
                }
                mesh.SetMeta(BoneParentsMeta, parents);
                mesh.SetMeta(BoneNamesMeta, names);
                // The rest table is written only when every bone has a transform. Bone i starts at
                // float i * 11.
                if (info.HasBoneTransforms && info.BoneTransforms.Count == info.Bones.Count)
                {
                    var rest = new float[info.Bones.Count * BoneRestStride];
                    for (int i = 0; i < info.Bones.Count; i++)
                    {
                        float[] source = info.BoneTransforms[i];
                        // A transform shorter than the stride makes the copy throw.
                        Array.Copy(source, 0, rest, i * BoneRestStride, BoneRestStride);
                    }
                    mesh.SetMeta(BoneRestMeta, rest);
                }
            }
            error = string.Empty;
            return mesh;
        }

        static void SetArray(Godot.Collections.Array arrays, Mesh.ArrayType slot, Variant value)
        {
            arrays[(int)slot] = value;
            // The assignment copies into the array, so the local owns nothing.
            value.Dispose();
        }

        /// <summary>
        /// One entry per usable fur block: {base, count, fur, colour, lanes} - the
        /// block's first vertex and vertex count, its fur material's parameters and
        /// its per-vertex colours and lanes. Null when there are none.
        /// </summary>
        static Godot.Collections.Array FurOf(byte[] data, MdlInfo info)
        {
            if (info.FurBlocks.Count == 0)
            {
                return null;
            }
            // Block offsets are read from the body when the model has one.
            data = info.Body ?? data;
            var blocks = new Godot.Collections.Array();
            foreach (var block in info.FurBlocks)
            {
                // The fur material indexes the model's meshes; an out-of-range index skips the
                // block.
                if (block.FurMaterial >= info.Meshes.Count)
                {
                    continue;
                }
                var palette = info.Meshes[(int)block.FurMaterial].Fur;
                // Each record is 20 bytes: one packed colour and four floats. Three records need
                // 60 bytes from the offset, checked in long so the product cannot overflow.
                if (palette == null || block.DataOffset < 0 || block.DataOffset + block.Count * 20L > data.Length)
                {
                    continue;
                }
                int baseIndex = 0;
                // The base is the vertex total of the buffers before this record; buffers of 100
                // and 50 give record 2 a base of 150.
                for (int i = 0; i < block.RecordIndex && i < info.MeshBuffers.Count; i++)
                {
                    baseIndex += (int)info.MeshBuffers[i].VertexCount;
                }
                int count = (int)block.Count;
                var colours = new Color[count];
                var lanes = new float[count * 4];
                var span = new ReadOnlySpan<byte>(data);
                for (int i = 0; i < count; i++)
                {
                    int at = block.DataOffset + i * 20;
                    uint packed = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(at, 4));
                    // The packed word is ARGB with alpha in the top byte: 0x80FF0000 gives red at
                    // alpha 128/255.
                    colours[i] = new Color((packed >> 16 & 0xff) / 255f, (packed >> 8 & 0xff) / 255f, (packed & 0xff) / 255f, (packed >> 24) / 255f);
                    for (int l = 0; l < 4; l++)
                    {
                        lanes[i * 4 + l] = BinaryPrimitives.ReadSingleBigEndian(span.Slice(at + 4 + l * 4, 4));
                    }
                }
                blocks.Add(new Godot.Collections.Dictionary
                {
                    ["base"] = baseIndex, ["count"] = count, ["fur"] = palette, ["colour"] = colours, ["lanes"] = lanes,
                });
            }
            // Null when every block was skipped, so the fur meta is never written empty.
            return blocks.Count == 0 ? null : blocks;
        }
    }

    /// <summary>
    /// Conversion between the renderer's right-handed frame and the guest's
    /// left-handed one. <see cref="FromGuest"/> is the single place the two are
    /// reconciled.
    /// </summary>
    public static class Engine_MdlPlacement
    {
        /// <summary>Reflection across the X-Y plane; its own inverse.</summary>
        public static readonly Godot.Basis HandednessBasis = Godot.Basis.Identity.Scaled(new Godot.Vector3(1f, 1f, -1f));

        public static Godot.Transform3D Handedness => new Godot.Transform3D(HandednessBasis, Godot.Vector3.Zero);

        /// <summary>
        /// The same rigid motion expressed on the other side of the reflection:
        /// conjugation, so vertices, winding and normals all transform together
        /// and nothing is inverted or mirrored relative to itself.
        /// </summary>
        public static Godot.Transform3D FromGuest(Godot.Transform3D guest) => Handedness * guest * Handedness;
    }
}
