namespace Peldelix.Fx.Xex;

/// <summary>
/// Cursor over the decompressed .xex blob. Multi-byte values are read
/// big-endian; reads past the end latch Overrun and return zeros so the
/// parser finishes the record instead of throwing.
/// </summary>
public sealed class XexStream
{
    /// <summary>
    /// A stream that ends early never throws; it latches Overrun, so check that flag after a record
    /// is read.
    /// </summary>
    public XexStream(byte[] data) { Base = data; }

    public byte[] Base;
    public int    Pos;
    public bool   Overrun;
    public bool   Fable3Layout;

    /// <summary>
    /// Every reader calls this before touching Base, so no read goes outside the array.
    /// </summary>
    public bool Can(int n) => Pos + n <= Base.Length;

    /// <summary>Skip n bytes; latches Overrun (pos=length) on a short stream.</summary>
    public void Skip(int n) { if (!Can(n)) { Overrun = true; Pos = Base.Length; return; } Pos += n; }
    public void Seek(int p) => Pos = p <= Base.Length ? p : Base.Length;
    public int  Tell()      => Pos;

    public byte U8()
    {
        // Unlike U32 and Skip, a short U8 leaves Pos where it was.
        if (!Can(1)) { Overrun = true; return 0; }
        return Base[Pos++];
    }
    public uint U32()
    {
        if (!Can(4)) { Overrun = true; Pos = Base.Length; return 0; }
        // Big-endian, so the bytes 12 34 56 78 give 0x12345678.
        uint v = (uint)((Base[Pos] << 24) | (Base[Pos + 1] << 16) | (Base[Pos + 2] << 8) | Base[Pos + 3]);
        Pos += 4;
        return v;
    }
    public int   I32() => (int)U32();
    /// <summary>Float read from the big-endian u32 bit pattern.</summary>
    public float F32() => System.BitConverter.Int32BitsToSingle((int)U32());

    public uint PeekU32()
    {
        // This never moves Pos and never latches Overrun. A result of 0 can also mean fewer than
        // four bytes remain.
        if (!Can(4)) return 0;
        return (uint)((Base[Pos] << 24) | (Base[Pos + 1] << 16) | (Base[Pos + 2] << 8) | Base[Pos + 3]);
    }

    public void Vec3(float[] o) { o[0] = F32(); o[1] = F32(); o[2] = F32(); }
    public void Vec4(float[] o) { o[0] = F32(); o[1] = F32(); o[2] = F32(); o[3] = F32(); }

    /// <summary>u32 length + bytes + trailing NUL.</summary>
    public string LenStrNul()
    {
        uint n = U32();
        // The 4096 cap is tested first, so the int cast of n cannot go negative. On failure, Pos
        // stays just past the length word.
        if (n > 4096 || !Can((int)n + 1)) { Overrun = true; return string.Empty; }
        string s = System.Text.Encoding.ASCII.GetString(Base, Pos, (int)n);
        // Step over the trailing NUL as well; it is not part of the string.
        Pos += (int)n + 1;
        return s;
    }
}
