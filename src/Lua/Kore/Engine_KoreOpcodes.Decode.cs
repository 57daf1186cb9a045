namespace Peldelix.Lua.Kore;

public static partial class Engine_KoreOpcodes
{
    /// <summary>
    /// Generic 5.1 opcode a Kore opcode is "based on" (<see cref="Info.Generic"/>).
    /// 5.1 has exactly 38 opcodes; the Kore structure opcodes 69-81 have no base
    /// and map to <see cref="Unsupported"/>.
    ///
    /// RK constants: an operand at or above <see cref="RkBit"/> names the
    /// constant (operand − 256).
    /// </summary>
    public enum Lua51Op : byte
    {
        /// <summary>
        /// These values equal the stock 5.1 opcode numbers; DecodeStock casts the 6-bit opcode
        /// straight to this enum for 0..37.
        /// </summary>
        MOVE = 0,
        LOADK = 1,
        LOADBOOL = 2,
        LOADNIL = 3,
        GETUPVAL = 4,
        GETGLOBAL = 5,
        GETTABLE = 6,
        SETGLOBAL = 7,
        SETUPVAL = 8,
        SETTABLE = 9,
        NEWTABLE = 10,
        SELF = 11,
        ADD = 12,
        SUB = 13,
        MUL = 14,
        DIV = 15,
        MOD = 16,
        POW = 17,
        UNM = 18,
        NOT = 19,
        LEN = 20,
        CONCAT = 21,
        JMP = 22,
        EQ = 23,
        LT = 24,
        LE = 25,
        TEST = 26,
        TESTSET = 27,
        CALL = 28,
        TAILCALL = 29,
        RETURN = 30,
        FORLOOP = 31,
        FORPREP = 32,
        TFORLOOP = 33,
        SETLIST = 34,
        CLOSE = 35,
        CLOSURE = 36,
        VARARG = 37,
        Unsupported = 255,
    }

    /// <summary>
    /// Field accessors for a 32-bit Kore word. The 7-bit opcode is read from the
    /// full 32-bit value (bits 25..31); A is bits 0..7, B starts at bit 17,
    /// C and Bx start at bit 8.
    /// </summary>
    public static int OpOf(uint word) => (int)(word >>> 25);
    public static int A(uint word) => (int)(word & 0xFF);
    public static int B8(uint word) => (int)((word >>> 17) & 0xFF);
    /// <summary>
    /// Bits 17..25, so the ninth bit is the opcode's low bit: set for every _BK opcode (all odd)
    /// and clear for their bases. ADD_BK (35) with B field 3 reads 259, that is K(3).
    /// </summary>
    public static int B9(uint word) => (int)((word >>> 17) & 0x1FF);
    public static int C8(uint word) => (int)((word >>> 8) & 0xFF);
    public static int C9(uint word) => (int)((word >>> 8) & 0x1FF);
    public static int Bx(uint word) => (int)((word >>> 8) & 0x1FFFF);
    public static int SBx(uint word) => Bx(word) - SbxBias;

    /// <summary>
    /// Out-of-range values, negative ones included, give "OP_n", e.g. "OP_100".
    /// </summary>
    public static string NameOf(int op) => op >= 0 && op < Table.Length ? Table[op].Name : $"OP_{op}";

    /// <summary>
    /// Decodes one Kore word into its generic 5.1 instruction. GETFIELD takes C
    /// as a constant index and SETFIELD takes B as one; arithmetic, comparisons
    /// and SETTABLE forms carry 9-bit B and C.
    /// </summary>
    public static Instr Decode(uint word, int line)
    {
        int op = OpOf(word);
        var ins = new Instr { A = A(word), Line = line, Raw = op, Bx = Bx(word), SBx = SBx(word) };
        // OpOf can yield up to 127; opcodes past the table become Unsupported, while Raw keeps the
        // number.
        ins.Op = op < Table.Length ? Table[op].Generic : Lua51Op.Unsupported;
        switch ((Op)op)
        {
            case Op.GETFIELD:
            case Op.GETFIELD_R1:
                ins.B = B8(word);
                // GETFIELD stores the bare constant index; adding 256 restores the RK form, so C8
                // = 5 becomes 261, K(5).
                ins.C = RkBit + C8(word);
                break;
            case Op.SETFIELD:
            case Op.SETFIELD_R1:
                ins.B = RkBit + B8(word);
                ins.C = C9(word);
                break;
            case Op.EQ: case Op.EQ_BK:
            case Op.SETTABLE_S: case Op.SETTABLE_S_BK:
            case Op.SETTABLE_N: case Op.SETTABLE_N_BK:
            case Op.SETTABLE: case Op.SETTABLE_BK:
            case Op.ADD: case Op.ADD_BK: case Op.SUB: case Op.SUB_BK:
            case Op.MUL: case Op.MUL_BK: case Op.DIV: case Op.DIV_BK:
            case Op.MOD: case Op.MOD_BK: case Op.POW: case Op.POW_BK:
            case Op.LT: case Op.LT_BK: case Op.LE: case Op.LE_BK:
                ins.B = B9(word);
                ins.C = C9(word);
                break;
            case Op.SELF:
            case Op.GETTABLE_S: case Op.GETTABLE_N: case Op.GETTABLE:
            case Op.SETLIST:
                ins.B = B8(word);
                ins.C = C9(word);
                break;
            default:
                ins.B = B8(word);
                ins.C = C8(word);
                break;
        }
        return ins;
    }
}
