using System;
using Godot;

#nullable enable

namespace Peldelix.Models
{
    /// <summary>
    /// Classic per-probe precomputed radiance transfer: per-vertex transfer weights,
    /// cluster offsets and probe coefficient tables, read from the model's buffers.
    /// </summary>
    public static class Engine_MdlTransfer
    {
        public static readonly StringName DescriptorMeta = "classic_prt_descriptor";
        public static readonly StringName TableMeta = "classic_prt_table";
        public static readonly StringName SurfaceDescriptorsMeta = "classic_prt_surface_descriptors";
        public static readonly StringName SurfaceTablesMeta = "classic_prt_surface_tables";

        /// <summary>
        /// The number of coefficients per colour channel, two bands squared. FormatOf also uses it
        /// as the count of custom slots, CUSTOM0 to CUSTOM3.
        /// </summary>
        public const int Coefficients = 4;

        /// <summary>Custom stream formats: RGBA float for each CUSTOM0–3 slot that
        /// holds a float array.</summary>
        public static Mesh.ArrayFormat FormatOf(Godot.Collections.Array arrays)
        {
            const long rgbaFloat = (long)Mesh.ArrayCustomFormat.RgbaFloat;
            int[] shifts = { (int)Mesh.ArrayFormat.FormatCustom0Shift,
                (int)Mesh.ArrayFormat.FormatCustom1Shift,
                (int)Mesh.ArrayFormat.FormatCustom2Shift,
                (int)Mesh.ArrayFormat.FormatCustom3Shift };
            long format = 0;
            for (var e = 0; e < Coefficients; e++)
            {
                var slot = (int)Mesh.ArrayType.Custom0 + e;
                // A slot holding anything but a float array adds no format bits.
                if (arrays.Count > slot && arrays[slot].VariantType == Variant.Type.PackedFloat32Array)
                    format |= rgbaFloat << shifts[e];
            }
            return (Mesh.ArrayFormat)format;
        }

        /// <summary>
        /// The per-vertex transfer weights and cluster offsets, by source vertex. The
        /// weights follow the face indices in the buffer; the cluster offset is the
        /// half at byte 6 of the vertex. False when any vertex sits in a buffer without
        /// a supported layout or outside the data.
        /// </summary>
        public static bool TryRaw(byte[] data, MdlInfo info, int[] sourceVertices,
            out float[] weights, out float[] clusterOffsets)
        {
            weights = clusterOffsets = Array.Empty<float>();
            data = info.Body ?? data;
            var descriptor = info.ShDescriptor;
            // The descriptor is [bands0, components, rays, weightCount, sampleStride]; anything
            // shorter is rejected.
            if (descriptor.Length < 5 || sourceVertices.Length == 0) return false;
            var bands0 = (int)descriptor[0];
            var components = (int)descriptor[1];
            var rays = (int)descriptor[2];
            var weightCount = (int)descriptor[3];
            var sampleStride = (int)descriptor[4];
            // Only 4-coefficient, 3-component sets with one to four weights are read, and
            // weightCount may not exceed sampleStride × 4.
            if (bands0 * bands0 != Coefficients || components != 3 || rays < 1
                || weightCount < 1 || weightCount > 4 || sampleStride < 1
                || weightCount > sampleStride * 4) return false;
            var buffers = info.MeshBuffers;
            var starts = new int[buffers.Count];
            var total = 0;
            // starts holds each buffer's first global vertex. Buffers of 100 and 50 vertices give
            // starts [0, 100] and a total of 150, so source 120 is vertex 20 of buffer 1.
            for (var b = 0; b < buffers.Count; b++)
            {
                starts[b] = total;
                total += (int)buffers[b].VertexCount;
            }
            // Four floats per vertex. Only the first weightCount weights and the first float of
            // each cluster slot are written; the rest stay zero.
            var result = new float[sourceVertices.Length * 4];
            var clusters = new float[sourceVertices.Length * 4];
            var cursor = 0;
            for (var src = 0; src < sourceVertices.Length; src++)
            {
                var source = sourceVertices[src];
                if (source < 0 || source >= total) return false;
                while (cursor + 1 < buffers.Count && source >= starts[cursor + 1]) cursor++;
                while (cursor > 0 && source < starts[cursor]) cursor--;
                // The cursor resumes from the previous vertex's buffer, so ascending sources cost
                // about one step each, and any order still lands in the right buffer.
                var mb = buffers[cursor];
                // Skinned, tree and rigid vertices are 28, 36 and 20 bytes. Any other layout, or a
                // buffer sharing LOD0 vertices, fails the whole call.
                var stride = mb.IsEngineSkinned ? 28
                    : Engine_MdlTreeStreams.IsTreeLayout(mb) ? 36
                    : mb.IsEngineRigid ? 20 : 0;
                if (stride == 0 || mb.SharesLod0Vertices) return false;
                var byVertex = source - starts[cursor];
                var vertex = mb.VertexOffset + byVertex * stride;
                // Weights start after the 16-bit index list, at 16 × sampleStride bytes per
                // vertex. With 300 indices and sampleStride 1, vertex 5 starts at FaceOffset + 600
                // + 80.
                var face = mb.FaceOffset + (int)mb.FaceCount * 2 + byVertex * 16 * sampleStride;
                // vertex + 8 covers the big-endian half at bytes 6–7.
                if (vertex + 8 > data.Length || face + weightCount * 4 > data.Length) return false;
                clusters[src * 4] = MdlReader.HalfToFloat((ushort)(data[vertex + 6] << 8 | data[vertex + 7]));
                for (var e = 0; e < weightCount; e++)
                    result[src * 4 + e] = BitConverter.Int32BitsToSingle((int)MdlReader.ReadU32BE(data, face + e * 4));
            }
            weights = result;
            clusterOffsets = clusters;
            return true;
        }

