using System.Linq;
using System.Collections.Generic;

namespace Peldelix.Mods;

/// <summary>
/// An event rex offers a mod, named as a pair of spellings plus the Lua-side facts that
/// describe how it is dispatched and whether it can be cancelled.
/// </summary>
public sealed record ModApiEvent(
    string Name,        // the Godot spelling
    string LuaName,     // the Lua spelling
    int    Kind,
    string Seam,        // the hook it rides on
    string Summary,     // one line
    string Cancel,      // the spelling that stops default handling, or "" if not cancellable
    IReadOnlyList<ModApiField> Fields,
    string Relayed = "")  // non-empty = a relayed event
{
    /// <summary>True when <see cref="Relayed"/> is non-empty.</summary>
    public bool IsRelayed => Relayed.Length != 0;

    /// <summary>The tokens of <see cref="Seam"/> that start with <c>rex_</c>.</summary>
    public IEnumerable<string> SeamFunctions => Seam.Split(
        [' ', ',', '/', '(', ')'], System.StringSplitOptions.RemoveEmptyEntries)
        .Where(token => token.StartsWith("rex_", System.StringComparison.Ordinal));

    /// <summary>True when the event has a spelling that stops rex's default handling.</summary>
    public bool Cancellable => Cancel.Length != 0;
}

/// <summary>
/// A function a mod calls, given by its signature and its meaning.
/// </summary>
public readonly record struct ModApiHelper(string Signature, string Meaning);

/// <summary>
/// One verb the <b>mod author</b> works with, as its Lua and Godot spellings, plus the
/// reason the two are paired when the spellings alone would not show it.
/// </summary>
public readonly record struct ModApiTwin(string Lua, string Godot, string Why = "")
{
    /// <summary>True when one of the two spellings is missing; <see cref="Why"/> says why.</summary>
    public bool Exempt => Lua.Length == 0 || Godot.Length == 0;

    /// <summary>
    /// Splits only on spaces and drops empty entries, so runs of spaces never yield empty tokens
    /// and an empty Lua spelling of an exempt twin yields no tokens. Commas and brackets stay
    /// inside tokens, unlike SeamFunctions. The string is split again on each read.
    /// </summary>
    public IEnumerable<string> LuaTokens => Lua.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
    /// <summary>
    /// Same rule as LuaTokens, so "a  b" gives two tokens and an empty Godot spelling gives none.
    /// </summary>
    public IEnumerable<string> GodotTokens => Godot.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
}
