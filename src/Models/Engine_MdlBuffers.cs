/*
 * Finds each mesh's vertex, index and submesh regions in an MDL byte stream and stores their
 * offsets and counts as MdlMeshBuffer entries in info.MeshBuffers; no vertex data is copied.
 * ParseStandardBuffers reads mesh 0 where the reader stands, then finds each later mesh by
 * scanning for a header pattern. ParseAltBuffers either walks name-tagged mesh blocks or, when no
 * name is found, searches for a header whose first field equals the mesh index. The reader's
 * Position is the only shared cursor: each helper leaves it past what it consumed, and the next
 * search starts there. Both entry points rely on info.MeshCount, and the alt path also on
 * info.Bones, being filled beforehand.
 */
using System;

namespace Peldelix.Models
{
    /// <summary>
    /// Buffer parsing for the MDL importer. Handles both the standard vertex/face header layout
    /// and the alternate layout.
    /// </summary>
    public static class Engine_MdlBuffers
    {
        /// <summary>
        /// Bytes per vertex on the standard path; ReadBuffer skips vertexCount times this.
        /// </summary>
        private const int VertexStride = 28;
        /// <summary>
        /// Upper bound on vertex counts; it also caps submesh counts in ReadBuffer and the header
        /// checks in SearchBufferById.
        /// </summary>
        private const uint MaxVertexCount = 65535;
        /// <summary>
        /// With 2 bytes per index, this bound keeps the Skip length within int, at 8,000,000 bytes
        /// at most.
        /// </summary>
        private const uint MaxIndexCount = 4000000;
        /// <summary>
        /// Bytes per vertex on the alt path.
        /// </summary>
        private const int AltVertexStride = 20;

        public static void ParseStandardBuffers(MdlReader r, MdlInfo info)
        {
            // Mesh 0 is read in place; if that fails, the call adds nothing.
            if (!ReadBuffer(r, info, 0)) return;

            int afterMesh0 = r.Position;
            int searchStart = afterMesh0;

            for (uint mi = 1; mi < info.MeshCount; mi++)
            {
                bool found = false;
                for (int p = searchStart; p + 4 <= r.Length; p++)
                {
                    uint v = (uint)((r[p] << 24) | (r[p + 1] << 16) | (r[p + 2] << 8) | r[p + 3]);
                    // A match is a 0xFFFFFFFF word, read big-endian, whose preceding 24 bytes
                    // start with three zero bytes and a nonzero fourth. Those 24 bytes span
                    // ReadBuffer's six header fields, so the marker is the first submesh record's
                    // region field and p - 24 is the header start.
                    if (v == 0xFFFFFFFF && p >= 24 &&
                        r[p - 24] == 0 && r[p - 23] == 0 && r[p - 22] == 0 && r[p - 21] >= 1)
                    {
                        r.Position = p - 24;
                        found = true;
                        break;
                    }
                }

                // The fallback always lands 9 bytes past the end of mesh 0, whichever mesh is
                // being sought.
                if (!found) r.Position = afterMesh0 + 9;

                if (!ReadBuffer(r, info, mi)) return;
                // The next search resumes after the trailing 16-byte-per-vertex block that
                // ReadBuffer skipped.
                searchStart = r.Position;
            }
        }

