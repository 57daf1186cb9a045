/*
 * Runs one Wizards Tower table. The constructor seats five players and shuffles. A hand then moves
 * through PlayHand, DealSecondRow and repeated PushOn calls, each dealing the next row of a
 * triangular card layout, until every seat has cashed out or a row busts. HandOver then settles
 * chips and reshuffles. Seat 0 is the human unless AIOnlyGame is set, and seats 1 to 4 decide one
 * at a time in AIUpdate, which SetReadyToTrue starts. Steps are chained through Action.RunOnce or
 * Action.RunDelayed in normal play, and called directly in an AI-only game.
 */
namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

using Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// Game flow and computer-player decisions for one Wizards Tower table. All random
/// rolls are routed through IPubRandom so a test can pin the seed and replay a hand.
/// </summary>
public sealed class GameLogic
{
    /// <summary>
    /// Seats are indexed 0 to 4 in Players, and every loop in this class walks exactly this count.
    /// </summary>
    private const int Seats = 5;
    /// <summary>
    /// Divisor for every payout: a seat wins CashOutValue times its SafetyStakes over 15, so a
    /// 45-chip stake on a row worth 30 pays 90.
    /// </summary>
    private const int StakeUnit = 15;

    /// <summary>
    /// Every roll in this class comes from here: AI stakes, push decisions, buy-in multiples and
    /// action delays.
    /// </summary>
    private readonly IPubRandom _random;

    /// <summary>
    /// Seats all five players, gives each a stack and AI stakes, then builds the deck and calls
    /// Shuffle. Shuffle runs last because it resets the row counters and may overwrite cards.
    /// </summary>
    public GameLogic(IWizardsTowerView gameview, int tableNum, int buyin, int rangeOfCards, int numberOfCards, int numberOfWarriors, int numberOfRows, IReadOnlyList<double> playTable, bool aiOnly, IPubRandom random)
    {
        _random = random;
        GameView = gameview;
        AIOnlyGame = aiOnly;
        if (AIOnlyGame)
            AutoPlay = true;

        MinimumChipBuyIn = buyin;

        Players = new List<TowerPlayer>(Seats);
        for (int i = 0; i < Seats; ++i)
        {
            Peldelix.Titles.Fable2.PubGames.Framework.Player? player;
            double chips = 0.0;

            // At a tournament final table, AI seats take preset roster entries. A seat past the
            // end of PresetAIList gets null and becomes a placeholder named PLAYER plus its index.
            if (GameView.TournamentFinalTable && i > 0)
            {
                player = (i < GameView.PresetAIList.Count) ? GameView.PlayerInfo.GetPlayer(GameView.PresetAIList[i]) : null;
            }
            else if (AIOnlyGame || i > 0)
            {
                player = GetNewAIPlayer();
            }
            else
            {
                player = GameView.PlayerInfo.GetPlayer(0);
            }

            Players.Add(
                player != null
                ? new TowerPlayer(player.ID, player.Name, 0, buyin, i)
                : new TowerPlayer(i, "PLAYER" + i.ToString(), 0, buyin, i));

            if (player != null)
            {
                // In a tournament the roster record's chips are zeroed, and the stack comes from
                // TournamentStartingChips instead.
                if (GameView.Tournament)
                    player.Chips = 0;
                chips = player.Chips;
            }

            if (GameView.Tournament)
            {
                chips = GameView.TournamentStartingChips;
            }
            else if (chips < GameView.EffectiveBuyIn)
            {
                // Outside tournaments, a roster stack below EffectiveBuyIn is replaced by the
                // shortfall; for example, 30 held against a buy-in of 100 gives 70. A stack at or
                // above the buy-in is kept as it is.
                chips = GameView.EffectiveBuyIn - chips;
            }

            if (!GameView.Tournament)
            {
                if (i != 0)
                {
                    // AI seats buy the base amount times a whole multiple: floor(r ×
                    // HighAIBuyInMultiple) added to LowAIBuyInMultiple.
                    GameView.BuyChipsForPlayer(
                        Players[i],
                        chips * (Math.Floor(_random.NextDouble() * GameView.HighAIBuyInMultiple) + GameView.LowAIBuyInMultiple),
                        i);
                }
                else if (!GameView.Tutorial)
                {
                    GameView.UpdateChipsForPlayer(Players[i], i);
                }
                else
                {
                    GameView.SetChipsForPlayer(Players[i], chips, i);
                }
            }
            else
            {
                GameView.SetChipsForPlayer(Players[i], chips, i);
            }

            if (i != 0 || AIOnlyGame)
            {
                // AI seats, and seat 0 too in an AI-only game, get random stakes now. The human's
                // stakes stay at the buy-in passed to TowerPlayer.
                SetAIStakes(i);
            }

            if (i == 0 && !AIOnlyGame)
            {
                GameView.UpdateBetAmountColor();
            }

            if (GameView.TournamentShootout && player != null)
            {
                player.Table = tableNum;
            }

            if (GameView.Tutorial || GameView.NoSinglePlayerAIs)
            {
                if (i > 0)
                {
                    // Tutorial and no-AI tables leave only seat 0 active. Marking the others Out
                    // with no chips makes every In/Out check skip them, and SeatEmpty keeps them
                    // Out across hands.
                    Players[i].SeatEmpty = true;
                    Players[i].Chips = 0;
                    Players[i].Out = true;
                }
            }
        }

        Deck = new DeckOfCards(rangeOfCards, numberOfCards, numberOfWarriors, numberOfRows, random);

        PlayTable = playTable;

        Shuffle();
    }

