using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Entities
{
    /// <summary>
    /// Assembles an entity's geometry from the model parts its row points at.
    ///
    /// The parts are appended into one mesh. An eye part is moved to the bind-pose position of the matching
    /// eye bone in the rig with the most bones that carries one. Unskinned surfaces are anchored to that
    /// bone, or to bone 0 when there is none.
    /// </summary>
    public static class Engine_EntityMesh
    {
        /// <summary>Bone names that mark the left eye in a rig.</summary>
        static readonly string[] LeftBoneCandidates =
        {
            "L_Eye",
            "Left_Eye", "LeftEye", "Character.Focal.Eye.Left",
            "Focal_Eye_DummyObject1",
        };
        /// <summary>Bone names that mark the right eye in a rig.</summary>
        static readonly string[] RightBoneCandidates =
        {
            "R_Eye",
            "Right_Eye", "RightEye", "Character.Focal.Eye.Right",
            "Focal_Eye_DummyObject",
        };

        /// <summary>Which eyeball a model path belongs to, judged by its leaf name.</summary>
        public static EyeSide EyeSideOf(string modelPath)
        {
            // A path like "Models\Head\Eye_Left.mdl" reduces to "eye_left". Only the last
            // extension is cut, so "a.b.mdl" becomes "a.b".
            string leaf = modelPath.Replace('\\', '/').ToLowerInvariant();
            int slash = leaf.LastIndexOf('/');
            if (slash >= 0) leaf = leaf.Substring(slash + 1);
            int dot = leaf.LastIndexOf('.');
            if (dot >= 0) leaf = leaf.Substring(0, dot);
            // Any leaf containing "eye" qualifies, so "eyelid_l" reads as Left. "left" is checked
            // first and wins when both sides appear.
            if (!leaf.Contains("eye", StringComparison.Ordinal)) return EyeSide.None;
            if (leaf.Contains("left", StringComparison.Ordinal) || leaf.EndsWith("_l", StringComparison.Ordinal))
                return EyeSide.Left;
            if (leaf.Contains("right", StringComparison.Ordinal) || leaf.EndsWith("_r", StringComparison.Ordinal))
                return EyeSide.Right;
            return EyeSide.None;
        }

        /// <summary>
        /// Where one of an entity's eyeballs sits in the mesh: the eye bone's bind-pose origin, rotated from
        /// the rig's z-up into the mesh's Y-up.
        /// </summary>
        /// <returns>False when no rig in <paramref name="modelPaths"/> carries an eye on that side.</returns>
        public static bool TryEyeOffset(IReadOnlyList<string> modelPaths, EyeSide side,
                                        out Vector3 offset)
        {
            offset = Vector3.Zero;
            // None has no eye bone, so no rig files are read.
            if (side == EyeSide.None) return false;
            // Each call reads and parses every non-eye part again.
            return TryEyeOffset(LoadRigs(modelPaths), side, out offset, out _);
        }

        /// <summary>
        /// Parses one MDL into a drawable mesh, or null when its bytes cannot be read.
        /// </summary>
        public static ArrayMesh ResolveModel(string modelPath)
        {
            byte[] stream = Engine_BnkMeshLoader.ReadBytes(modelPath);
            if (stream == null) return null;
            return Engine_MdlMesh.TryCreateMesh(stream, modelPath, out _, out _);
        }

        /// <summary>
        /// Appends the surfaces of every part in <paramref name="modelPaths"/> to <paramref name="target"/>.
        ///
        /// Eye parts are skipped when <paramref name="includeEyes"/> is false. An eye part is also skipped when
        /// rigs were found but none of them carries the eye bone for its side.
        /// </summary>
        public static void Append(ArrayMesh target, IReadOnlyList<string> modelPaths,
                                  Func<string, ArrayMesh> resolve, bool includeEyes = true)
        {
            List<MdlInfo> rigs = null;                       // loaded on the first eye — most parts are not eyes
            var placements = new Dictionary<EyeSide, (Vector3 Offset, int AnchorBone)>();
            foreach (string path in modelPaths)
            {
                EyeSide side = EyeSideOf(path);
                // Eye parts are filtered before resolve, so they are never loaded.
                if (side != EyeSide.None && !includeEyes)
                    continue;

                ArrayMesh part = resolve(path);
                if (part == null) continue;

                Vector3 eyeOffset = Vector3.Zero;
                // Non-eye parts keep their position and anchor unskinned surfaces to bone 0.
                int anchorBone = 0;
                if (side != EyeSide.None)
                {
                    rigs ??= LoadRigs(modelPaths);
                    // The offset is found once per side and reused by every eye part of that side.
                    if (!placements.TryGetValue(side, out var cached))
                    {
                        // A failure is not cached, so each later eye part of that side repeats the
                        // search and is skipped as well.
                        if (!TryEyeOffset(rigs, side, out eyeOffset, out int bone) && rigs.Count > 0)
                            continue;                 // rigs exist, but none carries this eye
                        // No rigs (a bare asset): the offset is zero, so the part stays where the asset put it.
                        cached = (eyeOffset, bone < 0 ? 0 : bone);
                        placements[side] = cached;
                    }
                    eyeOffset = cached.Offset;
                    anchorBone = cached.AnchorBone;
                }
                AppendSurfaces(target, part, eyeOffset, anchorBone);
            }
        }

        /// <summary>
        /// Adds one part's surfaces to <paramref name="target"/>, shifted by <paramref name="offset"/>, with the
        /// upload charged against the GPU upload budget.
        /// </summary>
        static void AppendSurfaces(ArrayMesh target, ArrayMesh part, Vector3 offset, int anchorBone)
        {
            // A part with no surfaces adds nothing and is not charged against the budget.
            int surfaces = part.GetSurfaceCount();
            if (surfaces == 0) return;

            // Two passes: pull every surface's arrays out first, so the upload budget below can be charged
            // once for the part as a whole.
            var pending = new List<(Mesh.PrimitiveType, Godot.Collections.Array, Godot.Collections.Dictionary,
                                    float[], string, Material)>(surfaces);
            long bytes = 0;
            for (int i = 0; i < surfaces; i++)
            {
                Godot.Collections.Array arrays = Engine_MdlSurfaceArrays.Of(part, i, "AppendSurfaces");

                int vertexCount = 0;
                // Only a PackedVector3Array vertex channel is shifted and counted. Otherwise
                // vertexCount stays 0 and no anchor channels are added.
                if (arrays[(int)Mesh.ArrayType.Vertex].VariantType == Variant.Type.PackedVector3Array)
                {
                    // Move the part's vertices by the eye offset.
                    var positions = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                    vertexCount = positions.Length;
                    // A zero offset skips the copy.
                    if (offset != Vector3.Zero)
                    {
                        var shifted = new Vector3[positions.Length];
                        for (int v = 0; v < positions.Length; v++)
                            shifted[v] = positions[v] + offset;
                        arrays[(int)Mesh.ArrayType.Vertex] = shifted;
                    }
                }
                AnchorUnskinned(arrays, vertexCount, anchorBone);
                // The estimate runs after anchoring, so the added bone and weight channels are
                // counted.
                bytes += Peldelix.Core.Engine_ArrayMeshes.EstimateSurfaceBytes(arrays);

                pending.Add((
                    part.SurfaceGetPrimitiveType(i), arrays,
                    Engine_MdlMesh.SurfaceLods(part, i),
                    // Each surface's level table.
                    Engine_MdlSurfaceArrays.LevelTable(part, i),
                    part.SurfaceGetName(i),
                    part.SurfaceGetMaterial(i)));
            }

            // Every part is charged at least 4 KiB.
            Peldelix.Core.Engine_ServerSyncs.RunGpuUpload(Math.Max(4096L, bytes), () =>
            {
                foreach (var (type, arrays, lods, levelTable, name, material) in pending)
                {
                    // AddDirect returns the new surface's index in target, which carries over the
                    // part's name and material.
                    int added = Engine_MdlSurfaceArrays.AddDirect(target, type, arrays, lods, levelTable);
                    target.SurfaceSetName(added, name);
                    target.SurfaceSetMaterial(added, material);
                }
                return;
            });
        }

        /// <summary>
        /// Gives every vertex of a surface without both bone and weight channels four influences: the anchor
        /// bone at full weight in slot 0, the other three empty.
        /// </summary>
        static void AnchorUnskinned(Godot.Collections.Array arrays, int vertexCount, int anchorBone)
        {
            if (vertexCount == 0) return;
            bool hasBones = arrays[(int)Mesh.ArrayType.Bones].VariantType != Variant.Type.Nil;
            bool hasWeights = arrays[(int)Mesh.ArrayType.Weights].VariantType != Variant.Type.Nil;
            // If only one of the two channels is present, both are replaced.
            if (hasBones && hasWeights) return;      // a skinned surface already carries its own channel

            // There are four slots per vertex. For anchor 5 and two vertices, bones is
            // [5,0,0,0,5,0,0,0] and weights is [1,0,0,0,1,0,0,0].
            var bones = new int[vertexCount * 4];
            var weights = new float[vertexCount * 4];
            // Slot 0 carries the anchor bone at full weight.
            for (int v = 0; v < vertexCount; v++)
            {
                bones[v * 4] = anchorBone;
                weights[v * 4] = 1f;
            }
            arrays[(int)Mesh.ArrayType.Bones] = bones;
            arrays[(int)Mesh.ArrayType.Weights] = weights;
        }

        /// <summary>
        /// Loads the skeletons of the parts that carry bone <em>transforms</em> and at least one bone, ordered
        /// by bone count, most first. Eye parts are not rigs and are left out.
        /// </summary>
        static List<MdlInfo> LoadRigs(IReadOnlyList<string> modelPaths)
        {
            var rigs = new List<MdlInfo>();
            foreach (string path in modelPaths)
            {
                // Eye parts are left out so that an eyeball's own skeleton never decides where
                // eyes go.
                if (EyeSideOf(path) != EyeSide.None) continue;
                byte[] file = Engine_BnkMeshLoader.ReadBytes(path);
                if (file == null) continue;
                if (!Engine_MdlData.TryParseInfo(file, path, out MdlInfo info, out _)) continue;
                if (info.HasBoneTransforms && info.Bones.Count > 0) rigs.Add(info);
            }
            // List.Sort is not stable, so rigs with equal bone counts can come in any order.
            rigs.Sort((a, b) => b.Bones.Count.CompareTo(a.Bones.Count));
            return rigs;
        }

        /// <summary>
        /// Where one of the given rigs' eyeballs sits, if any of them carries one, and the index of the bone
        /// it hangs on (<c>-1</c> when none is found).
        /// </summary>
        /// <returns>False when no rig carries that eyeball.</returns>
        static bool TryEyeOffset(List<MdlInfo> rigs, EyeSide side, out Vector3 offset, out int boneIndex)
        {
            offset = Vector3.Zero;
            boneIndex = -1;
            string[] candidates = side == EyeSide.Left ? LeftBoneCandidates : RightBoneCandidates;
            // The first rig in bone-count order that has a matching bone wins; the returned index
            // belongs to that rig.
            foreach (MdlInfo rig in rigs)
            {
                int bone = FindBone(rig, candidates);
                if (bone < 0) continue;
                offset = ToMeshSpace(BindOrigin(rig, bone));
                boneIndex = bone;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rotates a z-up bind-pose position into the meshes' Y-up space.
        /// </summary>
        static Vector3 ToMeshSpace(Vector3 origin) => new Vector3(origin.X, origin.Z, -origin.Y);

        /// <summary>Index of the first bone matching any candidate name, or -1.</summary>
        static int FindBone(MdlInfo rig, IReadOnlyList<string> candidates)
        {
            // Names are compared normalised, with and without a "shadow_" prefix.
            var lookup = new Dictionary<string, int>(rig.Bones.Count * 3);
            // Each bone is registered as normalised, bare and "shadow_"+bare. "Shadow Left-Eye"
            // gives "shadow_left_eye", "left_eye" and "shadow_left_eye".
            for (int i = 0; i < rig.Bones.Count; i++)
            {
                string normalised = Normalise(rig.Bones[i].Name);
                string bare = WithoutShadowPrefix(normalised);
                Alias(lookup, normalised, i);
                Alias(lookup, bare, i);
                Alias(lookup, "shadow_" + bare, i);
            }
            // Candidates are tried in list order, so an earlier candidate name wins over a lower
            // bone index.
            foreach (string wanted in candidates)
            {
                string key = Normalise(wanted);
                if (lookup.TryGetValue(key, out int bone)) return bone;
                string bare = WithoutShadowPrefix(key);
                if (lookup.TryGetValue(bare, out bone) || lookup.TryGetValue("shadow_" + bare, out bone))
                    return bone;
            }
            return -1;
        }

        /// <summary>Adds a bone's spelling under a name, never overwriting an earlier bone's.</summary>
        static void Alias(Dictionary<string, int> lookup, string alias, int bone)
        {
            // Names that normalise to nothing, such as "__", are not registered.
            if (alias.Length == 0) return;
            lookup.TryAdd(alias, bone);
        }

        static string Normalise(string name)
        {
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char ch in name)
                sb.Append(ch is ' ' or '-' or '.' ? '_' : char.ToLowerInvariant(ch));
            return sb.ToString().Trim('_');
        }

        /// <summary>
        /// Length &gt; 7 keeps a bare "shadow_" from being cut to an empty string.
        /// </summary>
        static string WithoutShadowPrefix(string name) =>
            name.Length > 7 && name.StartsWith("shadow_", StringComparison.Ordinal)
                ? name.Substring(7)
                : name;

        #region Bone pose
        /// <summary>Where a bone sits in the rig's bind pose: its own offset, carried out through each parent.</summary>
        static Vector3 BindOrigin(MdlInfo rig, int bone)
        {
            var chain = new List<int>();
            var seen = new HashSet<int>();
            // The walk runs from the bone to the root. It stops at a negative or out-of-range
            // parent, or at a repeated index, so a parent cycle cannot loop forever.
            for (int i = bone; i >= 0 && i < rig.Bones.Count && seen.Add(i); i = rig.Bones[i].ParentId)
                chain.Add(i);

            Vector3 origin = Vector3.Zero;
            // Starting from zero, the bone's own scale and rotation have no effect and only its
            // translation counts; each parent then scales, rotates and translates. A bone at
            // (0,1,0) under a parent at (0,0,2) with identity rotation and unit scale lands at
            // (0,1,2).
            for (int c = 0; c < chain.Count; c++)
            {
                int i = chain[c];
                // A bone with no transform entry contributes nothing.
                if (i >= rig.BoneTransforms.Count) continue;
                // Components, reals: +0 quaternion x y z w, +16 translation, +28 scale x y z.
                float[] f = rig.BoneTransforms[i];
                // Byte offsets 16 and 28 are float indexes 4 and 7, so ten floats are needed to
                // reach scale z at index 9.
                if (f.Length < 10) continue;
                origin = new Vector3(origin.X * f[7], origin.Y * f[8], origin.Z * f[9]);
                var q = new Quaternion(f[0], f[1], f[2], f[3]);
                // A near-zero quaternion is skipped rather than normalised.
                if (q.LengthSquared() > 1e-8f) origin = q.Normalized() * origin;
                origin += new Vector3(f[4], f[5], f[6]);
            }
            return origin;
        }
        #endregion
    }
}
