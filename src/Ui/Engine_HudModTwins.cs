/*
 * Detects HUD clones and pieces whose sources contain "player:" and builds player-two copies of
 * them. A clone twin gets "2" appended to its id, takes the given id as Of, and has its meter ids
 * remapped through the names map, both as Values keys and as Bars values. A piece twin is inserted
 * directly after its original, following the player-two ids of the sources the original follows.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Ui;

/// <summary>Which clones and pieces carry player source tags, and their player-two duplicates.</summary>
public static class Engine_HudModTwins
{
    public static bool EachPlayer(Engine_HudModPieces.Clone clone)
    {
        foreach(string source in clone.Values.Values)
            if(ReadsPlayer(source)) return true;
        return false;
    }

    public static bool EachPlayer(Engine_HudModPieces.Piece piece) => ReadsPlayer(piece.Value) || ReadsPlayer(piece.Max)
                                                                      || ReadsPlayer(piece.WidthFrom) || ReadsPlayer(piece.Index) || ReadsPlayer(piece.Text);

    /// <summary>
    /// Null or empty sources count as not reading a player; the match is ordinal and
    /// case-sensitive.
    /// </summary>
    private static bool ReadsPlayer(string source) => source is { Length: > 0 } && source.Contains("player:", StringComparison.Ordinal);

    /// <summary>
    /// For example, "hp" becomes "hp2".
    /// </summary>
    public static string PlayerTwoId(string id) => id + "2";

    /// <summary>Player-two copy of a HUD clone with its own meter ids.</summary>
    public static Engine_HudModPieces.Clone TwinForPlayerTwo(Engine_HudModPieces.Clone clone, string twoId,
        IReadOnlyDictionary<string, string> names)
    {
        // Meters missing from names keep their own id.
        string Named(string meter) => names.TryGetValue(meter, out var named) ? named : meter;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach((string staticId, string value) in clone.Values)
            values[Named(staticId)] = value;
        var bars = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach((string valueId, string meter) in clone.Bars)
            bars[valueId] = Named(meter);
        return clone with { Id = PlayerTwoId(clone.Id), Of = twoId, Values = values, Bars = bars };
    }

    /// <summary>Add player-two twins of the player-reading pieces that follow other sources, following those sources' player-two ids.</summary>
    public static List<Engine_HudModPieces.Piece> WithPlayerTwoTwins(List<Engine_HudModPieces.Piece> pieces)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach(var piece in pieces) ids.Add(piece.Id);
        var all = new List<Engine_HudModPieces.Piece>(pieces.Count);
        foreach(var piece in pieces)
        {
            all.Add(piece);
            if(piece.Follow.Length == 0 || !EachPlayer(piece)) continue;
            // A piece already present in the input under the twin id is kept as it is, and no
            // second twin is made.
            if(ids.Contains(PlayerTwoId(piece.Id))) continue;
            var sources = new List<string>();
            foreach(string follow in piece.Follow.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                // Followed sources with no player-two id are dropped; if none remain, the piece
                // gets no twin.
                string? two = Engine_HudLayout.PlayerTwoSourceId(follow);
                if(two is not null) sources.Add(two);
            }
            if(sources.Count == 0) continue;
            all.Add(piece with { Id = PlayerTwoId(piece.Id), Follow = string.Join(',', sources) });
        }
        return all;
    }
}
