using System;

namespace Peldelix.Lua.Kore;

public static partial class Engine_KoreOpcodes
{
    /// <summary>
    /// Operands follow the 5.1 RK convention (256 and up is a constant). The decoders fill Bx and
    /// SBx whatever the format; Encode uses whichever its opcode needs.
    /// </summary>
    public struct Instr
    {
        /// <summary>Generic 5.1 base opcode (<see cref="Table"/>).</summary>
        public Lua51Op Op;
        public int A;
        public int B;
        public int C;
        public int Bx;
        /// <summary>Signed jump offset.</summary>
        public int SBx;
        public int Line;
        /// <summary>The word's own opcode number, kept also for values without a 5.1 base.</summary>
        public int Raw;
        public override readonly string ToString() => $"{Op} {A} {B} {C}";
    }

    /// <summary>
    /// Decodes a word in the stock 5.1 layout: 6-bit opcode, A at bit 6, C at
    /// bit 14, B at bit 23, Bx at bit 14 with a bias of 131071.
    /// </summary>
    public static Instr DecodeStock(uint word, int line)
    {
        int op = (int)(word & 63);
        var ins = new Instr
        {
            Op = (Lua51Op)(op <= 37 ? (byte)op : (byte)Lua51Op.Unsupported),
            A = (int)(word >> 6 & 255),
            C = (int)(word >> 14 & 511),
            B = (int)(word >> 23 & 511),
            Bx = (int)(word >> 14 & 0x3FFFF),
            Line = line,
            Raw = op,
        };
        // Stock 5.1 biases its 18-bit Bx by 131071, so Bx 131070 is sBx −1; Kore words use 65535
        // instead.
        ins.SBx = ins.Bx - 131071;
        return ins;
    }

    /// <summary>
    /// Encodes one generic 5.1 instruction as a Kore word. A constant string key
    /// turns GETTABLE/SETTABLE into GETFIELD/SETFIELD; arithmetic and comparisons
    /// take their _BK form when B is a constant.
    /// </summary>
    public static uint Encode(in Instr ins, Func<int, bool> keyIsString)
    {
        // B keeps only 8 bits; its ninth bit travels in the opcode via Bk. Out-of-range operands
        // are truncated without error.
        uint Abc(Op op, int a, int b, int c) => (uint)op << 25 | (uint)((b & 0xFF) << 17) | (uint)((c & 0x1FF) << 8) | (uint)(a & 0xFF);
        uint Abx(Op op, int a, int bx) => (uint)op << 25 | (uint)((bx & 0x1FFFF) << 8) | (uint)(a & 0xFF);

        int a = ins.A, b = ins.B, c = ins.C;
        switch (ins.Op)
        {
            case Lua51Op.MOVE: return Abc(Op.MOVE, a, b, 0);
            case Lua51Op.LOADK: return Abx(Op.LOADK, a, ins.Bx);
            case Lua51Op.LOADBOOL: return Abc(Op.LOADBOOL, a, b, c);
            case Lua51Op.LOADNIL: return Abc(Op.LOADNIL, a, b, 0);
            case Lua51Op.GETUPVAL: return Abc(Op.GETUPVAL, a, b, 0);
            case Lua51Op.GETGLOBAL: return Abx(Op.GETGLOBAL, a, ins.Bx);
            case Lua51Op.GETTABLE:
                return c >= RkBit && keyIsString(c - RkBit)
                    ? Abc(Op.GETFIELD, a, b, c - RkBit)          // constant index
                    : Abc(Op.GETTABLE_S, a, b, c);
            case Lua51Op.SETGLOBAL: return Abx(Op.SETGLOBAL, a, ins.Bx);
            case Lua51Op.SETUPVAL: return Abc(Op.SETUPVAL, a, b, 0);
            case Lua51Op.SETTABLE:
                if (b >= RkBit) return keyIsString(b - RkBit)
                    ? Abc(Op.SETFIELD, a, b - RkBit, c)          // constant index
                    : Abc(Op.SETTABLE_S_BK, a, b, c);
                return Abc(Op.SETTABLE_S, a, b, c);              // value form (C9 operand)
            case Lua51Op.NEWTABLE: return Abc(Op.NEWTABLE, a, b, c);
            case Lua51Op.SELF: return Abc(Op.SELF, a, b, c);
            case Lua51Op.ADD: return Abc(Bk(Op.ADD, b), a, b, c);
            case Lua51Op.SUB: return Abc(Bk(Op.SUB, b), a, b, c);
            case Lua51Op.MUL: return Abc(Bk(Op.MUL, b), a, b, c);
            case Lua51Op.DIV: return Abc(Bk(Op.DIV, b), a, b, c);
            case Lua51Op.MOD: return Abc(Bk(Op.MOD, b), a, b, c);
            case Lua51Op.POW: return Abc(Bk(Op.POW, b), a, b, c);
            case Lua51Op.UNM: return Abc(Op.UNM, a, b, 0);
            case Lua51Op.NOT: return Abc(Op.NOT, a, b, 0);
            case Lua51Op.LEN: return Abc(Op.LEN, a, b, 0);
            case Lua51Op.CONCAT: return Abc(Op.CONCAT, a, b, c);
            // Re-adds the 65535 bias: sBx −1 becomes Bx 65534.
            case Lua51Op.JMP: return Abx(Op.JMP, a, ins.SBx + SbxBias);
            case Lua51Op.EQ: return Abc(Bk(Op.EQ, b), a, b, c);
            case Lua51Op.LT: return Abc(Bk(Op.LT, b), a, b, c);
            case Lua51Op.LE: return Abc(Bk(Op.LE, b), a, b, c);
            case Lua51Op.TEST: return Abc(Op.TEST, a, 0, c);
            case Lua51Op.TESTSET: return Abc(Op.TESTSET, a, b, c);
            case Lua51Op.CALL: return Abc(Op.CALL_I, a, b, c);
            case Lua51Op.TAILCALL: return Abc(Op.TAILCALL_I, a, b, c);
            case Lua51Op.RETURN: return Abc(Op.RETURN, a, b, 0);
            case Lua51Op.FORLOOP: return Abx(Op.FORLOOP, a, ins.SBx + SbxBias);
            case Lua51Op.FORPREP: return Abx(Op.FORPREP, a, ins.SBx + SbxBias);
            case Lua51Op.TFORLOOP: return Abc(Op.TFORLOOP, a, 0, c);
            case Lua51Op.SETLIST: return Abc(Op.SETLIST, a, b, c);
            case Lua51Op.CLOSE: return Abc(Op.CLOSE, a, 0, 0);
            case Lua51Op.CLOSURE: return Abx(Op.CLOSURE, a, ins.Bx);
            case Lua51Op.VARARG: return Abc(Op.VARARG, a, b, 0);
            // Reached for Unsupported, e.g. an instruction decoded from opcodes 69..81.
            default: throw new ArgumentException($"no Kore encoding for {ins.Op}");
        }

        // Adding 1 sets bit 25, the bit B9 reads back as B's ninth; this needs each _BK to sit
        // right after an even base.
        static Op Bk(Op op, int b) => b < RkBit ? op : op + 1;    // each _BK directly follows its base
    }

