/*
 * Reads a big-endian level graphics buffer into an EngineLevelFile. Parse checks the magic text, a
 * version of 11 or 12 and an entry count, then reads that many typed entries in order through one
 * Reader whose position only moves forward. Type 2 and type 21 entries go to ReadType2 and
 * ReadType21, which fill EngineLevelBlock and EngineLevelInstance objects, while path entries are
 * read inline. A truncation sets Error, leaves Ok false and returns what was collected so far; an
 * unhandled type ends parsing with Ok true. The title decides how many paths each block carries
 * and, in version 11, whether four extra values follow each matrix.
 */
using Peldelix.Core;
using Peldelix.Models;
using System.Numerics;
using System.Text;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Peldelix.Level;

/// <summary>
/// One placed instance. Values has 20 slots, filled raw from a type-2 entry, while type-21 parsing
/// sets only position in 0 to 2, heading sine and cosine in 6 and 7, and scale in 9 to 11.
/// </summary>
public sealed class EngineLevelInstance
{
    public ulong Hash { get; set; }

    public byte Flag0 { get; set; }

    public byte Flag1 { get; set; }

    public byte Flag2 { get; set; }

    /// <summary>
    /// Stays null for type-2 instances and is set through SetRotation for type-21 ones.
    /// </summary>
    public Quaternion? Rotation { get; set; }

    /// <summary>
    /// Starts at 3, and the parsers replace it with the result of Engine_ClassicShadows.CastingOf.
    /// </summary>
    public byte Casting { get; set; } = 3;

    public float[] Values { get; } = new float[Engine_EngineLevelFile.Type2InstanceFloats];
}

public sealed class EngineLevelBlock
{
    /// <summary>
    /// Reader position of the entry's type field, so it marks where the entry starts in the input
    /// bytes.
    /// </summary>
    public int Offset { get; set; }

    public uint Type { get; set; }

    public ulong Hash { get; set; }

    public float DrawDistance { get; set; }

    public float FadeFraction { get; set; }

    public byte Casting { get; set; } = 3;

    public string ModelPath { get; set; } = string.Empty;

    public string ShadowModelPath { get; set; } = string.Empty;

    public string LodModelPath { get; set; } = string.Empty;

    /// <summary>
    /// Only a type-2 block read for a title other than Engine_Title.Fable3 fills this; otherwise it
    /// stays empty.
    /// </summary>
    public string ExtraModelPath { get; set; } = string.Empty;

    public List<EngineLevelInstance> Instances { get; } = new();

    /// <summary>
    /// Filled only for type 21, with each cluster stored exactly as read and not checked against
    /// Instances.
    /// </summary>
    public List<EngineLevelCluster> Clusters { get; } = new();
}

/// <summary>
/// Read as two uint fields followed by six floats, 32 bytes in all.
/// </summary>
public readonly record struct EngineLevelCluster(uint First, uint Count, Vector3 Min, Vector3 Max);

public sealed class EngineLevelHeightfield
{
    public ulong LightmapKey { get; set; }

    public string Path { get; set; } = string.Empty;
}

public sealed class EngineLevelFile
{
    /// <summary>
    /// False after any error, though lists filled before the error keep their contents.
    /// </summary>
    public bool Ok { get; set; }

    public uint Version { get; set; }

    public uint EntryCount { get; set; }

    /// <summary>
    /// Counts every type-21 entry read, including those with no instances that are left out of
    /// FoliageBlocks.
    /// </summary>
    public int Type21Blocks { get; set; }

    public int Type21Instances { get; set; }

    /// <summary>
    /// Stays zero unless an unhandled type ended the parse.
    /// </summary>
    public uint StoppedAtType { get; set; }

    public List<EngineLevelBlock> PropBlocks { get; } = new();

    public List<EngineLevelBlock> FoliageBlocks { get; } = new();

    /// <summary>
    /// Type-4 entries are kept even when their path is empty.
    /// </summary>
    public List<EngineLevelHeightfield> Heightfields { get; } = new();

    public List<string> WaterPaths { get; } = new();

    public List<string> MistPaths { get; } = new();

    public string Error { get; set; } = string.Empty;
}

