/*
 * Copies pub game settings onto a Keystone game and returns labels of what changed. The framework
 * Apply call takes both settings objects and the change list and yields the value set that every
 * later lookup reads; payout rates and scripted rolls are handled last.
 */
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.Keystone;

/// <summary>
/// Applies pub game settings to a Keystone game.
/// </summary>
public static class KeystoneConfig
{
    public static List<string> Apply(
        Keystone game,
        PubGameSettings? shared,
        PubGameSettings? own)
    {
        var changes = new List<string>();
        var values = PubGameConfig.Apply(game, shared, own, changes);

        game.MinInsideBet = PubGameConfig.Number(values, "minInsideBet", game.MinInsideBet, changes);
        game.MaxInsideBet = PubGameConfig.Number(values, "maxInsideBet", game.MaxInsideBet, changes);
        game.ApplauseThreshold3 = PubGameConfig.Number(values, "applauseThreshold3", game.ApplauseThreshold3, changes);
        game.ApplauseThreshold4 = PubGameConfig.Number(values, "applauseThreshold4", game.ApplauseThreshold4, changes);
        game.AllowJackpot = PubGameConfig.Flag(values, "allowJackpot", game.AllowJackpot, changes);
        game.Bloodstone = PubGameConfig.Flag(values, "bloodstone", game.Bloodstone, changes);
        game.AllowScriptedRolls = PubGameConfig.Flag(values, "allowScriptedRolls", game.AllowScriptedRolls, changes);

        var rates = PubGameConfig.Numbers(values, "payoutRate");
        // A null or empty rate list leaves the game's rates untouched and adds no label.
        if (rates is { Count: > 0 })
        {
            game.SetPayoutRates(rates);
            changes.Add($"payoutRate[{rates.Count}]");
        }

        // The flag is read after being set from the values, so settings can enable scripted rolls
        // within this same call.
        if (game.AllowScriptedRolls)
        {
            var rolls = PubGameConfig.Numbers(values, "scriptedRolls");
            if (rolls is { Count: >= 3 })
            {
                // Values are consumed in triples and a trailing partial group is dropped: seven
                // values push two rolls and record scriptedRolls[2].
                for (var i = 0; i + 2 < rolls.Count; i += 3)
                    game.PushScriptedRoll(rolls[i], rolls[i + 1], rolls[i + 2]);
                changes.Add($"scriptedRolls[{rolls.Count / 3}]");
            }
        }

        return changes;
    }
}
