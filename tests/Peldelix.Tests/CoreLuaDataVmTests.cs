/*
 * Builds Lua 5.1 precompiled chunks by hand, then checks that Engine_LuaChunk.TryLoad parses them
 * and that Engine_LuaDataVm.TryEvaluate runs them into a globals dictionary. Abc, ABx and AsBx
 * pack the instruction words, and Chunk writes the header, the main function and an optional inner
 * function. Natives answers the VM's calls to native globals. Each test loads a chunk, evaluates
 * it against a dictionary and then reads back what the script assigned.
 */
using System.Text;
using Godot;
using Peldelix.Core;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// Core: a Lua 5.1 data script, assembled here as the precompiled chunk the game ships, loaded by
/// Engine_LuaChunk and evaluated by Engine_LuaDataVm into the globals it assigns.
/// </summary>
public sealed class CoreLuaDataVmTests
{
    // 5.1 opcodes used below.
    const int Move = 0, LoadK = 1, LoadNil = 3, GetUpval = 4, GetGlobal = 5, SetGlobal = 7, SetUpval = 8,
        SetTable = 9, NewTable = 10, Add = 12, Mul = 14, Len = 20, Concat = 21, Call = 28, Return = 30, ForLoop = 31,
        ForPrep = 32, SetList = 34, Closure = 36;
    /// <summary>
    /// In a B or C operand, a value of 256 or more names a constant rather than a register. For
    /// example, K + 1 reads constants[1], which is 3.0.
    /// </summary>
    const int K = 256;

    /// <summary>
    /// Lua 5.1 iABC layout: the opcode takes 6 bits, A takes 8 bits at bit 6, C takes 9 bits at bit
    /// 14 and B takes 9 bits at bit 23. For example, Abc(Return, 0, 1, 0) is 30 | 1 &lt;&lt; 23,
    /// which is 0x0080001E.
    /// </summary>
    static uint Abc(int op, int a, int b, int c) => (uint)(op | a << 6 | c << 14 | b << 23);
    /// <summary>
    /// Bx is the 18 bits above A, which hold a constant or prototype index.
    /// </summary>
    static uint ABx(int op, int a, int bx) => (uint)(op | a << 6 | bx << 14);
    /// <summary>
    /// A signed sBx is stored with a bias of 131071, so a jump of -5 is written as 131066.
    /// </summary>
    static uint AsBx(int op, int a, int sbx) => ABx(op, a, sbx + 131071);

    /// <summary>
    /// A little-endian chunk with 4-byte ints and sizes and 8-byte doubles: one main function, and
    /// optionally one inner function of one parameter and one upvalue.
    /// </summary>
    static byte[] Chunk(uint[] code, object[] constants, uint[] inner = null)
    {
        // Lua 5.1 header: the signature, version 0x51, format 0, little-endian flag 1, then the
        // sizes of int, size_t, instruction and number, and the flag 0 that marks numbers as
        // floating point.
        var bytes = new List<byte> { 0x1B, (byte)'L', (byte)'u', (byte)'a', 0x51, 0, 1, 4, 4, 4, 8, 0 };
        void Int(int value) => bytes.AddRange(BitConverter.GetBytes(value));
        void Text(string value)
        {
            // The length counts the trailing zero byte, so "=test" is written as 6 followed by six
            // bytes.
            Int(Encoding.UTF8.GetByteCount(value) + 1);
            bytes.AddRange(Encoding.UTF8.GetBytes(value));
            bytes.Add(0);
        }
        void Function(uint[] code, object[] constants, uint[] inner, byte upvalues, byte parameters)
        {
            // Only the main function is built with zero upvalues, so that is how this line tells
            // it apart from the inner one.
            if (upvalues == 0) Text("=test");
            else Int(0); // an inner function's source is left out
            // Line defined and last line defined, neither of which the loader is given a use for
            // here.
            Int(0); Int(0);
            // The bytes are upvalue count, parameter count, vararg flag (2 for the main function)
            // and a stack of 10 registers, which covers register 8, the highest one used.
            bytes.AddRange(new byte[] { upvalues, parameters, (byte)(upvalues == 0 ? 2 : 0), 10 });
            Int(code.Length);
            foreach (uint word in code) bytes.AddRange(BitConverter.GetBytes(word));
            Int(constants.Length);
            foreach (object constant in constants)
            {
                // Tag 3 is a number followed by an 8-byte double, and tag 4 is a string. Any other
                // constant type fails the string cast.
                if (constant is double number) { bytes.Add(3); bytes.AddRange(BitConverter.GetBytes(number)); }
                else { bytes.Add(4); Text((string)constant); }
            }
            Int(inner == null ? 0 : 1); // protos
            // The inner function has no constants and no nested prototypes, one upvalue and one
            // parameter, which is the shape add(x) needs.
            if (inner != null) Function(inner, Array.Empty<object>(), null, 1, 1);
            Int(0); Int(0); Int(0); // lines, locals, upvalue names
        }
        Function(code, constants, inner, 0, 0);
        return bytes.ToArray();
    }