    public DeckOfCards Deck { get; }
    public IWizardsTowerView GameView { get; }
    public int MinimumChipBuyIn { get; }
    public IReadOnlyList<double> PlayTable { get; }
    public List<TowerPlayer> Players { get; }
    public bool AIOnlyGame { get; }
    public bool AutoPlay { get; set; }
    /// <summary>
    /// Index of the last card dealt; row n adds n cards, so after row 3 it is 1 + 2 + 3 - 1 = 5.
    /// </summary>
    public int CurrentCard { get; set; }
    public int CurrentRow { get; set; } = 1;
    public int CashOutValue { get; set; }
    public int CashOutCount { get; set; }
    /// <summary>
    /// Row at which seat 0 cashed out; 100 means it has not cashed out this hand.
    /// </summary>
    public int PlayerCashOutRow { get; set; } = 100;
    public bool ReadyToContinue { get; set; } = true;
    public int HandsPlayed { get; set; }
    public bool BurnCardUsed { get; set; }
    public bool CheatUsed { get; set; }
    public bool Jackpot { get; set; }
    public int CheatRange { get; set; } = 1;
    public int CheatTarget { get; set; }

    /// <summary>
    /// Reopens input after a step and, where needed, starts the AI loop.
    /// </summary>
    public void SetReadyToTrue()
    {
        if (CurrentRow == 1 && HandsPlayed > 0)
        {
            GameView.AddTutorialCallback(HandsPlayed == 2);
        }

        ReadyToContinue = true;
        if (!AIOnlyGame)
        {
            // The AI loop starts only once the human has acted on the current row, so AIs never
            // act before seat 0. The delay (0.5 + r) / 2 falls between 0.25 and 0.75 seconds.
            if (Players[0].In || Players[0].Out)
            {
                Action.RunDelayed(this, AIUpdate, (0.5 + _random.NextDouble()) / 2.0);
            }
        }
        else
        {
            AIUpdate();
        }
    }

    /// <summary>
    /// Starts a hand. Every undecided seat commits its stake, the first card is dealt, and
    /// DealSecondRow follows.
    /// </summary>
    public void PlayHand()
    {
        ReadyToContinue = false;

        // A negative CheatTarget is clamped to zero before the hand starts.
        if (CheatTarget < 0)
        {
            CheatTarget = 0;
        }

        GameView.SetAllButtons(this, "", "", "");

        for (int i = 0; i < Seats; ++i)
        {
            if (!Players[i].In && !Players[i].Out)
            {
                PlayHandPosition(i);
            }
        }

        GameView.DealCards(this, 0);

        if (HandsPlayed == 0)
        {
            GameView.AddTutorialCallback(false);
        }

        if (!AIOnlyGame)
        {
            Action.RunOnce(this, DealSecondRow);
        }
        else
        {
            DealSecondRow();
        }
    }

    /// <summary>
    /// Deals row 2 (cards 1 and 2) and prices cashing out at row value times total bonus. Clearing
    /// In afterwards makes every seat decide again on this row.
    /// </summary>
    public void DealSecondRow()
    {
        CurrentRow = 2;
        CurrentCard += CurrentRow;
        GameView.DealCards(this, 1, CurrentRow);
        CashOutValue = Deck.RowValue(CurrentRow) * Deck.TotalBonus(CurrentRow);
        GameView.SetWinAmount(this, 0.0);
        GameView.SetAllButtons(this, "txtDealRow", "txtTakeWin", GameView.YButtonText);
        GameView.UpdateBonusState(this);
        ClearAllPlayersInStatus();
        GameView.UpdateAllPlayerStatusInfo(this);
        if (!AIOnlyGame)
        {
            Action.RunOnce(this, SetReadyToTrue);
        }
        else
        {
            ReadyToContinue = true;
        }

        if (HandsPlayed == 0)
        {
            GameView.InsertTutorialCallback(false);
            GameView.InsertTutorialCallback(false);
            GameView.InsertTutorialCallback(false);
        }
    }

