using System;
using System.Collections.Generic;
using System.IO;

namespace Peldelix.Models;

/// <summary>Writes changes back into a model file: vertices and indices in place, a resized
/// mesh buffer, and the material texture-path tables.</summary>
public static class Engine_MdlWriter
{
    public const float RebuiltClusterOffset = 0f;

    /// <summary>The refusal given for a model whose buffers were repacked from the planar layout.</summary>
    private const string RepackedRefusal =
        "this model's buffers were repacked from Fable 3's planar layout; only its vertices can be rewritten, " +
        "at the same counts, in place in its planar blocks";

    /// <summary>The largest magnitude a FLOAT16 holds (0x7BFF).</summary>
    private const float HalfMax = 65504f;

    /// <summary>
    /// A rigid vertex holds the position at 0-7, the normal at 8-11, the UV at 12-15 and the
    /// tangent at 16-19.
    /// </summary>
    public const int RigidStride = 20;
    /// <summary>
    /// In a skinned vertex, bone indices at 12-15 and weights at 16-19 push the UV to 20 and the
    /// tangent to 24.
    /// </summary>
    public const int SkinnedStride = 28;
    public const int TreeStride = 36;

    /// <summary>The size of each section word-block.</summary>
    public const int SectionSize = 41;

    /// <summary>The header's length; the body starts here.</summary>
    public const int BodyStart = 104;
    /// <summary>
    /// A rigid record holds a box min and max (24 bytes), then a sphere centre and radius (16
    /// bytes).
    /// </summary>
    public const int RigidRecordBoundsBytes = 40;
    public const int SecondStreamSetBytes = 16;
    public const uint NoHideRegion = uint.MaxValue;
    public const byte TriangleListSection = 0;

    /// <summary>The vertex stride of a buffer.</summary>
    public static int StrideFor(MdlMeshBuffer buffer) =>
        buffer.IsEngineSkinned ? SkinnedStride
        : buffer.IsEngineTree ? TreeStride
        : RigidStride;

    /// <summary>Where a part's texture coordinates sit within its vertex.</summary>
    public static int UvOffsetFor(MdlMeshBuffer buffer) => buffer.IsEngineSkinned ? RigidStride : 0 + 12;

    /// <summary>Where a part's tangent word sits within its vertex.</summary>
    public static int TangentOffsetFor(MdlMeshBuffer buffer) => buffer.IsEngineSkinned ? 24 : 0 + SecondStreamSetBytes;

    /// <summary>Rewrites a Fable 3 model's vertices in place in its own planar blocks.
    ///
    /// Positions are written as FLOAT16, normals as 11_11_10 and tangents as DEC3N.
    /// Counts never change, so no offset or length moves; UVs and indices stay the
    /// template's. Parts without a vertex stream of their own are refused.</summary>
    public static bool TryRewritePlanarVertices(
        byte[] original, MdlInfo info, System.Collections.Generic.IReadOnlyList<MdlGeometryEdit> edits,
        out byte[] result, out string error)
    {
        result = original;
        error = string.Empty;
        // Both the parse and the bytes themselves must show the version 46 or 47 format.
        if (info.Body == null || !Engine_MdlEngine47.IsMeshFile47(original))
        {
            error = "not a Fable 3 MeshFile (version 46 or 47) parsed from these bytes";
            return false;
        }

        // A part named twice would be written twice, with the later edit winning. It is refused
        // instead.
        var done = new System.Collections.Generic.HashSet<int>();
        var planars = new Engine_MdlEngine47.PlanarStreams[edits.Count];
        for (var e = 0; e < edits.Count; e++)
        {
            var edit = edits[e];
            if (edit.BufferIndex < 0 || edit.BufferIndex >= info.MeshBuffers.Count)
            {
                error = $"this model has {info.MeshBuffers.Count} part(s) in LOD 0; there is no part {edit.BufferIndex}";
                return false;
            }

            if (!done.Add(edit.BufferIndex))
            {
                error = $"part {edit.BufferIndex} is edited twice";
                return false;
            }

            // This path writes only positions, normals and tangents. Any UV or index data is
            // refused rather than dropped.
            if (edit.Uvs.Length != 0 || edit.Indices.Length != 0)
            {
                error = $"part {edit.BufferIndex}: UVs and indices stay the template's; only positions, normals and tangents are rewritten";
                return false;
            }

            var buffer = info.MeshBuffers[edit.BufferIndex];
            // A part is refused if it shares LOD 0's stream, lacks a position or normal block, or
            // records a count other than the parse's.
            if (!Engine_MdlEngine47.TryGetPlanarStreams(buffer, out var planar) ||
                planar.SharesLod0Stream || planar.PositionOffset < 0 || planar.NormalOffset < 0 ||
                planar.VertexCount != (long)buffer.VertexCount)
            {
                error = $"part {edit.BufferIndex} has no vertex stream of its own recorded in this file";
                return false;
            }

            var count = planar.VertexCount;
            if ((edit.Positions.Length != 0 && edit.Positions.Length != count * 3) ||
                (edit.Normals.Length != 0 && edit.Normals.Length != count * 3) ||
                (edit.Tangents.Length != 0 && edit.Tangents.Length != count * 4))
            {
                error = $"part {edit.BufferIndex} holds {count} vertices; the replacement states {edit.Positions.Length / 3} positions, {edit.Normals.Length / 3} normals and {edit.Tangents.Length / 4} tangents. A Fable 3 model is rewritten at its own counts.";
                return false;
            }

            foreach (var p in edit.Positions)
            {
                // A magnitude past 65504 would become an infinity in FloatToHalf, so it is
                // refused. NaN and infinities are refused likewise.
                if (!float.IsFinite(p) || MathF.Abs(p) > HalfMax)
                {
                    error = $"part {edit.BufferIndex}: a position of {p} does not fit a FLOAT16";
                    return false;
                }
            }

            // The last position needs only its six FLOAT16 bytes, not a whole stride. Each normal
            // block is 8 bytes.
            if (!Fits(original, planar.PositionOffset, (long)(count - 1) * planar.PositionStride + 6) ||
                !Fits(original, planar.NormalOffset, (long)count * 8))
            {
                error = $"part {edit.BufferIndex}'s vertex blocks run past the end of the file";
                return false;
            }

            planars[e] = planar;
        }

        // Every part is checked before this clone, so a refusal leaves no part half-written, and
        // result stays the original.
        var next = (byte[])original.Clone();
        for (var e = 0; e < edits.Count; e++)
        {
            var edit = edits[e];
            var planar = planars[e];
            for (var v = 0; v < planar.VertexCount; v++)
            {
                if (edit.Positions.Length != 0)
                {
                    var o = planar.PositionOffset + v * planar.PositionStride;
                    WriteHalf(next, o, edit.Positions[v * 3]);
                    WriteHalf(next, o + 2, edit.Positions[v * 3 + 1]);
                    WriteHalf(next, o + 4, edit.Positions[v * 3 + 2]);
                }

                // The normal and the tangent share one 8-byte block per vertex: normal at +0,
                // tangent at +4. An empty array keeps the stored word.
                var n = planar.NormalOffset + v * 8;
                if (edit.Normals.Length != 0)
                    WriteU32(next, n, EncodeNormal_11_11_10(edit.Normals[v * 3], edit.Normals[v * 3 + 1], edit.Normals[v * 3 + 2]));
                if (edit.Tangents.Length != 0)
                {
                    WriteU32(next, n + 4, EncodeTangent_DEC3N(edit.Tangents[v * 4], edit.Tangents[v * 4 + 1], edit.Tangents[v * 4 + 2], edit.Tangents[v * 4 + 3]));
                }
            }
        }

        result = next;
        return true;
    }