/// <summary>Parser for the engine's level graphics file: prop blocks
/// (type 2), foliage blocks with their clusters (type 21), heightfields
/// (type 4), water (type 5) and mist (type 32) paths. Values are
/// big-endian.</summary>
public static class Engine_EngineLevelFile
{
    public const string Magic = "LevelGraphicsFile";

    public const uint MinVersion = 11, MaxVersion = 12;

    /// <summary>
    /// Type-2 entries carry three paths for Engine_Title.Fable3 and four otherwise, and type-21
    /// entries carry one or two.
    /// </summary>
    public static int Type2PathCountFor(Engine_Title title) => title == Engine_Title.Fable3 ? 3 : 4;

    public static int Type21PathCountFor(Engine_Title title) => title == Engine_Title.Fable3 ? 1 : 2;

    /// <summary>
    /// Serves both as the per-instance float count read for type 2 and as the length of every
    /// EngineLevelInstance.Values array.
    /// </summary>
    public const int Type2InstanceFloats = 20;

    public static EngineLevelFile Parse(byte[] bytes) => Parse(bytes, Engine_Title.Active);
    public static EngineLevelFile Parse(byte[] bytes, Engine_Title title)
    {
        var file = new EngineLevelFile();
        // The header needs the 17 magic bytes plus two 32-bit fields, so anything under 25 bytes
        // is rejected before reading.
        if (bytes is null || bytes.Length < Magic.Length + 8) { file.Error = "file too small for header"; return file; }
        var reader = new Reader(bytes);
        // Compares each byte with the character's low byte, so the magic must sit at offset 0 as
        // plain ASCII.
        for (int i = 0; i < Magic.Length; i++) if (bytes[i] != (byte)Magic[i]) { file.Error = "magic mismatch (expected \"LevelGraphicsFile\")"; return file; }
        reader.Skip(Magic.Length);
        if (!reader.U32(out uint version)) { file.Error = "truncated reading version"; return file; }
        file.Version = version;
        // Version is stored before this check, so a rejected file still reports the version it
        // held.
        if (version < MinVersion || version > MaxVersion) { file.Error = $"unsupported version {version} (engine accepts 11..12)"; return file; }
        if (!reader.U32(out uint count)) { file.Error = "truncated reading entry_count"; return file; }
        file.EntryCount = count;
        // Caps the loop at 1,048,576 entries; each entry is still checked for truncation as it is
        // read.
        if (count > 1024 * 1024) { file.Error = "entry_count looks corrupt"; return file; }

        for (uint i = 0; i < count; i++)
        {
            // Taken before the type is read, so a block's Offset points at its type field.
            int blockStart = reader.Position;
            if (!reader.U32(out uint type)) { file.Error = $"truncated at entry {i} of {count}"; return file; }
            switch (type)
            {
                case 2:
                    if (!ReadType2(reader, blockStart, file, title)) return file;
                    break;
                case 4: // heightfield
                case 5: // water
                case 32: // mist
                    // Each of these three types starts with one zero-terminated string, and only
                    // type 4 adds an 8-byte key after it.
                    if (!reader.CString(out var path)) { file.Error = $"truncated reading string for type {type}"; return file; }
                    if (type == 4)
                    {
                        if (!reader.U64(out ulong key)) { file.Error = "truncated reading type-4 lightmap id"; return file; }
                        file.Heightfields.Add(new EngineLevelHeightfield { Path = path, LightmapKey = key });
                    }
                    else if (type == 5 && path.Length > 0) file.WaterPaths.Add(path);
                    else if (type == 32 && path.Length > 0) file.MistPaths.Add(path);
                    break;
                case 21:
                    if (!ReadType21(reader, blockStart, file, title)) return file;
                    break;
                default:
                    // An unhandled type ends the parse; what was read so
                    // far stands.
                    file.StoppedAtType = type;
                    file.Ok = true;
                    return file;
            }
        }
        file.Ok = true;
        return file;
    }

