/*
 * Decodes two big-endian binary layouts into a LightProbeField: a lattice of root cells with
 * kd-tree descriptors, leaves and four value banks, or a versioned probe set with probe positions,
 * nine RGB coefficients per probe, and convex cells. Each decoder moves one BeReader cursor from
 * front to back, so every section must directly follow the one before it. Any failure returns
 * false with a message and may leave the out field partly filled. Sections with many values are
 * checked against the bytes remaining before anything is allocated. The private helpers turn raw
 * u32 and u16 words into floats, vectors and signed shorts.
 */
using System;
using Godot;

namespace Peldelix.Lighting
{
    /// <summary>Light-probe binary decoders, big-endian: the lattice format (<see cref="TryParse"/>)
    /// and the probe-set format, version 2, with per-probe nine-coefficient RGB data plus the
    /// convex plane cells enclosing the probes (<see cref="TryParseProbeSet"/>).</summary>
    public static class Engine_LightProbeField
    {
        public const uint ProbeSetVersion = 2;

        /// <summary>
        /// The layout is read in this order: three vec3 (origin, bounds, cell extent), five u32
        /// dims, a root count with that many key/id pairs, per-root level starts, a level-offset
        /// table, per-root node starts, s16 descriptors, per-root leaf starts, 32-byte leaves, and
        /// four banks of vec3 values.
        /// </summary>
        public static bool TryParse(byte[] bytes, out LightProbeField field, out string error)
        {
            field = new LightProbeField();
            error = string.Empty;
            var r = new BeReader(bytes);
            if (!ReadVec3(r, out var origin) || !ReadVec3(r, out var boundsSize) || !ReadVec3(r, out var cellExtent))
            { error = "truncated reading lattice header"; return false; }
            field.Origin = origin;
            field.BoundsSize = boundsSize;
            field.CellExtent = cellExtent;
            if (!r.U32(out uint dimX) || !r.U32(out uint dimY) || !r.U32(out uint dimZ) ||
                !r.U32(out uint maxDepth) || !r.U32(out uint shBands))
            { error = "truncated reading dims"; return false; }
            field.DimX = (int)dimX;
            field.DimY = (int)dimY;
            field.DimZ = (int)dimZ;
            field.MaxInternalDepth = (int)maxDepth;
            field.ShBands = (int)shBands;
            // Each root pair is two u32 words, so a count of 100 needs 800 bytes left. Checking
            // first stops a huge count from allocating arrays the data cannot fill.
            if (!r.U32(out uint rootCount) || rootCount * 8UL > (ulong)(bytes.Length - r.Position))
            { error = "truncated reading root count"; return false; }
            var keys = new int[(int)rootCount];
            var ids = new int[(int)rootCount];
            for (uint i = 0; i < rootCount; i++)
            {
                if (!r.U32(out uint key) || !r.U32(out uint id)) { error = $"truncated root pair {i}"; return false; }
                keys[i] = (int)key;
                ids[i] = (int)id;
            }
            // Keys are sorted together with their ids, so the sampler can binary-search a key and
            // still find the matching root index.
            SortPairs(keys, ids);
            field.RootPairKeys = keys;
            field.RootPairIds = ids;
            if (!r.U32Array(rootCount, out uint[] levelStarts)) { error = "truncated reading root level starts"; return false; }
            field.RootLevelStart = levelStarts;
            if (!r.U32(out uint levelCount) || !r.U32Array(levelCount, out uint[] levelOffsets))
            { error = "truncated reading level offsets"; return false; }
            field.LevelOffsets = levelOffsets;
            if (!r.U32Array(rootCount, out uint[] nodeStarts)) { error = "truncated reading root node starts"; return false; }
            field.RootNodeStart = nodeStarts;
            if (!r.U32(out uint descriptorCount) || descriptorCount * 2UL > (ulong)(bytes.Length - r.Position) ||
                !ReadS16Array(r, descriptorCount, out short[] descriptors))
            { error = "truncated reading node descriptors"; return false; }
            field.NodeDescriptors = descriptors;
            if (!r.U32Array(rootCount, out uint[] leafStarts)) { error = "truncated reading root leaf starts"; return false; }
            field.RootLeafStart = leafStarts;
            // Each leaf holds 32 bytes, four bank-index bytes for each of eight corners, so a
            // leafCount of 3 copies 96 bytes as one block.
            if (!r.U32(out uint leafCount) || leafCount * 32UL > (ulong)(bytes.Length - r.Position) ||
                !r.Bytes(leafCount * 32u, out byte[] leaves))
            { error = "truncated reading leaves"; return false; }
            field.Leaves = leaves;
            var banks = new Vector3[4][];
            // The four banks are stored back to back, and each has its own count of 12-byte
            // vectors.
            for (int band = 0; band < 4; band++)
            {
                if (!r.U32(out uint bankCount) || bankCount * 12UL > (ulong)(bytes.Length - r.Position))
                { error = $"truncated reading bank {band} count"; return false; }
                var bank = new Vector3[(int)bankCount];
                for (uint entry = 0; entry < bankCount; entry++)
                {
                    if (!ReadVec3(r, out var value)) { error = $"truncated bank {band} entry {entry}"; return false; }
                    bank[entry] = value;
                }
                banks[band] = bank;
            }
            field.Banks = banks;
            return true;
        }