    /// <summary>Rewrites a mesh buffer's vertices and indices in place, at the same counts.
    ///
    /// Refused for a model whose buffers were repacked from the planar layout. UVs,
    /// normals and tangents travel with the vertex, so a replacement may carry them.</summary>
    public static bool TryReplaceGeometry(
        byte[] original, MdlInfo info, MdlGeometryEdit edit, out byte[] result, out string error)
    {
        result = original;
        error = string.Empty;
        if (info.Body != null) { error = RepackedRefusal; return false; }
        if (edit.BufferIndex < 0 || edit.BufferIndex >= info.MeshBuffers.Count)
        {
            error = $"this model has {info.MeshBuffers.Count} mesh buffer(s); there is no buffer {edit.BufferIndex}";
            return false;
        }

        // An empty array means the channel is left as it is.
        var buffer = info.MeshBuffers[edit.BufferIndex];
        var stride = StrideFor(buffer);
        var vertexCount = (int)buffer.VertexCount;
        var indexCount = (int)buffer.FaceCount;

        if (edit.Positions.Length != 0 && edit.Positions.Length != vertexCount * 3)
        {
            error = $"this buffer holds {vertexCount} vertices; the replacement has {edit.Positions.Length / 3}. " +
                    "Vertex and index counts are stated in the part of " +
                    "the file this does not rewrite, so a replacement keeps the same topology.";
            return false;
        }
        if (edit.Indices.Length != 0 && edit.Indices.Length != indexCount)
        {
            error = $"this buffer holds {indexCount} indices; the replacement has {edit.Indices.Length}.";
            return false;
        }
        if ((edit.Uvs.Length != 0 && edit.Uvs.Length < vertexCount * 2) ||
            (edit.Normals.Length != 0 && edit.Normals.Length < vertexCount * 3) ||
            (edit.Tangents.Length != 0 && edit.Tangents.Length < vertexCount * 4))
        {
            error = $"this buffer holds {vertexCount} vertices; the replacement states {edit.Uvs.Length / 2} UVs, {edit.Normals.Length / 3} normals and {edit.Tangents.Length / 4} tangents.";
            return false;
        }

        // The blocks are in the file's own body; anything past either end means the counts
        // above did not describe what follows them.
        if (!Fits(original, buffer.VertexOffset, (long)vertexCount * stride) ||
            !Fits(original, buffer.FaceOffset, indexCount * 2L))
        {
            error = "the model's own buffers run past the end of the file";
            return false;
        }

        // The clone comes only after every check, so result is the original on every refusal.
        var next = (byte[])original.Clone();
        for (var i = 0; i < vertexCount; i++)
        {
            // Within the vertex, the position is at 0, the normal at 8, the UV at 12 (20 when
            // skinned) and the tangent at 16 (24 when skinned). A tree vertex uses the rigid
            // offsets within its 36 bytes.
            var at = buffer.VertexOffset + i * stride;
            if (edit.Positions.Length != 0)
            {
                WriteHalf(next, at, edit.Positions[i * 3]);
                WriteHalf(next, at + 2, edit.Positions[i * 3 + 1]);
                WriteHalf(next, at + 4, edit.Positions[i * 3 + 2]);
            }

            if (edit.Uvs.Length != 0)
            {
                var uv = at + UvOffsetFor(buffer);
                WriteHalf(next, uv, edit.Uvs[i * 2]);
                WriteHalf(next, uv + 2, edit.Uvs[i * 2 + 1]);
            }
            if (edit.Normals.Length != 0)
            {
                WriteU32(next, at + 8, EncodeNormal_11_11_10(edit.Normals[i * 3], edit.Normals[i * 3 + 1], edit.Normals[i * 3 + 2]));
            }
            if (edit.Tangents.Length != 0)
            {
                WriteU32(next, at + TangentOffsetFor(buffer), EncodeTangent_DEC3N(edit.Tangents[i * 4], edit.Tangents[i * 4 + 1], edit.Tangents[i * 4 + 2], edit.Tangents[i * 4 + 3]));
            }
        }

        for (var i = 0; i < edit.Indices.Length; i++)
        {
            // Indices are stored as big-endian UINT16.
            var at = buffer.FaceOffset + i * 2;
            // Index 0x1234 is stored as 0x12 then 0x34; the byte cast keeps the low eight bits.
            next[at] = (byte)(edit.Indices[i] >> 8);
            next[at + 1] = (byte)edit.Indices[i];
        }

        result = next;
        return true;
    }

    /// <summary>Replaces a mesh buffer's vertices AND indices with new counts.
    ///
    /// The body around the buffer is rebuilt and the counts, the section blocks, the
    /// bounds and the body length the file states are corrected. Only for a rigid or
    /// skinned buffer; a tree or foliage part, a buffer with cloth or fur, and a model
    /// whose buffers were repacked are refused.</summary>
    /// <returns>False, and the original bytes back, with the reason in
    /// <paramref name="error"/>, for anything outside that case.</returns>
    public static bool TryReplaceMesh(
        byte[] original, MdlInfo info, int bufferIndex,
        float[] positions, float[] uvs, float[] normals, float[] tangents,
        ushort[] triangleIndices, out byte[] result, out string error)
    {
        return TryReplaceMesh(
            original, info, bufferIndex, positions, uvs, normals, tangents,
            triangleIndices, (IReadOnlyList<MdlSectionSpec>)null, out result, out error);
    }

    /// <param name="sections">One range and material per section; null writes a single
    /// section over every triangle.</param>
    public static bool TryReplaceMesh(
        byte[] original, MdlInfo info, int bufferIndex,
        float[] positions, float[] uvs, float[] normals, float[] tangents,
        ushort[] triangleIndices, IReadOnlyList<MdlSectionSpec> sections,
        out byte[] result, out string error)
    {
        return TryReplaceMesh(
            original, info, bufferIndex, positions, uvs, normals, tangents,
            triangleIndices, sections, null, null, out result, out error);
    }

