using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using Peldelix.Lua.Kore;

namespace Peldelix.Lua.Kore;

// A Lua 5.1 chunk, stock (format 0) or holding Kore instructions (format 2, "Peldelix Kore").
// A Kore function carries its name right after its source name.

public sealed class Engine_KoreChunk
{
    public const int HeaderSize = 12;

    public Engine_KoreChunk.Proto Main { get; private set; } = new Engine_KoreChunk.Proto();
    public bool LittleEndian { get; private set; } = true;
    public int NumberSize { get; private set; } = 4;

    // ══ read ══════════════════════════════════════════════════════════════════
    public int Format { get; private set; }
    public bool IsKore => Format == 2;

    /// <summary>
    /// Checks only the four-byte signature, ESC followed by "Lua"; the version and format bytes are
    /// checked by TryRead.
    /// </summary>
    public static bool IsChunk(ReadOnlySpan<byte> bytes) => bytes.Length >= 4
        && bytes[0] == 0x1B && bytes[1] == (byte)'L' && bytes[2] == (byte)'u' && bytes[3] == (byte)'a';

    public static bool TryRead(byte[] bytes, out Engine_KoreChunk chunk, out string error)
    {
        // chunk is assigned before any check so the out parameter is set on every failure path as
        // well.
        chunk = new Engine_KoreChunk(); error = string.Empty;
        if (bytes == null || bytes.Length < Engine_KoreChunk.HeaderSize || !Engine_KoreChunk.IsChunk(bytes)) { error = "not a Lua chunk"; return false; }
        if (bytes[4] != 0x51) { error = $"unsupported Lua version 0x{bytes[4]:X2}"; return false; }
        var format = bytes[5];                        // 0 = stock, 2 = kore
        if (format != 2 && format != 0) { error = $"unsupported chunk format {format}"; return false; }
        // Bytes 7 to 11 are the sizes of int, size_t and Instruction, the number size and the
        // integral-number flag; anything other than 4/4/4, then 4 or 8, then 0 is rejected.
        if (bytes[7] != 4 || bytes[8] != 4 || bytes[9] != 4 || (bytes[10] != 4 && bytes[10] != 8) || bytes[11] != 0)
        { error = "header mismatch (int, size_t and Instruction must be 4 bytes, numbers not integral)"; return false; }
        chunk.Format = format;
        // Byte 6 is the endianness flag: nonzero means little-endian, and it governs every Int and
        // Number the Reader decodes.
        chunk.LittleEndian = bytes[6] != 0;
        chunk.NumberSize = bytes[10];
        var reader = new Reader(bytes, Engine_KoreChunk.HeaderSize, chunk.LittleEndian);
        // Truncation and bad-count checks in Reader throw FormatException, which is turned into
        // the error text here instead of escaping.
        try { chunk.Main = ReadFunction(ref reader, chunk, 0); }
        catch (FormatException e) { error = e.Message; return false; }
        // The main function must consume the input exactly; leftover bytes make the chunk invalid.
        if (reader.Position != bytes.Length) { error = $"{bytes.Length - reader.Position} trailing bytes after the main function"; return false; }
        return true;
    }