    /// <summary>
    /// Resolves the current row's decisions, then deals and prices the next row, handling a bust,
    /// the burn card and the jackpot.
    /// </summary>
    public void PushOn()
    {
        ReadyToContinue = false;

        for (int i = 0; i < Seats; ++i)
        {
            if (!Players[i].In && !Players[i].Out)
            {
                // Undecided seat 0 always pushes on when AutoPlay is off. Other seats, and seat 0
                // under AutoPlay, ask DoesAIPlayerPush and otherwise cash out.
                if ((i == 0 && AutoPlay == false) || DoesAIPlayerPush(i))
                {
                    PushOnPosition(i);
                }
                else
                {
                    CashOutPosition(i);
                }
            }
        }

        if (!Players[0].Out)
        {
            GameView.SetAllButtons(this, "", "", "");
        }

        // The tutorial's third hand halts at row 5 without dealing further, leaving
        // ReadyToContinue false.
        if (GameView.Tutorial && HandsPlayed == 2 && CurrentRow == 5)
        {
            return;
        }
        else
        {
            CurrentRow++;
            CurrentCard += CurrentRow;

            // Advancing the row first makes CurrentCard the new row's last index, so the first
            // card of the row is CurrentCard + 1 - CurrentRow. For example, row 3 spans cards 3 to
            // 5.
            GameView.DealCards(this, (CurrentCard + 1) - CurrentRow, CurrentCard);

            if (Deck.RowIsBusted(CurrentRow))
            {
                if (AttemptToCheat())
                {
                    CheatUsed = Deck.ExecuteCheat(CurrentCard);
                    GameView.AnimateTheCheatCard(this);
                }
                else if (BurnCardUsed == false)
                {
                    if (HandsPlayed == 0)
                    {
                        GameView.InsertTutorialCallback(false);
                        GameView.InsertTutorialCallback(false);
                    }

                    BurnCardUsed = Deck.UseBurnCard(CurrentRow);
                    GameView.AnimateTheBurnCard(this);
                }

                // The row is checked again because the burn card may not clear the bust. A row
                // still busted ends the step here, leaving CashOutValue at the previous row's
                // value and skipping the jackpot check.
                if (Deck.RowIsBusted(CurrentRow))
                {
                    GameView.BustTheRow(this);
                    if (!AIOnlyGame)
                    {
                        Action.RunOnce(this, SetReadyToTrue);
                    }
                    else
                    {
                        ReadyToContinue = true;
                    }
                    return;
                }
            }

            CashOutValue = Deck.RowValue(CurrentRow) * Deck.TotalBonus(CurrentRow);
            if (Players[0].In)
            {
                GameView.SetPushOnAndCashOutButtons(this);
            }
            GameView.UpdateBonusState(this);

            // Reaching the final row without having used the burn card prices the hand at the
            // jackpot value instead of the row value.
            if (CurrentRow == Deck.NumberOfRows && BurnCardUsed == false)
            {
                WizardsTower.DebugToScreen("Player0.In = " + Players[0].In);
                CashOutValue = Deck.JackpotValue() * Deck.TotalBonus(CurrentRow);
                if (HandsPlayed == 1)
                {
                    GameView.AddTutorialCallback(false);
                }

                GameView.HitTheJackpot(this);
                WizardsTower.DebugToScreen("Player0.In = " + Players[0].In);
                // Jackpot is flagged only when seat 0 is still In, and it is consumed and cleared
                // further down in this same call.
                if (Players[0].In)
                {
                    Jackpot = true;
                }
            }

            ClearAllPlayersInStatus();
            GameView.UpdateAllPlayerStatusInfo(this);

            if (Jackpot)
            {
                WizardsTower.DebugToScreen("Jackpot = true");
                // The human's shown win uses the same formula as CashOutPosition: CashOutValue ×
                // SafetyStakes / 15.
                GameView.SetWinAmount(this, ((double)CashOutValue * Players[0].SafetyStakes) / StakeUnit);
                Action.RunOnce(this, JackpotAchievement);
                Jackpot = false;

                if (HandsPlayed == 1)
                {
                    GameView.AddTutorialCallback(false);
                }
            }

            if (!AIOnlyGame)
            {
                Action.RunOnce(this, SetReadyToTrue);
            }
            else
            {
                ReadyToContinue = true;
            }

            if (HandsPlayed == 0 && CurrentRow == 2)
            {
                GameView.InsertTutorialCallback(false);
                GameView.InsertTutorialCallback(false);
                GameView.InsertTutorialCallback(false);
            }
            if (HandsPlayed == 0 && CurrentRow == 3)
            {
                GameView.InsertTutorialCallback(false);
                GameView.InsertTutorialCallback(false);
            }
            if (HandsPlayed == 0 && CurrentRow == 4)
            {
                GameView.InsertTutorialCallback(false);
                GameView.InsertTutorialCallback(false);
                GameView.InsertTutorialCallback(false);
            }
            if (HandsPlayed == 1 && CurrentRow == 3)
            {
                GameView.InsertTutorialCallback(false);
                GameView.InsertTutorialCallback(false);
            }
            if (HandsPlayed == 1 && CurrentRow == 8)
            {
                GameView.InsertTutorialCallback(false);
            }
            if (HandsPlayed == 2 && CurrentRow == 5)
            {
                GameView.InsertTutorialCallback(false);
                GameView.InsertTutorialCallback(false);
            }
        }
    }