        public static bool TryParseProbeSet(byte[] bytes, out LightProbeField field, out string error)
        {
            field = new LightProbeField();
            error = string.Empty;
            var r = new BeReader(bytes);
            // Only the exact ProbeSetVersion is accepted; any other value, or a buffer shorter
            // than four bytes, fails here.
            if (!r.U32(out uint version) || version != ProbeSetVersion) { error = $"unsupported probe set version (accepts {ProbeSetVersion})"; return false; }
            // A probe takes 12 bytes of position plus nine 12-byte coefficients, 120 bytes in all.
            // Because the whole block is checked here, the reads in the loop below do not test
            // their results.
            if (!r.U32(out uint probeCount) || probeCount * (12UL + 108UL) > (ulong)(bytes.Length - r.Position))
            { error = "truncated reading probes"; return false; }
            var positions = new Vector3[probeCount];
            // Coefficients are stored flat: probe i owns entries i*9 through i*9+8.
            var coefficients = new Vector3[probeCount * 9];
            for (uint i = 0; i < probeCount; i++)
            {
                ReadVec3(r, out positions[i]);
                for (int c = 0; c < 9; c++) ReadVec3(r, out coefficients[i * 9 + c]);
            }
            // The bound counts 8 bytes per cell, for the face-count and neighbour-count words.
            // Faces and neighbours are checked again inside each cell.
            if (!r.U32(out uint cellCount) || cellCount * 8UL > (ulong)(bytes.Length - r.Position))
            { error = "truncated reading cell count"; return false; }
            var planes = new Vector4[cellCount][];
            var links = new int[cellCount][];
            // Cell bounds are the union of the face polygon vertices; cell sampling only
            // engages inside this box.
            var boundMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var boundMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (uint c = 0; c < cellCount; c++)
            {
                // A face needs at least 20 bytes: a normal, a plane offset and a vertex count.
                if (!r.U32(out uint faces) || faces * 20UL > (ulong)(bytes.Length - r.Position))
                { error = $"truncated cell {c} face count"; return false; }
                var set = new Vector4[faces];
                for (uint f = 0; f < faces; f++)
                {
                    // The plane's normal and scalar offset are packed into one Vector4, with the
                    // offset in W.
                    if (!ReadVec3(r, out var normal) || !ReadF32(r, out float s) || !r.U32(out uint vertexCount) ||
                        vertexCount * 12UL > (ulong)(bytes.Length - r.Position))
                    { error = $"truncated cell {c} face {f}"; return false; }
                    set[f] = new Vector4(normal.X, normal.Y, normal.Z, s);
                    // Face vertices are read only to grow the overall cell box; they are not kept
                    // for each cell.
                    for (uint v = 0; v < vertexCount; v++)
                    {
                        ReadVec3(r, out var vertex);
                        boundMin = new Vector3(MathF.Min(boundMin.X, vertex.X), MathF.Min(boundMin.Y, vertex.Y), MathF.Min(boundMin.Z, vertex.Z));
                        boundMax = new Vector3(MathF.Max(boundMax.X, vertex.X), MathF.Max(boundMax.Y, vertex.Y), MathF.Max(boundMax.Z, vertex.Z));
                    }
                }
                if (!r.U32(out uint neighbourCount) || neighbourCount * 4UL > (ulong)(bytes.Length - r.Position))
                { error = $"truncated cell {c} neighbours"; return false; }
                var n = new int[neighbourCount];
                for (uint i = 0; i < neighbourCount; i++) { r.U32(out uint neighbour); n[i] = (int)neighbour; }
                planes[c] = set;
                links[c] = n;
            }
            // Fields are assigned only after every cell has parsed. With zero cells the bounds
            // stay at float.MaxValue and MinValue, which is an empty box.
            field.ProbePositions = positions;
            field.ProbeCoefficients = coefficients;
            field.CellPlanes = planes;
            field.CellLinks = links;
            field.CellBoundsMin = boundMin;
            field.CellBoundsMax = boundMax;
            return true;
        }

        private static bool ReadVec3(BeReader reader, out Vector3 value)
        {
            value = Vector3.Zero;
            if (!ReadF32(reader, out float x) || !ReadF32(reader, out float y) || !ReadF32(reader, out float z)) return false;
            value = new Vector3(x, y, z);
            return true;
        }

        private static bool ReadF32(BeReader reader, out float value)
        {
            value = 0;
            if (!reader.U32(out uint bits)) return false;
            // The u32 bit pattern is reinterpreted as an IEEE 754 single, so the float is read in
            // big-endian byte order.
            value = BitConverter.Int32BitsToSingle((int)bits);
            return true;
        }

        /// <summary>
        /// On a short read the out array stays empty rather than partial. TryParse has already
        /// checked 2 bytes per descriptor before calling.
        /// </summary>
        private static bool ReadS16Array(BeReader reader, uint count, out short[] values)
        {
            values = Array.Empty<short>();
            var result = new short[count];
            for (uint i = 0; i < count; i++)
            {
                if (!reader.U16(out ushort value)) return false;
                result[i] = (short)value;
            }
            values = result;
            return true;
        }

        /// <summary>
        /// Array.Sort with a second array reorders the ids in step with the keys.
        /// </summary>
        private static void SortPairs(int[] keys, int[] ids) => Array.Sort(keys, ids);
    }
}
