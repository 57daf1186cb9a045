/*
 * Merges the surfaces of several cached part meshes into one ArrayMesh with one shared bone table.
 * Build resolves each part and folds its rig into the table through Absorb, which returns an
 * old-to-new index map used to rewrite that part's skinned bone indices. Unskinned surfaces wait
 * until every rig is absorbed; Anchor then binds each one rigidly to a bone, and eye parts go to
 * an eye bone that AddEyeBone may first derive from a dummy bone. Surviving surfaces may get
 * composite self-occlusion baked into vertex-colour alpha, are uploaded inside a GPU-upload call,
 * and the bone, part, region, LOD and transfer metas are written. The static counters accumulate
 * across Build calls, and nothing in this class resets them.
 */
using Godot;
using System;
using System.Collections.Generic;
using Peldelix.Animations;
using Peldelix.Core;
using Peldelix.Lighting;

namespace Peldelix.Models
{
    /// <summary>
    /// Combines several bundles' surfaces into ONE ArrayMesh for one instance, with
    /// bone indices remapped into a shared skeleton.
    ///
    /// The result carries its bone table under the names shared with the skeleton
    /// machinery (bone_names/parents/rest), PartPaths/PartSpans recording which
    /// source each vertex span came from, and the per-surface regions, parts, LOD
    /// tables and transfer tables.
    /// </summary>
    public static partial class Engine_MdlComposite
    {
        // Rest-pose disagreement telemetry: shared bones whose rest translation
        // agrees or disagrees between bundles, and skinned surfaces whose bone
        // indices could not be remapped (they go to bone 0). Counted where Build
        // remaps and Absorb merges.
        public static int SharedBonesAgreeing, SharedBonesDisagreeing;
        /// <summary>
        /// Largest per-axis rest-translation gap seen on a shared bone so far; Absorb updates it
        /// together with WorstRestBone.
        /// </summary>
        public static float WorstRestDisagreement;
        public static int UnremappableSurfaces, UnremappableVertices;

        /// <summary>
        /// Absorb uses this threshold to sort shared bones into agreeing and disagreeing, and
        /// ApplyCompositeSelfAo uses it as the alpha floor below which a stored alpha is replaced
        /// by 1.
        /// </summary>
        private const float RestDisagreementEpsilon = 0.001f;

        /// <summary>
        /// StringName forms of the same keys as SurfacePartsMeta and PartHashesMeta, for calls that
        /// take a StringName.
        /// </summary>
        public static readonly StringName SurfacePartsMetaName = "mdl_surface_parts";
        public static readonly StringName PartHashesMetaName = "mdl_part_hashes";

        /// <summary>
        /// PartSpansMeta is flat start/count pairs aligned with PartPathsMeta, so path k covers
        /// vertices spans[2k] up to spans[2k]+spans[2k+1]; two parts of 120 and 80 vertices give
        /// {0, 120, 120, 80}.
        /// </summary>
        public const string PartPathsMeta = "mdl_part_paths";
        public const string PartSpansMeta = "mdl_part_spans";
        public const string SurfacePartsMeta = "mdl_surface_parts";
        public const string PartHashesMeta = "mdl_part_hashes";

        /// <summary>
        /// Fallbacks TryEyeBone tries in order after the title rig's own eye bone name, compared
        /// against flattened registered names; they are already in flattened form, so they are not
        /// flattened again.
        /// </summary>
        private static readonly string[] LeftEyeBones =
            { "l_eye", "left_eye", "lefteye", "character_focal_eye_left", "focal_eye_dummyobject1" };
        private static readonly string[] RightEyeBones =
            { "r_eye", "right_eye", "righteye", "character_focal_eye_right", "focal_eye_dummyobject" };

        /// <summary>
        /// A quarter turn about Up, applied to eye vertices before the eye bone's global rest
        /// places them.
        /// </summary>
        private static readonly Basis EyeTurn = new Basis(Vector3.Up, Mathf.Pi / 2f);
        /// <summary>
        /// Its columns send (x, y, z) to (x, z, -y), the same axis swap as ToMeshSpace(Vector3).
        /// </summary>
        private static readonly Basis GuestToMesh = new Basis(
            new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f));

        /// <summary>
        /// Where a mesh's parts came from: the composite metas, else its own path.
        /// One shape for both, so callers never branch.
        /// </summary>
        public static string[] ModelPathsOf(Mesh mesh)
        {
            // Build writes this meta whenever it returns a mesh, since a returned mesh needs at
            // least one resolved part.
            if (mesh.HasMeta(PartPathsMeta))
            {
                return mesh.GetMeta(PartPathsMeta, default).AsStringArray();
            }

            var path = mesh.ResourcePath;
            return path.StartsWith("game://", StringComparison.OrdinalIgnoreCase)
                ? new[] { path["game://".Length..] }
                : Array.Empty<string>();
        }

