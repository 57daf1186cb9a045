namespace Peldelix.Lua.Kore;

/// <summary>
/// The Lua 5.1 Kore opcode table and bit-level decoding.
/// </summary>
public static partial class Engine_KoreOpcodes
{
    /// <summary>
    /// Each value is the 7-bit opcode stored in bits 25..31 of a Kore word and also the index into
    /// Table, so values and Table order must move together. Every _BK member must stay exactly one
    /// above an even base: Bk in Encode adds 1, and B9 reads the opcode's low bit back as B's ninth
    /// bit.
    /// </summary>
    public enum Op : byte
    {
        /// <summary>
        /// Encode emits this only for a constant key that keyIsString accepts; C holds the constant
        /// index without the 256 offset, which Decode adds back.
        /// </summary>
        GETFIELD = 0,   // R(A) ← R(B)[K[C]]
        /// <summary>
        /// Encode writes B as 0 here, so only A and C survive a round trip.
        /// </summary>
        TEST = 1,   // if truth(R[A]) ≠ C then pc++
        /// <summary>
        /// Encode maps every CALL to this opcode; CALL_C, CALL_M and CALL are decoded but never
        /// produced.
        /// </summary>
        CALL_I = 2,   // R[A..A+C−2] ← R[A](R[A+1..A+B−1]) — Lua callee
        CALL_C = 3,   // CALL for a C callee
        EQ = 4,   // if (RK[B] == RK[C]) ≠ A then pc++
        EQ_BK = 5,   // EQ, B constant
        GETGLOBAL = 6,   // R(A) ← env[K(Bx)]
        MOVE = 7,   // R(A) ← R(B)
        SELF = 8,   // R[A+1]←R[B]; R[A]←R[B][RK[C]]
        RETURN = 9,   // R[0..A+B−2]
        /// <summary>
        /// Encode writes every GETTABLE that is not a string-constant field as this opcode;
        /// GETTABLE_N and GETTABLE are only met when decoding.
        /// </summary>
        GETTABLE_S = 10,   // R(A) ← R(B)[RK(C)], string key
        GETTABLE_N = 11,   // R(A) ← R(B)[RK(C)], number key
        GETTABLE = 12,   // R(A) ← R(B)[RK(C)]
        LOADBOOL = 13,   // R(A) ← (B) ; if C then pc++
        TFORLOOP = 14,   // R[A+3..A+2+C] ← R[A](R[A+1], R[A+2])
        /// <summary>
        /// B is an 8-bit constant index with no 256 offset, so only constants 0..255 fit; C keeps
        /// the full 9-bit RK form.
        /// </summary>
        SETFIELD = 15,   // R[A][K[B]] ← RK[C]
        SETTABLE_S = 16,   // R[A][R[B]] ← RK[C], string key
        /// <summary>
        /// Emitted for a constant key that keyIsString rejects; SETTABLE_N, SETTABLE_N_BK, SETTABLE
        /// and SETTABLE_BK are never emitted by Encode.
        /// </summary>
        SETTABLE_S_BK = 17,   // R(A)[K(B)] ← RK(C)
        SETTABLE_N = 18,   // R[A][R[B]] ← RK[C], number key
        SETTABLE_N_BK = 19,   // R[A][K[B]] ← RK[C]
        SETTABLE = 20,   // R[A][R[B]] ← RK[C]
        SETTABLE_BK = 21,   // R(A)[K(B)] ← RK(C)
        TAILCALL_I = 22,   // R[A](R[A+1..A+B−1]) — Lua callee
        TAILCALL_C = 23,   // TAILCALL, C callee
        TAILCALL_M = 24,   // TAILCALL through __call
        LOADK = 25,   // R(A) ← K(Bx)
        LOADNIL = 26,   // R(A..B) ← nil
        SETGLOBAL = 27,   // env[K(Bx)] ← R(A)
        /// <summary>
        /// sBx is stored as Bx − 65535, so the 17-bit field covers offsets −65535..65536.
        /// </summary>
        JMP = 28,   // pc ← sBx
        CALL_M = 29,   // CALL through __call
        CALL = 30,   // unspecialised
        TAILCALL = 31,   // unspecialised
        GETUPVAL = 32,   // R(A) ← upval[B]
        SETUPVAL = 33,   // upval[B] ← R(A)
        ADD = 34,   // RK[B] + RK[C]
        ADD_BK = 35,   // RK(B) + RK(C), B constant
        SUB = 36,   // RK[B] − RK[C]
        SUB_BK = 37,   // RK(B) − RK(C), B constant
        MUL = 38,   // RK[B] × RK[C]
        MUL_BK = 39,   // RK(B) × RK(C), B constant
        DIV = 40,   // RK[B] / RK[C]
        DIV_BK = 41,   // RK(B) / RK(C), B constant
        MOD = 42,   // RK[B] % RK[C]
        MOD_BK = 43,   // RK(B) % RK(C), B constant
        /// <summary>
        /// With C == 0 the following word holds the raw Bx of that entry rather than an encoded
        /// instruction.
        /// </summary>
        POW = 44,   // RK[B] ^ RK[C]
        POW_BK = 45,   // RK(B) ^ RK(C), B constant
        /// <summary>
        /// The next nups words, one per upvalue of prototype Bx, are pseudo-instructions;
        /// EncodeFunction marks them so ApplyR1 neither rewrites them nor pairs them as producers.
        /// </summary>
        NEWTABLE = 46,   // R[A] ← {}; fb2int(B), fb2int(C)
        UNM = 47,   // R(A) ← −R(B)
        NOT = 48,   // R(A) ← not R(B)
        LEN = 49,   // R(A) ← #R(B)
        LT = 50,   // if (RK[B] < RK[C]) ≠ A then pc++
        LT_BK = 51,   // LT, B constant
        LE = 52,   // if (RK[B] ≤ RK[C]) ≠ A then pc++
        LE_BK = 53,   // LE, B constant
        CONCAT = 54,   // R[A] ← R[B]..…..R[C]
        TESTSET = 55,   // if truth(R[B]) == C then R(A) ← R(B) else pc++
        /// <summary>
        /// Uses the same biased sBx as JMP, and EncodeFunction counts its target as a jump target.
        /// </summary>
        FORPREP = 56,   // R[A] −= R[A+2]; pc ← pc + sBx
        FORLOOP = 57,   // R[A] += R[A+2]; loop
        SETLIST = 58,   // R[A][i] ← R[A+i]
        CLOSE = 59,   // close upvalues ≥ R[A]
        CLOSURE = 60,   // function prototype at Bx
        VARARG = 61,   // R[A..A+B−2] ← …
        /// <summary>
        /// The _R1 forms 62..68 are produced only by ApplyR1, which swaps the opcode of a base word
        /// whose register operand equals the A of the word before it; all other bits stay as they
        /// were, and Decode reads them with their bases' field layout.
        /// </summary>
        TAILCALL_I_R1 = 62,   // TAILCALL_I, R(A) from r19
        CALL_I_R1 = 63,   // CALL_I, same
        SETUPVAL_R1 = 64,   // SETUPVAL, same
        TEST_R1 = 65,   // TEST, same
        NOT_R1 = 66,   // NOT, R(B) from r19
        GETFIELD_R1 = 67,   // GETFIELD, same
        SETFIELD_R1 = 68,   // SETFIELD, R(A) from r19
        /// <summary>
        /// Opcodes 69..81 map to Unsupported, so Decode fills only the default 8-bit fields and
        /// Encode throws for them.
        /// </summary>
        STRUCT_69 = 69,   // structure opcode, not decoded
        /// <summary>
        /// Carries Format.None and Unsupported like the structure opcodes, so it cannot be
        /// re-encoded either.
        /// </summary>
        NOP_70 = 70,   // dispatches straight to the next fetch
        STRUCT_71 = 71,   // structure opcode, not decoded
        STRUCT_72 = 72,   // structure opcode, not decoded
        STRUCT_73 = 73,   // structure opcode, not decoded
        STRUCT_74 = 74,   // structure opcode, not decoded
        STRUCT_75 = 75,   // structure opcode, not decoded
        STRUCT_76 = 76,   // structure opcode, not decoded
        STRUCT_77 = 77,   // structure opcode, not decoded
        STRUCT_78 = 78,   // structure opcode, not decoded
        STRUCT_79 = 79,   // structure opcode, not decoded
        STRUCT_80 = 80,   // structure opcode, not decoded
        STRUCT_81 = 81,   // structure opcode, not decoded
    }