    private static Proto ReadFunction(ref Reader r, Engine_KoreChunk chunk, int depth)
    {
        // Bounds the recursion through nested prototypes, so a deeply nested chunk fails with
        // FormatException rather than exhausting the stack.
        if (depth > 128) throw new FormatException("code too deep");
        var p = new Proto();
        p.Source = r.String();
        // NameRecorded follows Name, not Source. It is false whenever the name was stored with
        // size 0.
        if (chunk.Format == 2) { p.Name = r.String(); p.NameRecorded = p.Name != null; }
        p.LineDefined = r.Int();
        p.LastLineDefined = r.Int();
        p.Nups = r.Byte();
        p.NumParams = r.Byte();
        p.IsVararg = r.Byte();
        p.MaxStackSize = r.Byte();
        var code = r.Count(sizeof(int));
        p.Code = new uint[code];
        for (int i = 0; i < code; i++) p.Code[i] = (uint)r.Int();
        {
            // A constant needs at least its one tag byte, so the count is checked against one byte
            // per entry.
            var count = r.Count(1);
            for (int i = 0; i < count; i++)
            {
                var type = r.Byte();                      // 0 nil, 1 boolean, 3 number, 4 string
                var constant = new Constant();
                switch (type)
                {
                    case 0: constant.Type = Constant.Kind.Nil; break;
                    case 1: constant.Type = Constant.Kind.Boolean; constant.Boolean = r.Byte() != 0; break;
                    case 3: constant.Type = Constant.Kind.Number; constant.Number = r.Number(chunk.NumberSize); break;
                    case 4: constant.Type = Constant.Kind.String; constant.String = r.String() ?? string.Empty; break;
                    default: throw new FormatException($"bad constant tag {type}");
                }
                p.Constants.Add(constant);
            }
        }
        {
            var count = r.Count(1);
            // Nested prototypes are read depth-first, each one completely before the next, which
            // is why the shared reader is passed by ref.
            for (int i = 0; i < count; i++) p.Protos.Add(ReadFunction(ref r, chunk, depth + 1));
        }
        // Holds one line per instruction when present; a stripped chunk stores a count of 0 here.
        var lines = r.Count(sizeof(int));
        p.LineInfo = new int[lines];
        for (int i = 0; i < lines; i++) p.LineInfo[i] = r.Int();
        {
            var count = r.Count(1 + 2 * sizeof(int));
            for (int i = 0; i < count; i++)
            {
                var name = r.String() ?? string.Empty;
                var start = r.Int();
                var end = r.Int();
                p.LocVars.Add(new LocVar(name, start, end));
            }
        }
        {
            var count = r.Count(sizeof(int));
            for (int i = 0; i < count; i++) p.Upvalues.Add(r.String() ?? string.Empty);
        }
        p.Ins = new Engine_KoreOpcodes.Instr[code];
        for (int pc = 0; pc < code; pc++)
        {
            int line = pc < p.LineInfo.Length ? p.LineInfo[pc] : 0;
            // Decoding waits until the whole function is read because the line table comes after
            // the code; format 2 words go through the Kore decoder and format 0 words through the
            // stock one.
            p.Ins[pc] = chunk.Format == 2
                ? Engine_KoreOpcodes.Decode(p.Code[pc], line)
                : Engine_KoreOpcodes.DecodeStock(p.Code[pc], line);
        }
        return p;
    }

    private ref struct Reader
    {
        private readonly ReadOnlySpan<byte> _bytes;
        private readonly bool _little;
        public int Position;
        public Reader(byte[] bytes, int position, bool little) { _bytes = bytes; Position = position; _little = little; }

        private ReadOnlySpan<byte> Take(int n)
        {
            // Comparing n with the remaining length, rather than Position + n with the total,
            // keeps a huge n from overflowing the sum.
            if (n < 0 || n > _bytes.Length - Position) throw new FormatException($"truncated chunk at offset {Position}");
            var s = _bytes.Slice(Position, n);
            Position += n;
            return s;
        }
        public int Byte() => Take(1)[0];
        public int Int()
        {
            var s = Take(4);
            return _little ? BinaryPrimitives.ReadInt32LittleEndian(s) : BinaryPrimitives.ReadInt32BigEndian(s);
        }
        // A count promises at least count * minElementSize bytes: check before allocating
        // so a malformed count cannot request more than the chunk holds.
        public int Count(int minElementSize)
        {
            int n = Int();
            // Example: Count(4) reading n = 10 needs 40 bytes left after the count itself; the
            // long cast keeps n * minElementSize from overflowing int.
            if (n < 0 || (long)n * minElementSize > _bytes.Length - Position)
                throw new FormatException($"bad count {n} at offset {Position - 4}");
            return n;
        }
        public double Number(int size)
        {
            var s = Take(size);
            // Size 4 reads an IEEE single and widens it to double; the header only allows 4 or 8.
            if (size == 4) return _little ? BinaryPrimitives.ReadSingleLittleEndian(s) : BinaryPrimitives.ReadSingleBigEndian(s);
            return _little ? BinaryPrimitives.ReadDoubleLittleEndian(s) : BinaryPrimitives.ReadDoubleBigEndian(s);
        }
        public string? String()
        {
            int size = Int();
            // Size 0 encodes a missing string and yields null, which differs from the empty
            // string, stored as size 1.
            if (size == 0) return null;
            var s = Take(size);
            // The stored size counts a trailing NUL, which is dropped here: "ab" is stored as size
            // 3. Latin1 maps each byte to the char of the same value.
            return Encoding.Latin1.GetString(s[..^1]);
        }
    }

    // ══ write ═════════════════════════════════════════════════════════════════
    // Little-endian, 4-byte numbers; strip drops source names, lines, locals and upvalue names.
    public static byte[] Write(Engine_KoreChunk.Proto main, int format = 2, bool strip = false)
    {
        // Signature, version 0x51, the format, little-endian flag 1, sizes 4/4/4, number size 4
        // and integral flag 0, a header TryRead accepts for either format.
        var output = new List<byte> { 0x1B, (byte)'L', (byte)'u', (byte)'a', 0x51, (byte)format, 1, 4, 4, 4, 4, 0 };
        WriteFunction(output, main, format, strip);
        return output.ToArray();
    }