    /// <param name="boneIndices">Four influences per vertex naming bones of THIS model; required
    /// for a skinned buffer.</param>
    /// <param name="boneWeights">Four weights per vertex, in the same order as
    /// <paramref name="boneIndices"/>.</param>
    public static bool TryReplaceMesh(
        byte[] original, MdlInfo info, int bufferIndex,
        float[] positions, float[] uvs, float[] normals, float[] tangents,
        ushort[] triangleIndices, IReadOnlyList<MdlSectionSpec> sections,
        byte[] boneIndices, byte[] boneWeights,
        out byte[] result, out string error)
    {
        result = original;
        error = string.Empty;
        if (info.Body != null) { error = RepackedRefusal; return false; }
        if (bufferIndex < 0 || bufferIndex >= info.MeshBuffers.Count)
        {
            error = $"there is no mesh buffer {bufferIndex}";
            return false;
        }

        var buffer = info.MeshBuffers[bufferIndex];

        // A tree or foliage part states its counts in a different record layout.
        if (buffer.IsEngineTree || buffer.IsAltPath || buffer.IsFoliagePath)
        {
            error = "only a rigid or a skinned engine buffer can be RESIZED — a tree or foliage " +
                    "part states its counts in a different record layout. Its mesh can still be edited at " +
                    "the same vertex and triangle count.";
            return false;
        }

        var skinned = buffer.IsEngineSkinned;
        // Without both arrays, EncodeVertices would index a null array for a skinned buffer.
        if (skinned && (boneIndices == null || boneWeights == null))
        {
            error = "this buffer is SKINNED: every vertex names four of the model's own bones, so a " +
                    "replacement needs bone indices and weights matched to this model's skeleton. Ship a " +
                    "rigged glTF whose joints are named as this model's bones are.";
            return false;
        }

        if (buffer.SubMeshes.Count < 1)
        {
            error = "this buffer states no sections, so there is nothing to rewrite";
            return false;
        }

        if (info.LodSizes.Length == 0 || info.LodSizes[0] == 0)
        {
            error = "this model states no geometry for its first LOD";
            return false;
        }

        foreach (var block in info.ClothBlocks)
        {
            if ((int)block.RecordIndex == bufferIndex)
            {
                error = "this buffer carries a cloth simulation whose tables are sized to its own " +
                        "vertices; a replacement would simulate the old mesh. Its vertices can still be edited at " +
                        "the same count.";
                return false;
            }
        }

        foreach (var block in info.FurBlocks)
        {
            if ((int)block.RecordIndex == bufferIndex)
            {
                error = "this buffer carries a fur block; its vertices can still be edited at the same count.";
                return false;
            }
        }

        // One or two trailing floats make the length not a multiple of three, and are refused
        // rather than dropped.
        var vertexCount = positions.Length / 3;
        if (vertexCount == 0 || positions.Length % 3 != 0)
        {
            error = "the replacement has no positions, or a count that is not a multiple of three";
            return false;
        }
        // The indices are 16-bit; more vertices than that cannot be referenced.
        if (vertexCount > 65535)
        {
            error = $"{vertexCount} vertices; indices are 16-bit, so a mesh cannot exceed 65,535";
            return false;
        }
        if (triangleIndices.Length == 0 || triangleIndices.Length % 3 != 0)
        {
            error = "the replacement's indices are not whole triangles";
            return false;
        }

        foreach (var i in triangleIndices)
        {
            // Every index must name a supplied vertex, from 0 to vertexCount - 1.
            if (i >= vertexCount) { error = $"an index reaches vertex {i}, past the {vertexCount} supplied"; return false; }
        }

        if (skinned)
        {
            if (boneIndices.Length != vertexCount * 4 || boneWeights.Length != vertexCount * 4)
            {
                error = "the bone indices and weights must be four per vertex";
                return false;
            }
        }

        // A bone index at or past this model's bone table binds a vertex to a bone that does not exist.
        if (skinned)
            foreach (var b in boneIndices)
                if (b >= info.Bones.Count) { error = $"a vertex names bone {b}; this model has {info.Bones.Count}"; return false; }

        // Refused up front rather than found half-way through the write.
        if (sections != null)
            foreach (var s in sections)
                if (s.StartIndex < 0 || s.TriangleCount < 0 || s.StartIndex + s.TriangleCount * 3L > triangleIndices.Length)
                { error = "a section reaches past the replacement's triangles"; return false; }

        // The record's counts, located from the buffer's own offset and checked against
        // what the parse read for this buffer.
        var sectionBlock = buffer.VertexOffset - buffer.SubMeshes.Count * SectionSize;
        var padding = sectionBlock - 4;                     // the section count
        var record = padding - 4 - (skinned ? 0 : RigidRecordBoundsBytes); // the vertex count; a skinned record has no bounds
        var faceCountAt = record - 4;
        // For a rigid buffer with two sections and vertices at 1000, the section blocks start at
        // 918, the section count sits at 914, the vertex count at 870 and the face count at 866. A
        // skinned record has no 40 bounds bytes, so its vertex count sits at 910. All three words
        // must match the parse, or nothing is written.
        if (faceCountAt < BodyStart ||
            ReadU32(original, record) != buffer.VertexCount ||
            ReadU32(original, faceCountAt) != buffer.FaceCount ||
            (int)ReadU32(original, padding) != buffer.SubMeshes.Count)
        {
            error = $"this model's record does not sit where a {(skinned ? "skinned" : "static")} mesh's record sits, " +
                    "so the counts could not be located. It has not been touched.";
            return false;
        }

        // A descriptor of four words or fewer means no shading bytes.
        var hasShading = info.ShDescriptor.Length > 4 ? (int)info.ShDescriptor[4] : 0;

        var stride = StrideFor(buffer);
        // The first LOD ends at the header length plus its stated size. Everything this buffer
        // owns must sit inside it.
        var vertexOffset = (long)BodyStart + info.LodSizes[0];
        // The old buffer ends after its vertices, its two-byte indices, and 16 shading bytes per
        // vertex times the descriptor's fifth word. A rigid buffer at 1000 with 100 vertices, 300
        // indices and that word at 1 ends at 1000 + 2000 + 600 + 1600 = 5200.
        var tail = buffer.VertexOffset + buffer.VertexCount * stride +
                   buffer.FaceCount * 2L + buffer.VertexCount * 16L * hasShading;
        // All three must hold for the copy ranges below to stay inside the array.
        if (buffer.VertexOffset < BodyStart || tail > vertexOffset || vertexOffset > original.Length)
        {
            error = "this model's first mesh buffer is not inside its first LOD";
            return false;
        }

        // The lightmap channel at the end of the LOD: four bytes per vertex of every
        // unskinned buffer. No channel exists unless the file says one does.
        var lightmapBytes = 0L;
        // seenAt is this buffer's start within the channel. Say unskinned buffers of 100 and 30
        // vertices sit around a skinned one, and the third buffer is edited. Then seenAt is 400
        // and the channel is 520 bytes. A skinned buffer being edited is never seen, so the
        // channel is copied unchanged.
        var seenAt = 0L;
        var seen = false;
        if (info.SectionFlag != 0)
        {
            for (var i = 0; i < info.MeshBuffers.Count; i++)
            {
                var other = info.MeshBuffers[i];
                if (other.IsEngineSkinned) continue;
                if (i == bufferIndex) { seenAt = lightmapBytes; seen = true; }
                lightmapBytes += other.VertexCount * 4L;
            }
        }

        // The channel is the last bytes of LOD 0. The rest of the LOD runs from the old buffer's
        // end up to it.
        var bodyEnd = vertexOffset - lightmapBytes;
        if (bodyEnd < tail)
        {
            error = "this model's lightmap channel overlaps its geometry; the LOD was not understood";
            return false;
        }

        var vertexBytes = EncodeVertices(positions, uvs, normals, tangents, vertexCount, skinned, boneIndices, boneWeights);
        var indexBytes = new byte[triangleIndices.Length * 2];
        for (var i = 0; i < triangleIndices.Length; i++)
        {
            indexBytes[i * 2] = (byte)(triangleIndices[i] >> 8);
            indexBytes[i * 2 + 1] = (byte)triangleIndices[i];
        }

        // A null or empty list writes one section over every triangle, with material 0.
        var sectionCount = sections != null && sections.Count > 0 ? sections.Count : 1;
        var sectionBlocks = sectionCount * SectionSize;

        // The capacity is only a starting size; the stream grows if the new mesh needs more.
        using var stream = new MemoryStream(original.Length + vertexBytes.Length + indexBytes.Length + sectionBlocks + 256);
        // Everything before this buffer's section block.
        stream.Write(original, 0, sectionBlock);
        // Zeros hold the section blocks' place. They are filled in after ToArray, once the final
        // array exists.
        stream.Write(new byte[sectionBlocks]);
        stream.Write(vertexBytes, 0, vertexBytes.Length);
        stream.Write(indexBytes, 0, indexBytes.Length);
        // Zeroed shading data for the new vertex count, then the body up to the lightmap channel.
        stream.Write(new byte[vertexCount * 16L * (uint)hasShading]);
        // The bytes between the old buffer's end and the lightmap channel are kept as they were.
        // Only their position moves.
        stream.Write(original, (int)tail, (int)(bodyEnd - tail));
        if (lightmapBytes != 0)
        {
            if (seen)
            {
                // This buffer's own four bytes per vertex are replaced by zeros for the new count.
                var channelLength = buffer.VertexCount * 4L;
                // This writes the channel bytes before this buffer, then zeros for its new count,
                // then the channel after its old bytes.
                stream.Write(original, (int)bodyEnd, (int)seenAt);
                stream.Write(new byte[vertexCount * 4]);
                stream.Write(original, (int)(bodyEnd + seenAt + channelLength),
                    (int)(lightmapBytes - seenAt - channelLength));
            }
            else
            {
                stream.Write(original, (int)bodyEnd, (int)lightmapBytes);
            }
        }
        var next = stream.ToArray();

        // The counts in the part of the file that does not move.
        WriteU32(next, record, (uint)vertexCount);
        WriteU32(next, faceCountAt, (uint)(indexBytes.Length / 2));
        WriteU32(next, padding, (uint)sectionCount);

        if (sections != null && sections.Count > 0)
        {
            // Word-block i: hide region, material index, section type, triangle count,
            // start index, then six bounding floats.
            for (var i = 0; i < sections.Count; i++)
            {
                var spec = sections[i];
                // Block i starts 41 bytes after block i - 1. The type byte at 8 leaves the later
                // words at 9, 13, 17 and 29.
                var w = sectionBlock + i * SectionSize;
                WriteU32(next, w, NoHideRegion);
                WriteU32(next, w + 4, (uint)spec.MaterialIndex);
                next[w + 8] = TriangleListSection;
                WriteU32(next, w + 9, (uint)spec.TriangleCount);
                WriteU32(next, w + 13, (uint)spec.StartIndex);

                // The caller's six floats when given; otherwise the section's own triangles' extent.
                var local = spec.BoundingBox;
                // Six given floats are written in the order given, into offsets 17 to 40.
                if (local != null && local.Length == 6)
                {
                    for (var a = 0; a < 6; a++) WriteU32(next, w + 17 + a * 4, (uint)BitConverter.SingleToInt32Bits(local[a]));
                }
                else
                {
                    ComputeSectionBounds(positions, triangleIndices, spec.StartIndex, spec.TriangleCount, out var localMin, out var localMax);
                    for (var a = 0; a < 3; a++)
                    {
                        WriteU32(next, w + 17 + a * 4, (uint)BitConverter.SingleToInt32Bits(localMin[a]));
                        WriteU32(next, w + 29 + a * 4, (uint)BitConverter.SingleToInt32Bits(localMax[a]));
                    }
                }
            }
        }
        else
        {
            var w = sectionBlock;
            WriteU32(next, w, NoHideRegion);
            WriteU32(next, w + 4, 0u);
            next[w + 8] = TriangleListSection;
            WriteU32(next, w + 9, (uint)(triangleIndices.Length / 3));
            WriteU32(next, w + 13, 0u);
            WriteBounds(next, positions, vertexCount, w + 17, w + 29);
        }

        // A skinned record has no box or sphere, which matches the record offset found above.
        if (!skinned)
        {
            // A rigid record holds the mesh's box and sphere after its vertex count.
            WriteBounds(next, positions, vertexCount, record + 4, record + 16);
            WriteSphere(next, positions, vertexCount, record + 28);
        }

        // The model-wide bounds span every buffer's vertices together.
        WriteHeaderBounds(next, UnionPositions(original, info, bufferIndex, positions));

        // The body is now the first LOD alone.
        WriteU32(next, 60, (uint)(next.Length - BodyStart));
        // The stream stops at the end of LOD 0, so later LODs are dropped. Their size words at 64
        // and 68 are zeroed to match.
        for (var w = 1; w < 3; w++) WriteU32(next, 60 + w * 4, 0u);

        result = next;
        return true;
    }

