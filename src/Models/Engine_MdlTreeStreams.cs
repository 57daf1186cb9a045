/*
 * Unpacks tree vertex data from the model bytes for a list of global source vertex indices. Each
 * index is mapped to its mesh buffer through running start offsets, then its layout and bounds are
 * checked, and its pivot and two colours are written into three parallel arrays with four floats
 * per vertex. IsTreeLayout is also used by the transfer reader to pick its 36-byte stride. Any bad
 * vertex fails the whole call.
 */
using System;
using Godot;

#nullable enable

namespace Peldelix.Models
{
    /// <summary>
    /// 36-byte tree vertices: pivot halves at offsets 20, 22 and 24, and two colours
    /// at 28 and 32, unpacked per source vertex.
    /// </summary>
    public static class Engine_MdlTreeStreams
    {
        private const int Stride = 36;

        /// <summary>Reads the full tree streams; false unless every submitted vertex
        /// sits in a tree layout.</summary>
        public static bool TryRead(byte[] data, MdlInfo info, int[] sourceVertices,
            out float[] pivots, out float[] colour1, out float[] colour2)
        {
            // Outputs are set to empty before any return, so a false result always leaves them
            // empty.
            pivots = colour1 = colour2 = Array.Empty<float>();
            data = info.Body ?? data;
            var buffers = info.MeshBuffers;
            if (sourceVertices.Length == 0 || buffers.Count == 0) return false;
            var starts = new int[buffers.Count];
            var total = 0;
            var anyTree = false;
            // starts[b] is the global index of buffer b's first vertex. For example, counts 10 and
            // 5 give starts 0 and 10, and a total of 15.
            for (var b = 0; b < buffers.Count; b++)
            {
                starts[b] = total;
                total += (int)buffers[b].VertexCount;
                anyTree |= IsTreeLayout(buffers[b]);
            }
            if (!anyTree) return false;
            var outPivot = new float[sourceVertices.Length * 4];
            var outColour1 = new float[sourceVertices.Length * 4];
            var outColour2 = new float[sourceVertices.Length * 4];
            var cursor = 0;
            for (var src = 0; src < sourceVertices.Length; src++)
            {
                var source = sourceVertices[src];
                // With a total of 15, index 15 is rejected.
                if (source < 0 || source >= total) return false;
                while (cursor + 1 < buffers.Count && source >= starts[cursor + 1]) cursor++;
                while (cursor > 0 && source < starts[cursor]) cursor--;
                // The cursor moves forward or back from where it last stopped, so sorted indices
                // cost little. With starts 0 and 10, source 12 lands in buffer 1 as local vertex
                // 2.
                var mb = buffers[cursor];
                if (!IsTreeLayout(mb)) return false;
                var vertex = mb.VertexOffset + (source - starts[cursor]) * Stride;
                // The whole 36-byte record must fit, although the last byte read is at offset 35.
                if (vertex + Stride > data.Length) return false;
                // Slot 0 of each pivot quad is never written, so it stays 0.
                outPivot[src * 4 + 1] = Half(data, vertex + 20);
                outPivot[src * 4 + 2] = Half(data, vertex + 22);
                outPivot[src * 4 + 3] = Half(data, vertex + 24);
                Colour(data, vertex + 28, outColour1, src * 4);
                Colour(data, vertex + 32, outColour2, src * 4);
            }
            pivots = outPivot;
            colour1 = outColour1;
            colour2 = outColour2;
            return true;
        }

        public static bool IsTreeLayout(MdlMeshBuffer mb)
            => mb.IsEngineTree
               || (mb.IsFoliagePath && mb.FoliageVertexStride == Stride);

        /// <summary>
        /// Big-endian half: the high byte comes first.
        /// </summary>
        private static float Half(byte[] data, int at)
            => MdlReader.HalfToFloat((ushort)(data[at] << 8 | data[at + 1]));

        // Bytes 1–3 then byte 0, each scaled to 0–1.
        private static void Colour(byte[] data, int at, float[] into, int to)
        {
            into[to] = data[at + 1] / 255f;
            into[to + 1] = data[at + 2] / 255f;
            into[to + 2] = data[at + 3] / 255f;
            into[to + 3] = data[at] / 255f;
        }
    }
}