    private static void WriteFunction(List<byte> o, Proto f, int format, bool strip)
    {
        void WriteInt(int v)
        {
            var b = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(b, v);
            o.AddRange(b);
        }
        void WriteString(string? s)
        {
            if (s == null) { WriteInt(0); return; }
            // The size counts the NUL appended below; each char is written as its low byte, which
            // reverses the Latin1 decoding in Reader.String for chars up to 0xFF.
            WriteInt(s.Length + 1);
            foreach (char c in s) o.Add((byte)c);
            o.Add(0);
        }

        WriteString(strip ? null : f.Source);
        // Only format 2 has the name slot, matching the layout ReadFunction expects.
        if (format == 2) WriteString(strip ? null : f.Name);
        WriteInt(f.LineDefined);
        WriteInt(f.LastLineDefined);
        o.Add((byte)f.Nups);
        o.Add((byte)f.NumParams);
        o.Add((byte)f.IsVararg);
        o.Add((byte)f.MaxStackSize);
        WriteInt(f.Code.Length);
        foreach (uint instruction in f.Code) WriteInt((int)instruction);
        WriteInt(f.Constants.Count);
        foreach (var constant in f.Constants)
        {
            switch (constant.Type)
            {
                case Constant.Kind.Nil:
                    o.Add(0);
                    break;
                case Constant.Kind.Boolean:
                    o.Add(1);
                    o.Add((byte)(constant.Boolean ? 1 : 0));
                    break;
                case Constant.Kind.Number:
                    o.Add(3);
                    var number = new byte[4];
                    // Numbers are written as 4-byte singles to agree with the number size declared
                    // in the header.
                    BinaryPrimitives.WriteSingleLittleEndian(number, (float)constant.Number);
                    o.AddRange(number);
                    break;
                case Constant.Kind.String:
                    o.Add(4);
                    WriteString(constant.String);
                    break;
            }
        }
        WriteInt(f.Protos.Count);
        foreach (var child in f.Protos) WriteFunction(o, child, format, strip);
        if (strip)
        {
            WriteInt(0);
            WriteInt(0);
            WriteInt(0);
            return;
        }
        WriteInt(f.LineInfo.Length);
        foreach (int line in f.LineInfo) WriteInt(line);
        WriteInt(f.LocVars.Count);
        foreach (var local in f.LocVars)
        {
            WriteString(local.Name);
            WriteInt(local.StartPc);
            WriteInt(local.EndPc);
        }
        WriteInt(f.Upvalues.Count);
        foreach (var upvalue in f.Upvalues) WriteString(upvalue);
    }

    /// <summary>
    /// Uses the same byte-to-char mapping as Reader.String, so text from either path lines up.
    /// </summary>
    public static string FromBytes(ReadOnlySpan<byte> bytes) => Encoding.Latin1.GetString(bytes);

    public sealed class Constant
    {
        public enum Kind { Nil, Boolean, Number, String }
        /// <summary>
        /// Type selects which of Boolean, Number or String holds the value; the other fields keep
        /// their defaults.
        /// </summary>
        public Constant.Kind Type;
        public bool Boolean;
        public double Number;
        public string String = string.Empty;
    }

    /// <summary>A local variable's debug record.</summary>
    public struct LocVar
    {
        public string Name;
        public int StartPc, EndPc;   // [start, end) as pcs
        // Set by the decompiler (pure decompile data, not chunk metadata).
        public int Reg;
        /// <summary>
        /// The constructor starts Reg at -1 and Seeded at false; neither is read from or written to
        /// the chunk.
        /// </summary>
        public bool Seeded;
        public LocVar(string name, int startPc, int endPc, int reg = -1) { Name = name; StartPc = startPc; EndPc = endPc; Reg = reg; Seeded = false; }
    }

    public sealed class Proto
    {
        /// <summary>
        /// Name is filled only for format 2 chunks and is null when absent or stored with size 0.
        /// </summary>
        public string? Source, Name;
        public bool NameRecorded;
        public int LineDefined, LastLineDefined;
        public int Nups, NumParams;
        public int IsVararg;
        public int MaxStackSize;
        public uint[] Code = Array.Empty<uint>();
        public List<Constant> Constants = new();
        public List<Proto> Protos = new();
        public int[] LineInfo = Array.Empty<int>();
        public List<LocVar> LocVars = new();
        public List<string> Upvalues = new();
        /// <summary>
        /// Decoded instructions, index for index with Code, each tagged with its line from
        /// LineInfo.
        /// </summary>
        public Engine_KoreOpcodes.Instr[] Ins = Array.Empty<Engine_KoreOpcodes.Instr>();
        public bool HasLineInfo => LineInfo.Length != 0;
        public bool HasLocVars => LocVars.Count > 0;
    }
}
