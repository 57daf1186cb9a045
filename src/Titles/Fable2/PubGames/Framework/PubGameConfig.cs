/*
 * Copies settings from parsed pubgames.xml data onto a PubGame. Apply first refills the star,
 * star-credit and concept-art point lists from the shared file's global section. It then lays the
 * variant section over the own file's defaults section and reads each game field from that merged
 * set. The merged set is returned so callers can read variant-specific values with the same
 * helpers. Each value taken is logged in the applied list as a short entry such as minBet=50 or
 * starPoints[6]; absent or unparseable values leave the game's current value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// Game-variant state read from a pubgames.xml.
///
/// The global section supplies the star, star credit and concept art
/// points; the variant's section overrides the defaults section. A value
/// missing from both keeps the game's current value.
/// </summary>
public static class PubGameConfig
{
    public const String DefaultsSection = "defaults";

    public const String GlobalSection = "globalsettings";

    public const String VariantMissing = "(NOT IN FILE)";

    public static Dictionary<String, PubGameSetting> Apply(PubGame game, PubGameSettings? shared, PubGameSettings? own, List<String> applied)
    {
        // shared and own are independent: a null shared skips the global arrays, and a null own
        // returns an empty case-insensitive set with every other game field untouched.
        if (shared != null)
        {
            ApplyArray(shared, GlobalSection, "starPoints", game.StarPoints, applied);
            ApplyArray(shared, GlobalSection, "starCredit", game.StarCredit, applied);
            ApplyArray(shared, GlobalSection, "conceptArtPoints", game.ConceptArtPoints, applied);
        }

        if (own == null)
        {
            return new Dictionary<String, PubGameSetting>(StringComparer.OrdinalIgnoreCase);
        }

        // GameIndex comes from the settings object itself rather than a section entry, and is
        // applied only when present.
        if (own.GameIndex is Int32 gameIndex)
        {
            game.GameIndex = gameIndex;
            applied.Add($"gameIndex={gameIndex}");
        }

        Dictionary<String, PubGameSetting> settings = own.Section(DefaultsSection);

        // Variant entries replace defaults of the same name; an empty VariantName uses the
        // defaults alone.
        if (game.VariantName.Length > 0)
        {
            Dictionary<String, PubGameSetting> variantSettings = own.Section(game.VariantName);

            foreach ((String name, PubGameSetting setting) in variantSettings)
            {
                settings[name] = setting;
            }

            // The log marks a variant that has no entries, for example variant:Hard(NOT IN FILE),
            // versus variant:Hard(3) for three overrides.
            applied.Add(variantSettings.Count == 0 ? $"variant:{game.VariantName}" + VariantMissing : $"variant:{game.VariantName}({variantSettings.Count})");
        }

        game.MinBet = Number(settings, "minBet", game.MinBet, applied);
        game.MaxBet = Number(settings, "maxBet", game.MaxBet, applied);
        game.BuyIn = Number(settings, "buyIn", game.BuyIn, applied);
        game.NumberOfAIPlayers = Number(settings, "numberOfAIPlayers", game.NumberOfAIPlayers, applied);
        game.TournamentStartingChips = Number(settings, "tournamentStartingChips", game.TournamentStartingChips, applied);
        game.MinRank = Number(settings, "minRank", game.MinRank, applied);
        game.MinGamePoints = Number(settings, "minGamePoints", game.MinGamePoints, applied);
        game.SkinIndex = Number(settings, "skinIndex", game.SkinIndex, applied);
        game.TournamentRounds = Number(settings, "tournamentRounds", game.TournamentRounds, applied);
        game.UnlockedItemIndex = Number(settings, "unlockedItemIndex", game.UnlockedItemIndex, applied);
        // None of these reads depends on another, so their order only decides the order of entries
        // in applied.
        game.Tournament = Flag(settings, "tournament", game.Tournament, applied);
        game.Tutorial = Flag(settings, "tutorial", game.Tutorial, applied);
        game.RetailGame = Flag(settings, "retailGame", game.RetailGame, applied);
        // A list setting replaces the whole list when at least one entry parses; otherwise the
        // list keeps its current contents.
        Fill(settings, "tournamentPayouts", game.TournamentPayouts, applied);
        Fill(settings, "gameUnlockPoints", game.GameUnlockPoints, applied);
        Fill(settings, "gameUnlockMin", game.GameUnlockMin, applied);
        Fill(settings, "gameUnlockMax", game.GameUnlockMax, applied);
        FillText(settings, "gameUnlockName", game.GameUnlockName, applied);
        return settings;
    }

    public static List<Int32> Numbers(Dictionary<String, PubGameSetting> settings, String name)
    {
        var numbers = new List<Int32>();

        if (!settings.TryGetValue(name, out PubGameSetting setting))
        {
            return numbers;
        }

        foreach (String item in setting.Items)
        {
            if (Double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out Double parsed))
            {
                // Items are parsed as decimals and rounded with Math.Round's default to-even rule,
                // so 2.5 becomes 2 and 3.5 becomes 4. Unparseable items are dropped, which can
                // shorten the list and shift later indexes, for example between gameUnlockPoints
                // and gameUnlockName.
                numbers.Add((Int32)Math.Round(parsed));
            }
        }

        return numbers;
    }

    public static List<Double> Doubles(Dictionary<String, PubGameSetting> settings, String name)
    {
        var numbers = new List<Double>();

        if (!settings.TryGetValue(name, out PubGameSetting setting))
        {
            return numbers;
        }

        foreach (String item in setting.Items)
        {
            if (Double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out Double parsed))
            {
                numbers.Add(parsed);
            }
        }

        return numbers;
    }

    public static void FillDoubles(Dictionary<String, PubGameSetting> settings, String name, List<Double> target, List<String> applied)
    {
        List<Double> values = Doubles(settings, name);

        if (values.Count == 0)
        {
            return;
        }

        target.Clear();
        target.AddRange(values);
        applied.Add($"{name}[{values.Count}]");
    }

    public static Double Real(Dictionary<String, PubGameSetting> settings, String name, Double fallback, List<String> applied)
    {
        if (settings.TryGetValue(name, out PubGameSetting setting) && Double.TryParse(setting.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out Double parsed))
        {
            applied.Add($"{name}={parsed}");
            return parsed;
        }

        return fallback;
    }

    public static void Fill(Dictionary<String, PubGameSetting> settings, String name, List<Int32> target, List<String> applied)
    {
        List<Int32> values = Numbers(settings, name);

        if (values.Count == 0)
        {
            return;
        }

        target.Clear();
        target.AddRange(values);
        applied.Add($"{name}[{values.Count}]");
    }

    public static void FillText(Dictionary<String, PubGameSetting> settings, String name, List<String> target, List<String> applied)
    {
        if (!settings.TryGetValue(name, out PubGameSetting setting) || setting.Items.Count == 0)
        {
            return;
        }

        target.Clear();
        target.AddRange(setting.Items);
        applied.Add($"{name}[{setting.Items.Count}]");
    }

    public static Int32 Number(Dictionary<String, PubGameSetting> settings, String name, Int32 fallback, List<String> applied)
    {
        // Only whole integers parse: 12.5 or an empty value fails, and the fallback is returned
        // without a log entry.
        if (settings.TryGetValue(name, out PubGameSetting setting) && Int32.TryParse(setting.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out Int32 parsed))
        {
            applied.Add($"{name}={parsed}");
            return parsed;
        }

        return fallback;
    }

    public static Boolean Flag(Dictionary<String, PubGameSetting> settings, String name, Boolean fallback, List<String> applied)
    {
        if (!settings.TryGetValue(name, out PubGameSetting setting))
        {
            return fallback;
        }

        // An entry that is present always decides: only true, in any case, gives true, and
        // anything else, including yes or 1, gives false rather than the fallback.
        Boolean parsed = String.Equals(setting.Value, "true", StringComparison.OrdinalIgnoreCase);
        applied.Add($"{name}={parsed}");
        return parsed;
    }

    public static void ApplyArray(PubGameSettings settings, String section, String name, List<Int32> target, List<String> applied)
    {
        // The scan stops at the first setting whose name and section match case-insensitively, so
        // later duplicates are ignored.
        foreach (PubGameSetting setting in settings.All)
        {
            if (!String.Equals(setting.Name, name, StringComparison.OrdinalIgnoreCase) || !String.Equals(setting.Section, section, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The target is cleared as soon as a match is found, so a match with no integer items
            // leaves the list empty; unlike Numbers, decimal items are skipped here rather than
            // rounded.
            target.Clear();

            foreach (String item in setting.Items)
            {
                if (Int32.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out Int32 parsed))
                {
                    target.Add(parsed);
                }
            }

            applied.Add($"{name}[{target.Count}]");
            break;
        }
    }
}
