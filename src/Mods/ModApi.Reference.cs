using System.Collections.Concurrent;

// The data behind the modding API reference: event lookup, the named numbers,
// the Lua and Godot twin tables, and the handler templates generated per event.
namespace Peldelix.Mods;

public static partial class ModApi
{
    /// <summary>
    /// Is an event <b>raised</b> on this title? On Fable3 only the events in its
    /// raiser table are; on any other title every event except the Fable3-only ones.
    /// </summary>
    public static bool RaisedOn(ModApiEvent e, string title)
        => title == "Fable3" ? Fable3Raised.ContainsKey(e.Kind) : !Fable3Only.Contains(e.Kind);

    private static ModApiField F(string name, string type, string meaning, bool writable = false)
        => new(name, type, meaning, writable);

    public static IEnumerable<(string Name, int Value)> NamedNumbers
        => Constants.Concat(
        [
            ("CUTSCENE_FULL", 1), ("CUTSCENE_INTERACTIVE", 2), ("CUTSCENE_LOOK_AT", 4),
        ]);

    private static ModApiTwin T(string lua, string godot, string why = "")
        => new(lua, godot, why);

    /// LUA surface: the `Peldelix.*` table.
    public static string VerdictReadLua => string.Join(" ",
        VerdictReads.SelectMany(r => r.Lua.Split(' ')).Distinct(StringComparer.Ordinal));

    public static string TwinMarkdown(ModApiTwin twin)
    {
        // Only lowercase letters, digits and underscores count, so dotted or capitalised tokens
        // and the empty token are printed as they stand.
        static bool IsName(string token) => token.Length > 0
            && token.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_');
        // Tokens map to the Lua surface: "event:x" becomes Peldelix.on("x") and "ask_host:x" becomes
        // Peldelix.ask_host("x", fn). The slice offsets 6 and 9 are the prefix lengths. Any other
        // bare name gets a Peldelix. prefix unless it is a Lua global.
        string Lua(string token) => token switch
        {
            _ when token.StartsWith("event:", StringComparison.Ordinal) => $"`Peldelix.on(\"{token[6..]}\")`",
            _ when token.StartsWith("ask_host:", StringComparison.Ordinal) => $"`Peldelix.ask_host(\"{token[9..]}\", fn)`",
            _ when IsName(token) && !LuaGlobals.Contains(token) => $"`Peldelix.{token}`",
            _ => $"`{token}`",
        };
        string Godot(string token) => token switch
        {
            _ when token.StartsWith("query:", StringComparison.Ordinal) => $"`query {token[6..]}`",
            _ when token.StartsWith("signal:", StringComparison.Ordinal) => $"`signal {token[7..]}`",
            _ => $"`{token}`",
        };
        // An empty side renders as a dash so the table row keeps its three cells.
        var lua = twin.Lua.Length > 0 ? string.Join(" · ", twin.LuaTokens.Select(Lua)) : "—";
        var godot = twin.Godot.Length > 0 ? string.Join(" · ", twin.GodotTokens.Select(Godot)) : "—";
        return $"| {lua} | {godot} | {twin.Why} |";
    }

    // GODOT surface: the method names a signature lists, skipping signals, queries and fields.
    public static IEnumerable<string> GodotMethodNames(string signature)
    {
        // A signature that is itself a query names no method, so nothing is yielded.
        if (signature.StartsWith("query ", StringComparison.Ordinal)) yield break;
        foreach (var part in signature.Split(" / "))
        {
            // Each " / " part loses its return type here and its argument list below, so "Foo(int
            // x) -> bool" yields "Foo".
            var method = part.Split(" ->")[0].Trim();
            if (method.Length == 0 || method.StartsWith("signal ", StringComparison.Ordinal)
                || method.StartsWith("query ", StringComparison.Ordinal)
                || method.StartsWith("e.", StringComparison.Ordinal)) continue;
            yield return method.Split('(')[0].Trim();
        }
    }

    // Writable fields other than `cancel`, paired with the kind of their event.
    public static IEnumerable<(int Kind, string Field)> WritableFields => Events
        .SelectMany(e => e.Fields.Where(f => f.Writable && f.Name != "cancel")
            .Select(f => (e.Kind, f.Name)));

    /// <summary>
    /// Matches either name ignoring case. The first match wins, and null is returned when none
    /// matches.
    /// </summary>
    public static ModApiEvent? Find(string name)
        => Events.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(e.LuaName, name, StringComparison.OrdinalIgnoreCase));

    /// A C++ handler stub for the event, its fields listed in the comment block
    /// that opens it.
    public static string NativeTemplate(ModApiEvent e, string mod)
    {
        var fields = string.Join("\n", e.Fields.Select(f =>
            $"  //   e.{f.Name,-16} {f.Type,-18} {f.Meaning}{(f.Writable ? " (writable)" : string.Empty)}"));
        // The cancel line is written commented out, and only for cancellable events.
        string cancel = e.Cancellable ? $"  // e.cancel = true;  // {e.Cancel}\n" : string.Empty;
        return $"// {mod} — a handler for the {e.Name} event.\n" +
               $"//\n// {e.Summary}\n// Seam: {e.Seam}\n" + @"
#include ""core/peldelix_mod.h""

namespace {

" + $"void On{e.Name}(peldelix::mods::{e.Name}Event& e) {{\n" +
               "  // Fields:\n" + fields + "\n" + cancel + "  (void)e;\n}\n\n" +
               $"PELDELIX_MOD_ON({e.Name}, On{e.Name});\n\n" + @"}  // namespace
";
    }

    public static string LuaTemplate(ModApiEvent e)
    {
        // Pointer-typed and native-only fields are left out because the Lua handler cannot reach
        // them.
        var fields = string.Join("\n", e.Fields
            .Where(f => !f.Type.Contains('*') && !f.NativeOnly)
            .Select(f => $"\t-- e." + f.Name + ": " + f.Meaning));
        string cancel = e.Cancellable ? $"\t-- return true  -- {e.Cancel}\n" : string.Empty;
        return $"Peldelix.on(\"{e.LuaName}\", function(e)\n{fields}\n{cancel}end)\n";
    }
}