    /// <summary>
    /// U8, U32, Half and Skip return false without moving when too few bytes remain, while a failed
    /// U64 or CString may leave the position moved, and every caller stops on false.
    /// </summary>
    private sealed class Reader
    {
        private readonly byte[] _data;
        public Reader(byte[] data) => _data = data;
        public int Position { get; private set; }
        public bool Skip(long count) { if (count < 0 || Position + count > _data.Length) return false; Position += (int)count; return true; }
        public bool U8(out byte value) { value = 0; if (Position + 1 > _data.Length) return false; value = _data[Position++]; return true; }
        /// <summary>
        /// Most significant byte first, so bytes 00 00 01 02 give 258.
        /// </summary>
        public bool U32(out uint value) { value = 0; if (Position + 4 > _data.Length) return false; value = (uint)_data[Position] << 24 | (uint)_data[Position + 1] << 16 | (uint)_data[Position + 2] << 8 | _data[Position + 3]; Position += 4; return true; }
        public bool U64(out ulong value) { value = 0; if (!U32(out var hi) || !U32(out var lo)) return false; value = (ulong)hi << 32 | lo; return true; }

        // A half float: two bytes, big-endian.
        public bool Half(out float value)
        {
            value = 0; if (Position + 2 > _data.Length) return false;
            int h = _data[Position] << 8 | _data[Position + 1]; Position += 2;
            // Splits the bits into sign, a 5-bit exponent and a 10-bit mantissa. Normal values
            // rebias the exponent by 112 (127 minus 15), and exponent 31 maps to float infinity or
            // NaN with the mantissa kept.
            uint s = (uint)((h & 0x8000) << 16), e = (uint)((h >> 10) & 0x1F), m = (uint)(h & 0x3FF), f;
            // Subnormal halves are normalised: for m = 1 the loop shifts ten times, ne falls from
            // 113 to 103, and the result is 2^(103-127) = 2^-24.
            if (e == 0) { if (m == 0) f = s; else { uint ne = 113, mm = m; while ((mm & 0x400) == 0) { mm <<= 1; ne--; } f = s | (ne << 23) | ((mm & 0x3FF) << 13); } }
            else if (e == 31) f = s | 0x7F800000 | (m << 13);
            else f = s | ((e + 112) << 23) | (m << 13);
            value = BitConverter.Int32BitsToSingle((int)f); return true;
        }
        /// <summary>
        /// Reinterprets the 32 big-endian bits as an IEEE single, so 3F 80 00 00 reads as 1.0.
        /// </summary>
        public bool F32(out float value) { value = 0; if (!U32(out uint u)) return false; value = BitConverter.Int32BitsToSingle((int)u); return true; }
        public bool CString(out string value)
        {
            value = string.Empty;
            // Scans at most 4096 bytes, terminator included; with no zero byte in that window or
            // before the data ends, the read fails.
            int start = Position, limit = Math.Min(_data.Length, start + 4096);
            // The terminator is consumed but left out of the value, and the bytes are decoded as
            // ASCII.
            while (Position < limit) if (_data[Position++] == 0) { value = Encoding.ASCII.GetString(_data, start, Position - start - 1); return true; }
            return false;
        }
    }

    private static bool ReadType2(Reader reader, int offset, EngineLevelFile file, Engine_Title title)
    {
        var block = new EngineLevelBlock { Offset = offset, Type = 2 };
        // Four slots, so the path not read for a three-path title stays empty.
        var paths = new[] { string.Empty, string.Empty, string.Empty, string.Empty };
        int pathCount = Type2PathCountFor(title);
        for (int i = 0; i < pathCount; i++) if (!reader.CString(out paths[i])) { file.Error = "truncated reading type-2 model paths"; return false; }
        block.ModelPath = paths[0];
        block.ShadowModelPath = paths[1];
        block.LodModelPath = paths[2];
        block.ExtraModelPath = paths[3];

        if (!reader.U32(out uint instanceCount)) { file.Error = "truncated reading type-2 instance count"; return false; }
        if (instanceCount > 100000) { file.Error = "type-2 instance count looks corrupt"; return false; }
        for (uint i = 0; i < instanceCount; i++)
        {
            var inst = new EngineLevelInstance();
            // Each instance is 3 flag bytes, an 8-byte hash and 20 big-endian floats, 91 bytes in
            // all.
            if (!reader.U8(out var flag0) || !reader.U8(out var flag1) || !reader.U8(out var flag2) || !reader.U64(out var hash)) { file.Error = "truncated reading type-2 instance header"; return false; }
            inst.Flag0 = flag0; inst.Flag1 = flag1; inst.Flag2 = flag2;
            // Builds a bit mask from the flags for CastingOf: flag0 = 0, flag1 = 1, flag2 = 0
            // gives 48 | 64 | 128 = 240.
            inst.Casting = Engine_ClassicShadows.CastingOf((uint)(48 | (flag0 == 0 ? 64 : 0) | (flag1 != 0 ? 128 : 0) | (flag2 != 0 ? 256 : 0)));
            inst.Hash = hash;
            for (int f = 0; f < Type2InstanceFloats; f++)
                if (!reader.F32(out inst.Values[f])) { file.Error = "truncated reading type-2 instance floats"; return false; }
            block.Instances.Add(inst);
        }
        // Added only after every instance is read, so a truncated block never reaches PropBlocks.
        file.PropBlocks.Add(block);
        return true;
    }

