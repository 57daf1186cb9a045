using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Peldelix.Ui;

/// <summary>
/// Pure parser + composer for the moved-HUD-pieces layout: engine-defined coordinates
/// changed by a mod and/or the user.
///
/// Two stores feed every adopter, and the user's always wins:
///
///   - A MOD moves a HUD piece in its own file: a top-level <c>layout</c> section, the
///     same <c>[anchor_x, anchor_y, offset_x, offset_y]</c> shape the catalog already
///     declares per leaf.
///   - THE USER moves them in their own file: a top-level <c>pieces</c>
///     section, same shape.
///
/// <para>Pure static. Unparseable input is never an error: a broken file
/// contributes nothing, exactly as before it existed.</para>
/// </summary>
public static class Engine_HudModLayout
{
    /// <summary>
    /// Owners maps each piece to the last mod that moved it. Conflicts keep the order in which the
    /// overwrites happened.
    /// </summary>
    public sealed record Composed(
        IReadOnlyDictionary<string, Move> Moves,
        IReadOnlyDictionary<string, string> Owners,
        IReadOnlyList<Conflict> Conflicts)
    {
        public static readonly Composed Empty = new(
            new Dictionary<string, Move>(), new Dictionary<string, string>(),
            Array.Empty<Conflict>());
    }

    /// <summary>
    /// One mod's replacement of one piece's placement: the same four numbers the
    /// catalog's entries carry, so a mod only names the pieces it moves and the rest
    /// keep their declared place.
    /// </summary>
    public readonly record struct Move(float AnchorX, float AnchorY, float OffsetX, float OffsetY);

    /// <summary>
    /// Two mods both placed the same piece. The higher-priority mod
    /// wins (the caller feeds files in priority order and later files overwrite),
    /// but the loser is RECORDED, because a mod compat collision must never be
    /// silent.
    /// </summary>
    public readonly record struct Conflict(string Piece, string Winner, string Loser);

    public const string Section = "layout";
    /// <summary>
    /// The user's file uses a different section name on purpose: it must never be
    /// mistaken for a mod's table, and the file is plain player data.
    /// </summary>
    public const string PlayerSection = "pieces";

    /// <summary>
    /// Reads one <c>key -> [anchor_x, anchor_y, offset_x, offset_y]</c> object into
    /// moves. Non-conforming entries are dropped PIECE BY PIECE, not the whole file,
    /// so one bad record never costs a mod its other good ones.
    /// </summary>
    public static Dictionary<string, Move> ParseEntries(JsonElement entries)
    {
        var parsed = new Dictionary<string, Move>(StringComparer.Ordinal);
        if (entries.ValueKind != JsonValueKind.Object)
        {
            return parsed;
        }
        // If an object repeats a piece name, both are read and the later valid one wins through
        // the indexer below.
        foreach (var property in entries.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // Each entry is an object holding "anchor" and "offset" arrays. If either is missing
            // or malformed, only this piece is skipped.
            var anchor = Pair(property.Value, "anchor");
            var offset = Pair(property.Value, "offset");
            if (anchor == null || offset == null)
            {
                continue;
            }
            parsed[property.Name] = new Move(anchor.Value.Item1, anchor.Value.Item2,
                offset.Value.Item1, offset.Value.Item2);
        }
        return parsed;
    }

    /// <summary>
    /// A mod file's table. Empty for unreadable / section-less input.
    /// </summary>
    public static Dictionary<string, Move> ParseModFile(string text) =>
        ParseSection(text, Section);

    /// <summary>
    /// The user's file. Same reading, different section: the one is data a mod
    /// authored, the other the player's own arrangement.
    /// </summary>
    public static Dictionary<string, Move> ParsePlayerFile(string text) =>
        ParseSection(text, PlayerSection);

    static Dictionary<string, Move> ParseSection(string text, string section)
    {
        try
        {
            // Everything needed is copied out into floats and names before the document is
            // disposed, so the returned dictionary holds no JsonElement.
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty(section, out var entries))
            {
                return new Dictionary<string, Move>(StringComparer.Ordinal);
            }
            return ParseEntries(entries);
        }
        catch (JsonException)
        {
            return new Dictionary<string, Move>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Composes parsed mod files. <paramref name="files"/> arrive in priority order
    /// (lowest first), so a later file's move for a piece overwrites an earlier
    /// one's, and the overwritten one is RECORDED as a conflict rather than wiped.
    /// </summary>
    public static Composed Compose(IEnumerable<(string ModId, string Text)> files)
    {
        var moves = new Dictionary<string, Move>(StringComparer.Ordinal);
        var owners = new Dictionary<string, string>(StringComparer.Ordinal);
        var conflicts = new List<Conflict>();
        foreach (var (modId, text) in files)
        {
            foreach (var (piece, move) in ParseModFile(text))
            {
                // Mod ids compare ignoring case, so one mod listed twice or under differently
                // cased ids never conflicts with itself. Each overwrite records only the
                // immediately previous owner. For example, with A, B and C all moving "x", the
                // conflicts are (x, B, A) then (x, C, B).
                if (owners.TryGetValue(piece, out var previous)
                    && !string.Equals(previous, modId, StringComparison.OrdinalIgnoreCase))
                {
                    conflicts.Add(new Conflict(piece, Winner: modId, Loser: previous));
                }
                moves[piece] = move;
                owners[piece] = modId;
            }
        }
        return new Composed(moves, owners, conflicts);
    }

    /// <summary>
    /// Mod moves with the player's on top, per piece: a piece the player moved takes
    /// the player's place, one they left alone keeps the mod's. The one precedence
    /// rule in the whole feature, which is why it is a function and not a comment.
    /// </summary>
    public static Dictionary<string, Move> Resolve(
        Composed mods, IReadOnlyDictionary<string, Move> player)
    {
        // Copies the composed moves, so applying the player's moves never alters the shared
        // Composed.
        var resolved = new Dictionary<string, Move>(mods.Moves, StringComparer.Ordinal);
        // A null player map counts as no player moves, leaving the mods' result as it is.
        if (player != null)
        {
            foreach (var (piece, move) in player)
            {
                resolved[piece] = move;
            }
        }
        return resolved;
    }

    static (float, float)? Pair(JsonElement record, string key)
    {
        // Arrays longer than two are accepted, and anything after the first two items is ignored.
        if (!record.TryGetProperty(key, out var value)
            || value.ValueKind != JsonValueKind.Array
            || value.GetArrayLength() < 2)
        {
            return null;
        }
        var a = value[0];
        var b = value[1];
        if (a.ValueKind != JsonValueKind.Number
            || b.ValueKind != JsonValueKind.Number)
        {
            return null;
        }
        // Narrowing from double rounds to the nearest float, so 0.1 is stored slightly off.
        // Magnitudes beyond float range become infinity.
        return ((float)a.GetDouble(), (float)b.GetDouble());
    }
}