        /// <summary>
        /// A surface's LOD table, however its mesh is shaped.
        /// </summary>
        public static Godot.Collections.Dictionary SurfaceLodsOf(Mesh mesh, int surface)
            => Engine_MdlMesh.SurfaceLods(mesh, surface);

        /// <summary>
        /// Combines resolved parts into one mesh. `resolve` loads a part's cached
        /// mesh (or null when it has no model/geometry). Count of parts resolved /
        /// lost is reported so instance loads can log how whole the result is.
        /// Returns null when no surface survives.
        /// </summary>
        public static ArrayMesh Build(IReadOnlyList<string> parts, Func<string, Mesh> resolve,
            out int resolved, out int missing)
        {
            // The outs are set first so they hold counts even when Build later returns null.
            resolved = 0;
            missing = 0;
            var mesh = new ArrayMesh();

            // boneIndex maps an exact bone name to its slot in names; names, parentsList and
            // restList grow in step, with 11 rest floats per bone: quaternion at 0–3, translation
            // at 4–6 and scale at 7–9, as GlobalRest reads them.
            var boneIndex = new Dictionary<string, int>();
            var names = new System.Collections.Generic.List<string>();
            var parentsList = new System.Collections.Generic.List<int>();
            var restList = new System.Collections.Generic.List<float>();

            // One entry per source surface in part order. A non-null anchorPath marks an unskinned
            // surface that still needs Anchor, and the nested tuple carries the part index, LODs,
            // level table and transfer data.
            var surfaces = new System.Collections.Generic.List<(Godot.Collections.Array arrays,
                Mesh.PrimitiveType primitive, string name, Material material, string anchorPath,
                bool? forcedLeft, string regionName, (int part, Godot.Collections.Dictionary lods, float[] levels,
                    Variant descriptor, Variant table, bool any) rest)>();
            var regionNames = new System.Collections.Generic.List<string>();
            var surfaceParts = new System.Collections.Generic.List<int>();
            var lodsPerSurface = new Godot.Collections.Array();
            bool anyLods = false;
            var descriptors = new Godot.Collections.Array();
            var tables = new Godot.Collections.Array();
            bool anyTable = false;
            var partPaths = new System.Collections.Generic.List<string>();
            var partSpans = new System.Collections.Generic.List<int>();   // pairs: start, vertexCount
            // Running vertex offset that becomes the start of the next part's span.
            int vertices = 0;
            // Part index mapped to a forced side (true means left), used only for the twin-eye
            // case below.
            var eyeSides = new Dictionary<int, bool>();

            // Two identical eye parts are one mesh worn twice: the first goes on
            // the right eye, the second on the left.
            var eyeParts = new System.Collections.Generic.List<int>();
            for (int i = 0; i < parts.Count; i++)
            {
                if (IsEyePart(parts[i])) eyeParts.Add(i);
            }
            // The match is case-insensitive and needs exactly two eye parts; with one, three, or
            // two differing paths no side is forced, and TryEyeBone reads the side from the file
            // name instead.
            if (eyeParts.Count == 2 && string.Equals(parts[eyeParts[0]], parts[eyeParts[1]],
                StringComparison.OrdinalIgnoreCase))
            {
                eyeSides[eyeParts[0]] = false;
                eyeSides[eyeParts[1]] = true;
            }

            for (int p = 0; p < parts.Count; p++)
            {
                // A part counts as missing when its path is empty, resolve gives null or a
                // non-ArrayMesh, or the mesh has no surfaces. Missing parts add no path or span,
                // so PartPaths indices need not match indices into parts.
                if (parts[p].Length == 0 ||
                    resolve(parts[p]) is not ArrayMesh src || src.GetSurfaceCount() == 0)
                {
                    missing++;
                    continue;
                }

                resolved++;
                int span = 0;
                // The span is the sum of the vertex counts of all the part's source surfaces.
                for (int si = 0; si < src.GetSurfaceCount(); si++)
                {
                    span += Engine_MdlSurfaceArrays.VertexCount(src, si);
                }
                partPaths.Add(parts[p]);
                partSpans.Add(vertices);
                partSpans.Add(span);
                vertices += span;

                var rig = Engine_MdlRig.TryFrom(src);
                // A part without a rig gets a null remap, which sends its skinned surfaces to the
                // bone-0 branch below.
                int[] remap = rig == null ? null : Absorb(rig.Value, boneIndex, names, parentsList, restList);

                bool hasDescriptor = src.HasMeta(Engine_MdlTransfer.DescriptorMeta);
                bool hasTable = src.HasMeta(Engine_MdlTransfer.TableMeta);
                // Absent transfer metas become empty arrays so that descriptors and tables stay
                // index-aligned with the final surfaces.
                Variant descriptor = hasDescriptor
                    ? src.GetMeta(Engine_MdlTransfer.DescriptorMeta) : Variant.CreateFrom(Array.Empty<int>());
                Variant table = hasTable
                    ? src.GetMeta(Engine_MdlTransfer.TableMeta) : Variant.CreateFrom(Array.Empty<float>());
                // A part counts as having transfer data only when both metas are present and
                // non-empty.
                bool anyTablePart = hasDescriptor && hasTable &&
                                    descriptor.AsInt32Array().Length > 0 && table.AsFloat32Array().Length > 0;

                // The region list may be shorter than the surface count; surfaces past its end get
                // an empty region name.
                var regions = Engine_MdlMesh.SurfaceRegions(src);
                for (int s = 0; s < src.GetSurfaceCount(); s++)
                {
                    var arrs = Engine_MdlSurfaceArrays.Of(src, s, "Build");
                    // A surface counts as skinned when its Bones slot exists and is non-nil.
                    bool hasIdx = arrs.Count > (int)Mesh.ArrayType.Bones &&
                                  arrs[(int)Mesh.ArrayType.Bones].VariantType != Variant.Type.Nil;

                    // Bone indices remapped into the shared skeleton. A skinned
                    // surface with no rig to remap through goes to bone 0 so it
                    // stays valid against the merged skeleton.
                    if (remap != null && hasIdx)
                    {
                        int[] bi = arrs[(int)Mesh.ArrayType.Bones].AsInt32Array();
                        bool changed = false;
                        for (int v = 0; v < bi.Length; v++)
                        {
                            int srcIdx = bi[v];
                            // Indices outside the map go to 0; with remap {3, 0, 5}, source
                            // indices 1, 2 and 7 become 0, 5 and 0.
                            bi[v] = srcIdx >= 0 && srcIdx < remap.Length ? remap[srcIdx] : 0;
                            changed |= bi[v] != srcIdx;
                        }
                        // The rewritten array goes back into the surface arrays only when at least
                        // one index moved.
                        if (changed)
                        {
                            arrs[(int)Mesh.ArrayType.Bones] = bi;
                        }
                    }
                    else if (hasIdx)
                    {
                        int[] bi = arrs[(int)Mesh.ArrayType.Bones].AsInt32Array();
                        UnremappableSurfaces++;
                        // The vertex count is taken as four bone slots per vertex.
                        UnremappableVertices += bi.Length / 4;
                        for (int v = 0; v < bi.Length; v++)
                        {
                            // Only the indices are zeroed; the weights stay as they were, so every
                            // influence now points at bone 0.
                            bi[v] = 0;
                        }
                        arrs[(int)Mesh.ArrayType.Bones] = bi;
                    }

                    // Unskinned surfaces are anchored later, once the whole
                    // skeleton is known.
                    surfaces.Add((arrs, src.SurfaceGetPrimitiveType(s), src.SurfaceGetName(s),
                        src.SurfaceGetMaterial(s), hasIdx ? null : parts[p],
                        eyeSides.TryGetValue(p, out var side) ? side : default(bool?),
                        s < regions.Length ? regions[s] : string.Empty,
                        (p, Engine_MdlMesh.SurfaceLods(src, s),
                         Engine_MdlSurfaceArrays.LevelTable(src, s),
                         descriptor, table, anyTablePart)));
                }
            }

            // Eye bones are needed only when some unskinned surface comes from an eye part. They
            // are added after every rig is absorbed, so a dummy bone from any part can serve as
            // the hook.
            bool needsEyes = false;
            foreach (var surface in surfaces)
            {
                needsEyes |= surface.anchorPath != null && IsEyePart(surface.anchorPath);
            }
            if (needsEyes)
            {
                // EyeBone returns null when the title rig names no bone for that role, and then
                // that side gets no synthesised bone.
                var L = EyeBone(true);
                if (L != null)
                {
                    AddEyeBone(L, "focal_eye_dummyobject1", boneIndex, names, parentsList, restList);
                }
                var R = EyeBone(false);
                if (R != null)
                {
                    AddEyeBone(R, "focal_eye_dummyobject", boneIndex, names, parentsList, restList);
                }
            }

            // Only surfaces that survive anchoring go here. regionNames, surfaceParts,
            // descriptors, tables and lodsPerSurface are appended in the same step, so entry i in
            // each describes final surface i.
            var readySurfaces = new List<(Godot.Collections.Array arrays,
                Mesh.PrimitiveType primitive, string name, Material material, Godot.Collections.Dictionary lods, float[] rest)>(surfaces.Count);
            long retained = 0;
            foreach ((var arrays, var primitive, var name, var material, var anchorPath,
            var forcedLeft, var regionName, var rest) in surfaces)
            {
                (int part, Godot.Collections.Dictionary lods, float[] levels,
                    Variant descriptor, Variant table, bool any) = rest;
                // Skinned surfaces pass straight through; Anchor returns false only for an eye
                // part with no eye bone, and such a surface is dropped from every list.
                if (anchorPath == null || Anchor(arrays, boneIndex, parentsList, restList, anchorPath, forcedLeft))
                {
                    // Summed estimates size the GPU-upload budget below.
                    retained += Engine_ArrayMeshes.EstimateSurfaceBytes(arrays);
                    readySurfaces.Add((arrays, primitive, name, material, lods, levels));
                    regionNames.Add(regionName);
                    surfaceParts.Add(part);
                    descriptors.Add(descriptor);
                    tables.Add(table);
                    anyTable |= any;
                    // A surface without LODs gets an empty dictionary to keep the list aligned;
                    // anyLods records whether any real table exists.
                    lodsPerSurface.Add(lods ?? new Godot.Collections.Dictionary());
                    anyLods |= lods != null;
                }
            }

            // Null is returned when nothing survives, even if some parts resolved.
            if (readySurfaces.Count == 0)
            {
                return null;
            }
            // Self-occlusion is baked only for composites with no bones at all, at least two
            // resolved parts and two surfaces, while modern lighting is on and the classic
            // material is off.
            if (names.Count == 0 && resolved > 1 && readySurfaces.Count > 1 &&
                !Engine_ClassicMaterial.Active && Engine_LightingFrame.ModernModel)
            {
                ApplyCompositeSelfAo(readySurfaces, partPaths, ref retained);
            }

            // The budget is never below 4096 bytes. Surfaces are added in readySurfaces order, and
            // each name and material is set on the index that AddDirect returns.
            Engine_ServerSyncs.RunGpuUpload(Math.Max(4096L, retained), () =>
            {
                for (int surfaceIndex = 0; surfaceIndex < readySurfaces.Count; surfaceIndex++)
                {
                    (var arrays, var primitive, var name, var material, var lods, var rest) =
                        readySurfaces[surfaceIndex];
                    int s = Engine_MdlSurfaceArrays.AddDirect(mesh, primitive, arrays, lods, rest);
                    mesh.SurfaceSetName(s, name);
                    mesh.SurfaceSetMaterial(s, material);
                }
                return;
            });

            // Bone table — dedicated names the skeleton machinery reads.
            if (names.Count != 0)
            {
                // Bone metas are written only when a bone exists, so a composite of rigid parts
                // carries none.
                mesh.SetMeta("bone_names", names.ToArray());
                mesh.SetMeta("bone_parents", parentsList.ToArray());
                mesh.SetMeta("bone_rest", restList.ToArray());
            }
            // Part sources — where each vertex span came from.
            if (partPaths.Count != 0)
            {
                mesh.SetMeta(PartPathsMeta, partPaths.ToArray());
                mesh.SetMeta(PartSpansMeta, partSpans.ToArray());
            }
            // These two are written on every returned mesh and hold one entry per final surface.
            mesh.SetMeta("mdl_surface_regions", regionNames.ToArray());
            mesh.SetMeta(SurfacePartsMeta, surfaceParts.ToArray());
            if (anyTable)
            {
                // Per-surface transfer arrays are written only when at least one part supplied
                // real data; entries from parts without data stay as empty arrays.
                mesh.SetMeta(Engine_MdlTransfer.SurfaceDescriptorsMeta, descriptors);
                mesh.SetMeta(Engine_MdlTransfer.SurfaceTablesMeta, tables);
            }
            if (anyLods)
            {
                mesh.SetMeta("mdl_surface_lods", lodsPerSurface);
            }

            return mesh;
        }