    private static bool ReadType21(Reader reader, int offset, EngineLevelFile file, Engine_Title title)
    {
        var block = new EngineLevelBlock { Offset = offset, Type = 21 };
        if (!reader.CString(out var modelPath)) { file.Error = "truncated reading strings for type 21"; return false; }
        block.ModelPath = modelPath;
        if (Type21PathCountFor(title) > 1)
        {
            if (!reader.CString(out var lodPath)) { file.Error = "truncated reading strings for type 21"; return false; }
            block.LodModelPath = lodPath;
        }
        if (!reader.U64(out ulong hash) || !reader.U8(out var flag0) || !reader.U8(out var flag1)) { file.Error = "truncated reading type-21 hash+flags"; return false; }
        block.Hash = hash;
        // Same mask with base 16 and no third flag: both flags zero give 16 | 64 = 80.
        block.Casting = Engine_ClassicShadows.CastingOf((uint)(16 | (flag0 == 0 ? 64 : 0) | (flag1 != 0 ? 128 : 0)));

        // This instance count precedes the seven header floats and the ten skipped ones, and is
        // checked against its cap only after they are read.
        if (!reader.U32(out uint loop1Count)) { file.Error = "truncated type-21 ext header"; return false; }
        var ext = new float[7];
        for (int i = 0; i < ext.Length; i++) if (!reader.F32(out ext[i])) { file.Error = "truncated type-21 ext header (floats)"; return false; }
        block.DrawDistance = ext[4];
        block.FadeFraction = ext[5];
        // Ten engine floats follow that are not used here.
        if (!reader.Skip(10 * 4)) { file.Error = "truncated type-21 ext header (mid)"; return false; }

        if (loop1Count > 100000) { file.Error = "type-21 loop1 count looks corrupt"; return false; }
        for (uint i = 0; i < loop1Count; i++)
        {
            var inst = new EngineLevelInstance();
            // Version 11 stores a matrix per instance and version 12 the compact form below; Parse
            // admits no other versions.
            if (file.Version == MinVersion)
            {
                if (!ReadType21V11Instance(reader, inst, title)) { file.Error = "truncated type-21 v11 loop1 body"; return false; }
            }
            else
            {
                // Version 12: vec3 position, then a half-float quaternion and
                // a half-float uniform scale.
                if (!reader.F32(out float px) || !reader.F32(out float py) || !reader.F32(out float pz)) { file.Error = "truncated type-21 v12 instance vec3"; return false; }
                if (!reader.Half(out float qx) || !reader.Half(out float qy) || !reader.Half(out float qz) || !reader.Half(out float qw) || !reader.Half(out float qs))
                { file.Error = "truncated type-21 v12 instance quat/scale"; return false; }
                inst.Values[0] = px; inst.Values[1] = py; inst.Values[2] = pz;
                SetRotation(inst, new Quaternion(qx, qy, qz, qw));
                // A zero, negative or NaN scale becomes 1, because the comparison is false for all
                // three.
                float vs = qs > 0 ? qs : 1f;
                inst.Values[9] = vs; inst.Values[10] = vs; inst.Values[11] = vs;
            }
            block.Instances.Add(inst);
        }

        if (!reader.U32(out uint clusterCount)) { file.Error = "truncated type-21 cluster count"; return false; }
        if (clusterCount > 100000) { file.Error = "type-21 cluster count looks corrupt"; return false; }
        for (uint i = 0; i < clusterCount; i++)
        {
            if (!reader.U32(out uint first) || !reader.U32(out uint cnt) || !reader.F32(out float minx) || !reader.F32(out float miny) || !reader.F32(out float minz)
                || !reader.F32(out float maxx) || !reader.F32(out float maxy) || !reader.F32(out float maxz))
            { file.Error = "truncated type-21 cluster"; return false; }
            block.Clusters.Add(new EngineLevelCluster(first, cnt, new Vector3(minx, miny, minz), new Vector3(maxx, maxy, maxz)));
        }

        file.Type21Blocks++;
        file.Type21Instances += block.Instances.Count;
        // Blocks with no instances are counted above but left out of FoliageBlocks.
        if (block.Instances.Count > 0) file.FoliageBlocks.Add(block);
        return true;
    }