    /// <summary>The new positions followed by every other buffer's stored positions, read as FLOAT16.</summary>
    private static float[] UnionPositions(byte[] original, MdlInfo info, int bufferIndex, float[] positions)
    {
        // The new positions come first. The result feeds only the header bounds.
        var unioned = new List<float>(positions);
        for (var i = 0; i < info.MeshBuffers.Count; i++)
        {
            if (i == bufferIndex) continue;
            var other = info.MeshBuffers[i];
            var otherStride = StrideFor(other);
            // Alt-path and foliage buffers are skipped, as is any buffer whose block runs past the
            // file. Tree buffers are read at their own stride.
            if (other.IsAltPath || other.IsFoliagePath) continue;
            if (!Fits(original, other.VertexOffset, other.VertexCount * otherStride)) continue;
            for (var v = 0; v < other.VertexCount; v++)
            {
                var o = other.VertexOffset + v * otherStride;
                // Each position is three big-endian FLOAT16 values at the start of the vertex.
                unioned.Add(MdlReader.HalfToFloat((ushort)(original[o] << 8 | original[o + 1])));
                unioned.Add(MdlReader.HalfToFloat((ushort)(original[o + 2] << 8 | original[o + 3])));
                unioned.Add(MdlReader.HalfToFloat((ushort)(original[o + 4] << 8 | original[o + 5])));
            }
        }
        return unioned.ToArray();
    }

    /// <summary>Lists the model's materials in file order, numbered model-wide.
    /// Empty when the model does not parse.</summary>
    public static System.Collections.Generic.IReadOnlyList<MdlMaterialSlotEntry> ExtractMaterials(byte[] mdlBytes)
    {
        if (mdlBytes == null || mdlBytes.Length < BodyStart)
            return Array.Empty<MdlMaterialSlotEntry>();
        var info = new MdlInfo();
        if (!Engine_MdlEngine.TryParse(mdlBytes, info))
            return Array.Empty<MdlMaterialSlotEntry>();
        var entries = new System.Collections.Generic.List<MdlMaterialSlotEntry>();
        // Flat numbers run on across meshes: two meshes of three materials are numbered 0 to 5.
        var flat = 0;
        for (var m = 0; m < info.Meshes.Count; m++)
        {
            var mesh = info.Meshes[m];
            for (var k = 0; k < mesh.Materials.Count; k++)
                entries.Add(new MdlMaterialSlotEntry
                {
                    FlatIndex = flat++,
                    MeshIndex = m,
                    MeshName = mesh.Name,
                    MaterialIndex = k,
                    Material = mesh.Materials[k],
                });
        }
        return entries;
    }