        /// <summary>
        /// Bakes occlusion between sibling surfaces into vertex-colour alpha. It edits the surface
        /// arrays in place and adds the bytes of any new colour array to totalEstimatedBytes.
        /// </summary>
        private static void ApplyCompositeSelfAo(
               List<(Godot.Collections.Array arrays, Mesh.PrimitiveType primitive, string name,
                 Material material, Godot.Collections.Dictionary lods, float[] rest)> readySurfaces,
               List<string> partPaths, ref long totalEstimatedBytes)
        {
            var contributorIndices = new List<int>(readySurfaces.Count);
            var inputs = new List<Engine_ModelSelfAo.CompositeSurfaceInput>(readySurfaces.Count);
            int sourceVertexCount = 0;
            for (int i = 0; i < readySurfaces.Count; i++)
            {
                var surface = readySurfaces[i];
                var arrays = surface.arrays;
                // Only indexed triangle surfaces with positions contribute.
                if (surface.primitive != Mesh.PrimitiveType.Triangles || arrays.Count <= (int)Mesh.ArrayType.Index ||
                     arrays[(int)Mesh.ArrayType.Vertex].VariantType != Variant.Type.PackedVector3Array ||
                     arrays[(int)Mesh.ArrayType.Index].VariantType != Variant.Type.PackedInt32Array)
                {
                    continue;
                }

                // Surfaces that already carry Custom1 or Custom3 data are left out of the bake.
                bool hasCustom1 =
                     arrays.Count > (int)Mesh.ArrayType.Custom1 &&
                     arrays[(int)Mesh.ArrayType.Custom1].VariantType != Variant.Type.Nil;
                bool hasCustom3 =
                    arrays.Count > (int)Mesh.ArrayType.Custom3 &&
                    arrays[(int)Mesh.ArrayType.Custom3].VariantType != Variant.Type.Nil;

                if (hasCustom1 || hasCustom3)
                {
                    continue;
                }

                var positions = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                var indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();

                if (positions.Length == 0 || indices.Length < 3)
                {
                    continue;
                }

                // The Index-length check above ensures the Normal slot exists; a surface without
                // normals passes an empty array.
                var normals =
                     arrays[(int)Mesh.ArrayType.Normal].VariantType == Variant.Type.PackedVector3Array
                        ? arrays[(int)Mesh.ArrayType.Normal].AsVector3Array()
                        : System.Array.Empty<Vector3>();

                contributorIndices.Add(i);
                inputs.Add(new Engine_ModelSelfAo.CompositeSurfaceInput(
                       positions,
                       normals,
                       indices));
                sourceVertexCount += positions.Length;
            }

            // One contributor has no sibling surfaces to occlude it.
            if (inputs.Count <= 1 || sourceVertexCount <= 0)
            {
                return;
            }

            // The key joins every part path, including parts whose surfaces did not contribute.
            // Results are cached only when all contributors together have at most 4096 vertices.
            string ownerKey = string.Join('|', partPaths);
            bool cache = sourceVertexCount <= 4096;
            float[][] results = Engine_ModelSelfAo.ComputeCompositeSelfAo(inputs, ownerKey, cache);

            // A result count that differs from the input count abandons the whole bake.
            if (results.Length != inputs.Count)
            {
                return;
            }

            // Results are returned in input contributor order and scattered back
            // to the original composite surface slots.
            for (int contributor = 0; contributor < contributorIndices.Count; contributor++)
            {
                float[] ao = results[contributor];

                // An empty result leaves that surface's colours unchanged.
                if (ao.Length == 0)
                {
                    continue;
                }

                int index = contributorIndices[contributor];
                var arrays = readySurfaces[index].arrays;

                bool storedColour =
                    arrays.Count > (int)Mesh.ArrayType.Color &&
                    arrays[(int)Mesh.ArrayType.Color].VariantType == Variant.Type.PackedColorArray;

                var existingColours =
                    storedColour
                        ? arrays[(int)Mesh.ArrayType.Color].AsColorArray()
                        : null;

                // Each vertex keeps its stored RGB, or white when none is stored, and its alpha
                // becomes the lower of the base alpha and the occlusion. A stored alpha of 0 with
                // occlusion 0.6 gives 0.6, and a stored 0.4 with occlusion 0.6 gives 0.4.
                var colours = new Color[ao.Length];

                for (int vertex = 0; vertex < ao.Length; vertex++)
                {
                    var colour =
                        existingColours != null && vertex < existingColours.Length
                            ? existingColours[vertex]
                            : Colors.White;

                    // A near-zero stored alpha counts as 1.
                    float baseAlpha = colour.A > RestDisagreementEpsilon ? colour.A : 1.0f;

                    colours[vertex] =
                        new Color(
                            colour.R,
                            colour.G,
                            colour.B,
                            MathF.Min(baseAlpha, ao[vertex]));
                }

                arrays[(int)Mesh.ArrayType.Color] = colours;

                // A new colour array adds 16 bytes per vertex (four floats per Color); an existing
                // one was already counted.
                if (!storedColour)
                {
                    totalEstimatedBytes += ao.Length * 16L;
                }
            }
        }

