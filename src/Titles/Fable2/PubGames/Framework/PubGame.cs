/*
 * Drives a pub game's lifecycle over services built in the constructor. Initialize clears
 * callbacks, registers the overlay manager and calls the PreInitialize hook. Run seats AI players,
 * hands out chips and buy-in debt, calls PostInitialize and starts the timer, and OnEnterFrame
 * then pumps input and callbacks each frame. Quitting runs EndGame, then GameOver (settle chips
 * against debt and gold), then GameReallyOver, which tears everything down and tells the host.
 * Player 0 is treated as the human throughout, and each outward notification is a named
 * Host.Command with a semicolon-separated argument string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// The engine every pub game variant builds on.
/// </summary>
public abstract class PubGame
{
    /// <summary>
    /// Set once <see cref="CleanUp"/> has run, so a host that keeps on
    /// calling the frame pump after the game is gone cannot drive the
    /// input and callback machinery again.
    /// </summary>
    private Boolean _cleanedUp;

    /// <summary>
    /// Starts every variant from neutral defaults that PubGameConfig.Apply later overwrites; all
    /// lists except MergableCharacters expose no setter, so configuration refills them in place.
    /// </summary>
    protected PubGame(IPubGameHost host, IPubTimer timer, IPubRandom random)
    {
        Host = host;
        Timer = timer;
        Random = random;
        Input = new Input();
        Audio = new Audio(host);
        PlayerInfo = new PlayerInfo();
        Localizer = new Localizer();
        CallbackManager = new CallbackManager(timer);
        Pad = null;
        VariantName = String.Empty;
        GameIndex = 0;
        StarPoints = new List<Int32>();
        ConceptArtPoints = new List<Int32>();
        GameUnlockPoints = new List<Int32>();
        GameUnlockName = new List<String>();
        GameUnlockMin = new List<Int32>();
        GameUnlockMax = new List<Int32>();
        StarCredit = new List<Int32>();
        AIPlayerNames = new List<String>();
        WideScreen = false;
        SkinIndex = 0;
        Tournament = false;
        Tutorial = false;
        TournamentRounds = 1;
        TournamentPayouts = new List<Int32>();
        // Tournament stack used when no setting overrides it; Run copies it onto every stored
        // player when Tournament is set.
        TournamentStartingChips = 1500;
        TournamentItemAlreadyWon = false;
        // TournamentItemWon marks the item won only when the id passed equals this, so -1 matches
        // no non-negative item id.
        UnlockedItemIndex = -1;
        TournamentShootout = false;
        TournamentFinalTable = false;
        MinRank = 0;
        MinGamePoints = 0;
        MinBet = 0;
        MaxBet = 0;
        BuyIn = 0;
        NumberOfAIPlayers = 0;
        TournamentResultReported = false;
        // Stays -1 until TournamentCompleted stores the human's place; GetTournamentPayout(-1)
        // yields 0.
        TournamentPlace = -1;
        AllowPoints = false;
        BetsMade = false;
        PlayerStandings = new List<Player>();
        MergableCharacters = new List<Player>();
        MergeSuccess = false;
        RetailGame = false;
        TrialVersion = false;
        TestingMode = false;
        SoundVolume = 5.0;
        MusicVolume = 5.0;
        AutoPlay = false;
    }

    protected IPubGameHost Host { get; }

    protected IPubTimer Timer { get; }

    public IPubRandom Random { get; }

    public Input Input { get; }

    public Audio Audio { get; }

    public PlayerInfo PlayerInfo { get; }

    public Localizer Localizer { get; }

    public CallbackManager CallbackManager { get; }

    public IPubOverlayManager? OverlayManager { get; set; }

    public GamePad? Pad { get; protected set; }

    public String VariantName { get; set; }

    public Int32 GameIndex { get; set; }

    public List<Int32> StarPoints { get; }

    public List<Int32> ConceptArtPoints { get; }

    public List<Int32> GameUnlockPoints { get; }

    public List<String> GameUnlockName { get; }

    public List<Int32> GameUnlockMin { get; }

    public List<Int32> GameUnlockMax { get; }

    public List<Int32> StarCredit { get; }

    public List<String> AIPlayerNames { get; }

    public Boolean WideScreen { get; set; }

    public Int32 SkinIndex { get; set; }

    public Boolean Tournament { get; set; }

    public Boolean Tutorial { get; set; }

    public Int32 TournamentRounds { get; set; }

    public List<Int32> TournamentPayouts { get; }

    public Int32 TournamentStartingChips { get; set; }

    public Boolean TournamentItemAlreadyWon { get; set; }

    public Int32 UnlockedItemIndex { get; set; }

    public Boolean TournamentShootout { get; set; }

    public Boolean TournamentFinalTable { get; set; }

    public Int32 MinRank { get; set; }

    public Int32 MinGamePoints { get; set; }

    public Int32 MinBet { get; set; }

    public Int32 MaxBet { get; set; }

    public Int32 BuyIn { get; set; }

    public Int32 NumberOfAIPlayers { get; set; }

    public Boolean TournamentResultReported { get; protected set; }

    public Int32 TournamentPlace { get; protected set; }

    public Boolean AllowPoints { get; set; }

    public Boolean BetsMade { get; set; }

    public List<Player> PlayerStandings { get; }

    public List<Player> MergableCharacters { get; set; }

    public Boolean MergeSuccess { get; set; }

    public Boolean RetailGame { get; set; }

    public Boolean TrialVersion { get; set; }

    public Boolean TestingMode { get; set; }

    public Double SoundVolume { get; set; }

    public Double MusicVolume { get; set; }

    public Boolean AutoPlay { get; set; }

    /// <summary>
    /// Set by GameOver; EndSave reads it to start the fade-out that GameOver skipped while a save
    /// was running.
    /// </summary>
    public Boolean GameIsExiting { get; private set; }

    public Boolean Saving { get; private set; }

    protected virtual void PreInitialize()
    {
    }

    protected virtual void PostInitialize()
    {
    }

    protected virtual void GameExiting()
    {
    }

    protected virtual void CleanUp()
    {
    }

    /// <summary>
    /// Hook for variants that model players with their own state. The
    /// base engine only stores plain <see cref="Player"/> objects.
    /// </summary>
    public virtual Player CreatePlayerObject(Int32 id, Boolean isAI, String name, Int32 gold, Int32 debt, Int32 starRating, Int32 points, Int32 gamePoints)
    {
        // AddHumanPlayer, AddAIPlayer and AddMergableCharacter all create their players through
        // this method, so an override changes all three.
        return new Player(id, isAI, name, gold, debt, starRating, points, gamePoints);
    }

    public virtual Boolean EndGameWarning()
    {
        return false;
    }

    public virtual void BankingMenuDispelled()
    {
    }

    public virtual void GameHelpDispelled()
    {
    }

    public virtual void Initialize()
    {
        // Clear every callback before the game starts.
        CallbackManager.RemoveAllCallbacks(null);
        // The overlay manager is added after the clear so the clear cannot remove it, and before
        // PreInitialize so it is in place before any callbacks a variant adds there.
        RegisterOverlayManager();
        PreInitialize();
    }

    /// <summary>
    /// Registers the overlay manager first in the callback order when it
    /// is also a callback.
    /// </summary>
    public void RegisterOverlayManager()
    {
        // Only an overlay manager that is also a Callback is registered; a null or non-Callback
        // manager is skipped.
        if (OverlayManager is Callback overlayCallback)
        {
            CallbackManager.AddCallbackObjectFirst(overlayCallback);
        }
    }

    public virtual void Run()
    {
        // Adds 83 AI players with ids 1 to 83, named by the localized strings txtNPCName0 to
        // txtNPCName82; id 0 is left for the human added through AddHumanPlayer.
        for (Int32 index = 0; index <= 82; index++)
        {
            AddAIPlayer(index + 1, Localizer.LocalizeString($"txtNPCName{index}", null));
        }

        // In a tournament every stored player, human included, starts with the same stack; outside
        // tournaments and tutorials only the human gets the buy-in as chips.
        if (Tournament)
        {
            for (Int32 index = 0; index < PlayerInfo.NumPlayers; index++)
            {
                Player? tournamentPlayer = PlayerInfo.GetPlayer(index);

                if (tournamentPlayer != null)
                {
                    tournamentPlayer.Chips = TournamentStartingChips;
                }
            }
        }
        else if (!Tutorial)
        {
            Player? humanPlayer = PlayerInfo.GetPlayer(0);

            if (humanPlayer != null)
            {
                humanPlayer.Chips += BuyIn;
            }
        }

        // The buy-in becomes debt in tournaments too, so GameOver later nets it against the chips
        // or payout: BuyIn 100 with a payout of 250 leaves Debt 0 and adds 150 gold, while no
        // payout leaves Debt 100.
        if (BuyIn > 0)
        {
            Player? humanPlayer = PlayerInfo.GetPlayer(0);

            if (humanPlayer != null)
            {
                humanPlayer.Debt += BuyIn;
            }

            UpdatePlayerHoldings();
        }

        PostInitialize();

        // Standings are built after PostInitialize, so they hold only the players seated by then.
        if (Tournament)
        {
            for (Int32 index = 0; index < PlayerInfo.NumPlayers; index++)
            {
                Player? player = PlayerInfo.GetPlayer(index);

                if (player != null && player.IsSeated)
                {
                    PlayerStandings.Add(player);
                }
            }

            // AllowPoints is switched on just for this call so the buy-in is credited as points;
            // the assignment below turns it off again for the rest of the tournament.
            if (!TrialVersion && BuyIn > 0)
            {
                AllowPoints = true;
                PointsEarned(BuyIn);
            }

            Host.Command("TournamentBuyIn", BuyIn.ToString(CultureInfo.InvariantCulture));
        }

        // From here on, points count only in ordinary play; tournaments, tutorials and trial
        // builds earn none.
        AllowPoints = !Tournament && !Tutorial && !TrialVersion;

        OverlayManager?.Init();
        CallbackManager.ResetTimer();
        Host.Command("Running", null);
    }

    public void OnEnterFrame(Double? ticks = null)
    {
        // A clip that outlives its host view keeps dispatching frames; drop
        // them rather than driving callbacks nobody owns any more.
        if (_cleanedUp)
        {
            return;
        }

        Input.Update();
        // Pad 0 is used when it reports a state; otherwise the keyboard-mapped state stands in.
        Pad = Input.GetPadState(0) ?? Input.GetKeyboardPadState();
        CallbackManager.DoCallbacks(ticks);
    }

    public void UpdatePadAfterPause()
    {
        Input.Update();
    }

    public void ActivateShimPause()
    {
        OverlayManager?.ActivateShimPauseMenu();
    }

    public void ActivatedGameHelp()
    {
        OverlayManager?.ActivateGameHelp();
    }

    public virtual void EndGame()
    {
        Boolean retailUncleared = !Tournament && !Tutorial;

        // && binds tighter than ||, so this reads as two cases. One is a tournament with a buy-in
        // whose result is not yet reported. The other is ordinary play where the variant's
        // EndGameWarning returns true. Either case asks for confirmation instead of quitting.
        if (Tournament && BuyIn > 0 && !TournamentResultReported || retailUncleared && EndGameWarning())
        {
            BetsMade = true;
            OverlayManager?.ActivateQuitConfirmation();
            return;
        }

        // Ordinary play with registered bets goes through cash-out instead of straight to
        // GameOver; BetsMade is set by PointsEarned for positive amounts and by the branch above.
        if (retailUncleared && BetsMade)
        {
            OverlayManager?.ActivateCashOut();
            return;
        }

        GameOver();
    }

    public virtual void GameOver()
    {
        Audio.PlaySound("G_quit");
        GameIsExiting = true;
        GameExiting();
        Player? humanPlayer = PlayerInfo.GetPlayer(0);

        if (humanPlayer == null)
        {
            return;
        }

        // Tournament and tutorial chips are discarded; a reported tournament replaces them with
        // the payout for TournamentPlace.
        if (Tournament || Tutorial)
        {
            humanPlayer.Chips = 0;

            if (Tournament && TournamentResultReported)
            {
                humanPlayer.Chips = GetTournamentPayout(TournamentPlace);
            }
        }

        // Chips pay off debt first, and any surplus goes to gold. Debt 100 with Chips 250 gives a
        // net of -150, so Gold rises by 150 and Debt becomes 0. With Chips 40, Debt becomes 60.
        Int32 net = humanPlayer.Debt - humanPlayer.Chips;

        if (net < 0)
        {
            humanPlayer.Gold -= net;
            net = 0;
        }

        humanPlayer.Chips = 0;
        humanPlayer.Debt = net;
        UpdatePlayerHoldings();

        // While a save is running the fade-out waits; EndSave starts it once Saving is cleared.
        if (!Saving)
        {
            OverlayManager?.ActivateFadeOut();
        }
    }

    public void GameReallyOver()
    {
        // Cleanup runs before the host is told, so callbacks are already removed when the host
        // reacts; a retail tutorial asks for settings to be reloaded instead of reporting
        // GameOver.
        CleanUpGame();
        Host.Command(RetailGame && Tutorial ? "LoadGameSettings" : "GameOver", null);
    }

    private void CleanUpGame()
    {
        // This flag is set first, so OnEnterFrame stops dispatching even if a later cleanup step
        // throws.
        _cleanedUp = true;
        CallbackManager.RemoveAllCallbacks(null);
        OverlayManager?.CleanUp();
        CleanUp();
        // Dropping the reference turns later overlay calls, such as the fade-out in EndSave, into
        // no-ops.
        OverlayManager = null;
    }

    public void TournamentItemWon(Int32 itemId)
    {
        if (itemId == UnlockedItemIndex)
        {
            TournamentItemAlreadyWon = true;
        }
    }

    public void AddHumanPlayer(Int32 id, String name, Int32 gold, Int32 debt, Int32 starRating, Int32 points, Int32 gamePoints)
    {
        PlayerInfo.AddPlayer(id, CreatePlayerObject(id, false, name, gold, debt, starRating, points, gamePoints));
    }

    public void AddAIPlayer(Int32 id, String name)
    {
        // AI players start with no gold, debt or points and a star rating of 1.
        PlayerInfo.AddPlayer(id, CreatePlayerObject(id, true, name, 0, 0, 1, 0, 0));
    }

    public void AddMergableCharacter(Int32 id, String name, Int32 gold, Int32 debt, Int32 points)
    {
        // These players are not added to PlayerInfo, so the seating and standings loops in Run do
        // not see them.
        MergableCharacters.Add(CreatePlayerObject(id, false, name, gold, debt, 0, points, 0));
    }

    public void ChangeStarRating(Int32 id, Int32 rating, Boolean hideDialog = false)
    {
        Player? player = PlayerInfo.GetPlayer(id);

        // Unknown ids are ignored and the host is not notified.
        if (player == null)
        {
            return;
        }

        player.StarRating = rating;

        // hideDialog only suppresses the overlay; the host still gets NewRank with the new rating.
        if (!hideDialog)
        {
            OverlayManager?.ActivateStarRatingDialog(false, false, null, 0, 0);
        }

        Host.Command("NewRank", "newRank:" + player.StarRating.ToString(CultureInfo.InvariantCulture));
    }

    public void TournamentCompleted()
    {
        // Ranks are refreshed first, because the human's Rank becomes the reported place.
        UpdateTournamentStandings();
        Player? humanPlayer = PlayerInfo.GetPlayer(0);

        if (humanPlayer == null)
        {
            return;
        }

        TournamentPlace = humanPlayer.Rank;

        // In a shootout before the final table, a table rank is spread over five overall places:
        // rank 2 becomes 10 minus the value PubRandomExtensions.Range draws with 5.
        if (TournamentShootout && !TournamentFinalTable)
        {
            TournamentPlace = TournamentPlace * 5 - PubRandomExtensions.Range(Random, 5);
        }

        TournamentResultReported = true;
        Int32 payout = GetTournamentPayout(TournamentPlace);
        // Only a winner reports chips; any other place reports 0. totalWinnings is the payout less
        // the buy-in, so payout 300 with BuyIn 100 gives 200.
        Int32 finalChips = TournamentPlace == 1 ? humanPlayer.Chips : 0;
        Host.Command("TournamentCompleted", $"minRank:{this.MinRank}; place:{this.TournamentPlace}; payout:{payout}; " + $"totalWinnings:{payout - BuyIn}; finalChips:{finalChips}");
    }

    public void AchievementEarned(String achievementName)
    {
        Host.Command("AchievementEarned", "achievementName:" + achievementName);
    }

    public virtual void PointsEarned(Int32 pointsEarned)
    {
        // BetsMade is set before the AllowPoints check, so a positive amount marks bets even when
        // no points are credited.
        if (pointsEarned > 0)
        {
            BetsMade = true;
        }

        if (!AllowPoints)
        {
            return;
        }

        Player? humanPlayer = PlayerInfo.GetPlayer(0);

        if (humanPlayer == null)
        {
            return;
        }

        Int32 oldPoints = humanPlayer.Points;
        Int32 oldGamePoints = humanPlayer.GamePoints;
        humanPlayer.Points += pointsEarned;
        humanPlayer.GamePoints += pointsEarned;
        humanPlayer.SessionPointsEarned += pointsEarned;
        Host.Command("PointsEarned", "points:" + pointsEarned.ToString(CultureInfo.InvariantCulture));

        // Promotion needs this gain to cross the threshold at the index of the current rating, and
        // the loop then skips thresholds already passed, up to 5. With StarPoints 0,100,300,600
        // and rating 1, going from 90 to 350 points crosses 100 and passes 300, so the new rank is
        // 3.
        if (humanPlayer.StarRating < 5 && oldPoints < StarPointsAt(humanPlayer.StarRating) && humanPlayer.Points >= StarPointsAt(humanPlayer.StarRating))
        {
            Int32 newRank = humanPlayer.StarRating + 1;
            while (newRank < 5 && humanPlayer.Points >= StarPointsAt(newRank))
            {
                newRank++;
            }

            ChangeStarRating(0, newRank, false);
        }
        // Retail games show no concept art or game unlock notices.
        else if (!RetailGame)
        {
            // Any concept-art threshold crossed by this gain sets the flag; several crossed at
            // once still give one dialog.
            Boolean artTriggered = false;

            for (Int32 index = 0; index < ConceptArtPoints.Count; index++)
            {
                if (oldPoints < ConceptArtPoints[index] && humanPlayer.Points >= ConceptArtPoints[index])
                {
                    artTriggered = true;
                }
            }

            Boolean unlockTriggered = false;
            Int32 unlockIndex = 0;

            // Unlock thresholds are checked on GamePoints, and the loop stops at the first one
            // crossed. That index is then used for the name, min and max lookups, which fall back
            // to null or 0 when those lists are shorter.
            for (; unlockIndex < GameUnlockPoints.Count; unlockIndex++)
            {
                if (oldGamePoints < GameUnlockPoints[unlockIndex] && humanPlayer.GamePoints >= GameUnlockPoints[unlockIndex])
                {
                    unlockTriggered = true;
                    break;
                }
            }

            if (unlockTriggered)
            {
                OverlayManager?.ActivateStarRatingDialog(unlockTriggered, artTriggered, unlockIndex < GameUnlockName.Count ? GameUnlockName[unlockIndex] : null, unlockIndex < GameUnlockMin.Count ? GameUnlockMin[unlockIndex] : 0, unlockIndex < GameUnlockMax.Count ? GameUnlockMax[unlockIndex] : 0);
            }
            else if (artTriggered)
            {
                OverlayManager?.ActivateStarRatingDialog(unlockTriggered, artTriggered, null, 0, 0);
            }
        }

        // The unlock achievement fires when this gain crosses StarPoints[1] or the first
        // game-unlock threshold; it is checked even after a promotion, but only while AllowPoints
        // holds.
        if (StarPoints.Count > 1 && (oldPoints < StarPoints[1] && humanPlayer.Points >= StarPoints[1] || GameUnlockPoints.Count > 0 && oldGamePoints < GameUnlockPoints[0] && humanPlayer.GamePoints >= GameUnlockPoints[0]))
        {
            AchievementEarned("G_UnlockGame");
        }
    }

    private Int32 StarPointsAt(Int32 index)
    {
        // A rating outside the list maps to Int32.MaxValue, which no point total reaches, so a
        // missing threshold blocks promotion instead of throwing.
        return index < 0 || index >= StarPoints.Count ? Int32.MaxValue : StarPoints[index];
    }

    public void UpdatePlayerHoldings()
    {
        Player? humanPlayer = PlayerInfo.GetPlayer(0);

        if (humanPlayer != null)
        {
            Host.Command("UpdatePlayerHoldings", $"gold:{humanPlayer.Gold}; debt:{humanPlayer.Debt}");
        }
    }

    public void SetLocalizedString(String id, String locText)
    {
        Localizer.SetString(id, locText);
    }

    public void SetLocalizedAttribute(String id, String attribute, String setting)
    {
        Localizer.SetAttribute(id, attribute, setting);
    }

    public void SetPadValue(Int32 index, Double leftTrigger, Double rightTrigger, Double thumbLX, Double thumbLY, Double thumbRX, Double thumbRY, Int32 buttons)
    {
        Input.SetPadValue(index, leftTrigger, rightTrigger, thumbLX, thumbLY, thumbRX, thumbRY, buttons);
    }

    public void StartSave()
    {
        Saving = true;
        OverlayManager?.ShowSaveIcon(true);
    }

    public void EndSave()
    {
        Saving = false;
        OverlayManager?.ShowSaveIcon(false);

        if (GameIsExiting)
        {
            OverlayManager?.ActivateFadeOut();
        }
    }

    public void UpdateVolumeSettings()
    {
        Host.Command("UpdateSoundVolume", "volume:" + SoundVolume.ToString(CultureInfo.InvariantCulture));
        Host.Command("UpdateMusicVolume", "volume:" + MusicVolume.ToString(CultureInfo.InvariantCulture));
    }

    public void UpdateTournamentStandings()
    {
        // The cast lets both comparison methods form one Comparison delegate. After sorting, each
        // player's rank is its position plus one.
        PlayerStandings.Sort(TournamentShootout ? (Comparison<Player>)SortPlayersByChipsAndTable : SortPlayersByChips);

        for (Int32 index = 0; index < PlayerStandings.Count; index++)
        {
            PlayerStandings[index].Rank = index + 1;
        }
    }

    /// <summary>
    /// With "shootout" mode, the standings are sorted by table and then
    /// by chips. This method defines the order used to sort them.
    /// </summary>
    public static Int32 SortPlayersByChipsAndTable(Player a, Player? b)
    {
        if (ReferenceEquals(a, b))
        {
            return 0;
        }

        if (a == null)
        {
            return 1;
        }

        if (b == null)
        {
            return -1;
        }

        // Lower table numbers sort first; within a table, CompareChips decides.
        if (a.Table != b.Table)
        {
            return a.Table >= b.Table ? 1 : -1;
        }

        return CompareChips(a, b);
    }

    public static Int32 SortPlayersByChips(Player a, Player? b)
    {
        if (ReferenceEquals(a, b))
        {
            return 0;
        }

        if (a == null)
        {
            return 1;
        }

        if (b == null)
        {
            return -1;
        }

        return CompareChips(a, b);
    }

    /// <summary>
    /// Players still in come first, most chips first, then busted players by ascending BustedRank;
    /// any tie falls back to ascending ID. Chips A 500, B 800, C busted rank 2, D busted rank 1
    /// sort as B, A, D, C.
    /// </summary>
    private static Int32 CompareChips(Player a, Player b)
    {
        if (a.Busted && b.Busted)
        {
            if (a.BustedRank != b.BustedRank)
            {
                return a.BustedRank >= b.BustedRank ? 1 : -1;
            }
        }
        else if (a.Busted)
        {
            return 1;
        }
        else if (b.Busted)
        {
            return -1;
        }
        else if (a.Chips != b.Chips)
        {
            return a.Chips >= b.Chips ? -1 : 1;
        }

        if (a.ID != b.ID)
        {
            return a.ID >= b.ID ? 1 : -1;
        }

        return 0;
    }

    public Int32 GetTournamentPayout(Int32 place)
    {
        // Places are 1-based, so place 1 reads TournamentPayouts[0]; place 0, a negative place or
        // a place past the list pays 0.
        Int32 index = place - 1;
        return index < 0 || index >= TournamentPayouts.Count ? 0 : TournamentPayouts[index];
    }
}