    /// <summary>Rewrites material texture-path strings per flat material index in
    /// <paramref name="patchesByFlatMaterialIndex"/>. The flat index counts materials across
    /// every section of a LOD in file order. A string may change length; each LOD's size is
    /// written again. A replacement made in LOD 0 is also applied, in later LODs, wherever the
    /// same slot holds the same old string. The rewritten file must parse again.</summary>
    public static bool TryRewriteMaterialTextures(
        byte[] original,
        System.Collections.Generic.IReadOnlyDictionary<int, MdlMaterialTexturePatch> patchesByFlatMaterialIndex,
        out byte[] result, out string error)
    {
        result = original;
        error = string.Empty;

        if (original == null || original.Length < BodyStart)
        {
            error = "the model file is shorter than the 104-byte header";
            return false;
        }

        // An empty patch set returns true with result still the original array.
        if (patchesByFlatMaterialIndex == null || patchesByFlatMaterialIndex.Count == 0)
        {
            // Nothing to change: leave the bytes exactly as they are.
            return true;
        }

        var reader = new MdlReader(original);
        var info = new MdlInfo();
        if (!Engine_MdlEngine.TryReadFileHeader(original, info, out var bodyLength))
        {
            error = "the model file header could not be parsed";
            return false;
        }

        if (BodyStart + bodyLength > original.Length)
        {
            error = "the model body is truncated relative to its header LOD sizes";
            return false;
        }

        var output = new System.IO.MemoryStream(original.Length + 256);
        output.Write(original, 0, BodyStart);

        var newLodSizes = new uint[3];

        // A replacement made in LOD 0, by slot and old string, for the later LODs.
        var stringsWritten = new System.Collections.Generic.Dictionary<(int Slot, string Old), string>();
        var lodStart = BodyStart;
        for (var lod = 0U; lod < info.LodCount; lod++)
        {
            var originalLodSize = info.LodSizes[lod];
            var lodEnd64 = (long)lodStart + originalLodSize;
            if (lodEnd64 > original.Length)
            {
                error = $"LOD {lod} extends past the end of the file";
                return false;
            }

            // A zero-size LOD writes nothing. lodStart stays put, as the LOD holds no bytes.
            if (originalLodSize == 0)
            {
                // Absent LODs stay absent.
                newLodSizes[lod] = 0;
                continue;
            }

            // The reader walks the original. Every position here, lodPos included, indexes the
            // original array.
            reader.Position = lodStart;
            if (!reader.Skip(32))
            {
                error = "truncated LOD prologue";
                return false;
            }
            // Counts past these limits are treated as corrupt. This also keeps the Skip lengths
            // inside int: 100000 transforms times 44 is 4,400,000.
            if (!reader.U32(out var boneCount) || boneCount > 100000) { error = "invalid bone count"; return false; }
            for (uint b = 0; b < boneCount; b++)
            {
                if (!reader.Strz(out _, 8192) || !reader.U32(out _)) { error = "truncated bone table"; return false; }
            }
            if (!reader.U32(out var boneTransformCount) || boneTransformCount > 100000) { error = "invalid bone transform count"; return false; }
            if (!reader.Skip((int)boneTransformCount * 44)) { error = "truncated bone transforms"; return false; }
            // These 40 bytes are skipped unread; only the constant's length matters here.
            if (!reader.Skip(RigidRecordBoundsBytes)) { error = "truncated LOD counts header"; return false; }
            if (!reader.U32(out var sectionCount) || !reader.U32(out var indexCount) ||
                !reader.U32(out var lightmapCount) || !reader.U32(out var zero) || !reader.U32(out _))
            { error = "truncated LOD part counts"; return false; }
            if (sectionCount > 100000 || indexCount > 100000 || lightmapCount > 100000 || zero != 0)
            { error = "unsupported instanced (TypeC) or corrupt material class"; return false; }
            if (!reader.U8(out _)) { error = "truncated section flag"; return false; }
            if (!reader.U32(out var tagCount) || tagCount > 100000) { error = "invalid tag count"; return false; }
            for (uint t = 0; t < tagCount; t++)
            {
                if (!reader.Strz(out _, 8192) || !reader.Skip(1)) { error = "truncated tag entry"; return false; }
            }
            for (var s = 0; s < 5; s++)
            {
                if (!reader.U32(out _)) { error = "truncated SH descriptor"; return false; }
            }
            if (!reader.U32(out var probeDataCount) || probeDataCount > 1000000 || !reader.Skip((int)probeDataCount * 4))
            { error = "truncated SH probe data"; return false; }
            if (!reader.U32(out var hideRegionCount) || hideRegionCount > 1000000) { error = "invalid hide region count"; return false; }
            for (uint h = 0; h < hideRegionCount; h++)
            {
                if (!reader.Strz(out _, 8192)) { error = "truncated hide region"; return false; }
            }

            // Each section is walked; only replaced strings are written anew, the rest is copied.
            using var lodOutput = new System.IO.MemoryStream((int)originalLodSize + 128);
            var lodPos = lodStart;
            var flatCounter = 0; // the material index within this LOD, in file order
            for (uint section = 0; section < sectionCount; section++)
            {
                // A type 2 section has no mesh-header name and no material table.
                uint shaderSelector;
                if (!reader.U32(out shaderSelector)) { error = "truncated shader selector"; return false; }
                // A type 2 section carries 68 bytes after its selector and no materials, so
                // flatCounter does not advance.
                if (shaderSelector == 2)
                {
                    if (reader.Skip(68)) continue;
                    error = "truncated shader type 2 header";
                    return false;
                }
                if (!reader.Strz(out _, 8192)) { error = "truncated mesh header name"; return false; }
                // The 45 bytes that sit between the name and the material count.
                if (!reader.Skip(45)) { error = "truncated material scalar block"; return false; }

                if (!reader.U32(out var materialCount) || materialCount > 100000)
                { error = "invalid material count"; return false; }

                for (uint i = 0; i < materialCount; i++)
                {
                    // flatCounter restarts at zero in each LOD, so a patch keyed k applies to the
                    // k-th material of every LOD.
                    patchesByFlatMaterialIndex.TryGetValue(flatCounter, out var patch);
                    var hasPatch = patchesByFlatMaterialIndex.ContainsKey(flatCounter);

                    // Five texture-path strings, then four shader parameter strings and two floats.
                    for (var slotIndex = 0; slotIndex < 5; slotIndex++)
                    {
                        var entryStart = reader.Position;
                        if (!reader.Strz(out var oldStr, 8192)) { error = "truncated material texture string"; return false; }
                        var entryEnd = reader.Position;

                        // A null slot keeps the stored string. Any other value, the empty string
                        // included, replaces it.
                        string? replacement = hasPatch ? patch.GetSlot(slotIndex) : null;
                        // With no patch of its own, a slot takes a replacement already made in LOD
                        // 0 for the same slot and old string. This holds in LOD 0 itself and in
                        // later LODs. An empty old string is never matched.
                        if (replacement == null && !string.IsNullOrEmpty(oldStr) &&
                            stringsWritten.TryGetValue((slotIndex, oldStr), out var earlier))
                            replacement = earlier;

                        if (replacement != null)
                        {
                            // lodPos is the first original byte not yet copied. The untouched run
                            // up to this string is copied in one write.
                            if (entryStart > lodPos)
                                lodOutput.Write(original, lodPos, entryStart - lodPos);
                            // Characters outside ASCII become '?', and the zero terminator
                            // follows.
                            var strBytes = System.Text.Encoding.ASCII.GetBytes(replacement);
                            lodOutput.Write(strBytes, 0, strBytes.Length);
                            lodOutput.WriteByte(0);
                            // The old string and its terminator are left out of the copy.
                            lodPos = entryEnd;
                            // Only LOD 0 records replacements, so a patch met in a later LOD never
                            // spreads.
                            if (lod == 0 && !string.IsNullOrEmpty(oldStr))
                                stringsWritten[(slotIndex, oldStr)] = replacement;
                        }
                    }

                    for (var s = 0; s < 4; s++)
                    {
                        if (!reader.Strz(out _, 8192)) { error = "truncated shader param string"; return false; }
                    }
                    if (!reader.Skip(8)) { error = "truncated material floats"; return false; }
                    flatCounter++;
                }
            }

            // This copies the rest of the LOD unchanged, including everything after its last
            // material.
            if (lodPos < (int)lodEnd64)
            {
                lodOutput.Write(original, lodPos, (int)lodEnd64 - lodPos);
            }
            var lodBytes = lodOutput.ToArray();
            // The new size differs from the old by the total change in string lengths. A path two
            // bytes longer gives a size two larger.
            newLodSizes[lod] = (uint)lodBytes.Length;
            output.Write(lodBytes, 0, lodBytes.Length);
            lodStart = (int)lodEnd64;
        }

        // Bytes after the last stated LOD are kept as they were.
        if (lodStart < original.Length)
        {
            output.Write(original, lodStart, original.Length - lodStart);
        }

        var outBytes = output.ToArray();
        // The size words sit at 60, 64 and 68, from LOD 0 on. They are written into the finished
        // array, once every length is known.
        for (var lod = 0; lod < info.LodCount; lod++)
        {
            long sizeOffset = 60 + lod * 4;
            WriteU32(outBytes, (int)sizeOffset, newLodSizes[lod]);
        }

        // Final gate: the rewritten body parses again.
        var verifyInfo = new MdlInfo();
        // On failure, result stays the original, so the rewritten bytes are never handed out.
        if (!Engine_MdlEngine.TryParse(outBytes, verifyInfo))
        {
            error = "rewritten .mdl failed post-write verification parse";
            return false;
        }

        result = outBytes;
        return true;
    }