        /// <summary>
        /// Asks the active title's rig for the bone name behind its eye role; the result may be
        /// null, and both callers check it.
        /// </summary>
        private static string EyeBone(bool left)
        {
            return Engine_TitleGame.Active.Rig.BoneName(left ? Peldelix.Animations.Engine_TitleRig.RigRole.LeftEye :
                Peldelix.Animations.Engine_TitleRig.RigRole.RightEye);
        }

        /// <summary>
        /// Binds an unskinned surface rigidly to one bone by writing that bone at weight 1 into the
        /// first of four slots per vertex. Non-eye parts go to bone 0 with positions unchanged. A
        /// surface with no positions, or a skeleton with no bones, is kept untouched, with no bones
        /// or weights added.
        /// </summary>
        private static bool Anchor(Godot.Collections.Array arrays, Dictionary<string, int> boneIndex,
           System.Collections.Generic.IReadOnlyList<int> parents, System.Collections.Generic.IReadOnlyList<float> rest, string path, bool? forcedLeft = default)
        {
            if (arrays.Count <= (int)Mesh.ArrayType.Vertex || arrays[(int)Mesh.ArrayType.Vertex].VariantType != Variant.Type.PackedVector3Array)
            {
                return true;
            }

            var src = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            if (src.Length == 0 || boneIndex.Count == 0)
            {
                return true;
            }

            // An eye part that finds no eye bone is dropped rather than left on
            // bone 0.
            int bone = 0;
            // IsEyePart excludes eyecase and eyelash names, but the TryEyeBone call below needs
            // only "eye" in the name, so such parts are never dropped yet can still be moved onto
            // an eye bone.
            if (IsEyePart(path) && !TryEyeBone(boneIndex, path, out _, forcedLeft))
            {
                return false;
            }

            if (TryEyeBone(boneIndex, path, out int eyeBone, forcedLeft))
            {
                bone = eyeBone;

                // Because the turn is on the right, vertices are first turned a quarter about Up
                // and then placed by the eye bone's global rest, converted to mesh space.
                Transform3D global = ToMeshSpace(GlobalRest(eyeBone, parents, rest));
                Transform3D xform = global * new Transform3D(Engine_MdlComposite.EyeTurn, Vector3.Zero);

                // A transform with any non-finite component falls back to the turn alone, leaving
                // the vertices at the origin.
                if (!xform.Origin.IsFinite() || !xform.Basis.X.IsFinite() || !xform.Basis.Y.IsFinite() || !xform.Basis.Z.IsFinite())
                {
                    xform = new Transform3D(Engine_MdlComposite.EyeTurn, Vector3.Zero);
                }

                for (int i = 0; i < src.Length; i++)
                {
                    src[i] = xform * src[i];
                }

                arrays[(int)Mesh.ArrayType.Vertex] = src;

                // Normals and tangents use the orthonormalized basis, so bone scale does not skew
                // them; the fourth tangent float, the sign, is left alone.
                var n = xform.Basis.Orthonormalized();

                if (arrays.Count > (int)Mesh.ArrayType.Normal && arrays[(int)Mesh.ArrayType.Normal].VariantType == Variant.Type.PackedVector3Array)
                {
                    var ns = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
                    for (int i = 0; i < ns.Length; i++)
                    {
                        ns[i] = n * ns[i];
                    }
                    arrays[(int)Mesh.ArrayType.Normal] = ns;
                }

                if (arrays.Count > (int)Mesh.ArrayType.Tangent && arrays[(int)Mesh.ArrayType.Tangent].VariantType == Variant.Type.PackedFloat32Array)
                {
                    var ts = arrays[(int)Mesh.ArrayType.Tangent].AsFloat32Array();
                    for (int i = 0; i + 3 < ts.Length; i += 4)
                    {
                        var t = n * new Vector3(ts[i], ts[i + 1], ts[i + 2]);
                        ts[i] = t.X;
                        ts[i + 1] = t.Y;
                        ts[i + 2] = t.Z;
                    }
                    arrays[(int)Mesh.ArrayType.Tangent] = ts;
                }
            }

            // Four slots per vertex; only the first gets the bone and weight 1, and the other
            // three stay at index 0 with weight 0.
            var bonesOut = new int[src.Length * 4];
            var weights = new float[src.Length * 4];
            for (int i = 0; i < src.Length; i++)
            {
                bonesOut[i * 4] = bone;
                weights[i * 4] = 1.0f;
            }
            arrays[(int)Mesh.ArrayType.Bones] = bonesOut;
            arrays[(int)Mesh.ArrayType.Weights] = weights;
            return true;
        }

