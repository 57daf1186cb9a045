/*
 * Reads a big-endian .water byte array into a WaterScene. TryParse checks the eight-byte header
 * (version, then body count) and validates the body offset table. It then hands each offset to
 * TryParseBody with a fresh Reader, and the version decides which parameter slots a body record
 * holds. A body that fails to parse is dropped while the others are kept, so the call fails only
 * on a bad header or table, or when no body survives. Each count and length is bounded before it
 * drives an allocation or a copy.
 */
using System;
using System.Linq;
using System.Text;

namespace Peldelix.Level;

/// <summary>
/// Parser for the big-endian <c>.water</c> format: a version, a body offset table, then per body a
/// marker-framed record of parameters, two texture paths and its tiles.
/// </summary>
public static class Engine_WaterFile
{
    /// <summary>
    /// Each body record and each tile starts with this value, and each tile also ends with it; a
    /// mismatch rejects the whole body.
    /// </summary>
    private const uint Marker = 0xFEC;
    /// <summary>
    /// Caps on counts read from the file: a larger body count fails the header, and any other
    /// oversized count rejects its body before anything is allocated from it.
    /// </summary>
    private const uint MaxBodyCount = 256;
    private const uint MaxTileCount = 4096;
    private const uint MaxAuxCount = 64;
    private const uint MaxMaskBytes = 1024 * 1024;
    /// <summary>
    /// Per-axis cell cap; a 1024×1024 tile needs a mask of exactly 1 MiB, which MaxMaskBytes still
    /// allows.
    /// </summary>
    private const uint MaxCells = 1024;

    /// <summary>
    /// Version 2 stores all 37 slots in index order.
    /// </summary>
    private static readonly int[] Version2Slots = Enumerable.Range(0, WaterParam.Count).ToArray();

    /// <summary>
    /// Unknown versions give null, which TryParse reports as unsupported.
    /// </summary>
    private static int[]? SlotsFor(uint version) => version switch
    {
        2 => Version2Slots,
        3 => WaterParam.Version3Slots,
        _ => null,
    };

    public static bool TryParse(byte[] bytes, out WaterScene scene, out string error)
    {
        scene = new WaterScene();
        error = string.Empty;
        // The header is two u32 values, version then body count.
        if (bytes.Length < 8)
        {
            error = "too small for a .water header";
            return false;
        }

        var reader = new Reader(bytes);
        reader.U32(out uint version);
        int[]? slots = SlotsFor(version);
        if (slots is null)
        {
            error = $"unsupported .water version {version}";
            return false;
        }

        scene.Version = version;
        if (!reader.U32(out uint bodyCount) || bodyCount > MaxBodyCount)
        {
            error = $"implausible body count {bodyCount}";
            return false;
        }

        scene.BodyCount = bodyCount;
        // An empty body list is accepted here and returns true with no bodies, before the no-body
        // check further down.
        if (bodyCount == 0)
        {
            return true;
        }

        // Offsets must point past the table: for 3 bodies the table ends at 8 + 3×4 = 20, so 20 is
        // the lowest valid offset.
        long tableEnd = 8L + bodyCount * 4L;
        if (tableEnd > bytes.Length)
        {
            error = "offset table past end of file";
            return false;
        }

        uint[] offsets = new uint[bodyCount];
        for (uint body = 0; body < bodyCount; body++)
        {
            if (!reader.U32(out offsets[body]))
            {
                error = "truncated offset table";
                return false;
            }

            if (offsets[body] < tableEnd || offsets[body] >= bytes.Length)
            {
                error = $"body {body} offset {offsets[body]} out of range";
                return false;
            }
        }

        for (uint body = 0; body < bodyCount; body++)
        {
            // Each body gets its own Reader at its offset, so offsets may come in any order or
            // repeat; a body whose parse fails is skipped without setting an error.
            if (TryParseBody(new Reader(bytes) { Position = (int)offsets[body] }, slots, out WaterBody parsed))
            {
                // TileCount sums only the bodies that parsed.
                scene.TileCount += (uint)parsed.Tiles.Count;
                scene.Bodies.Add(parsed);
            }
        }

        if (scene.Bodies.Count == 0)
        {
            error = "no body parsed";
            return false;
        }

        return true;
    }

