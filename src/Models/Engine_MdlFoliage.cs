using System;
using System.Collections.Generic;

namespace Peldelix.Models
{
    /// <summary>
    /// Foliage MDL files (tree leaves, bushes…). Their mesh directory is a
    /// flat run of vertex-streams per index-stream.
    /// </summary>
    public static class Engine_MdlFoliage
    {
        /// <summary>Foliage MDL paths live under …/foliage/.</summary>
        public static bool IsFoliagePath(string path)
        {
            if (path.Length == 0) return false;
            // Backslashes become forward slashes so that paths using either separator match the
            // same folder test.
            var p = path.Replace('\\', '/');
            return p.Contains("/foliage/", StringComparison.OrdinalIgnoreCase)
                || p.StartsWith("foliage/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks the whole foliage mesh-data block, positioning every mesh
        /// buffer's vertex/index offsets.
        /// </summary>
        public static void ParseBuffers(MdlReader r, MdlInfo info)
        {
            // The class tag comes before the u16, so it has to be read first. If the u16 read
            // fails, no buffers are added at all.
            bool classTagged = ReadClassTag(r);
            if (!r.U16(out _)) return;

            // This only peeks. Both parsers start reading at the part-count byte.
            if (IsTreeFoliage(r))
                ParseTreeBuffers(r, info);
            else
                ParseGroundBuffers(r, info, classTagged);
        }

        /// <summary>
        /// Some foliage files open the block with a class tag: a short
        /// NUL-terminated printable name starting with a letter, followed by
        /// three bytes. Reports whether a tag was read and left the reader
        /// past it; otherwise the reader is restored.
        /// </summary>
        private static bool ReadClassTag(MdlReader r)
        {
            if (r.Position >= r.Length) return false;
            byte first = r[r.Position];
            // Anything other than an ASCII letter means no tag, and the reader is left where it
            // was.
            if (!((first >= 'A' && first <= 'Z') || (first >= 'a' && first <= 'z')))
                return false;
            int start = r.Position;
            // Scan <=64 bytes for a short printable NUL-terminated run.
            int end = Math.Min(r.Length, r.Position + 64);
            bool found = false;
            int i;
            for (i = r.Position; i < end; i++)
            {
                byte c = r[i];
                // A NUL in the first byte does not count as a tag, because at least one character
                // is required.
                if (c == 0) { found = i > r.Position; break; }
                // Any control or non-ASCII byte ends the scan with found still false.
                if (c < 0x20 || c >= 0x7F) break;
            }
            // Every step must succeed. On any failure the reader goes back to start, so the caller
            // parses from the same byte as if no tag were present.
            if (!found || !r.Strz(out _, 64) || r.Position + 3 > r.Length || !r.Skip(3))
            {
                r.Position = start;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tree foliage buffers open with a part count of 1 followed by a
        /// u32 that is always 0.
        /// </summary>
        private static bool IsTreeFoliage(MdlReader r)
        {
            int save = r.Position;
            bool tree = false;
            // The reader is restored whether or not this matches.
            if (r.U8(out byte parts) && parts == 1 && r.U32(out uint first) && first == 0)
                tree = true;
            r.Position = save;
            return tree;
        }

        private static void ParseTreeBuffers(MdlReader r, MdlInfo info)
        {
            // Consumes the part-count byte. The zero u32 is then the first of the four fields that
            // ReadCounts reads.
            if (!r.U8(out _)) return;
            for (uint m = 0; m < info.MeshCount; m++)
            {
                if (!ReadCounts(r, out uint indices, out uint vertices)) return;
                var mb = new MdlMeshBuffer
                {
                    VertexCount = vertices, VertexOffset = r.Position, MeshIndex = m,
                    IsFoliagePath = true, FoliageVertexStride = 36,
                };
                // Only counts from 1 to 99999 move the reader. Each vertex is 36 bytes in the
                // first stream.
                if (vertices > 0 && vertices < 100000 && !r.Skip((int)vertices * 36)) return;
                mb.FaceCount = indices;
                mb.FaceOffset = r.Position;
                // Indices are 2 bytes each.
                if (indices > 0 && indices < 100000 && !r.Skip((int)indices * 2)) return;
                // 16 more bytes per vertex, then 2 padding bytes
                // between buffers except after the last one.
                if (vertices > 0 && vertices < 100000 && !r.Skip((int)vertices * 16)) return;
                if (m + 1 < info.MeshCount && !r.Skip(2)) return;
                // The buffer is added only after every skip succeeds. A failed skip drops this
                // mesh and every later one.
                info.MeshBuffers.Add(mb);
            }
        }

        private static void ParseGroundBuffers(MdlReader r, MdlInfo info, bool hasClassTag)
        {
            for (uint m = 0; m < info.MeshCount; m++)
            {
                if (!ReadCounts(r, out uint indices, out uint vertices)) return;
                // Both counts must be between 1 and 199999.
                bool plausible = vertices > 0 && vertices < 200000 && indices > 0 && indices < 200000;
                // The sum is done in long so the bound check cannot overflow. For example, 1000
                // vertices and 3000 indices need 48000 + 6000 = 54000 bytes.
                bool fits = plausible && r.Position + (long)vertices * 48 + (long)indices * 2 <= r.Length;

                // Implausible counts end the walk. Every remaining mesh, this one included, gets
                // an empty placeholder.
                if (!plausible) { AddEmptyFrom(info, m); return; }

                int vertexOffset = 0, faceOffset = 0, stride = 0;
                var subMeshes = new List<MdlSubMesh>();

                // The plain layout has 48-byte vertices followed by u16 indices. Untagged files
                // use it only when it fits; otherwise stride stays 0 and the walk stops.
                if (fits && !hasClassTag)
                {
                    vertexOffset = r.Position;
                    if (!r.Skip((int)vertices * 48)) return;
                    faceOffset = r.Position;
                    if (!r.Skip((int)indices * 2)) return;
                    stride = 48;
                }
                if (stride == 0 && hasClassTag)
                {
                    int classTagStart = r.Position;
                    if (TryReadClassTagMesh(r, vertices, indices, subMeshes,
                        out vertexOffset, out faceOffset))
                    {
                        stride = 20;
                    }
                    else
                    {
                        // Record layout not found: fall back to the plain layout.
                        r.Position = classTagStart;
                        // Drops any records collected before the attempt failed.
                        subMeshes.Clear();
                        if (fits)
                        {
                            vertexOffset = r.Position;
                            if (!r.Skip((int)vertices * 48)) return;
                            faceOffset = r.Position;
                            if (!r.Skip((int)indices * 2)) return;
                            stride = 48;
                        }
                        else
                        {
                            // Neither layout fits. The counts are kept with stride 0 and no face
                            // offset, and the later meshes get empty placeholders.
                            info.MeshBuffers.Add(new MdlMeshBuffer
                            {
                                VertexCount = vertices, VertexOffset = classTagStart,
                                FaceCount = indices, MeshIndex = m,
                                IsFoliagePath = true, FoliageVertexStride = 0,
                            });
                            AddEmptyFrom(info, m + 1);
                            return;
                        }
                    }
                }
                // Reached only for untagged files whose plain layout does not fit. This mesh and
                // all later ones are left out.
                if (stride == 0) return;

                var mb = new MdlMeshBuffer
                {
                    VertexCount = vertices, VertexOffset = vertexOffset,
                    FaceCount = indices, FaceOffset = faceOffset, MeshIndex = m,
                    IsFoliagePath = true, FoliageVertexStride = stride,
                };
                mb.SubMeshes.AddRange(subMeshes);
                info.MeshBuffers.Add(mb);
                // 2 padding bytes between buffers, except after the last one.
                if (!hasClassTag && m + 1 < info.MeshCount && !r.Skip(2)) return;
            }
        }

        /// <summary>
        /// Class-tagged mesh records: a 40-byte header, the submesh count,
        /// per submesh two u32 values, a material byte, u32 face count,
        /// u32 start index and a 24-byte tail; then the vertex stream
        /// (20 bytes per vertex) and 2 bytes per index.
        /// </summary>
        private static bool TryReadClassTagMesh(MdlReader r, uint vertexCount, uint indexCount,
            List<MdlSubMesh> subMeshes, out int vertexOffset, out int faceOffset)
        {
            vertexOffset = faceOffset = 0;
            // The 44 bytes cover the 40-byte header plus the u32 submesh count.
            if (r.Position + 44 > r.Length || !r.Skip(40)) return false;
            // Zero submeshes, or more than 64, means this is not the record layout.
            if (!r.U32(out uint submeshCount) || submeshCount == 0 || submeshCount > 64) return false;
            // Sanity before trusting anything: the file must be this long.
            long needed = submeshCount * (4 + 4 + 1 + 4 + 4 + 24L) + (long)vertexCount * 20 + (long)indexCount * 2;
            // Each submesh record is 4+4+1+4+4+24 = 41 bytes. For example, 2 submeshes, 100
            // vertices and 300 indices need 82 + 2000 + 600 = 2682 bytes.
            if (r.Position + needed > r.Length) return false;
            for (uint sm = 0; sm < submeshCount; sm++)
            {
                if (!r.U32(out uint indexBias) || !r.U32(out uint vertexBias)
                    || !r.U8(out byte materialIndex) || !r.U32(out uint indexCount2)
                    || !r.U32(out uint startIndex) || !r.Skip(24))
                    return false;
                subMeshes.Add(new MdlSubMesh
                {
                    FaceCount = indexCount2,
                    StartIndex = startIndex,
                    MaterialIndex = materialIndex,
                });
            }
            vertexOffset = r.Position;
            // The vertex stream follows directly after the last submesh record.
            if (!r.Skip((int)vertexCount * 20)) return false;
            faceOffset = r.Position;
            if (!r.Skip((int)indexCount * 2)) return false;
            return true;
        }

        private static bool ReadCounts(MdlReader r, out uint indexCount, out uint vertexCount)
        {
            indexCount = vertexCount = 0;
            // The first two u32 are skipped. The index count comes before the vertex count.
            if (!r.U32(out _) || !r.U32(out _) || !r.U32(out indexCount) || !r.U32(out vertexCount))
                return false;
            return true;
        }

        private static void AddEmptyFrom(MdlInfo info, uint firstMesh)
        {
            for (uint m = firstMesh; m < info.MeshCount; m++)
                info.MeshBuffers.Add(new MdlMeshBuffer { MeshIndex = m, IsFoliagePath = true, FoliageVertexStride = 0 });
        }

        /// <summary>
        /// Decodes a foliage vertex stream into positions + uv0 (+ normals).
        /// </summary>
        public static bool TryDecodeVertices(byte[] data, MdlMeshBuffer mb,
                                             out float[] positions, out float[] uvs, out float[]? normals)
        {
            positions = Array.Empty<float>();
            uvs = Array.Empty<float>();
            normals = null;
            // Stride 0 is decoded as the 48-byte layout.
            int stride = mb.FoliageVertexStride == 0 ? 48 : mb.FoliageVertexStride;
            switch (stride)
            {
                case 20: // pos3 f16, packed normal u32 at 8, uv f16 at 12
                case 36: // pos3 f16, packed normal u32 at 8, uv f16 at 12
                case 48: // classic: pos3 f32, normal3 f32, uv2 f32
                {
                    // The check is done in long so a large count cannot wrap to a negative end.
                    if (mb.VertexOffset + (long)mb.VertexCount * stride > data.Length) return false;
                    positions = new float[(int)mb.VertexCount * 3];
                    uvs = new float[(int)mb.VertexCount * 2];
                    // The 48-byte layout stores authored normals as big-endian f32, so no
                    // plausibility check is applied.
                    if (stride == 48)
                    {
                        normals = new float[(int)mb.VertexCount * 3];
                        for (uint i = 0; i < mb.VertexCount; i++)
                        {
                            int o = mb.VertexOffset + (int)i * 48;
                            for (int a = 0; a < 3; a++)
                            {
                                positions[i * 3 + a] = ReadF32(data, o + a * 4);
                                normals[i * 3 + a] = ReadF32(data, o + 12 + a * 4);
                            }
                            uvs[i * 2 + 0] = ReadF32(data, o + 24);
                            uvs[i * 2 + 1] = ReadF32(data, o + 28);
                        }
                        return true;
                    }
                    // The 20- and 36-byte layouts share the same first 16 bytes. Any bytes after
                    // that are not read.
                    normals = new float[(int)mb.VertexCount * 3];
                    // Example: 1000 vertices need at least 900 near-unit normals for the normals
                    // to be kept.
                    int unitNormals = 0;
                    for (uint i = 0; i < mb.VertexCount; i++)
                    {
                        int o = mb.VertexOffset + (int)i * stride;
                        positions[i * 3 + 0] = ReadHalf(data, o + 0);
                        positions[i * 3 + 1] = ReadHalf(data, o + 2);
                        positions[i * 3 + 2] = ReadHalf(data, o + 4);
                        uvs[i * 2 + 0] = ReadHalf(data, o + 12);
                        uvs[i * 2 + 1] = ReadHalf(data, o + 14);
                        var (nx, ny, nz) = MdlReader.DecodeNormal_11_11_10(MdlReader.ReadU32BE(data, o + 8));
                        float len = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
                        // Counted before normalising, so the test judges the raw decode.
                        if (len > 0.8f && len < 1.2f) unitNormals++;
                        // A zero-length normal stays zero instead of dividing by zero.
                        if (len > 1e-6f) { nx /= len; ny /= len; nz /= len; }
                        normals[i * 3 + 0] = nx;
                        normals[i * 3 + 1] = ny;
                        normals[i * 3 + 2] = nz;
                    }
                    // Fewer than 90% unit-length packed normals means the
                    // decode doesn't fit this asset; leave the normals off.
                    if (unitNormals < mb.VertexCount * 9u / 10) normals = null;
                    return true;
                }
            }
            // Any other stride is rejected. The outputs stay empty and normals stays null.
            return false;
        }

        /// <summary>
        /// Halves are stored big-endian.
        /// </summary>
        private static float ReadHalf(byte[] data, int at) =>
            MdlReader.HalfToFloat((ushort)((data[at] << 8) | data[at + 1]));

        /// <summary>
        /// Assembles a big-endian f32 regardless of host byte order.
        /// </summary>
        private static float ReadF32(byte[] data, int at) =>
            BitConverter.Int32BitsToSingle((data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3]);
    }
}