    /// <summary>
    /// The VM passes the native's name and its arguments. Only CVector3 is answered, by narrowing
    /// three doubles into a Godot Vector3; any other name throws.
    /// </summary>
    static object Natives(string name, IReadOnlyList<object> arguments) => name == "CVector3"
        ? new Vector3((float)(double)arguments[0], (float)(double)arguments[1], (float)(double)arguments[2])
        : throw new InvalidOperationException($"unknown global {name}");

    [Fact]
    public void ScriptAssignsTablesWithNativeValuesAndArrayParts()
    {
        // Walk = { Speed = 2 * 3, Pos = CVector3(1, 2, 3), States = { "Idle", "Run" } }
        object[] constants = { 2.0, 3.0, "Speed", "CVector3", 1.0, "Pos", "States", "Idle", "Run", "Walk" };
        // Register 0 holds the Walk table. MUL multiplies 2.0 by constant 3.0. CALL 1 4 2 passes
        // R2 to R4 as three arguments and keeps one result in R1. SETLIST 1 2 1 stores R2 and R3
        // at indices 1 and 2.
        uint[] code =
        {
            Abc(NewTable, 0, 0, 0),
            ABx(LoadK, 1, 0),
            Abc(Mul, 1, 1, K + 1),
            Abc(SetTable, 0, K + 2, 1),
            ABx(GetGlobal, 1, 3),
            ABx(LoadK, 2, 4),
            ABx(LoadK, 3, 0),
            ABx(LoadK, 4, 1),
            Abc(Call, 1, 4, 2),
            Abc(SetTable, 0, K + 5, 1),
            Abc(NewTable, 1, 2, 0),
            ABx(LoadK, 2, 7),
            ABx(LoadK, 3, 8),
            Abc(SetList, 1, 2, 1),
            Abc(SetTable, 0, K + 6, 1),
            ABx(SetGlobal, 0, 9),
            Abc(Return, 0, 1, 0),
        };
        Assert.True(Engine_LuaChunk.TryLoad(Chunk(code, constants), out Engine_LuaProto proto, out string error), error);
        // GETGLOBAL loads this Engine_LuaNative, and calling it reaches Natives with the name
        // "CVector3".
        var globals = new Dictionary<string, object> { ["CVector3"] = new Engine_LuaNative("CVector3") };

        // The script's SETGLOBAL writes into the same dictionary the test reads afterwards.
        Assert.True(Engine_LuaDataVm.TryEvaluate(proto, globals, Natives, out string fail), fail);

        var walk = Assert.IsType<Engine_LuaTable>(globals["Walk"]);
        Assert.Equal(6.0, walk.Number("Speed"));
        Assert.Equal(new Vector3(1, 2, 3), walk.Get("Pos"));
        Assert.Equal(new object[] { "Idle", "Run" }, walk.Table("States").Items);
    }

    [Fact]
    public void CallingAnUnsetGlobalFailsWithTheReason()
    {
        object[] constants = { "Missing" };
        // "Missing" is absent from the globals, so CALL gets nil. The MOVE and RETURN after it are
        // never reached.
        uint[] code = { ABx(GetGlobal, 0, 0), Abc(Call, 0, 1, 1), Abc(Move, 1, 0, 0), Abc(Return, 0, 1, 0) };
        Assert.True(Engine_LuaChunk.TryLoad(Chunk(code, constants), out Engine_LuaProto proto, out string error), error);

        Assert.False(Engine_LuaDataVm.TryEvaluate(proto, new Dictionary<string, object>(), Natives, out string fail));
        Assert.Contains("attempt to call a nil value", fail);
    }