        public static void ParseAltBuffers(MdlReader r, MdlInfo info)
        {
            // The start position is kept so that the index search for mesh 0 can rescan bytes
            // consumed by the name probe below.
            int searchAnchor = r.Position;
            bool hasNames = false;

            if (r.Position < r.Length)
            {
                byte b0 = r[r.Position];
                // A printable first byte suggests a name string. It is confirmed only when the
                // next flag byte is 0x01; otherwise the reader rewinds to mark.
                if (b0 >= 0x20 && b0 < 0x7F)
                {
                    int mark = r.Position;
                    if (r.Strz(out _, 8192))
                    {
                        hasNames = true;
                        if (r.U8(out byte flag))
                        {
                            if (flag != 0x01)
                            {
                                hasNames = false;
                                r.Position = mark;
                            }
                            else if (!r.U32(out _) || !r.U32(out _)) return;
                        }
                    }
                }
            }

            for (uint mi = 0; mi < info.MeshCount; mi++)
            {
                if (!hasNames)
                {
                    // A placeholder holding only MeshIndex keeps one entry per mesh when no header
                    // matches.
                    if (!SearchBufferById(r, info, mi, searchAnchor))
                        info.MeshBuffers.Add(new MdlMeshBuffer { MeshIndex = mi });
                    continue;
                }

                // The first name block was consumed above, so later named meshes are found by
                // scanning for the next name followed by 0x01.
                if (mi > 0 && !SeekNextAltMesh(r)) return;

                if (!r.U32(out _)) return;
                if (!r.U32(out uint faceCount)) return;
                if (!r.U32(out uint vertCount)) return;
                // 40 header bytes between the vertex count and the two probe words are skipped
                // unread.
                if (!r.Skip(40)) return;
                if (!r.U32(out uint alt1)) return;
                if (!r.U32(out uint alt2)) return;

                uint submeshCount;
                // If alt2 is 0xFFFFFFFF and alt1 is under 256, alt1 is the submesh count and alt2
                // the first record's region marker, so the reader steps back 4 to reread it; e.g.
                // alt1 = 3 gives three records. Otherwise one submesh is assumed and the scan
                // below looks further on.
                if (alt2 != 0xFFFFFFFF || alt1 >= 256)
                {
                    submeshCount = 1;
                }
                else
                {
                    r.Position -= 4;
                    submeshCount = alt1;
                }

                bool aligned = false;
                // The window spans at most 1000 bytes and is capped at Length - 4 so s + 3 stays
                // in range. If no marker lies within it, the whole parse ends.
                int searchEnd = Math.Min(r.Length - 4, r.Position + 1000);
                for (int s = r.Position; s <= searchEnd; s++)
                {
                    if ((uint)((r[s] << 24) | (r[s + 1] << 16) | (r[s + 2] << 8) | r[s + 3]) == 0xFFFFFFFF)
                    {
                        r.Position = s;
                        aligned = true;
                        break;
                    }
                }
                if (!aligned) return;

                var buf = new MdlMeshBuffer
                {
                    VertexCount = vertCount,
                    FaceCount = faceCount,
                    MeshIndex = mi,
                    IsAltPath = true,
                };

                // Each record is 41 bytes: region, flags, one skipped byte, face count, start
                // index and six skipped floats. Only the low byte of flags is kept, as the
                // material index.
                for (uint s = 0; s < submeshCount; s++)
                {
                    if (!r.U32(out uint region)) return;
                    if (!r.U32(out uint matFlags)) return;
                    if (!r.U8(out _)) return;
                    if (!r.U32(out uint faces)) return;
                    if (!r.U32(out uint startIdx)) return;
                    for (int bi = 0; bi < 6; bi++) if (!r.F32(out _)) return;

                    buf.SubMeshes.Add(new MdlSubMesh
                    {
                        RegionIndex = region,
                        MaterialIndex = (byte)(matFlags & 0xFF),
                        FaceCount = faces,
                        StartIndex = startIdx,
                    });
                }

                // These limits are checked after the submesh table is read. Exceeding one abandons
                // this mesh and all later ones without adding buf; the limits also keep the int
                // products below in range.
                if (vertCount > MaxVertexCount || faceCount > MaxIndexCount) return;

                if (vertCount > 0)
                {
                    buf.VertexOffset = r.Position;
                    if (!r.Skip((int)vertCount * AltVertexStride)) return;
                }

                if (faceCount > 0)
                {
                    buf.FaceOffset = r.Position;
                    if (!r.Skip((int)faceCount * 2)) return;
                }

                if (vertCount > 0)
                {
                    // The trailing block is 16 bytes per vertex plus 4; e.g. 100 vertices give
                    // 1604.
                    int pad = (int)vertCount * 16 + 4;
                    bool isLast = (mi + 1 == info.MeshCount);

                    // With bones, the 16-byte block is recorded when it fits but is not skipped,
                    // so the next mesh is found by SeekNextAltMesh's scan.
                    if (info.Bones.Count > 0)
                    {
                        if (r.Position + vertCount * 16L <= r.Length)
                        {
                            buf.UvBufferOffset = r.Position;
                            buf.UvBufferStride = 16;
                        }
                    }
                    else if (!isLast)
                    {
                        // Without bones, the position of the next header decides. A header right
                        // here means no trailing block, one 4 bytes ahead means padding only, and
                        // one pad bytes ahead means a block to record and skip. If none matches,
                        // the reader stays put.
                        if (!LooksLikeMeshHeader(r, r.Position))
                        {
                            if (r.Position + 4 <= r.Length && LooksLikeMeshHeader(r, r.Position + 4))
                            {
                                r.Skip(4);
                            }
                            else if (r.Position + pad <= r.Length && LooksLikeMeshHeader(r, r.Position + pad))
                            {
                                buf.UvBufferOffset = r.Position;
                                buf.UvBufferStride = 16;
                                r.Skip(pad);
                            }
                        }
                    }
                    else if (r.Position + pad <= r.Length)
                    {
                        // The last mesh has no following header to test, so the block is recorded
                        // whenever pad bytes remain.
                        buf.UvBufferOffset = r.Position;
                        buf.UvBufferStride = 16;
                    }
                }

                info.MeshBuffers.Add(buf);
            }
        }

