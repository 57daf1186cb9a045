using Peldelix.Lua.Kore;
using Xunit;
using static Peldelix.Lua.Kore.Engine_KoreOpcodes;

namespace Peldelix.Tests;

/// <summary>The Lua decompiler and disassembler on Kore chunks the test encodes itself.</summary>
public class DataKoreTests
{
    /// <summary>
    /// Only the operands an opcode uses need naming; every other field stays 0.
    /// </summary>
    static Instr I(Lua51Op op, int a, int b = 0, int c = 0, int bx = 0, int sbx = 0) =>
        new() { Op = op, A = a, B = b, C = c, Bx = bx, SBx = sbx };

    static Engine_KoreChunk.Constant K(string text) =>
        new() { Type = Engine_KoreChunk.Constant.Kind.String, String = text };

    /// <summary>A main chunk of the given code over string constants, one line per instruction.</summary>
    static byte[] Chunk(Instr[] code, params string[] constants)
    {
        var main = new Engine_KoreChunk.Proto
        {
            Source = "@test.lua",
            Name = "main",
            IsVararg = 2,
            MaxStackSize = 2,
            Code = EncodeFunction(code, _ => true, _ => 0),
            LineInfo = Enumerable.Repeat(1, code.Length).ToArray(),
        };
        // Constants keep their argument order, so bx: 0 loads the first string and bx: 1 the
        // second.
        foreach (string constant in constants) main.Constants.Add(K(constant));
        return Engine_KoreChunk.Write(main);
    }

    /// <summary>
    /// GETGLOBAL puts print in register 0 and LOADK puts "hi" in register 1. CALL with B = 2 passes
    /// that one argument and C = 1 keeps no result.
    /// </summary>
    [Fact]
    public void TryDecompile_GlobalCall_GivesTheCallBack()
    {
        // print("hi")
        byte[] chunk = Chunk(new[]
        {
            I(Lua51Op.GETGLOBAL, 0, bx: 0),
            I(Lua51Op.LOADK, 1, bx: 1),
            I(Lua51Op.CALL, 0, 2, 1),
            I(Lua51Op.RETURN, 0, 1),
        }, "print", "hi");

        Assert.True(Engine_KoreDecompiler.IsKoreChunk(chunk));
        Assert.True(Engine_KoreDecompiler.TryDecompile(chunk, out string source, out string error), error);
        Assert.Equal("print(\"hi\")", source.Trim());
    }

    [Fact]
    public void TryDecompile_TestAndJump_GivesAnIf()
    {
        // if x then f() end
        byte[] chunk = Chunk(new[]
        {
            I(Lua51Op.GETGLOBAL, 0, bx: 0),
            I(Lua51Op.TEST, 0, 0, 0),
            I(Lua51Op.JMP, 0, sbx: 2),
            I(Lua51Op.GETGLOBAL, 0, bx: 1),
            I(Lua51Op.CALL, 0, 1, 1),
            I(Lua51Op.RETURN, 0, 1),
        }, "x", "f");

        // Under Lua 5.1 jump rules, JMP with sBx 2 skips the two instructions that load and call
        // f, so those two become the body of the if.
        Assert.True(Engine_KoreDecompiler.TryDecompile(chunk, lineLayout: false, out string source, out string error), error);
        // Collapsing all whitespace into single spaces compares only the tokens, whatever
        // indentation or line breaks the output uses.
        string flat = string.Join(" ", source.Split((char[])['\n', '\r', '\t', ' '], StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal("if x then f() end", flat);
    }

    [Fact]
    public void TryDecompile_ByteAboveF4_IsEscapedNotReadAsUtf8()
    {
        // print("\245\128\128"): 0xF5 never leads a UTF-8 sequence, so each byte keeps its escape.
        byte[] chunk = Chunk(new[]
        {
            I(Lua51Op.GETGLOBAL, 0, bx: 0),
            I(Lua51Op.LOADK, 1, bx: 1),
            I(Lua51Op.CALL, 0, 2, 1),
            I(Lua51Op.RETURN, 0, 1),
        }, "print", "\u00F5\u0080\u0080");

        Assert.True(Engine_KoreDecompiler.TryDecompile(chunk, out string source, out string error), error);
        Assert.Equal("print(\"\\245\\128\\128\")", source.Trim());
    }

    [Fact]
    public void TryDisassemble_ListsEachInstruction()
    {
        byte[] chunk = Chunk(new[]
        {
            I(Lua51Op.GETGLOBAL, 0, bx: 0),
            I(Lua51Op.LOADK, 1, bx: 1),
            I(Lua51Op.CALL, 0, 2, 1),
            I(Lua51Op.RETURN, 0, 1),
        }, "print", "hi");

        Assert.True(Engine_KoreDecompiler.TryDisassemble(chunk, out string text, out string error), error);
        // Only substrings are checked, so the disassembly's layout around them can change freely.
        Assert.Contains("(Kore)", text);
        Assert.Contains("GETGLOBAL", text);
        Assert.Contains("\"print\"", text);
        Assert.Contains("RETURN", text);
    }

    [Fact]
    public void TryDecompile_RefusesWhatIsNoChunk()
    {
        // Three bytes fail the chunk check itself and give this fixed message.
        Assert.False(Engine_KoreDecompiler.TryDecompile(new byte[] { 1, 2, 3 }, out _, out string error));
        Assert.Equal("not a Lua chunk", error);
        // A chunk cut short fails the reader rather than the decompiler.
        byte[] chunk = Chunk(new[] { I(Lua51Op.RETURN, 0, 1) });
        // Dropping the last four bytes leaves a valid header but a truncated body.
        Assert.False(Engine_KoreDecompiler.TryDecompile(chunk[..^4], out _, out error));
        Assert.NotEmpty(error);
    }

    [Fact]
    public void TryRead_NameRecorded_FollowsTheName()
    {
        // A nested function keeps its name but leaves its source name out; a sibling is unnamed.
        var main = new Engine_KoreChunk.Proto { Source = "@test.lua", Name = "main" };
        // This nested proto has a name but a null Source, while its sibling has a Source but a
        // null Name.
        main.Protos.Add(new Engine_KoreChunk.Proto { Source = null, Name = "f" });
        main.Protos.Add(new Engine_KoreChunk.Proto { Source = "@test.lua", Name = null });

        // Write and TryRead round-trip the protos, so NameRecorded reflects what was written.
        Assert.True(Engine_KoreChunk.TryRead(Engine_KoreChunk.Write(main), out var chunk, out string error), error);
        Assert.True(chunk.Main.Protos[0].NameRecorded);
        Assert.False(chunk.Main.Protos[1].NameRecorded);
    }
}
