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
    const int Move = 0, LoadK = 1, GetGlobal = 5, SetGlobal = 7, SetTable = 9, NewTable = 10, Mul = 14,
        Call = 28, Return = 30, SetList = 34;
    const int K = 256;

    static uint Abc(int op, int a, int b, int c) => (uint)(op | a << 6 | c << 14 | b << 23);
    static uint ABx(int op, int a, int bx) => (uint)(op | a << 6 | bx << 14);

    /// <summary>A little-endian chunk with 4-byte ints and sizes and 8-byte doubles: one main function.</summary>
    static byte[] Chunk(uint[] code, object[] constants)
    {
        var bytes = new List<byte> { 0x1B, (byte)'L', (byte)'u', (byte)'a', 0x51, 0, 1, 4, 4, 4, 8, 0 };
        void Int(int value) => bytes.AddRange(BitConverter.GetBytes(value));
        void Text(string value)
        {
            Int(Encoding.UTF8.GetByteCount(value) + 1);
            bytes.AddRange(Encoding.UTF8.GetBytes(value));
            bytes.Add(0);
        }
        Text("=test");
        Int(0); Int(0);
        bytes.AddRange(new byte[] { 0, 0, 2, 8 });
        Int(code.Length);
        foreach (uint word in code) bytes.AddRange(BitConverter.GetBytes(word));
        Int(constants.Length);
        foreach (object constant in constants)
        {
            if (constant is double number) { bytes.Add(3); bytes.AddRange(BitConverter.GetBytes(number)); }
            else { bytes.Add(4); Text((string)constant); }
        }
        Int(0); // protos
        Int(0); Int(0); Int(0); // lines, locals, upvalue names
        return bytes.ToArray();
    }

    static object Natives(string name, IReadOnlyList<object> arguments) => name == "CVector3"
        ? new Vector3((float)(double)arguments[0], (float)(double)arguments[1], (float)(double)arguments[2])
        : throw new InvalidOperationException($"unknown global {name}");

    [Fact]
    public void ScriptAssignsTablesWithNativeValuesAndArrayParts()
    {
        // Walk = { Speed = 2 * 3, Pos = CVector3(1, 2, 3), States = { "Idle", "Run" } }
        object[] constants = { 2.0, 3.0, "Speed", "CVector3", 1.0, "Pos", "States", "Idle", "Run", "Walk" };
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
        var globals = new Dictionary<string, object> { ["CVector3"] = new Engine_LuaNative("CVector3") };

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
        uint[] code = { ABx(GetGlobal, 0, 0), Abc(Call, 0, 1, 1), Abc(Move, 1, 0, 0), Abc(Return, 0, 1, 0) };
        Assert.True(Engine_LuaChunk.TryLoad(Chunk(code, constants), out Engine_LuaProto proto, out string error), error);

        Assert.False(Engine_LuaDataVm.TryEvaluate(proto, new Dictionary<string, object>(), Natives, out string fail));
        Assert.Contains("attempt to call a nil value", fail);
    }
}