        private static bool IsEyePart(string path)
        {
            // Only the file name after the last slash is tested, case-insensitively;
            // "Head\EyeLash_L.mdl" becomes "eyelash_l.mdl" and is rejected.
            string p = path.Replace('\\', '/').ToLowerInvariant();
            int i = p.LastIndexOf('/');
            if (i >= 0) p = p[(i + 1)..];
            return p.Contains("eye", StringComparison.Ordinal) &&
                   !p.Contains("eyecase", StringComparison.Ordinal) &&
                   !p.Contains("eyelash", StringComparison.Ordinal);
        }

        /// <summary>A game-space rest in mesh space: basis and origin turned as ToMeshSpace turns points.</summary>
        private static Transform3D ToMeshSpace(Transform3D rest) => Engine_GmdSkeleton.ToGodotSpace(rest);

        private static Vector3 ToMeshSpace(Vector3 origin)
        {
            // For example, (1, 2, 3) becomes (1, 3, -2).
            return new Vector3(origin.X, origin.Z, -origin.Y);
        }

        /// <summary>
        /// Walks from the bone up through its parents, premultiplying each local rest, so a bone 2
        /// whose parent is root bone 0 yields L0 * L2. The walk stops at a negative or out-of-range
        /// parent or a repeated bone, and a bone whose rest block is short contributes identity.
        /// </summary>
        private static Transform3D GlobalRest(int bone, IReadOnlyList<int> parents, IReadOnlyList<float> rest)
        {
            var result = Transform3D.Identity;
            var seen = new System.Collections.Generic.HashSet<int>();
            for (int node = bone; node >= 0 && node < parents.Count && seen.Add(node); node = parents[node])
            {
                int r = node * 11;
                if (r + 11 <= rest.Count)
                {
                    var q = new Quaternion(rest[r], rest[r + 1], rest[r + 2], rest[r + 3]);
                    // A near-zero quaternion becomes identity rotation; scale is applied before
                    // rotation, and the translation comes from floats 4–6.
                    var l = new Transform3D((q.LengthSquared() > 1e-16f ? new Basis(q.Normalized()) : Basis.Identity)
                          * Basis.FromScale(new Vector3(rest[r + 7], rest[r + 8], rest[r + 9])),
                          new Vector3(rest[r + 4], rest[r + 5], rest[r + 6]));
                    result = l * result;
                }
            }
            return result;
        }