    public void JackpotAchievement()
    {
        GameView.AchievementEarnedWT(this, "WT_Jackpot");
    }

    /// <summary>
    /// Cashes out every undecided seat that does not choose to push. If any seat remains in, play
    /// continues with PushOn; otherwise the buttons offer another hand.
    /// </summary>
    public void CashOut()
    {
        ReadyToContinue = false;

        // Stays true only if no seat is In after this pass; a seat that decides to push here sets
        // it false.
        bool playersAreAllCashingOut = true;
        for (int i = 0; i < Seats; ++i)
        {
            if (Players[i].In)
            {
                playersAreAllCashingOut = false;
            }
            else if (!Players[i].Out)
            {
                if ((i == 0 && AutoPlay == false) || DoesAIPlayerPush(i) == false)
                {
                    CashOutPosition(i);
                }
                else
                {
                    PushOnPosition(i);
                    playersAreAllCashingOut = false;
                }
            }
        }

        // With any seat still in, the hand goes on to the next row, except in the tutorial, which
        // ends the hand here.
        if (!playersAreAllCashingOut && !GameView.Tutorial)
        {
            PushOn();
            return;
        }

        GameView.SetAllButtons(this, "txtPlayAgain", "", GameView.YButtonText);

        if (!AIOnlyGame)
        {
            Action.RunOnce(this, SetReadyToTrue);
        }
        else
        {
            ReadyToContinue = true;
        }
    }

    /// <summary>
    /// Ends a hand: it settles stakes and stacks, replaces broke or empty AI seats, clears the
    /// table and reshuffles. Settling and reshuffling run only if the hand got past row 1.
    /// </summary>
    public void HandOver()
    {
        // Seat 0 that is still not Out at hand end is credited here; a seat 0 that cashed out
        // earlier was handled in CashOutPosition.
        if (!Players[0].Out && !AIOnlyGame && !GameView.Tournament)
        {
            GameView.IncrementSkillRating(Players[0].SafetyStakes);
        }

        ReadyToContinue = false;
        GameView.HandOver = true;
        HandsPlayed++;
        CashOutCount = 0;

        GameView.UpdateCashoutMarkers(this, 1, 0, false);
        GameView.UpdateTextGlow(this, 1);
        GameView.SetAllButtons(this, "", "", "");

        if (CurrentRow > 1)
        {
            for (int i = 0; i < Seats; ++i)
            {
                if (i > 0 || AutoPlay || GameView.Tournament)
                {
                    // Stakes drop by whole buy-in units until affordable. For example, 25 chips
                    // with stakes of 40 and a buy-in of 10 gives 30, then 20.
                    while (Players[i].Chips < Players[i].Stakes)
                    {
                        Players[i].Stakes -= MinimumChipBuyIn;
                    }
                }

                // && binds first, so this reads i > 0 || (AutoPlay && !Tutorial); AI seats always
                // get fresh stakes.
                if (i > 0 || AutoPlay && !GameView.Tutorial)
                {
                    SetAIStakes(i);
                }

                // A seat that cannot cover the minimum is handled here. The human is restocked
                // under AutoPlay outside tournaments. A broke AI is cashed out and its seat
                // emptied. A seat that was already empty gets a new AI at the next hand over.
                if (Players[i].Chips < MinimumChipBuyIn)
                {
                    if (i == 0)
                    {
                        if (AutoPlay && !GameView.Tournament)
                        {
                            GameView.BuyChipsForPlayer(Players[i], GameView.EffectiveBuyIn);
                            Players[i].Stakes = MinimumChipBuyIn;
                            GameView.UpdatePlayerInfo(this, i, false);
                        }
                    }
                    else
                    {
                        if (Players[i].SeatEmpty && !GameView.Tournament && !GameView.Tutorial && !GameView.NoSinglePlayerAIs)
                        {
                            Players[i].SeatEmpty = false;
                            var player = GetNewAIPlayer();
                            if (player != null)
                            {
                                // The previous roster entry is unseated before the seat takes the
                                // new player's ID and name; SetName also re-derives the
                                // personality.
                                GameView.PlayerInfo.UnseatPlayer(Players[i].ID);
                                Players[i].SetName(player.ID, player.Name);
                            }

                            GameView.PlayerEnters(this, i);
                            GameView.BuyChipsForPlayer(Players[i], GameView.EffectiveBuyIn * (Math.Floor(_random.NextDouble() * GameView.HighAIBuyInMultiple) + GameView.LowAIBuyInMultiple));
                            SetAIStakes(i);
                        }
                        else
                        {
                            GameView.CashoutChipsForPlayer(Players[i], Players[i].Chips, i);
                            Players[i].SeatEmpty = true;
                            GameView.PlayerExits(this, i);
                        }

                        GameView.UpdatePlayerInfo(this, i, false);
                    }
                }
            }

            GameView.SetBetAmount(this, Players[0].Stakes);
            GameView.SetWinAmount(this, 0.0);
            GameView.SweepCards(this);
            ClearAllPlayersInStatus();
            ClearAllPlayersOutStatus();
            GameView.UpdateAllPlayerStatusInfo(this);

            if (!AIOnlyGame)
            {
                Action.RunOnce(this, Shuffle);
            }
            else
            {
                Shuffle();
            }

            GameView.SetButtonsAfterSweep(this);

            GameView.HandOver = false;
        }
    }

