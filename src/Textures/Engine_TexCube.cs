using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Peldelix.Textures
{
    /// <summary>
    /// Each level offset of a cube points at a face table: six big-endian offsets, relative
    /// to the table, to that face's segment. Every face's levels are decoded and appended
    /// in level order, giving one contiguous mip chain per face.
    /// </summary>
    public static class Engine_TexCube
    {
        /// <summary>
        /// This is also the upper bound on the face count accepted from a cache entry header.
        /// </summary>
        public const int FaceCount = 6;
        /// <summary>
        /// Six 4-byte offsets: 6 × 4 = 24.
        /// </summary>
        private const int FaceTableSize = 24;

        /// <summary>
        /// Decodes the six faces level by level. Decoding stops at the first level where any
        /// face fails, and the attempt fails only when not even the base level decodes.
        /// </summary>
        public static bool TryDecode(byte[] d, TexHeader header, out TexSurface[] faces, out string error)
        {
            faces = Array.Empty<TexSurface>();
            error = string.Empty;
            if (!header.IsCube) { error = "not a cube texture"; return false; }

            // At least one level is tried, and never more than there are offsets. LevelCount 0
            // tries 1 level; LevelCount 10 with 8 offsets tries 8.
            int mips = Math.Min(Math.Max(1, header.LevelCount), header.LevelOffsets.Length);
            var perFace = new List<byte[]>[FaceCount];
            for (int face = 0; face < FaceCount; face++) perFace[face] = new List<byte[]>(mips);

            int decoded = 0, width = header.Width, height = header.Height;
            for (int level = 0; level < mips; level++)
            {
                int offset = header.LevelOffsets[level];
                // A missing or out-of-range level offset ends the chain quietly, and the earlier
                // levels stand.
                if (offset <= 0 || offset + FaceTableSize > d.Length) break;

                var atMip = true;
                // A level is held back until all six faces decode, so every face keeps the same
                // number of levels.
                byte[][] tile = new byte[FaceCount][];
                for (int face = 0; face < FaceCount; face++)
                {
                    // Offsets of 2^31 or more turn negative in the cast and fail the rel <
                    // FaceTableSize test. So does an offset that points back into the table.
                    int rel = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(offset + face * 4, 4));
                    int seg = offset + rel;
                    if (rel < FaceTableSize || rel > d.Length - offset - 48)
                    {
                        error = $"level {level} face {face}: table entry {rel} is outside the file";
                        atMip = false; break;
                    }
                    if (!Engine_TexPlanes.TryDecodeLevel(d, seg, header, width, height, out byte[] bytes, out string why))
                    {
                        error = $"level {level} face {face}: {why}";
                        atMip = false; break;
                    }
                    tile[face] = bytes;
                }
                if (!atMip) break;

                for (int face = 0; face < FaceCount; face++) perFace[face].Add(tile[face]);
                decoded++;
                // Each level halves with a floor of 1. For example, 100×40 goes to 50×20, 25×10,
                // 12×5, 6×2, 3×1, then 1×1.
                width = Math.Max(1, width / 2);
                height = Math.Max(1, height / 2);
            }

            // When the base level never decodes and no face reported an error, a generic message
            // is returned.
            if (decoded == 0) { if (error.Length == 0) error = "no cube level decoded"; return false; }

            faces = new TexSurface[FaceCount];
            for (int face = 0; face < FaceCount; face++)
            {
                int total = 0;
                foreach (byte[] level in perFace[face]) total += level.Length;
                var stitched = new byte[total];
                int at = 0;
                foreach (byte[] level in perFace[face]) { Buffer.BlockCopy(level, 0, stitched, at, level.Length); at += level.Length; }

                // Width and Height are the base level's. MipLevels is the count actually decoded,
                // which can be less than LevelCount.
                faces[face] = new TexSurface { Width = header.Width, Height = header.Height, Format = header.SurfaceFormat, Data = stitched, MipLevels = decoded };
            }
            // A later level's failure may have left a message in error; success clears it.
            error = string.Empty;
            return true;
        }
    }

    /// <summary>One decoded surface.</summary>
    public sealed class TexSurface
    {
        public int Width { get; init; }
        public int Height { get; init; }
        public byte[] Data { get; init; } = Array.Empty<byte>();
        public TexSurfaceFormat Format { get; init; }

        /// <summary>
        /// Number of mip levels stored contiguously in <see cref="Data"/>; 1 is the base
        /// level alone.
        /// </summary>
        public int MipLevels { get; init; } = 1;

        /// <summary>
        /// Exact payload when <see cref="Data"/> is a rented buffer larger than the payload
        /// (pooled wide decode). -1 means Data.Length is the payload.
        /// </summary>
        internal int PooledLength { get; init; } = -1;

        /// <summary>
        /// A PooledLength of 0 gives an empty span, not the whole buffer.
        /// </summary>
        public ReadOnlySpan<byte> Bytes => PooledLength >= 0 ? new ReadOnlySpan<byte>(Data, 0, PooledLength) : Data;

        /// <summary>True when more than the base level is stored.</summary>
        public bool HasMipmaps => MipLevels > 1;
    }

    /// <summary>
    /// One level's payload regions: the body and an optional alpha segment.
    /// </summary>
    public sealed class TexMip
    {
        public uint CompFlag { get; init; }
        public int BodyOffset { get; init; }
        public int BodySize { get; init; }
        public bool HasSize { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        public uint AlphaCompFlag { get; init; }
        public int AlphaOffset { get; init; }
        public int AlphaSize { get; init; }
    }
}