        private static bool TryEyeBone(Dictionary<string, int> boneIndex, string path,
           out int bone, bool? forcedLeftEye = null)
        {
            bone = 0;
            string p = path.Replace('\\', '/').ToLowerInvariant();
            int i = p.LastIndexOf('/');
            if (i >= 0)
            {
                p = p[(i + 1)..];
            }
            if (!p.Contains("eye", StringComparison.Ordinal))
            {
                return false;
            }
            // A forced side wins; otherwise "left", a trailing "_l" or "_l." marks left, and the
            // right markers work the same way, so "eye_r.mdl" is right. When both sides match,
            // left is chosen because EyeBone is called with isLeft.
            bool isLeft = forcedLeftEye ?? (p.Contains("left", StringComparison.Ordinal) || p.EndsWith("_l", StringComparison.Ordinal) || p.Contains("_l.", StringComparison.Ordinal));
            bool isRight = forcedLeftEye != null
                  ? !forcedLeftEye.Value
                  : p.Contains("right", StringComparison.Ordinal) || p.EndsWith("_r", StringComparison.Ordinal) || p.Contains("_r.", StringComparison.Ordinal);
            if (!isLeft && !isRight)
            {
                return false;
            }
            string canonical = Engine_MdlComposite.EyeBone(isLeft);
            // The rig's own name is tried first, flattened; the fixed candidate lists are used
            // only when it is absent or unregistered.
            if (canonical != null && TryFlatBone(boneIndex, Engine_MdlComposite.Flatten(canonical), out bone))
            {
                return true;
            }
            foreach (string candidate in isLeft ? Engine_MdlComposite.LeftEyeBones : Engine_MdlComposite.RightEyeBones)
            {
                if (TryFlatBone(boneIndex, candidate, out bone))
                {
                    return true;
                }
            }
            return false;
        }

