/*
 * Runs the visible table of a tower card game. It lays out a triangular tower of card clips, reads
 * the gamepad each frame to change the bet and to deal, push on or cash out, and queues the
 * animations for deals, sweeps, bonuses and jackpots as blocking actions. One GameLogic runs per
 * table, but only the one in VGame is drawn: every view callback that receives another game
 * returns early, and UpdateNonvisibleGames steps the other tables along behind the player's table.
 * Setup runs PreInitialize, then PostInitialize, which registers GameLoop with a new callback
 * manager and calls ResetGameRules. ResetGameRules builds the games and calls InitGameView, which
 * queues one CreateCardMovie per card; the last card queues the pool preallocations and
 * FinishGameViewInit. Seat chip changes are copied into the shared player records, and several of
 * those methods skip the copy during the tutorial.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

/// <summary>
/// Each GameLogic calls back into the view through IWizardsTowerView. Callbacks that take a game
/// act only when it is VGame or null, as decided by NotMyTable.
/// </summary>
public sealed class WizardsTower : PubGame, IWizardsTowerView
{
    /// <summary>
    /// This sizes the tutorial prompt lists. PreAnimate, PreFade, PreSetText and PreSwitchCard also
    /// reuse it as their pool size.
    /// </summary>
    public const int TutorialSteps = 50;

    /// <summary>
    /// These are 0xRRGGBB colours. UpdateBetAmountColor uses the first while the stake fits within
    /// the seat's chips and the second when it does not.
    /// </summary>
    public const int BetColourAffordable = 0xC6AB8A;
    public const int BetColourTooMuch = 0xFF0000;

    /// <summary>
    /// There is one GameLogic per table, rebuilt by ResetGameRules. Index 0 is the player's table
    /// and becomes VGame; tables 1 and up are advanced off screen by UpdateNonvisibleGames.
    /// </summary>
    public List<GameLogic> Games { get; private set; } = new();
    /// <summary>
    /// InitGameView points this at VGame's players. Seat 0 is the human; seats 1 to 4 are the other
    /// seats shown on screen.
    /// </summary>
    public List<TowerPlayer> VPlayers { get; private set; } = new();

    /// <summary>
    /// These rules are read only when ResetGameRules constructs each GameLogic, so changing them
    /// affects the next reset, not the running games.
    /// </summary>
    public int RangeOfCards { get; set; } = 7;
    public int NumberOfCards { get; set; } = 8;
    public int NumberOfHeroes { get; set; } = 4;
    public int NumberOfRows { get; set; } = 8;
    /// <summary>
    /// Every table's GameLogic receives this same list instance in ResetGameRules.
    /// </summary>
    public List<double> AIPlayTable { get; private set; } = new();
    public int LowAIBuyInMultiple { get; set; } = 1;
    public int HighAIBuyInMultiple { get; set; } = 1;
    /// <summary>
    /// PostInitialize sets this to floor(AIs / 5) + 1, so 12 AI players give 3 tables.
    /// GotoFinalTable sets it back to 1.
    /// </summary>
    public int NumberOfTables { get; set; } = 1;
    /// <summary>
    /// PreInitialize replaces this list. The interface exposes it read-only.
    /// </summary>
    public List<int> StackedDeck { get; private set; } = new();
    /// <summary>
    /// PostInitialize replaces this with BuyIn whenever BuyIn is positive. It is shown as the
    /// starting total of the AI seats, and of seat 0 in the tutorial.
    /// </summary>
    public int EffectiveBuyIn { get; set; } = 100;
    /// <summary>
    /// GotoFinalTable fills one entry per former table with a standings ID. PostInitialize empties
    /// the list after its ResetGameRules call.
    /// </summary>
    public List<int> PresetAIList { get; private set; } = new();

    /// <summary>
    /// Game speed is always the product SpeedFactor × PlayerOutFactor × HurryUpFactor, passed to
    /// Action.SetGameSpeed. PlayerOutFactor grows while the player is out and is capped at 3;
    /// HurryUpFactor is 5 while the player is skipping ahead and 1 otherwise.
    /// </summary>
    public double SpeedFactor { get; set; } = 1;
    public double PlayerOutFactor { get; set; } = 1;
    public double HurryUpFactor { get; set; } = 1;
    /// <summary>
    /// UpdateStandings copies this from the player's record. When it is not 1 at the end of the
    /// qualifying tables, UpdateNonvisibleGames ends the tournament instead of moving to the final
    /// table.
    /// </summary>
    public int PlayerRank { get; set; } = 1;
    /// <summary>
    /// InitGameView copies these into DeckXPosition and DeckYPosition and then shifts them by a
    /// quarter card.
    /// </summary>
    public double DefaultDeckXPosition { get; set; } = 340;
    public double DefaultDeckYPosition { get; set; } = 860;
    /// <summary>
    /// CreateCardMovie fills these lists, indexed by card. Board entries are the centres of each
    /// slot in the tower; Show entries are the preview layout and its rotation in degrees.
    /// </summary>
    public List<double> BoardXPosition { get; private set; } = new();
    public List<double> BoardYPosition { get; private set; } = new();
    public List<double> ShowXPosition { get; private set; } = new();
    public List<double> ShowYPosition { get; private set; } = new();
    public List<double> ShowAngle { get; private set; } = new();
    /// <summary>
    /// Each swept card comes to rest at DeckAngle plus a random 0 to DeckAngleVariation degrees, so
    /// between -30 and -20 with the defaults. Its position is likewise offset by a random 0 to
    /// DeckPositionVariation.
    /// </summary>
    public double DeckAngle { get; set; } = -30;
    public double DeckAngleVariation { get; set; } = 10;
    public double DeckPositionVariation { get; set; } = 10;
    /// <summary>
    /// This is a base rate that callers scale: dealing uses 10×, sweeping and clearing the preview
    /// use 15 to 17×, and the burn card flight uses 4×.
    /// </summary>
    public double CardSpeed { get; set; } = 150;
    /// <summary>
    /// XCenter and YTowerTop anchor the apex of the tower. XCenter and YSpreadTop anchor the
    /// preview spread.
    /// </summary>
    public double XCenter { get; set; } = 900;
    public double YTowerTop { get; set; } = 200;
    public double YSpreadTop { get; set; } = 875;
    /// <summary>
    /// Horizontal pitch is card width × CardSpacing, so 1.1 leaves a tenth of a card between
    /// neighbours.
    /// </summary>
    public double CardSpacing { get; set; } = 1.1;
    /// <summary>
    /// This stays true while the preview spread is on screen. RunHandDecision and
    /// UpdateNonvisibleGames will not start a hand until DoneShowingDeck clears it.
    /// </summary>
    public bool ShowingDeck { get; set; } = true;
    /// <summary>
    /// This is the localisation ID for the Y button. ResetGameRules and InitGameView empty it in
    /// tournaments, which keeps Y hidden.
    /// </summary>
    public string YButtonText { get; set; } = "txtBanking";
    /// <summary>
    /// DoneShowingDeck removes every card clip at or beyond this index. DeckOffset stops raising
    /// the pile here, and SafetyFlip covers exactly 8 × 5 = 40 cards.
    /// </summary>
    public int CardsShown { get; set; } = 40;

    /// <summary>
    /// InitTutorialData fills these lists, indexed by tutorial step. An empty entry means that step
    /// shows no header or no prompt for that button.
    /// </summary>
    public List<string> TutorialTextList { get; private set; } = new();
    public List<string> TutorialHeaderList { get; private set; } = new();
    public List<string> TutorialButtonA { get; private set; } = new();
    public List<string> TutorialButtonB { get; private set; } = new();
    public List<string> TutorialButtonLS { get; private set; } = new();
    public List<string> TutorialButtonLT { get; private set; } = new();

    /// <summary>
    /// Root, Chance and Sound are static, so the most recently constructed instance decides what
    /// every static helper in this class uses.
    /// </summary>
    public WizardsTower(IPubGameHost host, IPubTimer timer, IPubRandom random, IPubClip root)
        : base(host, timer, random)
    {
        Root = root;
        Chance = random;
        Sound = Audio;
        SetText.Loc = Localizer;
        ChipStack.Loc = Localizer;
    }

    public int Cheats { get; set; }

    public void SetPad(GamePad pad) => Pad = pad;

    /// <summary>
    /// Both are null between DisposeGameView and InitGameView. Many members dereference them with
    /// !, so they may only run while a view exists.
    /// </summary>
    public GameLogic? VGame { get; private set; }
    public DeckOfCards? VDeck { get; private set; }

    public bool AutoJackpot { get; set; }
    public bool AutoBonus { get; set; }
    public bool AutoUltimate { get; set; }
    public bool NoSinglePlayerAIs { get; set; }
    public bool NoPlayerBets { get; set; }

    public double NPCStatusXScale { get; set; }
    public double NPCStatusYScale { get; set; }

    /// <summary>
    /// UpdateNonvisibleGames sets this when the standings are final. GameLoop then reports the
    /// result once, as soon as VGame is ready to continue.
    /// </summary>
    public bool TournamentOver { get; set; }
    /// <summary>
    /// GameLoop sets this once the player's table cannot deal another tournament hand. After that,
    /// bet input is ignored and decisions at row 1 only advance the other tables.
    /// </summary>
    public bool NoMoreHands { get; set; }
    /// <summary>
    /// After a bet nudge this is set to 250 and counts down in milliseconds. Bet input is refused
    /// while it is positive. The countdown stops once the value falls to -500 or below, and from
    /// then on a neutral stick clears LimitReached.
    /// </summary>
    public double StickDelay { get; set; }
    public double PadDelay { get; set; }
    public bool NextHand { get; set; }
    public bool FrameStep { get; set; }
    public bool DelayedPlayHand { get; set; }
    public bool LTOverlayDialog { get; set; }
    public bool CashoutAlertDialog { get; set; }
    /// <summary>
    /// RunHandDecision increments this at each hand over.
    /// </summary>
    public int HandsSinceLastCashoutAlert { get; set; }
    public bool TutorialDialog { get; set; }
    /// <summary>
    /// GameLoop accumulates these in milliseconds. GlintTime grows only while idle at row 1 and
    /// wraps from above 30000 to -3000. IdleTime grows only while idle mid-tower and wraps to 0
    /// above 60000.
    /// </summary>
    public double GlintTime { get; set; }
    public double IdleTime { get; set; }
    /// <summary>
    /// This counts batches of five cards forced to frame -1 while waiting at row 1. It stops after
    /// 8 batches, which covers indices 0 to 39.
    /// </summary>
    public int SafetyFlip { get; set; }
    public bool LimitReached { get; set; }
    /// <summary>
    /// A tutorial cash-out below the top row sets this, so that the next ready frame takes the
    /// hand-over branch of RunHandDecision even without a bust.
    /// </summary>
    public bool TutorialHandOverHack { get; set; }
    public bool FinalTableAnims { get; set; }
    public int TournamentHandsPlayed { get; set; }
    public bool ChipsFromBanking { get; set; }
    /// <summary>
    /// EndAnimateOfferInfo saves the offer text clip's x-scale here. A value of 0 tells
    /// RestoreOfferScale there is nothing to restore.
    /// </summary>
    public double OfferInfoScale { get; set; }
    public bool HandOver { get; set; }
    /// <summary>
    /// These are the tint values for cards in rows dealt after the player has cashed out;
    /// SetCardFrame, SetCardAnimation and DealCards apply them.
    /// </summary>
    public double RedTint { get; set; }
    public double GreenTint { get; set; }
    public double BlueTint { get; set; }
    /// <summary>
    /// Once set, SetButtonText ignores later calls for LT and RT (TriggerUp) or for Y (BankUp), so
    /// those labels are written only once.
    /// </summary>
    public bool TriggerUp { get; set; }
    public bool BankUp { get; set; }
    /// <summary>
    /// This records whether the bet-change button belongs on screen. Dealing a hand clears it, and
    /// a hand over or PostGameViewInit sets it when MaxBet exceeds 15.
    /// </summary>
    public bool ShowLSButton { get; set; }
    public double DeckXPosition { get; set; }
    public double DeckYPosition { get; set; }
    /// <summary>
    /// DisplayTutorialDialog sets this while a tutorial card is up, so the card is drawn only once
    /// per step. RunHandDecision forces AutoPlay on whenever it is false after the first tutorial
    /// hand.
    /// </summary>
    public bool TutorialDialogActive { get; set; }
    /// <summary>
    /// Each flag makes GameLoop report tutorialBlock until the matching input arrives: A, B, or a
    /// stake of 15. DisplayTutorialDialog sets them from the next step's prompts.
    /// </summary>
    public bool TutorialPauseUntilA { get; set; }
    public bool TutorialPauseUntilB { get; set; }
    public bool TutorialPauseUntilLS { get; set; }
    public bool TutorialIgnoreButtonPress { get; set; }
    /// <summary>
    /// InsertTutorialCallback resets TutorialStep to 0 when it creates the tutorial clip, and each
    /// finished dialog increments it. InitTutorialData sets TutorialLastStep to the index of the
    /// final card.
    /// </summary>
    public int TutorialStep { get; set; }
    public int TutorialLastStep { get; set; }
    /// <summary>
    /// InsertTutorialCallback clears this only while a blocking dialog is waiting, so only then can
    /// an A or B press end a tutorial pause.
    /// </summary>
    public bool TutorialInputBlock { get; set; }

    IReadOnlyList<int> IWizardsTowerView.PresetAIList => PresetAIList;
    IReadOnlyList<int> IWizardsTowerView.StackedDeck => StackedDeck;

    public static Audio Sound { get; private set; } = null!;
    public static IPubRandom Chance { get; private set; } = null!;
    public static IPubClip Root { get; private set; } = null!;

    public static bool DebugTrace { get; set; }

    /// <summary>
    /// Messages are printed only while DebugTrace is set. A null message is ignored.
    /// </summary>
    public static void DebugToScreen(string message)
    {
        if (DebugTrace && message is not null)
        {
            Godot.GD.Print("[wizardstower] " + message);
        }
    }

    /// <summary>
    /// This looks up a direct child of the root clip by name. It returns null when Root is unset or
    /// no child has that name.
    /// </summary>
    public IPubClip? Clip(string name)
    {
        return Root?.GetChild(name);
    }

    /// <summary>
    /// A non-empty ID is localised with the optional variables. An empty string is written as
    /// literal text, which clears the field. A null ID leaves the field unchanged.
    /// </summary>
    public void LocText(IPubClip? textfield, string locID, Dictionary<string, string>? locVars = null)
    {
        if (textfield is null)
        {
            return;
        }
        if (!string.IsNullOrEmpty(locID))
        {
            Localizer.Localize(textfield, locID, locVars);
        }
        else if (locID is not null)
        {
            textfield.Text = locID;
        }
    }

    /// <summary>
    /// A null or empty ID yields an empty string, so callers can pass blank tutorial prompts
    /// straight through.
    /// </summary>
    public string LocString(string? locID, Dictionary<string, string>? locVars = null)
    {
        if (string.IsNullOrEmpty(locID))
        {
            return string.Empty;
        }
        return Localizer.LocalizeString(locID, locVars);
    }

    /// <summary>
    /// Values are formatted with the invariant culture, so 1.5 always prints with a dot. A null
    /// value becomes an empty string.
    /// </summary>
    private static Dictionary<string, string> Vars(string key, object? value)
    {
        return new Dictionary<string, string>
        {
            [key] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
        };
    }

    private static Dictionary<string, string> Vars(string key1, object? value1, string key2, object? value2)
    {
        return new Dictionary<string, string>
        {
            [key1] = Convert.ToString(value1, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            [key2] = Convert.ToString(value2, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
        };
    }

    /// <summary>
    /// Tutorial hands earn no points.
    /// </summary>
    public void IncrementSkillRating(int goldrisked)
    {
        if (Tutorial)
        {
            return;
        }
        PointsEarned(goldrisked);
    }

    /// <summary>
    /// No warning is needed when leaving costs nothing: single-table play at row 1 or with the
    /// player out, a finished tournament, or the tutorial. A single-table game with no view or no
    /// seats, and any unfinished tournament, returns true.
    /// </summary>
    public override bool EndGameWarning()
    {
        if ((!Tournament && VGame is not null && VPlayers.Count > 0 && (VGame.CurrentRow == 1 || VPlayers[0].Out))
            || (Tournament && TournamentOver) || Tutorial)
        {
            return false;
        }
        return true;
    }

    public void UpdateBetAmountColor()
    {
        IPubClip? field = Clip("BetInfo")?.GetChild("BetAmount");
        if (field is null)
        {
            return;
        }
        // With no seats loaded the stake counts as unaffordable and turns red. A stake equal to
        // the chips still counts as affordable.
        bool affordable = VPlayers.Count > 0 && !(VPlayers[0].Stakes > VPlayers[0].Chips);
        SetText.Color(field, affordable ? BetColourAffordable : BetColourTooMuch);
    }

    /// <summary>
    /// Once the burn card is used, clip 0 has been flown into slot BurnedCard, so the two indices
    /// swap. For example, with BurnedCard 7, deck card 7 maps to clip 0, card 0 maps to clip 7, and
    /// all other cards map to themselves.
    /// </summary>
    public int CardToMovieClip(int card)
    {
        if (VGame!.BurnCardUsed && card == VDeck!.BurnedCard)
        {
            return 0;
        }
        if (VGame.BurnCardUsed && card == 0)
        {
            return VDeck!.BurnedCard;
        }
        return card;
    }

    /// <summary>
    /// The pile sinks half a unit per card, so index 10 sits 5 lower. From CardsShown (40) upward
    /// every card sits at 20, the bottom of the visible pile.
    /// </summary>
    public double DeckOffset(int index) => index >= CardsShown ? CardsShown / 2.0 : index / 2.0;

    /// <summary>
    /// This restacks the undealt cards so that lower indices sit higher: depth = 10 × TotalCards -
    /// 2i. With 60 cards, card 5 gets depth 590 and card 6 gets 588. When a cheat was used the last
    /// card keeps its depth.
    /// </summary>
    public void ResetDeckDepths()
    {
        for (int i = VGame!.CurrentCard + 1; i < CardsShown; ++i)
        {
            if (VGame.CheatUsed && i == VDeck!.TotalCards - 1)
            {
                continue;
            }
            Card(i).SwapDepths(10 * VDeck!.TotalCards - 2 * i);
        }
    }

    /// <summary>
    /// This uses the same depth formula as ResetDeckDepths but covers every shown card, so a sweep
    /// or preview clear stacks them consistently.
    /// </summary>
    public void ResetCardDepths()
    {
        for (int i = CardsShown - 1; i >= 0; --i)
        {
            Card(i).SwapDepths(10 * VDeck!.TotalCards - 2 * i);
        }
    }

    /// <summary>
    /// Each call multiplies the factor by 1.2, giving 1.2, 1.44, 1.73, 2.07, 2.49 and 2.99. The
    /// seventh call would give 3.58 and is capped at 3, after which later calls return without
    /// touching the speed.
    /// </summary>
    public void SetPlayerSpeedFactor()
    {
        if (PlayerOutFactor >= 3)
        {
            return;
        }
        PlayerOutFactor *= 1.2;
        if (PlayerOutFactor > 3)
        {
            PlayerOutFactor = 3;
        }
        Action.SetGameSpeed(PlayerOutFactor * SpeedFactor * HurryUpFactor);
    }

    /// <summary>
    /// Returning early when the factor is already 1 avoids reapplying an unchanged game speed.
    /// </summary>
    public void ClearPlayerSpeedFactor()
    {
        if (PlayerOutFactor == 1)
        {
            return;
        }
        PlayerOutFactor = 1;
        Action.SetGameSpeed(PlayerOutFactor * SpeedFactor * HurryUpFactor);
    }

    /// <summary>
    /// Buttons are found as clips named button + "ButtonText" (the label) and button + "button"
    /// (the graphic). An empty text fades both out; any other text fades them in and replaces the
    /// label.
    /// </summary>
    public void SetButtonText(string button, string buttontext)
    {
        if (Tutorial)
        {
            return;
        }
        // X is never shown. Y, LT and RT keep their first label once BankUp or TriggerUp is set.
        if (button == "X" || (BankUp && button == "Y") || (TriggerUp && (button == "LT" || button == "RT")))
        {
            return;
        }
        if (button == "A")
        {
            // The first non-empty A label also labels both triggers.
            if (buttontext.Length > 0)
            {
                // These recursive calls must run before TriggerUp is set, or the guard above would
                // drop them.
                SetButtonText("LT", "txtTowerOdds");
                SetButtonText("RT", Tournament ? "txtStandings" : "txtStats");
                TriggerUp = true;
            }
        }
        else if (button == "Y")
        {
            // BankUp is set before this call finishes, so the Y text passed now is still applied.
            BankUp = true;
        }

        IPubClip? textField = Clip(button + "ButtonText");
        IPubClip? additionalTextField = Clip(button + "button");
        if (textField is null || additionalTextField is null)
        {
            return;
        }
        IPubClip? label = textField.GetChild("StatusText");
        if (buttontext.Length == 0)
        {
            Fade.Out(textField, .5, button + "button");
            // Blocking on the graphic's fade makes the label change wait until the button has
            // faded out.
            Action.BlockOn(Fade.Out(additionalTextField, .5, button + "button"));
            if (label is not null)
            {
                SetText.LocReplace(label, buttontext, button + "button");
            }
        }
        else
        {
            Fade.In(textField, .5, button + "button");
            Fade.In(additionalTextField, .5, button + "button");
            if (label is not null)
            {
                // Blocking on the label change makes the next queued action wait until the new
                // text is in place.
                Action.BlockOn(SetText.LocReplace(label, buttontext, button + "button"));
            }
        }
    }

    /// <summary>
    /// Blocking on the grow makes the shrink play after it. The button name is the action group, so
    /// presses on different buttons do not share one group.
    /// </summary>
    public void PressButtonAnimation(string button)
    {
        IPubClip? additionalTextField = Clip(button + "button");
        if (additionalTextField is null)
        {
            return;
        }
        Action.BlockOn(Scale.Up(additionalTextField, 1.2, .1, 1, button));
        Action.BlockOn(Scale.Down(additionalTextField, 1.2, .1, 2, button));
    }

    /// <summary>
    /// Calls for a table other than the visible one are ignored. A null game always proceeds.
    /// </summary>
    public void HideAllButtons(GameLogic? game = null)
    {
        if (game is not null && game != VGame)
        {
            return;
        }
        foreach (string name in new string[] { "AButtonText", "Abutton", "BButtonText", "Bbutton", "YButtonText", "Ybutton", "LSbutton", "LSButtonText", "RTbutton", "RTButtonText", "LTbutton", "LTButtonText" })
        {
            IPubClip? field = Clip(name);
            if (field is not null)
            {
                Fade.Out(field, .5);
            }
        }
    }

    /// <summary>
    /// A, B and Y come back only if their label still holds text, so a button cleared by
    /// SetButtonText stays hidden. The LS pair returns only while ShowLSButton is set; the trigger
    /// pairs always return. The tutorial skips all of this.
    /// </summary>
    public void RestoreAllButtons(GameLogic? game = null)
    {
        if ((game is not null && game != VGame) || Tutorial)
        {
            return;
        }
        foreach ((string textName, string buttonName) in new (string, string)[] { ("AButtonText", "Abutton"), ("BButtonText", "Bbutton"), ("YButtonText", "Ybutton") })
        {
            IPubClip? textField = Clip(textName);
            IPubClip? additionalTextField = Clip(buttonName);
            string? labelText = textField?.GetChild("StatusText")?.Text;
            if (labelText is not null && labelText.Length > 0 && additionalTextField is not null)
            {
                Fade.In(textField!, .5);
                Fade.In(additionalTextField, .5);
            }
        }
        if (ShowLSButton)
        {
            FadeInIfPresent("LSbutton");
            FadeInIfPresent("LSButtonText");
        }
        FadeInIfPresent("RTbutton");
        FadeInIfPresent("RTButtonText");
        FadeInIfPresent("LTbutton");
        FadeInIfPresent("LTButtonText");
    }

    private void FadeInIfPresent(string name)
    {
        IPubClip? field = Clip(name);
        if (field is not null)
        {
            Fade.In(field, .5);
        }
    }

    /// <summary>
    /// Runs when the banking menu closes. ChipsWon becomes the change made in the menu, for example
    /// 500 after buying 500 chips, and Chips takes the record's new total. Setting ChipsFromBanking
    /// around UpdatePlayerInfo makes UpdatePlayerChipInfo use ChipStack.NoApplause for this one
    /// update.
    /// </summary>
    public override void BankingMenuDispelled()
    {
        Player? player = PlayerInfo.GetPlayer(0);
        if (player is not null)
        {
            VPlayers[0].ChipsWon = player.Chips - VPlayers[0].Chips;
            VPlayers[0].Chips = player.Chips;
        }
        ChipsFromBanking = true;
        UpdatePlayerInfo(VGame!, 0);
        ChipsFromBanking = false;
        UpdateBetAmountColor();
        RestoreAllButtons();
    }

    /// <summary>
    /// Runs once per card index from the queue built in InitGameView. The layout walk restarts from
    /// the apex on every call, so calls need not come in order, although _totalRow and _markerRow
    /// are left at this card's row.
    /// </summary>
    public void CreateCardMovie(object? data)
    {
        int index;
        if (data is not int i || VDeck is null)
        {
            return;
        }
        index = i;
        _rowSize = 1;
        _rowPos = 1;
        _xPos = XCenter - (_cardwidth * CardSpacing * (_rowSize / 2.0));
        _yPos = YTowerTop;

        // Row r holds r cards. Index 0 is the apex, indices 1 and 2 form row 2, and index 3 starts
        // row 3. Each new row drops by card height / 2.8 and starts at XCenter - width × spacing ×
        // r / 2, which centres it.
        for (int step = 0; step < index; ++step)
        {
            if (_rowPos >= _rowSize)
            {
                _rowPos = 1;
                _rowSize += 1;
                _yPos += _cardheight / 2.8;
                _xPos = XCenter - (_cardwidth * CardSpacing * (_rowSize / 2.0));
            }
            else
            {
                _rowPos += 1;
                _xPos += _cardwidth * CardSpacing;
            }
        }
        _totalRow = _rowSize;
        _markerRow = _rowSize;
        // The last card of each row from 2 up to NumberOfRows gets a total box to its right, at
        // depth row + 20.
        if (_rowPos >= _rowSize && _rowSize > 1 && _rowSize <= VDeck.NumberOfRows)
        {
            IPubClip? toclip = Clip("TotalBoxes")?.AttachMovie("RowText", "Total" + _totalRow, _totalRow + 20);
            if (toclip is not null)
            {
                toclip.X = (float)(_xPos + (_cardwidth * CardSpacing) + (_cardwidth / 2.0));
                toclip.Y = (float)(_yPos - (_cardheight / 3.0) + (_cardheight / 2.0));
                toclip.Alpha = 0.0f;
            }
        }
        // The first card of each row from 2 up to NumberOfRows gets a cash-out marker clip to its
        // left. Its five markers are reset to frame 1, the frame UpdateCashoutMarkers treats as
        // clear.
        if (_rowPos == 1 && _rowSize > 1 && _rowSize <= VDeck.NumberOfRows)
        {
            IPubClip? mcc = Clip("Markers")?.AttachMovie("CashoutMarkers", "Markers" + _markerRow, _markerRow);
            if (mcc is not null)
            {
                mcc.X = (float)(_xPos - (_cardwidth * CardSpacing * 0.8) + (_cardwidth / 3.0));
                mcc.Y = (float)(_yPos - (_cardheight / 3.5) + (_cardheight / 2.0));
                mcc.GotoAndStop(1);
                for (int j = 1; j <= 5; j++)
                {
                    mcc.GetChild("marker" + j)?.GotoAndStop(1);
                }
            }
        }
        // Board positions are card centres, while _xPos and _yPos hold a card's left and top
        // edges.
        Set(BoardXPosition, index, _xPos + (_cardwidth / 2.0));
        Set(BoardYPosition, index, _yPos + (_cardheight / 2.0));

        // The first RangeOfCards × NumberOfCards cards are fanned in groups of NumberOfCards. The
        // cards after them (heroes) are laid out in a straight row.
        int cardslength = VDeck.RangeOfCards * VDeck.NumberOfCards;

        if (index < cardslength)
        {
            // The card's place in its group maps linearly from -45° to +45°. With 8 cards per
            // group, slot 0 is at -π/4, slot 7 at +π/4, and slot 3 at about -0.11 rad. Each later
            // group is drawn card height / 3 lower.
            double angle = ((index % VDeck.NumberOfCards) / (VDeck.NumberOfCards - 1.0) * (Math.PI / 2.0)) - (Math.PI / 4.0);
            Set(ShowXPosition, index, _xShowPos + (Math.Sin(angle) * (VDeck.NumberOfCards / 2.0) * _cardwidth));
            Set(ShowYPosition, index, (_yShowPos - (Math.Cos(angle) * 1.25 * _cardheight) - (VDeck.RangeOfCards * _cardheight / 5.0)) + (Math.Floor(index / (double)VDeck.NumberOfCards) * _cardheight / 3.0));
            Set(ShowAngle, index, 180 * angle / Math.PI);
        }
        else
        {
            // The hero cards form a row of NumberOfWarriors cards centred on the spread, with the
            // same pitch as the tower.
            Set(ShowXPosition, index, _xShowPos - (((VDeck.NumberOfWarriors - 1) * _cardwidth * CardSpacing) / 2.0) + (_cardwidth * CardSpacing * (index - cardslength)));
            Set(ShowYPosition, index, _yShowPos);
            Set(ShowAngle, index, 0);
        }
        // Fan cards use a symbol per group numbered from 1, so index 17 with 8 per group attaches
        // "Card3". Heroes use "CardKnight".
        string toclipref = index < cardslength ? "Card" + (Math.Floor(index / (double)VDeck.NumberOfCards) + 1) : "CardKnight";
        // Depth TotalCards + 2 × index leaves odd depths free; AnimateTheBurnCard puts the burn
        // card at the odd depth just above its target slot.
        IPubClip? card = Cards.CardClips?.AttachMovie(toclipref, "Card" + index, VDeck.TotalCards + (index * 2));
        if (card is not null)
        {
            // Position and rotation each get ±3 of jitter. The quarter-card shift matches the one
            // InitGameView applies to the deck position.
            card.X = (float)(ShowXPosition[index] + (Chance.NextDouble() * 6) - 3);
            card.Y = (float)(ShowYPosition[index] + (Chance.NextDouble() * 6) - 3);
            card.XScale = (float)_scale;
            card.YScale = (float)_scale;
            card.X -= (float)(_cardwidth / 4.0);
            card.Y += (float)(_cardheight / 4.0);
            card.Rotation = (float)(ShowAngle[index] + (Chance.NextDouble() * 6) - 3);
        }
        // The card's record is reset before the highlight methods test its flags.
        var clipdata = Cards.Get("Card" + index);

        clipdata.Stacked = false;
        clipdata.Bonus = false;
        clipdata.Jackpot = false;

        // Creations run in queue order, so the last index runs only after every card exists. It
        // then queues the pool preallocations, each blocking, followed by FinishGameViewInit.
        if (index == VDeck.TotalCards - 1)
        {
            // tell action to preallocate space for actions
            PreAction();
            Action.BlockOn(Action.RunOnce(this, PreChipStack));
            Action.BlockOn(Action.RunOnce(this, PreAnimate));
            Action.BlockOn(Action.RunOnce(this, PreTint));
            Action.BlockOn(Action.RunOnce(this, PreWait));
            Action.BlockOn(Action.RunOnce(this, PreFade));
            Action.BlockOn(Action.RunOnce(this, PreMoveTo));
            Action.BlockOn(Action.RunOnce(this, PrePlaySound));
            Action.BlockOn(Action.RunOnce(this, PreSweepCard));
            Action.BlockOn(Action.RunOnce(this, PreRotate));
            Action.BlockOn(Action.RunOnce(this, PreDealCard));
            Action.BlockOn(Action.RunOnce(this, PreScale));
            Action.BlockOn(Action.RunOnce(this, PreSetText));
            Action.BlockOn(Action.RunOnce(this, PreSwitchCard));
            Action.RunOnce(this, FinishGameViewInit);
        }
    }

    /// <summary>
    /// The list is padded with zeros so that any index can be written, whatever the order.
    /// </summary>
    private static void Set(List<double> list, int index, double value)
    {
        while (list.Count <= index)
        {
            list.Add(0.0);
        }
        list[index] = value;
    }

    /// <summary>Per-frame update: runs queued actions and handles pad input for betting and play.</summary>
    public bool GameLoop(double ticks, object? callbackData, bool blocked)
    {
        // Called by the callback manager on every frame; every path returns false. While the black
        // mask is still showing, only queued actions run and input is ignored. BlockingOverride is
        // lifted once that run leaves the mask fully transparent.
        IPubClip? mask = Clip("BlackMask");
        if (mask is not null && mask.Alpha > 0.0f)
        {
            Action.DefaultCallbackManager?.DoCallbacks(ticks, null);
            if (mask.Alpha == 0.0f && Overlays is not null)
            {
                Overlays.BlockingOverride = false;
            }
            return false;
        }
        // While an overlay absorbs input or shows tips or standings, this returns before the final
        // DoCallbacks, so queued table animations pause as well.
        if (Overlays is not null && (Overlays.AbsorbingInput || Overlays.QuickTipsShowing || Overlays.StandingsShowing))
        {
            return false;
        }
        if (VGame is null || VDeck is null || Pad is null)
        {
            return false;
        }

        bool tutorialBlock = false;
        // Only buttons count here. Stick movement keeps the frame active through StickDelay
        // instead.
        bool anyPressed = Pad.LeftShoulderPressed || Pad.RightShoulderPressed || Pad.BtnAPressed || Pad.BtnBPressed
            || Pad.BtnXPressed || Pad.BtnYPressed || Pad.StartPressed || Pad.BackPressed
            || Pad.LeftThumbPressed || Pad.RightThumbPressed;
        bool active = anyPressed || CashoutAlertDialog || StickDelay > 0 || PadDelay > 0;
        if (anyPressed)
        {
            LimitReached = false;
        }

        // The glint timer is zeroed by any activity or by leaving row 1. Outside the tutorial it
        // otherwise runs and wraps after 30 s to -3 s.
        if (active || VGame.CurrentRow != 1)
        {
            GlintTime = 0;
        }
        else if (!Tutorial)
        {
            GlintTime += ticks;
            if (GlintTime > 30000)
            {
                GlintTime = -3000;
            }
        }

        // The idle timer runs only mid-tower and with no activity. Activity also stops any card
        // idle animations.
        if (active || VGame.CurrentRow == 1)
        {
            IdleTime = 0;
            if (active)
            {
                ResetIdleFlags();
            }
        }
        else
        {
            IdleTime += ticks;
            if (IdleTime > 60000)
            {
                IdleTime = 0;
            }
        }

        // A tournament hand can be played only while the player's table is below TournamentRounds
        // and the stake covers MinBet. Once NoMoreHands is set, each frame adds one to that
        // table's count until it reaches the limit; UpdateNonvisibleGames skips any table whose
        // count is ahead of table 0's.
        if (Tournament)
        {
            bool canPlay = false;
            if (Games[0].HandsPlayed < TournamentRounds)
            {
                if (!NoMoreHands)
                {
                    if (VPlayers[0].Stakes >= MinBet)
                    {
                        canPlay = true;
                    }
                }
                else
                {
                    Games[0].HandsPlayed++;
                }
            }
            // The first frame in which no hand can be played sets NoMoreHands and hides the A
            // button.
            if (!NoMoreHands && !canPlay)
            {
                NoMoreHands = true;
                SetButtonText("A", string.Empty);
            }
            // TournamentCompleted runs only when the tournament is over, its result has not yet
            // been reported, and VGame is ready to continue.
            if (TournamentOver && !TournamentResultReported && VGame.ReadyToContinue)
            {
                TournamentCompleted();
            }
        }

        // A clears the A pause. The same press stays consumed (tutorialBlock) when the game is
        // still busy or when the step's A prompt is only "continue", so it does not also deal.
        // Without a press, or while input is blocked, the frame stays blocked.
        if (TutorialPauseUntilA)
        {
            if (!TutorialInputBlock && Pad.BtnAPressed)
            {
                TutorialPauseUntilA = false;
                if (!VGame.ReadyToContinue || TutorialIgnoreButtonPress)
                {
                    tutorialBlock = true;
                }
            }
            else
            {
                tutorialBlock = true;
            }
        }
        // On the last step quick tips are allowed again, and B ends the game at once. On other
        // steps B clears the pause.
        if (TutorialPauseUntilB)
        {
            if (TutorialStep == TutorialLastStep && Overlays is not null)
            {
                Overlays.AllowQuickTips = true;
            }
            if (!TutorialInputBlock && Pad.BtnBPressed)
            {
                if (TutorialStep == TutorialLastStep)
                {
                    EndGame();
                    return false;
                }
                TutorialPauseUntilB = false;
                if (!VGame.ReadyToContinue)
                {
                    tutorialBlock = true;
                }
            }
            else
            {
                tutorialBlock = true;
            }
        }
        // The bet-change step waits until the stake reaches 15, then queues three tutorial
        // dialogs. The frame stays blocked either way.
        if (TutorialPauseUntilLS)
        {
            if (VPlayers[0].Stakes == 15)
            {
                InsertTutorialCallback();
                InsertTutorialCallback();
                InsertTutorialCallback();
                TutorialPauseUntilLS = false;
            }
            tutorialBlock = true;
        }

        // StickDelay runs down to -500 and stops there. After that, a stick back in the neutral
        // zone clears LimitReached, so the limit sound can play again.
        if (StickDelay > -500)
        {
            StickDelay -= ticks;
        }
        else if (StickNeutral())
        {
            LimitReached = false;
        }

        HandleBetInput(tutorialBlock);

        // Mid-tower, while the game is busy or the player is out, A or B speeds play up by 5×. If
        // the player is out it also sets NextHand and relabels A: "play again" on a busted row,
        // hidden otherwise. The press counts when nothing blocks it or while a tutorial pause is
        // waiting.
        if (!NextHand && VGame.CurrentRow != 1 && (!VGame.ReadyToContinue || VPlayers[0].Out)
            && (Pad.BtnAPressed || Pad.BtnBPressed)
            && (!tutorialBlock || TutorialPauseUntilA || TutorialPauseUntilB || TutorialPauseUntilLS))
        {
            if (VPlayers[0].Out)
            {
                NextHand = true;
                SetButtonText("A", VDeck.RowIsBusted(VGame.CurrentRow) ? "txtPlayAgain" : string.Empty);
            }
            if (!FrameStep)
            {
                HurryUpFactor = 5;
                Action.SetGameSpeed(SpeedFactor * HurryUpFactor * PlayerOutFactor);
            }
        }

        // During the preview, A speeds play up, and DelayedPlayHand keeps RunHandDecision from
        // resetting the speed before the hand starts.
        if (ShowingDeck && !Tutorial && Pad.BtnAPressed && !tutorialBlock)
        {
            HurryUpFactor = 5;
            Action.SetGameSpeed(SpeedFactor * HurryUpFactor * PlayerOutFactor);
            DelayedPlayHand = true;
        }

        // Deal, push-on and cash-out decisions are made only once VGame reports it is ready for
        // input.
        if (VGame.ReadyToContinue)
        {
            RunHandDecision(tutorialBlock);
        }

        // Queued actions run after the input work, so actions queued this frame can start at once.
        Action.DefaultCallbackManager?.DoCallbacks(ticks, null);
        return false;
    }

    /// <summary>
    /// Neutral means every axis within ±0.7 and no D-pad direction pressed. Together with the 0.8
    /// threshold in HandleBetInput, this gap means the stick must ease back before LimitReached can
    /// clear.
    /// </summary>
    private bool StickNeutral()
    {
        return Pad!.ThumbLY < 0.7 && Pad.ThumbLX < 0.7 && Pad.ThumbRY < 0.7 && Pad.ThumbRX < 0.7
            && Pad.ThumbLY > -0.7 && Pad.ThumbLX > -0.7 && Pad.ThumbRY > -0.7 && Pad.ThumbRX > -0.7
            && !Pad.DPadUp && !Pad.DPadDown && !Pad.DPadLeft && !Pad.DPadRight;
    }

    /// <summary>
    /// Bet input is ignored under an LT overlay, after the last hand, while StickDelay runs, past
    /// row 1, or when bets are disabled. It is also ignored in the tutorial, except while the
    /// bet-change step waits for a stake below 15.
    /// </summary>
    private void HandleBetInput(bool blockedByTutorial)
    {
        if (LTOverlayDialog
            || ((blockedByTutorial || Tutorial) && (!TutorialPauseUntilLS || VPlayers[0].Stakes == 15))
            || NoMoreHands || StickDelay > 0 || VGame!.CurrentRow != 1 || NoPlayerBets)
        {
            return;
        }
        // Any stick past 0.8 in the up or right direction, or D-pad up or right, raises the bet;
        // the opposite directions lower it. A frame can do both.
        bool up = Pad!.ThumbLY > 0.8 || Pad.ThumbLX > 0.8 || Pad.ThumbRY > 0.8 || Pad.ThumbRX > 0.8 || Pad.DPadUp || Pad.DPadRight;
        bool down = Pad.ThumbLY < -0.8 || Pad.ThumbLX < -0.8 || Pad.ThumbRY < -0.8 || Pad.ThumbRX < -0.8 || Pad.DPadDown || Pad.DPadLeft;
        if (up)
        {
            // A raise needs the stake below MaxBet. In a tournament the chips must also cover the
            // new stake, and during the bet-change tutorial step the stake must still be 0.
            bool allowed = VPlayers[0].Stakes < MaxBet
                && (!Tournament || VPlayers[0].Stakes + MinBet <= VPlayers[0].Chips)
                && (!TutorialPauseUntilLS || VPlayers[0].Stakes == 0);
            NudgeBet(allowed, MinBet);
        }
        if (down)
        {
            // A cut needs the stake above MinBet, so down input never takes the bet below one
            // step.
            NudgeBet(VPlayers[0].Stakes > MinBet, -MinBet);
        }
        // LS moves the stake in MinBet steps to the highest value at or below target =
        // max(min(MaxBet, chips), MinBet). With MinBet 10, MaxBet 100, 47 chips and a stake of 20,
        // the target is 47 and the stake rises to 40. A stake already at 40 returns silently.
        if (Pad.LeftShoulderPressed && !blockedByTutorial && !Tutorial && !NoMoreHands && VGame.CurrentRow == 1 && !NoPlayerBets)
        {
            int target = Math.Max(Math.Min(MaxBet, VPlayers[0].Chips), MinBet);
            if (VPlayers[0].Stakes <= target && VPlayers[0].Stakes + MinBet > target)
            {
                return;
            }
            LimitReached = false;
            while (VPlayers[0].Stakes > target)
            {
                VPlayers[0].Stakes -= MinBet;
            }
            while (VPlayers[0].Stakes + MinBet <= target)
            {
                VPlayers[0].Stakes += MinBet;
            }
            SetBetAmount(VGame, VPlayers[0].Stakes);
            PlaySound.Once("G_playerBetDing");
            UpdateBetAmountColor();
        }
    }

    /// <summary>
    /// An allowed nudge applies delta and starts the 250 ms repeat delay. A refused nudge plays the
    /// limit sound only once, until LimitReached is cleared by a successful change, a button press
    /// or a neutral stick.
    /// </summary>
    private void NudgeBet(bool allowed, int delta)
    {
        if (allowed)
        {
            LimitReached = false;
            VPlayers[0].Stakes += delta;
            SetBetAmount(VGame!, VPlayers[0].Stakes);
            PressButtonAnimation("LS");
            StickDelay = 250;
            PlaySound.Once("G_playerBetDing");
            UpdateBetAmountColor();
            return;
        }
        if (!LimitReached)
        {
            PressButtonAnimation("LS");
            StickDelay = 250;
            LimitReached = true;
            PlaySound.Once("G_limitReached?x=200");
        }
    }

    /// <summary>
    /// Runs only on frames where VGame is ready. It picks one of three branches: at row 1 start a
    /// hand, on a busted or finished tower end the hand, otherwise push on or cash out.
    /// </summary>
    private void RunHandDecision(bool blockedByTutorial)
    {
        // A press gets its button animation queued behind a zero-length wait.
        if (Pad!.BtnAPressed && !blockedByTutorial)
        {
            Wait.Seconds(0.0);
            PressButtonAnimation("A");
        }
        if (Pad.BtnBPressed && !blockedByTutorial)
        {
            Wait.Seconds(0.0);
            PressButtonAnimation("B");
        }
        bool busted = VDeck!.RowIsBusted(VGame!.CurrentRow);
        // After the first tutorial hand the game plays itself while no pause is holding input, and
        // always while no tutorial card is active.
        if (Tutorial && VGame.HandsPlayed > 0)
        {
            VGame.AutoPlay = !blockedByTutorial;
            if (!TutorialDialogActive)
            {
                VGame.AutoPlay = true;
            }
        }
        // Past row 1 the shown stake is forced back to SafetyStakes, the amount locked in for this
        // hand, which undoes any change made mid-hand.
        if (VGame.CurrentRow > 1 && VPlayers[0].Stakes != VPlayers[0].SafetyStakes)
        {
            VPlayers[0].Stakes = VPlayers[0].SafetyStakes;
            SetBetAmount(VGame, VPlayers[0].Stakes);
        }
        // Mid-tower, decisions are automatic when the player is out or AutoPlay is on. At row 1
        // only AutoPlay counts.
        bool autoDecide = VPlayers[0].Out || VGame.AutoPlay;

        if (VGame.CurrentRow == 1)
        {
            autoDecide = VGame.AutoPlay;
            // A hand starts on a manual A press, or automatically once no AI is still undecided.
            if ((Pad.BtnAPressed && !blockedByTutorial && !autoDecide) || (!VGame.AnyUndecidedAIs() && autoDecide))
            {
                SafetyFlip = 0;
                if (NoMoreHands)
                {
                    if (!TournamentOver)
                    {
                        UpdateNonvisibleGames();
                    }
                }
                else if (!ShowingDeck)
                {
                    DelayedPlayHand = false;
                    // A stake above the chips cannot be dealt. Outside tournaments this plays a
                    // sound and raises the need-chips alert; in a tournament nothing happens.
                    if (VPlayers[0].Stakes > VPlayers[0].Chips)
                    {
                        if (!Tournament)
                        {
                            PlaySound.Once("G_notEnoughMoney");
                            OverlayManager?.ActivateNeedChipsAlert();
                        }
                    }
                    else
                    {
                        // Dealing hides the bet-change button, plays the deal, marks the bets as
                        // made and lets the other tables step.
                        FadeOut(Clip("LSbutton"), 0.5);
                        FadeOut(Clip("LSButtonText"), 0.5);
                        ShowLSButton = false;
                        PlaySound.Once("W_dealRow");
                        VGame.PlayHand();
                        BetsMade = true;
                        UpdateNonvisibleGames();
                    }
                }
                else if (!Tutorial)
                {
                    HurryUpFactor = 5;
                    Action.SetGameSpeed(SpeedFactor * HurryUpFactor * PlayerOutFactor);
                    DelayedPlayHand = true;
                }
            }
            else if (NoMoreHands && !TournamentOver)
            {
                UpdateNonvisibleGames();
            }
            else if (!ShowingDeck && SafetyFlip < 8)
            {
                for (int i = 0; i < 5; ++i)
                {
                    SetCardFrame((SafetyFlip * 5) + i, -1, null);
                }
                SafetyFlip++;
            }
        }
        else if (busted || (VGame.AllPlayersHaveCashedOut() && VGame.CurrentRow == VDeck.NumberOfRows) || TutorialHandOverHack)
        {
            PlayerOutFactor = 1;
            NextHand = false;
            // Pending offer actions finish, the offer scale is restored, and then the hand is
            // closed. The bet-change button returns only when MaxBet exceeds 15, and it stays
            // invisible in the tutorial.
            if (((Pad.BtnAPressed || Pad.BtnBPressed) && (!blockedByTutorial || TutorialHandOverHack)) || VGame.AutoPlay)
            {
                Wait.UntilFinished("OfferGroup");
                RestoreOfferScale();
                VGame.HandOver();
                if (MaxBet > 15)
                {
                    if (!Tutorial)
                    {
                        FadeIn(Clip("LSbutton"), 0.5);
                        FadeIn(Clip("LSButtonText"), 0.5);
                    }
                    ShowLSButton = true;
                }
                UpdateNonvisibleGames();
                UpdateBetAmountColor();
                HandsSinceLastCashoutAlert++;
                TutorialHandOverHack = false;
            }
        }
        else
        {
            // pushedOn stops the cash-out test below from also firing in the frame that pushed on,
            // since an automatic decision satisfies both.
            bool pushedOn = false;
            // A push-on needs a manual A, or an automatic decision once all AIs have decided, and
            // there must be a row left to deal.
            if (((Pad.BtnAPressed && !blockedByTutorial && !autoDecide) || (!VGame.AnyUndecidedAIs() && autoDecide))
                && VGame.CurrentRow < VDeck.NumberOfRows)
            {
                PlaySound.Once("W_dealRow");
                RestoreOfferScale();
                VGame.PushOn();
                UpdateNonvisibleGames();
                pushedOn = true;
            }
            // A cash-out comes from a manual B, an automatic decision, or reaching the top row,
            // where pushing on is impossible.
            if (!pushedOn
                && ((Pad.BtnBPressed && !blockedByTutorial && !autoDecide) || (!VGame.AnyUndecidedAIs() && autoDecide) || VGame.CurrentRow == VDeck.NumberOfRows))
            {
                PlaySound.Once("W_takeWinPlayer");
                RestoreOfferScale();
                // At the top row the offer panel stays visible.
                if (VGame.CurrentRow != VDeck.NumberOfRows)
                {
                    FadeOut(Clip("OfferInfo"), 0.5, 0);
                }
                // The flying-offer animation plays only when the row is intact and the player is
                // still in.
                if (!VDeck.RowIsBusted(VGame.CurrentRow) && !VPlayers[0].Out)
                {
                    PlayTakeOfferFlight();
                }
                VGame.CashOut();
                // A tutorial cash-out below the top row queues the next tutorial card and forces
                // the hand-over branch on the next ready frame.
                if (Tutorial && VGame.CurrentRow != VDeck.NumberOfRows)
                {
                    InsertTutorialCallback();
                    TutorialHandOverHack = true;
                }
                UpdateNonvisibleGames();
            }
        }

        // Normal speed returns unless the player is skipping, autoplay is on, frame stepping is
        // active, or a deferred deal is pending.
        if (!NextHand && !VGame.AutoPlay && !FrameStep && !DelayedPlayHand)
        {
            HurryUpFactor = 1;
            Action.SetGameSpeed(SpeedFactor * PlayerOutFactor);
        }
    }

    /// <summary>
    /// The amount shown is CashOutValue × SafetyStakes / 15; a value of 40 with a 45-chip stake
    /// shows 120. The clip moves 240 left and 178 down over 1.4 s while growing to 2× and back. It
    /// then fades out and is sent back to the coordinates read when the move was queued.
    /// </summary>
    private void PlayTakeOfferFlight()
    {
        IPubClip? offer = Clip("OfferAnimating");
        IPubClip? launch = Clip("Launch");
        IPubClip? land = Clip("Land");
        if (offer is null)
        {
            return;
        }
        if (launch is not null)
        {
            Animate.LoopOnce(launch, .25, "OfferAnimatingGroup");
        }
        IPubClip? offerText = offer.GetChild("OfferText");
        if (offerText is not null)
        {
            double value = VGame!.CashOutValue * (VPlayers[0].SafetyStakes / 15.0);
            SetText.Replace(offerText, value.ToString(System.Globalization.CultureInfo.InvariantCulture), "OfferAnimatingGroup");
        }
        Fade.In(offer, 0.0, "OfferAnimatingGroup");
        MoveTo.Timed(offer, offer.X - 240, offer.Y + 178, 1.4, 0, "OfferAnimatingGroup");
        Action.BlockOn(Scale.Up(offer, 2, .7, 1, "OfferAnimatingGroup"));
        Scale.Down(offer, 2, .7, 2, "OfferAnimatingGroup");
        if (land is not null)
        {
            Action.Delay(Animate.LoopOnce(land, .25, "OfferAnimatingGroup"), .5);
        }
        Action.BlockOn(Action.Delay(Fade.Out(offer, .4, "OfferAnimatingGroup"), .3));
        MoveTo.Instant(offer, offer.X, offer.Y, "OfferAnimatingGroup");
        Wait.Seconds(1.4);
    }

    /// <summary>
    /// This cancels the rest of the OfferGroup actions and puts back the x-scale saved by
    /// EndAnimateOfferInfo, because that animation squeezes the clip and may be cut off partway.
    /// </summary>
    private void RestoreOfferScale()
    {
        if (OfferInfoScale == 0)
        {
            return;
        }
        Action.DefaultCallbackManager?.RemoveAllCallbacks("OfferGroup");
        IPubClip? offerInfoClip = Clip("OfferInfo")?.GetChild("TextClip");
        if (offerInfoClip is not null)
        {
            offerInfoClip.XScale = (float)OfferInfoScale;
        }
    }

    /// <summary>Advances the games at the tables the player cannot see.</summary>
    public void UpdateNonvisibleGames()
    {
        // Each hidden table takes one step when it is ready and not ahead of the player's table. A
        // table that stepped and is still not ahead is processed once more in the same call,
        // through --i, so it takes at most two steps per call. allFinished stays true only if
        // every hidden table has finished its tournament rounds.
        bool repeated = false;
        bool allFinished = true;
        for (int i = 1; i < NumberOfTables; ++i)
        {
            if (Tournament && Games[i].HandsPlayed >= TournamentRounds)
            {
                continue;
            }
            allFinished = false;
            if (!Games[i].ReadyToContinue)
            {
                continue;
            }
            // A table ahead of the player's count waits for the player's table.
            if (Games[i].HandsPlayed > Games[0].HandsPlayed)
            {
                repeated = false;
                continue;
            }
            bool busted = Games[i].Deck.RowIsBusted(Games[i].CurrentRow);
            if (Games[i].CurrentRow == 1)
            {
                // Hidden tables do not start new hands while the preview is on screen.
                if (!ShowingDeck)
                {
                    Games[i].PlayHand();
                }
            }
            else if (busted || Games[i].AllPlayersHaveCashedOut())
            {
                Games[i].HandOver();
            }
            else if (Games[i].CurrentRow < Games[i].Deck.NumberOfRows)
            {
                Games[i].PushOn();
            }
            else
            {
                Games[i].CashOut();
            }
            // repeated toggles so a second pass of the same table is followed by a move to the
            // next table.
            if (!repeated && Games[i].HandsPlayed <= Games[0].HandsPlayed)
            {
                repeated = true;
                --i;
            }
            else
            {
                repeated = false;
            }
        }

        if (Tournament)
        {
            // The label shows the hand about to be played, capped at the round limit: with 10
            // rounds and 4 played it shows 5, and after 10 it stays at 10.
            int hands = Games[0].HandsPlayed + 1 > TournamentRounds ? TournamentRounds : Games[0].HandsPlayed + 1;
            SetIfPresent(Clip("HandsClip"), "HandsLabel", LocString("txtTournamentPlaysLabel", Vars("HANDS", hands, "MAX", TournamentRounds)));
        }

        if (Tournament)
        {
            // Standings are settled when every table has finished, or when the player sits out at
            // row 1 without enough chips for MinBet. A player at the final table, or one who did
            // not finish first, ends the tournament.
            if ((allFinished && Games[0].HandsPlayed >= TournamentRounds)
                || (VGame!.CurrentRow == 1 && !VPlayers[0].In && VPlayers[0].Chips < MinBet))
            {
                UpdateTournamentStandings();
                UpdateStandings();
                if (TournamentFinalTable || PlayerRank != 1)
                {
                    TournamentOver = true;
                    return;
                }
                // Only the first such call sweeps the cards, closes the preview state and queues
                // GotoFinalTable after everything already queued.
                if (!FinalTableAnims)
                {
                    FinalTableAnims = true;
                    SweepCards();
                    DoneShowingDeck();
                    Wait.UntilFinished();
                    Action.RunOnce(this, GotoFinalTable);
                }
            }
        }
    }

    /// <summary>Moves the leading players to the final table.</summary>
    public void GotoFinalTable()
    {
        // Standings entries 1 to NumberOfTables × 5 - 1 are spread over the new table. Every fifth
        // entry's ID goes into PresetAIList slot i / 5; the others get seat i % 5. With 3 tables,
        // entry 5 fills slot 1 and entry 7 gets seat 2. Entry 0 is left untouched.
        TournamentFinalTable = true;
        TournamentStartingChips *= 2;
        for (int i = 1; i < NumberOfTables * 5; ++i)
        {
            if (i >= PlayerStandings.Count)
            {
                break;
            }
            if (i % 5 == 0)
            {
                while (PresetAIList.Count <= i / 5)
                {
                    PresetAIList.Add(0);
                }
                PresetAIList[i / 5] = PlayerStandings[i].ID;
            }
            else
            {
                Player? player = PlayerInfo.GetPlayer(PlayerStandings[i].ID);
                if (player is not null)
                {
                    player.Table = i % 5;
                }
            }
        }
        // With a single table, ResetGameRules rebuilds one game; InitGameView and DisposeGameView
        // then keep the existing tower because TournamentFinalTable is set.
        NumberOfTables = 1;
        ResetGameRules();
    }

    /// <summary>Updates the player's tournament rank and hands played.</summary>
    public void UpdateStandings()
    {
        // Only tournaments are ranked.
        if (!Tournament)
        {
            return;
        }
        // A player whose stake is below MinBet can no longer play, so the count shown falls back
        // to the lowest count across all tables.
        TournamentHandsPlayed = Games[0].HandsPlayed;
        if (Games[0].Players[0].Stakes < MinBet)
        {
            for (int i = 1; i < NumberOfTables; ++i)
            {
                if (Games[i].HandsPlayed < TournamentHandsPlayed)
                {
                    TournamentHandsPlayed = Games[i].HandsPlayed;
                }
            }
        }
        Player? player = PlayerInfo.GetPlayer(0);
        if (player is null)
        {
            return;
        }
        // PlayerRank is copied before the record's rank is overwritten: with the table count × 5
        // before the final table, and with 5 at the final table while play continues.
        PlayerRank = player.Rank;
        if (!TournamentFinalTable)
        {
            player.Rank = NumberOfTables * 5;
            return;
        }
        if (!TournamentOver)
        {
            player.Rank = 5;
        }
    }

    /// <summary>
    /// The same manager is stored both in Overlays and in the base OverlayManager.
    /// </summary>
    public WizardsTowerOverlayManager CreateOverlayManager()
    {
        Overlays = new WizardsTowerOverlayManager(this, Root);
        OverlayManager = Overlays;
        return Overlays;
    }

    public WizardsTowerOverlayManager? Overlays { get; private set; }

    /// <summary>
    /// Sets all properties back to default for a new chain of games.
    /// </summary>
    public void ResetGameRules()
    {
        // The view must be disposed before Games is replaced, because DisposeGameView uses the old
        // VDeck to find the clips to remove.
        Action.DefaultCallbackManager?.RemoveAllCallbacks(null);
        DisposeGameView();
        NoPlayerBets = false;
        for (int i = 0; i < 5; ++i)
        {
            ResetSeatChrome(i);
        }

        Games = new List<GameLogic>();
        // The bank option is hidden in tournaments.
        YButtonText = Tournament ? string.Empty : "txtBanking";
        if (Tournament)
        {
            TournamentShootout = true;
        }

        if (Overlays is not null)
        {
            // Quick tips are off during the tutorial; GameLoop re-enables them on the last
            // tutorial step.
            Overlays.AllowQuickTips = !Tutorial;
            // Set only when FinishGameViewInit will fade the black mask; GameLoop lifts it once
            // the mask has faded out.
            Overlays.BlockingOverride = !Tournament || !TournamentFinalTable;
        }

        TournamentOver = false;
        NoMoreHands = false;
        TournamentHandsPlayed = 0;

        // Each table gets the current rules and the shared play table, and every table but 0 is
        // constructed with true for the i > 0 flag.
        for (int i = 0; i < NumberOfTables; ++i)
        {
            Games.Add(new GameLogic(this, i, MinBet, RangeOfCards, NumberOfCards, NumberOfHeroes, NumberOfRows, AIPlayTable, i > 0, Random));
        }

        // Standings are refreshed only after the new games exist.
        if (Tournament)
        {
            UpdateTournamentStandings();
        }

        VGame = Games[0];
        // The tutorial starts with a stake of 0, which the bet-change step raises to 15.
        if (Tutorial)
        {
            VGame.Players[0].Stakes = 0;
        }

        // InitGameView needs VGame set.
        InitGameView();
        // The status clips of seats 1 to 4 return to the scale captured in PreInitialize.
        for (int j = 1; j < 5; ++j)
        {
            IPubClip? statusClip = Clip("Status" + j);
            if (statusClip is not null)
            {
                statusClip.XScale = (float)NPCStatusXScale;
                statusClip.YScale = (float)NPCStatusYScale;
            }
        }

        // Speed restarts at normal. PlayerOutFactor is not reset here; it is cleared by the sweep
        // at the end of a hand.
        SpeedFactor = 1.0;
        HurryUpFactor = 1.0;
        Action.SetGameSpeed(SpeedFactor);
        GlintTime = 0.0;
        IdleTime = 0.0;
        VGame.AutoPlay = AutoPlay;
    }

    /// <summary>
    /// Order matters: pending callbacks go first so none can touch clips that DisposeGameView
    /// removes, and the action pools are released before the card records are cleared.
    /// </summary>
    protected override void CleanUp()
    {
        Action.DefaultCallbackManager?.RemoveAllCallbacks(null);
        Action.Deallocate();
        DisposeGameView();
        Games = new List<GameLogic>();
        Cards.Clear();
    }

    /// <summary>Builds the card tower, markers and labels for the visible game.</summary>
    public void InitGameView()
    {
        // ReadyToContinue stays false until FinishGameViewInit queues SetReadyToTrue, so GameLoop
        // makes no decisions while the tower is being built.
        VDeck = VGame!.Deck;
        VPlayers = VGame.Players;
        VGame.ReadyToContinue = false;

        // At the final table the existing tower, markers and positions are kept, and only texts
        // and states are reset below.
        if (!Tournament || !TournamentFinalTable)
        {
            // Markers at 996 sit under the totals at 998, which sit under the card container at
            // 1000.
            Root?.CreateEmptyMovieClip("Markers", 996);
            Root?.CreateEmptyMovieClip("TotalBoxes", 998);
            Cards.CardClips = Root?.CreateEmptyMovieClip("CardClips", 1000);
            BoardXPosition = new List<double>();
            BoardYPosition = new List<double>();
            ShowXPosition = new List<double>();
            ShowYPosition = new List<double>();
            ShowAngle = new List<double>();
            _xPos = XCenter;
            _yPos = YTowerTop;
            DeckXPosition = DefaultDeckXPosition;
            DeckYPosition = DefaultDeckYPosition;
            _xShowPos = XCenter;
            _yShowPos = YSpreadTop;
            // The base card is 105 × 210, scaled by 1100 / (rows + 3) percent. 8 rows give 100%,
            // leaving it unchanged; 10 rows give about 84.6%, about 88.8 × 177.7.
            _cardwidth = 105;
            _cardheight = 210;
            _rowPos = 1;
            // _rowSize 0 and _totalRow/_markerRow 2 are only starting values; CreateCardMovie
            // recomputes the row state for every index.
            _rowSize = 0;
            _scale = 1100.0 / (VDeck.NumberOfRows + 3);
            _cardwidth *= _scale / 100.0;
            _cardheight *= _scale / 100.0;
            _totalRow = 2;
            _markerRow = 2;
            // Every tenth card and the last one block the queue, so the creations behind them wait
            // until those cards exist.
            for (int i = 0; i < VDeck.TotalCards; ++i)
            {
                if (i % 10 == 0 || i == VDeck.TotalCards - 1)
                {
                    Action.BlockOn(Action.RunOnceWithData(this, CreateCardMovie, i));
                }
                else
                {
                    Action.RunOnceWithData(this, CreateCardMovie, i);
                }
            }
            IPubClip? jackpot = Root?.AttachMovie("GoldJackpot", "TextAnimation", 4995);
            if (jackpot is not null)
            {
                jackpot.X = 900;
                jackpot.Y = 600;
            }
        }

        IPubClip? textAnimation = Clip("TextAnimation");
        if (textAnimation is not null)
        {
            textAnimation.GotoAndStop(1);
            textAnimation.Alpha = 0.0f;
        }

        if (!Tournament || !TournamentFinalTable)
        {
            // The deck spot shifts by the same quarter card that CreateCardMovie applies to each
            // preview card.
            DeckXPosition -= _cardwidth / 4.0;
            DeckYPosition += _cardheight / 4.0;
            // These fixed depths put the foreground, seat 0 and seat 4 clips above the card
            // container and the mask over everything at 10999. Name0 sits at 999, just under the
            // cards.
            Clip("foregroundclip")?.SwapDepths(4000);
            Clip("Status0")?.SwapDepths(3006);
            Clip("ChipChange4")?.SwapDepths(3004);
            Clip("Status4")?.SwapDepths(3002);
            Clip("ChipTotal4")?.SwapDepths(2998);
            Clip("Stack4A")?.SwapDepths(2992);
            Clip("Stack4B")?.SwapDepths(2994);
            Clip("Stack4C")?.SwapDepths(2996);
            Clip("Name0")?.SwapDepths(999);
            Clip("BlackMask")?.SwapDepths(10999);
            LocText(Clip("BetInfo")?.GetChild("BetLabel"), "txtBetLabel");
            LocText(Clip("BetInfo")?.GetChild("WinLabel"), "txtWinLabel");
        }

        // The bet line starts at the current stake and the win line at 0.
        LocText(Clip("BetInfo")?.GetChild("BetAmount"), "txtInfoAmount", Vars("CHIPS", VGame.Players[0].Stakes));
        LocText(Clip("BetInfo")?.GetChild("WinAmount"), "txtInfoAmount", Vars("CHIPS", 0));
        Hide("OfferInfo");
        Hide("OfferAnimating");
        for (int i = 0; i < 5; ++i)
        {
            IPubClip? status = Clip("Status" + i);
            if (status is not null)
            {
                SetIfPresent(status, "StatusText", string.Empty);
                HideClip(status.GetChild("BustedX"));
            }
        }
        SetIfPresent(Clip("HandsClip"), "HandsLabel", string.Empty);
        HideClip(Clip("OfferInfo")?.GetChild("BustedX"));
        Hide("BustedRowX");
        // Total boxes persist at the final table, so they are hidden here rather than recreated.
        if (Tournament && TournamentFinalTable)
        {
            for (int i = 2; i <= VDeck.NumberOfRows; ++i)
            {
                HideClip(Clip("TotalBoxes")?.GetChild("Total" + i));
            }
        }
        if (Tournament)
        {
            YButtonText = string.Empty;
            SetIfPresent(Clip("YButtonText"), "StatusText", string.Empty);
        }
        SetIfPresent(Clip("AButtonText"), "StatusText", string.Empty);
        SetIfPresent(Clip("BButtonText"), "StatusText", string.Empty);
        // No card creation is queued at the final table, so nothing else would call
        // FinishGameViewInit; it is called directly.
        if (Tournament && TournamentFinalTable)
        {
            FinishGameViewInit();
        }
    }

    /// <summary>Removes the card tower and markers of the visible game.</summary>
    public void DisposeGameView()
    {
        // At the final table the clips and position lists survive; the references to the visible
        // game are always dropped.
        if (!Tournament || !TournamentFinalTable)
        {
            BoardXPosition = new List<double>();
            BoardYPosition = new List<double>();
            ShowXPosition = new List<double>();
            ShowYPosition = new List<double>();
            ShowAngle = new List<double>();
            if (VGame is not null && VDeck is not null)
            {
                // Card clips are removed before their container, and cleanup needs VDeck to know
                // how many cards and rows exist.
                for (int i = 0; i < VDeck.TotalCards; ++i)
                {
                    Card(i)?.RemoveMovieClip();
                }
                Cards.CardClips?.RemoveMovieClip();
                Cards.CardClips = null;
                Cards.Clear();
                for (int i = 2; i <= VDeck.NumberOfRows; ++i)
                {
                    Clip("TotalBoxes")?.GetChild("Total" + i)?.RemoveMovieClip();
                }
                Clip("TotalBoxes")?.RemoveMovieClip();
                for (int i = 2; i <= VDeck.NumberOfRows; ++i)
                {
                    Clip("Markers")?.GetChild("Markers" + i)?.RemoveMovieClip();
                }
                Clip("Markers")?.RemoveMovieClip();
                Clip("TextAnimation")?.RemoveMovieClip();
            }
        }
        VGame = null;
        VDeck = null;
        VPlayers = new List<TowerPlayer>();
    }

    /// <summary>
    /// Runs before PostInitialize. It hides all table chrome, attaches the hands label, and records
    /// the seat 1 status scale that ResetGameRules later applies to seats 1 to 4.
    /// </summary>
    protected override void PreInitialize()
    {
        StackedDeck = new List<int>();
        InitTutorialData();

        IPubClip? safeArea = Clip("SafeArea");
        if (safeArea is not null)
        {
            safeArea.Visible = false;
        }

        for (int i = 0; i < 5; ++i)
        {
            ResetSeatChrome(i);
        }

        IPubClip? textMessage = Clip("textmessage");
        if (textMessage is not null)
        {
            textMessage.Alpha = 0.0f;
            SetIfPresent(textMessage, "body", string.Empty);
            SetIfPresent(textMessage, "body2", string.Empty);
            SetIfPresent(textMessage, "gameName", string.Empty);
            SetIfPresent(textMessage, "gameLimits", string.Empty);
            textMessage.SwapDepths(3500);
        }

        Hide("BetInfo");
        Hide("OfferInfo");
        HideClip(Clip("OfferInfo")?.GetChild("BustedX"));
        Hide("BustedRowX");
        Hide("CheatsClip");
        foreach (string shineName in new string[] { "Launch", "Land" })
        {
            IPubClip? shine = Clip(shineName);
            if (shine is not null)
            {
                // The shine clips are parked on their last frame until PlayTakeOfferFlight plays
                // them.
                shine.GotoAndStop(shine.TotalFrames);
            }
        }

        foreach (string buttonName in new string[] { "AButtonText", "BButtonText", "YButtonText", "RTButtonText", "LTButtonText", "LSButtonText", "Abutton", "Bbutton", "Ybutton", "LSbutton", "RTbutton", "LTbutton" })
        {
            Hide(buttonName);
        }

        for (int i = 0; i < 5; ++i)
        {
            IPubClip? status = Clip("Status" + i);
            if (status is not null)
            {
                SetIfPresent(status, "StatusText", string.Empty);
                HideClip(status.GetChild("BustedX"));
            }
        }

        IPubClip? handsClip = Root?.AttachMovie("HandsClip", "HandsClip", 997);
        if (handsClip is not null)
        {
            handsClip.X = 116;
            handsClip.Y = 741;
            SetIfPresent(handsClip, "HandsLabel", string.Empty);
        }

        IPubClip? npcStatus = Clip("Status1");
        if (npcStatus is not null)
        {
            NPCStatusXScale = npcStatus.XScale;
            NPCStatusYScale = npcStatus.YScale;
        }
    }

    protected override void PostInitialize()
    {
        // Without AI seats outside tournaments and the tutorial, every button pair moves 96 to the
        // right.
        if (!Tournament && !Tutorial && NoSinglePlayerAIs)
        {
            foreach (string buttonName in new string[] { "AButtonText", "BButtonText", "YButtonText", "RTButtonText", "LTButtonText", "LSButtonText", "Abutton", "Bbutton", "Ybutton", "LSbutton", "RTbutton", "LTbutton" })
            {
                IPubClip? clip = Clip(buttonName);
                if (clip is not null)
                {
                    clip.X += 96;
                }
            }
        }

        SetIfPresent(Clip("LSButtonText"), "StatusText", LocString("txtChangeBet"));

        // Tournaments always have AI seats, so the flag is cleared, and the candle clip is
        // removed.
        if (Tournament)
        {
            NoSinglePlayerAIs = false;
            IPubClip? candle = Clip("Candle");
            if (candle is not null)
            {
                candle.SwapDepths(3413);
                candle.RemoveMovieClip();
            }
        }

        Clip("overlays")?.SwapDepths(5000);
        // A positive BuyIn replaces the default of 100 before any chip totals are drawn.
        if (BuyIn > 0)
        {
            EffectiveBuyIn = BuyIn;
        }

        for (int i = 0; i < 5; ++i)
        {
            // Tournament seats all start at TournamentStartingChips. Otherwise seat 0 shows 0
            // unless in the tutorial, and the other seats show EffectiveBuyIn.
            int chips = Tournament ? TournamentStartingChips : (i == 0 && !Tutorial) ? 0 : EffectiveBuyIn;
            LocText(Clip("ChipTotal" + i)?.GetChild("TextField"), "txtChipTotal", Vars("CHIPS", chips));
        }

        // GameLoop is registered with a fresh callback manager before ResetGameRules queues the
        // view build, so the queue starts running on the next frame.
        Action.DefaultCallbackManager = new CallbackManager(Timer);
        CallbackManager.AddCallbackFunction(new PubCallbackMethod(GameLoop), this, null, null, null);

        // Five AI players fit at each table beside the player's own, for example 4 AIs give 1
        // table and 5 give 2.
        NumberOfTables = (int)Math.Floor(NumberOfAIPlayers / 5.0) + 1;
        ResetGameRules();
        PresetAIList = new List<int>();
    }

    /// <summary>A player entering the game.</summary>
    public void PlayerEnters(GameLogic game, int player)
    {
        if (NotMyTable(game))
        {
            return;
        }
        // In the tutorial or without AIs, seats 1 to 4 stay hidden.
        if ((Tutorial || NoSinglePlayerAIs) && player > 0)
        {
            return;
        }
        IPubClip? name = Clip("Name" + player)?.GetChild("Label");
        if (name is not null)
        {
            SetText.Replace(name, VPlayers[player].Name);
        }

        FadeSeat(player, true);
    }

    /// <summary>A player exiting the game.</summary>
    public void PlayerExits(GameLogic game, int player)
    {
        if (NotMyTable(game))
        {
            return;
        }
        FadeSeat(player, false);
    }

    /// <summary>
    /// The status, name, chip total and three chip stacks of a seat fade together over 1 s.
    /// </summary>
    private void FadeSeat(int player, bool fadeIn)
    {
        foreach (string name in new string[] { "Status" + player, "Name" + player, "ChipTotal" + player, "Stack" + player + "A", "Stack" + player + "B", "Stack" + player + "C" })
        {
            IPubClip? cs = Clip(name);
            if (cs is not null)
            {
                if (fadeIn)
                {
                    Fade.In(cs, 1);
                }
                else
                {
                    Fade.Out(cs, 1);
                }
            }
        }
    }

    /// <summary>Updates the Cashout Markers in the Tower Background.</summary>
    public void UpdateCashoutMarkers(GameLogic game, int row, int count, bool human = false)
    {
        // For rows above 1, the first count markers of the row switch to frame 2 for the human or
        // frame 3 for others. Row 1 instead clears every marker on rows 2 and up that is past
        // frame 1.
        if (NotMyTable(game))
        {
            return;
        }
        IPubClip? markersClip = Clip("Markers");
        if (markersClip is null)
        {
            return;
        }

        if (row > 1)
        {
            IPubClip? rowmc = markersClip.GetChild("Markers" + row);
            for (int i = 1; i <= count; i++)
            {
                IPubClip? mmc = rowmc?.GetChild("marker" + i);
                if (mmc is not null)
                {
                    Animate.Instant(mmc, human ? 2 : 3);
                }
            }
        }
        else
        {
            // Clear for new round
            for (int j = 2; j <= VDeck!.NumberOfRows; j++)
            {
                IPubClip? rowmc = markersClip.GetChild("Markers" + j);
                for (int i = 1; i <= 5; i++)
                {
                    IPubClip? mmc = rowmc?.GetChild("marker" + i);
                    if (mmc is not null && mmc.CurrentFrame > 1)
                    {
                        Animate.Instant(mmc, 1);
                    }
                }
            }
        }
    }

    /// <summary>Update the sheen on scores visible to the player.</summary>
    public void UpdateTextGlow(GameLogic game, int row)
    {
    }

    /// <summary>Sets the frame of the flipping card.</summary>
    public void SetCardFrame(int cardindex, int cardvalue, double? delay, object? group = null)
    {
        // The switch is queued instant or delayed. The card record takes the new value at once,
        // before the animation shows it.
        if (Cards.CardClips is null)
        {
            return;
        }
        SwitchCard action = delay is not null
            ? SwitchCard.Delayed(Cards.CardClips, "Card" + cardindex, cardvalue, string.Empty, delay.Value, group)
            : SwitchCard.Instant(Cards.CardClips, "Card" + cardindex, cardvalue, string.Empty, group);

        Cards.Get("Card" + cardindex).CardValue = cardvalue;
        // Values 0 to 9 use style 2; face-down (-1) and any other value use style 1.
        action.AnimStyle = cardvalue >= 0
            && cardvalue <= 9
            ? 2
            : 1;

        // PlayerCashOutRow values of 100 or more mean no cash-out yet. Otherwise card 0, and every
        // card from the first card of the row after the cash-out row onward, gets the tint; a
        // cash-out at row 3 tints cards from RowIndex(4).
        if (cardvalue >= 0 && VGame!.PlayerCashOutRow < 100 && VGame.CurrentRow > VGame.PlayerCashOutRow
            && (cardindex == 0 || cardindex >= DeckOfCards.RowIndex(VGame.PlayerCashOutRow + 1)))
        {
            IPubClip? cardClip = Card(cardindex);
            if (cardClip is not null)
            {
                Tint tint = Tint.Apply(cardClip, RedTint, GreenTint, BlueTint, 0.0, group);
                if (delay is not null)
                {
                    Action.Delay(tint, delay.Value);
                }
            }
        }
    }

    /// <summary>Sets a temporary animation on the card movieclip of the flipping card.</summary>
    public void SetCardAnimation(int cardindex, string anim, object? group = null)
    {
        if (Cards.CardClips is null)
        {
            return;
        }
        // The card keeps its recorded value while its animation changes. The cash-out tint is
        // reapplied under the same rule as in SetCardFrame.
        CardClipData clipData = Cards.Get("Card" + cardindex);
        SwitchCard.Instant(Cards.CardClips, "Card" + cardindex, clipData.CardValue, anim, group);
        if (VGame!.PlayerCashOutRow < 100 && VGame.CurrentRow > VGame.PlayerCashOutRow
            && (cardindex == 0 || cardindex >= DeckOfCards.RowIndex(VGame.PlayerCashOutRow + 1)))
        {
            IPubClip? cardClip = Card(cardindex);
            if (cardClip is not null)
            {
                Tint.Apply(cardClip, RedTint, GreenTint, BlueTint, 0.0, group);
            }
        }

        // Hero cards (value 0) have their own timings: idle 1.6 s, cheer 0.7 s followed by Bonus,
        // saved 2.25 s. Other cards play Paired for 0.5 s followed by Burning, or Saved for 0.5 s.
        if (clipData.CardValue == 0 && anim == "Idle")
        {
            Animate.OnceByName(Cards.CardClips, "Card" + cardindex, 0, 1.6);
        }
        else if (clipData.CardValue == 0 && anim == "Cheer")
        {
            Action.BlockOn(Animate.OnceByName(Cards.CardClips, "Card" + cardindex, 0, 0.7, cardindex));
            // The chained "Bonus" and "Burning" calls match no branch below, so each chain ends
            // after one extra step.
            SetCardAnimation(cardindex, "Bonus", cardindex);
        }
        else if (clipData.CardValue == 0 && anim == "Saved")
        {
            Animate.OnceByName(Cards.CardClips, "Card" + cardindex, 0, 2.25);
        }
        else if (anim == "Paired")
        {
            Action.BlockOn(Animate.OnceByName(Cards.CardClips, "Card" + cardindex, 0, 0.5, cardindex));
            SetCardAnimation(cardindex, "Burning", cardindex);
        }
        else if (anim == "Saved")
        {
            Action.BlockOn(Animate.OnceByName(Cards.CardClips, "Card" + cardindex, 0, 0.5, cardindex));
        }
    }

    /// <summary>Stops the animation on the card movieclip of the flipping card.</summary>
    public void RemoveCardAnimation(int cardindex)
    {
        // An empty animation name matches no branch in SetCardAnimation, so the card returns to
        // its plain frame.
        SetCardAnimation(cardindex, string.Empty);
    }

    /// <summary>Shows the card as a "pair" type stacked hand automatically.</summary>
    public void HighlightCard(int card)
    {
        // Callers pass deck indices, which are mapped to clips first. The Stacked flag makes
        // repeat calls do nothing.
        int cardindex = CardToMovieClip(card);
        CardClipData clipData = Cards.Get("Card" + cardindex);
        if (clipData.Stacked)
        {
            return;
        }
        SetCardAnimation(cardindex, "Paired");
        clipData.Stacked = true;
        clipData.Bonus = false;
    }

    /// <summary>Removes the highlight from the card.</summary>
    public void UnHighlightCard(int card)
    {
        int cardindex = CardToMovieClip(card);
        CardClipData clipData = Cards.Get("Card" + cardindex);
        if (!clipData.Stacked)
        {
            return;
        }
        SetCardAnimation(cardindex, "Saved");
        clipData.Stacked = false;
        clipData.Bonus = false;
    }

    /// <summary>Shows the individual card as a "set" type hand bonus, and sizes the row depending upon its current size.</summary>
    public void HighlightBonusCard(int card)
    {
        // Cards not yet dealt are skipped. Only cards in the current row pulse: with CurrentRow 3
        // and CurrentCard 5, the row is cards 3 to 5, and card > 5 - 3 selects exactly those.
        if (card > VGame!.CurrentCard)
        {
            return;
        }
        int cardindex = CardToMovieClip(card);
        CardClipData clipData = Cards.Get("Card" + cardindex);
        if (clipData.Bonus)
        {
            return;
        }
        SetCardAnimation(cardindex, "Bonus", cardindex);
        if (card > VGame.CurrentCard - VGame.CurrentRow)
        {
            IPubClip? bonuscard = Card(cardindex);
            if (bonuscard is not null)
            {
                Action.BlockOn(Scale.Up(bonuscard, 1.15, .25, 1, cardindex));
                Scale.Down(bonuscard, 1.15, .25, 2, cardindex);
            }
        }
        clipData.Bonus = true;
        clipData.Stacked = false;
    }

    /// <summary>Removes the Bonus highlight from the card.</summary>
    public void UnHighlightBonusCard(int card)
    {
        int cardindex = CardToMovieClip(card);
        CardClipData clipData = Cards.Get("Card" + cardindex);
        if (!clipData.Bonus)
        {
            return;
        }
        RemoveCardAnimation(cardindex);
        clipData.Bonus = false;
        clipData.Stacked = false;
    }

    /// <summary>Cycles the specified row for Bonus Highlights.</summary>
    public void HighlightBonusRow(int row)
    {
        // Row r has r cards starting at RowIndex(r). Rows with a bonus of 1 or less are left
        // alone.
        int cardindex = DeckOfCards.RowIndex(row);
        if (VDeck!.RowBonus(row) <= 1)
        {
            return; // no wasted time if no bonus for the row
        }
        // The sound plays only once per row: once the row's last card carries the Bonus flag it is
        // skipped. Rows 2 to 4 have their own sounds, and higher rows share one.
        if (row == VGame!.CurrentRow)
        {
            int card = CardToMovieClip(cardindex + row - 1);
            if (!Cards.Get("Card" + card).Bonus)
            {
                string sound = row switch
                {
                    2 => "W_bonusSetx2",
                    3 => "W_bonusSetx3",
                    4 => "W_bonusSetx4",
                    _ => "W_bonusSetxLots",
                };
                PlaySound.Once(sound);
                if (VGame.HandsPlayed == 1)
                {
                    AddTutorialCallback(); // Callback for next step (player has scored first bonus)
                    AddTutorialCallback(); // Callback for final tutorial step when player gets jackpot
                }
            }
        }
        // The row glows from its last card to its first, and every earlier card loses its bonus
        // highlight, so only one row glows at a time.
        for (int i = cardindex + row - 1; i >= cardindex; --i)
        {
            HighlightBonusCard(i);
        }
        for (int i = cardindex - 1; i >= 0; --i)
        {
            UnHighlightBonusCard(i);
        }
    }

    /// <summary>Removes all highlights from the bonus rows.</summary>
    public void UnHighlightAllBonusRows()
    {
        // This covers every dealt card, from the newest down to card 0.
        for (int i = VGame!.CurrentCard; i >= 0; --i)
        {
            UnHighlightBonusCard(i);
        }
    }

    /// <summary>Shows the individual card as a "jackpot" type hand bonus, and sizes the row depending upon its current size.</summary>
    public void HighlightJackpotCard(int card)
    {
        // Undealt cards are skipped, and the Jackpot flag makes repeats do nothing. Heroes cheer
        // with a sound; other cards use the Bonus animation.
        if (card > VGame!.CurrentCard)
        {
            return;
        }
        int cardindex = CardToMovieClip(card);
        CardClipData clipData = Cards.Get("Card" + cardindex);
        if (clipData.Jackpot)
        {
            return;
        }
        if (clipData.CardValue == 0)
        {
            SetCardAnimation(cardindex, "Cheer");
            PlaySound.Once("W_heroCardCheer");
        }
        else
        {
            SetCardAnimation(cardindex, "Bonus");
        }
        IPubClip? jpwrapper = Card(cardindex);
        if (jpwrapper is not null)
        {
            Action.BlockOn(Scale.Up(jpwrapper, 1.15, .25, 1, cardindex));
            Scale.Down(jpwrapper, 1.15, .25, 2, cardindex);
        }
        // The highlight sound plays on every fourth deck index (0, 4, 8, …), and the short wait
        // staggers the pulses card by card.
        if (card % 4 == 0)
        {
            PlaySound.Once("K_showWinHilight");
        }
        Wait.Seconds(.05);
        clipData.Jackpot = true;
        clipData.Bonus = false;
        clipData.Stacked = false;
    }

    /// <summary>Removes the Jackpot highlight from the card.</summary>
    public void UnHighlightJackpotCard(int card)
    {
        int cardindex = CardToMovieClip(card);
        CardClipData clipData = Cards.Get("Card" + cardindex);
        if (!clipData.Jackpot)
        {
            return;
        }
        RemoveCardAnimation(cardindex);
        clipData.Jackpot = false;
        clipData.Bonus = false;
        clipData.Stacked = false;
    }

    /// <summary>Removes Effects from round's cards.</summary>
    public void DeHighlightCards()
    {
        // The slot one past CurrentCard stands for the cheat card at the last index and is
        // included only when a cheat was used. Each flag set on a card is undone by its matching
        // method.
        for (int i = VGame!.CurrentCard + 1; i >= 0; --i)
        {
            int index = i;
            if (i == VGame.CurrentCard + 1)
            {
                if (!VGame.CheatUsed)
                {
                    continue;
                }
                index = VDeck!.TotalCards - 1;
            }
            CardClipData clipData = Cards.Get("Card" + CardToMovieClip(index));
            if (clipData.Stacked)
            {
                UnHighlightCard(index);
            }
            if (clipData.Bonus)
            {
                UnHighlightBonusCard(index);
            }
            if (clipData.Jackpot)
            {
                UnHighlightJackpotCard(index);
            }
        }
    }

    /// <summary>During a busted row or jackpot, sizes all evaluated rows to their winning state.</summary>
    public void HighlightAllBonusRows()
    {
        // The loop walks from the current row down to row 2, highlighting every card and adding
        // each row's value to a running total that the current row's total box shows. The offer is
        // total × bonus × ante, with ante = SafetyStakes / 15 or 1 for a zero stake. Rows worth 12
        // and 7 with bonus 2 and stake 30 give 19 × 2 × 2 = 76.
        int newtot = 0;
        int bonus = VDeck!.TotalBonus(VGame!.CurrentRow);
        double ante = 1.0;
        if (VPlayers[0].SafetyStakes != 0)
        {
            ante = VPlayers[0].SafetyStakes / 15.0;
        }
        IPubClip? curRowTot = Clip("TotalBoxes")?.GetChild("Total" + VGame.CurrentRow);
        for (int k = VGame.CurrentRow; k > 1; k--)
        {
            int cardindex = DeckOfCards.RowIndex(k);
            for (int i = cardindex; i <= cardindex + k - 1; ++i)
            {
                HighlightJackpotCard(i);
            }
            newtot += VDeck.RowValue(k);
            IPubClip? movie = Clip("TotalBoxes")?.GetChild("Total" + k);
            if (movie is not null)
            {
                Fade.In(movie, .2);
                Action.BlockOn(Scale.Up(movie, 1.15, .25, 1, -k));
                Scale.Down(movie, 1.15, .25, 2, -k);
            }
            IPubClip? textField = curRowTot?.GetChild("StatusText");
            if (textField is not null)
            {
                SetText.Replace(textField, newtot.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            IPubClip? paysText = OfferText("PaysText");
            IPubClip? offerText = OfferText("OfferText");
            IPubClip? textMiddle = OfferText("TextMiddle");
            if (paysText is not null)
            {
                if (bonus == 1)
                {
                    SetText.LocWithVars(paysText, "txtTotalPays", Vars("TOTAL", newtot), "OfferGroup");
                }
                else
                {
                    SetText.LocWithVars(paysText, "txtBonusPays", Vars("TOTAL", newtot, "BONUS", bonus), "OfferGroup");
                }
            }
            if (offerText is not null)
            {
                SetText.LocWithVars(offerText, "txtOfferAmount", Vars("CHIPS", newtot * bonus * ante), "OfferGroup");
            }
            if (textMiddle is not null)
            {
                SetText.Replace(textMiddle, string.Empty, "OfferGroup");
            }
        }
        IPubClip? animOfferText = Clip("OfferAnimating")?.GetChild("OfferText");
        if (animOfferText is not null)
        {
            SetText.LocWithVars(animOfferText, "txtOfferAmount", Vars("CHIPS", newtot * bonus * ante));
        }
    }

    // for creating card movies
    private double _xPos;
    /// <summary>
    /// InitGameView seeds these layout values and CreateCardMovie updates them as it places each
    /// card.
    /// </summary>
    private double _yPos;
    private double _xShowPos;
    private double _yShowPos;
    private double _cardwidth;
    private double _cardheight;
    private int _rowPos;
    /// <summary>
    /// _rowPos is the 1-based place of the card within its row, and _rowSize is the number of that
    /// row, which equals its card count.
    /// </summary>
    private int _rowSize;
    /// <summary>
    /// Percent scale applied to every card clip; it also scales _cardwidth and _cardheight.
    /// </summary>
    private double _scale;
    private int _totalRow;
    private int _markerRow;

    /// <summary>Triggers random card idle animations.</summary>
    public void PlayRandomIdleAnimation()
    {
        // Outside the tutorial this finds the highest dealt hero card, above card 0, that has no
        // highlight and is not already idling, and starts one idle animation per call. When none
        // is left, the flags are reset so the next call starts again from the top.
        if (!Tutorial)
        {
            for (int i = VGame!.CurrentCard; i > 0; --i)
            {
                if (VDeck!.Cards[i] == 0)
                {
                    int cardindex = CardToMovieClip(i);
                    CardClipData clipData = Cards.Get("Card" + cardindex);
                    if (!clipData.Jackpot && !clipData.Bonus && !clipData.Stacked && !clipData.Idle)
                    {
                        SetCardAnimation(cardindex, "Idle");
                        clipData.Idle = true;
                        PlaySound.Once("W_heroCardIdle");
                        return;
                    }
                }
            }
        }
        ResetIdleFlags();
    }

    public void ResetIdleFlags()
    {
        // Card 0 is never idled, so the loop stops above it.
        for (int i = VGame!.CurrentCard; i > 0; --i)
        {
            int cardindex = CardToMovieClip(i);
            CardClipData clipData = Cards.Get("Card" + cardindex);
            if (clipData.Idle)
            {
                RemoveCardAnimation(cardindex);
                clipData.Idle = false;
            }
        }
    }

    /// <summary>Traverses the burn card (only if enabled).</summary>
    public void AnimateTheBurnCard(GameLogic game)
    {
        // Clip 0 flies to slot BurnedCard, rotating and squashing while its face switches to that
        // card's value, and is placed at the odd depth just above the slot. The card already at
        // that slot then turns back a little.
        if (NotMyTable(game) || VGame is null || VDeck is null)
        {
            return;
        }

        IPubClip? burnCard = Card(0);
        if (VGame.BurnCardUsed && burnCard is not null)
        {
            Wait.Seconds(.5);
            PlaySound.Once("W_gateCardTravel");
            MoveTo.Depth(burnCard, VDeck.TotalCards + (VDeck.BurnedCard * 2) + 1);
            MoveTo moveto = MoveTo.Linear(burnCard, BoardXPosition[VDeck.BurnedCard], BoardYPosition[VDeck.BurnedCard], 4 * CardSpeed, 1);
            Rotate.SynchedClockwise(burnCard, 4, moveto, 1);
            SetCardFrame(0, VDeck.Cards[VDeck.BurnedCard], moveto.TimeLeft() / 3000.0);
            Scale.Thick(burnCard, 1.25, moveto.TimeLeft() / 3000.0, 2, 0);
            Action.BlockOn(Scale.Short(burnCard, 4, moveto.TimeLeft() / 3000.0, 2, 0));
            Scale.Thin(burnCard, 1.25, moveto.TimeLeft() / 3000.0, 1, 0);
            Scale.Tall(burnCard, 4, moveto.TimeLeft() / 3000.0, 1, 0);
            Wait.UntilFinished();
            IPubClip? burnedCard = Card(VDeck.BurnedCard);
            if (burnedCard is not null)
            {
                Rotate.TimedCounter(burnedCard, -4, .3, 0);
            }
        }

        // On an intact row, a hero burn card saves the current row; any other card clears every
        // pair highlight. The bonus highlight then goes to the current row if it has a bonus,
        // otherwise to the row before it.
        if (!VDeck.RowIsBusted(VGame.CurrentRow))
        {
            if (VDeck.Cards[VDeck.BurnedCard] == 0)
            {
                PlayKnightSaviorSequence(VGame.CurrentCard + 1 - VGame.CurrentRow, VGame.CurrentCard);
            }
            else
            {
                for (int i = VGame.CurrentCard; i >= 0; --i)
                {
                    UnHighlightCard(i);
                }
                PlaySound.Once("W_gateCardSave");
            }
            Wait.UntilFinished();

            HighlightBonusRow(VDeck.RowBonus(VGame.CurrentRow) > 1 ? VGame.CurrentRow : VGame.CurrentRow - 1);
            AnimateOfferInfo(VDeck.RowValue(VGame.CurrentRow));
        }
        else
        {
            // On a busted row, pairs are re-checked against the two cards above the burned slot.
            // Since row r has r cards, the card above-left is BurnedCard - CurrentRow and the one
            // above-right is that plus 1. The first card of a row has no above-left neighbour and
            // the last has no above-right one.
            UnHighlightAllBonusRows();
            if (VDeck.Cards[VDeck.BurnedCard] != VDeck.Cards[0])
            {
                UnHighlightCard(0);
            }
            if (VDeck.BurnedCard != DeckOfCards.RowIndex(VGame.CurrentRow))
            {
                int i = VDeck.BurnedCard - VGame.CurrentRow;
                bool paireddown = VDeck.Cards[VDeck.BurnedCard] == VDeck.Cards[i];
                if (paireddown && !Cards.Get("Card" + i).Stacked)
                {
                    HighlightCard(i);
                }
                // The above-left card stays highlighted if it still matches the burned card's left
                // neighbour in the same row, for which it is the above-right card.
                if (!paireddown && Cards.Get("Card" + i).Stacked && VDeck.Cards[VDeck.BurnedCard - 1] != VDeck.Cards[i])
                {
                    UnHighlightCard(i);
                }
                if (paireddown)
                {
                    HighlightCard(VDeck.BurnedCard);
                }
            }
            if (VDeck.BurnedCard != DeckOfCards.RowIndex(VGame.CurrentRow + 1) - 1)
            {
                int i = VDeck.BurnedCard - VGame.CurrentRow + 1;
                bool pairedup = VDeck.Cards[VDeck.BurnedCard] == VDeck.Cards[i];
                if (pairedup && !Cards.Get("Card" + i).Stacked)
                {
                    HighlightCard(i);
                }
                // The above-right card likewise stays highlighted if it matches the burned card's
                // right neighbour.
                if (!pairedup && Cards.Get("Card" + i).Stacked && VDeck.Cards[VDeck.BurnedCard + 1] != VDeck.Cards[i])
                {
                    UnHighlightCard(i);
                }
                if (pairedup)
                {
                    if (!Cards.Get("Card" + CardToMovieClip(VDeck.BurnedCard)).Stacked)
                    {
                        HighlightCard(VDeck.BurnedCard);
                    }
                }
            }
        }

        EndAnimateOfferInfo();
    }

    /// <summary>Cheat card animation (not used).</summary>
    public void DecrementCheat()
    {
    }

    public void AnimateTheCheatCard(GameLogic game)
    {
    }

    /// <summary>Animates the dealing of the specified cards.</summary>
    public void DealCards(GameLogic game, int startcard, int? endcard = null)
    {
        // With endcard omitted, only startcard is dealt. Depths are restacked first so undealt
        // cards sit in order.
        if (NotMyTable(game) || VGame is null || VDeck is null)
        {
            return;
        }
        int end = endcard ?? startcard;

        VGame.CashOutCount = 0;
        Action.RunOnce(this, ResetDeckDepths);
        Wait.Seconds(0.0);

        bool newbusted = false;
        bool newstacked = false;
        int total = 0;

        // A multi-card deal clears the offer panel and then updates its middle line after each
        // card.
        if (startcard != end)
        {
            StartAnimateOfferInfo();
        }
        for (int i = startcard; i <= end; ++i)
        {
            if (VPlayers[0].Out)
            {
                Action.RunOnce(this, SetPlayerSpeedFactor);
            }
            // Card 0 is dealt with value -1 and keeps it until AnimateTheBurnCard switches its
            // face.
            int value = i != 0 ? VDeck.Cards[i] : -1;
            // This is the same tint rule as in SetCardFrame, passed to the deal so each card lands
            // already tinted.
            bool paid = value >= 0 && VGame.PlayerCashOutRow < 100 && VGame.CurrentRow > VGame.PlayerCashOutRow
                && (i == 0 || i >= DeckOfCards.RowIndex(VGame.PlayerCashOutRow + 1));
            IPubClip? card = Card(i);
            if (card is not null)
            {
                // Landing position and rotation get ±3 of jitter; the depth follows the 2 × index
                // layout and the speed is 10 × CardSpeed.
                DealCard.ToBoard(card, "Card" + i, value,
                    BoardXPosition[i] + (Chance.NextDouble() * 6) - 3,
                    BoardYPosition[i] + (Chance.NextDouble() * 6) - 3,
                    (Chance.NextDouble() * 6) - 3,
                    VDeck.TotalCards + (i * 2), 10 * CardSpeed, i != 0,
                    paid ? RedTint : 0, paid ? GreenTint : 0, paid ? BlueTint : 0);
            }
            Cards.Get("Card" + i).CardValue = value;
            // Records that a hero card (value 0) appeared in this deal.
            if (VDeck.Cards[i] == 0)
            {
                newbusted = true;
            }
            // The running total adds card values until the first stacked card, then holds -1,
            // which AnimateOfferInfo shows as a bust mark.
            if (total >= 0)
            {
                total += VDeck.Cards[i];
            }
            if (VDeck.IsCardStacked(i))
            {
                total = -1;
                newstacked = true;
                PlaySound.Once("W_pairedCard");
                HighlightCard(i);
                // A stacked card matches its above-left card (i - row) or its above-right card (i
                // - row + 1). The first card dealt skips the above-left check and the last skips
                // the above-right check.
                if (i != startcard && VDeck.Cards[i] == VDeck.Cards[i - VGame.CurrentRow])
                {
                    HighlightCard(i - VGame.CurrentRow);
                }
                if (i != end && VDeck.Cards[i] == VDeck.Cards[i - VGame.CurrentRow + 1])
                {
                    HighlightCard(i - VGame.CurrentRow + 1);
                }
                Wait.Seconds(.1);
                Wait.UntilFinished();
            }
            else
            {
                Wait.Seconds(.1);
            }

            // For a two-card deal, the offer panel fades in after the first card.
            if (startcard + 1 == end && i == startcard)
            {
                IPubClip? offerClip = Clip("OfferInfo");
                if (offerClip is not null)
                {
                    Fade.In(offerClip, .5);
                }
            }
            if (startcard != end)
            {
                AnimateOfferInfo(total);
            }
        }

        // After a pairing: with a hero in the deal, the saviour sequence runs; without one, a
        // bonus on the row clears the pair highlights. Either way the previous row's bonus is
        // highlighted again, and the current row's always is.
        if (newstacked)
        {
            if (newbusted)
            {
                // HandsPlayed 0 marks the first hand, when these tutorial callbacks are added.
                if (VGame.HandsPlayed == 0)
                {
                    AddTutorialCallback();  // Callback for next step (player has busted to show preview of tutorial rules)
                }
                PlayKnightSaviorSequence(startcard, end);
                if (VGame.HandsPlayed == 0)
                {
                    AddTutorialCallback();  // Callback for final tutorial step when player gets jackpot
                }
                AnimateOfferInfo(VDeck.RowValue(VGame.CurrentRow));
            }
            else if (VDeck.RowBonus(VGame.CurrentRow) > 1)
            {
                for (int i = end; i >= 0; --i)
                {
                    if (Cards.Get("Card" + CardToMovieClip(i)).Stacked)
                    {
                        UnHighlightCard(i);
                    }
                }
                AnimateOfferInfo(VDeck.RowValue(VGame.CurrentRow));
            }
            HighlightBonusRow(VGame.CurrentRow - 1);
        }
        HighlightBonusRow(VGame.CurrentRow);

        if (startcard != end)
        {
            // The offer is finalised unless a pair appeared with neither a hero nor a row bonus.
            if (!newstacked || newbusted || VDeck.RowBonus(VGame.CurrentRow) > 1)
            {
                EndAnimateOfferInfo();
            }
        }
    }

    /// <summary>Animates the sweeping of the round's visible cards.</summary>
    public void SweepCards(GameLogic? game = null)
    {
        // Speed returns to normal, then every dealt card flies to the deck pile in descending
        // order, with the cheat card at the last index when one was used. Cards are stacked by
        // index and the shuffle sound waits for the "Sweep" group.
        if (NotMyTable(game) || VGame is null || VDeck is null)
        {
            return;
        }

        Action.RunOnce(this, ClearPlayerSpeedFactor);
        PlaySound.Once("W_clearCards");
        Action.RunOnce(this, ResetCardDepths);

        for (int i = VGame.CurrentCard + 1; i >= 0; --i)
        {
            int index = i;
            if (i == VGame.CurrentCard + 1)
            {
                if (!VGame.CheatUsed)
                {
                    continue;
                }
                index = VDeck.TotalCards - 1;
            }
            IPubClip? card = Card(index);
            if (card is not null)
            {
                SweepCard.ToDeck(card, "Card" + index, DeckXPosition + (Chance.NextDouble() * DeckPositionVariation),
                    DeckYPosition + (Chance.NextDouble() * DeckPositionVariation) + DeckOffset(index),
                    DeckAngle + (Chance.NextDouble() * DeckAngleVariation),
                    (15 + (Chance.NextDouble() * 2)) * CardSpeed, "Sweep");
            }
        }
        Wait.UntilFinished("Sweep");
        PlaySound.Once("W_shuffle");
    }

    /// <summary>Sets the playing/betting buttons to deal hands after the cards have been swept.</summary>
    public void SetButtonsAfterSweep(GameLogic game)
    {
        if (NotMyTable(game))
        {
            return;
        }
        // A short pause, then A offers a deal, B is hidden, Y gets its current label and the win
        // line is reset to 0.
        Wait.Seconds(.5);
        SetAllButtons(VGame!, "txtDealHand", string.Empty, YButtonText);
        SetWinAmount(VGame!, 0);
    }

    /// <summary>Animation when a player or the AIs busts.</summary>
    public void BustTheRow(GameLogic game)
    {
        if (NotMyTable(game))
        {
            return;
        }
        // The bust sound plays only for a player still in the hand, and so does resetting the win
        // line to 0.
        if (VPlayers[0].In)
        {
            PlaySound.Once("W_busted");
        }
        UpdateBonusState();
        UpdateAllPlayerStatusInfo();
        SetAllButtons(VGame!, "txtPlayAgain", string.Empty, YButtonText);
        if (VPlayers[0].In)
        {
            SetWinAmount(VGame!, 0);
        }
    }

    /// <summary>Animation when a player or the AIs hit a jackpot.</summary>
    public void HitTheJackpot(GameLogic game)
    {
        // Player slowdown is cleared and queued actions finish before the jackpot sequence.
        // Applause plays unless the player is out.
        if (NotMyTable(game))
        {
            return;
        }
        Action.RunOnce(this, ClearPlayerSpeedFactor);
        Wait.UntilFinished();
        Wait.Seconds(1.0);
        HighlightAllBonusRows();
        PlaySound.Once("W_jackpot");
        if (!VPlayers[0].Out)
        {
            PlaySound.Once("applause05_jackpot");
        }
    }

    /// <summary>Animates the hero cards that save a busted row.</summary>
    public void PlayKnightSaviorSequence(int startcard, int endcard)
    {
        // Each hero card in the range plays Saved, with its sound 0.05 s after the previous one.
        // Every other card pulses with Time = -(d × 50 × (1 + (d - 1) / 6) + 1300), where d is the
        // distance to the nearest hero: d = 1 gives -1350, d = 2 about -1417, d = 3 gives -1500.
        double spacedist = -1000;
        double next = Double.MaxValue;
        int count = 0;

        for (int i = startcard; i <= endcard; ++i)
        {
            if (VDeck!.Cards[i] == 0)
            {
                spacedist = i;
                int index = CardToMovieClip(i);
                SetCardAnimation(index, "Saved");
                PlaySound.Delayed("W_heroCardSave", count * .05);
                ++count;
            }
            else
            {
                // The next hero to the right is searched only when the current one has been
                // passed. When there is none, next becomes 1000, and spacedist stays -1000 until a
                // hero is seen, so a missing side never wins the Math.Min.
                if (i > next || next == Double.MaxValue)
                {
                    for (int j = i + 1; j <= endcard; ++j)
                    {
                        if (VDeck!.Cards[j] == 0)
                        {
                            next = j;
                            break;
                        }
                    }
                    if (i > next || next == Double.MaxValue)
                    {
                        next = 1000;
                    }
                }

                double cardind = Math.Min(i - spacedist, next - i);
                int cardindex = CardToMovieClip(i);

                IPubClip? card = Card(cardindex);
                if (card is not null)
                {
                    Scale nextanim = Scale.Up(card, 1.25, .15, 1, i);
                    nextanim.Time = -((cardind * 50 * (1 + ((cardind - 1) / 6.0))) + 1300);
                    Action.BlockOn(nextanim);
                    Scale.Down(card, 1.25, .15, 2, i);
                }
            }
        }
        // After 1.3 s every stacked card up to endcard is cleared. The saved sound plays only when
        // the highest stacked card lies inside the dealt range.
        Wait.Seconds(1.3);
        int stackcount = 0;
        for (int i = endcard; i >= 0; --i)
        {
            if (Cards.Get("Card" + CardToMovieClip(i)).Stacked)
            {
                UnHighlightCard(i);
                if (i >= startcard && stackcount == 0)
                {
                    PlaySound.Delayed("W_savedCard", 0);
                }
                ++stackcount;
            }
        }
    }

    /// <summary>Sets the playing/betting buttons to either play on or cash out.</summary>
    public void SetPushOnAndCashOutButtons(GameLogic game)
    {
        // Below the top row: A deals another row, B takes the win and the win line reads 0. At the
        // top row: A offers a new hand, B is hidden and the win line shows CashOutValue ×
        // SafetyStakes / 15.
        if (NotMyTable(game) || VGame is null || VDeck is null)
        {
            return;
        }
        SetButtonText("A", VGame.CurrentRow < VDeck.NumberOfRows ? "txtDealRow" : "txtPlayAgain");
        if (VGame.CurrentRow < VDeck.NumberOfRows)
        {
            SetWinAmount(VGame, 0);
            SetButtonText("B", "txtTakeWin");
        }
        else
        {
            SetWinAmount(VGame, VGame.CashOutValue * (VPlayers[0].SafetyStakes / 15.0));
            SetButtonText("B", string.Empty);
        }
        SetButtonText("Y", YButtonText);
    }

    /// <summary>Sets the amount player has staked on the round.</summary>
    public void SetBetAmount(GameLogic game, int amount)
    {
        if (NotMyTable(game))
        {
            return;
        }
        IPubClip? bettxt = Clip("BetInfo")?.GetChild("BetAmount");
        if (bettxt is not null)
        {
            SetText.LocWithVars(bettxt, "txtInfoAmount", Vars("CHIPS", amount));
        }
    }

    /// <summary>Sets the player's win amount on the round.</summary>
    public void SetWinAmount(GameLogic game, double amount)
    {
        if (NotMyTable(game))
        {
            return;
        }
        IPubClip? wintxt = Clip("BetInfo")?.GetChild("WinAmount");
        if (wintxt is not null)
        {
            SetText.LocWithVars(wintxt, "txtInfoAmount", Vars("CHIPS", amount));
        }
    }

    /// <summary>Sets all buttons at once - pass null for any not to assign.</summary>
    public void SetAllButtons(GameLogic game, string? buttonA, string? buttonB, string? buttonY, string? buttonX = null)
    {
        // A null argument leaves that button unchanged. X is passed on but SetButtonText never
        // shows it.
        if (NotMyTable(game))
        {
            return;
        }
        if (buttonA is not null)
        {
            SetButtonText("A", buttonA);
        }
        if (buttonB is not null)
        {
            SetButtonText("B", buttonB);
        }
        if (buttonX is not null)
        {
            SetButtonText("X", buttonX);
        }
        if (buttonY is not null)
        {
            SetButtonText("Y", buttonY);
        }
    }

    public void AddTutorialCallback(bool dontblock = false)
    {
    }

    /// <summary>Blocking tutorial step: shows the tutorial clip and waits for A.</summary>
    public void InsertTutorialCallback(bool dontblock = false)
    {
        // The first call creates the tutorial clip, resets the step to 0 and pauses for A. A
        // blocking call clears TutorialInputBlock, waits until DisplayTutorialDialog returns true,
        // blocks input again and fades the card out; a non-blocking call only starts the dialog.
        if (!Tutorial)
        {
            return;
        }
        IPubClip? foreground = Clip("foregroundclip");
        if (foreground is null)
        {
            return;
        }
        if (!TutorialDialog)
        {
            TutorialPauseUntilA = true;
            TutorialStep = 0;
            IPubClip? tutorial = foreground.AttachMovie("TutorialClip", "Tutorial", 1);
            if (tutorial is not null)
            {
                tutorial.X = 700;
                tutorial.Y = 425;
                tutorial.Alpha = 0.0f;
                tutorial.GotoAndStop(2);
            }
            TutorialDialog = true;
        }
        IPubClip? tutorialClip = foreground.GetChild("Tutorial");
        if (tutorialClip is null)
        {
            return;
        }

        Fade.In(tutorialClip!, .5);

        if (dontblock)
        {
            Action.RunUntilTrue(this, DisplayTutorialDialog);
        }
        else
        {
            Action.RunOnce(this, TutorialInputBlockOff);
            Action.BlockOn(Action.RunUntilTrue(this, DisplayTutorialDialog));
            Action.RunOnce(this, TutorialInputBlockOn);
            Action.BlockOn(Fade.Out(tutorialClip!, .5));
        }
    }

    public void TutorialInputBlockOn()
    {
        TutorialInputBlock = true;
    }

    public void TutorialInputBlockOff()
    {
        TutorialInputBlock = false;
    }

    /// <summary>Animates the deck preview at the start of a game.</summary>
    public void ClearShownDeck()
    {
        // The preview waits for a tutorial card, then, outside the tutorial and the final table,
        // stays up 2 s. Each card then moves to the pile, rotates to the pile angle and turns to
        // frame -1 partway through the move. DoneShowingDeck runs after all moves finish.
        InsertTutorialCallback();
        ShowingDeck = true;
        Wait.UntilFinished();
        if (!Tutorial && !TournamentFinalTable)
        {
            Wait.Seconds(2);
        }
        InsertTutorialCallback();
        Wait.Seconds(0.0);
        PlaySound.Once("W_clearCards");
        Action.RunOnce(this, ResetCardDepths);
        for (int i = 0; i < VDeck!.TotalCards; ++i)
        {
            IPubClip? card = Card(i);
            if (card is not null)
            {
                MoveTo movecard = MoveTo.Linear(card,
                    DeckXPosition + (Chance.NextDouble() * DeckPositionVariation),
                    DeckYPosition + (Chance.NextDouble() * DeckPositionVariation) + DeckOffset(i),
                    (15 + (Chance.NextDouble() * 2)) * CardSpeed, 2);
                Rotate.Synched(card, DeckAngle + (Chance.NextDouble() * DeckAngleVariation), movecard, 2);
                SetCardFrame(i, -1, movecard.TimeLeft() / 2000.0);
            }
        }
        Wait.UntilFinished();
        Action.RunOnce(this, DoneShowingDeck);
    }

    public void DoneShowingDeck()
    {
        // Clips beyond CardsShown are removed for good, so only the first 40 cards remain for
        // play.
        for (int i = CardsShown; i < VDeck!.TotalCards; ++i)
        {
            Card(i).RemoveMovieClip();
        }
        ShowingDeck = false;
        InsertTutorialCallback();
        InsertTutorialCallback();
        // This is reached from UpdateNonvisibleGames before GotoFinalTable is queued, so doubling
        // TournamentStartingChips here shows the value GotoFinalTable then stores.
        if (FinalTableAnims)
        {
            IPubClip? message = Clip("textmessage");
            if (message is not null)
            {
                IPubClip? createThat = message.GetChild("body");
                if (createThat is not null)
                {
                    SetText.LocWithVars(createThat, "txtMadeFinalTable", Vars("CHIPS", TournamentStartingChips * 2));
                }
                IPubClip? okthatscool = message.GetChild("button1")?.GetChild("label");
                if (okthatscool is not null)
                {
                    SetText.LocReplace(okthatscool, "txtContinue");
                }
                IPubClip? sowenow = message.GetChild("button1")?.GetChild("button");
                sowenow?.GotoAndStop("x");
                Fade.In(message, .5);
                PlaySound.Once("applause04_large");
            }
        }
    }

    /// <summary>Initializes the game view.</summary>
    public void FinishGameViewInit()
    {
        // The mask fade, the ready flag on VGame, the intro sound, the preview clear (skipped at
        // the final table) and PostGameViewInit are queued in that order.
        if (!Tournament || !TournamentFinalTable)
        {
            IPubClip? mask = Clip("BlackMask");
            if (mask is not null)
            {
                Fade.Out(mask, .5);
            }
        }
        if (VGame is not null)
        {
            Action.RunOnce(VGame, VGame.SetReadyToTrue);
        }
        PlaySound.Once("W_introFlourish");
        if (!Tournament || !TournamentFinalTable)
        {
            Action.RunOnce(this, ClearShownDeck);
        }
        Action.RunOnce(this, PostGameViewInit);
    }

    /// <summary>Post-initialization for the game view.</summary>
    public void PostGameViewInit()
    {
        UpdateAllPlayerInfo();
        SetAllButtons(VGame!, "txtDealHand", string.Empty, YButtonText);
        for (int i = 0; i < 5; ++i)
        {
            // Seat 0 is always shown; seats 1 to 4 only outside the tutorial and when AI seats
            // exist.
            if (!Tutorial && !NoSinglePlayerAIs || i <= 0)
            {
                IPubClip? name = Clip("Name" + i)?.GetChild("Label");
                if (name is not null)
                {
                    SetText.Replace(name, VPlayers[i].Name);
                }
                FadeSeat(i, true);
            }
        }
        IPubClip? bet = Clip("BetInfo");
        if (bet is not null)
        {
            Fade.In(bet, 1);
        }
        // The bet-change button is flagged for use whenever MaxBet exceeds 15, but is only faded
        // in outside the tutorial.
        if (MaxBet > 15)
        {
            if (!Tutorial)
            {
                IPubClip? lsb = Clip("LSbutton");
                IPubClip? lsbt = Clip("LSButtonText");
                if (lsb is not null)
                {
                    Fade.In(lsb, 1);
                }
                if (lsbt is not null)
                {
                    Fade.In(lsbt, 1);
                }
            }
            ShowLSButton = true;
        }
    }

    /// <summary>Advances the tutorial step and shows its card.</summary>
    public bool DisplayTutorialDialog(double ticks, object? callbackData, bool groupActive)
    {
        // RunUntilTrue polls this. While any pause flag is set, the current card is drawn once and
        // false keeps the wait going. Once GameLoop clears the flags, the step advances, the next
        // step's prompts set new pause flags, and true ends the wait.
        if (!TutorialPauseUntilA && !TutorialPauseUntilB && !TutorialPauseUntilLS)
        {
            TutorialStep += 1;
            if (Prompt(TutorialButtonA, TutorialStep).Length > 0)
            {
                TutorialPauseUntilA = true;
            }
            if (Prompt(TutorialButtonB, TutorialStep).Length > 0)
            {
                TutorialPauseUntilB = true;
            }
            if (Prompt(TutorialButtonLS, TutorialStep).Length > 0)
            {
                TutorialPauseUntilLS = true;
            }

            // A plain "continue" prompt marks the press as acknowledgement only, so GameLoop keeps
            // it from also dealing.
            TutorialIgnoreButtonPress = Prompt(TutorialButtonA, TutorialStep) == "txtContinue";
            TutorialDialogActive = false;
            return true;
        }
        else
        {
            if (!TutorialDialogActive)
            {
                DrawTutorialCard();
            }
            TutorialDialogActive = true;
            return false;
        }
    }

    /// <summary>
    /// Builds the tutorial step lists.
    /// </summary>
    public void InitTutorialData()
    {
        // Every one of the 50 steps starts with an A "continue" prompt and blank other prompts.
        // The sections below fill steps 0 to 24.
        TutorialTextList = new List<string>();
        TutorialHeaderList = new List<string>();
        TutorialButtonA = new List<string>();
        TutorialButtonB = new List<string>();
        TutorialButtonLS = new List<string>();
        TutorialButtonLT = new List<string>();

        for (int i = 0; i < TutorialSteps; ++i)
        {
            TutorialButtonA.Add("txtContinue");
            TutorialButtonB.Add(string.Empty);
            TutorialButtonLS.Add(string.Empty);
            TutorialButtonLT.Add(string.Empty);
            TutorialHeaderList.Add(string.Empty);
        }

        // Header takes the current step and Text moves on, so each header lands on the first text
        // of its section. Step 3 waits for a bet change, 16 for B, and 24, the last, offers B to
        // end and LT for the odds.
        int step = 0;
        Header(step, "txtTutorialHeader1");
        Text(step++, "txtTutorialSection1A");
        Text(step++, "txtTutorialSection1B");

        Header(step, "txtTutorialHeader2");
        Text(step++, "txtTutorialSection2A");
        TutorialButtonA[step] = string.Empty;
        TutorialButtonLS[step] = "txtChangeBet";
        Text(step++, "txtTutorialSection2B");
        Text(step++, "txtTutorialSection2C");

        Header(step, "txtTutorialHeader3");
        Text(step++, "txtTutorialSection3A");
        TutorialButtonA[step] = "txtDealHand";
        Text(step++, "txtTutorialSection3B");
        Text(step++, "txtTutorialSection3C");

        Header(step, "txtTutorialHeader4");
        Text(step++, "txtTutorialSection4A");
        TutorialButtonA[step] = "txtDealRow";
        Text(step++, "txtTutorialSection4B");
        Text(step++, "txtTutorialSection4C");

        Header(step, "txtTutorialHeader5");
        Text(step++, "txtTutorialSection5A");
        Text(step++, "txtTutorialSection5B");

        Header(step, "txtTutorialHeader6");
        TutorialButtonA[step] = "txtDealRow";
        Text(step++, "txtTutorialSection6A");
        Text(step++, "txtTutorialSection6B");

        Header(step, "txtTutorialHeader7");
        Text(step++, "txtTutorialSection7A");
        TutorialButtonA[step] = string.Empty;
        TutorialButtonB[step] = "txtTakeWin";
        Text(step++, "txtTutorialSection7B");
        Text(step++, "txtTutorialSection7C");

        Header(step, "txtTutorialHeader8");
        Text(step++, "txtTutorialSection8A");
        Text(step++, "txtTutorialSection8B");

        Header(step, "txtTutorialHeader9");
        Text(step++, "txtTutorialSection9A");
        Text(step++, "txtTutorialSection9B");

        Header(step, "txtTutorialHeader10");
        Text(step++, "txtTutorialSection10A");
        Text(step++, "txtTutorialSection10B");

        Header(step, "txtTutorialHeader11");
        TutorialButtonA[step] = string.Empty;
        TutorialButtonB[step] = "txtEndTutorial";
        TutorialButtonLT[step] = "txtTowerOdds";
        Text(step, "txtTutorialSection11A");

        // TutorialLastStep ends up as 24, so steps 25 to 49 are never shown.
        TutorialLastStep = step;
    }

    private void Header(int step, string id) => TutorialHeaderList[step] = id;
    /// <summary>
    /// The text list grows on demand, so it holds only as many entries as steps written.
    /// </summary>
    private void Text(int step, string id)
    {
        while (TutorialTextList.Count <= step)
        {
            TutorialTextList.Add(string.Empty);
        }
        TutorialTextList[step] = id;
    }
    /// <summary>
    /// Steps outside the list yield an empty prompt.
    /// </summary>
    private static string Prompt(List<string> list, int step)
        => step >= 0 && step < list.Count ? list[step] : string.Empty;

    /// <summary>
    /// A header selects frame 2 at y 425; no header selects frame 1 at y 700. The example image
    /// frame is the step + 1. When an LT prompt exists, the B graphic and label move 150 to the
    /// right.
    /// </summary>
    private void DrawTutorialCard()
    {
        IPubClip? overlayClip = Clip("foregroundclip")?.GetChild("Tutorial");
        if (overlayClip is null)
        {
            return;
        }
        string header = Prompt(TutorialHeaderList, TutorialStep);
        overlayClip.GotoAndStop(header.Length == 0 ? 1 : 2);
        overlayClip.X = 700;
        overlayClip.Y = header.Length == 0 ? 700 : 425;
        IPubClip? body = overlayClip.GetChild("TClip");
        if (body is null)
        {
            return;
        }
        body.GetChild("ExampleImages")?.GotoAndStop(TutorialStep + 1);
        if (header.Length != 0)
        {
            LocText(body.GetChild("TitleText"), header);
        }
        LocText(body.GetChild("TutorialText"), Prompt(TutorialTextList, TutorialStep));
        PromptButton(body, "A", Prompt(TutorialButtonA, TutorialStep));
        PromptButton(body, "B", Prompt(TutorialButtonB, TutorialStep));
        PromptButton(body, "LS", Prompt(TutorialButtonLS, TutorialStep));
        string lt = Prompt(TutorialButtonLT, TutorialStep);
        LocText(body.GetChild("LTButtonText")?.GetChild("StatusText"), lt);
        IPubClip? ltButton = body.GetChild("LTbutton");
        if (ltButton is not null)
        {
            ltButton.Alpha = lt.Length == 0 ? 0 : 100;
        }
        if (lt.Length == 0)
        {
            return;
        }
        IPubClip? bButton = body.GetChild("Bbutton");
        IPubClip? bText = body.GetChild("BButtonText");
        if (bButton is not null)
        {
            bButton.X += 150;
        }
        if (bText is not null)
        {
            bText.X += 150;
        }
    }

    /// <summary>
    /// The graphic shows only when the localised label ended up non-empty.
    /// </summary>
    private void PromptButton(IPubClip body, string button, string id)
    {
        IPubClip? text = body.GetChild(button + "ButtonText")?.GetChild("StatusText");
        LocText(text, id);
        IPubClip? graphic = body.GetChild(button == "LS" ? "LSbutton" : button + "button");
        if (graphic is not null)
        {
            graphic.Alpha = text is not null && text.Text.Length > 0 ? 100 : 0;
        }
    }

    /// <summary>Plays sounds when the AI's decide what they're going to do.</summary>
    public void PlayAIDecisionSound(GameLogic game, int position)
    {
    }

    /// <summary>Sets up and prepares the early callbacks, pre-initializers for action classes.</summary>
    public void PreAction()
    {
        // These are the counts passed to each action pool's Preallocate, queued in order by the
        // last CreateCardMovie.
        Action.Preallocate(25);
    }

    public void PreChipStack()
    {
        ChipStack.Preallocate(25);
    }

    public void PreAnimate()
    {
        Animate.Preallocate(TutorialSteps);
    }

    public void PreTint()
    {
        Tint.Preallocate(10);
    }

    public void PreWait()
    {
        Wait.Preallocate(20);
    }

    public void PreFade()
    {
        Fade.Preallocate(TutorialSteps);
    }

    public void PreMoveTo()
    {
        MoveTo.Preallocate(20);
    }

    public void PrePlaySound()
    {
        PlaySound.Preallocate(25);
    }

    public void PreSweepCard()
    {
        SweepCard.Preallocate(40);
    }

    public void PreRotate()
    {
        Rotate.Preallocate(25);
    }

    public void PreDealCard()
    {
        DealCard.Preallocate(40);
    }

    public void PreScale()
    {
        Scale.Preallocate(20);
    }

    public void PreSetText()
    {
        SetText.Preallocate(TutorialSteps);
    }

    public void PreSwitchCard()
    {
        SwitchCard.Preallocate(TutorialSteps);
    }

    /// <summary>
    /// A null game means the visible table, so calls without a game always proceed.
    /// </summary>
    private bool NotMyTable(GameLogic? game) => game is not null && game != VGame;

    /// <summary>
    /// Callers that start from a deck index map it through CardToMovieClip first.
    /// </summary>
    private static IPubClip? Card(int index) => Cards.Ref("Card" + index);

    private IPubClip? OfferText(string field) => Clip("OfferInfo")?.GetChild("TextClip")?.GetChild(field);

    /// <summary>
    /// The seat takes its total from the shared record. With a seat position, the chip total is
    /// written straight away and ChipsWon is zeroed.
    /// </summary>
    public void UpdateChipsForPlayer(TowerPlayer towerplayer, int? dontAnimatePlayerPosition = null)
    {
        Player? player = PlayerInfo.GetPlayer(towerplayer.ID);
        if (player is null)
        {
            return;
        }
        towerplayer.ChipsWon = player.Chips;
        towerplayer.Chips = player.Chips;
        if (dontAnimatePlayerPosition is not null)
        {
            towerplayer.ChipsWon = 0;
            LocText(Clip("ChipTotal" + dontAnimatePlayerPosition)?.GetChild("TextField"), "txtChipTotal", Vars("CHIPS", towerplayer.Chips));
        }
    }

    /// <summary>
    /// Chips are truncated toward zero (12.9 becomes 12), and the record is updated even in the
    /// tutorial.
    /// </summary>
    public void SetChipsForPlayer(TowerPlayer towerplayer, double chips, int? dontAnimatePlayerPosition = null)
    {
        towerplayer.ChipsWon = (int)chips;
        towerplayer.Chips = (int)chips;
        if (dontAnimatePlayerPosition is not null)
        {
            towerplayer.ChipsWon = 0;
            LocText(Clip("ChipTotal" + dontAnimatePlayerPosition)?.GetChild("TextField"), "txtChipTotal", Vars("CHIPS", towerplayer.Chips));
        }
        Player? player = PlayerInfo.GetPlayer(towerplayer.ID);
        if (player is not null)
        {
            player.Chips = (int)chips;
        }
    }

    /// <summary>
    /// Outside the tutorial the record gains the chips too, and outside tournaments its debt grows
    /// by the same amount.
    /// </summary>
    public void BuyChipsForPlayer(TowerPlayer towerplayer, double chips, int? dontAnimatePlayerPosition = null)
    {
        towerplayer.ChipsWon = (int)chips;
        towerplayer.Chips += (int)chips;
        if (dontAnimatePlayerPosition is not null)
        {
            towerplayer.ChipsWon = 0;
            LocText(Clip("ChipTotal" + dontAnimatePlayerPosition)?.GetChild("TextField"), "txtChipTotal", Vars("CHIPS", towerplayer.Chips));
        }
        if (Tutorial)
        {
            return;
        }
        Player? player = PlayerInfo.GetPlayer(towerplayer.ID);
        if (player is null)
        {
            return;
        }
        player.Chips += (int)chips;
        if (!Tournament)
        {
            player.Debt += (int)chips;
        }
    }

    /// <summary>
    /// A cash-out larger than the seat's chips is cut to the chips held, and the record loses that
    /// amount from both chips and debt.
    /// </summary>
    public void CashoutChipsForPlayer(TowerPlayer towerplayer, double chips, int? dontAnimatePlayerPosition = null)
    {
        if (chips > towerplayer.Chips)
        {
            chips = towerplayer.Chips;
        }
        towerplayer.Chips -= (int)chips;
        if (dontAnimatePlayerPosition is not null)
        {
            towerplayer.ChipsWon = 0;
            LocText(Clip("ChipTotal" + dontAnimatePlayerPosition)?.GetChild("TextField"), "txtChipTotal", Vars("CHIPS", towerplayer.Chips));
        }
        Player? player = PlayerInfo.GetPlayer(towerplayer.ID);
        if (player is null)
        {
            return;
        }
        player.Chips -= (int)chips;
        player.Debt -= (int)chips;
    }

    /// <summary>
    /// NetChips tracks the seat's net result. Tutorial wins stay off the record.
    /// </summary>
    public void WinChipsForPlayer(TowerPlayer towerplayer, double chips)
    {
        towerplayer.ChipsWon = (int)chips;
        towerplayer.Chips += (int)chips;
        towerplayer.NetChips += (int)chips;
        if (Tutorial)
        {
            return;
        }
        Player? player = PlayerInfo.GetPlayer(towerplayer.ID);
        if (player is not null)
        {
            player.Chips += (int)chips;
        }
    }

    /// <summary>
    /// A bet larger than the seat's chips is cut to the chips held, and tutorial bets stay off the
    /// record.
    /// </summary>
    public void BetChipsForPlayer(TowerPlayer towerplayer, double chips)
    {
        if (chips > towerplayer.Chips)
        {
            chips = towerplayer.Chips;
        }
        towerplayer.Chips -= (int)chips;
        towerplayer.NetChips -= (int)chips;
        if (Tutorial)
        {
            return;
        }
        Player? player = PlayerInfo.GetPlayer(towerplayer.ID);
        if (player is not null)
        {
            player.Chips -= (int)chips;
        }
    }

    /// <summary>
    /// No achievements are granted for hidden tables or the tutorial.
    /// </summary>
    public void AchievementEarnedWT(GameLogic game, string achievementname)
    {
        if (NotMyTable(game) || Tutorial)
        {
            return;
        }
        AchievementEarned(achievementname);
    }

    public void UpdateBonusState(GameLogic? game = null)
    {
        if (NotMyTable(game) || VGame is null || VDeck is null)
        {
            return;
        }

        IPubClip? rows = Clip("TotalBoxes");
        IPubClip? bustX = Clip("BustedRowX");
        // At row 1 the totals fade out from the top row down, 0.2 s apart, together with the bust
        // mark if it sits at the same height; then the offer panel fades.
        if (VGame.CurrentRow == 1)
        {
            // Fade all old bonus rows out
            double delay = 0.0;
            for (int i = VDeck.NumberOfRows; i >= 2; --i)
            {
                IPubClip? movie = rows?.GetChild("Total" + i);
                if (movie is not null)
                {
                    Action.Delay(Fade.Out(movie, .5), delay);
                    if (bustX is not null && movie.Y == bustX.Y)
                    {
                        Action.Delay(Fade.Out(bustX, .5), delay);
                    }
                }
                delay += .2;
            }
            IPubClip? tutOfferID = Clip("OfferInfo");
            if (tutOfferID is not null)
            {
                Fade.Out(tutOfferID, .5, 0);
            }
            return;
        }

        // The row payout is total × bonus × ante, where ante = SafetyStakes / 15 whenever Stakes
        // is non-zero and 1 otherwise.
        int total = VDeck.RowValue(VGame.CurrentRow);
        int bonus = VDeck.TotalBonus(VGame.CurrentRow);
        double ante = 1.0;
        if (VPlayers[0].Stakes != 0)
        {
            ante = VPlayers[0].SafetyStakes / 15.0;
        }
        IPubClip? currow = rows?.GetChild("Total" + VGame.CurrentRow);
        IPubClip? prevrow = rows?.GetChild("Total" + (VGame.CurrentRow - 1));
        bool busted = VDeck.RowIsBusted(VGame.CurrentRow);
        if (currow is not null)
        {
            IPubClip? textField = currow.GetChild("StatusText");
            // A busted row shows an X 50 to the right of its total box instead of an amount.
            if (busted)
            {
                if (textField is not null)
                {
                    SetText.Replace(textField, string.Empty);
                }
                if (bustX is not null)
                {
                    MoveTo.Instant(bustX, currow.X + 50, currow.Y);
                    Fade.In(bustX, .5);
                }
            }
            else if (textField is not null)
            {
                SetText.LocWithVars(textField, "txtStatusAmount", Vars("CHIPS", total));
            }
            Fade.In(currow, .5);
        }
        // From row 3 on, the previous row's total is refreshed and dimmed to 40.
        if (VGame.CurrentRow > 2 && prevrow is not null)
        {
            IPubClip? textField = prevrow.GetChild("StatusText");
            if (textField is not null)
            {
                SetText.LocWithVars(textField, "txtStatusAmount", Vars("CHIPS", VDeck.RowValue(VGame.CurrentRow - 1)));
            }
            Fade.Exact(prevrow, 40, .5);
        }

        IPubClip? offerOneID = OfferText("PaysText");
        IPubClip? offerTwoID = OfferText("TextMiddle");
        IPubClip? offerThreeID = OfferText("OfferText");
        IPubClip? offerBusted = Clip("OfferInfo")?.GetChild("BustedX");
        if (busted)
        {
            if (offerOneID is not null)
            {
                SetText.Replace(offerOneID, string.Empty, "OfferGroup");
            }
            if (offerTwoID is not null)
            {
                SetText.Replace(offerTwoID, string.Empty, "OfferGroup");
            }
            if (offerThreeID is not null)
            {
                SetText.Replace(offerThreeID, string.Empty, "OfferGroup");
            }
            if (offerBusted is not null)
            {
                Fade.InstantIn(offerBusted, "OfferGroup");
            }
        }
        else
        {
            if (offerOneID is not null)
            {
                if (bonus == 1)
                {
                    SetText.LocWithVars(offerOneID, "txtTotalPays", Vars("TOTAL", total), "OfferGroup");
                }
                else
                {
                    SetText.LocWithVars(offerOneID, "txtBonusPays", Vars("TOTAL", total, "BONUS", bonus), "OfferGroup");
                }
            }
            if (offerThreeID is not null)
            {
                SetText.LocWithVars(offerThreeID, "txtOfferAmount", Vars("CHIPS", total * bonus * ante), "OfferGroup");
            }
            if (offerTwoID is not null)
            {
                SetText.Replace(offerTwoID, string.Empty, "OfferGroup");
            }
            if (offerBusted is not null)
            {
                Fade.InstantOut(offerBusted, "OfferGroup");
            }
        }
    }

    /// <summary>
    /// This clears the three offer lines and hides the bust mark before a multi-card deal fills
    /// them card by card.
    /// </summary>
    public void StartAnimateOfferInfo()
    {
        foreach (string name in new string[] { "PaysText", "OfferText", "TextMiddle" })
        {
            IPubClip? offer = OfferText(name);
            if (offer is not null)
            {
                SetText.Replace(offer, string.Empty);
            }
        }
        IPubClip? bustedX = Clip("OfferInfo")?.GetChild("BustedX");
        if (bustedX is not null)
        {
            Fade.InstantOut(bustedX, "OfferGroup");
        }
    }

    /// <summary>
    /// The middle line shows the running total, with the previous row's bonus as a multiplier when
    /// it is not 1: 14 with bonus 3 shows "14x3". A negative total marks a pairing and shows the
    /// bust mark instead.
    /// </summary>
    public void AnimateOfferInfo(int total)
    {
        int bonus = VDeck!.TotalBonus(VGame!.CurrentRow - 1);
        IPubClip? offerTwoID = OfferText("TextMiddle");
        IPubClip? offerBusted = Clip("OfferInfo")?.GetChild("BustedX");
        if (total < 0)
        {
            if (offerTwoID is not null)
            {
                SetText.Replace(offerTwoID, string.Empty);
            }
            if (offerBusted is not null)
            {
                Fade.InstantIn(offerBusted, "OfferGroup");
            }
            return;
        }
        if (offerTwoID is not null)
        {
            SetText.LocWithVars(offerTwoID, "txtOfferAmount", Vars("CHIPS", bonus == 1
                ? total.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : total + "x" + bonus));
        }
        if (offerBusted is not null)
        {
            Fade.InstantOut(offerBusted, "OfferGroup");
        }
    }

    /// <summary>
    /// After a short wait in OfferGroup, a busted row stops here. Otherwise the text clip is
    /// squeezed, refilled with the payout lines and expanded back, its scale saved first so
    /// RestoreOfferScale can repair an interrupted squeeze. The flying-offer text gets the same
    /// payout.
    /// </summary>
    public void EndAnimateOfferInfo()
    {
        int total = VDeck!.RowValue(VGame!.CurrentRow);
        int bonus = VDeck.TotalBonus(VGame.CurrentRow);
        double ante = 1.0;
        if (VPlayers[0].Stakes != 0)
        {
            ante = VPlayers[0].SafetyStakes / 15.0;
        }
        Wait.Seconds(0.0);
        Wait.Seconds(.5, "OfferGroup");
        if (VDeck.RowIsBusted(VGame.CurrentRow))
        {
            return;
        }
        IPubClip? offerInfoClip = Clip("OfferInfo")?.GetChild("TextClip");
        if (offerInfoClip is null)
        {
            return;
        }
        OfferInfoScale = offerInfoClip.XScale;
        Action.BlockOn(Scale.Thin(offerInfoClip, 100, .3, 2, "OfferGroup"));
        IPubClip? offerOneID = OfferText("PaysText");
        IPubClip? offerThreeID = OfferText("OfferText");
        IPubClip? offerTwoID = OfferText("TextMiddle");
        if (offerOneID is not null)
        {
            if (bonus == 1)
            {
                SetText.LocWithVars(offerOneID, "txtTotalPays", Vars("TOTAL", total), "OfferGroup");
            }
            else
            {
                SetText.LocWithVars(offerOneID, "txtBonusPays", Vars("TOTAL", total, "BONUS", bonus), "OfferGroup");
            }
        }
        if (offerThreeID is not null)
        {
            SetText.LocWithVars(offerThreeID, "txtOfferAmount", Vars("CHIPS", total * bonus * ante), "OfferGroup");
        }
        if (offerTwoID is not null)
        {
            SetText.Replace(offerTwoID, string.Empty, "OfferGroup");
        }
        Action.BlockOn(Scale.Thick(offerInfoClip, 100, .3, 1, "OfferGroup"));
        IPubClip? animOfferText = Clip("OfferAnimating")?.GetChild("OfferText");
        if (animOfferText is not null)
        {
            SetText.LocWithVars(animOfferText, "txtOfferAmount", Vars("CHIPS", total * bonus * ante), "OfferGroup");
        }
        Wait.UntilFinished("OfferGroup");
    }

    public void UpdatePlayerChipInfo(int player)
    {
        // In the tutorial or without AIs only seat 0 updates; seats past the loaded list are
        // ignored.
        if ((Tutorial || NoSinglePlayerAIs) && player > 0 || player >= VPlayers.Count)
        {
            return;
        }
        IPubClip? chiptotal = Clip("ChipTotal" + player)?.GetChild("TextField");
        if (chiptotal is null)
        {
            return;
        }
        string id = "UpdateChipTotal" + player;
        // The chip stack animation blocks the queue, and banking uses the variant without
        // applause.
        Action.BlockOn(ChipsFromBanking
            ? ChipStack.NoApplause(chiptotal, player, VPlayers[player].Chips, VPlayers[player].Stakes, id)
            : ChipStack.Timed(chiptotal, player, VPlayers[player].Chips, VPlayers[player].Stakes, id));
    }

    /// <summary>
    /// This picks a localisation ID and amount for the seat: the stake at row 1, later the winnings
    /// (ChipsWon if out, else SafetyStakes). Seat 0 normally shows nothing, except jackpot or bonus
    /// messages. The result is cached in StatusText so an unchanged status is not animated again.
    /// </summary>
    public void UpdatePlayerStatusInfo(int player)
    {
        if (player >= VPlayers.Count || VPlayers[player].SeatEmpty || VGame is null || VDeck is null)
        {
            return;
        }
        IPubClip? status = Clip("Status" + player);
        if (status is null)
        {
            return;
        }
        double idmoney;
        string id;
        if (VGame.CurrentRow == 1)
        {
            idmoney = VPlayers[player].Stakes;
            id = "txtBetChips";
        }
        else
        {
            idmoney = VPlayers[player].Out ? Math.Abs(VPlayers[player].ChipsWon) : VPlayers[player].SafetyStakes;
            id = "txtWonChips";
        }
        if (player == 0)
        {
            id = string.Empty;
        }
        if (VDeck.RowIsBusted(VGame.CurrentRow))
        {
            if (VPlayers[player].In)
            {
                id = player == 0 ? string.Empty : "txtNPCBusted";
            }
            else if (!VPlayers[player].Out)
            {
                id = player == 0 ? string.Empty : "txtBetChips";
            }
        }
        else if (VPlayers[player].In)
        {
            if (player == 0)
            {
                id = string.Empty;
            }
            else if (VGame.CurrentRow != 1)
            {
                id = "txtBetChips";
            }
        }
        else if (!VPlayers[player].Out)
        {
            if (player == 0 && VGame.Jackpot)
            {
                id = "txtPlayerJackpot";
            }
            else if (player == 0 && VDeck.RowBonus(VGame.CurrentRow) > 1)
            {
                id = "txtPlayerBonus";
            }
            else if (player == 0)
            {
                id = string.Empty;
            }
            else
            {
                id = VGame.CurrentRow != 1 ? "txtBetChips" : "txtNPCDeal";
            }
        }
        // While HandOver is set, every AI seat shows the deal prompt.
        if (HandOver && player != 0)
        {
            id = "txtNPCDeal";
        }
        string newid = id == "txtPlayerBonus" ? LocString(id, Vars("MULT", VDeck.RowBonus(VGame.CurrentRow))) : LocString(id, Vars("CHIPS", idmoney));
        if (VPlayers[player].StatusText == newid)
        {
            return;
        }
        IPubClip? statusTextField = status.GetChild("StatusText");
        IPubClip? bustedX = status.GetChild("BustedX");
        IPubClip? textAnimation = Clip("TextAnimation");
        // Seat 0 messages flash large at 900, 650: 2× scale, or 1.5× for a bonus, shrunk by 8 /
        // length for texts over 8 characters, so 16 characters give 0.5. The reciprocal scale
        // afterwards undoes it.
        if (player == 0 && id.Length > 0)
        {
            double animval = 1.0;
            if (newid.Length > 8)
            {
                animval = 8.0 / (double)newid.Length;
            }
            if (id == "txtPlayerBonus")
            {
                Scale.Instant(status, 1.5 * animval);
                if (textAnimation is not null)
                {
                    Scale.Instant(textAnimation, 0.75);
                }
            }
            else
            {
                Scale.Instant(status, 2 * animval);
            }
            MoveTo.Instant(status, 900.0, 650.0);
            if (statusTextField is not null)
            {
                SetText.Replace(statusTextField, newid);
                SetText.Color(statusTextField, 0xFFFFFF);
            }
            if (textAnimation is not null)
            {
                Fade.InstantIn(textAnimation);
            }
            Fade.In(status, 0.3);
            if (textAnimation is not null)
            {
                Animate.Once(textAnimation, 0, 1.5);
            }
            Wait.Seconds(1.5);
            if (textAnimation is not null)
            {
                Fade.InstantOut(textAnimation);
                Animate.Instant(textAnimation, 1);
            }
            Action.BlockOn(Fade.Out(status, 1.0));
            if (id == "txtPlayerBonus")
            {
                Scale.Instant(status, 1.0 / (1.5 * animval));
                if (textAnimation is not null)
                {
                    Scale.Instant(textAnimation, 4.0 / 3.0);
                }
            }
            else
            {
                Scale.Instant(status, 1.0 / (2 * animval), 0);
            }
        }
        else if (player == 0)
        {
            // With no message, seat 0's status text is cleared.
            if (statusTextField is not null)
            {
                SetText.Replace(statusTextField, id);
            }
        }
        else
        {
            // AI seats squeeze, swap either the text or the bust mark, then expand, all in a group
            // named after the seat.
            string groupId = "Status" + player;
            Action.BlockOn(Scale.Thin(status, 100, .15, 2, groupId));
            if (id == "txtNPCBusted")
            {
                if (statusTextField is not null)
                {
                    SetText.LocReplace(statusTextField, id, groupId);
                    Fade.InstantOut(statusTextField, groupId);
                }
                if (bustedX is not null)
                {
                    Fade.InstantIn(bustedX, groupId);
                }
            }
            else
            {
                if (bustedX is not null)
                {
                    Fade.InstantOut(bustedX, groupId);
                }
                if (statusTextField is not null)
                {
                    Fade.InstantIn(statusTextField, groupId);
                    SetText.LocWithVars(statusTextField, id, Vars("CHIPS", idmoney), groupId);
                }
            }
            Action.BlockOn(Scale.Thick(status, 100, .15, 1, groupId));
        }
        VPlayers[player].StatusText = newid;
    }

    /// <summary>
    /// With statusonly, the chip stack animation is skipped.
    /// </summary>
    public void UpdatePlayerInfo(GameLogic game, int player, bool statusonly = false)
    {
        if (NotMyTable(game))
        {
            return;
        }
        if (statusonly)
        {
            UpdatePlayerStatusInfo(player);
        }
        else
        {
            UpdatePlayerChipInfo(player);
            UpdatePlayerStatusInfo(player);
        }
    }

    public void UpdateAllPlayerChipInfo(GameLogic? game = null)
    {
        if (NotMyTable(game))
        {
            return;
        }
        for (int i = 0; i < 5; ++i)
        {
            UpdatePlayerChipInfo(i);
        }
    }

    public void UpdateAllPlayerStatusInfo(GameLogic? game = null)
    {
        if (NotMyTable(game))
        {
            return;
        }
        for (int i = 0; i < 5; ++i)
        {
            UpdatePlayerStatusInfo(i);
        }
    }

    public void UpdateAllPlayerInfo(GameLogic? game = null)
    {
        if (NotMyTable(game))
        {
            return;
        }
        UpdateAllPlayerChipInfo();
        UpdateAllPlayerStatusInfo();
    }

    /// <summary>
    /// An empty text fades the field out and leaves its old contents in place.
    /// </summary>
    public void SetForegroundText(GameLogic game, string fieldname, string newtext)
    {
        if (NotMyTable(game))
        {
            return;
        }
        IPubClip? textField = Clip("foregroundclip")?.GetChild(fieldname);
        if (textField is null)
        {
            return;
        }
        if (newtext.Length == 0)
        {
            Fade.Out(textField, .5);
        }
        else
        {
            Fade.In(textField, .5);
            SetText.Replace(textField, newtext);
        }
    }

    /// <summary>
    /// Each seat's three stacks go to frame 21 with their shadows on frame 0, and its name and chip
    /// labels are hidden until FadeSeat shows them.
    /// </summary>
    private void ResetSeatChrome(int seat)
    {
        foreach (string suffix in new string[] { "A", "B", "C" })
        {
            IPubClip? stack = Clip("Stack" + seat + suffix);
            if (stack is not null)
            {
                stack.GotoAndStop(21);
                stack.GetChild("Shadow")?.GotoAndStop(0);
            }
        }
        Hide("Name" + seat);
        Hide("ChipTotal" + seat);
        Hide("ChipChange" + seat);
    }

    private void Hide(string name)
    {
        HideClip(Clip(name));
    }

    private static void HideClip(IPubClip? clip)
    {
        if (clip is not null)
        {
            clip.Alpha = 0.0f;
        }
    }

    private static void FadeOut(IPubClip? clip, double seconds, object? group = null)
    {
        if (clip is not null)
        {
            Fade.Out(clip, seconds, group);
        }
    }

    private static void FadeIn(IPubClip? clip, double seconds, object? group = null)
    {
        if (clip is not null)
        {
            Fade.In(clip, seconds, group);
        }
    }

    /// <summary>
    /// This writes raw text, without localisation, only when the child field exists.
    /// </summary>
    private static void SetIfPresent(IPubClip? parent, string child, string text)
    {
        IPubClip? field = parent?.GetChild(child);
        if (field is not null)
        {
            field.Text = text;
        }
    }
}