    /// <summary>
    /// None marks opcodes 69..81, which have no operand layout here.
    /// </summary>
    public enum Format : byte { ABC, ABx, AsBx, None }

    /// <summary>
    /// Generic is what Decode stores in Instr.Op, so several Kore opcodes collapse into one 5.1
    /// opcode and the specialisation survives only in Instr.Raw.
    /// </summary>
    public readonly record struct Info(
        Op Code,
        string Name,
        Format Format,
        Lua51Op Generic,
        string Operands);

    /// <summary>82 entries, indexed by opcode; <see cref="Op"/> is this array's index type.</summary>
    public static readonly Info[] Table =
    [
        new(Op.GETFIELD,       "GETFIELD",       Format.ABC,  Lua51Op.GETTABLE,     "R(A) := R(B)[K(C)], C 8-bit constant index"),
        new(Op.TEST,           "TEST",           Format.ABC,  Lua51Op.TEST,         "if truth(R(A)) == C then pc += next sBx + 1 else pc++"),
        new(Op.CALL_I,         "CALL_I",         Format.ABC,  Lua51Op.CALL,         "R(A)..R(A+C-2) := R(A)(R(A+1)..R(A+B-1)), Lua callee"),
        new(Op.CALL_C,         "CALL_C",         Format.ABC,  Lua51Op.CALL,         "CALL specialised for a C callee"),
        new(Op.EQ,             "EQ",             Format.ABC,  Lua51Op.EQ,           "if (RK(B) == RK(C)) == A then take the next JMP else pc++"),
        new(Op.EQ_BK,          "EQ_BK",          Format.ABC,  Lua51Op.EQ,           "EQ with B a constant"),
        new(Op.GETGLOBAL,      "GETGLOBAL",      Format.ABx,  Lua51Op.GETGLOBAL,    "R(A) := Env[K(Bx)]"),
        new(Op.MOVE,           "MOVE",           Format.ABC,  Lua51Op.MOVE,         "R(A) := R(B)"),
        new(Op.SELF,           "SELF",           Format.ABC,  Lua51Op.SELF,         "R(A+1) := R(B); R(A) := R(B)[RK(C)]"),
        new(Op.RETURN,         "RETURN",         Format.ABC,  Lua51Op.RETURN,       "return R(A)..R(A+B-2)"),
        new(Op.GETTABLE_S,     "GETTABLE_S",     Format.ABC,  Lua51Op.GETTABLE,     "R(A) := R(B)[RK(C)], string key"),
        new(Op.GETTABLE_N,     "GETTABLE_N",     Format.ABC,  Lua51Op.GETTABLE,     "R(A) := R(B)[RK(C)], number key"),
        new(Op.GETTABLE,       "GETTABLE",       Format.ABC,  Lua51Op.GETTABLE,     "R(A) := R(B)[RK(C)]"),
        new(Op.LOADBOOL,       "LOADBOOL",       Format.ABC,  Lua51Op.LOADBOOL,     "R(A) := (bool)B; if C then pc++"),
        new(Op.TFORLOOP,       "TFORLOOP",       Format.ABC,  Lua51Op.TFORLOOP,     "R(A+3)..R(A+2+C) := R(A)(R(A+1), R(A+2))"),
        new(Op.SETFIELD,       "SETFIELD",       Format.ABC,  Lua51Op.SETTABLE,     "R(A)[K(B)] := RK(C), B 8-bit constant index"),
        new(Op.SETTABLE_S,     "SETTABLE_S",     Format.ABC,  Lua51Op.SETTABLE,     "R(A)[R(B)] := RK(C), string key"),
        new(Op.SETTABLE_S_BK,  "SETTABLE_S_BK",  Format.ABC,  Lua51Op.SETTABLE,     "R(A)[K(B)] := RK(C)"),
        new(Op.SETTABLE_N,     "SETTABLE_N",     Format.ABC,  Lua51Op.SETTABLE,     "R(A)[R(B)] := RK(C), number key"),
        new(Op.SETTABLE_N_BK,  "SETTABLE_N_BK",  Format.ABC,  Lua51Op.SETTABLE,     "R(A)[K(B)] := RK(C), number key"),
        new(Op.SETTABLE,       "SETTABLE",       Format.ABC,  Lua51Op.SETTABLE,     "R(A)[RK(B)] := RK(C)"),
        new(Op.SETTABLE_BK,    "SETTABLE_BK",    Format.ABC,  Lua51Op.SETTABLE,     "R(A)[K(B)] := RK(C)"),
        new(Op.TAILCALL_I,     "TAILCALL_I",     Format.ABC,  Lua51Op.TAILCALL,     "return R(A)(R(A+1)..R(A+B-1)), Lua callee"),
        new(Op.TAILCALL_C,     "TAILCALL_C",     Format.ABC,  Lua51Op.TAILCALL,     "TAILCALL, C callee"),
        new(Op.TAILCALL_M,     "TAILCALL_M",     Format.ABC,  Lua51Op.TAILCALL,     "TAILCALL through __call"),
        new(Op.LOADK,          "LOADK",          Format.ABx,  Lua51Op.LOADK,        "R(A) := K(Bx)"),
        new(Op.LOADNIL,        "LOADNIL",        Format.ABC,  Lua51Op.LOADNIL,      "R(A)..R(B) := nil"),
        new(Op.SETGLOBAL,      "SETGLOBAL",      Format.ABx,  Lua51Op.SETGLOBAL,    "Env[K(Bx)] := R(A)"),
        new(Op.JMP,            "JMP",            Format.AsBx, Lua51Op.JMP,          "pc += sBx"),
        new(Op.CALL_M,         "CALL_M",         Format.ABC,  Lua51Op.CALL,         "CALL through __call"),
        new(Op.CALL,           "CALL",           Format.ABC,  Lua51Op.CALL,         "CALL, unspecialised"),
        new(Op.TAILCALL,       "TAILCALL",       Format.ABC,  Lua51Op.TAILCALL,     "TAILCALL, unspecialised"),
        new(Op.GETUPVAL,       "GETUPVAL",       Format.ABC,  Lua51Op.GETUPVAL,     "R(A) := UpValue[B]"),
        new(Op.SETUPVAL,       "SETUPVAL",       Format.ABC,  Lua51Op.SETUPVAL,     "UpValue[B] := R(A)"),
        new(Op.ADD,            "ADD",            Format.ABC,  Lua51Op.ADD,          "R(A) := RK(B) + RK(C)"),
        new(Op.ADD_BK,         "ADD_BK",         Format.ABC,  Lua51Op.ADD,          "ADD with B a constant"),
        new(Op.SUB,            "SUB",            Format.ABC,  Lua51Op.SUB,          "R(A) := RK(B) - RK(C)"),
        new(Op.SUB_BK,         "SUB_BK",         Format.ABC,  Lua51Op.SUB,          "SUB with B a constant"),
        new(Op.MUL,            "MUL",            Format.ABC,  Lua51Op.MUL,          "R(A) := RK(B) * RK(C)"),
        new(Op.MUL_BK,         "MUL_BK",         Format.ABC,  Lua51Op.MUL,          "MUL with B a constant"),
        new(Op.DIV,            "DIV",            Format.ABC,  Lua51Op.DIV,          "R(A) := RK(B) / RK(C)"),
        new(Op.DIV_BK,         "DIV_BK",         Format.ABC,  Lua51Op.DIV,          "DIV with B a constant"),
        new(Op.MOD,            "MOD",            Format.ABC,  Lua51Op.MOD,          "R(A) := RK(B) % RK(C)"),
        new(Op.MOD_BK,         "MOD_BK",         Format.ABC,  Lua51Op.MOD,          "MOD with B a constant"),
        new(Op.POW,            "POW",            Format.ABC,  Lua51Op.POW,          "R(A) := RK(B) ^ RK(C)"),
        new(Op.POW_BK,         "POW_BK",         Format.ABC,  Lua51Op.POW,          "POW with B a constant"),
        new(Op.NEWTABLE,       "NEWTABLE",       Format.ABC,  Lua51Op.NEWTABLE,     "R(A) := {} (array fb2int(B), hash fb2int(C))"),
        new(Op.UNM,            "UNM",            Format.ABC,  Lua51Op.UNM,          "R(A) := -R(B)"),
        new(Op.NOT,            "NOT",            Format.ABC,  Lua51Op.NOT,          "R(A) := not R(B)"),
        new(Op.LEN,            "LEN",            Format.ABC,  Lua51Op.LEN,          "R(A) := #R(B)"),
        new(Op.LT,             "LT",             Format.ABC,  Lua51Op.LT,           "if (RK(B) < RK(C)) == A then take the next JMP else pc++"),
        new(Op.LT_BK,          "LT_BK",          Format.ABC,  Lua51Op.LT,           "LT with B a constant"),
        new(Op.LE,             "LE",             Format.ABC,  Lua51Op.LE,           "if (RK(B) <= RK(C)) == A then take the next JMP else pc++"),
        new(Op.LE_BK,          "LE_BK",          Format.ABC,  Lua51Op.LE,           "LE with B a constant"),
        new(Op.CONCAT,         "CONCAT",         Format.ABC,  Lua51Op.CONCAT,       "R(A) := R(B) .. ... .. R(C)"),
        new(Op.TESTSET,        "TESTSET",        Format.ABC,  Lua51Op.TESTSET,      "if truth(R(B)) == C then R(A) := R(B), take the next JMP else pc++"),
        new(Op.FORPREP,        "FORPREP",        Format.AsBx, Lua51Op.FORPREP,      "R(A) -= R(A+2); pc += sBx"),
        new(Op.FORLOOP,        "FORLOOP",        Format.AsBx, Lua51Op.FORLOOP,      "R(A) += R(A+2); if in range { pc += sBx; R(A+3) := R(A) }"),
        new(Op.SETLIST,        "SETLIST",        Format.ABC,  Lua51Op.SETLIST,      "R(A)[(C-1)*50+i] := R(A+i), 1 <= i <= B"),
        new(Op.CLOSE,          "CLOSE",          Format.ABC,  Lua51Op.CLOSE,        "close upvalues >= R(A)"),
        new(Op.CLOSURE,        "CLOSURE",        Format.ABx,  Lua51Op.CLOSURE,      "R(A) := closure(P[Bx]), followed by MOVE/GETUPVAL per upvalue"),
        new(Op.VARARG,         "VARARG",         Format.ABC,  Lua51Op.VARARG,       "R(A)..R(A+B-2) := ..."),
        new(Op.TAILCALL_I_R1,  "TAILCALL_I_R1",  Format.ABC,  Lua51Op.TAILCALL,     "TAILCALL_I with R(A) from r19"),
        new(Op.CALL_I_R1,      "CALL_I_R1",      Format.ABC,  Lua51Op.CALL,         "CALL_I with R(A) from r19"),
        new(Op.SETUPVAL_R1,    "SETUPVAL_R1",    Format.ABC,  Lua51Op.SETUPVAL,     "SETUPVAL with R(A) from r19"),
        new(Op.TEST_R1,        "TEST_R1",        Format.ABC,  Lua51Op.TEST,         "TEST with R(A) from r19"),
        new(Op.NOT_R1,         "NOT_R1",         Format.ABC,  Lua51Op.NOT,          "NOT with R(B) from r19"),
        new(Op.GETFIELD_R1,    "GETFIELD_R1",    Format.ABC,  Lua51Op.GETTABLE,     "GETFIELD with R(B) from r19"),
        new(Op.SETFIELD_R1,    "SETFIELD_R1",    Format.ABC,  Lua51Op.SETTABLE,     "SETFIELD with R(A) from r19"),
        new(Op.STRUCT_69,      "STRUCT_69",      Format.None, Lua51Op.Unsupported,  "structure opcode, not decoded"),
        new(Op.NOP_70,         "NOP_70",         Format.None, Lua51Op.Unsupported,  "dispatches straight to the next fetch"),
        new(Op.STRUCT_71,      "STRUCT_71",      Format.None, Lua51Op.Unsupported,  "structure opcode, not decoded"),
        new(Op.STRUCT_72,      "STRUCT_72",      Format.None, Lua51Op.Unsupported,  "structure opcode, not decoded"),
        new(Op.STRUCT_73,      "STRUCT_73",      Format.None, Lua51Op.Unsupported,  "structure opcode, not decoded"),
        new(Op.STRUCT_74,      "STRUCT_74",      Format.None, Lua51Op.Unsupported,  "structure opcode, not decoded"),
        new(Op.STRUCT_75,      "STRUCT_75",      Format.None, Lua51Op.Unsupported,  "structure opcode, not decoded"),
        new(Op.STRUCT_76,      "STRUCT_76",      Format.None, Lua51Op.Unsupported,  "structure opcode, not decoded"),
        new(Op.STRUCT_77,      "STRUCT_77",      Format.None, Lua51Op.Unsupported,  "structure opcode, not decoded"),
        new(Op.STRUCT_78,      "STRUCT_78",      Format.None, Lua51Op.Unsupported,  "structure opcode, not decoded"),
        new(Op.STRUCT_79,      "STRUCT_79",      Format.None, Lua51Op.Unsupported,  "structure opcode, not decoded"),
        new(Op.STRUCT_80,      "STRUCT_80",      Format.None, Lua51Op.Unsupported,  "structure opcode, not decoded"),
        new(Op.STRUCT_81,      "STRUCT_81",      Format.None, Lua51Op.Unsupported,  "structure opcode, not decoded"),
    ];

    /// <summary>
    /// Equals the number of Table entries (opcodes 0..81); the 7-bit field can hold up to 127, and
    /// values above 81 decode as Unsupported.
    /// </summary>
    public const int OpcodeCount = 82;
    /// <summary>
    /// Bx is 17 bits (0..131071); sBx = Bx − 65535, so Bx 65534 is a jump of −1 and Bx 65535 is 0.
    /// </summary>
    public const int SbxBias = 0xFFFF;   // 65535
    /// <summary>
    /// Applies to 9-bit operands (0..511): 258 names K(2), while 255 is register 255.
    /// </summary>
    public const int RkBit = 0x100;   // 256: operand ≥ this is constant (operand − 256)
}
