using System;

namespace Peldelix.Mods;

/// <summary>
/// Tracks the single outstanding screen composition owned by a mod callback, so Lua-mod UI can ask
/// before composing a screen of its own. Ownership is keyed by the session object, the module name
/// and the player slot.
/// </summary>
public static class ModScreen
{
    /// <summary>The owner of the one outstanding composition; null when there is none. There is one
    /// for the whole process, not one per player.</summary>
    private static object _set;

    /// <summary>Whether some mod's callback owns a composition in progress.</summary>
    public static bool Owned => _set != null;

    /// <summary>The slot the producer is on, valid while Owned.</summary>
    public static int Player { get; private set; }

    /// <summary>Whether the composition was opened from Lua rather than by the engine's factories.</summary>
    public static bool FromLua { get; private set; }

    /// <summary>
    /// Begin composing <paramref name="set"/> on <paramref name="player"/>'s slot. A slot other than
    /// 1 or 2 is stored as 1, and a null module name as empty.
    /// </summary>
    public static void Take(object set, string mod, int player, bool fromLua = false)
    {
        // Take does not check Owned. A second Take silently replaces the first owner, so callers
        // must ask Owned first.
        _set = set;
        Mod = mod ?? string.Empty;
        // Take stores a slot of 0 or 3 as 1. The keyed Release must then pass 1, not the original
        // value, to match.
        Player = player is 1 or 2 ? player : 1;
        FromLua = fromLua;
    }

    /// <summary>Release this composition, but only when the session, the module and the slot all match
    /// the current owner.</summary>
    /// <param name="set">The session that took the composition.</param>
    public static void Release(object set, string mod, int player)
    {
        // The player is part of the key: a contender on the other slot cannot release this
        // composition away.
        if (ReferenceEquals(_set, set)
            && string.Equals(Mod, mod ?? string.Empty, StringComparison.Ordinal) && Player == player)
            Release();
    }

    /// <summary>
    /// Release every claim <paramref name="set"/> holds, on whatever module and slot it was taken
    /// under, with the clear <see cref="Release()"/> makes.
    /// </summary>
    public static void ReleaseFor(object set)
    {
        // The module and slot are ignored here; only the session has to match.
        if (ReferenceEquals(_set, set))
            Release();
    }

    /// <summary>
    /// Release <paramref name="set"/>'s claim only if the composition was opened from Lua.
    /// </summary>
    public static void ReleaseLua(object set)
    {
        // A composition opened by the engine's factories is left in place even when the session
        // matches.
        if (ReferenceEquals(_set, set) && FromLua)
            Release();
    }

    /// <summary>The unconditional clear; this is also the state a fresh process starts from.</summary>
    public static void Release()
    {
        // Player becomes 0, which Take never stores, so 0 only appears when there is no owner.
        _set = null;
        Mod = string.Empty;
        Player = 0;
        FromLua = false;
    }

    /// <summary>The module name of the current owner; empty when there is none.</summary>
    public static string Mod { get; private set; } = string.Empty;
}