    /// <summary>
    /// Resets all per-hand state and reshuffles the deck. It then applies any scripted cards from
    /// StackedDeck and any AutoJackpot, AutoBonus or AutoUltimate layout.
    /// </summary>
    public void Shuffle()
    {
        GameView.NoPlayerBets = false;
        CurrentCard = 0;
        CurrentRow = 1;
        CashOutValue = 0;
        PlayerCashOutRow = 100;
        BurnCardUsed = false;
        CheatUsed = false;
        Deck.Shuffle();

        int burnedCards = 0;
        int position = 0;
        // Negative entries in StackedDeck separate per-hand scripts, and for hand N the copy
        // starts just after the Nth separator. For example, [3,5,-1,7,2,-1] on the second hand
        // (HandsPlayed 1) starts at index 3 and stacks 7 and 2. With fewer separators than hands,
        // copying starts after the last one found.
        if (HandsPlayed > 0)
        {
            for (int i = 0; i < GameView.StackedDeck.Count; ++i)
            {
                if (GameView.StackedDeck[i] < 0)
                {
                    position = i + 1;
                    ++burnedCards;
                    if (burnedCards == HandsPlayed)
                    {
                        break;
                    }
                }
            }
        }

        // Copying stops at the next separator or when the deck is full. Cards beyond the script
        // keep their shuffled values.
        for (int i = position; i < GameView.StackedDeck.Count && i - position < Deck.Cards.Count; ++i)
        {
            if (GameView.StackedDeck[i] < 0)
            {
                break;
            }

            Deck.Cards[i - position] = GameView.StackedDeck[i];
        }

        if (GameView.AutoJackpot)
        {
            // Card values count up and wrap past RangeOfCards; with a range of 3 the deck reads
            // 0,1,2,3,0,1,...
            int lastCardValue = 0;
            for (int i = 0; i < Deck.Cards.Count; ++i)
            {
                Deck.Cards[i] = lastCardValue % (Deck.RangeOfCards + 1);
                lastCardValue++;
            }
        }

        if (GameView.AutoBonus)
        {
            // Walks the triangle (row n holds n cards) and fills every card of row (HandsPlayed %
            // NumberOfCards) + 2 with (HandsPlayed % RangeOfCards) + 1. On the first hand, row 2
            // becomes all 1s.
            int nextRow = 1;
            int spacesInRow = 0;
            for (int i = 0; i < Deck.Cards.Count; ++i)
            {
                spacesInRow++;
                if (nextRow == (HandsPlayed % Deck.NumberOfCards) + 2)
                {
                    Deck.Cards[i] = (HandsPlayed % Deck.RangeOfCards) + 1;
                }

                if (spacesInRow >= nextRow)
                {
                    nextRow++;
                    spacesInRow = 0;
                }
            }
        }

        if (GameView.AutoUltimate)
        {
            // Gives every card in row n the value n - 1 (0; 1,1; 2,2,2; ...). It stops once the
            // value passes RangeOfCards, leaving later cards shuffled.
            int lastCardValue = 0;
            int spacesInRow = 0;
            for (int i = 0; i < Deck.Cards.Count; ++i)
            {
                spacesInRow++;
                Deck.Cards[i] = lastCardValue;
                if (spacesInRow > lastCardValue)
                {
                    lastCardValue++;
                    spacesInRow = 0;
                }

                if (lastCardValue > Deck.RangeOfCards)
                {
                    break;
                }
            }
        }

        GameView.UpdateBonusState(this);
        if (HandsPlayed >= 1)
        {
            GameView.InsertTutorialCallback(false);
            if (GameView.Tutorial && HandsPlayed == 2)
            {
                // The tutorial's third hand fixes the human's stake at 60.
                Players[0].Stakes = 60;
                GameView.SetBetAmount(this, Players[0].Stakes);
            }
        }

        if (!AIOnlyGame)
        {
            Action.RunOnce(this, SetReadyToTrue);
        }
        else
        {
            ReadyToContinue = true;
        }
    }