    [Fact]
    public void ScriptLoopsOverACallToALocalFunctionThatSharesAnUpvalue()
    {
        // local n = 0
        // local function add(x) n = n + x return n end
        // local t = {}
        // for i = 1, 3 do t[i] = add(i) end
        // t[4] = nil; Count = #t
        // t[51] = "last" (the second SETLIST batch of 50)
        // Sums = t; Total = n; Text = "n" .. 1e15
        object[] constants = { 0.0, 1.0, 3.0, 4.0, "Count", "last", "Sums", "Total", "n", 1e15, "Text" };
        // R0 is the parameter x and upvalue 0 is n. The function reads n, adds x, writes the sum
        // back to n and returns one value.
        uint[] add =
        {
            Abc(GetUpval, 1, 0, 0),
            Abc(Add, 1, 1, 0),
            Abc(SetUpval, 1, 0, 0),
            Abc(Return, 1, 2, 0),
        };
        // FORPREP 3 4 uses R3 as the start 1, R4 as the limit 3, R5 as the step 1 and R6 as i. Its
        // jump lands on FORLOOP, which jumps -5 back to MOVE 7 1. The adds give 1, 3 and 6. LEN
        // runs before SETLIST 2 1 2, which puts R3 into batch 2 at index (2 - 1) * 50 + 1 = 51.
        uint[] code =
        {
            ABx(LoadK, 0, 0),
            ABx(Closure, 1, 0),
            Abc(Move, 0, 0, 0), // the closure's upvalue is register 0
            Abc(NewTable, 2, 0, 0),
            ABx(LoadK, 3, 1),
            ABx(LoadK, 4, 2),
            ABx(LoadK, 5, 1),
            AsBx(ForPrep, 3, 4),
            Abc(Move, 7, 1, 0),
            Abc(Move, 8, 6, 0),
            Abc(Call, 7, 2, 2),
            Abc(SetTable, 2, 6, 7),
            AsBx(ForLoop, 3, -5),
            Abc(LoadNil, 7, 7, 0),
            Abc(SetTable, 2, K + 3, 7),
            Abc(Len, 8, 2, 0),
            ABx(SetGlobal, 8, 4),
            ABx(LoadK, 3, 5),
            Abc(SetList, 2, 1, 2),
            ABx(SetGlobal, 2, 6),
            ABx(SetGlobal, 0, 7),
            ABx(LoadK, 7, 8),
            ABx(LoadK, 8, 9),
            Abc(Concat, 7, 7, 8),
            ABx(SetGlobal, 7, 10),
            Abc(Return, 0, 1, 0),
        };
        // add becomes the chunk's only nested prototype, which CLOSURE 1 0 refers to.
        Assert.True(Engine_LuaChunk.TryLoad(Chunk(code, constants, add), out Engine_LuaProto proto, out string error), error);
        var globals = new Dictionary<string, object>();

        Assert.True(Engine_LuaDataVm.TryEvaluate(proto, globals, Natives, out string fail), fail);

        var sums = Assert.IsType<Engine_LuaTable>(globals["Sums"]);
        Assert.Equal(new object[] { 1.0, 3.0, 6.0 }, sums.Items.Take(3));
        // Items reaches index 51, so the gap from 4 to 50 is part of the count.
        Assert.Equal(51, sums.Items.Count);
        Assert.Equal("last", sums.Items[50]);
        // Total is 6 because the closure's SETUPVAL wrote into main's register 0.
        Assert.Equal(6.0, globals["Total"]);
        // Count is 3 because #t was taken after t[4] = nil and before t[51] was set.
        Assert.Equal(3.0, globals["Count"]);
        // Numbers join text as Lua's "%.14g" writes them.
        Assert.Equal("n1e+15", globals["Text"]);
    }
}
