/*
 * Reads a MeshFile or DefMeshF model at version 46 or 47 from a byte array into an MdlInfo. The
 * fixed header is checked first and gives up to three level sizes; each level's payload is then
 * read in sequence: skeleton, counts, tags, hide regions, materials, then rigid, skinned, tree and
 * instanced parts, then optional lightmap UVs. Vertex streams are interleaved, and index and cloth
 * bytes are copied, into one BodyWriter; buffers keep offsets into that output body. Level 0 fills
 * the MdlInfo directly, while later levels become MdlLod entries whose shared parts are linked to
 * level 0's rigid buffers.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;

namespace Peldelix.Models
{
    /// <summary>
    /// Reader for the MeshFile/DefMeshF engine format, versions 46 and 47.
    /// </summary>
    public static class Engine_MdlEngine47
    {
        /// <summary>
        /// Offset of the first level payload. TryReadFileHeader requires 16 + headerSize to equal
        /// this value (115), so the stated header size must be 99.
        /// </summary>
        public const int BodyStart = 0x73;
        /// <summary>
        /// Header byte whose nonzero value means only level 0 carries its own rigid and skinned
        /// vertex streams; later levels' parts are then read without them and are marked as
        /// sharing.
        /// </summary>
        public const int SharedVertexStreamFlag = 0x6E;
        /// <summary>
        /// The byte at 0x58 directly follows the level-reference float, which ends at offset 88.
        /// </summary>
        public const int GlobalLightingModeOffset = 0x58;
        /// <summary>
        /// Cap on index and vertex counts. At 4,000,000 the largest byte length derived from a
        /// count, vc * 20, is 80,000,000, which still fits in an int.
        /// </summary>
        private const uint MaxCount = 4000000u;

        /// <summary>
        /// Per-buffer stream layout, kept beside a parsed buffer without
        /// storing references on MdlMeshBuffer.
        /// </summary>
        public sealed class PlanarStreams
        {
            /// <summary>
            /// Matches the 8-byte second vertex stream that NormalOffset points at.
            /// </summary>
            public const int NormalStride = 8;
            public const int TangentInBlock = 4;

            /// <summary>
            /// Index of the level payload the buffer came from, 0 to 2.
            /// </summary>
            public int Lod { get; init; }
            public int VertexCount { get; init; }
            public bool SharesLod0Stream { get; init; }
            /// <summary>
            /// Offsets are positions in the source data array, not in the output body. They stay -1
            /// for parts that share level 0 vertices, because no stream was read for them.
            /// </summary>
            public int PositionOffset { get; init; } = -1;
            public int PositionStride { get; init; }
            public int NormalOffset { get; init; } = -1;
        }

        /// <summary>
        /// Weak-keyed side table, so an entry lives only as long as its buffer is reachable and
        /// MdlMeshBuffer needs no extra field.
        /// </summary>
        private static readonly ConditionalWeakTable<MdlMeshBuffer, PlanarStreams> Planar = new();

        /// <summary>
        /// Returns false for any buffer that ReadPayload did not register.
        /// </summary>
        public static bool TryGetPlanarStreams(MdlMeshBuffer buffer, out PlanarStreams? streams)
            => Planar.TryGetValue(buffer, out streams);

        /// <summary>
        /// Needs at least 12 bytes: 8 ASCII magic bytes followed by a big-endian 32-bit version.
        /// </summary>
        public static bool IsMeshFile47(byte[] data)
        {
            if (data.Length < 12) return false;
            string m = Encoding.ASCII.GetString(data, 0, 8);
            if (m != "MeshFile" && m != "DefMeshF") return false;
            uint version = MdlReader.ReadU32BE(data, 8);
            return version == 46u || version == 47u;
        }

        /// <summary>
        /// Fills the header fields of info and sums the sizes of the kept levels into
        /// bodyBytesStated. For example, a stated count of 5 with sizes 100, 200 and 300 gives
        /// LodCount 3 and a sum of 600; a count of 2 gives 300.
        /// </summary>
        public static bool TryReadFileHeader(byte[] data, MdlInfo info, out long bodyBytesStated)
        {
            bodyBytesStated = 0;
            // Every fixed read below ends by offset 88, well inside the 115 bytes required here.
            if (data.Length < BodyStart || !IsMeshFile47(data)) return false;

            var r = new MdlReader(data);
            info.Magic = Encoding.ASCII.GetString(data, 0, 8);
            // The version is read big-endian through the static helper, independent of the
            // reader's own calls.
            info.Version = MdlReader.ReadU32BE(data, 8);

            r.Position = 12;
            if (!r.U32(out uint headerSize) || 16u + headerSize != BodyStart) return false;
            info.HeaderSize = headerSize;

            // Bytes 16 to 27 are not read.
            r.Position = 28;
            info.FileBoundingSphere = new float[4];
            for (int i = 0; i < 4; i++)
                if (!r.F32(out info.FileBoundingSphere[i])) return false;

            info.FileBoundingBox = new float[6];
            for (int i = 0; i < 6; i++)
                if (!r.F32(out info.FileBoundingBox[i])) return false;

            // The level count is clamped to three.
            if (!r.U32(out uint lodCount)) return false;
            info.LodCount = Math.Min(lodCount, 3u);
            info.LodSizes = new uint[3];
            for (int i = 0; i < 3; i++)
            {
                // All three size words are always read, even when fewer levels are counted, so the
                // reference float is found at the same offset either way.
                if (!r.U32(out info.LodSizes[i])) return false;
                if (i < info.LodCount) bodyBytesStated += info.LodSizes[i];
            }

            if (!r.F32(out float reference)) return false;
            // A non-finite or non-positive reference is stored as 0.
            info.LodReference = float.IsFinite(reference) && reference > 0 ? reference : 0;

            info.GlobalLightingMode = data[GlobalLightingModeOffset];
            return true;
        }

        /// <summary>
        /// Succeeds only if the header is valid, every counted level parses to exactly its stated
        /// size, and level 0 has at least one part. On success, info.Body holds the repacked output
        /// that all buffer and cloth offsets refer to.
        /// </summary>
        public static bool TryParse(byte[] data, MdlInfo info)
        {
            if (!TryReadFileHeader(data, info, out long bodyBytesStated)) return false;

            long bodyLength = BodyStart + bodyBytesStated;
            // The body is measured from BodyStart. With 600 stated bytes the data must be at least
            // 715 bytes long.
            if (bodyLength > data.Length) return false;

            bool lodsShareVertices = data[SharedVertexStreamFlag] != 0;

            // The writer starts at the input length, grows on demand, and is disposed on every
            // return path, which hands its rented array back to the pool.
            using var writer = new BodyWriter(data.Length);
            Payload? firstPayload = null;
            var laterPayloads = new List<Payload>();

            int position = BodyStart;
            for (int i = 0; i < info.LodCount; i++)
            {
                uint size = info.LodSizes[i];
                // A zero-sized level is skipped. If that level is level 0, firstPayload stays null
                // and the parse fails below.
                if (size == 0)
                    continue;

                // Computed as long, because int plus uint widens, so a huge size cannot wrap
                // before the bounds check.
                long end = position + size;
                if (end > data.Length) return false;

                var r = new MdlReader(data) { Position = position };
                var payload = new Payload { Index = i };
                // Only LOD 0 reads into the caller's info; later levels get their own.
                MdlInfo target = i == 0 ? info : new MdlInfo { Version = info.Version };
                // Level 0 always reads its own vertex streams; later levels read them only when
                // the shared-vertex flag is clear.
                if (!ReadPayload(r, data, info.Version, !lodsShareVertices || i == 0, payload, writer, target))
                    return false;
                // A payload that stops before or runs past its stated size rejects the whole file.
                if (r.Position != end) return false;
                position = (int)end;

                if (i == 0) firstPayload = payload;
                else laterPayloads.Add(payload);
            }
            if (firstPayload is null || firstPayload.Parts.Count == 0) return false;

            info.IsEngineFormat = true;
            info.MeshCount = firstPayload.MaterialCount;
            info.RigidCount = firstPayload.RigidCount;
            info.SkinnedCount = firstPayload.SkinnedCount;
            info.SectionFlag = firstPayload.LightmapFlag;
            info.Tags.AddRange(firstPayload.Tags);
            info.HasTreeTag = firstPayload.Tags.Contains("IsTree") || firstPayload.Tags.Contains("NewTree");
            info.Bones.AddRange(firstPayload.Bones);
            // Transforms are attached only when there is exactly one per bone and at least one
            // bone.
            if (firstPayload.Transforms.Count == firstPayload.Bones.Count && firstPayload.Bones.Count > 0)
            {
                info.HasBoneTransforms = true;
                info.BoneTransforms.AddRange(firstPayload.Transforms);
            }
            info.HideRegions.AddRange(firstPayload.HideRegions);
            info.Meshes.AddRange(firstPayload.Meshes);
            info.LightmapUvs = firstPayload.LightmapUvs;

            // Maps each level 0 rigid part, in read order, to its first vertex. Rigid parts are
            // read first, so the starts are prefix sums of rigid vertex counts: rigid counts of
            // 100 and 50 give starts 0 and 100.
            var header = new List<(MdlMeshBuffer Buffer, int VertexStart)>();
            int headerVertexStart = 0;
            foreach (var p in firstPayload.Parts)
            {
                if (p.Kind == PartKind.Rigid) header.Add((p.Buffer, headerVertexStart));
                headerVertexStart += (int)p.Buffer.VertexCount;
                info.MeshBuffers.Add(p.Buffer);
            }

            foreach (var payload in laterPayloads)
            {
                var lod = new MdlLod { Index = payload.Index };
                lod.Bones.AddRange(payload.Bones);
                lod.Meshes.AddRange(payload.Meshes);
                lod.HideRegions.AddRange(payload.HideRegions);

                foreach (var p in payload.Parts)
                {
                    var buffer = p.Buffer;
                    // A sharing part is kept only if it is rigid, its level 0 index is in range,
                    // and the vertex counts match. Otherwise it is dropped from the level.
                    if (p.SharesVertices)
                    {
                        if (p.Kind != PartKind.Rigid || p.Lod0PartIndex >= header.Count
                            || header[(int)p.Lod0PartIndex].Buffer.VertexCount != buffer.VertexCount)
                            continue;
                        var (lod0, lod0VertexStart) = header[(int)p.Lod0PartIndex];
                        buffer.SharesLod0Vertices = true;
                        buffer.SharedVertexBase = lod0VertexStart;
                        // The buffer reuses level 0's repacked vertices in the body instead of
                        // holding a copy of its own.
                        buffer.VertexOffset = lod0.VertexOffset;
                    }
                    lod.MeshBuffers.Add(buffer);
                }

                // A level whose parts were all dropped is not added.
                if (lod.MeshBuffers.Count > 0) info.Lods.Add(lod);
            }

            // Copies only the written prefix of the pooled buffer, so the result does not depend
            // on the rented array's size.
            info.Body = writer.ToArray();
            return true;
        }

        /// <summary>
        /// Reads one level in its fixed section order. The vertexStream flag decides whether rigid
        /// and skinned parts carry vertex bytes, and clothTarget receives any cloth blocks.
        /// </summary>
        private static bool ReadPayload(MdlReader r, byte[] data, uint version, bool vertexStream,
            Payload payload, BodyWriter body, MdlInfo clothTarget)
        {
            // Twelve bytes before the skeleton and forty after it are skipped.
            if (!r.Skip(12)) return false;
            if (!ReadSkeleton(r, payload)) return false;
            if (!r.Skip(40)) return false;

            if (!r.U32(out uint meshCount) || !r.U32(out uint rigidCount) || !r.U32(out uint skinnedCount)
                || !r.U32(out uint instancedCount) || !r.U32(out uint treeCount))
                return false;
            // Each count is limited to 100,000 before any loop runs.
            if (meshCount > 100000 || rigidCount > 100000 || skinnedCount > 100000
                || treeCount > 100000 || instancedCount > 100000)
                return false;
            payload.MaterialCount = meshCount;
            payload.RigidCount = rigidCount;
            payload.SkinnedCount = skinnedCount;

            if (!r.U8(out byte lightmapFlag)) return false;
            payload.LightmapFlag = lightmapFlag;

            if (!r.U32(out uint tagCount) || tagCount > 100000) return false;
            for (uint i = 0; i < tagCount; i++)
            {
                // Each tag is a zero-terminated string followed by one byte that is skipped.
                if (!r.Strz(out string tag, 8192) || !r.Skip(1)) return false;
                payload.Tags.Add(tag);
            }

            if (!r.U32(out uint hideCount) || hideCount > 1000000) return false;
            for (uint i = 0; i < hideCount; i++)
            {
                if (!r.Strz(out string name, 8192)) return false;
                payload.HideRegions.Add(name);
            }

            for (uint i = 0; i < meshCount; i++)
            {
                // Whether this level has any instanced parts changes which shader types
                // ReadMaterial accepts.
                if (!ReadMaterial(r, instancedCount != 0, out MdlMesh mesh)) return false;
                payload.Meshes.Add(mesh);
            }

            // Sums only rigid and tree vertex counts; skinned and instanced vertices are not
            // counted. This sum sizes the lightmap UV block.
            uint lod0Vertices = 0;
            for (uint i = 0; i < rigidCount; i++)
            {
                // The part's position in Parts becomes the record index passed to ReadCloth.
                int index = payload.Parts.Count;
                if (!ReadRigid(r, data, vertexStream, body, clothTarget, index, out Part part)) return false;
                lod0Vertices += part.Buffer.VertexCount;
                payload.Parts.Add(part);
            }
            for (uint i = 0; i < skinnedCount; i++)
            {
                int index = payload.Parts.Count;
                if (!ReadSkinned(r, data, vertexStream, body, clothTarget, index, out Part part)) return false;
                payload.Parts.Add(part);
            }
            for (uint i = 0; i < treeCount; i++)
            {
                if (!ReadTree(r, data, version, body, out Part part)) return false;
                lod0Vertices += part.Buffer.VertexCount;
                payload.Parts.Add(part);
            }
            for (uint i = 0; i < instancedCount; i++)
            {
                if (!ReadInstanced(r, data, body, out Part part)) return false;
                payload.Parts.Add(part);
            }
            // Registers stream positions for every part of this level, replacing any earlier entry
            // for the same buffer.
            foreach (var part in payload.Parts)
                Planar.AddOrUpdate(part.Buffer, new PlanarStreams
                {
                    Lod = payload.Index,
                    VertexCount = (int)part.Buffer.VertexCount,
                    SharesLod0Stream = part.SharesVertices,
                    PositionOffset = part.PositionAt,
                    PositionStride = part.PositionStride,
                    NormalOffset = part.NormalAt
                });

            // The UV block holds 4 bytes per counted vertex, as two half-floats. With 150 vertices
            // that is 600 bytes and 300 floats. Only level 0 keeps them; later levels skip the
            // same length.
            if (lightmapFlag != 0 && lod0Vertices > 0)
            {
                if (payload.Index == 0)
                {
                    var uvs = new float[lod0Vertices * 2];
                    for (uint i = 0; i < lod0Vertices; i++)
                    {
                        if (!r.U16(out ushort u) || !r.U16(out ushort v)) return false;
                        uvs[i * 2] = (float)BitConverter.UInt16BitsToHalf(u);
                        uvs[i * 2 + 1] = (float)BitConverter.UInt16BitsToHalf(v);
                    }
                    payload.LightmapUvs = uvs;
                }
                else if (!r.Skip((int)lod0Vertices * 4))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool ReadSkeleton(MdlReader r, Payload payload)
        {
            // A one-byte group count, followed by 8 skipped bytes per group.
            if (!r.U8(out byte boneGroupCount) || !r.Skip(boneGroupCount * 8)) return false;

            if (!r.U32(out uint boneCount) || boneCount > 100000) return false;
            for (uint i = 0; i < boneCount; i++)
            {
                if (!r.U32(out uint id) || !r.U32(out uint parent)) return false;
                payload.Bones.Add(new MdlBone
                {
                    Name = Engine_GmdSkeleton.HashedNodeName(id),
                    ParentId = parent == uint.MaxValue ? -1 : (int)parent
                });
            }

            if (!r.U32(out uint boneTransformCount) || boneTransformCount > 100000) return false;
            for (uint i = 0; i < boneTransformCount; i++)
            {
                // Each transform record is eleven floats.
                var transform = new float[11];
                for (int j = 0; j < 11; j++)
                    if (!r.F32(out transform[j])) return false;
                payload.Transforms.Add(transform);
            }
            return true;
        }

        // ---- materials -------------------------------------------------------

        private static bool ReadMaterial(MdlReader r, bool hasInstanced, out MdlMesh mesh)
        {
            mesh = new MdlMesh();
            if (!r.U32(out uint shaderType)) return false;
            // Shader types 0, 1, 3 and 4 are accepted. Any other type fails unless the level has
            // instanced parts, in which case it is read with fresnel and canopy handling off.
            bool known = shaderType <= 1 || shaderType == 3 || shaderType == 4;
            if (!hasInstanced && !known) return false;

            bool fresnel = !hasInstanced && (shaderType == 0 || shaderType == 4);
            bool canopy = !hasInstanced && shaderType == 1;

            if (!r.Strz(out string name, 8192)) return false;

            var material = new MdlMaterial { ShaderType = shaderType };
            if (!ReadPropertyBlock(r, material, fresnel)) return false;
            material.FresnelClass = fresnel;

            // Canopy materials carry one flag byte after their property block.
            if (canopy)
            {
                if (!r.U8(out byte flag)) return false;
                material.CanopyFlag = flag != 0;
            }

            mesh.Name = name;
            mesh.Materials.Add(material);
            return true;
        }

        private enum FieldKind { Float, Colour, TextureSet }

        /// <summary>
        /// Known property names, keyed by their Crc32Lh hash. The fresnel
        /// fields are only read for fresnel-class shaders.
        /// </summary>
        private static readonly Dictionary<uint, (string Name, FieldKind Kind, bool Fresnel)> Fields = BuildFields();

        /// <summary>
        /// Keys each entry by the Crc32Lh hash of its name, because property records in the file
        /// identify fields only by hash.
        /// </summary>
        private static Dictionary<uint, (string Name, FieldKind Kind, bool Fresnel)> BuildFields()
        {
            var table = new (string Name, FieldKind Kind, bool Fresnel)[]
            {
                ("DiffuseColour", FieldKind.Colour, false),
                ("SpecularColour", FieldKind.Colour, false),
                ("EnvironmentMapColour", FieldKind.Colour, false),
                ("SpecularColourFactor", FieldKind.Float, false),
                ("SpecularPower", FieldKind.Float, false),
                ("SelfIlluminationFactor", FieldKind.Float, false),
                ("StandardMeshTextureSet", FieldKind.TextureSet, false),
                ("FresnelLightMinValue", FieldKind.Float, true),
                ("FresnelLightMaxValue", FieldKind.Float, true),
                ("FresnelLightStrength", FieldKind.Float, true),
                ("FresnelLightShininess", FieldKind.Float, true),
                ("FresnelMaterialColour", FieldKind.Colour, true),
            };
            var d = new Dictionary<uint, (string Name, FieldKind Kind, bool Fresnel)>();
            foreach (var f in table) d[Crc32Lh(f.Name)] = f;
            return d;
        }

        // fresnelClass must arrive before the records: it selects which are read.
        private static bool ReadPropertyBlock(MdlReader r, MdlMaterial material, bool fresnelClass)
        {
            // Stays null when no float or colour record is kept, and the material's stated
            // properties are then left untouched.
            Dictionary<string, float[]>? stated = null;

            // The first word is unused.
            if (!r.U32(out _) || !r.U32(out uint count) || count > 4096) return false;
            for (uint i = 0; i < count; i++)
            {
                if (!r.U32(out uint nameHash) || !r.U32(out uint size)) return false;
                // Rejects sizes above int.MaxValue before any cast to int.
                if (size > int.MaxValue) return false;

                // Unknown names, and fresnel fields outside the fresnel class, are skipped.
                if (!Fields.TryGetValue(nameHash, out var field) || (field.Fresnel && !fresnelClass))
                {
                    if (!r.Skip((int)size)) return false;
                    continue;
                }

                if (field.Kind == FieldKind.TextureSet)
                {
                    // The texture set is read by its own layout, and the record's stated size is
                    // not used to advance past it.
                    if (!ReadTextureSet(r, material))
                        return false;
                    continue;
                }

                // The record is read as floats, whatever its size.
                if (!r.Need((int)size)) return false;
                var values = new float[size / 4];
                int offset = r.Position;
                for (int j = 0; j < values.Length; j++)
                    if (!r.F32(out values[j])) return false;
                r.Position = offset;
                if (!r.Skip((int)size)) return false;

                stated ??= new Dictionary<string, float[]>(StringComparer.Ordinal);
                // If a name appears twice, the later record wins.
                stated[field.Name] = values;
            }
            if (stated is null) return true;

            material.StatedProperties = stated;
            // Specular power and self-illumination are applied only when the record holds exactly
            // one float.
            if (stated.TryGetValue("SpecularPower", out float[]? power) && power.Length == 1)
            {
                material.SpecularPowerMin = power[0];
                material.SpecularPowerMax = power[0];
            }
            if (stated.TryGetValue("SelfIlluminationFactor", out float[]? glow) && glow.Length == 1)
                material.SelfIlluminationScale = glow[0];
            return true;
        }

        private static bool ReadTextureSet(MdlReader r, MdlMaterial material)
        {
            // {diffuse, specular, normal, environment, self-illumination, unused},
            // followed by two material floats.
            string[] slots = new string[6];
            // Six zero-terminated path strings come first, then two floats.
            for (int slot = 0; slot < slots.Length; slot++)
                if (!r.Strz(out slots[slot], 8192)) return false;
            var floats = new float[2];
            if (!r.F32(out floats[0]) || !r.F32(out floats[1])) return false;
            material.Diffuse = slots[0];
            material.Specular = slots[1];
            material.Normal = slots[2];
            material.EnvironmentMap = slots[3];
            material.SelfIllumination = slots[4];
            material.MaterialFloats = floats;
            return true;
        }
        private static bool ReadBatches(MdlReader r, MdlMeshBuffer buffer)
        {
            // Each batch record is 37 bytes: region index, primitive type byte, face count, start
            // index, and a six-float box. MaterialIndex is always 0.
            if (!r.U32(out uint batchCount) || batchCount > 100000) return false;
            for (uint i = 0; i < batchCount; i++)
            {
                if (!r.U32(out uint regionIndex) || !r.U8(out byte primitiveType)
                    || !r.U32(out uint faceCount) || !r.U32(out uint startIndex))
                    return false;
                var box = new float[6];
                for (int j = 0; j < 6; j++)
                    if (!r.F32(out box[j])) return false;

                buffer.SubMeshes.Add(new MdlSubMesh
                {
                    RegionIndex = regionIndex,
                    MaterialIndex = 0,
                    PrimitiveType = primitiveType,
                    FaceCount = faceCount,
                    StartIndex = startIndex,
                    BoundingBox = box
                });
            }
            return true;
        }

        /// <summary>
        /// A rigid record holds a name, a skipped byte, five words (the third discarded), and 40
        /// skipped bytes, followed by batches, optional vertex streams, indices and an optional
        /// cloth block.
        /// </summary>
        private static bool ReadRigid(MdlReader r, byte[] data, bool vertexStream, BodyWriter body, MdlInfo clothTarget, int recIndex,
            out Part part)
        {
            part = new Part { Kind = PartKind.Rigid };
            if (!r.Strz(out string name, 8192) || !r.Skip(1)) return false;
            if (!r.U32(out uint lod0Index) || !r.U32(out uint meshIndex) || !r.U32(out _) || !r.U32(out uint ic) || !r.U32(out uint vc)) return false;
            if (ic > MaxCount || vc > MaxCount) return false;
            if (!r.Skip(40)) return false;

            var buffer = part.Buffer;
            buffer.IsEngineRigid = true;
            buffer.MeshIndex = meshIndex;
            buffer.VertexCount = vc;
            buffer.FaceCount = ic;
            part.Lod0PartIndex = lod0Index;
            if (!ReadBatches(r, buffer)) return false;

            // Without a vertex stream no vertex bytes follow, and the part is later linked to
            // level 0 by Lod0PartIndex.
            if (vertexStream)
            {
                // A 12-byte and an 8-byte stream per vertex.
                int s0 = r.Position;
                // The 12-byte stream for all vertices comes first, then the 8-byte stream.
                if (!r.Skip((int)vc * 12)) return false;
                int s3 = r.Position;
                if (!r.Skip((int)vc * 8)) return false;
                buffer.VertexOffset = RepackRigid(data, s0, s3, (int)vc, body);
                // Records the source-data positions of both streams for PlanarStreams.
                part.Streams(s0, 12, s3);
            }
            else part.SharesVertices = true;

            if (!ReadIndices(r, data, ic, body, buffer)) return false;
            return ReadCloth(r, data, body, clothTarget, recIndex);
        }

        private static bool ReadSkinned(MdlReader r, byte[] data, bool vertexStream, BodyWriter body,
            MdlInfo clothTarget, int recIndex, out Part part)
        {
            part = new Part { Kind = PartKind.Skinned };
            // A nonzero reduced byte selects 4 bytes of explicit weights per vertex instead of 8.
            if (!r.U8(out byte reduced)) return false;
            if (!r.U32(out uint lod0Index) || !r.U32(out uint meshIndex) || !r.U32(out _) || !r.U32(out uint ic) || !r.U32(out uint vc)) return false;
            if (ic > MaxCount || vc > MaxCount) return false;

            var buffer = part.Buffer;
            buffer.IsEngineSkinned = true;
            buffer.MeshIndex = meshIndex;
            buffer.VertexCount = vc;
            buffer.FaceCount = ic;
            part.Lod0PartIndex = lod0Index;
            if (!ReadBatches(r, buffer)) return false;

            if (vertexStream)
            {
                // A 20-byte and an 8-byte stream per vertex, repacked into 28.
                int s0 = r.Position;
                if (!r.Skip((int)vc * 20)) return false;
                int s3 = r.Position;
                if (!r.Skip((int)vc * 8)) return false;
                buffer.VertexOffset = RepackSkinned(data, s0, s3, (int)vc, body);
                part.Streams(s0, 20, s3);
            }
            else part.SharesVertices = true;

            // Optional explicit weights: four or eight bytes per vertex, skipped.
            if (!r.U8(out byte explicitWeight)) return false;
            // The weight bytes lie between the vertex streams and the indices, so they must be
            // skipped before ReadIndices.
            if (explicitWeight != 0 && !r.Skip((int)vc * (reduced != 0 ? 4 : 8))) return false;

            if (!ReadIndices(r, data, ic, body, buffer)) return false;
            return ReadCloth(r, data, body, clothTarget, recIndex);
        }

        private static bool ReadTree(MdlReader r, byte[] data, uint version, BodyWriter body, out Part part)
        {
            part = new Part { Kind = PartKind.Tree };
            // Tree parts exist only in version 47; any tree in a version 46 file fails the parse.
            if (version < 47) return false;
            if (!r.Skip(2)) return false;
            // Tree records have no batch list and no cloth block, and always carry their own
            // streams regardless of the sharing flag.
            if (!r.U32(out uint meshIndex) || !r.U32(out _) || !r.U32(out uint ic) || !r.U32(out uint vc)) return false;
            if (ic > MaxCount || vc > 65535) return false;

            var buffer = part.Buffer;
            buffer.IsEngineTree = true;
            buffer.MeshIndex = meshIndex;
            buffer.VertexCount = vc;
            buffer.FaceCount = ic;

            // Three streams per vertex: 12, 16 (wind) and 8 bytes.
            int e0 = r.Position;
            if (!r.Skip((int)vc * 12)) return false;
            int wind = r.Position;
            if (!r.Skip((int)vc * 16)) return false;
            int e2 = r.Position;
            if (!r.Skip((int)vc * 8)) return false;

            buffer.VertexOffset = RepackTree(data, e0, wind, e2, (int)vc, body);
            // Records the 12-byte and 8-byte streams; the wind stream is not registered.
            part.Streams(e0, 12, e2);
            return ReadIndices(r, data, ic, body, buffer);
        }

        /// <summary>
        /// An instanced rigid part: a single draw whose primitive type decides
        /// its face count -- zero is a triangle list, anything else a strip.
        /// </summary>
        private static bool ReadInstanced(MdlReader r, byte[] data, BodyWriter body, out Part part)
        {
            part = new Part { Kind = PartKind.Instanced };
            // One skipped byte, then the primitive type.
            if (!r.Skip(1) || !r.U8(out byte primitiveType)) return false;
            if (!r.U32(out uint meshIndex) || !r.U32(out _) || !r.U32(out uint ic) || !r.U32(out uint vc)) return false;
            if (ic > MaxCount || vc > 65535) return false;

            var buffer = part.Buffer;
            buffer.IsEngineRigid = true;
            buffer.IsEngineInstanced = true;
            buffer.MeshIndex = meshIndex;
            buffer.VertexCount = vc;
            buffer.FaceCount = ic;
            // No batch list: one sub-mesh covers all indices, with no region.
            buffer.SubMeshes.Add(new MdlSubMesh
            {
                RegionIndex = uint.MaxValue,
                MaterialIndex = 0,
                PrimitiveType = primitiveType,
                FaceCount = primitiveType != 0 ? (ic >= 2 ? ic - 2 : 0) : ic / 3,
                StartIndex = 0
            });

            int e0 = r.Position;
            if (!r.Skip((int)vc * 12)) return false;
            int s3 = r.Position;
            if (!r.Skip((int)vc * 8)) return false;

            buffer.VertexOffset = RepackRigid(data, e0, s3, (int)vc, body);
            part.Streams(e0, 12, s3);
            return ReadIndices(r, data, ic, body, buffer);
        }

        /// <summary>
        /// Copies ic indices of two bytes each into the body and stores the body offset in
        /// FaceOffset.
        /// </summary>
        private static bool ReadIndices(MdlReader r, byte[] data, uint ic, BodyWriter body, MdlMeshBuffer mb)
        {
            int start = r.Position;
            if (!r.Skip((int)ic * 2)) return false;
            mb.FaceOffset = body.Copy(data, start, (int)ic * 2);
            return true;
        }

        /// <summary>
        /// A 32-bit flag precedes the optional block; zero means the part has no cloth.
        /// </summary>
        private static bool ReadCloth(MdlReader r, byte[] data, BodyWriter body, MdlInfo clothTarget, int recIndex)
        {
            if (!r.U32(out uint hasCloth)) return false;
            if (hasCloth == 0) return true;

            int blocksBefore = clothTarget.ClothBlocks.Count;
            // The shared cloth reader must append exactly one block to clothTarget, or the parse
            // fails.
            if (!Engine_MdlEngine.ReadClothBlock(r, clothTarget, (uint)recIndex, 0)) return false;
            if (clothTarget.ClothBlocks.Count != blocksBefore + 1) return false;

            // Copy the block into the output body and move its offsets there.
            var block = clothTarget.ClothBlocks[blocksBefore];
            block.RetainsPerStep = true;
            // The block's offsets point into the source data. After the copy, delta is the new
            // body position minus the old one; a block at 5000 copied to 1200 gives -3800, moving
            // a 5100 offset to 1300.
            int delta = body.Copy(data, block.BlockOffset, block.BlockSize) - block.BlockOffset;
            Rebase(block, delta);
            return true;
        }

        /// <summary>
        /// Shifts every recorded offset by the same amount, so each keeps its distance from the
        /// block start.
        /// </summary>
        private static void Rebase(MdlClothBlock b, int delta)
        {
            b.BlockOffset += delta;
            b.RestPosOffset += delta;
            b.UvOffset += delta;
            b.StreamOneOffset += delta;
            b.TangentWOffset += delta;
            b.PositionWOffset += delta;
            b.IndexListOffset += delta;
            b.BoneIdOffset += delta;
            b.WeightOffset += delta;
            b.FlagOffset += delta;
            b.EdgePairOffset += delta;
            b.EdgeParamOffset += delta;
            b.SphereOffset += delta;
            b.PlaneOffset += delta;
            b.CapsuleOffset += delta;
            b.BoxOffset += delta;
            b.WeldOffset += delta;
            b.RawVertexOffset += delta;
        }

        // ---- vertex repackaging ---------------------------------------------

        /// <summary>
        /// Interleaves the 12-byte and 8-byte streams into 20 bytes per vertex.
        /// </summary>
        private static int RepackRigid(byte[] data, int s0, int s3, int vc, BodyWriter body)
        {
            // The span is taken only after Reserve, because growth can replace the underlying
            // array and would leave an earlier span pointing at the old one.
            int offset = body.Reserve(vc * 20);
            var dest = body.Span(offset, vc * 20);
            for (int v = 0; v < vc; v++)
            {
                var pos = data.AsSpan(s0 + v * 12, 12);
                var tc = data.AsSpan(s3 + v * 8, 8);
                var o = dest.Slice(v * 20, 20);

                // Output per vertex: first 8 bytes of the 12-byte stream, first 4 of the 8-byte
                // stream, the remaining 4 of the 12-byte stream, then the last 4 of the 8-byte
                // stream.
                pos[..8].CopyTo(o);
                tc[0..4].CopyTo(o[8..]);
                pos[8..12].CopyTo(o[12..]);
                tc[4..8].CopyTo(o[16..]);
            }
            return offset;
        }

        /// <summary>
        /// Interleaves the 20-byte and 8-byte streams into 28 bytes per vertex.
        /// </summary>
        private static int RepackSkinned(byte[] data, int s0, int s3, int vc, BodyWriter body)
        {
            int offset = body.Reserve(vc * 28);
            var dest = body.Span(offset, vc * 28);
            for (int v = 0; v < vc; v++)
            {
                var first = data.AsSpan(s0 + v * 20, 20);
                var tc = data.AsSpan(s3 + v * 8, 8);
                var o = dest.Slice(v * 28, 28);

                // Output per vertex: first 8 bytes of the 20-byte stream, first 4 of the 8-byte
                // stream, the remaining 12 of the 20-byte stream, then the last 4 of the 8-byte
                // stream.
                first[..8].CopyTo(o);
                tc[0..4].CopyTo(o[8..]);
                first[8..].CopyTo(o[12..]);
                tc[4..8].CopyTo(o[24..]);
            }
            return offset;
        }

        /// <summary>
        /// Builds 36 bytes per vertex: the same 20-byte arrangement as RepackRigid, followed by the
        /// 16 wind bytes at offsets 20 to 35.
        /// </summary>
        private static int RepackTree(byte[] data, int s0, int wind, int s2, int vc, BodyWriter body)
        {
            int offset = body.Reserve(vc * 36);
            var dest = body.Span(offset, vc * 36);
            for (int v = 0; v < vc; v++)
            {
                var ends = data.AsSpan(s0 + v * 12, 12);
                var windSrc = data.AsSpan(wind + v * 16, 16);
                var tc = data.AsSpan(s2 + v * 8, 8);
                var o = dest.Slice(v * 36, 36);

                ends[..8].CopyTo(o);
                tc[0..4].CopyTo(o[8..]);
                ends[8..12].CopyTo(o[12..]);
                tc[4..8].CopyTo(o[16..]);
                windSrc.CopyTo(o[20..]);
            }
            return offset;
        }

        // ---- hashing ---------------------------------------------------------

        /// <summary>
        /// Reflected CRC-32 (polynomial 0xEDB88320) over the low byte of each
        /// character, with a zero initial value and no final inversion.
        /// </summary>
        public static uint Crc32Lh(string name)
        {
            uint crc = 0;
            foreach (char ch in name)
            {
                // Casting to byte keeps only the low 8 bits of each character. The inner loop
                // computes bit by bit what a lookup-table CRC would fetch in one step.
                uint c = ((byte)ch ^ crc) & 0xFFu;
                for (int i = 0; i < 8; i++)
                {
                    c = (c & 1u) != 0u ? (c >> 1) ^ 0xEDB88320u : c >> 1;
                }
                crc = c ^ (crc >> 8);
            }
            return crc;
        }

        /// <summary>
        /// The members follow the order in which ReadPayload reads the parts.
        /// </summary>
        private enum PartKind { Rigid, Skinned, Tree, Instanced }

        /// <summary>
        /// Holds one level's parsed contents until TryParse merges them into the info or into an
        /// MdlLod.
        /// </summary>
        private sealed class Payload
        {
            public int Index;
            public uint MaterialCount, RigidCount, SkinnedCount;
            public byte LightmapFlag;
            public float[] LightmapUvs = Array.Empty<float>();
            public readonly List<MdlBone> Bones = new();
            public readonly List<float[]> Transforms = new();
            public readonly List<string> Tags = new();
            public readonly List<string> HideRegions = new();
            public readonly List<MdlMesh> Meshes = new();
            public readonly List<Part> Parts = new();
        }

        /// <summary>
        /// PositionAt and NormalAt stay -1 unless Streams is called, which happens only for parts
        /// that read their own vertex bytes.
        /// </summary>
        private sealed class Part
        {
            public PartKind Kind;
            public MdlMeshBuffer Buffer = new();
            public bool SharesVertices;
            /// <summary>
            /// Index into level 0's rigid parts, used by TryParse to find the buffer a sharing part
            /// reuses.
            /// </summary>
            public uint Lod0PartIndex;
            public int PositionAt = -1;
            public int PositionStride;
            public int NormalAt = -1;
            public void Streams(int s0, int stride, int s3) { PositionAt = s0; PositionStride = stride; NormalAt = s3; }
        }

        /// <summary>
        /// One growing output body over a rented array.
        /// </summary>
        private sealed class BodyWriter : IDisposable
        {
            /// <summary>
            /// A rented array can be larger than requested, so _length marks where the written
            /// bytes end.
            /// </summary>
            private byte[] _buffer;
            private int _length;

            public BodyWriter(int capacity) { _buffer = ArrayPool<byte>.Shared.Rent(Math.Max(capacity, 16)); }

            /// <summary>Append <paramref name="count"/> bytes; the caller may keep writing.</summary>
            public int Reserve(int count)
            {
                // Grows to double the size, or to the exact need if larger, copying the written
                // bytes and returning the old array. Reserved bytes are not cleared; every caller
                // here overwrites all of them.
                if (_length + count > _buffer.Length)
                {
                    var bigger = ArrayPool<byte>.Shared.Rent(Math.Max(_buffer.Length * 2, _length + count));
                    _buffer.AsSpan(0, _length).CopyTo(bigger);
                    ArrayPool<byte>.Shared.Return(_buffer);
                    _buffer = bigger;
                }
                int offset = _length;
                _length += count;
                return offset;
            }

            public Span<byte> Span(int at, int count) => _buffer.AsSpan(at, count);

            public int Copy(byte[] source, int offset, int count)
            {
                int at = Reserve(count);
                source.AsSpan(offset, count).CopyTo(_buffer.AsSpan(at, count));
                return at;
            }

            /// <summary>
            /// Copies the written prefix into a new array, so the result does not depend on the
            /// pooled buffer.
            /// </summary>
            public byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();

            /// <summary>
            /// A second call finds an empty array and returns nothing to the pool, so Dispose can
            /// be called more than once.
            /// </summary>
            public void Dispose()
            {
                var rented = _buffer;
                _buffer = Array.Empty<byte>();
                _length = 0;
                if (rented.Length > 0) ArrayPool<byte>.Shared.Return(rented);
            }
        }
    }
}