    /// <summary>
    /// Commits a seat's stake for the hand and marks it In; seats already In or Out are ignored.
    /// SafetyStakes freezes the bet that every later payout for the hand uses, even if Stakes
    /// changes.
    /// </summary>
    public void PlayHandPosition(int position)
    {
        if (Players[position].In || Players[position].Out)
        {
            return;
        }

        if (position == 0)
        {
            // Set when seat 0 places its stake; Shuffle clears it.
            GameView.NoPlayerBets = true;
        }

        Players[position].SafetyStakes = Players[position].Stakes;
        GameView.BetChipsForPlayer(Players[position], Players[position].SafetyStakes);
        Players[position].In = true;

        // Only a stake of at least the minimum counts as a hand played for that seat.
        if (Players[position].SafetyStakes >= MinimumChipBuyIn)
        {
            Players[position].HandsPlayed++;
        }

        GameView.UpdatePlayerInfo(this, position, false);
    }

    /// <summary>
    /// Keeps an undecided seat in for the next row; seats already In or Out are ignored.
    /// </summary>
    public void PushOnPosition(int position)
    {
        if (Players[position].In || Players[position].Out)
        {
            return;
        }

        Players[position].In = true;

        GameView.UpdatePlayerInfo(this, position, true);
    }

    /// <summary>
    /// Pays an undecided seat CashOutValue × SafetyStakes / 15 and marks it Out for the rest of the
    /// hand. For seat 0 it also records the row, updates the buttons and the shown win, and may
    /// raise the skill rating.
    /// </summary>
    public void CashOutPosition(int position)
    {
        if (Players[position].In || Players[position].Out)
        {
            return;
        }

        // CashOutCount counts only occupied seats and feeds the marker drawn at the current row.
        if (Players[position].SeatEmpty == false)
        {
            CashOutCount++;
        }

        GameView.UpdateCashoutMarkers(this, CurrentRow, CashOutCount, position == 0);

        if (position == 0)
        {
            GameView.UpdateTextGlow(this, CurrentRow);
            PlayerCashOutRow = CurrentRow;
        }

        GameView.WinChipsForPlayer(Players[position], CashOutValue * (Players[position].SafetyStakes / (double)StakeUnit));
        Players[position].Out = true;

        GameView.UpdatePlayerInfo(this, position, false);

        if (position == 0)
        {
            if (AllPlayersHaveCashedOut() == false)
            {
                GameView.SetAllButtons(this, "txtSkipAhead", "", GameView.YButtonText);
            }
            GameView.SetWinAmount(this, ((double)CashOutValue * Players[position].SafetyStakes) / StakeUnit);
        }

        // Skill rating rises only when the human cashes out of an unbusted row, outside AI-only
        // and tournament play.
        if (!Deck.RowIsBusted(CurrentRow) && !AIOnlyGame && !GameView.Tournament)
        {
            if (position == 0)
            {
                GameView.IncrementSkillRating(Players[position].SafetyStakes);
            }
        }
    }

    /// <summary>
    /// Empty seats count as cashed out because they stay Out.
    /// </summary>
    public bool AllPlayersHaveCashedOut()
    {
        for (int i = 0; i < Seats; ++i)
        {
            if (!Players[i].Out)
            {
                return false;
            }
        }

        return true;
    }

    public void ClearAllPlayersInStatus()
    {
        for (int i = 0; i < Seats; ++i)
        {
            Players[i].In = false;
        }
    }

