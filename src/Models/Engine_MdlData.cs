/*
 * Parses a model file's bytes into an MdlInfo by trying several readers in turn. Data that
 * Engine_MdlEngine47.IsMeshFile47 accepts goes only to that reader, with a header-only stub
 * fallback. Other data goes to Engine_MdlEngine first, then through a version check and a second
 * stub rule, and finally through TryParseHeader. TryParseHeader walks the header, bones,
 * transforms, bounds, tag block, hide regions and per-mesh materials through one MdlReader cursor,
 * so each step must leave the position exactly after its block. A fresh MdlInfo is assigned before
 * each retry, except that a failed walk hands its partial result to the Engine_MdlReparse
 * fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Buffers.Binary;

namespace Peldelix.Models
{
    public static class Engine_MdlData
    {
        /// <summary>
        /// Supplies an empty virtual path, so every path-based choice downstream sees an empty
        /// string.
        /// </summary>
        public static bool TryParseInfo(byte[] data, out MdlInfo info, out string error)
        {
            return TryParseInfo(data, "", out info, out error);
        }

        /// <summary>
        /// Returns true with info filled and error empty, or false with a message; info is assigned
        /// on every return.
        /// </summary>
        public static bool TryParseInfo(byte[] data, string virtualPath, out MdlInfo info, out string error)
        {
            info = new MdlInfo();
            error = "";
            // Files accepted here never reach the older readers, even when every attempt in this
            // branch fails.
            if (Engine_MdlEngine47.IsMeshFile47(data))
            {
                if (Engine_MdlEngine47.TryParse(data, info))
                {
                    return true;
                }
                // Discards whatever the failed full parse wrote before trying the header on its
                // own.
                info = new MdlInfo();
                // A readable header in data of at most 115 bytes is treated as a stub: the header
                // states a body length that is not present.
                if (Engine_MdlEngine47.TryReadFileHeader(data, info, out var bbs47) &&
                    data.Length <= 115)
                {
                    info.IsStub = true;
                    info.BodyBytesStated = bbs47;
                    return true;
                }
                info = new MdlInfo();
                // Neither the full walk nor the stub rule fits, so the message quotes the
                // big-endian version word at offset 8.
                error = $"MeshFile version {BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8, 4))} " +
                    "does not walk to the LOD sizes its header states";
                return false;
            }
            if (Engine_MdlEngine.TryParse(data, info))
            {
                return true;
            }
            // Known magics with a version above 36 stop here instead of reaching the generic walk;
            // for example, version 40 yields "MeshFile version 40 is not read yet".
            if (data.Length >= 12)
            {
                var magic12 = Encoding.ASCII.GetString(data, 0, 8);
                if (magic12 == "MeshFile" || magic12 == "DefMeshF")
                {
                    var ver12 = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8, 4));
                    if (ver12 > 36)
                    {
                        error = $"MeshFile version {ver12} is not read yet";
                        return false;
                    }
                }
            }
            info = new MdlInfo();
            // Same stub rule for the older layout, with a 104-byte cap that matches where the walk
            // below starts after a MeshFile header.
            if (Engine_MdlEngine.TryReadFileHeader(data, info, out var bbs) &&
                data.Length <= 104)
            {
                info.IsStub = true;
                info.BodyBytesStated = bbs;
                return true;
            }
            info = new MdlInfo();
            // If the sequential walk fails, Engine_MdlReparse gets two more tries on its partial
            // info; if either succeeds, the walk's error is cleared and the parse counts as a
            // success.
            if (!TryParseHeader(data, virtualPath, out info, out error))
            {
                if (!Engine_MdlReparse.TryMissingBuffers(data, info) &&
                    !Engine_MdlReparse.TryFoliage48(data, info))
                    return false;
                error = "";
            }
            // Runs after both a successful walk and a successful reparse fallback.
            Engine_MdlReparse.Apply(data, info, virtualPath);
            return true;
        }

        private static bool TryParseHeader(byte[] data, string virtualPath, out MdlInfo info, out string error)
        {
            info = new MdlInfo();
            error = "";
            // Decided once from the path and used only at the end, to pick the buffer parser.
            bool foliagePath = Engine_MdlFoliage.IsFoliagePath(virtualPath);
            if (data.Length < 8)
            {
                error = "too small for an .mdl header";
                return false;
            }
            var r = new MdlReader(data);
            // Safe to read eight bytes because shorter data was rejected just above.
            var magic = Encoding.ASCII.GetString(data, 0, 8);
            // Only "MeshFile" has a header here; any other magic, "DefMeshF" included, is walked
            // from offset 0 as headerless.
            if (magic == "MeshFile")
            {
                info.Magic = magic;
                r.Position = 8;
                if (!r.U32(out var ver)) return Fail("truncated after magic", out error);
                if (!r.U32(out var hdr)) return Fail("truncated header size", out error);
                info.HeaderSize = hdr;
                // The walk continues at 8 + 4 + 4 + 88 = 104.
                if (!r.Skip(88)) return Fail("truncated header block", out error);
                // Reads absolute offsets from the raw array, so the reader position is not
                // involved.
                ReadMovementBlock(data, info);
            }
            else
            {
                r.Position = 0;
            }
            // Data ending right after the header is accepted as a stub with no bones or meshes.
            if (r.Position >= data.Length)
            {
                info.IsStub = true;
                return true;
            }
            if (!r.Skip(32)) return Fail("truncated pre-bone block", out error);
            if (!r.U32(out var boneCount)) return Fail("truncated bone count", out error);
            // A parent of 0xFFFFFFFF is stored as -1.
            for (uint i = 0; i < boneCount; i++)
            {
                if (!r.Strz(out var bName, 8192)) return Fail("truncated bone name", out error);
                if (!r.U32(out var boneParent)) return Fail("truncated bone parent", out error);
                info.Bones.Add(new MdlBone
                {
                    Name = bName,
                    ParentId = boneParent == 0xFFFFFFFFu ? -1 : (int)boneParent
                });
            }
            if (!r.U32(out var transformCount)) return Fail("truncated transform count", out error);
            // Transforms are kept only when there is one per bone and at least one bone; each is
            // 11 floats, or 44 bytes.
            if (transformCount == boneCount && boneCount > 0)
            {
                for (uint i = 0; i < transformCount; i++)
                {
                    var m = new float[11];
                    for (int k = 0; k < 11; k++)
                        if (!r.F32(out m[k])) return Fail("truncated bone transform", out error);
                    info.BoneTransforms.Add(m);
                }
                info.HasBoneTransforms = true;
            }
            else
            {
                // Otherwise the block is skipped at 44 bytes per entry. Clamping the count to
                // 0xFFFF keeps the int product from overflowing, since 65535 × 44 = 2,883,540.
                uint skip = Math.Min(transformCount, 0xFFFFu);
                if (!r.Skip((int)skip * 44)) return Fail("truncated transform block", out error);
                info.HasBoneTransforms = false;
            }
            // Ten floats of bounds are consumed and discarded.
            for (int i = 0; i < 10; i++)
                if (!r.F32(out _)) return Fail("truncated bounds block", out error);
            if (!r.U32(out var numMeshes)) return Fail("truncated mesh count", out error);
            info.MeshCount = numMeshes;
            if (!r.Skip(8)) return Fail("truncated post-mesh-count", out error);
            if (!r.Skip(12)) return Fail("truncated pre-tag block", out error);
            // The tag block may be absent; ReadOptionalTagBlock rewinds when it finds none, so the
            // next skip starts at the same place either way.
            ReadOptionalTagBlock(r, info);
            if (!r.Skip(20)) return Fail("truncated post-tag block", out error);
            if (!r.U32(out var count6)) return Fail("truncated unk6 count", out error);
            // A count of 0xFFFF or more reads no floats, so the next word is read straight after
            // the count.
            if (count6 > 0 && count6 < 0xFFFF)
                for (uint i = 0; i < count6; i++)
                    if (!r.F32(out _)) return Fail("truncated unk6 block", out error);
            if (!r.U32(out var stringCount)) return Fail("truncated string block count", out error);
            // Counts of 1,000,000 or more read no strings but still count as nonzero when the
            // buffer parser is chosen.
            if (stringCount > 0 && stringCount < 1000000)
                for (uint i = 0; i < stringCount; i++)
                {
                    if (!r.Strz(out var s, 8192)) return Fail("truncated hide region", out error);
                    info.HideRegions.Add(s);
                }
            // Each mesh record holds an ignored word, a name, two shine floats, 21 skipped bytes,
            // a self-illumination scale, three ignored words and a material count.
            for (uint i = 0; i < numMeshes; i++)
            {
                if (!r.U32(out _)) return Fail("truncated mesh record", out error);
                if (!r.Strz(out var meshName, 8192)) return Fail("truncated mesh name", out error);
                if (!r.F32(out var shine)) return Fail("truncated mesh floats", out error);
                if (!r.F32(out var shineRand)) return Fail("truncated mesh floats", out error);
                if (!r.Skip(21)) return Fail("truncated mesh block", out error);
                if (!r.F32(out var selfIllumScale)) return Fail("truncated mesh float", out error);
                for (int k = 0; k < 3; k++)
                    if (!r.U32(out _)) return Fail("truncated mesh words", out error);
                if (!r.U32(out var matCount)) return Fail("truncated material count", out error);
                var mesh = new MdlMesh { Name = meshName };
                // When the material count is 0 or at least 0xFFFF, the mesh is still added, with
                // no materials.
                if (matCount > 0 && matCount < 0xFFFF)
                    for (uint m = 0; m < matCount; m++)
                    {
                        var mat = new MdlMaterial();
                        if (!r.Strz(out var diffuse, 8192)) return Fail("truncated diffuse name", out error);
                        if (!r.Strz(out var specular, 8192)) return Fail("truncated specular name", out error);
                        if (!r.Strz(out var normalMap, 8192)) return Fail("truncated normal name", out error);
                        if (!r.Strz(out var envMap, 8192)) return Fail("truncated metallic name", out error);
                        if (!r.Strz(out var extra, 8192)) return Fail("truncated extra name", out error);
                        mat.Diffuse = diffuse;
                        mat.Specular = specular;
                        mat.Normal = normalMap;
                        mat.EnvironmentMap = envMap;
                        mat.SelfIllumination = extra;
                        mat.SpecularPowerMin = shine;
                        // Shine 20 with a random range of 12 gives a minimum of 20 and a maximum
                        // of 32.
                        mat.SpecularPowerMax = shine + shineRand;
                        mat.SelfIlluminationScale = selfIllumScale;
                        // The tail must be consumed before the next material's strings; the tail
                        // reader may also reposition at a tree boundary.
                        if (!SkipMaterialTail(r, info, i, numMeshes, m, matCount))
                            return Fail("truncated material tail", out error);
                        mesh.Materials.Add(mat);
                    }
                info.Meshes.Add(mesh);
            }
            // The foliage path takes precedence; without hide-region strings, the alternative
            // buffer layout is used.
            if (foliagePath)
                Engine_MdlFoliage.ParseBuffers(r, info);
            else if (stringCount > 0)
                Engine_MdlBuffers.ParseStandardBuffers(r, info);
            else
                Engine_MdlBuffers.ParseAltBuffers(r, info);
            return true;
        }

        /// <summary>
        /// Consumes the bytes between one material and the next. For models with a tree tag, at a
        /// mesh's last material it scans up to 1024 bytes ahead for the next record boundary
        /// instead of reading fixed fields.
        /// </summary>
        private static bool SkipMaterialTail(MdlReader r, MdlInfo info, uint meshIndex, uint meshCount,
            uint matIndex, uint matCount)
        {
            bool atTreeBoundary = false;
            if (info.HasTreeTag && matIndex + 1u == matCount)
            {
                int end = Math.Min(r.Length, r.Position + 1024);
                if (meshIndex + 1u < meshCount)
                {
                    // For a mesh that is not the last, it looks for 00 00 00 01 followed by an
                    // ASCII letter and places the position on the first zero; bytes 00 00 00 01
                    // 'B' at offset 500 give position 500.
                    for (int i = r.Position; i + 4 < end; i++)
                    {
                        if (r[i] == 0 && r[i + 1] == 0 && r[i + 2] == 0 && r[i + 3] == 1)
                        {
                            byte c = r[i + 4];
                            bool letter = c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z';
                            if (letter)
                            {
                                r.Position = i;
                                atTreeBoundary = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // For the last mesh, it looks for 01 00 00 00 00 at offsets i+2 to i+6, which
                    // leaves the position two bytes before the 01.
                    for (int i = r.Position; i + 7 <= end; i++)
                    {
                        if (r[i + 2] == 0x01 && r[i + 3] == 0 && r[i + 4] == 0 && r[i + 5] == 0 && r[i + 6] == 0)
                        {
                            r.Position = i;
                            atTreeBoundary = true;
                            break;
                        }
                    }
                }
            }
            // If no pattern turns up inside the window, the ordinary fixed tail below is read
            // instead.
            if (atTreeBoundary)
                return true;
            // The ordinary tail is three words, then one optional byte that is kept only when it
            // equals 0x01; any other value, or end of data, is rewound so the next read sees it.
            if (!r.U32(out _) || !r.U32(out _) || !r.U32(out _))
                return false;
            int savedPos = r.Position;
            if (r.U8(out var flagC))
            {
                if (flagC != 0x01)
                    r.Position = savedPos;
            }
            else
            {
                r.Position = savedPos;
            }
            return true;
        }

        /// <summary>
        /// Expects a count byte below 32, then that many tags, each starting with a letter,
        /// continuing with letters, digits or underscores, ending in NUL and followed by one extra
        /// byte. A count of 0 consumes only that byte; larger counts or any malformed tag rewind to
        /// the start. It must run before materials are read, because HasTreeTag switches on the
        /// boundary scan in SkipMaterialTail.
        /// </summary>
        private static void ReadOptionalTagBlock(MdlReader r, MdlInfo info)
        {
            int start = r.Position;
            if (!r.U8(out var probe)) { r.Position = start; return; }
            if (probe == 0) return;
            if (probe >= 32) { r.Position = start; return; }
            var tags = new List<string>(probe);
            bool ok = true;
            for (byte t = 0; t < probe && ok; t++)
            {
                // Validates the tag within at most 64 bytes before Strz consumes it; a tag with no
                // NUL inside that window fails.
                int scanEnd = Math.Min(r.Length, r.Position + 64);
                bool foundNul = false;
                for (int i = r.Position; i < scanEnd; i++)
                {
                    byte c = r[i];
                    // A NUL at the first byte means an empty tag, which fails.
                    if (c == 0) { foundNul = i > r.Position; break; }
                    bool letter = c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z';
                    bool wordChar = letter || (c >= '0' && c <= '9') || c == '_';
                    if (i == r.Position)
                    {
                        if (!letter) { foundNul = false; break; }
                        continue;
                    }
                    if (!wordChar) { foundNul = false; break; }
                }
                if (!foundNul) { ok = false; break; }
                if (!r.Strz(out var tag, 64)) { ok = false; break; }
                if (tag.Length == 0 || tag.Length > 32) { ok = false; break; }
                // Skips the single byte after each tag's NUL.
                if (!r.U8(out _)) { ok = false; break; }
                tags.Add(tag);
            }
            if (!ok) { r.Position = start; return; }
            foreach (var tag in tags)
                if (tag == "IsTree" || tag == "NewTree")
                    info.HasTreeTag = true;
        }

        /// <summary>
        /// Reads fixed offsets inside the MeshFile header. The core fields need 88 bytes and the
        /// gradient pair needs 98; shorter data leaves those fields unchanged.
        /// </summary>
        private static void ReadMovementBlock(byte[] data, MdlInfo info)
        {
            if (data.Length < 88) return;
            info.MeshKind = data[76];
            info.MovementMode = data[77];
            info.SphereCollisions = data[79] != 0;
            info.WindAmplitude = BigEndianSingle(data, 80);
            info.WindSpeed = BigEndianSingle(data, 84);
            if (data.Length >= 98)
            {
                info.NormalGradientTop = BigEndianSingle(data, 90);
                info.NormalGradientBottom = BigEndianSingle(data, 94);
            }
        }

        /// <summary>
        /// Assembles four bytes most-significant first and reinterprets the bits, so 3F 80 00 00
        /// gives 1.0f.
        /// </summary>
        private static float BigEndianSingle(byte[] data, int at)
        {
            int bits = (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            return BitConverter.Int32BitsToSingle(bits);
        }

        /// <summary>
        /// Lets each failed step set the message and return false in one expression.
        /// </summary>
        private static bool Fail(string message, out string error)
        {
            error = message;
            return false;
        }
    }
}