        // Flattened-name match against already-registered bones.
        private static bool TryFlatBone(Dictionary<string, int> boneIndex, string flat, out int bone)
        {
            // Linear scan that returns the first match in dictionary enumeration order.
            foreach (var kv in boneIndex)
            {
                if (Engine_MdlComposite.Flatten(kv.Key) == flat)
                {
                    bone = kv.Value;
                    return true;
                }
            }
            bone = 0;
            return false;
        }

        private static void AddEyeBone(string name, string dummy, Dictionary<string, int> boneIndex,
            System.Collections.Generic.List<string> names, System.Collections.Generic.List<int> parents,
            System.Collections.Generic.List<float> rest)
        {
            // Nothing to invent when the skeleton already names the eye.
            string flat = Flatten(name);
            // When several bones flatten to the dummy name, the last one seen becomes the hook.
            int hook = -1;
            foreach (var kv in boneIndex)
            {
                string f = Flatten(kv.Key);
                if (f == flat)
                {
                    return;
                }
                if (f == dummy)
                {
                    hook = kv.Value;
                }
            }
            const int RestFloats = 11;
            // Nothing is added when no dummy exists or its parent or rest entry is out of range.
            if (hook < 0 || hook >= parents.Count || (hook + 1) * RestFloats > rest.Count)
            {
                return;
            }
            // The new bone shares the dummy's parent and rest, with the rest
            // rotation turned a quarter round Back.
            int me = names.Count;
            names.Add(name);
            parents.Add(parents[hook]);
            for (int k = 0; k < RestFloats; k++)
            {
                rest.Add(rest[hook * RestFloats + k]);
            }
            var basis = new Quaternion(rest[hook * RestFloats], rest[hook * RestFloats + 1],
                rest[hook * RestFloats + 2], rest[hook * RestFloats + 3]);
            if (basis.LengthSquared() < 1e-16f)
            {
                basis = Quaternion.Identity;
            }
            // The dummy's rotation, normalized (identity if near zero), is followed by a quarter
            // turn of -π/2 about Back; translation and scale are copied unchanged.
            basis = basis.Normalized() * new Quaternion(Vector3.Back, -Mathf.Pi / 2f);
            int rr = me * RestFloats;
            rest[rr + 0] = basis.X;
            rest[rr + 1] = basis.Y;
            rest[rr + 2] = basis.Z;
            rest[rr + 3] = basis.W;
            // Registering the new bone lets a later TryEyeBone find it.
            boneIndex[name] = me;
        }

