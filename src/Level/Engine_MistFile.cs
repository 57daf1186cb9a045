// Reads a .mist file of volumetric columns. Only format 4 is read.

using System;
using System.Collections.Generic;

namespace Peldelix.Level;

/// <summary>
/// One volumetric column, in the file's own terms.
/// </summary>
public sealed class MistVolume
{
    /// <summary>
    /// Lower corner of the box, three floats in file order; TryParseRecord fills the array in place
    /// through out parameters.
    /// </summary>
    public float[] BoxMin { get; } = new float[3];
    /// <summary>
    /// Box extent along each axis, read straight after BoxMin.
    /// </summary>
    public float[] BoxSize { get; } = new float[3];

    public float Density { get; set; }

    public float ScrollU { get; set; }
    public float ScrollV { get; set; }
    public float GenScalar1 { get; set; }
    public float GenScalar2 { get; set; }
    public float PackedX { get; set; }
    public float PackedY { get; set; }
    public float Field208 { get; set; }
    public float Reciprocal { get; set; }
    /// <summary>
    /// Three floats read after PackedX and PackedY, in file order.
    /// </summary>
    public float[] Colour { get; } = new float[3];
    public float Falloff { get; set; }
    /// <summary>
    /// Set from a single flag byte; any non-zero value counts as true.
    /// </summary>
    public bool HasTexture { get; set; }
    /// <summary>
    /// When HasTexture is set, holds every byte left in the record after the flag; stays empty when
    /// the flag is clear or no bytes remain.
    /// </summary>
    public byte[] TextureBlob { get; set; } = [];
}

/// <summary>
/// What TryParse returns: the version read from the header and the volumes in extent-table order.
/// </summary>
public sealed class MistScene
{
    public uint Version { get; set; }
    public List<MistVolume> Volumes { get; } = [];
}

public static class Engine_MistFile
{
    private const uint MistVersion = 4;
    /// <summary>
    /// A count above this is refused before the extent table array is sized from it, so a corrupt
    /// header cannot ask for a huge allocation.
    /// </summary>
    private const uint MaxRecordCount = 256;
    /// <summary>
    /// The fixed part of a record is nineteen four-byte floats (3 box_min, 3 box_size, density, 2
    /// scroll, 2 gen_scalar, 2 packed, 3 colour, field_208, reciprocal, falloff) plus the one-byte
    /// texture flag: 19 × 4 + 1 = 77.
    /// </summary>
    private const uint MinRecordSize = 77;

    /// <summary>
    /// The header is two big-endian words, version then record count, followed by one offset/length
    /// pair per record, with offsets counted from the start of the file. Returns false with a
    /// message on the first problem; scene may then already hold the volumes parsed before it.
    /// </summary>
    public static bool TryParse(byte[] bytes, out MistScene scene, out string error)
    {
        scene = new MistScene();
        error = string.Empty;

        // Eight bytes cover the version and count words; the extent table is bounds-checked later
        // by the Reader.
        if (bytes.Length < 8)
        {
            error = "too small for a .mist header";
            return false;
        }

        Reader reader = new(bytes);

        if (!reader.U32(out uint version) || version != MistVersion)
        {
            error = $"unsupported .mist version {version} (expected {MistVersion})";
            return false;
        }

        scene.Version = version;

        if (!reader.U32(out uint count) || count > MaxRecordCount)
        {
            error = $"implausible record count {count}";
            return false;
        }

        // An empty scene is valid and returns with no volumes.
        if (count == 0)
            return true;

        (uint Offset, uint Length)[] extents = new (uint Offset, uint Length)[count];

        // The first pass reads the whole table and rejects short records before any record is
        // parsed.
        for (uint i = 0; i < count; i++)
        {
            if (!reader.U32(out uint offset) || !reader.U32(out uint length))
            {
                error = "truncated reading extent table";
                return false;
            }

            if (length < MinRecordSize)
            {
                error = $"record {i} length {length} below minimum {MinRecordSize}";
                return false;
            }

            extents[i] = (offset, length);
        }

        for (uint i = 0; i < count; i++)
        {
            (uint offset, uint length) = extents[i];

            // Widened to ulong so offset + length cannot wrap; for example, offset 0xFFFFFFF0 with
            // length 0x20 would wrap to 0x10 as uint. Passing this check also keeps the int casts
            // below in range.
            if ((ulong)offset + length > (ulong)bytes.Length)
            {
                error = $"record {i} extent [{offset}..{offset + length}) past end of file";
                return false;
            }

            // Each record gets its own Reader bounded to its extent, so reads stop at the extent's
            // end and Remaining counts only this record.
            if (!TryParseRecord(new Reader(bytes, (int)offset, (int)length), out MistVolume volume, out string recordError))
            {
                error = $"record {i}: {recordError}";
                return false;
            }

            scene.Volumes.Add(volume);
        }

        return true;
    }

