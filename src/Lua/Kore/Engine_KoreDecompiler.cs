using System;
using System.Collections.Generic;
using Peldelix.Lua.Kore;

namespace Peldelix.Lua.Kore;

// ═════════════════ Peldelix Kore — bytecode → source ═════════════════════════════
// Reads the chunk, rebuilds each function's syntax tree and prints it as source.

public static class Engine_KoreDecompiler
{
    public static bool IsChunk(byte[] bytes) => bytes != null && Engine_KoreChunk.IsChunk(bytes);
    /// <summary>
    /// Reads byte 5, the chunk format, where 2 marks Kore instructions; the version byte is not
    /// checked here.
    /// </summary>
    public static bool IsKoreChunk(byte[] bytes) => Engine_KoreDecompiler.IsChunk(bytes) && bytes.Length > 5 && bytes[5] == 2;

    public static bool TryDecompile(byte[] chunk, out string source, out string error)
        => Engine_KoreDecompiler.TryDecompile(chunk, lineLayout: true, out source, out error);

    // lineLayout: emit the source's own positions (statement lines + width-aligned
    // trailers) as the compiler recorded them.
    public static bool TryDecompile(byte[] chunk, bool lineLayout, out string source, out string error)
    {
        source = string.Empty;
        if (!Engine_KoreChunk.TryRead(chunk, out var parsed, out error)) return false;
        return Engine_KoreDecompiler.TryDecompile(parsed, lineLayout, out source, out error);
    }

    public static bool TryDecompile(Engine_KoreChunk chunk, bool lineLayout, out string source, out string error)
    {
        source = string.Empty; error = string.Empty;
        try
        {
            var reserved = new System.Collections.Generic.SortedSet<string>(System.StringComparer.Ordinal);
            Engine_KoreDecompiler.CollectReservedNames(chunk.Main, reserved);
            var root = Engine_KoreFunctionDecompiler.RunInferring(chunk.Main, new System.Collections.Generic.List<string>(), "main", reserved);
            Engine_KorePrinter printer = new Engine_KorePrinter(lineLayout, "\t");
            printer.PrintChunk(root);
            source = printer.Finish();
            return true;
        }
        catch (Engine_KoreAst.DecompileException ex) { error = ex.Message; return false; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { error = "internal: " + ex.GetType().Name + ": " + ex.Message; return false; }
    }

    public static bool TryDisassemble(byte[] chunk, out string text, out string error)
        => Engine_KoreDisassembler.TryDisassemble(chunk, out text, out error);

    private static void CollectReservedNames(Engine_KoreChunk.Proto proto, System.Collections.Generic.SortedSet<string> names)
    {
        // The SortedSet keeps one copy of each name, in ordinal order, however many functions
        // repeat it.
        foreach (var c in proto.Constants)
            if (c.Type == Engine_KoreChunk.Constant.Kind.String && Engine_KoreAst.IsIdentifier(c.String)) names.Add(c.String);
        foreach (var child in proto.Protos) Engine_KoreDecompiler.CollectReservedNames(child, names);
    }
}