        // Flatten: lower-cases and turns spaces, dashes and dots into
        // underscores, trimming them from the ends.
        private static string Flatten(string name)
        {
            // For example, "Left Eye.Bone" becomes "left_eye_bone" and "-Eye-" becomes "eye".
            var chars = new System.Text.StringBuilder(name.Length);
            foreach (char ch in name)
            {
                chars.Append(ch is ' ' or '-' or '.' ? '_' : char.ToLowerInvariant(ch));
            }
            return chars.ToString().Trim('_');
        }

        // Remaps a part's rig into the shared skeleton's index space, appending the
        // bones this part has that others didn't. The first part to name a bone
        // wins its rest pose.
        private static int[] Absorb(Engine_MdlRig rig, Dictionary<string, int> boneIndex,
            System.Collections.Generic.List<string> names, System.Collections.Generic.List<int> parents,
            System.Collections.Generic.List<float> rest)
        {
            // map[i] is the shared index for the rig's bone i, and Build uses it as the remap
            // table.
            var map = new int[rig.BoneCount];
            for (int i = 0; i < rig.BoneCount; i++)
            {
                string name = rig.Names[i];
                // Names match exactly, with the default case-sensitive dictionary comparer, unlike
                // the flattened eye matching.
                if (boneIndex.TryGetValue(name, out int existing))
                {
                    map[i] = existing;
                    // Later rests are only compared (translation), not applied.
                    int sr = i * 11, mr = existing * 11;
                    float disagreement = 0f;
                    for (int k = 4; k < 7; k++)
                    {
                        disagreement = Godot.Mathf.Max(disagreement,
                            Godot.Mathf.Abs(rig.Rest[sr + k] - rest[mr + k]));
                    }

                    if (disagreement > RestDisagreementEpsilon)
                    {
                        SharedBonesDisagreeing++;
                        if (disagreement > WorstRestDisagreement)
                        {
                            WorstRestDisagreement = disagreement;
                            WorstRestBone = name;
                        }
                    }
                    else
                    {
                        SharedBonesAgreeing++;
                    }
                }
                else
                {
                    int p = rig.Parents[i];
                    // A parent is mapped only when it comes earlier in the rig, since only earlier
                    // entries of map are filled; otherwise the new bone becomes a root (-1).
                    int m = p >= 0 && p < i ? map[p] : -1;
                    map[i] = names.Count;
                    boneIndex[name] = names.Count;
                    names.Add(name);
                    parents.Add(m);
                    int r = i * 11;
                    // The 11 rest floats are copied as they are, so the first part to introduce a
                    // bone fixes its rest.
                    for (int k = 0; k < 11; k++)
                    {
                        rest.Add(rig.Rest[r + k]);
                    }
                }
            }
            return map;
        }

        // The bone with the worst rest disagreement recorded by Absorb.
        public static string WorstRestBone = string.Empty;
    }
}