    public void ClearAllPlayersOutStatus()
    {
        for (int i = 0; i < Seats; ++i)
        {
            // Empty seats keep Out so they never take part. ChipsWon is reset for every seat.
            if (!Players[i].SeatEmpty)
            {
                Players[i].Out = false;
            }

            Players[i].ChipsWon = 0;
        }
    }

    /// <summary>
    /// Picks a seat's stakes from a weighted roll in buy-in units, then caps the bet by
    /// personality, by MaxBet and to whole buy-in multiples.
    /// </summary>
    public void SetAIStakes(int p)
    {
        // The roll runs 1 to 100. Timid subtracts 55, so its roll tops out at 45 and the ladder
        // below gives it at most 3 units.
        double strategy = Math.Floor(_random.NextDouble() * 100.0) + 1.0;
        if (Players[p].Personality == TowerPlayer.PersonalityTimid)
        {
            strategy -= 55.0;
        }

        int stakes;
        // The ladder maps the roll to buy-in units; for example, 72 gives 6 and any roll above 95
        // gives 10.
        if (strategy <= 25.0)
        {
            stakes = 1;
        }
        else if (strategy <= 40.0)
        {
            stakes = 2;
        }
        else if (strategy <= 50.0)
        {
            stakes = 3;
        }
        else if (strategy <= 60.0)
        {
            stakes = 4;
        }
        else if (strategy <= 70.0)
        {
            stakes = 5;
        }
        else if (strategy <= 80.0)
        {
            stakes = 6;
        }
        else if (strategy <= 85.0)
        {
            stakes = 7;
        }
        else if (strategy <= 90.0)
        {
            stakes = 8;
        }
        else if (strategy <= 95.0)
        {
            stakes = 9;
        }
        else
        {
            stakes = 10;
        }

        double betAmount = MinimumChipBuyIn * stakes;

        // Smart caps the bet at half its chips, and Cautious and Timid at a fifth; Aggressive is
        // not capped.
        if (Players[p].Personality == TowerPlayer.PersonalitySmart && betAmount > Players[p].Chips * 0.5)
        {
            betAmount = Players[p].Chips * 0.5;
        }
        else if (Players[p].Personality == TowerPlayer.PersonalityCautious && betAmount > Players[p].Chips * 0.2)
        {
            betAmount = Players[p].Chips * 0.2;
        }
        else if (Players[p].Personality == TowerPlayer.PersonalityTimid && betAmount > Players[p].Chips * 0.2)
        {
            betAmount = Players[p].Chips * 0.2;
        }

        // Rounds down to a multiple of the buy-in. For example, with a buy-in of 10, 6 units (60)
        // for a Cautious seat with 200 chips is capped at 40, giving stakes of 40.
        Players[p].Stakes = (int)Math.Floor(betAmount / MinimumChipBuyIn) * MinimumChipBuyIn;

        if (Players[p].Stakes > GameView.MaxBet)
        {
            Players[p].Stakes = GameView.MaxBet;
        }
        else if (Players[p].Stakes < MinimumChipBuyIn && Players[p].Chips >= MinimumChipBuyIn)
        {
            // A cap that rounds to zero is raised back to the minimum when the seat can afford it;
            // otherwise stakes stay below the minimum.
            Players[p].Stakes = MinimumChipBuyIn;
        }
    }