        /// <summary>The probe coefficient table folded through the three channel lights
        /// into twelve vec4 constants: per probe, a DC row, then one row per channel
        /// holding each weight's dot product. Rows not reached stay zero.</summary>
        public static Godot.Collections.Array<Vector4> Constants(uint[] descriptor, float[] table,
            Vector4 lr, Vector4 lg, Vector4 lb)
        {
            var solver = new Godot.Collections.Array<Vector4>();
            for (var i = 0; i < 12; i++) solver.Add(Vector4.Zero);
            if (descriptor.Length < 5) return solver;
            var components = (int)descriptor[1];
            var rays = (int)descriptor[2];
            var weights = (int)descriptor[3];
            const int bands = Coefficients;
            // Fixed at one channel's four coefficients; descriptor[0] and descriptor[4] are not
            // read here.
            const int sampleStride = 4;
            // Each probe holds a base block, then one block per weight, each of components × 4
            // floats, channel after channel. With four weights and three components that is 60
            // floats per probe. Every probe fills at least four rows, a DC row and one per channel,
            // so probeStride is 4 and probes 0–2 fill rows 0–3, 4–7 and 8–11.
            var length = (weights + 1) * components * bands;
            var probeStride = Math.Max(4, (weights * components + 4) / 4);
            (Vector4 ch, Vector4 light)[] channels = { (lr, lr), (lg, lg), (lb, lb) };
            for (var probe = 0; probe < rays; probe++)
            {
                var at = probe * probeStride;
                // Stops at the first probe whose four rows pass row 11 or whose block runs past
                // the table.
                if (at + 3 >= 12 || (probe + 1) * length > table.Length) break;
                var start = probe * length;
                var dc = new Vector4(
                    Dot(table, start, lr),
                    Dot(table, start + sampleStride, lg),
                    Dot(table, start + 2 * sampleStride, lb), 0);
                solver[at] = dc;
                for (var c = 0; c < 3; c++)
                {
                    var direct = Vector4.Zero;
                    // A Vector4 holds at most four weights.
                    for (var w = 0; w < weights && w < 4; w++)
                    {
                        // c * sampleStride picks channel c's four coefficients within weight w's
                        // block.
                        var s = start + (w + 1) * components * bands + c * sampleStride;
                        direct[w] = Dot(table, s, channels[c].light);
                    }
                    solver[at + 1 + c] = direct;
                }
            }
            return solver;
        }