    /// <summary>Raises the material count of the first LOD's first section to
    /// <paramref name="targetMaterialCount"/>, appending empty material records after the
    /// existing ones. Later LODs are left out and their sizes set to zero. Nothing is done
    /// when the model already has that many materials. The result must parse again.</summary>
    public static bool TryEnsureMaterialSlots(
        byte[] original,
        int targetMaterialCount,
        out byte[] result,
        out string error)
    {
        result = original;
        error = string.Empty;

        if (original == null || original.Length < BodyStart)
        {
            error = "the model file is shorter than the 104-byte header";
            return false;
        }

        // A target of one or less returns true unchanged; the bytes are not parsed.
        if (targetMaterialCount <= 1)
        {
            // Nothing to expand.
            return true;
        }

        var reader = new MdlReader(original);
        var info = new MdlInfo();
        if (!Engine_MdlEngine.TryReadFileHeader(original, info, out var bodyLength))
        {
            error = "the model file header could not be parsed";
            return false;
        }

        if (BodyStart + bodyLength > original.Length)
        {
            error = "the model body is truncated relative to its header LOD sizes";
            return false;
        }

        // ExtractMaterials counts every material the parse lists, while below only section 0 is
        // raised.
        if (ExtractMaterials(original).Count >= targetMaterialCount)
            return true; // already enough slots: nothing to expand

        var output = new System.IO.MemoryStream(original.Length + 256);
        output.Write(original, 0, BodyStart);

        var newLodSizes = new uint[3];

        var lodStart = BodyStart;

        for (var lod = 0U; lod < info.LodCount; lod++)
        {
            var originalLodSize = info.LodSizes[lod];
            var lodEnd64 = (long)lodStart + originalLodSize;
            if (lodEnd64 > original.Length)
            {
                error = $"LOD {lod} extends past the end of the file";
                return false;
            }

            // Later LODs are not copied: lodStart moves past them and their size becomes zero. The
            // output holds LOD 0 only.
            if (originalLodSize == 0 || lod > 0)
            {
                newLodSizes[lod] = 0;
                lodStart = (int)lodEnd64;
                continue;
            }

            // Same header walk as the material rewrite.
            reader.Position = lodStart;
            if (!reader.Skip(32)) { error = "truncated LOD prologue"; return false; }
            if (!reader.U32(out var boneCount) || boneCount > 100000) { error = "invalid bone count"; return false; }
            for (uint b = 0; b < boneCount; b++)
                if (!reader.Strz(out _, 8192) || !reader.U32(out _)) { error = "truncated bone table"; return false; }
            if (!reader.U32(out var boneTransformCount) || boneTransformCount > 100000) { error = "invalid bone transform count"; return false; }
            if (!reader.Skip((int)boneTransformCount * 44)) { error = "truncated bone transforms"; return false; }
            if (!reader.Skip(RigidRecordBoundsBytes)) { error = "truncated LOD counts header"; return false; }
            if (!reader.U32(out var sectionCount) || !reader.U32(out var indexCount) ||
                !reader.U32(out var lightmapCount) || !reader.U32(out var zero) || !reader.U32(out _))
            { error = "truncated LOD part counts"; return false; }
            if (sectionCount > 100000 || indexCount > 100000 || lightmapCount > 100000 || zero != 0)
            { error = "unsupported instanced (TypeC) or corrupt material class"; return false; }

            if (!reader.U8(out _)) { error = "truncated section flag"; return false; }
            if (!reader.U32(out var tagCount) || tagCount > 100000) { error = "invalid tag count"; return false; }
            for (uint t = 0; t < tagCount; t++)
                if (!reader.Strz(out _, 8192) || !reader.Skip(1)) { error = "truncated tag entry"; return false; }
            for (var s = 0; s < 5; s++)
                if (!reader.U32(out _)) { error = "truncated SH descriptor"; return false; }
            if (!reader.U32(out var probeDataCount) || probeDataCount > 1000000 ||
                !reader.Skip((int)probeDataCount * 4)) { error = "truncated SH probe data"; return false; }
            if (!reader.U32(out var hideRegionCount) || hideRegionCount > 1000000) { error = "invalid hide region count"; return false; }
            for (uint h = 0; h < hideRegionCount; h++)
                if (!reader.Strz(out _, 8192)) { error = "truncated hide region"; return false; }

            using var lodOutput = new System.IO.MemoryStream((int)originalLodSize + 256);
            var lodPos = lodStart;
            for (uint section = 0; section < sectionCount; section++)
            {
                // A type 2 section has no mesh-header name and no material table.
                uint shaderSelector;
                if (!reader.U32(out shaderSelector)) { error = "truncated shader selector"; return false; }
                if (shaderSelector == 2)
                {
                    if (reader.Skip(68)) continue;
                    error = "truncated shader type 2 header";
                    return false;
                }
                if (!reader.Strz(out _, 8192)) { error = "truncated mesh header name"; return false; }
                if (!reader.Skip(45)) { error = "truncated material scalar block"; return false; }

                var countAt = reader.Position;
                if (!reader.U32(out var materialCount) || materialCount > 100000)
                { error = "invalid material count"; return false; }

                // This runs only for section 0, and only when it holds fewer than the target. Its
                // count then becomes the target itself.
                if (section == 0 && (ulong)materialCount < (ulong)targetMaterialCount)
                {
                    // Write the new count, copy the existing records, then append empty ones.
                    lodOutput.Write(original, lodPos, countAt - lodPos);
                    var countBytes = new byte[4];
                    WriteU32(countBytes, 0, (uint)targetMaterialCount);
                    lodOutput.Write(countBytes, 0, 4);
                    lodPos = countAt + 4;

                    for (uint mi = 0; mi < materialCount; mi++)
                    {
                        for (var s = 0; s < 5; s++)
                            if (!reader.Strz(out _, 8192)) { error = "truncated material texture string"; return false; }
                        for (var s = 0; s < 4; s++)
                            if (!reader.Strz(out _, 8192)) { error = "truncated shader param string"; return false; }
                        if (!reader.Skip(8)) { error = "truncated material floats"; return false; }
                    }

                    // The existing records are copied unchanged in one run, from just after the
                    // count to the end of the last record.
                    var lastRecordEnd = reader.Position;
                    lodOutput.Write(original, lodPos, lastRecordEnd - lodPos);
                    lodPos = lastRecordEnd;

                    // Each empty record is 17 bytes: nine zero terminators and eight zero float
                    // bytes. Raising one material to three adds 34 bytes.
                    for (var k = materialCount; k < (uint)targetMaterialCount; k++)
                    {
                        for (var s = 0; s < 5; s++) lodOutput.WriteByte(0); // five empty textures
                        for (var s = 0; s < 4; s++) lodOutput.WriteByte(0); // shader params
                        lodOutput.Write(new byte[8], 0, 8);
                    }
                }
                else
                {
                    for (uint k = 0; k < materialCount; k++)
                    {
                        for (var s = 0; s < 5; s++) if (!reader.Strz(out _, 8192)) { error = "truncated material texture string"; return false; }
                        for (var s = 0; s < 4; s++) if (!reader.Strz(out _, 8192)) { error = "truncated shader param string"; return false; }
                        if (!reader.Skip(8)) { error = "truncated material floats"; return false; }
                    }
                }
            }

            if (lodPos < (int)lodEnd64)
            {
                lodOutput.Write(original, lodPos, (int)lodEnd64 - lodPos);
            }

            var lodBytes = lodOutput.ToArray();
            newLodSizes[lod] = (uint)lodBytes.Length;
            output.Write(lodBytes, 0, lodBytes.Length);
            lodStart = (int)lodEnd64;
        }

        if (lodStart < original.Length)
        {
            output.Write(original, lodStart, original.Length - lodStart);
        }

        var outBytes = output.ToArray();
        for (var lod = 0; lod < info.LodCount; lod++)
        {
            long sizeOffset = 60 + lod * 4;
            WriteU32(outBytes, (int)sizeOffset, newLodSizes[lod]);
        }

        var verifyInfo = new MdlInfo();
        if (!Engine_MdlEngine.TryParse(outBytes, verifyInfo))
        {
            error = "expanded material .mdl failed post-write verification parse";
            return false;
        }

        result = outBytes;
        return true;
    }