    /// <summary>
    /// Encodes a whole function. The word after a SETLIST with C == 0 carries the
    /// raw count from Bx. Jump targets and the upvalue pseudo-instructions that
    /// follow a CLOSURE are kept out of the _R1 fusion in <see cref="ApplyR1"/>.
    /// </summary>
    public static uint[] EncodeFunction(Instr[] code, Func<int, bool> keyIsString, Func<int, int> nupsOfProto)
    {
        int n = code.Length;
        var words = new uint[n];
        // Sized n + 1 because a jump may land just past the last instruction.
        var isTarget = new bool[n + 1];
        var isPseudo = new bool[n + 1];
        for (int pc = 0; pc < n; pc++)
        {
            var ins = code[pc];
            if (ins.Op is Lua51Op.JMP or Lua51Op.FORLOOP or Lua51Op.FORPREP)
            {
                // Targets are relative to the next pc: pc 10 with sBx −3 lands on 8. Targets
                // outside 0..n are ignored.
                int t = pc + 1 + ins.SBx;
                if (t >= 0 && t <= n) isTarget[t] = true;
            }
            if (ins.Op == Lua51Op.CLOSURE)
                for (int up = nupsOfProto(ins.Bx), k = 1; k <= up && pc + k < n; k++) isPseudo[pc + k] = true;
        }

        for (int pc = 0; pc < n; pc++)
        {
            bool pseudoSetList = pc > 0 && code[pc - 1].Op == Lua51Op.SETLIST && code[pc - 1].C == 0;
            // That word holds a raw value, not an instruction, so it must bypass Encode.
            words[pc] = pseudoSetList ? (uint)code[pc].Bx : Encode(code[pc], keyIsString);
        }
        // Runs after every word is encoded because each decision reads the already-encoded
        // previous word.
        ApplyR1(words, isTarget, isPseudo);
        return words;
    }

    /// <summary>
    /// An op producing R(A) immediately followed by an op that reads that register
    /// turns the reader into its _R1 twin. Jump targets and pseudo-words are left
    /// alone.
    /// </summary>
    public static void ApplyR1(uint[] code, bool[] isJumpTarget, bool[] isPseudo)
    {
        for (int pc = 1; pc < code.Length; pc++)
        {
            // A jump target can be reached without running the word before it, so pairing only
            // holds on straight-line flow; pseudo words are not instructions on either side.
            bool live = !isJumpTarget[pc] && !isPseudo[pc] && !isPseudo[pc - 1];
            if (!live) continue;
            uint w = code[pc - 1];
            int op = OpOf(w);
            switch ((Op)op)
            {
                case Op.GETFIELD:
                case Op.GETGLOBAL:
                case Op.MOVE:
                case Op.SELF:
                case Op.GETUPVAL:
                case Op.NEWTABLE:
                // Listed as a producer so chains fuse: a word rewritten at pc is read as producer
                // at pc + 1.
                case Op.GETFIELD_R1:
                {
                    int d = A(w);
                    uint h = code[pc];
                    Op kop;
                    switch ((Op)OpOf(h))
                    {
                        // GETFIELD and NOT read the register from B, the rest from A. 255 lies
                        // outside every opcode and means no rewrite.
                        case Op.GETFIELD: kop = B8(h) == d ? Op.GETFIELD_R1 : (Op)255; break;
                        case Op.SETFIELD: kop = A(h) == d ? Op.SETFIELD_R1 : (Op)255; break;
                        case Op.TEST: kop = A(h) == d ? Op.TEST_R1 : (Op)255; break;
                        case Op.NOT: kop = B8(h) == d ? Op.NOT_R1 : (Op)255; break;
                        case Op.CALL_I: kop = A(h) == d ? Op.CALL_I_R1 : (Op)255; break;
                        case Op.TAILCALL_I: kop = A(h) == d ? Op.TAILCALL_I_R1 : (Op)255; break;
                        case Op.SETUPVAL: kop = A(h) == d ? Op.SETUPVAL_R1 : (Op)255; break;
                        default: kop = (Op)255; break;
                    }
                    // Keeps the low 25 operand bits and replaces only the 7-bit opcode.
                    if (kop != (Op)255) code[pc] = h & 0x1FFFFFF | (uint)kop << 25;
                    break;
                }
            }
        }
    }
}