        private static float Dot(float[] table, int at, Vector4 l) =>
            table[at] * l.X + table[at + 1] * l.Y + table[at + 2] * l.Z + table[at + 3] * l.W;
        /// <summary>Per source vertex, the four SH coefficients per channel: the
        /// vertex's probe base row plus each transfer weight times its row. False when
        /// any vertex falls outside a supported layout or a known probe.</summary>
        public static bool TryExpand(byte[] data, MdlInfo info, int[] sourceVertices,
            out float[] red, out float[] green, out float[] blue)
        {
            red = green = blue = Array.Empty<float>();
            data = info.Body ?? data;
            var descriptor = info.ShDescriptor;
            if (descriptor.Length < 5 || sourceVertices.Length == 0) return false;
            var bands = (int)descriptor[0] * (int)descriptor[0];
            var components = (int)descriptor[1];
            var rays = (int)descriptor[2];
            var selected = (int)descriptor[3];
            var sampleStride = (int)descriptor[4];
            if (bands != Coefficients || components != 3 || rays < 1 || selected < 1 || sampleStride < 1
                || selected > sampleStride * 4) return false;
            var probeLength = (selected + 1) * components * bands;
            // The block layout is the same as in Constants, and the table must hold all rays
            // probes.
            if (info.ShProbeData.Length < rays * probeLength) return false;
            var probeStride = Math.Max(4, (selected * components + 4) / 4);
            var table = info.ShProbeData;
            var buffers = info.MeshBuffers;
            var starts = new int[buffers.Count];
            var total = 0;
            for (var b = 0; b < buffers.Count; b++)
            { starts[b] = total; total += (int)buffers[b].VertexCount; }
            var red0 = new float[sourceVertices.Length * 4];
            var green0 = new float[sourceVertices.Length * 4];
            var blue0 = new float[sourceVertices.Length * 4];
            var cursor = 0;
            for (var src = 0; src < sourceVertices.Length; src++)
            {
                var source = sourceVertices[src];
                if (source < 0 || source >= total) return false;
                while (cursor + 1 < buffers.Count && source >= starts[cursor + 1]) cursor++;
                while (cursor > 0 && source < starts[cursor]) cursor--;
                var mb = buffers[cursor];
                var stride = mb.IsEngineSkinned ? 28
                    : Engine_MdlTreeStreams.IsTreeLayout(mb) ? 36
                    : mb.IsEngineRigid ? 20 : 0;
                if (stride == 0 || mb.SharesLod0Vertices) return false;
                var byVertex = source - starts[cursor];
                var vertex = mb.VertexOffset + byVertex * stride;
                var face = mb.FaceOffset + (int)mb.FaceCount * 2 + byVertex * 16 * sampleStride;
                if (vertex + 8 > data.Length || face + selected * 4 > data.Length) return false;
                // Round, not floor: float error near a boundary would otherwise flip
                // the reading by a whole cluster.
                var cluster = (int)MathF.Round(MdlReader.HalfToFloat((ushort)(data[vertex + 6] << 8 | data[vertex + 7]))) / probeStride;
                // The half at byte 6 counts constant rows, and dividing by probeStride gives the
                // probe. With four weights, an offset of 8 is probe 2.
                if (cluster < 0 || cluster >= rays) return false;
                var probe = cluster * probeLength;
                // The base row holds channel c's coefficients at probe, probe + 4 and probe + 8.
                for (var c = 0; c < bands; c++)
                {
                    red0[src * 4 + c] = table[probe + c];
                    green0[src * 4 + c] = table[probe + bands + c];
                    blue0[src * 4 + c] = table[probe + 2 * bands + c];
                }
                // Each weight adds its own block, scaled. With three components, weight w's block
                // starts (w + 1) × 12 floats into the probe.
                for (var w = 0; w < selected; w++)
                {
                    var weight = BitConverter.Int32BitsToSingle((int)MdlReader.ReadU32BE(data, face + w * 4));
                    var p = probe + (w + 1) * components * bands;
                    for (var c = 0; c < bands; c++)
                    {
                        red0[src * 4 + c] += weight * table[p + c];
                        green0[src * 4 + c] += weight * table[p + bands + c];
                        blue0[src * 4 + c] += weight * table[p + 2 * bands + c];
                    }
                }
            }
            red = red0;
            green = green0;
            blue = blue0;
            return true;
        }
    }
}