    /// <summary>Encodes the vertices in the engine layout: FLOAT16 position, 11_11_10 normal,
    /// bone indices and weights for a skinned vertex, FLOAT16 UV and a DEC3N tangent.</summary>
    private static byte[] EncodeVertices(
        float[] positions, float[] uvs, float[] normals, float[] tangents, int vertexCount,
        bool skinned, byte[] boneIndices, byte[] boneWeights)
    {
        var stride = skinned ? SkinnedStride : RigidStride;
        // + binds tighter than ?:, so an unskinned UV sits at 12. A skinned UV sits at 20, after
        // the bone indices and weights.
        var uvAt = skinned ? RigidStride : 0 + 12;
        // The tangent is at 16 when unskinned and at 24 when skinned, by the same precedence.
        var tangentAt = skinned ? 24 : 0 + SecondStreamSetBytes;
        var bytes = new byte[vertexCount * stride];
        for (var i = 0; i < vertexCount; i++)
        {
            var at = i * stride;
            // The position takes bytes 0-5, a zero FLOAT16 fills 6-7, and the normal takes 8-11. A
            // skinned vertex adds bone indices at 12-15 and weights at 16-19.
            WriteHalf(bytes, at, positions[i * 3]);
            WriteHalf(bytes, at + 2, positions[i * 3 + 1]);
            WriteHalf(bytes, at + 4, positions[i * 3 + 2]);
            WriteHalf(bytes, at + 6, 0.0f);
            // Each channel falls back per vertex when its array is too short: the normal to +Z,
            // the UV to (0, 0), the tangent to +X with W = 1.
            WriteU32(bytes, at + 8, normals.Length >= (i + 1) * 3
                ? EncodeNormal_11_11_10(normals[i * 3], normals[i * 3 + 1], normals[i * 3 + 2])
                : EncodeNormal_11_11_10(0f, 0f, 1f));
            if (skinned)
            {
                for (var k = 0; k < 4; k++)
                {
                    // Indices and weights are copied as bytes, unscaled.
                    bytes[at + 12 + k] = boneIndices[i * 4 + k];
                    bytes[at + SecondStreamSetBytes + k] = boneWeights[i * 4 + k];
                }
            }
            WriteHalf(bytes, at + uvAt, uvs.Length >= (i + 1) * 2 ? uvs[i * 2] : 0f);
            WriteHalf(bytes, at + uvAt + 2, uvs.Length >= (i + 1) * 2 ? uvs[i * 2 + 1] : 0f);
            WriteU32(bytes, at + tangentAt, tangents.Length >= (i + 1) * 4
                ? EncodeTangent_DEC3N(tangents[i * 4], tangents[i * 4 + 1], tangents[i * 4 + 2], tangents[i * 4 + 3])
                : EncodeTangent_DEC3N(1f, 0f, 0f, 1f));
        }
        return bytes;
    }

    /// <summary>Writes the least corner at <paramref name="minAt"/> and the greatest at
    /// <paramref name="maxAt"/>.</summary>
    private static void WriteBounds(byte[] bytes, float[] positions, int vertexCount, int minAt, int maxAt)
    {
        Extent(positions, vertexCount, out var min, out var max);
        for (var a = 0; a < 3; a++)
        {
            WriteU32(bytes, minAt + a * 4, (uint)BitConverter.SingleToInt32Bits(min[a]));
            WriteU32(bytes, maxAt + a * 4, (uint)BitConverter.SingleToInt32Bits(max[a]));
        }
    }

    private static void WriteSphere(byte[] bytes, float[] positions, int vertexCount, int at)
    {
        Sphere(positions, vertexCount, out var centre, out var radius);
        for (var a = 0; a < 3; a++) WriteU32(bytes, at + a * 4, (uint)BitConverter.SingleToInt32Bits(centre[a]));
        WriteU32(bytes, at + 12, (uint)BitConverter.SingleToInt32Bits(radius));
    }

    /// <summary>The header's model-wide sphere at 16, box at 32-44, and twice the sphere's
    /// radius (at least 0.5) at 72.</summary>
    private static void WriteHeaderBounds(byte[] bytes, float[] positions)
    {
        var vertexCount = positions.Length / 3;
        WriteSphere(bytes, positions, vertexCount, 16);

        WriteBounds(bytes, positions, vertexCount, 32, 44);
        Sphere(positions, vertexCount, out _, out var radius);
        // A radius of 0.1 gives 0.5; a radius of 3 gives 6.
        WriteU32(bytes, 72, (uint)BitConverter.SingleToInt32Bits(System.MathF.Max(2.0f * radius, 0.5f)));
    }

    /// <summary>Least then greatest over all three axes.</summary>
    private static void Extent(float[] positions, int vertexCount, out float[] min, out float[] max)
    {
        // Starting at the extremes means an empty set gives min above max. Every caller here
        // passes at least one vertex.
        min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
        max = new[] { float.MinValue, float.MinValue, float.MinValue };
        for (var i = 0; i < vertexCount; i++)
            for (var a = 0; a < 3; a++)
            {
                var v = positions[i * 3 + a];
                min[a] = Math.Min(min[a], v);
                max[a] = Math.Max(max[a], v);
            }
    }