        private static bool SearchBufferById(MdlReader r, MdlInfo info, uint meshIndex, int anchor)
        {
            // Mesh 0 scans from the anchor if the reader has moved past it. Later meshes continue
            // from wherever the previous read left the reader.
            int scanStart = (meshIndex == 0 && anchor < r.Position) ? anchor : r.Position;
            for (int q = scanStart; q + VertexStride <= r.Length; q++)
            {
                // The first field must equal the mesh index. The offsets follow ReadBuffer's
                // layout: +8 is the third skipped field, +12 the index count, +16 the vertex
                // count, +20 the submesh count and +24 the first submesh's region field.
                if (Read32(r, q) != meshIndex) continue;

                uint s = Read32(r, q + 8), t = Read32(r, q + 12), u = Read32(r, q + 16);
                uint v = Read32(r, q + 20);
                if (s >= MaxVertexCount || t > MaxIndexCount || u >= MaxVertexCount) continue;
                // At most 255 submeshes, and any nonzero count must be followed by a 0xFFFFFFFF
                // region marker.
                if (v >= 256 || (v > 0 && Read32(r, q + 24) != 0xFFFFFFFF)) continue;

                r.Position = q;
                // The first match is final; if ReadBuffer fails there, the scan does not go on.
                return ReadBuffer(r, info, meshIndex);
            }
            return false;
        }

        /// <summary>
        /// Reads big-endian with no bounds check. SearchBufferById's loop bound keeps every read
        /// inside the data.
        /// </summary>
        private static uint Read32(MdlReader r, int at)
            => (uint)((r[at] << 24) | (r[at + 1] << 16) | (r[at + 2] << 8) | r[at + 3]);
        
        private static bool SeekNextAltMesh(MdlReader r)
        {
            // Any printable byte starts a candidate. A flag other than 0x01 restarts the scan one
            // byte later, but a failed string or flag read ends it with false.
            for (int p = r.Position; p < r.Length; p++)
            {
                byte b = r[p];
                if (b < 0x20 || b >= 0x7F) continue;

                r.Position = p;
                if (!r.Strz(out _, 8192)) return false;
                if (!r.U8(out byte flag)) return false;

                if (flag == 0x01)
                {
                    // Skipping the two words after the flag leaves the reader at the mesh header
                    // that ParseAltBuffers reads next.
                    return r.U32(out _) && r.U32(out _);
                }
                r.Position = p + 1;
            }
            return false;
        }

        private static bool LooksLikeMeshHeader(MdlReader r, int at)
        {
            if (at >= r.Length) return false;

            byte first = r[at];
            if (first < 0x20 || first >= 0x7F) return false;

            // Accepts 1 to 32 printable bytes ending in a zero byte within 64 bytes and followed
            // by 0x01, the same shape SeekNextAltMesh consumes. For example, five letters, then
            // 0x00, then 0x01 returns true.
            int end = Math.Min(r.Length, at + 64);
            int p = at;
            while (p < end && r[p] != 0)
            {
                byte b = r[p];
                if (b < 0x20 || b >= 0x7F) return false;
                p++;
            }
            if (p >= end || r[p] != 0) return false;
            if (p == at || p - at > 32) return false;
            if (p + 1 >= r.Length) return false;

            return r[p + 1] == 0x01;
        }

        private static bool ReadBuffer(MdlReader r, MdlInfo info, uint meshIndex)
        {
            // The header is six 4-byte fields: three skipped, then index count, vertex count and
            // submesh count.
            if (!r.U32(out _) || !r.U32(out _) || !r.U32(out _)) return false;
            if (!r.U32(out uint indexCount)) return false;
            if (!r.U32(out uint vertexCount)) return false;
            if (!r.U32(out uint subMeshCount)) return false;

            var buf = new MdlMeshBuffer
            {
                VertexCount = vertexCount,
                FaceCount = indexCount,
                MeshIndex = meshIndex,
            };

            // A count of zero, or of 65535 or more, skips the table, so vertex data is taken to
            // start right after the header.
            if (subMeshCount > 0 && subMeshCount < MaxVertexCount)
            {
                for (uint s = 0; s < subMeshCount; s++)
                {
                    if (!r.U32(out uint regionIdx)) return false;
                    if (!r.U32(out uint matFlags)) return false;
                    if (!r.U8(out _)) return false;
                    if (!r.U32(out uint faces)) return false;
                    if (!r.U32(out uint startIdx)) return false;
                    for (int bi = 0; bi < 6; bi++) if (!r.F32(out _)) return false;

                    buf.SubMeshes.Add(new MdlSubMesh
                    {
                        RegionIndex = regionIdx,
                        MaterialIndex = (byte)(matFlags & 0xFF),
                        FaceCount = faces,
                        StartIndex = startIdx,
                    });
                }
            }

            // Failing these limits returns false after the table was read, and buf is not added.
            if (vertexCount > MaxVertexCount || indexCount > MaxIndexCount) return false;

            if (vertexCount > 0)
            {
                buf.VertexOffset = r.Position;
                if (!r.Skip((int)vertexCount * VertexStride)) return false;
            }
            if (indexCount > 0)
            {
                buf.FaceOffset = r.Position;
                if (!r.Skip((int)indexCount * 2)) return false;
            }
            // The trailing 16 bytes per vertex are skipped without being recorded; e.g. 100
            // vertices and 300 indices consume 2800 + 600 + 1600 bytes past the table.
            if (vertexCount > 0 && !r.Skip((int)vertexCount * 16)) return false;

            // The entry is added only on success, so MeshBuffers holds only meshes that were read
            // in full.
            info.MeshBuffers.Add(buf);
            return true;
        }
    }
}