    /// <summary>
    /// Checks seats 1 to 4 only; seat 0 is never counted.
    /// </summary>
    public bool AnyUndecidedAIs()
    {
        for (int i = 1; i < Seats; ++i)
        {
            if (!Players[i].In && !Players[i].Out)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Decides whether a seat stays in for another row, comparing a randomized,
    /// personality-specific estimate against a PlayTable threshold or against StakeUnit.
    /// </summary>
    public bool DoesAIPlayerPush(int position)
    {
        // On the last row there is nothing left to push for, so every seat cashes out.
        if (CurrentRow == Deck.NumberOfRows)
        {
            return false;
        }

        // Rows 1 and 2 both map to PlayTable entry 0, row n to entry n - 2, and a used burn card
        // shifts to a second block 8 entries later. For example, row 5 reads entry 3, or entry 11
        // after a burn.
        int tableRow = (CurrentRow - 2) < 0 ? 0 : CurrentRow - 2;
        if (BurnCardUsed)
        {
            tableRow += 8;
        }

        // Outside the table the value is NaN. Any comparison with NaN is false, so Aggressive and
        // Smart seats then cash out.
        double value = tableRow >= 0 && tableRow < PlayTable.Count ? PlayTable[tableRow] : double.NaN;

        double rowDecision;
        if (Players[position].Personality == TowerPlayer.PersonalityAggressive || GameView.Tutorial)
        {
            // Aggressive draws a factor in (0.25, 0.75], divided by the total bonus; after a burn
            // it is (0.25, 1.0] with no division. It pushes if factor × row value is under the
            // threshold.
            rowDecision = 0.75 - (_random.NextDouble() * 0.5);
            if (BurnCardUsed)
            {
                rowDecision = 1.0 - (_random.NextDouble() * 0.75);
            }
            else
            {
                rowDecision /= Deck.TotalBonus(CurrentRow);
            }

            rowDecision *= Deck.RowValue(CurrentRow);
            if (GameView.Tutorial)
            {
                // The tutorial forces a fixed 5.0, so its push depends only on the table entry.
                rowDecision = 5.0;
            }

            if (rowDecision < value)
            {
                return true;
            }
        }
        else if (Players[position].Personality == TowerPlayer.PersonalityCautious)
        {
            // Cautious pushes while factor × row value × bonus stays under 15. For example, a row
            // worth 12 with bonus 1 and factor 0.75 gives 9, so it pushes.
            rowDecision = 1.0 - (_random.NextDouble() * 0.5);
            if (BurnCardUsed)
            {
                rowDecision *= 1.5;
            }

            rowDecision *= Deck.RowValue(CurrentRow) * Deck.TotalBonus(CurrentRow);
            if (rowDecision < StakeUnit)
            {
                return true;
            }
        }
        else if (Players[position].Personality == TowerPlayer.PersonalityTimid)
        {
            // Timid uses a narrower factor in (0.75, 1.0], so it needs a lower row value than
            // Cautious to keep pushing.
            rowDecision = 1.0 - (_random.NextDouble() * 0.25);
            if (BurnCardUsed)
            {
                rowDecision *= 1.5;
            }

            rowDecision *= Deck.RowValue(CurrentRow) * Deck.TotalBonus(CurrentRow);
            if (rowDecision < StakeUnit)
            {
                return true;
            }
        }
        else if (Players[position].Personality == TowerPlayer.PersonalitySmart)
        {
            // Smart draws a factor in [0.75, 1.25) and ignores both the bonus and the burn card
            // factor.
            rowDecision = 0.75 + (_random.NextDouble() * 0.5);
            rowDecision *= Deck.RowValue(CurrentRow);
            if (rowDecision < value)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lets exactly one undecided AI act, then reschedules itself until all AIs have decided. When
    /// every seat is Out, it settles the hand through CashOut.
    /// </summary>
    public void AIUpdate()
    {
        if (!ReadyToContinue || AllPlayersHaveCashedOut() || GameView.TournamentOver)
        {
            return;
        }

        // Step-by-step actions: pick one out of four starting positions at random.
        int random = (int)Math.Floor(_random.NextDouble() * 4.0) + 1;
        for (int i = random; i < random + 4; ++i)
        {
            // Maps i to seats 1 to 4 in rotation; a start of 3 visits 4, 1, 2, 3, and only the
            // first undecided seat in that order acts.
            int position = ((i + 4) % 4) + 1;
            if (!Players[position].In && !Players[position].Out)
            {
                if (CurrentRow == 1)
                {
                    PlayHandPosition(position);
                }
                else if (DoesAIPlayerPush(position))
                {
                    PushOnPosition(position);
                }
                else
                {
                    CashOutPosition(position);
                }

                GameView.PlayAIDecisionSound(this, position);
                break;
            }
        }

        // The next action waits 0.5 to 1.5 seconds, halved once the human is out or while stakes
        // are placed on row 1.
        double delayTime = 0.5 + _random.NextDouble();
        if (Players[0].Out || CurrentRow == 1)
        {
            delayTime *= 0.5;
        }

        // Another call is chained while any AI is undecided, and in AI-only play it recurses
        // directly. Once all AIs have decided, the hand settles only if every seat, including seat
        // 0, is Out.
        if (AnyUndecidedAIs())
        {
            if (!AIOnlyGame)
            {
                Action.RunDelayed(this, AIUpdate, delayTime);
            }
            else
            {
                AIUpdate();
            }
        }
        else
        {
            if (AllPlayersHaveCashedOut())
            {
                CashOut();
            }
        }
    }

    /// <summary>
    /// Draws an unseated roster player and marks it seated so later draws skip it. A null result is
    /// returned unchanged, and callers then use a placeholder or keep the old name.
    /// </summary>
    public Peldelix.Titles.Fable2.PubGames.Framework.Player? GetNewAIPlayer()
    {
        var newPlayer = GameView.PlayerInfo.GetNewUnseatedPlayer(_random);
        if (newPlayer != null)
        {
            newPlayer.IsSeated = true;
        }

        return newPlayer;
    }

    public bool AttemptToCheat()
    {
        return false;
    }
}
