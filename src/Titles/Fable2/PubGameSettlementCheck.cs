/*
 * Runs a headless check of the pub games against the settings files found on disk, printing one ok
 * or FAIL line per check and quitting with 0 only when every check passed. Each scenario builds
 * its own game from the helpers at the bottom: keystone through Stone (configured but not running)
 * or LiveStone (initialized and running), mage dice and wizard's tower through Dice and Tower, and
 * the shared PubGame base through the nested Table. Games talk back through Sink, which records
 * guest commands, and Overlays, which records the last dialog asked for; BareClip gives the
 * overlay managers clips that draw nothing. Check counts into two fields that Finish reads, so
 * Finish must run last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Godot;
using Peldelix.Core;
using Peldelix.Titles.Fable2.PubGames;
using Peldelix.Titles.Fable2.PubGames.Framework;
using Peldelix.Titles.Fable2.PubGames.Keystone;
using Peldelix.Titles.Fable2.PubGames.MageDice;
using Peldelix.Titles.Fable2.PubGames.WizardsTower;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The shared settlement and a REAL keystone round.
///
/// 1. SHARED SETTLEMENT. <c>Run</c>, <c>EndGame</c> and <c>GameOver</c> are
///    declared once, on <c>PubGame</c>. This guard fails the day keystone,
///    mage dice or wizard's tower re-grows its own.
///
/// 2. EACH GAME'S OWN DATA. <c>Standard1</c> pays 18:1 on OUT3 where the
///    built-in table pays 35:1 — the settings file is the difference.
///
/// 3. A REAL ROUND: <c>Run</c> → arch betting → inside betting → a roll →
///    the next roll, and the arch's collapse.
///
/// Run headless, against the real game's settings.
/// </summary>
public partial class PubGameSettlementCheck : SceneTree
{
    /// <summary>
    /// Total checks made; Check increments it and Finish reports it.
    /// </summary>
    int _checks;
    /// <summary>
    /// Checks that did not match; any value above zero makes Finish quit with exit code 1.
    /// </summary>
    int _failures;

    public override void _Initialize()
    {
        // An empty string means no pub games folder was found, and then no scenario can load its
        // settings.
        string root = ResolveRoot();
        if (root.Length == 0)
        {
            GD.Print("[settle] PUB GAMES NOT FOUND — nothing to check.");
            Quit(1);
            return;
        }
        GD.Print("[settle] pub games at " + root);

        // Each scenario builds a fresh game of its own, so none depends on another's state; the
        // order only sets the numbering of the printed output.
        SharedSettlement();
        BuyInIsLent();
        BankSnapshot();
        KeystoneTables(root);
        MageDiceTables(root);
        WizardsTowerTables(root);
        TutorialScript(root);
        QuitBeforeBetting(root);
        CashOutAhead(root);
        QuitWithLiveBet(root);
        DialogsFreezeTheGame();
        BankCashOutEndsTheGame();
        BankCancelIsDispelled();
        PauseMenuExit();
        ForcedQuickTips();
        KeystoneRound(root);
        KeystoneGameOver(root);
        KeystoneExitMoney(root);
        // Must come last: it prints the totals and quits the tree with the exit code.
        Finish();
    }

    // -------------------------------------------------------- shared code

    void SharedSettlement()
    {
        GD.Print("\n1. the settlement is shared code");
        foreach (Type game in new[] { typeof(Keystone), typeof(MageDice), typeof(WizardsTower) })
            foreach (string method in new[] { "Run", "EndGame", "GameOver" })
            {
                // A method that a game overrides or redeclares reports that game as its
                // DeclaringType, and a missing method gives null, so only a method inherited from
                // PubGame passes.
                var m = game.GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
                Check(game.Name + " takes PubGame's " + method, m?.DeclaringType, typeof(PubGame));
            }
    }

    // --------------------------------------------------------- buy in

    void BuyInIsLent()
    {
        GD.Print("\n2. the buy-in is lent, not given");
        // Seat has already called Run, so the values checked below are the ones Run leaves: the
        // 500 buy-in sits as chips and debt, while gold stays 2000.
        var table = Table.Seat(gold: 2000, buyIn: 500);
        Check("the chips are on the table", table.Human.Chips, 500);
        Check("and the same amount is owed", table.Human.Debt, 500);
        Check("the gold has not moved", table.Human.Gold, 2000);

        // Uses the recording Overlays, whose fade-out calls GameReallyOver at once, so settlement
        // can be checked immediately after EndGame returns.
        table.Game.EndGame();
        Check("standing up settles", table.Sink.GameOverIssued, true);
        Check("the loan is repaid", table.Human.Debt, 0);
        Check("the chips are gone", table.Human.Chips, 0);
        // 500 chips pay off the 500 debt, leaving gold at 2000 + 0.
        Check("and the player is exactly where they started", table.Human.Gold, 2000);
    }

    void BankSnapshot()
    {
        GD.Print("\n3. the bank is snapshotted after the buy-in");
        var game = Table.Seat(gold: 2000, buyIn: 500).Game;
        // The bank is built after Run has lent the buy-in, so its starting figures already hold
        // the 500.
        var bank = new Banking(game);
        Check("the starting chips include the buy-in", bank.StartingChips, 500);
        Check("and the starting debt does too", bank.StartingDebt, 500);
        Check("the buy-in reads as borrowed, once", bank.TotalBorrowed(), 500);
        Check("and nothing has been won yet", bank.TotalWinnings(false), 0);

        // 500 lent by the buy-in plus 300 more gives 800 borrowed, with winnings still 0 because
        // chips equal debt.
        bank.Commit(BankOption.GetChips, 300);
        Check("borrowing 300 more takes it to 800", bank.TotalBorrowed(), 800);
        Check("and still nothing won", bank.TotalWinnings(false), 0);
    }

    // --------------------------------------------------------- keystone

    void KeystoneTables(string root)
    {
        GD.Print("\n4. keystone's own tables reach the game");
        Keystone stone;
        Sink sink;
        Overlays overlays;

        stone = Stone(root, "Standard1", out sink, out overlays);
        // Kept aside because stone is reassigned below, and the no-AI check further down concerns
        // Standard1.
        Keystone standard1 = stone;
        // Payout index 0 is OUT3 and index 16 is IN3; the built-in table would give 35 on OUT3.
        Check("Standard1 pays its own 18:1 on OUT3, not the built-in 35", stone.GetPayoutRate(0), 18);
        Check("Standard1 pays 200:1 on IN3", stone.GetPayoutRate(16), 200);
        Check("Standard1 buys in for 100", stone.BuyIn, 100);
        Check("Standard1's minimum bet is 5", stone.MinBet, 5);

        stone = Stone(root, "Standard5", out sink, out overlays);
        Check("Standard5 is a different table entirely", stone.GetPayoutRate(0), 190);
        Check("Standard5 buys in for 2000", stone.BuyIn, 2000);

        stone = Stone(root, "Tutorial", out sink, out overlays);
        Check("Tutorial inherits the file's default table rather than the code's",
            stone.GetPayoutRate(0), 36);
        Check("Tutorial is flagged as one", stone.Tutorial, true);

        // Reads the Standard1 game saved earlier, not the Tutorial game stone now holds.
        Check("a cash table seats no AI", standard1.NumberOfAIPlayers, 0);
        stone = Stone(root, "Tournament1", out sink, out overlays);
        Check("a tournament table seats 17", stone.NumberOfAIPlayers, 17);
    }

    // --------------------------------------------------------- mage dice

    void MageDiceTables(string root)
    {
        GD.Print("\n5. mage dice's own tables reach the game");
        var game = Dice(root, "CowAndCorset1");
        Check("CowAndCorset1 is the first table the guest can name", game.VariantName, "CowAndCorset1");
        Check("it deals three reels", game.TablesA.BoardType, 3);
        Check("it seats no AI", game.NumberOfAIPlayers, 0);
        Check("its buy-in is stated", game.BuyIn > 0, true);
        Check("its reel faces were read", game.TablesA.ReelImages.Count > 0, true);
        Check("and so were its payouts", game.TablesA.Payouts[0].Count > 0, true);

        // Kept so the next table's buy-in can be compared with this one's rather than with a fixed
        // number.
        var first = game;
        game = Dice(root, "TowerOfRiches1");
        Check("TowerOfRiches1 buys in for the same 100", game.BuyIn, first.BuyIn);
        Check("but deals four reels", game.TablesA.BoardType, 4);

        game = Dice(root, "Tutorial");
        Check("Tutorial is flagged as one", game.Tutorial, true);

        game = Dice(root, "Tournament1");
        Check("Tournament1 is flagged as one", game.Tournament, true);
        Check("and it seats opponents", game.NumberOfAIPlayers > 0, true);

        game = Dice(root, "NoSuchTable");
        // Mage dice reports 0 for a table name missing from its file, while wizard's tower below
        // reports 1 for the same case.
        Check("a table the file does not hold has no buy-in to fall back on", game.BuyIn, 0);
    }

    // ------------------------------------------------------ wizard's tower

    void WizardsTowerTables(string root)
    {
        GD.Print("\n6. wizard's tower's own tables reach the game");
        var game = Tower(root, "Ruby1");
        Check("Ruby1 is the first table the guest can name", game.VariantName, "Ruby1");
        Check("its tower has rows", game.NumberOfRows > 0, true);
        Check("its deck has a range", game.RangeOfCards > 0, true);
        Check("and heroes in it", game.NumberOfHeroes > 0, true);

        Check("a cash table seats four", game.NumberOfAIPlayers, 4);
        Check("Ruby1 buys in for 100", game.BuyIn, 100);
        Check("and its deck is 7x10 plus 4 heroes",
            (game.RangeOfCards, game.NumberOfCards, game.NumberOfHeroes), (7, 10, 4));

        game = Tower(root, "Diamond1");
        Check("Diamond1 buys in for 500", game.BuyIn, 500);
        Check("and deals a shorter deck", game.NumberOfCards, 8);

        game = Tower(root, "Tutorial");
        Check("Tutorial is flagged as one", game.Tutorial, true);

        game = Tower(root, "Tournament1");
        Check("Tournament1 is flagged as one", game.Tournament, true);
        Check("and it seats opponents", game.NumberOfAIPlayers > 0, true);

        game = Tower(root, "NoSuchTable");
        Check("a table the file does not hold falls back to the defaults", game.BuyIn, 1);
    }

    void TutorialScript(string root)
    {
        GD.Print("\n7. keystone's tutorial script");
        var stone = Stone(root, "Tutorial", out _, out _);
        // No buy-in here: the tutorial script is stepped directly and never settles.
        Seat(stone, gold: 2000);

        stone.TutorialPreFadeIn();
        Check("starts at block 1 stage 1", (stone.TutorialBlock, stone.TutorialStage), (1, 1));

        // Block 1 has no stage 2, so continuing steps over it.
        stone.TutorialContinue();
        Check("block 1 has no stage 2, so it steps over it",
            (stone.TutorialBlock, stone.TutorialStage), (1, 3));

        int taken = 0;
        // The 200 cap keeps a script that never reaches block 0 from hanging the run; a stall
        // shows up as taken = 200.
        while (stone.TutorialBlock != 0 && taken < 200)
        {
            stone.TutorialContinue();
            taken++;
        }
        Check("it ends rather than running on", (stone.TutorialBlock, stone.TutorialStage), (0, 0));
        // Block 1 stage 1 and stage 3 are visited before this loop, and 31 more steps bring the
        // total to 32 stages.
        Check("after 31 more stages - 32 visited of 36 slots", taken, 31);
    }

    void QuitBeforeBetting(string root)
    {
        GD.Print("\n8. quitting after borrowing but before betting");
        var stone = Stone(root, "Standard1", out var sink, out var overlays);
        var player = Seat(stone, gold: 2000, buyIn: true);
        // Standard1's buy-in is 100, so the extra 500 brings chips and debt to 600 each.
        new Banking(stone).Commit(BankOption.GetChips, 500);
        Check("borrowed 500 chips on top of the 100 buy-in",
            (player.Chips, player.Debt), (600, 600));

        stone.EndGame();
        // The recording Overlays calls GameReallyOver from ActivateFadeOut, which is why GameOver
        // is already issued by the next check.
        Check("nothing was staked, so it settles rather than asking", overlays.Last, "fadeout");
        Check("the game said GameOver", sink.GameOverIssued, true);
        Check("the chips paid the debt off", player.Debt, 0);
        Check("the gold is untouched", player.Gold, 2000);
        Check("the chips are gone", player.Chips, 0);
    }

    void CashOutAhead(string root)
    {
        GD.Print("\n9. cashing out ahead");
        var stone = Stone(root, "Standard1", out var sink, out var overlays);
        var player = Seat(stone, gold: 2000, buyIn: true);
        // No bets are set, so all 900 chips are free; BetsMade marks the session as played, and
        // that is what sends EndGame to the cash-out card.
        player.Chips = 900;                 // nothing staked
        stone.BetsMade = true;
        stone.EndGame();
        Check("played and leaving, so the cash-out card comes up", overlays.Last, "cashout");
        Check("and nothing has settled while it is up", sink.GameOverIssued, false);
        Check("the gold has not moved yet", player.Gold, 2000);

        stone.GameOver();
        // 900 chips pay back the 100 buy-in debt, and the other 800 become gold: 2000 + 900 − 100
        // = 2800.
        Check("the winnings became gold, less the buy-in", player.Gold, 2000 + 900 - 100);
        Check("the game said GameOver", sink.GameOverIssued, true);
    }

    void QuitWithLiveBet(string root)
    {
        GD.Print("\n10. quitting with a live locked-in bet");
        var stone = Stone(root, "Standard1", out var sink, out var overlays);
        var player = Seat(stone, gold: 2000, buyIn: true);

        player.Chips = 100;
        // Space 7 is staked with 20, and ArchPointsLockedIn marks arch bets as locked, so
        // EndGameWarning has a live stake to see.
        player.Bets[7] = 20;
        stone.ArchPointsLockedIn = true;
        Check("the warning sees the staked bet", stone.EndGameWarning(), true);

        stone.EndGame();
        Check("so leaving asks first", overlays.Last, "quit");
        Check("and nothing has settled", sink.GameOverIssued, false);
        Check("the bet is still on the table", player.Bets[7], 20);
    }

    // --------------------------------------------------------- overlays

    /// <summary>
    /// While a dialog is up, nothing that is not the dialog may tick. The
    /// dialog is driven through the loop exactly as a button press would be.
    /// </summary>
    void DialogsFreezeTheGame()
    {
        GD.Print("\n11. dialogs freeze the game behind them");
        // Live gives the game the real Dialogs overlay manager and a callback that counts ticks,
        // and it has already called Run.
        var table = Table.Live(gold: 2000, buyIn: 500);
        // Slot 0 holds the overlay manager, so it is consulted ahead of the counting callback
        // added after Initialize.
        Check("the overlay manager is callback 0", table.CallbackManager.Callbacks[0] is Dialogs, true);

        // Frames holds the given pad value for each frame and steps the loop once per frame.
        table.Frames(1, 0);                 // the loop is running
        Check("the opening fade holds the game", table.Ticks, 0);
        table.Frames(60, 0);
        Check("and lets it go once it has finished", table.Ticks > 0, true);

        // Y opens the bank. From here nothing that is not the dialog may run.
        table.Frames(1, 32768);
        Check("Y opens the bank", table.Dialogs.BankShowing, true);

        // The tick count is taken once the bank is up; any later tick would show the game was
        // still running.
        int frozen = table.Ticks;
        table.Frames(10, 0);
        Check("and the game does not tick while it is up", table.Ticks, frozen);

        // The game's looping sounds have to be told to stop while a dialog is up.
        Check("the guest is told to pause looping sounds",
            table.Sink.Commands.Contains("PauseSound:true"), true);
    }

    /// <summary>Cashing out from the bank has to END the game and settle
    /// the loan.</summary>
    void BankCashOutEndsTheGame()
    {
        GD.Print("\n12. cashing out from the bank");
        var table = Table.Live(gold: 2000, buyIn: 500);
        // Sixty idle frames let the opening fade finish, since the fade holds input as the
        // previous scenario shows.
        table.Frames(60, 0);

        // Y opens the bank, and up from Quick Chips lands on Cash Out.
        table.Press(32768);
        // The waits between presses give the dialog frames to settle between inputs.
        table.Frames(15, 0);
        table.Press(1);
        Check("up from Quick Chips wraps to Cash Out", table.Dialogs.SelectedOption, BankOption.CashOut);

        // A (4096) confirms the selected Cash Out.
        table.Press(4096);
        // Give the frames generous slack so a slower player does not fake a failure.
        table.Frames(60, 0);
        Check("Cash Out ends the game", table.Sink.GameOverIssued, true);

        // And it SETTLED: the chips paid off the loan, the gold is back,
        // nothing is owed.
        Check("and settles the loan",
            (table.Human.Chips, table.Human.Debt, table.Human.Gold), (0, 0, 2000));
    }

    /// <summary>B cancelling keeps the game running and tells it the bank
    /// was dispelled.</summary>
    void BankCancelIsDispelled()
    {
        GD.Print("\n13. closing the bank tells the game");
        var table = Table.Live(gold: 2000, buyIn: 500);
        table.Frames(60, 0);

        table.Press(32768);
        table.Frames(15, 0);
        // B (8192) cancels the open bank without committing anything.
        table.Press(8192);
        table.Frames(15, 0);
        Check("B closes the bank", table.Dialogs.BankShowing, false);
        Check("and BankingMenuDispelled runs once", table.Dispelled, 1);

        // A commit is dispelled too, however it left.
        table.Press(32768);
        table.Frames(15, 0);
        table.Press(4096);        // Quick Chips is the default choice
        table.Frames(15, 0);
        // Chips and debt both go from 500 to 1000, which is a second 500 buy-in.
        Check("Quick Chips lends the buy-in again",
            (table.Human.Chips, table.Human.Debt), (1000, 1000));
        Check("and is dispelled too", table.Dispelled, 2);
    }

    /// <summary>The pause menu, its Controls page, and its Exit ending the
    /// game.</summary>
    void PauseMenuExit()
    {
        GD.Print("\n14. the pause menu");
        var table = Table.Live(gold: 2000, buyIn: 500);
        table.Frames(60, 0);

        // The pause menu is opened by call rather than by a pad press.
        table.ActivateShimPause();
        table.Frames(1, 0);
        Check("Start opens the pause menu", table.Dialogs.ShimPauseShowing, true);
        Check("with the pause sound", table.Sink.Commands.Contains("PlaySound:G_pauseUnpause"), true);

        // Down twice lands on Controls.
        table.Frames(15, 0);
        // Each down press is followed by frames so it registers separately; the last down is
        // followed straight by A.
        table.Press(2);
        table.Frames(10, 0);
        table.Press(2);
        table.Press(4096);
        table.Frames(30, 0);
        Check("Controls opens from it", table.Dialogs.ShimControlsShowing, true);
        table.Press(8192);
        table.Frames(30, 0);
        Check("and B returns to the pause menu", table.Dialogs.ShimPauseShowing, true);

        // Up three times, then A, is Exit.
        table.Press(1);
        table.Frames(10, 0);
        table.Press(1);
        table.Frames(10, 0);
        table.Press(1);
        table.Press(4096);
        table.Frames(60, 0);
        Check("Exit ends the game", table.Sink.GameOverIssued, true);
    }

    /// <summary>A forced quick-tips card holds the game until it is
    /// dismissed.</summary>
    void ForcedQuickTips()
    {
        GD.Print("\n15. forced quick tips");
        var table = Table.Live(gold: 2000, buyIn: 500);
        // Forced before any frame runs, so the card is up from the first tick and the count stays
        // at 0.
        table.Dialogs.ForceQuickTips(5000);
        table.Frames(60, 0);
        Check("the forced card is up", table.Dialogs.QuickTipsShowing, true);
        Check("and holds the game", table.Ticks, 0);

        // A dismisses it and the game runs again.
        table.Press(4096);
        table.Frames(20, 0);
        Check("A dismisses it", table.Dialogs.QuickTipsShowing, false);
        Check("and the game runs again", table.Ticks > 0, true);
    }

    // ------------------------------------------------------------ a round

    /// <summary>
    /// A real round: <c>Run</c>, arch betting, inside betting, a roll, and
    /// the next roll.
    /// </summary>
    void KeystoneRound(string root)
    {
        GD.Print("\n16. keystone plays its own lifecycle");
        // LiveStone runs the real keystone loop, so pump functions, not direct calls, move the
        // round along.
        Keystone stone = LiveStone(root, "Standard1", out Sink sink);
        var player = (KeystonePlayer)stone.PlayerInfo.GetPlayer(0);

        // Eighty-four players: the one human seeded by PubGameSeed and the 83 added by Run.
        Check("Run added the 83 NPCs", stone.PlayerInfo.NumPlayers, 84);
        Check("Run lent the buy-in", (player.Chips, player.Debt), (100, 100));
        Check("Run told the guest the holdings",
            sink.Commands.Exists(c => c.StartsWith("UpdatePlayerHoldings")), true);
        Check("Run allowed points", stone.AllowPoints, true);
        Check("Run said Running", sink.Commands.Contains("Running"), true);

        Check("the human sits at seat 0", stone.BoardInfos[0].GetPlayer(0), player);

        Check("the reveal reaches arch betting", RunUntil(stone, "BetOnStones"), true);

        // Stake calls ChangeBet, the same entry point a player's bet would use, so bet limits and
        // chip movement apply.
        Stake(stone, player, space: 5, amount: 10);          // OUT10
        PressX(stone);
        Check("X with an arch bet reaches inside betting", RunUntil(stone, "BetOnInside"), true);

        Stake(stone, player, space: 21, amount: 5);          // IN2
        stone.AllowScriptedRolls = true;
        // The scripted roll 3, 3, 4 totals 10, so the roll is known rather than drawn from
        // PubRandom.
        stone.PushScriptedRoll(3, 3, 4);
        // Computed before the roll from the table's own rates, so the expected points follow the
        // settings file and not a fixed number.
        int expected = Points(stone, 5, 10) + Points(stone, 21, 5);
        PressX(stone);
        Check("X rolls and the payout waits for A", RunUntil(stone, "WaitForContinue"), true);
        Check("the points reached the guest",
            sink.Commands.Contains($"PointsEarned:points:{expected}"), true);
        Check("and the hero's total", player.Points, expected);
        Check("the ten took the OUT10 stone", stone.ArchStonesIntact[7], true);

        // A is held for one frame and then released without a further step; the release is seen by
        // the first frame of RunUntil.
        stone.SetPadValue(0, 0, 0, 0, 0, 0, 0, 4096);
        stone.OnEnterFrame(20);
        stone.SetPadValue(0, 0, 0, 0, 0, 0, 0, 0);
        Check("the next roll is bet INSIDE, not on the arch", RunUntil(stone, "BetOnInside"), true);
        Check("the OUT10 stone fell", stone.ArchStonesIntact[7], false);
        Check("it is roll 2 of game 1", (stone.CurrentRoll, stone.CurrentGame), (2, 1));
        Check("the arch bet is still riding", player.Bets[5], 10);
        // 100 buy-in chips less the 10 on the arch and the 5 on the inside bet leaves 85; the
        // points went to player.Points, not to the chips.
        Check("the lost inside bet is gone", (player.Bets[21], player.Chips), (0, 85));
    }

    /// <summary>
    /// The arch's collapse: its trigger on its own, and the path by which it
    /// ends the game.
    /// </summary>
    void KeystoneGameOver(string root)
    {
        GD.Print("\n17. keystone's arch collapses on 3, 18 and both keystones");

        // -- the trigger, straight off ----------------------------------
        var stone = Stone(root, "Standard1", out _, out _);
        Seat(stone, gold: 2000);
        // Starts with a whole arch; stones removed by one FallAfter stay removed until the next
        // reset.
        stone.ResetArchStones();

        Check("one keystone out is not the end", FallAfter(stone, (3, 3, 4)), false);
        // No reset between these two, so this roll falls on the arch the previous roll already
        // broke, and the two checks must stay in this order.
        Check("both keystones out is", FallAfter(stone, (3, 4, 4)), true);

        stone.ResetArchStones();
        // A reset first, so the 1, 1, 1 total of 3 alone brings the arch down; 6, 6, 6 makes 18.
        Check("a 3 collapses it", FallAfter(stone, (1, 1, 1)), true);
        stone.ResetArchStones();
        Check("an 18 collapses it", FallAfter(stone, (6, 6, 6)), true);

        // -- and the path it was supposed to trigger --------------------
        stone = LiveStone(root, "Standard1", out _);
        var player = (KeystonePlayer)stone.PlayerInfo.GetPlayer(0);
        // This repeats KeystoneRound's first roll so the game is at roll 2 with the OUT10 bet
        // riding when the 3 is rolled.
        RunUntil(stone, "BetOnStones");
        Stake(stone, player, space: 5, amount: 10);          // OUT10
        PressX(stone);
        RunUntil(stone, "BetOnInside");
        stone.AllowScriptedRolls = true;
        stone.PushScriptedRoll(3, 3, 4);
        PressX(stone);
        RunUntil(stone, "WaitForContinue");
        PressA(stone);
        RunUntil(stone, "BetOnInside");

        stone.PushScriptedRoll(1, 1, 1);
        PressX(stone);
        Check("a 3 on roll 2 is no jackpot but still ends the game",
            RunUntil(stone, "WaitForContinue"), true);
        PressA(stone);
        Check("the next game opens at arch betting", RunUntil(stone, "BetOnStones"), true);
        Check("game 2, roll 1", (stone.CurrentGame, stone.CurrentRoll), (2, 1));
        Check("the collapse took the riding arch bet", player.Bets[5], 0);
        // After the new game starts, IsGameOver reports false, which means the arch stones were
        // reset.
        Check("the arch is whole again", stone.IsGameOver(), false);
    }

    /// <summary>
    /// Keystone's chips in play, its early-exit payment, and the money side
    /// of leaving.
    /// </summary>
    void KeystoneExitMoney(string root)
    {
        GD.Print("\n18. keystone's exit money");
        var stone = Stone(root, "Standard1", out var sink, out var _);
        var player = Seat(stone, gold: 2000, buyIn: true);

        // A 5-chip stake on IN2, moved out of chips by hand: 95 chips plus 5 staked.
        player.Bets[21] = 5;                             // IN2, unlocked
        player.Chips -= 5;
        stone.ArchPointsLockedIn = true;

        var manager = new KeystoneOverlayManager(stone, new BareClip());
        // Chips in play count free chips and stakes together: 95 + 5 = 100.
        Check("chips in play count the stake", manager.GetChipsInPlay(), 100);
        Check("an unlocked stake can still be taken back", manager.GetChipsInPlayButNotLockedIn(), 5);

        stone.GameOver();
        // The 5 unlocked chips come back, and 100 chips then pay off the 100 debt, so gold stays
        // 2000 and nothing is owed.
        Check("leaving hands the unlocked stake back", (player.Gold, player.Debt), (2000, 0));
        Check("and settles", sink.GameOverIssued, true);

        var bloodstone = Stone(root, "KSBloodstone1", out var sink2, out _);
        var hero = Seat(bloodstone, gold: 2000, buyIn: true);
        // Each arch bet is set to its space's payout bet without taking chips, so hero.Chips still
        // equals the buy-in.
        hero.Bets[5] = bloodstone.GetPayoutBet(5);
        hero.Bets[6] = bloodstone.GetPayoutBet(6);
        // The expected early-exit payment is the sum of the two spaces' payout rates, read from
        // the Bloodstone table itself.
        int select = bloodstone.GetPayoutRate(5) + bloodstone.GetPayoutRate(6);
        var bloodstoneManager = new KeystoneOverlayManager(bloodstone, new BareClip());
        Check("Bloodstone owes each live arch bet's rate", bloodstone.GetEarlyExitPayment(), select);

        Check("and its chips in play ignore the lammers", bloodstoneManager.GetChipsInPlay(), hero.Chips);
        Check("the cash-out counts the debt", bloodstoneManager.GetChipsInPlayButNotLockedIn(), -select);

        bloodstone.GameOver();
        // The remaining debt equals the early-exit payment, and gold is left at 2000.
        Check("leaving early pays it out of the stack, so it stays owed",
            (hero.Gold, hero.Debt), (2000, select));
    }

    /// <summary>
    /// Builds a keystone the full way: configure, attach Overlays, Initialize, seed the human, then
    /// Run, in that order, so that Run finds the settings and the human in place.
    /// </summary>
    static Keystone LiveStone(string root, string variation, out Sink sink)
    {
        sink = new Sink();
        Keystone keystone = new Keystone(sink, new PubManualTimer(), new PubRandom(1))
        {
            VariantName = variation,
            Root = new BareClip("player0chips0", "player0chips1", "player0chips2"),
        };
        Configure(root, "keystone", keystone);
        keystone.OverlayManager = new Overlays(keystone);
        keystone.Initialize();

        // The human's gold is 2000, and ApplyAfterSettings runs after Configure so the seed is
        // applied on top of the file's values.
        var seed = PubGameSeed.Default(2000);
        seed.CreateHuman(keystone);
        seed.ApplyAfterSettings(keystone);
        keystone.Run();
        return keystone;
    }

    /// <summary>
    /// Steps the loop until the named pump is current, or gives up after
    /// 2000 frames.
    /// </summary>
    static bool RunUntil(Keystone game, string pump)
    {
        // The current pump is checked before each step, so a game already in the named pump
        // returns true without advancing a frame.
        for (int frame = 0; frame < 2000; frame++)
        {
            if (game.PumpFunction?.Method.Name == pump)
                return true;
            // The pad is released every frame, so nothing is pressed while waiting.
            game.SetPadValue(0, 0, 0, 0, 0, 0, 0, 0);
            game.OnEnterFrame(20);
        }
        return false;
    }

    static void PressX(Keystone game) => Press(game, 16384);
    static void PressA(Keystone game) => Press(game, 4096);

    /// <summary>
    /// One frame with the button held, then one frame released, so the game sees a single press
    /// followed by a release.
    /// </summary>
    static void Press(Keystone game, int button)
    {
        game.SetPadValue(0, 0, 0, 0, 0, 0, 0, button);
        game.OnEnterFrame(20);
        game.SetPadValue(0, 0, 0, 0, 0, 0, 0, 0);
        game.OnEnterFrame(20);
    }

    static void Stake(Keystone game, KeystonePlayer human, int space, int amount)
    {
        game.ChangeBet(amount, human, space, false, null);
    }

    /// <summary>
    /// Mirrors the payout: the bet is split into payBet units and each unit earns at most payBet;
    /// for example a bet of 10 with payBet 5 and rate 18 gives 10 / 5 × min(5, 18) = 10, rounded
    /// down.
    /// </summary>
    static int Points(Keystone game, int space, int bet)
    {
        int payBet = game.GetPayoutBet(space);
        return (int)Math.Floor((double)bet / payBet * Math.Min(payBet, game.GetPayoutRate(space)));
    }

    /// <summary>
    /// Rolls, finds the winning spaces, removes the arch stones and reports
    /// whether the arch fell.
    /// </summary>
    static bool FallAfter(Keystone game, (int low, int mid, int high) roll)
    {
        // Sets the roll directly and calls the three steps the loop would run, without any pump or
        // timer.
        game.SetRoll(roll.low, roll.mid, roll.high);
        game.FindWinningSpaces(true);
        game.RemoveArchStone();
        return game.IsGameOver();
    }

    // ----------------------------------------------------------- harness

    Keystone Stone(string root, string variation, out Sink sink, out Overlays overlays)
    {
        sink = new Sink();
        var game = new Keystone(sink, new PubManualTimer(), new PubRandom(1)) { VariantName = variation };
        Configure(root, "keystone", game);
        game.InitBetLimits();
        game.InitBoardInfos();          // the loop pushes into BoardInfos[0]
        overlays = new Overlays(game);
        game.OverlayManager = overlays;
        return game;
    }

    static MageDice Dice(string root, string variation)
    {
        var game = new MageDice(new Sink(), new PubManualTimer(), new PubRandom(1), new BareClip())
        { VariantName = variation };
        Configure(root, "magedice", game);
        return game;
    }

    static WizardsTower Tower(string root, string variation)
    {
        var game = new WizardsTower(new Sink(), new PubManualTimer(), new PubRandom(1), new BareClip())
        { VariantName = variation };
        Configure(root, "wizardstower", game);
        return game;
    }

    /// <summary>
    /// Loads the shared common settings and the game's own folder settings, then applies both
    /// through the config class that matches the game's runtime type, falling back to the generic
    /// PubGame config.
    /// </summary>
    static void Configure(string root, string folder, PubGame game)
    {
        var common = Settings(Path.Combine(root, "common", "settings.xml"));
        var variant = Settings(Path.Combine(root, folder, "settings.xml"));
        switch (game)
        {
            case Keystone stone: KeystoneConfig.Apply(stone, common, variant); break;
            case MageDice dice: MageDiceConfig.Apply(dice, common, variant); break;
            case WizardsTower tower: WizardsTowerConfig.Apply(tower, common, variant); break;
            default: PubGameConfig.Apply(game, common, variant, new List<string>()); break;
        }
    }

    /// <summary>
    /// A missing file yields null rather than an exception, and the second output of ParseSettings
    /// is discarded.
    /// </summary>
    static PubGameSettings? Settings(string path)
        => File.Exists(path) ? PubGamesText.ParseSettings(File.ReadAllBytes(path), out _) : null;

    /// <summary>
    /// Registers a KeystonePlayer at seat 0 in both PlayerInfo and BoardInfos[0], so InitBoardInfos
    /// must already have run; with buyIn set, chips and debt both start at the table's BuyIn.
    /// </summary>
    static KeystonePlayer Seat(Keystone game, int gold, bool buyIn = false)
    {
        var player = new KeystonePlayer(0, false, "Hero", gold, 0, 1, 0, 0);
        if (buyIn)
        {
            player.Chips = game.BuyIn;
            player.Debt = game.BuyIn;
        }
        game.PlayerInfo.AddPlayer(0, player);
        game.BoardInfos[0].SetPlayer(0, player);
        return player;
    }

    static string ResolveRoot()
    {
        // Any candidate that PubGamesCatalog resolves to a non-empty path is accepted, and the
        // match is resolved once more to give the root folder.
        string? located = Engine_GameData.ResolveWhere(candidate => PubGamesCatalog.ResolveRoot(candidate).Length != 0);
        return located is { Length: > 0 } found ? PubGamesCatalog.ResolveRoot(found) : string.Empty;
    }

    void Check<T>(string what, T actual, T expected)
    {
        _checks++;
        // The default comparer makes tuples compare element by element and strings by value.
        bool ok = EqualityComparer<T>.Default.Equals(actual, expected);
        GD.Print($"  [{(ok ? "ok  " : "FAIL")}] {what}: {actual}" + (ok ? "" : $" (expected {expected})"));
        if (!ok) _failures++;
    }

    void Finish()
    {
        GD.Print(_failures == 0
            ? $"\n[settle] PUB GAME SETTLEMENT OK — {_checks} check(s)"
            : $"\n[settle] PUB GAME SETTLEMENT FAILED — {_failures} of {_checks} check(s)");
        Quit(_failures == 0 ? 0 : 1);
    }

    /// <summary>The real game, with quitting the loop recorded rather than taken.</summary>
    sealed class Table : PubGame
    {
        /// <summary>
        /// Private: Live and Seat are the only ways to build a table, and each seats the human
        /// before calling Initialize.
        /// </summary>
        Table(Sink sink) : base(sink, new PubManualTimer(), new PubRandom(1)) { Sink = sink; }

        public Sink Sink { get; }
        /// <summary>
        /// The human is always at seat 0, which is where Live and Seat add it.
        /// </summary>
        public Player Human => PlayerInfo.GetPlayer(0);
        public PubGame Game => this;

        public static Table Live(int gold, int buyIn)
        {
            // RetailGame is set and the real Dialogs manager is attached before Initialize, so the
            // dialogs run as they would in play.
            var table = new Table(new Sink()) { BuyIn = buyIn, RetailGame = true };
            table.PlayerInfo.AddPlayer(0, new Player(0, false, "Hero", gold, 0, 1, 0, 0));
            table.OverlayManager = new Dialogs(table);
            table.Initialize();

            // A real callback that COUNTS its calls — the only way for a
            // test to prove the game really stopped, rather than that it
            // was never called.
            table.CallbackManager.AddCallbackFunction((_, _, _) =>
            {
                table.Ticks++;
                return false;
            }, null, null, null, null);

            table.Run();
            return table;
        }

        /// <summary>
        /// Counts only calls to the callback registered in Live, so it stays 0 for a table built by
        /// Seat.
        /// </summary>
        public int Ticks { get; private set; }
        public int Dispelled { get; private set; }
        public Dialogs Dialogs => (Dialogs)OverlayManager!;

        /// <summary>
        /// Counts each call in place of the base behaviour, so the bank scenario can check how many
        /// times it ran.
        /// </summary>
        public override void BankingMenuDispelled() => Dispelled++;

        /// <summary>Holds the buttons down for the given number of frames.</summary>
        public void Frames(int count, int buttons)
        {
            for (int i = 0; i < count; i++)
            {
                SetPadValue(0, 0, 0, 0, 0, 0, 0, buttons);
                OnEnterFrame(20);
            }
        }

        public void Press(int button)
        {
            Frames(1, button);
            Frames(1, 0);
        }

        public static Table Seat(int gold, int buyIn)
        {
            // OverlayManager is cleared first and then replaced by the recording Overlays once the
            // player is seated, so Run uses the recording manager.
            var table = new Table(new Sink()) { BuyIn = buyIn, OverlayManager = null };
            table.PlayerInfo.AddPlayer(0, new Player(0, false, "Hero", gold, 0, 1, 0, 0));
            table.OverlayManager = new Overlays(table);
            table.Initialize();
            table.Run();
            return table;
        }
    }

    /// <summary>Builds no clips, so the overlay manager's own scripts never run.</summary>
    sealed class BareClip : IPubClip
    {
        /// <summary>
        /// Names that GetChild will answer; every other name gets null.
        /// </summary>
        readonly HashSet<string> _children;
        public string Text { get; set; } = string.Empty;
        public BareClip(params string[] children) => _children = new(children);

        public float X { get; set; } public float Y { get; set; } public float Alpha { get; set; }
        public float XScale { get; set; } public float YScale { get; set; } public float Rotation { get; set; }
        public bool Visible { get; set; }
        /// <summary>
        /// Every clip reports a single frame, so frame-based scripts have nowhere to advance.
        /// </summary>
        public int CurrentFrame => 1;
        public int TotalFrames => 1;
        public float Height => 0;
        public float TextHeight => 0;
        public string Name => "bare";
        public void GotoAndStop(int frame) { }
        public void GotoAndStop(string label) { }
        public void GotoAndPlay(int frame) { }
        public void Play() { }
        public void Stop() { }
        /// <summary>
        /// Each child found is a fresh BareClip with no children of its own.
        /// </summary>
        public IPubClip? GetChild(string name) => _children.Contains(name) ? new BareClip() : null;
        public IPubClip? AttachMovie(string exportName, string instanceName, int depth) => null;
        public IPubClip CreateEmptyMovieClip(string name, int depth) => new BareClip();
        public int GetDepth() => 0;
        public void RemoveMovieClip() { }
        public void SwapDepths(int depth) { }
        public int GetNextHighestDepth() => 1;
    }

    /// <summary>
    /// The shared base overlay manager, over a bare clip.
    /// </summary>
    sealed class Dialogs : OverlayManager
    {
        public Dialogs(PubGame game) : base(game, new BareClip()) { }
    }

    sealed class Sink : IPubGameHost
    {
        public List<string> Commands { get; } = new();
        public bool GameOverIssued { get; private set; }
        /// <summary>
        /// An argument is appended after a colon, which is the form the scenarios search for, as in
        /// "PauseSound:true".
        /// </summary>
        public void Command(string command, string? argument)
        {
            Commands.Add(argument == null ? command : $"{command}:{argument}");
            // Set once and never cleared, so it shows whether GameOver was ever sent, not how many
            // times.
            if (command == "GameOver") GameOverIssued = true;
        }
    }

    sealed class Overlays : IPubOverlayManager
    {
        readonly PubGame _game;
        /// <summary>
        /// Holds the name of the last dialog asked for; earlier requests are overwritten.
        /// </summary>
        public string Last { get; private set; } = string.Empty;
        public Overlays(PubGame game) => _game = game;
        public void Init() => Last = "init";
        public void ActivateNeedChipsAlert() => Last = "needchips";
        public void ActivateStarRatingDialog(bool table = false, bool concept = false, string? gameName = null, int min = 0, int max = 0) => Last = "star";
        public void ActivateFade() => Last = "fade";
        /// <summary>
        /// Calls GameReallyOver right away instead of after a fade, so whatever GameReallyOver does
        /// is already done when the call that asked for the fade returns.
        /// </summary>
        public void ActivateFadeOut() { Last = "fadeout"; _game.GameReallyOver(); }
        public void ActivateQuitConfirmation() => Last = "quit";
        public void ActivateCashOut() => Last = "cashout";
        public void ActivateGameHelp() => Last = "help";
        public void ActivateShimPauseMenu() => Last = "pause";
        public void ShowSaveIcon(bool show) { }
        public void CleanUp() { }
    }
}
