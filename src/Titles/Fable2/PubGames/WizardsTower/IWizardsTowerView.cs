/*
 * Lists what the Wizard's Tower game logic reads from its presentation and asks of it: read-only
 * table, tournament and auto-play settings, two flags the caller may set, chip movements per
 * TowerPlayer, and card, marker, button and tutorial steps, most of which receive the GameLogic
 * instance. No widget type appears in these members, so any view that implements them can run the
 * game.
 */
namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

/* The widget-neutral half of the Wizard's Tower presentation boundary. */
public interface IWizardsTowerView
{
    PlayerInfo PlayerInfo { get; }
    bool Tournament { get; }
    bool Tutorial { get; }
    bool TournamentShootout { get; }
    bool TournamentFinalTable { get; }
    bool TournamentOver { get; }
    int TournamentStartingChips { get; }
    int MaxBet { get; }
    int EffectiveBuyIn { get; }
    int LowAIBuyInMultiple { get; }
    int HighAIBuyInMultiple { get; }
    bool NoSinglePlayerAIs { get; }
    bool AutoJackpot { get; }
    bool AutoBonus { get; }
    bool AutoUltimate { get; }
    string YButtonText { get; }
    IReadOnlyList<int> PresetAIList { get; }
    IReadOnlyList<int> StackedDeck { get; }

    bool NoPlayerBets { get; set; }
    bool HandOver { get; set; }
    /// <summary>
    /// dontAnimatePlayerPosition is optional and defaults to null, so callers may leave it out.
    /// Chip amounts arrive as double, while positions are int.
    /// </summary>
    void BuyChipsForPlayer(TowerPlayer towerplayer, double chips, int? dontAnimatePlayerPosition = null);
    void UpdateChipsForPlayer(TowerPlayer towerplayer, int? dontAnimatePlayerPosition = null);
    void SetChipsForPlayer(TowerPlayer towerplayer, double chips, int? dontAnimatePlayerPosition = null);
    void CashoutChipsForPlayer(TowerPlayer towerplayer, double chips, int? dontAnimatePlayerPosition = null);
    void WinChipsForPlayer(TowerPlayer towerplayer, double chips);
    void BetChipsForPlayer(TowerPlayer towerplayer, double chips);
    void UpdateBetAmountColor();
    void AchievementEarnedWT(GameLogic game, string achievementname);
    void IncrementSkillRating(int goldrisked);
    void UpdateBonusState(GameLogic game);
    void UpdatePlayerInfo(GameLogic game, int player, bool statusonly = false);
    void UpdateAllPlayerStatusInfo(GameLogic game);
    void PlayerEnters(GameLogic game, int player);
    void PlayerExits(GameLogic game, int player);

    void UpdateCashoutMarkers(GameLogic game, int row, int count, bool human = false);
    void UpdateTextGlow(GameLogic game, int row);
    void AnimateTheBurnCard(GameLogic game);
    void AnimateTheCheatCard(GameLogic game);
    /// <summary>
    /// endcard defaults to null, so a caller may pass only startcard.
    /// </summary>
    void DealCards(GameLogic game, int startcard, int? endcard = null);
    void SweepCards(GameLogic game);
    void SetButtonsAfterSweep(GameLogic game);
    void BustTheRow(GameLogic game);
    void HitTheJackpot(GameLogic game);
    void SetPushOnAndCashOutButtons(GameLogic game);
    void SetBetAmount(GameLogic game, int amount);
    void SetWinAmount(GameLogic game, double amount);
    /// <summary>
    /// buttonX is optional and defaults to null, while the A, B and Y labels must always be given.
    /// </summary>
    void SetAllButtons(GameLogic game, string buttonA, string buttonB, string buttonY, string buttonX = null);
    /// <summary>
    /// dontblock defaults to false in both tutorial callback methods.
    /// </summary>
    void AddTutorialCallback(bool dontblock = false);
    void InsertTutorialCallback(bool dontblock = false);
    void PlayAIDecisionSound(GameLogic game, int position);
}
