/*
 * Manages the human player's bank during a pub game. Player 0's chips, gold and debt are
 * snapshotted as a baseline, and winnings and borrowing are measured against that baseline. Credit
 * limits decide which bank options are offered and how far their sliders go. Commit re-checks
 * IsEnabled and the slider limits before moving chips, gold or debt, and then asks the game to
 * refresh its holdings.
 */
using System;
using System.Linq;

namespace Peldelix.Titles.Fable2.PubGames.Framework
{
  public sealed class Banking
  {
    public const BankOption FirstOption = BankOption.QuickChips;
    public const BankOption LastOption = BankOption.CashOut;

    public Banking(PubGame game) : this(game, null)
    {
    }

    public Banking(PubGame game, Func<int> chipsInPlay)
    {
      _game = game;
      _chipsInPlay = chipsInPlay;
      Snapshot();
    }

    // --- (Re)Stakes the references about current chips, gold and debt levels
    public void Snapshot()
    {
      Player player = _game.PlayerInfo.GetPlayer(0);
      // A missing player stakes zeros, so later deltas are measured from nothing.
      StartingChips = player?.Chips ?? 0;
      StartingGold = player?.Gold ?? 0;
      StartingDebt = player?.Debt ?? 0;
    }

    // --- Return the change in chips, gold and debt since the last snapshot
    // ---     addChipsInPlay - If true adds remaining chips in play to Human chips in the score
    public int TotalWinnings(bool addChipsInPlay = false)
    {
      Player humanPlayer = Human;
      // Net change across all three: with a start of 100 chips, 50 gold and no debt, a player now
      // at 80 chips, 50 gold and 20 debt scores -20 + 0 - 20 = -40.
      return humanPlayer == null
        ? 0
        : ((addChipsInPlay ? ChipsInPlay : humanPlayer.Chips) - StartingChips) + humanPlayer.Gold - StartingGold -
          humanPlayer.Debt + StartingDebt;
    }

    // --- Provides a ballpark amount of chips borrowed since the last snapshot call
    public int TotalBorrowed()
    {
      Player humanPlayer = Human;
      return humanPlayer == null
        ? 0
        : Math.Max(humanPlayer.Debt - StartingDebt + _game.BuyIn + StartingGold - humanPlayer.Gold, 0);
    }

    public int StartingChips { get; private set; }

    public int StartingGold { get; private set; }

    public int StartingDebt { get; private set; }

    private Player Human => _game.PlayerInfo.GetPlayer(0);

    /// <summary>
    /// The supplied chips-in-play function takes precedence; otherwise the human's chips are used,
    /// or 0 when there is no player.
    /// </summary>
    public int ChipsInPlay => _chipsInPlay?.Invoke() ?? Human?.Chips ?? 0;

    public bool CasualGame => !_game.Tutorial && !_game.Tournament;

    // --- Get the current credit capacity
    public int GetCredit()
    {
      Player humanPlayer = Human;
      if (humanPlayer == null)
        return 0;
      int chipsInPlay = ChipsInPlay;
      int starRatingIndex = humanPlayer.StarRating - 1;
      // Star rating is 1-based into StarCredit, and ratings outside the list give no minimum.
      int minCredit = starRatingIndex >= 0 && starRatingIndex < _game.StarCredit.Count
        ? _game.StarCredit[starRatingIndex]
        : 0;
      // Credit covers net worth or the star minimum, whichever is larger, less what is already on
      // the table: gold 200, chips 50, debt 100 and a minimum of 300 give max(150, 300) - 50 =
      // 250.
      int startMax = Math.Max(humanPlayer.Gold + chipsInPlay - humanPlayer.Debt, minCredit);
      return Math.Max(startMax - chipsInPlay, 0);
    }

    // --- Get the max amount you could bank to make the table back up to the buy in amount
    public int QuickChipsAmount()
    {
      if (!CasualGame)
        return 0;

      return Math.Min(GetCredit(), _game.BuyIn);
    }

    public bool IsEnabled(BankOption option)
    {
      bool enabled = false;

      Player humanPlayer = Human;

      if (humanPlayer != null)
      {
        switch (option)
        {
          case BankOption.QuickChips:
            enabled = CasualGame && QuickChipsAmount() > 0;
            break;
          case BankOption.GetChips:
            enabled = CasualGame && GetCredit() > 0;
            break;
          case BankOption.PayDebtWithGold:
            enabled = CasualGame && humanPlayer.Gold > 0 && humanPlayer.Debt > 0;
            break;
          // CashOut is offered whenever a player exists, but Commit has no branch for it, so
          // committing it returns false.
          case BankOption.CashOut:
            enabled = true;
            break;
        }
      }

      return enabled;
    }

    // --- Max value to set (sliders)
    public int SliderMax(BankOption option)
    {
      int max = 0;
      Player humanPlayer = Human;
      if (humanPlayer != null)
      {
        if (option == BankOption.GetChips)
        {
          // With five or more star levels, the fifth entry times ten caps a single withdrawal;
          // with fewer levels there is no cap.
          int absoluteMax = _game.StarCredit.Count >= 5 ? _game.StarCredit[4] * 10 : int.MaxValue;
          max = Math.Min(GetCredit(), absoluteMax);
        }
        else if (option == BankOption.PayDebtWithGold)
          max = Math.Min(humanPlayer.Gold, humanPlayer.Debt);
      }

      return max;
    }

    public bool Commit(BankOption option, int amount)
    {
      bool success = false;
      Player humanPlayer = Human;
      if (humanPlayer != null && IsEnabled(option))
      {
        switch (option)
        {
          case BankOption.QuickChips:
            // QuickChips ignores the amount argument and borrows the whole QuickChipsAmount.
            int borrowed = QuickChipsAmount();
            if (borrowed > 0)
            {
              humanPlayer.Chips += borrowed;
              humanPlayer.Debt += borrowed;
              _game.UpdatePlayerHoldings();
              success = true;
            }
            break;
          case BankOption.GetChips:
            if (amount > 0 && amount <= SliderMax(option))
            {
              humanPlayer.Chips += amount;
              humanPlayer.Debt += amount;
              _game.UpdatePlayerHoldings();
              success = true;
            }
            break;
          case BankOption.PayDebtWithGold:
            if (amount > 0 && amount <= SliderMax(option))
            {
              humanPlayer.Gold -= amount;
              humanPlayer.Debt -= amount;
              _game.UpdatePlayerHoldings();
              success = true;
            }
            break;
        }
      }

      return success;
    }

    private readonly PubGame _game;
    private readonly Func<int> _chipsInPlay;
  }
}