    /// <summary>Version 11 loop1 instance: a 4x4 matrix and a LOD distance,
    /// split here into position, per-axis scale and rotation.</summary>
    private static bool ReadType21V11Instance(Reader reader, EngineLevelInstance instance, Engine_Title title)
    {
        var floats = new float[16];
        // Reads 16 matrix floats and one more value, 68 bytes, plus another 16 bytes for titles
        // other than Engine_Title.Fable3.
        for (int i = 0; i < floats.Length; i++) if (!reader.F32(out floats[i])) return false;
        if (!reader.F32(out float lod)) return false;
        if (title != Engine_Title.Fable3 && !reader.Skip(4 * 4)) return false; // four more values (Fable 3 doesn't have them)
        // The first three floats of rows 0 to 2 give the scaled axes and floats 12 to 14 the
        // translation, the row-major layout System.Numerics.Matrix4x4 uses.
        var bx = new Vector3(floats[0], floats[1], floats[2]);
        var by = new Vector3(floats[4], floats[5], floats[6]);
        var bz = new Vector3(floats[8], floats[9], floats[10]);
        instance.Values[0] = floats[12];
        instance.Values[1] = floats[13];
        instance.Values[2] = floats[14];
        // Each axis length is its scale, so a row of (2, 0, 0) gives 2 for x; lengths at or below
        // 1e-6 become 1, and the division below never divides by zero.
        float sx = bx.Length(), sy = by.Length(), sz = bz.Length();
        instance.Values[9] = sx > 1e-6f ? sx : 1f;
        instance.Values[10] = sy > 1e-6f ? sy : 1f;
        instance.Values[11] = sz > 1e-6f ? sz : 1f;
        // Dividing out the scale leaves unit axes, so the rotation built from them carries no
        // scale.
        bx /= instance.Values[9]; by /= instance.Values[10]; bz /= instance.Values[11];
        SetRotation(instance, Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            bx.X, bx.Y, bx.Z, 0f,
            by.X, by.Y, by.Z, 0f,
            bz.X, bz.Y, bz.Z, 0f,
            0f, 0f, 0f, 1f)));
        return true;
    }

    /// <summary>
    /// Stores the quaternion and writes the heading's sine and cosine into Values[6] and Values[7].
    /// </summary>
    private static void SetRotation(EngineLevelInstance instance, Quaternion q)
    {
        instance.Rotation = q;
        // Sine and cosine of the rotation's heading, tilt dropped.
        float sin = 2f * (q.W * q.Z + q.X * q.Y), cos = 1f - 2f * (q.Y * q.Y + q.Z * q.Z);
        // Dividing by this length makes the pair unit length: the identity quaternion gives sine 0
        // and cosine 1, and a quarter turn about Z, q = (0, 0, 0.707, 0.707), gives 1 and 0.
        float m = MathF.Sqrt(sin * sin + cos * cos);
        // When both terms are near zero the heading has no direction, so it falls back to sine 0
        // and cosine 1.
        if (m > 1e-6f) { instance.Values[6] = sin / m; instance.Values[7] = cos / m; }
        else { instance.Values[6] = 0f; instance.Values[7] = 1f; }
    }
}