    /// <summary>
    /// Fields are read strictly in file order, and a short read fails with the name of the field
    /// that ran out.
    /// </summary>
    private static bool TryParseRecord(Reader reader, out MistVolume volume, out string error)
    {
        volume = new MistVolume();
        error = string.Empty;

        for (int i = 0; i < 3; i++)
        {
            if (!reader.F32(out volume.BoxMin[i]))
            {
                error = "truncated reading box_min";
                return false;
            }
        }

        for (int i = 0; i < 3; i++)
        {
            if (!reader.F32(out volume.BoxSize[i]))
            {
                error = "truncated reading box_size";
                return false;
            }
        }

        if (!reader.F32(out float density))
        {
            error = "truncated reading density";
            return false;
        }

        volume.Density = density;

        if (!reader.F32(out float scrollU) || !reader.F32(out float scrollV))
        {
            error = "truncated reading scroll";
            return false;
        }

        volume.ScrollU = scrollU;
        volume.ScrollV = scrollV;

        if (!reader.F32(out float genScalar1) || !reader.F32(out float genScalar2))
        {
            error = "truncated reading gen_scalar";
            return false;
        }

        volume.GenScalar1 = genScalar1;
        volume.GenScalar2 = genScalar2;

        if (!reader.F32(out float packedX) || !reader.F32(out float packedY))
        {
            error = "truncated reading packed";
            return false;
        }

        volume.PackedX = packedX;
        volume.PackedY = packedY;

        for (int i = 0; i < 3; i++)
        {
            if (!reader.F32(out volume.Colour[i]))
            {
                error = "truncated reading colour";
                return false;
            }
        }

        if (!reader.F32(out float field208))
        {
            error = "truncated reading field_208";
            return false;
        }

        volume.Field208 = field208;

        if (!reader.F32(out float reciprocal))
        {
            error = "truncated reading reciprocal";
            return false;
        }

        volume.Reciprocal = reciprocal;

        if (!reader.F32(out float falloff))
        {
            error = "truncated reading falloff";
            return false;
        }

        volume.Falloff = falloff;

        if (!reader.U8(out byte hasTexture))
        {
            error = "truncated reading has_texture flag";
            return false;
        }

        volume.HasTexture = hasTexture != 0;

        if (volume.HasTexture)
        {
            // The texture runs to the end of the record extent, so its length is whatever the
            // extent leaves after the 77 fixed bytes; for example, a 100-byte record yields a
            // 23-byte blob.
            int available = reader.Remaining;

            if (available > 0)
            {
                volume.TextureBlob = new byte[available];

                if (!reader.Blob(volume.TextureBlob, available))
                {
                    error = "truncated reading texture blob";
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// A cursor over a window of data that begins at start and is length bytes long; every read
    /// checks against the window's end and returns false without moving when it would cross it.
    /// </summary>
    private sealed class Reader(byte[] data, int start, int length)
    {
        private readonly byte[] _data = data;
        private readonly int _base = start;
        private readonly int _limit = start + length;

        public Reader(byte[] data) : this(data, 0, data.Length)
        {
        }

        public int Position { get; private set; } = start;

        /// <summary>
        /// Counts bytes left before the window's end, not the end of the array.
        /// </summary>
        public int Remaining => _limit - Position;

        public bool U8(out byte value)
        {
            value = 0;

            if (Position + 1 > _limit)
                return false;

            value = _data[Position++];
            return true;
        }

        /// <summary>
        /// Big-endian: the bytes 00 00 00 04 give 4.
        /// </summary>
        public bool U32(out uint value)
        {
            value = 0;

            if (Position + 4 > _limit)
                return false;

            value = (uint)(
                (_data[Position] << 24) |
                (_data[Position + 1] << 16) |
                (_data[Position + 2] << 8) |
                _data[Position + 3]);
            Position += 4;
            return true;
        }

        /// <summary>
        /// Reinterprets the bits of the big-endian word as an IEEE single, so byte order matters
        /// just as it does for U32.
        /// </summary>
        public bool F32(out float value)
        {
            value = 0;

            if (!U32(out uint bits))
                return false;

            value = BitConverter.Int32BitsToSingle((int)bits);
            return true;
        }

        public bool Blob(byte[] dst, int length)
        {
            if (Position + length > _limit)
                return false;

            Array.Copy(_data, Position, dst, 0, length);
            Position += length;
            return true;
        }
    }
}
