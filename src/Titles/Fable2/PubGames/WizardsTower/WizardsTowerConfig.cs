/*
 * Applies shared and game-specific settings to a WizardsTower game and returns the warnings
 * gathered along the way. PubGameConfig.Apply builds a keyed dictionary from the two sources. Each
 * game field is then read back by name, and any problems are appended to the one warnings list.
 */
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower
{
  public static class WizardsTowerConfig
  {
    public static List<string> Apply(
      WizardsTower game,
      PubGameSettings? shared,
      PubGameSettings? own)
    {
      List<string> warnings = new List<string>();
      Dictionary<string, PubGameSetting?> settings = PubGameConfig.Apply(game, shared, own, warnings);
      // Each lookup receives the field's present value, and its result replaces that field;
      // Number, Flag and Real set the type.
      game.RangeOfCards = PubGameConfig.Number(settings, "RangeOfCards", game.RangeOfCards, warnings);
      game.NumberOfCards = PubGameConfig.Number(settings, "NumberOfCards", game.NumberOfCards, warnings);
      game.NumberOfHeroes = PubGameConfig.Number(settings, "NumberOfHeroes", game.NumberOfHeroes, warnings);
      game.NumberOfRows = PubGameConfig.Number(settings, "NumberOfRows", game.NumberOfRows, warnings);
      game.LowAIBuyInMultiple = PubGameConfig.Number(settings, "LowAIBuyInMultiple", game.LowAIBuyInMultiple, warnings);
      game.HighAIBuyInMultiple = PubGameConfig.Number(settings, "HighAIBuyInMultiple", game.HighAIBuyInMultiple, warnings);
      game.NoSinglePlayerAIs = PubGameConfig.Flag(settings, "NoSinglePlayerAIs", game.NoSinglePlayerAIs, warnings);
      game.RedTint = PubGameConfig.Real(settings, "RedTint", game.RedTint, warnings);
      game.GreenTint = PubGameConfig.Real(settings, "GreenTint", game.GreenTint, warnings);
      game.BlueTint = PubGameConfig.Real(settings, "BlueTint", game.BlueTint, warnings);
      game.Cheats = PubGameConfig.Number(settings, "Cheats", game.Cheats, warnings);
      // These two fill the game's existing collections in place rather than assigning new ones.
      PubGameConfig.FillDoubles(settings, "AIPlayTable", game.AIPlayTable, warnings);
      PubGameConfig.Fill(settings, "StackedDeck", game.StackedDeck, warnings);
      return warnings;
    }
  }
}
