/*
 * Parses engine-native MDL mesh files into an MdlInfo. TryReadFileHeader validates the 104-byte
 * header and sums the stated LOD sizes; TryParse then walks each LOD body in order. Rigid, skinned
 * and tree records are handed to reader helpers that record byte offsets into the input array
 * instead of decoding vertex data. Embedded cloth and fur blocks become offset tables on the info.
 * LOD 0 fills the info directly, while later LODs are buffered until LOD 0's rigid buffers exist,
 * because their shared-vertex rigid buffers are linked to those. Any bad count, unknown flag or
 * body that is not consumed to the exact byte makes the parse return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Peldelix.Models;

/// <summary>
/// Engine-native MDL <c>MeshFile</c> parser, the source for the Model/Map viewers.
///
/// Layout: a fixed 104-byte file header (magic "MeshFile" or "DefMeshF", version 33..36, bounds,
/// LOD count and per-LOD byte sizes), then the LOD bodies walked sequentially via their stated sizes.
///
/// Per-LOD body:
///
///   32 bytes        unknown
///   u32 boneCount,  boneCount * (string name + u32 parent id)  (the skeleton)
///   u32 transformCount, transformCount * 44 bytes (bone rest transforms)
///   40 bytes        unknown
///   u32 meshCount, u32 rigidCount, u32 skinnedCount, u32 leafCount (always 0), u32 treeCount
///   u8 flag, u32 tagCount, tagCount * (string + u8)
///   u32[5] descriptor; the last entry is the count of 16-byte tail blocks per vertex
///   u32 probeCount, probeCount * f32
///   u32 hideCount, hideCount * string
///   mesh headers, rigid records, skinned records, tree records,
///   then (if flag != 0) two half floats per rigid/tree vertex.
///
/// All errors surface as "unreadable" (return false).
/// </summary>
public static class Engine_MdlEngine
{
    /// <summary>
    /// 0x68 equals 16 bytes (magic, version, header size) plus the required header size of 88.
    /// TryReadFileHeader rejects any other value, so TryParse can always start the first LOD body
    /// here.
    /// </summary>
    public const int BodyStart = 0x68; // 104

    /// <summary>File offset of the byte that selects full rigid records for later LODs; 0 = full records.</summary>
    public const int SharedVertexStreamFlag = 98;

    /// <summary>
    /// The 104-byte header common to .mdl and .mdl_clo files (MeshFile / DefMeshFile).
    /// Returns false if the file header is invalid. <paramref name="bodyBytesStated"/> receives the
    /// sum of the stated LOD sizes.
    /// </summary>
    public static bool TryReadFileHeader(byte[] data, MdlInfo info, out long bodyBytesStated)
    {
        // Assigned before any early return, so a rejected header reports 0 stated body bytes.
        bodyBytesStated = 0;
        // Guarantees that every fixed-offset read below, up to the float at 72, stays inside the
        // array.
        if (data.Length < BodyStart) return false;

        // Only the first 8 bytes are compared, so each accepted magic is exactly eight ASCII
        // characters.
        string magic = Encoding.ASCII.GetString(data, 0, 8);
        if (magic != "MeshFile" && magic != "DefMeshF") return false;

        // Info fields are written as they are read, so a false return can leave the info partly
        // filled.
        var r = new MdlReader(data);
        info.Magic = magic;
        r.Position = 8;
        if (!r.U32(out uint version)) return false;
        // Versions 33 through 36 inclusive are accepted; ReadClothBlock reads an extra field only
        // at version 36.
        if (version is < 33 or > 36) return false;
        info.Version = version;

        // u32 HeaderSize — always 88, so the body always starts at file offset 0x68.
        if (!r.U32(out uint headerSize)) return false;
        // Example: a header size of 88 gives 16 + 88 = 104 = BodyStart; 87 or 89 is rejected.
        if (16 + headerSize != BodyStart) return false;
        info.HeaderSize = headerSize;

        // f4 FileBoundingSphere, f6 FileBoundingBox
        info.FileBoundingSphere = new float[4];
        // Sphere and box floats run from offset 16 to 56, so the seek to 56 below lands where the
        // reader already stands.
        for (int i = 0; i < 4; i++) if (!r.F32(out info.FileBoundingSphere[i])) return false;
        info.FileBoundingBox = new float[6];
        for (int i = 0; i < 6; i++) if (!r.F32(out info.FileBoundingBox[i])) return false;

        // `num_lods` is at file offset 0x38.
        r.Position = 56;
        // The LOD count must be 1 to 3, matching the three size slots that follow at offsets 60,
        // 64 and 68.
        if (!r.U32(out uint stated) || stated is < 1 or > 3) return false;
        info.LodCount = stated;
        // Three slots are always allocated. Slots past LodCount stay 0 and are never visited,
        // because TryParse loops only up to LodCount.
        info.LodSizes = new uint[3];
        for (uint i = 0; i < stated; i++)
        {
            if (!r.U32(out info.LodSizes[i])) return false;
            // The sum is kept as a long, so three u32 sizes cannot overflow it.
            bodyBytesStated += info.LodSizes[i];
        }

        // f32 at 0x48 — LOD reference distance; non-finite or non-positive values read as 0.
        r.Position = 72;
        // Offset 72 sits right after the three size slots, even when fewer LODs are stated.
        if (!r.F32(out float lodRef)) return false;
        // NaN, infinities, zero and negative values all become 0f.
        info.LodReference = float.IsFinite(lodRef) && lodRef > 0 ? lodRef : 0f;
        return true;
    }

    /// <summary>
    /// Validates the header, walks each stated LOD body, and only after the last body parses copies
    /// LOD 0 meshes, hide regions and buffers into the info and attaches the later LODs.
    /// </summary>
    public static bool TryParse(byte[] data, MdlInfo info)
    {
        if (!TryReadFileHeader(data, info, out long bodyBytesStated)) return false;

        var r = new MdlReader(data);
        uint lodCount = info.LodCount;
        // The whole stated body must fit in the file before any LOD is read.
        if (BodyStart + bodyBytesStated > data.Length) return false;

        // Parse state.
        var lod0Records = new List<EngRecord>();
        // LOD 0 meshes and records are held in these lists and converted only after every body has
        // parsed.
        var lod0Meshes = new List<EngMeshHeader>();
        var hideList = new List<string>();
        // Later LODs are kept here until LOD 0's rigid buffers and their vertex bases are known,
        // since shared-vertex linking needs them.
        var lodEntries = new List<(MdlLod Lod, List<EngRecord> Records, List<EngMeshHeader> Meshes)>();

        // The offset advances by each LOD's stated size; the exact-consumption check at the end of
        // the loop ties this to what the reader actually read.
        int off = BodyStart;
        for (uint l = 0; l < lodCount; l++)
        {
            long bodyEnd = off + info.LodSizes[l];
            if (bodyEnd > data.Length) return false;
            // A zero-byte LOD is an empty placeholder, not a failed parse.
            if (info.LodSizes[l] == 0) { off = (int)bodyEnd; continue; }

            r.Position = off;
            // LOD 0 goes straight into the info; later LODs are collected on their own MdlLod.
            MdlLod? lod = l == 0 ? null : new MdlLod { Index = (int)l };
            var records = l == 0 ? lod0Records : new List<EngRecord>();
            var meshes = l == 0 ? lod0Meshes : new List<EngMeshHeader>();

            if (!r.Skip(32)) return false; // unknown floats
            if (!r.U32(out uint nBones)) return false;
            // Caps like this reject misframed counts before a loop runs.
            if (nBones > 100000) return false; // sanity
            for (uint i = 0; i < nBones; i++)
            {
                if (!r.Strz(out string boneName, 8192)) return false;
                if (!r.U32(out uint parentId)) return false;
                // A parent id of 0xFFFFFFFF marks a root and is stored as -1.
                var bone = new MdlBone { Name = boneName, ParentId = parentId == 0xFFFFFFFF ? -1 : (int)parentId };
                if (l == 0) info.Bones.Add(bone);
                else lod!.Bones.Add(bone);
            }

            // One rest-pose bone transform per bone.
            if (!r.U32(out uint nTransforms)) return false;
            if (nTransforms > 100000) return false;
            // Transforms are decoded only for LOD 0, and only when there is one per bone.
            // Otherwise each is skipped as 44 bytes.
            if (l == 0 && nTransforms == nBones && nBones > 0)
            {
                info.HasBoneTransforms = true;
                for (uint i = 0; i < nTransforms; i++)
                {
                    // 44 / 4 = 11 floats per transform, matching the 11 reads below.
                    var bt = new float[44 / 4];
                    for (int f = 0; f < 11; f++) if (!r.F32(out bt[f])) return false;
                    info.BoneTransforms.Add(bt);
                }
            }
            else if (!r.Skip((int)nTransforms * 44)) return false;

            if (!r.Skip(0x28)) return false; // 40-byte unknown

            if (!r.U32(out uint nMeshes)) return false;
            if (!r.U32(out uint nRigid)) return false;
            if (!r.U32(out uint nSkinned)) return false;
            if (!r.U32(out uint nLeaf)) return false;
            if (!r.U32(out uint nTree)) return false;
            if (nMeshes > 100000 || nRigid > 100000 || nSkinned > 100000) return false;
            // There is no reader for leaf records, so any nonzero count would leave the body
            // misframed.
            if (nLeaf != 0) return false; // this parser has never seen them

            // Counts are stored for LOD 0 only; later LODs just use them to drive the record
            // loops.
            if (l == 0) { info.MeshCount = nMeshes; info.RigidCount = nRigid; info.SkinnedCount = nSkinned; }

            // A nonzero flag adds the trailing half-float section after all records.
            if (!r.U8(out byte bigFlag)) return false;
            if (l == 0) info.SectionFlag = bigFlag;

            if (!r.U32(out uint nTags)) return false;
            if (nTags > 100000) return false;
            for (uint i = 0; i < nTags; i++)
            {
                if (!r.Strz(out string tag, 8192)) return false;
                // Each tag is followed by one byte, which is skipped. Tags of later LODs are read
                // and discarded.
                if (!r.Skip(1)) return false; // u1
                if (l == 0) info.Tags.Add(tag);
            }

            // 5 uints; the last one is the number of 16-byte tail blocks per vertex.
            uint[] descriptor = new uint[5];
            for (int i = 0; i < 5; i++) if (!r.U32(out descriptor[i])) return false;
            // Every geometry record and cloth block skips vertexCount * 16 * sh4 tail bytes.
            // Example: sh4 = 2 with 100 vertices skips 3200 bytes.
            uint sh4 = descriptor[4];
            // This cap also bounds the tail-size products computed from sh4.
            if (sh4 > 16) return false;       // a count this large has never been seen
            if (l == 0) info.ShDescriptor = descriptor;

            // u4 n, n floats — probe data, kept for LOD 0 only.
            if (!r.U32(out uint nProbes)) return false;
            if (nProbes > 1000000) return false;
            if (l == 0)
            {
                // The cap of 1,000,000 limits this allocation to 4 MB of floats.
                info.ShProbeData = new float[nProbes];
                for (uint i = 0; i < nProbes; i++) if (!r.F32(out info.ShProbeData[i])) return false;
            }
            else if (!r.Skip((int)nProbes * 4)) return false;

            // LOD 0 regions are buffered and copied to the info only after the whole parse
            // succeeds; later LODs write straight to their MdlLod.
            var hideRegions = l == 0 ? hideList : lod!.HideRegions;
            if (!r.U32(out uint nHide)) return false;
            if (nHide > 1000000) return false;
            for (uint i = 0; i < nHide; i++)
            {
                if (!r.Strz(out string region, 8192)) return false;
                hideRegions.Add(region);
            }

            // Mesh headers.
            for (uint m = 0; m < nMeshes; m++)
            {
                var header = new EngMeshHeader();
                if (!r.U32(out uint shaderType)) return false;
                header.ShaderType = shaderType;

                // A type-2 header is a fur shell with no name or materials, so its Name stays
                // empty and only Fur is set.
                if (shaderType == 2)
                {
                    // fur shell: 17 floats
                    var stub = new float[1 + 16];
                    for (int i = 0; i < stub.Length; i++) if (!r.F32(out stub[i])) return false;
                    header.Fur = stub;
                    meshes.Add(header);
                    continue;
                }

                // standard submesh
                if (!r.Strz(out string meshName, 8192)) return false;
                header.Name = meshName;
                // The specular maximum is later computed as this minimum plus the range.
                if (!r.F32(out float f0)) return false; // specular power min
                if (!r.F32(out float f1)) return false; // specular power range
                if (!r.Skip(1)) return false; // u8
                // These five floats, the self-illumination scale and the specular pair are per
                // header, and are copied onto every material below.
                var blockFloats = new float[5];
                for (int b = 0; b < 5; b++) if (!r.F32(out blockFloats[b])) return false;
                if (!r.F32(out float selfIll)) return false;
                if (!r.Skip(8)) return false; // 2x f32
                if (!r.Skip(4)) return false;
                // Each material entry holds five texture strings, four shader parameter strings
                // and two floats.
                if (!r.U32(out uint nIntProps)) return false;
                if (nIntProps > 100000) return false;
                for (uint i = 0; i < nIntProps; i++)
                {
                    var mat = new MdlMaterial();
                    if (!r.Strz(out string diffuse, 8192)) return false;
                    if (!r.Strz(out string specular, 8192)) return false;
                    if (!r.Strz(out string normal, 8192)) return false;
                    if (!r.Strz(out string environmentMap, 8192)) return false;
                    if (!r.Strz(out string selfIllumination, 8192)) return false;
                    mat.Diffuse = diffuse;
                    mat.Specular = specular;
                    mat.Normal = normal;
                    mat.EnvironmentMap = environmentMap;
                    mat.SelfIllumination = selfIllumination;
                    mat.ShaderType = shaderType;
                    var shaderParams = new string[4];
                    for (int p = 0; p < 4; p++)
                    {
                        if (!r.Strz(out string shaderParam, 8192)) return false;
                        shaderParams[p] = shaderParam;
                    }
                    mat.ShaderParams = shaderParams;
                    var floats = new float[2];
                    if (!r.F32(out floats[0])) return false;
                    if (!r.F32(out floats[1])) return false;
                    mat.MaterialFloats = floats;
                    mat.SpecularPowerMin = f0;
                    // Example: a minimum of 8 and a range of 24 give a maximum of 32.
                    mat.SpecularPowerMax = f0 + f1;
                    mat.SelfIlluminationScale = selfIll;
                    mat.BlockFloats = blockFloats;
                    header.Materials.Add(mat);
                }
                meshes.Add(header);
            }

            // Only rigid and tree vertices are counted. Skinned records add none, so the
            // half-float section holds one pair per rigid or tree vertex.
            uint totalVerts = 0;
            // LOD 0 always reads full rigid records. Later LODs read full records only when header
            // byte 98 is zero; otherwise they read shared records with no vertex block.
            bool streamFlag = l == 0 || data[SharedVertexStreamFlag] == 0;

            // Rigid records — full (verts then indices) or shared (indices then tail).
            for (uint i = 0; i < nRigid; i++)
            {
                // The record index passed here is the number of LOD 0 records collected so far.
                // While parsing LOD 0 that equals the index this record takes, in
                // rigid-then-skinned order.
                if (!ReadRigidRecord(r, streamFlag, sh4, out var rec, info, (uint)lod0Records.Count)) return false;
                totalVerts += rec.VertexCount;
                records.Add(rec);
            }

            // Skinned records.
            for (uint i = 0; i < nSkinned; i++)
            {
                if (!ReadSkinnedRecord(r, sh4, out var rec, info, (uint)lod0Records.Count)) return false;
                records.Add(rec);
            }

            // Tree records.
            for (uint i = 0; i < nTree; i++)
            {
                // Tree records carry no cloth or fur, so they need no info or record index.
                if (!ReadTreeRecord(r, sh4, out var rec)) return false;
                totalVerts += rec.VertexCount;
                records.Add(rec);
            }

            // Optional per-vertex pair of half floats after the geometry; kept for LOD 0 only.
            if (bigFlag != 0)
            {
                // Each vertex here is two half floats (4 bytes). Example: 3 vertices give a
                // 6-float array from 12 bytes. Later LODs skip the same bytes.
                bool isBaseLod = l == 0;
                if (isBaseLod && totalVerts > 0)
                {
                    var ww = new float[totalVerts * 2];
                    for (uint i = 0; i < totalVerts; i++)
                    {
                        if (!r.U16(out ushort a16) || !r.U16(out ushort b16)) return false;
                        // Half floats are widened to float with BitConverter.UInt16BitsToHalf
                        // before storing.
                        ww[i * 2] = (float)BitConverter.UInt16BitsToHalf(a16);
                        ww[i * 2 + 1] = (float)BitConverter.UInt16BitsToHalf(b16);
                    }

                    info.LightmapUvs = ww;
                }
                else if (!r.Skip((int)totalVerts * 4)) return false;
            }

            // Exact body consumption.
            if (r.Position != bodyEnd) return false;
            // Exact consumption has just been confirmed, so the next LOD starts right after this
            // one.
            off = (int)bodyEnd;

            // Zero-size LODs never reach this line, so only parsed later LODs are queued.
            if (lod is not null) lodEntries.Add((lod, records, meshes));
        }

        // The first LOD is mandatory; later slots may legitimately be empty placeholders.
        if (lod0Records.Count == 0) return false;

        // Set only once LOD 0 has yielded at least one record.
        info.IsEngineFormat = true;

        info.HideRegions.AddRange(hideList);
        foreach (var m in lod0Meshes)
        {
            // Fur headers become meshes with an empty name and the fur floats attached.
            var mesh = new MdlMesh { Name = m.Name, Fur = m.Fur };
            mesh.Materials.AddRange(m.Materials);
            info.Meshes.Add(mesh);
        }
        // LOD 0 buffers follow record order: all rigid, then skinned, then tree.
        foreach (var rec in lod0Records) info.MeshBuffers.Add(ToBuffer(rec));

        // LOD 0 rigid buffers by part index, for shared-vertex LOD expansion.
        var lod0Rigid = new List<(MdlMeshBuffer Buffer, int Base)>();
        // The base is the vertex total of every earlier LOD 0 buffer, of any kind. Example: rigid
        // 100, skinned 50, rigid 30 gives rigid entries with bases 0 and 150.
        int idx = 0;
        foreach (var b in info.MeshBuffers)
        {
            if (b.IsEngineRigid) lod0Rigid.Add((b, idx));
            idx += (int)b.VertexCount;
        }

        foreach (var (lod, records, meshes) in lodEntries)
        {
            foreach (var m in meshes)
            {
                var mesh = new MdlMesh { Name = m.Name, Fur = m.Fur };
                mesh.Materials.AddRange(m.Materials);
                lod.Meshes.Add(mesh);
            }
            foreach (var rec in records)
            {
                var b = ToBuffer(rec);
                if (rec.SharesVertices)
                {
                    // Lod0PartIndex counts LOD 0 rigid buffers only. An out-of-range index or a
                    // vertex count mismatch drops the buffer from the LOD, because `continue`
                    // skips the Add.
                    if (rec.Lod0PartIndex >= lod0Rigid.Count) continue;
                    var (src, newBase) = lod0Rigid[(int)rec.Lod0PartIndex];
                    if (src.VertexCount != rec.VertexCount) continue;

                    b.SharesLod0Vertices = true;
                    b.SharedVertexBase = newBase;
                    // The shared record's own VertexOffset pointed at its tail data; this points
                    // it at LOD 0's vertex block instead.
                    b.VertexOffset = src.VertexOffset;
                }
                lod.MeshBuffers.Add(b);
            }
            // A LOD whose buffers were all dropped or absent is not attached.
            if (lod.MeshBuffers.Count > 0) info.Lods.Add(lod);
        }

        return true;
    }

    /// <summary>A parsed submesh inside a record — the unit a viewer renders.</summary>
    private sealed class EngSubMesh
    {
        /// <summary>Material slot (masked with 0xFF).</summary>
        public byte MatIdx { get; set; }
        public uint StartIdx { get; set; }
        public uint RegionIndex { get; set; }
        public uint FaceCount { get; set; }
        public byte PrimitiveType { get; set; }
        /// <summary>
        /// Six floats, read as the submesh bounds.
        /// </summary>
        public float[] BoundingBox { get; set; } = Array.Empty<float>();
    }

    /// <summary>
    /// Intermediate per-record result. Offsets are absolute byte positions in the input array, not
    /// copies of the data.
    /// </summary>
    private sealed class EngRecord
    {
        public bool Skinned { get; set; }
        public bool Tree { get; set; }
        public bool SharesVertices { get; set; }
        /// <summary>
        /// Used only for shared rigid records, as an index into LOD 0's rigid buffers.
        /// </summary>
        public uint Lod0PartIndex { get; set; }
        public List<EngSubMesh> Submeshes { get; } = new();   // all submeshes, in slot order
        public uint IndexCount { get; set; }
        public uint VertexCount { get; set; }
        public uint MeshIdx { get; set; }
        public string MeshName { get; set; } = string.Empty;
        public int VertexOffset { get; set; }
        /// <summary>
        /// Start of the u16 index list, which holds IndexCount entries.
        /// </summary>
        public int IndexOffset { get; set; }
    }

    private sealed class EngMeshHeader
    {
        public uint ShaderType { get; set; }
        public string Name { get; set; } = string.Empty;
        public List<MdlMaterial> Materials { get; } = new();
        /// <summary>
        /// Non-null only for shader type 2 headers.
        /// </summary>
        public float[]? Fur { get; set; }
    }

    /// <summary>
    /// Copies counts and offsets into a viewer buffer; FaceCount takes the index count. The
    /// shared-vertex fields are left for TryParse to set. The rigid, skinned and tree flags are
    /// mutually exclusive.
    /// </summary>
    private static MdlMeshBuffer ToBuffer(EngRecord rec)
    {
        var buffer = new MdlMeshBuffer
        {
            VertexCount = rec.VertexCount,
            VertexOffset = rec.VertexOffset,
            FaceCount = rec.IndexCount,
            FaceOffset = rec.IndexOffset,
            MeshIndex = rec.MeshIdx,
            IsEngineSkinned = rec.Skinned,
            IsEngineRigid = !rec.Skinned && !rec.Tree,
            IsEngineTree = rec.Tree
        };

        foreach (var sm in rec.Submeshes)
        {
            buffer.SubMeshes.Add(new MdlSubMesh
            {
                RegionIndex = sm.RegionIndex,
                MaterialIndex = sm.MatIdx,
                FaceCount = sm.FaceCount,
                StartIndex = sm.StartIdx,
                PrimitiveType = sm.PrimitiveType,
                BoundingBox = sm.BoundingBox
            });
        }
        return buffer;
    }

    /// <summary>u32 region, u32 material (low byte is the slot), u8 primitive type,
    /// u32 face count, u32 start index, f6 bounds</summary>
    private static bool ReadSubmeshes(MdlReader r, uint count, List<EngSubMesh> submeshes)
    {
        // Each submesh is 41 bytes (four u32, one byte, six floats). Example: 3 submeshes consume
        // 123 bytes.
        for (uint i = 0; i < count; i++)
        {
            if (!r.U32(out uint region)) return false;
            if (!r.U32(out uint texIdx)) return false;
            if (!r.U8(out byte bits)) return false;
            if (!r.U32(out uint primCount)) return false;
            if (!r.U32(out uint startIdx)) return false;
            var bounds = new float[6];
            for (int j = 0; j < 6; j++) if (!r.F32(out bounds[j])) return false;

            submeshes.Add(new EngSubMesh
            {
                MatIdx = (byte)(texIdx & 0xFF),
                StartIdx = startIdx,
                RegionIndex = region,
                FaceCount = primCount,
                PrimitiveType = bits,
                BoundingBox = bounds
            });
        }
        return true;
    }

    /// <summary>
    /// Consumes one embedded cloth block after its enable u32 has already been read and records
    /// the offsets of its data streams.
    /// </summary>
    internal static bool ReadClothBlock(MdlReader r, MdlInfo info, uint recIndex, uint sh4)
    {
        // The start position lets BlockSize be computed from the bytes actually consumed.
        int start = r.Position;
        if (!r.U32(out uint unknown16) ||
            !r.U32(out uint indexCount) ||
            !r.U32(out uint simVertexCount) ||
            !r.U32(out uint simBegin))
            return false;
        // Before version 36 there is no finish field, so the end defaults to the full sim vertex
        // count.
        uint simFinish = simVertexCount;
        if (info.Version >= 36 && !r.U32(out simFinish)) return false;

        if (!r.U32(out uint triangleCount) ||
            !r.U32(out uint edgeCount))
            return false;
        // Bad field framing must fail as an unreadable block, never reserve multiple gigabytes of
        // offset metadata.
        if (simVertexCount > 1000000 || indexCount > 4000000 || edgeCount > 4000000) return false;
        // Both simulation bounds must lie within 0..simVertexCount.
        if (simBegin > simVertexCount || simFinish > simVertexCount) return false;
        if (!r.U32(out uint boneIndexCount) ||
            !r.U32(out uint bonesPerVertex))
            return false;
        // These caps keep the bone-id product at most 64,000,000 bytes, which fits the int Skip
        // argument.
        if (boneIndexCount > 1000000 || bonesPerVertex > 64) return false;

        int boneIdsOffset = r.Position;
        // One byte per bone id, bonesPerVertex ids per bone entry.
        if (!r.Skip((int)(boneIndexCount * bonesPerVertex))) return false;

        int weightOffset = r.Position;
        // 16 bytes of weights per bone entry.
        if (!r.Skip((int)boneIndexCount * 16)) return false;

        if (!r.U32(out uint sphereCount) ||
            !r.U32(out uint planeCount) ||
            !r.U32(out uint capsuleCount) ||
            !r.U32(out uint boxCount) ||
            !r.U32(out uint weldCount))
            return false;
        if (sphereCount > 4096 || planeCount > 4096 || capsuleCount > 4096 ||
            boxCount > 4096 || weldCount > 1000000)
            return false;

        var simParams = new float[6];
        for (int i = 0; i < 6; i++) if (!r.F32(out simParams[i])) return false;
        // Two bytes read after the parameters; both are stored as-is.
        if (!r.U8(out byte followByte0) || !r.U8(out byte followByte1)) return false;

        int restPosOffset = r.Position;
        // Per-vertex streams follow: 12, 8, 4, 16 and 4 bytes. Example: 10 sim vertices span 120 +
        // 80 + 40 + 160 + 40 = 440 bytes.
        if (!r.Skip((int)simVertexCount * 12)) return false;

        int uvOffset = r.Position;
        if (!r.Skip((int)simVertexCount * 8)) return false;

        int streamOneOffset = r.Position;
        if (!r.Skip((int)simVertexCount * 4)) return false;

        int tangentWOffset = r.Position;
        if (!r.Skip((int)simVertexCount * 16)) return false;

        int positionWOffset = r.Position;
        if (!r.Skip((int)simVertexCount * 4)) return false;

        int indexListOffset = r.Position;
        // u16 indices, 2 bytes each.
        if (!r.Skip((int)indexCount * 2)) return false;

        int edgePairOffset = r.Position;
        // Edges are a 4-byte pair block followed by a 16-byte parameter block per edge.
        if (!r.Skip((int)edgeCount * 4)) return false;

        int edgeParamOffset = r.Position;
        if (!r.Skip((int)edgeCount * 16)) return false;

        int flagOffset = r.Position;
        // One flag byte per sim vertex.
        if (!r.Skip((int)simVertexCount)) return false;

        int sphereOffset = r.Position;
        // Fixed record sizes per collider kind: sphere 32, plane 52, capsule 56, box 148, weld 8
        // bytes.
        if (!r.Skip((int)sphereCount * 32)) return false;

        int planeOffset = r.Position;
        if (!r.Skip((int)planeCount * 52)) return false;

        int capsuleOffset = r.Position;
        if (!r.Skip((int)capsuleCount * 56)) return false;

        int boxOffset = r.Position;
        if (!r.Skip((int)boxCount * 148)) return false;

        int weldOffset = r.Position;
        if (!r.Skip((int)weldCount * 8)) return false;

        int rawVertexOffset = r.Position;
        // The same 16 * sh4 per-vertex tail that geometry records carry, sized by sim vertices.
        if (!r.Skip((int)simVertexCount * 16 * (int)sh4)) return false;

        // Only offsets and counts are stored; viewers read the streams from the input array later.
        info.ClothBlocks.Add(new MdlClothBlock
        {
            RecordIndex = recIndex,
            BlockOffset = start,
            BlockSize = r.Position - start,
            Unknown16 = unknown16,
            SimVertexCount = simVertexCount,
            SimBegin = (int)simBegin,
            SimEnd = (int)simFinish,
            TriangleCount = triangleCount,
            IndexCount = indexCount,
            EdgeCount = edgeCount,
            BonesPerVertex = bonesPerVertex,
            SphereCount = sphereCount,
            PlaneCount = planeCount,
            CapsuleCount = capsuleCount,
            BoxCount = boxCount,
            WeldCount = weldCount,
            SimParams = simParams,
            FollowByte0 = followByte0,
            FollowByte1 = followByte1,
            RestPosOffset = restPosOffset,
            UvOffset = uvOffset,
            StreamOneOffset = streamOneOffset,
            TangentWOffset = tangentWOffset,
            PositionWOffset = positionWOffset,
            IndexListOffset = indexListOffset,
            BoneIdOffset = boneIdsOffset,
            WeightOffset = weightOffset,
            FlagOffset = flagOffset,
            EdgePairOffset = edgePairOffset,
            EdgeParamOffset = edgeParamOffset,
            SphereOffset = sphereOffset,
            PlaneOffset = planeOffset,
            CapsuleOffset = capsuleOffset,
            BoxOffset = boxOffset,
            WeldOffset = weldOffset,
            RawVertexOffset = rawVertexOffset,
            BoneVertexCount = boneIndexCount
        });
        return true;
    }

    /// <summary>Rigid geometry record.</summary>
    private static bool ReadRigidRecord(MdlReader r, bool full, uint sh4, out EngRecord rec, MdlInfo info, uint recIndex)
    {
        // Layout: name, flag byte, LOD 0 part index, mesh slot, ignored u32, index and vertex
        // counts, 40 unknown bytes, then submeshes, geometry and a cloth flag.
        rec = new EngRecord { Skinned = false };

        if (!r.Strz(out string name, 8192)) return false;
        rec.MeshName = name;
        // The flag byte is read for framing only and is not stored.
        if (!r.U8(out byte flag)) return false;
        // Used later only if the record turns out to be shared.
        if (!r.U32(out uint lod0Idx)) return false;
        if (!r.U32(out uint meshIdx)) return false;
        if (!r.U32(out _)) return false;                            // u32 ignored
        if (!r.U32(out uint idxCount)) return false;
        if (!r.U32(out uint vCount)) return false;
        rec.Lod0PartIndex = lod0Idx;
        rec.MeshIdx = meshIdx;
        rec.IndexCount = idxCount;
        rec.VertexCount = vCount;
        // Caps keep count-times-stride products within int for the skips below.
        if (idxCount > 4000000 || vCount > 4000000) return false;
        if (!r.Skip(0x28)) return false; // 40-byte unknown
        if (!r.U32(out uint subMeshCount)) return false;
        if (subMeshCount > 100000) return false;
        if (!ReadSubmeshes(r, subMeshCount, rec.Submeshes)) return false;

        // Full records store 20-byte vertices, then u16 indices, then the sh4 tail. Shared records
        // have no vertex block, so VertexOffset points at the tail until TryParse links it to LOD
        // 0.
        if (full)
        {
            rec.VertexOffset = r.Position;
            if (!r.Skip((int)vCount * 20)) return false;          // 20-byte verts first
            rec.IndexOffset = r.Position;
            if (!r.Skip((int)idxCount * 2)) return false;          // then indices
            if (!r.Skip((int)vCount * 16 * (int)sh4)) return false;
        }
        else
        {
            rec.SharesVertices = true;
            rec.IndexOffset = r.Position;
            if (!r.Skip((int)idxCount * 2)) return false;          // indices first
            rec.VertexOffset = r.Position;
            if (!r.Skip((int)vCount * 16 * (int)sh4)) return false;
        }

        // The cloth flag must be exactly 0 or 1; any other value fails the record.
        if (!r.U32(out uint clothFlag)) return false;             // u32 cloth flag
        if (clothFlag == 1)
        {
            if (!ReadClothBlock(r, info, recIndex, sh4)) return false;
        }
        else if (clothFlag != 0)
        {
            return false; // anything else means this parser's frame for the block is off
        }

        return true;
    }

    /// <summary>Tree record.</summary>
    private static bool ReadTreeRecord(MdlReader r, uint sh4, out EngRecord rec)
    {
        rec = new EngRecord { Tree = true };

        // Two leading bytes are read and discarded.
        if (!r.U8(out _)) return false;
        if (!r.U8(out _)) return false;

        if (!r.U32(out uint meshIdx)) return false;            // mesh slot
        if (!r.U32(out _))    return false;             // u32 ignored
        if (!r.U32(out uint idxCount)) return false;           // index count
        if (!r.U32(out uint vCount)) return false;            // vertex count
        rec.MeshIdx = meshIdx;
        rec.IndexCount = idxCount;
        rec.VertexCount = vCount;
        // Limiting vertices to 65535 keeps each vertex addressable by the u16 indices.
        if (vCount > 65535 || idxCount > 4000000) return false;
        // 36-byte vertices
        rec.VertexOffset = r.Position;
        // 36 bytes per tree vertex, then u16 indices, then the sh4 tail.
        if (!r.Skip((int)vCount * 36)) return false;
        rec.IndexOffset = r.Position;
        if (!r.Skip((int)idxCount * 2)) return false;          // u16 indices
        if (!r.Skip((int)vCount * 16 * (int)sh4)) return false; // sh4 tail (16-byte stride)
        return true;
    }

    /// <summary>Skinned record.</summary>
    private static bool ReadSkinnedRecord(MdlReader r, uint sh4, out EngRecord rec, MdlInfo info, uint recIndex)
    {
        // Layout: an optional leading byte of 1, three u32 values (the middle one is the mesh
        // slot), counts, submeshes, 28-byte vertices, indices, tail, then cloth and fur flags.
        rec = new EngRecord { Skinned = true };

        // Skip a leading flag byte of 1 when present.
        if (r.Position < r.Length && r[r.Position] == 1) r.Position++;

        // The peek above consumes a leading byte only when its value is 1.
        if (!r.U32(out _)) return false;                          // u32 ignored
        if (!r.U32(out uint meshIdx)) return false;            // mesh slot
        if (!r.U32(out _)) return false;                          // u32 ignored
        if (!r.U32(out uint idxCount)) return false;
        if (!r.U32(out uint vCount)) return false;
        rec.MeshIdx = meshIdx;
        rec.IndexCount = idxCount;
        rec.VertexCount = vCount;
        if (idxCount > 4000000 || vCount > 4000000) return false;
        if (!r.U32(out uint subMeshCount)) return false;
        if (subMeshCount > 100000) return false;
        if (!ReadSubmeshes(r, subMeshCount, rec.Submeshes)) return false;
        // 28-byte vertices
        rec.VertexOffset = r.Position;
        // 28 bytes per skinned vertex.
        if (!r.Skip((int)vCount * 28)) return false;
        rec.IndexOffset = r.Position;
        if (!r.Skip((int)idxCount * 2)) return false;
        if (!r.Skip((int)vCount * 16 * (int)sh4)) return false;

        // Optional cloth block.
        if (!r.U32(out uint clothFlag)) return false;
        // Cloth and fur flags each accept only 0 or 1.
        if (clothFlag == 1)
        {
            if (!ReadClothBlock(r, info, recIndex, sh4)) return false;
        }
        else if (clothFlag != 0)
        {
            return false;
        }

        // Optional fur block: u32 base material, u32 fur material, u32 count, count * 20 bytes.
        if (!r.U32(out uint furFlag)) return false;
        if (furFlag == 1)
        {
            if (!r.U32(out uint baseMaterial)) return false;
            if (!r.U32(out uint furMaterial)) return false;
            if (!r.U32(out uint shellCount)) return false;
            if (shellCount > 4000000) return false;
            int furOffset = r.Position;
            // Each fur entry is five 4-byte values (20 bytes). Example: 100 entries span 2000
            // bytes.
            if (!r.Skip((int)shellCount * 5 * 4)) return false;
            // The record index is stored so viewers can find the owning record's buffer.
            info.FurBlocks.Add(new MdlFurBlock
            {
                RecordIndex = recIndex, BaseMaterial = baseMaterial, FurMaterial = furMaterial,
                Count = shellCount, DataOffset = furOffset
            });
        }
        else if (furFlag != 0) return false;

        // Reaching here means cloth and fur flags were both valid and all their data was skipped.
        return true;
    }
}