    /// <summary>One section's own extent over the vertices of its triangles, from
    /// startIndex in the shared index list. A section without any gets a small box
    /// about the origin.</summary>
    private static void ComputeSectionBounds(
        float[] positions, ushort[] triangleIndices, int startIndex, int triangleCount,
        out float[] min, out float[] max)
    {
        min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
        max = new[] { float.MinValue, float.MinValue, float.MinValue };
        // The end is clamped to the list's length. Two triangles from index 6 read indices 6 to
        // 11.
        var last = Math.Min(triangleIndices.Length, startIndex + triangleCount * 3);
        for (var t = startIndex; t < last; t++)
        {
            var v = triangleIndices[t];
            // Indices past the supplied positions are skipped rather than read.
            if (v * 3 + 2 >= positions.Length) continue;
            for (var a = 0; a < 3; a++)
            {
                var p = positions[v * 3 + a];
                min[a] = Math.Min(min[a], p);
                max[a] = Math.Max(max[a], p);
            }
        }
        // Min above max means no vertex was read.
        if (min[0] > max[0])
        {
            min = new[] { -0.1f, -0.1f, -0.1f };
            max = new[] { 0.1f, 0.1f, 0.1f };
        }
    }

    /// <summary>The smallest sphere about the box centre that holds every vertex. A model
    /// with no vertices keeps a token radius, nonzero so a later read is not a zero division.</summary>
    private static void Sphere(float[] positions, int vertexCount, out float[] centre, out float radius)
    {
        Extent(positions, vertexCount, out var min, out var max);
        // The centre is the box centre. For points (0,0,0), (2,0,0) and (0,2,0) it is (1,1,0),
        // with radius √2 ≈ 1.414.
        centre = new[] { (min[0] + max[0]) / 2.0f, (min[1] + max[1]) / 2.0f, (min[2] + max[2]) / 2.0f };
        radius = 0;
        for (var i = 0; i < vertexCount; i++)
        {
            var dx = positions[i * 3] - centre[0];
            var dy = positions[i * 3 + 1] - centre[1];
            var dz = positions[i * 3 + 2] - centre[2];
            radius = Math.Max(radius, (float)Math.Sqrt(dx * dx + dy * dy + dz * dz));
        }
        // A single vertex, or vertices all at one point, gives radius 0, which is raised to 0.001.
        if (radius <= 0) radius = 0.001f;
    }

    /// <summary>
    /// The word is big-endian, with the first byte most significant. SecondStreamSetBytes is 16, so
    /// the second byte shifts by 16.
    /// </summary>
    private static uint ReadU32(byte[] data, int at) =>
        (uint)data[at] << 24 | (uint)data[at + 1] << SecondStreamSetBytes | (uint)data[at + 2] << 8 | data[at + 3];

    /// <summary>Whether a block of <paramref name="length"/> bytes at <paramref name="offset"/> is
    /// inside the file.</summary>
    private static bool Fits(byte[] data, int offset, long length) =>
        offset >= 0 && offset + length <= data.Length;

    private static void WriteU32(byte[] data, int at, uint value)
    {
        // The word is written big-endian; the second byte's shift of 16 comes from
        // SecondStreamSetBytes.
        data[at] = (byte)(value >> 24);
        data[at + 1] = (byte)(value >> SecondStreamSetBytes);
        data[at + 2] = (byte)(value >> 8);
        data[at + 3] = (byte)value;
    }

    private static void WriteHalf(byte[] data, int at, float value)
    {
        var bits = FloatToHalf(value);
        data[at] = (byte)(bits >> 8);
        data[at + 1] = (byte)bits;
    }

    /// <summary>IEEE-754 binary16, round to nearest even. A value past half's
    /// range becomes an infinity.</summary>
    public static ushort FloatToHalf(float value)
    {
        var bits = BitConverter.SingleToInt32Bits(value);
        var sign = (uint)((bits >> 31) & 0x1) << 15;
        // This rebiases the exponent from float's 127 to half's 15. For 1.0f, 127 becomes 15,
        // giving the half 0x3C00.
        var exponent = ((bits >> 23) & 0xFF) - 127 + 15;
        var mantissa = (uint)(bits & 0x7FFFFF);

        // A NaN keeps the quiet bit 0x200 so it stays a NaN; the rest of its payload is dropped.
        if (((bits >> 23) & 0xFF) == 0xFF)
            return (ushort)(sign | 0x7C00 | (mantissa != 0 ? 0x200u : 0u)); // inf or NaN
        // Exponents of 31 and up are past half's finite range.
        if (exponent >= 0x1F)
            return (ushort)(sign | 0x7C00); // overflow -> inf
        if (exponent <= 0)
        {
            // Below -10 the shift would leave nothing, so the result is a signed zero.
            if (exponent < -10)
                return (ushort)sign; // underflow -> zero
            mantissa |= 0x800000; // subnormal: restore the implicit bit, then shift
            // shift runs from 14 to 24. At exponent 0, the 24-bit mantissa is shifted by 14,
            // leaving 10 bits.
            var shift = 14 - exponent;
            var result = mantissa >> shift;
            // This rounds up whenever the highest dropped bit is set.
            if ((mantissa >> (shift - 1) & 1) != 0) result++; // round
            return (ushort)(sign | result);
        }

        // The half keeps the top 10 of the 23 mantissa bits; the lower 13 decide the rounding.
        uint half = (uint)(exponent << 10) | (mantissa >> 13);
        // Bit 12 is the half-way bit. Round up when any lower bit is set, or on a tie when the
        // kept value is odd. A carry out of the mantissa raises the exponent, which can reach
        // 0x7C00, an infinity.
        if ((mantissa & 0x1000) != 0 && ((mantissa & 0xFFF) != 0 || (half & 1) != 0)) half++; // round
        return (ushort)(sign | half);
    }

    /// <summary>11_11_10: X in bits 0-10, Y in bits 11-21, Z in bits
    /// 22-31, each two's complement of the unit component times 1023 (511 for Z).</summary>
    public static uint EncodeNormal_11_11_10(float x, float y, float z)
    {
        // (0, 0, 1) encodes as 0x7FC00000, with Z quantised to 511 at bit 22. An X of -1 becomes
        // -1023, stored as 0x401 after the mask.
        var xi = Quantise(x, 1023.0f, -1024, 1023) & 0x7FF;
        var yi = Quantise(y, 1023.0f, -1024, 1023) & 0x7FF;
        var zi = Quantise(z, 511.0f, -512, 511) & 0x3FF;
        return (uint)xi | (uint)yi << 11 | (uint)zi << 22;
    }

    /// <summary>DEC3N: X, Y and Z as ten-bit two's complements of the unit components times
    /// 511 at bits 0, 10 and 20, and a two-bit W at bits 30-31: 3 when W is negative, else 1.</summary>
    public static uint EncodeTangent_DEC3N(float x, float y, float z, float w)
    {
        var xi = Quantise(x, 511.0f, -512, 511) & 0x3FF;
        var yi = Quantise(y, 511.0f, -512, 511) & 0x3FF;
        var zi = Quantise(z, 511.0f, -512, 511) & 0x3FF;
        // Only W's sign is kept.
        var sign = w < 0 ? 3u : 1u;
        // Z sits at bit 20, the value of RigidStride. (1, 0, 0, 1) gives 0x400001FF.
        return (sign << 30) | ((uint)zi << RigidStride) | ((uint)yi << 10) | (uint)xi;
    }

    /// <summary>
    /// Math.Round rounds halves to even, and anything out of range is clamped: 1.5 at scale 1023
    /// stays 1023.
    /// </summary>
    private static int Quantise(float value, float scale, int min, int max) =>
        Math.Clamp((int)Math.Round(value * scale), min, max);
}