    private static bool TryParseBody(Reader reader, int[] slots, out WaterBody body)
    {
        body = new WaterBody();
        if (!reader.U32(out uint marker) || marker != Marker)
        {
            return false;
        }

        if (!reader.F32(out float paramA) || !reader.F32(out float baseHeight))
        {
            return false;
        }

        body.ParamA = paramA;
        body.BaseHeight = baseHeight;
        // Slots the version does not store stay NaN, so WaterBody.Param returns its fallback for
        // them.
        Array.Fill(body.Params, float.NaN);
        // Values are read in slot-list order and written to each slot's index, not to their read
        // position.
        foreach (int slot in slots)
        {
            if (!reader.F32(out float value))
            {
                return false;
            }

            body.Params[slot] = value;
        }

        if (!reader.Strz(out string normalMap) || !reader.Strz(out string secondaryMap))
        {
            return false;
        }

        body.NormalMapPath = normalMap;
        body.SecondaryMapPath = secondaryMap;
        if (!reader.U32(out uint tileCount) || tileCount > MaxTileCount)
        {
            return false;
        }

        body.DeclaredTileCount = tileCount;
        for (uint index = 0; index < tileCount; index++)
        {
            if (!reader.U32(out marker) || marker != Marker)
            {
                return false;
            }

            var tile = new WaterTile();
            if (!reader.F32(out float centreX) || !reader.F32(out float centreZ) ||
                !reader.F32(out float extentX) || !reader.F32(out float extentZ) ||
                !reader.F32(out float cellsX) || !reader.F32(out float cellsZ))
            {
                return false;
            }

            // The negated form also rejects NaN; the counts are then truncated, so 3.7 becomes 3,
            // and the mask must match the truncated product.
            if (!(cellsX >= 1f) || !(cellsZ >= 1f) || cellsX > MaxCells || cellsZ > MaxCells)
            {
                return false;
            }

            tile.CentreX = centreX;
            tile.CentreZ = centreZ;
            tile.ExtentX = extentX;
            tile.ExtentZ = extentZ;
            tile.CellsX = (int)cellsX;
            tile.CellsZ = (int)cellsZ;

            if (!reader.U32(out uint auxCount) || auxCount > MaxAuxCount)
            {
                return false;
            }

            tile.Aux = new uint[auxCount];
            for (uint aux = 0; aux < auxCount; aux++)
            {
                if (!reader.U32(out tile.Aux[aux]))
                {
                    return false;
                }
            }

            if (!reader.U32(out uint maskBytes) || maskBytes > MaxMaskBytes)
            {
                return false;
            }

            // Need runs before Take because Take does no bounds check of its own.
            if (!reader.Need(maskBytes))
            {
                return false;
            }

            // For a 16×8 tile the mask must be exactly 128 bytes.
            if ((int)maskBytes != tile.CellsX * tile.CellsZ)
            {
                return false;
            }

            tile.Mask = reader.Take((int)maskBytes);
            if (!reader.U32(out marker) || marker != Marker)
            {
                return false;
            }

            body.Tiles.Add(tile);
        }

        // A trailing u32 after the tiles is read and ignored; its absence does not fail the body.
        reader.U32(out _);
        return true;
    }

    /// <summary>Big-endian cursor over the file bytes.</summary>
    private sealed class Reader
    {
        private readonly byte[] _data;

        public Reader(byte[] data)
        {
            _data = data;
        }

        public int Position { get; set; }

        /// <summary>
        /// Widens to long so a large count cannot overflow the sum.
        /// </summary>
        public bool Need(long count) => Position + count <= _data.Length;

        public bool U32(out uint value)
        {
            value = 0;
            if (!Need(4))
            {
                return false;
            }

            // Most significant byte first: bytes 00 00 01 02 give 258.
            value = (uint)_data[Position] << 24 | (uint)_data[Position + 1] << 16 |
                    (uint)_data[Position + 2] << 8 | _data[Position + 3];
            Position += 4;
            return true;
        }

        public bool F32(out float value)
        {
            value = 0f;
            if (!U32(out uint bits))
            {
                return false;
            }

            // Reinterprets the 32 bits as an IEEE single rather than converting the integer value.
            value = BitConverter.Int32BitsToSingle((int)bits);
            return true;
        }

        /// <summary>
        /// Fails when no NUL terminator remains in the data; on success Position lands just past
        /// the terminator.
        /// </summary>
        public bool Strz(out string value)
        {
            value = string.Empty;
            int end = Position;
            while (end < _data.Length && _data[end] != 0)
            {
                end++;
            }

            if (end >= _data.Length)
            {
                return false;
            }

            value = Encoding.ASCII.GetString(_data, Position, end - Position);
            Position = end + 1;
            return true;
        }

        public byte[] Take(int count)
        {
            byte[] result = new byte[count];
            Buffer.BlockCopy(_data, Position, result, 0, count);
            Position += count;
            return result;
        }
    }
}
