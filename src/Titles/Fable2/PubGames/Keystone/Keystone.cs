/*
 * Plays Keystone: sixteen arch stones (spaces 0–15) and thirty inside spaces (16–45), with the
 * human in seat 0 and AI players filling the other seats. The game runs as a chain of queued
 * DelayCallback steps: reveal stones, arch betting, inside betting, roll, payouts, stone removal,
 * then either more inside betting or an arch collapse and a new game. GameLoop runs every frame;
 * it refreshes BlockGameInput, handles input, calls the current _pump phase handler and counts
 * chip displays toward their stack values. Animations add to AnimatingCount and decrement it when
 * they end, and AddAnimationWait holds the chain until the count reaches zero. In Bloodstone mode,
 * bets do not take chips; the potential payout, or exposure, is checked against chips instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.Keystone
{
    /// <summary>
    /// Implements the Keystone pub game mechanics.
    /// </summary>
    public sealed partial class Keystone : PubGame
    {
        /// <summary>
        /// Cursor repeat timing used by Navigate. Each repeat waits the current time and then
        /// halves it, down to 62.5, so a held stick waits 250, 125, then 62.5.
        /// </summary>
        public const double MaxCursorWaitTime = 250.0;
        public const double MinCursorWaitTime = 62.5;
        public const double CursorWaitTimeFactor = 0.5;
        /// <summary>
        /// Bet repeat timing used by ShouldChangeBet. The wait shrinks by a factor of 0.75 from
        /// 500. Once it would fall below 15, it stays at 15 and BetMultiplier grows instead.
        /// </summary>
        public const double MaxBetWaitTime = 500.0;
        public const double MinBetWaitTime = 15.0;
        public const double BetWaitTimeFactor = 0.75;
        public const int MaxPlayers = 4;
        public const int MaxChips = 10000;
        public const double MinAiBetWaitTime = 1000.0;
        public const double MaxAiBetWaitTime = 4000.0;
        public const double MaxAiFinishBetsTime = 2500.0;
        public const int FirstTutorialBlock = 1;
        public const int LastTutorialBlock = 12;
        public const int FirstTutorialStage = 1;
        public const int LastTutorialStage = 3;
        public const double LegendFadeTime = 250.0;
        public const double ArchSweepStep = 150.0;
        public const double ArrowSweepBase = 250.0;
        /// <summary>
        /// Callback groups for tutorial animations and for tutorial script steps.
        /// </summary>
        public const int TutorialAnim = -10;
        public const int TutorialScript = -11;
        public const double TutorialFastForward = 3.0;

        /// <summary>
        /// GenerateAiBetCount picks a uniform entry, so repeated values are weighted. For example,
        /// an AI places one arch bet with a chance of 3 in 20.
        /// </summary>
        public static readonly int[] NumberOfBetsArch =
            [1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 5, 5, 5, 6, 6, 7];
        /// <summary>
        /// Chip multiples of the minimum bet that AI players stake on one space in tournaments.
        /// </summary>
        public static readonly int[] NumberOfChipsBetArch =
            [1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 5, 5];
        /// <summary>
        /// The leading 0 lets an AI skip inside betting on 1 roll in 20.
        /// </summary>
        public static readonly int[] NumberOfBetsInside =
            [0, 2, 2, 3, 3, 3, 4, 4, 4, 5, 5, 5, 5, 6, 6, 8, 8, 10, 10, 12];
        public static readonly int[] NumberOfChipsBetInside =
            [1, 1, 2, 2, 2, 3, 3, 4, 4, 4, 5, 5, 5, 5, 6, 6, 8, 8, 10, 10];

        public IPubClip Root { get; set; }
        public GameBoard Board { get; private set; }
        public AnimateWinNumbers WinNumbers { get; private set; }

        /// <summary>
        /// Countdowns until the held stick may move the cursor again or the held bet input may
        /// repeat.
        /// </summary>
        private double _ticksTillNextMove;
        private double _ticksTillNextBet;
        /// <summary>
        /// Per-frame handler for the current betting or waiting phase. It is null while the game
        /// waits on queued steps.
        /// </summary>
        private Action<double> _pump;

        public Action<double> PumpFunction => _pump;

        /// <summary>
        /// Index of the focused space, from 0 to 45.
        /// </summary>
        public int Current { get; set; }
        public bool NotAvailableInXbla { get; set; }
        public int CurrentGame { get; private set; }
        public int CurrentRoll { get; private set; }
        public int TotalRolls { get; private set; }
        public bool BlockGameInput { get; set; }
        public bool Bloodstone { get; set; }
        public bool AllowScriptedRolls { get; set; }
        public bool JackpotRolled { get; private set; }
        public int MinInsideBet { get; set; }
        public int MaxInsideBet { get; set; }
        public bool AllowJackpot { get; set; }
        public int Roll1 { get; private set; }
        public int Roll2 { get; private set; }
        public int Roll3 { get; private set; }
        public int RollTotal { get; private set; }
        public int ArchStoneToRemove { get; private set; }
        public bool ArchPointsLockedIn { get; set; }
        public bool InnerPointsLockedIn { get; set; }
        public bool BetLimitReached { get; set; }
        public int SavedPoints { get; set; }
        public int SeatsPerTable { get; set; }
        public int NumBoards { get; set; }
        public double MinSeatOpenTicks { get; set; }
        public double MaxSeatOpenTicks { get; set; }
        public int ApplauseThreshold3 { get; set; }
        public int ApplauseThreshold4 { get; set; }
        public double ChipTravelTime { get; set; }
        public int AnimatingCount { get; private set; }
        public int TotalWins { get; private set; }
        public bool HumanFinishedBetting { get; private set; }

        /// <summary>
        /// Per-space tables of 46 entries covering arch and inside spaces. _payoutBet holds the bet
        /// unit, _maxBets the per-space cap, _payoutRate the winnings per unit, and _lastBets the
        /// human's last bets for RePlaceLastBets. Only entries 0 to 15 of _archStonesIntact are
        /// used.
        /// </summary>
        private readonly int[] _payoutBet = new int[46];
        private readonly int[] _maxBets = new int[46];
        private readonly int[] _payoutRate = new int[46];
        private readonly bool[] _isWinningSpace = new bool[46];
        private readonly bool[] _archStonesIntact = new bool[46];
        private readonly int[] _lastBets = new int[46];
        /// <summary>
        /// Chip counts currently shown per seat. The list grows on demand.
        /// </summary>
        private readonly List<int> _lastChips = [];
        private readonly List<BoardInfo> _boardInfos = [];
        /// <summary>
        /// Dice values queued three at a time for GenerateRoll.
        /// </summary>
        private readonly Queue<int> _scriptedRolls = new();
        /// <summary>
        /// Remaining time before each empty seat on the main board may be refilled.
        /// </summary>
        private readonly Dictionary<int, double> _seatOpenTime = new();

        public IReadOnlyList<BoardInfo> BoardInfos => _boardInfos;
        public IReadOnlyList<bool> IsWinningSpace => _isWinningSpace;
        public IReadOnlyList<bool> ArchStonesIntact => _archStonesIntact;
        public IReadOnlyList<int> LastBets => _lastBets;
        public int ArchBetsValue { get; private set; }
        public int ArchWinsValue { get; set; }
        public int InsideBetsValue { get; private set; }
        public int InsideWinsValue { get; set; }
        public double MoveWaitTime { get; private set; } = MaxCursorWaitTime;
        public double BetWaitTime { get; private set; } = MaxBetWaitTime;
        public int BetMultiplier { get; private set; } = 1;
        /// <summary>
        /// Both start true so a button still held from earlier does not change a bet.
        /// ShouldChangeBet clears them only when bet input is released, and a cursor move sets them
        /// again.
        /// </summary>
        private bool _blockIncreaseBet = true;
        private bool _blockDecreaseBet = true;

        /// <summary>
        /// Sets defaults and fills payout rates. Per-space bet limits are filled later by
        /// InitBetLimits.
        /// </summary>
        public Keystone(IPubGameHost host, IPubTimer timer, IPubRandom random) : base(host, timer, random)
        {
            Current = 7;
            NotAvailableInXbla = false;
            CurrentGame = 1;
            CurrentRoll = 1;
            TotalRolls = 0;
            BlockGameInput = false;
            Bloodstone = false;
            AllowScriptedRolls = false;
            JackpotRolled = false;
            MinBet = 10;
            MaxBet = 100;
            MinInsideBet = 5;
            MaxInsideBet = 50;
            AllowJackpot = true;
            Roll1 = 1;
            Roll2 = 2;
            Roll3 = 3;
            RollTotal = 0;
            ArchStoneToRemove = -1;
            AnimatingCount = 0;
            ArchPointsLockedIn = false;
            InnerPointsLockedIn = false;
            BetLimitReached = false;
            SavedPoints = 0;
            SeatsPerTable = 1;
            NumBoards = 1;
            MinSeatOpenTicks = 5000.0;
            MaxSeatOpenTicks = 10000.0;
            ApplauseThreshold3 = 3;
            ApplauseThreshold4 = 6;
            ChipTravelTime = MaxBetWaitTime;
            InitPayoutRate();
        }

        #region PubGame overrides

        public override Player CreatePlayerObject(int id, bool isAI, string name, int gold, int debt, int starRating, int points, int gamePoints)
        {
            return new KeystonePlayer(id, isAI, name, gold, debt, starRating, points, gamePoints);
        }

        /// <summary>
        /// Requires Root to be set before it runs. Board infos are built before players because
        /// InitPlayers walks them. After bets, limits and stats are reset, GameLoop is registered
        /// and startup begins with PreFadeIn.
        /// </summary>
        protected override void PostInitialize()
        {
            var root = Root ?? throw new InvalidOperationException("Keystone needs its _root");
            AdjustForScreenSize(root);

            // Win number display: between player chips 1 and 2
            var p1Chips = root.GetChild("player0chips1");
            var p2Chips = root.GetChild("player0chips2");
            if (p1Chips != null && p2Chips != null)
            {
                // The win display is placed midway between the human's first two chip clips, at
                // the height of the second.
                WinNumbers = new AnimateWinNumbers(
                    (p1Chips.X + p2Chips.X) / 2.0f,
                    p2Chips.Y,
                    ChipTravelTime);
            }

            Board = new GameBoard(this, root, Random);
            Board.Init();

            var ticks = root.GetChild("ticks");
            if (ticks != null)
                ticks.Visible = false;

            // The human plus the AI players, capped by the board; for example, four AI players
            // with a cap of 3 give 3 seats.
            SeatsPerTable = Math.Min(1 + NumberOfAIPlayers, Board.MaxPlayersPerBoard);
            _ticksTillNextMove = 0;
            MoveWaitTime = MaxCursorWaitTime;
            _ticksTillNextBet = 0;
            BetWaitTime = MaxBetWaitTime;
            BetMultiplier = 1;
            _blockIncreaseBet = true;
            _blockDecreaseBet = true;
            HumanFinishedBetting = false;
            NumBoards = 1;

            InitBoardInfos();
            InitPlayers();
            Board.HideUnusedPlayerUI(SeatsPerTable);
            ClearBets();
            InitBetLimits();
            ArchBetsValue = 0;
            ArchWinsValue = 0;
            InsideBetsValue = 0;
            InsideWinsValue = 0;
            TotalWins = 0;
            Board.InitBetStats();
            UpdateBetStats();

            AdjustLayers(root);
            Board.InitTourneyStats();

            // GameLoop always returns false, so this callback stays registered for the whole game.
            CallbackManager.AddCallbackFunction(
                (ticks, _, _) => GameLoop(ticks),
                                this, null, null, null);
            PreFadeIn();
        }

        /// <summary>
        /// Each listed clip, where present, is moved to a free depth and then removed.
        /// </summary>
        private static void AdjustForScreenSize(IPubClip root)
        {
            int depth = root.GetNextHighestDepth();
            foreach (string name in new[]
            {
                "betStatsWD", "spaceStatsWD", "player0chipsWD", "player1chipsWD", "player2chipsWD", "dieSD",
                "buttonSD", "betStatsSD", "tourneyStatsSD", "spaceStatsSD", "player0chipsSD"
            })
            {
                IPubClip mc = root.GetChild(name);
                mc?.SwapDepths(depth);
                mc?.RemoveMovieClip();
            }
        }

        /// <summary>
        /// Moves the named clips to rising depths in list order, so each one draws above those
        /// listed before it. In a tutorial, one depth after the stones is reserved for the board's
        /// tutorial highlight. The debug clips are placed and then removed.
        /// </summary>
        private void AdjustLayers(IPubClip root)
        {
            // Adjust depths to put UI in correct order.
            int di = root.GetNextHighestDepth();

            foreach (string name in new[] { "tableText", "fade", "playerShadows", "playerChips",
                "stonesGone", "stones" })
            {
                root.GetChild(name)?.SwapDepths(++di);
            }

            if (Tutorial && Board != null)
            {
                Board.TutorialHilightDepth = ++di;
            }

            foreach (string name in new[] { "overs", "hilights", "shadows", "diceShadows", "chips",
                "dice", "numbersAbove", "playerNames", "betStats", "spaceStats",
                "tourneyStats", "button5", "button4", "button3", "button2", "button1",
                "notice", "overlays", "debug", "safeArea", "debugHUD" })
            {
                root.GetChild(name)?.SwapDepths(++di);
            }

            foreach (string name in new[] { "debug", "safeArea", "debugHUD" })
            {
                root.GetChild(name)?.RemoveMovieClip();
            }
        }

        /// <summary>
        /// In Bloodstone, sums the payout rates of the arch spaces the human has bet on, which is
        /// the arch exposure. Outside Bloodstone it is 0.
        /// </summary>
        public int GetEarlyExitPayment()
        {
            int paid = 0;

            var player = GetHumanPlayer();
            if (Bloodstone && player != null)
            {
                for (int i = 0; i <= 15; i++)
                {
                    int bet = player.Bets[i];
                    if (bet > 0)
                        paid += _payoutRate[i];
                }
            }

            return paid;
        }

        /// <summary>
        /// Leaving Bloodstone costs the arch exposure. Leaving a normal game refunds bets that are
        /// not yet locked in.
        /// </summary>
        protected override void GameExiting()
        {
            var player = GetHumanPlayer();
            if (player == null) return;

            if (Bloodstone)
                player.Chips -= GetEarlyExitPayment();
            else
                // Uncollected bets of an interrupted round go back to the player.
                player.Chips += GetChipsNotLockedIn();
        }

        /// <summary>
        /// Counts arch bets unless the arch is locked in, and inside bets unless the inside is
        /// locked in. SavePointsEarned sets both locks when inside betting ends. Tutorial,
        /// tournament and Bloodstone games count nothing.
        /// </summary>
        public int GetChipsNotLockedIn()
        {
            int notLocked = 0;

            var player = GetHumanPlayer();
            if (!Tutorial && !Tournament && !Bloodstone && player != null)
            {
                if (!ArchPointsLockedIn)
                    notLocked += player.GetBetAmount(true);
                if (!InnerPointsLockedIn)
                    notLocked += player.GetBetAmount(false);
            }

            return notLocked;
        }

        protected override void CleanUp()
        {
            Board = null;
        }

        /// <summary>
        /// After banking, sets the seat 0 stack to the human's chip total and plays a sound sized
        /// to the change.
        /// </summary>
        public override void BankingMenuDispelled()
        {
            var stack = Board?.GetPlayerStack(0);
            var human = GetHumanPlayer();
            if (stack == null || human == null)
                return;

            // Sounds and adjusts value of main Stack.
            if (stack.Value != human.Chips)
            {
                PlayChipStackSound(human.Chips - stack.Value);
                stack.Value = human.Chips;
            }
        }

        /// <summary>
        /// Picks the sound by size of change. For example, -600 has size 600, which plays the
        /// medium sound. A change of 0 plays nothing.
        /// </summary>
        public void PlayChipStackSound(int delta)
        {
            int value = Math.Abs(delta);

            if (value > 5000)
                PlayDelayedSound(0.0, "chips04BigWin", null, false);
            else if (value > 500)
                PlayDelayedSound(0.0, "chips03Medium", null, false);
            else if (value > 50)
                PlayDelayedSound(0.0, "chips02Several", null, false);
            else if (value > 0)
                PlayDelayedSound(0.0, "chips01Single", null, false);
        }

        /// <summary>
        /// True when locked-in bets are still on the board, so leaving now would forfeit them.
        /// </summary>
        public override bool EndGameWarning()
        {
            var player = GetHumanPlayer();
            if (player == null) return false;
            return (ArchPointsLockedIn && player.GetBetAmount(true) > 0) ||
                   (InnerPointsLockedIn && player.GetBetAmount(false) > 0);
        }

        /// <summary>
        /// Bloodstone bets never leave the chip total, so they are not added back.
        /// </summary>
        public int GetChipsInPlay(int playerIndex)
        {
            var player = GetPlayerByID(playerIndex);
            if (player == null) return 0;
            return Bloodstone ? player.Chips : player.Chips + player.GetTotalBetAmount();
        }

        #endregion

        #region PubGame support

        /// <summary>
        /// Finds the keystone player by ID.
        /// </summary>
        public KeystonePlayer GetPlayerByID(int id)
        {
            return PlayerInfo.GetPlayer(id) as KeystonePlayer;
        }

        public KeystonePlayer GetHumanPlayer()
        {
            return PlayerInfo.GetPlayer(0) as KeystonePlayer;
        }

        /// <summary>
        /// Assigns players matching the current table size to seats.
        /// </summary>
        public void InitPlayers()
        {
            // AI players get a fresh random stack outside tournaments and tutorials. Everyone
            // seated is un-busted, and main-board seats are shown on screen.
            foreach (var info in _boardInfos)
            {
                for (int j = 0; j < SeatsPerTable; j++)
                {
                    var player = info.GetPlayer(j);
                    if (player != null)
                    {
                        if (!Tournament && !Tutorial && player.IsAI)
                            player.Chips = GenerateStartingChipStackValue();
                        if (IsMainBoard(info))
                            Board?.SeatPlayerOnMainBoard(j, player);
                        player.Busted = false;
                    }
                }
            }
        }


        /// <summary>
        /// The open time is uniform between MinSeatOpenTicks and MaxSeatOpenTicks, 5000 to 10000 by
        /// default. RefillSeat counts it down.
        /// </summary>
        private void UnSeatPlayerOnMainBoard(int seat)
        {
            Board?.UnseatPlayerOnMainBoard(seat);
            _seatOpenTime[seat] = (Random.NextDouble() *
                (MaxSeatOpenTicks - MinSeatOpenTicks)) +
                MinSeatOpenTicks;
        }


        /// <summary>
        /// The floor is taken before multiplying by 20. With a BuyIn of 100, floor(10·r) runs from
        /// 0 to 9, giving stacks from 100 to 280 in steps of 20.
        /// </summary>
        public int GenerateStartingChipStackValue()
        {
            return BuyIn + (int)Math.Floor(BuyIn * 0.1 * Random.NextDouble()) * 20;
        }

        public void SetLastChips(int seat, int value)
        {
            while (_lastChips.Count <= seat)
                _lastChips.Add(0);
            _lastChips[seat] = value;
        }

        /// <summary>
        /// Continously moves the displayed chip totals toward the actual stack values.
        /// Large differences move by large amounts per tick.
        /// </summary>
        public void UpdatePlayerChipDisplays(double ticks)
        {
            if (_boardInfos.Count == 0) return;
            var info = _boardInfos[0];
            for (int j = 0; j < SeatsPerTable; j++)
            {
                int currChips = 0;
                if (info.GetPlayer(j) != null)
                {
                    currChips = Board?.GetPlayerStack(j)?.Value ?? 0;
                }
                while (_lastChips.Count <= j)
                    _lastChips.Add(0);
                int delta = currChips - _lastChips[j];
                if (delta == 0)
                    continue;
                // Gives +1 or -1; a zero difference already skipped this seat.
                int deltaSign = Math.Abs(delta) / delta;
                int deltaAmount = (int)Math.Floor(Math.Sqrt(Math.Abs(delta)));
                if (deltaAmount < 1)
                    deltaAmount = 1;
                else if (deltaAmount > 15)
                    deltaAmount *= 4;
                _lastChips[j] += deltaSign * deltaAmount;

                Board?.UpdatePlayerChipDisplay(j, _lastChips[j]);
            }
        }

        /// <summary>
        /// Builds the data structure of who is sitting at what location.
        /// </summary>
        public void InitBoardInfos()
        {
            // Board 0 seat 0 is the human. Other seats draw unseated players from PlayerInfo. A
            // seat left null stays empty and is skipped by InitPlayers.
            _boardInfos.Clear();
            for (int i = 0; i < NumBoards; ++i)
            {
                var info = new BoardInfo(i);
                _boardInfos.Add(info);
                for (int j = 0; j < SeatsPerTable; j++)
                {
                    var player = (i == 0 && j == 0) ?
                        GetHumanPlayer() :
                        PlayerInfo.GetNewUnseatedPlayer(Random) as KeystonePlayer;
                    info.SetPlayer(j, player);
                }
            }
        }

        public bool IsMainBoard(BoardInfo info) => info.BoardIndex == 0;

        #endregion

        #region Game UI support

        /// <summary>
        /// Legend slots as used here: 1 is quick tips, 2 is the A action, 3 is roll, 4 is banking
        /// and 5 is standings or stats.
        /// </summary>
        public void PulseBankButton()
        {
            Board?.PulseLegend(4);
        }

        public void PulseStandingsButton()
        {
            Board?.PulseLegend(5);
        }

        public void PulseQuickTipsButton()
        {
            Board?.PulseLegend(1);
        }

        public void ShowBetText(bool show)
        {
            Board?.ShowLegend(2, "a", "txtIncreaseBet", null, show, MaxCursorWaitTime, false);
        }

        public void ShowContinueGameText(bool show)
        {
            Board?.ShowLegend(2, "a", "txtContinueGame", null, show, MaxCursorWaitTime, false);
        }

        public void ShowRollText(bool show)
        {
            Board?.ShowLegend(3, "x", "txtRoll", null, show, MaxCursorWaitTime, false);
        }

        public void ShowBankText(bool show)
        {
            Board?.ShowLegend(4, "y", "txtBanking", null, show, MaxCursorWaitTime, false);
        }

        public void ShowQuicktipsText(bool show)
        {
            Board?.ShowLegend(1, "lt", "txtKeystoneOdds", null, show, MaxCursorWaitTime, false);
        }

        public void ShowStandingsText(bool show)
        {
            Board?.ShowLegend(5, "rt", Tournament ? "txtStandings" : "txtStats", null, show, MaxCursorWaitTime, false);
        }

        public void ShowInnerBetOption(bool show)
        {
            Board?.SwapNoticeText(show, MaxCursorWaitTime, false);
        }

        public void ShowArchBetNotice(bool show) 
        {
            if (show)
                Board?.SetNoticeText("txtPlaceArchBet", null, "txtPlaceArchBetMore", null, "txtPlaceArchBetMove", null, "x");
            Board?.ShowNotice(show, MaxCursorWaitTime, false);
        }

        public void PlaySound(string soundName)
        {
            Audio.PlaySound(soundName);
        }

        /// <summary>
        /// A negative delay plays at once. A delay of 0 still goes through a queued Delay in the
        /// given group.
        /// </summary>
        public void PlayDelayedSound(double delay, string soundName, object group = null, bool blocking = false)
        {
            if (delay < 0.0)
            {
                PlaySound(soundName);
                return;
            }
            DelayCallback(delay, _ => PlaySound(soundName), null, group, blocking);
        }

        /// <summary>
        /// Wraps the callback in a Delay on the CallbackManager with the given group and blocking
        /// flag. The game's step chain is built from these calls.
        /// </summary>
        public void DelayCallback(double delay, PubEndCallback endCallback, object userData = null, object group = null, bool blocking = false)
        {
            CallbackManager.AddCallbackObject(new Delay(delay, endCallback, userData, group, blocking));
        }

        #endregion

        #region Game startup

        /// <summary>
        /// Sets up the center, notice, five legends and space stats. A tutorial moves the root up
        /// by 60 to make room for its cards, offsets the overlays to match and runs
        /// TutorialPreFadeIn. The board is revealed afterwards.
        /// </summary>
        public void PreFadeIn()
        {
            Board?.InitCenter();
            Board?.InitNotice();
            for (int i = 1; i <= 5; i++)
                Board?.InitLegend(i);
            Board?.InitSpaceStats();

            if (Tutorial)
            {
                // Shift up to provide room for tutorial text.
                if (Root != null)
                    Root.Y -= 60.0f;
                (OverlayManager as OverlayManager)?.SetOffsets(0.0f, 60.0f);
                TutorialPreFadeIn();
            }

            DelayCallback(1.0, _ => RevealBoard(), null, null, true);
        }

        /// <summary>
        /// A tutorial hands control to EnterTutorialStage instead of starting normal play.
        /// </summary>
        public void RevealBoard()
        {
            if (Tutorial)
            {
                DelayCallback(1.0, _ => EnterTutorialStage(), null, null, true);
                return;
            }

            ShowQuicktipsText(true);
            ShowStandingsText(true);
            if (!Tournament)
                ShowBankText(true);
            DelayCallback(1.0, _ => RevealStones(), null, null, true);
        }

        /// <summary>
        /// Starts each game, including games after a collapse. Arch betting begins after three
        /// MinAiBetWaitTime.
        /// </summary>
        private void RevealStones()
        {
            ResetArchStones();
            Board?.ShowCenter(false, 250.0, true);
            Board?.RevealStones(null);
            DelayCallback(MinAiBetWaitTime * 3.0, _ => TransitionToArchBetting(), null, null, true);
        }

        /// <summary>
        /// Also resets CurrentRoll to 1 so the first roll of the new arch can be a jackpot.
        /// </summary>
        public void ResetArchStones()
        {
            CurrentRoll = 1;
            for (int i = 0; i <= 15; i++)
                _archStonesIntact[i] = true;
        }

        /// <summary>
        /// Only the first game clears dice here; later games had their dice removed by
        /// CollapseArch.
        /// </summary>
        private void TransitionToArchBetting()
        {
            if (CurrentGame == 1)
                Board?.RemoveDice(400.0, null, true);
            DelayCallback(1.0, _ => StartArchBetting(), null, null, true);
        }

        /// <summary>
        /// Clears the per-game totals and the arch lock, focuses space 7 and gives every AI player
        /// its arch bet count and wait. Setting _pump to BetOnStones makes GameLoop drive arch
        /// betting each frame.
        /// </summary>
        private void StartArchBetting()
        {
            ArchBetsValue = 0;
            ArchWinsValue = 0;
            InsideBetsValue = 0;
            InsideWinsValue = 0;
            ArchPointsLockedIn = false;
            UpdateBetStats();

            ShowBetText(true);
            ShowArchBetNotice(true);
            Current = 7;
            Board?.ShowFocus(Current, true, true, null, false);
            Board?.ShowSpaceStats(true, null, false);
            StartAiBetting(true);
            _pump = BetOnStones;
            ResetAnimationSpeed();
            _blockIncreaseBet = true;
            _blockDecreaseBet = true;
        }

        #endregion

        #region Input / betting

        /// <summary>
        /// Auto-repeat for the held bet input. A release resets the timing, multiplier, limit flag
        /// and direction locks. Any increase locks decreases until release. The first accepted
        /// press returns true, and later repeats wait 500, 375, 281.25 and so on. Once the wait
        /// would drop below 15, it stays at 15 and each repeat raises BetMultiplier, so long holds
        /// add larger amounts.
        /// </summary>
        public bool ShouldChangeBet(double ticks, int betInput)
        {
            if (betInput == 0)
            {
                _ticksTillNextBet = 0.0;
                BetMultiplier = 1;
                BetWaitTime = MaxBetWaitTime;
                BetLimitReached = false;
                _blockIncreaseBet = false;
                _blockDecreaseBet = false;
                return false;
            }
            if (betInput > 0)
            {
                _blockDecreaseBet = true;
                if (_blockIncreaseBet)
                    return false;
            }
            else if (_blockDecreaseBet)
            {
                return false;
            }
            if (_ticksTillNextBet > 0.0)
            {
                _ticksTillNextBet -= ticks;
                return false;
            }
            _ticksTillNextBet = BetWaitTime;
            BetWaitTime *= BetWaitTimeFactor;
            if (BetWaitTime < MinBetWaitTime)
            {
                BetWaitTime = MinBetWaitTime;
                ++BetMultiplier;
            }
            return true;
        }

        /// <summary>
        /// The right stick contributes +1 for angles up to 135 or above 315 degrees, and -1
        /// otherwise. A adds 1 and B subtracts 1. For example, stick up (90°) with A gives 2, while
        /// stick left (180°) with A gives 0 and cancels out.
        /// </summary>
        public static int BetInputFromPad(GamePad pad)
        {
            if (pad == null) return 0;
            double x = (pad.RightThumbLeft || pad.RightThumbRight) ? pad.ThumbRX : 0.0;
            double y = (pad.RightThumbUp || pad.RightThumbDown) ? pad.ThumbRY : 0.0;
            int betInput = 0;
            if ((Math.Abs(x) > 0.0) || (Math.Abs(y) > 0.0))
            {
                double angle = KeystoneRules.AtanDegrees(y, x);
                if (angle < 0.0)
                    angle += 360.0;
                betInput = angle <= 135.0 || angle > 315.0 ? 1 : -1;
            }
            if (pad.BtnA)
                ++betInput;
            if (pad.BtnB)
                --betInput;
            return betInput;
        }

        /// <summary>
        /// Per-frame betting step for both phases. It returns true only when the phase should end.
        /// AI bets on board 0 are advanced first. An AI-controlled human finishes when no bets
        /// remain. Moving the cursor re-locks auto-repeat. X ends inside betting at any time, but
        /// ends arch betting only after at least one arch bet. Right shoulder repeats the last
        /// bets. Left shoulder bets the space's maximum. Otherwise ShouldChangeBet steps the bet by
        /// BetMultiplier units.
        /// </summary>
        public bool Bet(bool arch, double ticks)
        {
            var human = GetHumanPlayer();
            if (_boardInfos.Count > 0)
                DoAiBets(_boardInfos[0], ticks, arch);

            if (human == null)
                return false;
            if (human.IsAI)
                return human.BetsToMake <= 0;

            var pad = Pad;
            if (BlockGameInput || pad == null)
                return false;

            int current = Current;
            Navigate(pad, ticks, null);
            if (current != Current)
            {
                _blockIncreaseBet = true;
                _blockDecreaseBet = true;
                BetLimitReached = false;
            }

            if (pad.BtnXPressed && (!arch || human.GetBetCount(arch) > 0))
            {
                if (arch)
                    Board?.PulseNoticeButton();
                else
                    Board?.PulseLegend(3);
                return true;
            }

            if (pad.RightShoulderPressed)
            {
                int beforeCount = human.GetBetCount(arch);
                RePlaceLastBets(arch);
                if (arch && beforeCount <= 0 && human.GetBetCount(arch) > 0)
                    ShowInnerBetOption(true);
                return false;
            }

            int betInput = BetInputFromPad(pad);
            int betsBefore = human.Bets[Current];
            int deltaBet = 0;

            // Asks for the full cap, which the clamp below reduces to the remaining room. For
            // example, a cap of 100 with 30 already bet adds 70.
            if (pad.LeftShoulderPressed)
            {
                if (betsBefore < _maxBets[Current])
                    deltaBet = _maxBets[Current];
                else
                    PlayDelayedSound(0.0, "G_limitReached");
            }
            else if (ShouldChangeBet(ticks, betInput))
            {
                deltaBet = BetMultiplier * _payoutBet[Current];
                if (betInput < 0)
                {
                    deltaBet = -deltaBet;
                    // The limit sound plays once per hold; BetLimitReached stays set until release
                    // or a cursor move. Later repeats pass through, and ChangeBet then clamps them
                    // to no change.
                    if (betsBefore <= 0 && !BetLimitReached)
                    {
                        PlayDelayedSound(0.0, "G_limitReached");
                        BetLimitReached = true;
                        deltaBet = 0;
                        if (pad.BtnA)
                            Board?.PulseLegend(2);
                    }
                }
                else if (betsBefore >= _maxBets[Current] && !BetLimitReached)
                {
                    PlayDelayedSound(0.0, "G_limitReached");
                    BetLimitReached = true;
                    deltaBet = 0;
                    if (pad.BtnA)
                        Board?.PulseLegend(2);
                }
            }

            if (deltaBet == 0)
                return false;
            // Keeps the bet within the space's cap.
            if (deltaBet > _maxBets[Current] - betsBefore)
                deltaBet = _maxBets[Current] - betsBefore;

            // In Bloodstone, buying a chip also means agreeing to pay out twice that in
            // a maximum-payout scenario, whether you win or lose.
            if (!Bloodstone && deltaBet > human.Chips ||
                Bloodstone && deltaBet > 0 && IsBloodstoneBetTooHigh(Current, arch))
            {
                if (pad.BtnA)
                    Board?.PulseLegend(2);
                OverlayManager?.ActivateNeedChipsAlert();
                return false;
            }
            // An increase clamped below one unit, such as 3 of room with a unit of 5, is dropped.
            if (deltaBet >= 0 && deltaBet < _payoutBet[Current])
                return false;

            int betCountBefore = human.GetBetCount(arch);
            if (!ChangeBet(deltaBet, human, Current, true, null))
                return false;

            if (pad.BtnA)
                Board?.PulseLegend(2);

            // In the arch phase, crossing between zero and some arch bets shows or hides the
            // inner-bet notice.
            UpdateBetStatsRecount(arch);
            Board?.UpdateSpaceStatsBet(Current);

            if (arch)
            {
                int betCountAfter = human.GetBetCount(arch);
                if (betCountBefore > 0 && betCountAfter <= 0)
                    ShowInnerBetOption(false);
                else if (betCountBefore <= 0 && betCountAfter > 0)
                    ShowInnerBetOption(true);
            }
            return false;
        }

        /// <summary>
        /// Adds one unit to the space for a moment, measures exposure, and restores the bet before
        /// returning. Exposure covers the arch only during arch betting, and arch plus inside
        /// during inside betting. The bet is too high when exposure exceeds chips.
        /// </summary>
        public bool IsBloodstoneBetTooHigh(int id, bool arch)
        {
            var player = GetHumanPlayer();
            if (player == null) return false;
            player.Bets[id] += _payoutBet[id];
            int exposure = BloodstoneExposure(player, true);
            if (!arch)
                exposure += BloodstoneExposure(player, false);
            player.Bets[id] -= _payoutBet[id];
            return exposure > player.Chips;
        }

        /// <summary>
        /// Runs when inside betting ends. The first time in a game it counts all 46 spaces and
        /// locks the arch. Later rolls count only inside spaces. Each bet earns floor(bet / unit ×
        /// min(unit, rate)); for example, a bet of 20 with a unit of 10 earns 20 at rate 35 and 10
        /// at rate 5.
        /// </summary>
        public void SavePointsEarned()
        {
            if (Tutorial || Tournament) return;
            var human = GetHumanPlayer();
            if (human == null) return;

            int firstSpace = 16;
            int lastSpace = 45;
            if (!ArchPointsLockedIn)
            {
                firstSpace = 0;
                lastSpace = 45;
                ArchPointsLockedIn = true;
            }
            InnerPointsLockedIn = true;

            SavedPoints = 0;
            for (int space = firstSpace; space <= lastSpace; space++)
            {
                int bet = human.Bets[space];
                if (bet > 0)
                {
                    int uphill = (int)Math.Floor((double)bet / _payoutBet[space] * Math.Min(_payoutBet[space], _payoutRate[space]));
                    SavedPoints += uphill;
                }
            }
        }

        public void ReportPointsEarned()
        {
            if (SavedPoints > 0)
            {
                PointsEarned(SavedPoints);
                SavedPoints = 0;
            }
        }

        /// <summary>
        /// The arch-phase _pump. On finish it rechecks Bloodstone exposure, clears _pump so frames
        /// stop betting, and saves the bets for RePlaceLastBets. Remaining AI arch bets are then
        /// placed at once, and revealing the inside waits until their animations end.
        /// </summary>
        internal void BetOnStones(double ticks)
        {
            if (!Bet(true, ticks)) return;

            var human = GetHumanPlayer();
            if (Bloodstone && BloodstoneExposure(human, true) > human.Chips)
            {
                OverlayManager?.ActivateNeedChipsAlert();
                return;
            }

            _pump = null;
            SaveLastBets(true);
            ShowBetText(false);
            ShowRollText(false);
            ShowArchBetNotice(false);
            Board?.ShowFocus(Current, false, true, null, false);
            Board?.ShowSpaceStats(false, null, false);
            FinishAiBets(_boardInfos[0], true, true);
            AddAnimationWait(null);
            DelayCallback(1.0, _ => RevealInsideBets(), null, null, true);
        }

        private void RevealInsideBets()
        {
            Board?.ShowCenter(true, 250.0, true);
            DelayCallback(MinAiBetWaitTime * 0.2, _ => CompleteAiArchBets(), null, null, true);
        }

        private void CompleteAiArchBets()
        {
            DelayCallback(1.0, _ => StartInsideBetting(), null, null, true);
        }

        /// <summary>
        /// Starts every roll's inside betting, whether after arch betting or after a stone is
        /// removed. Clears the inside lock and totals, focuses space 32, gives every AI player
        /// inside bets and hands _pump to BetOnInside. Bloodstone also recounts the arch total,
        /// which there shows exposure.
        /// </summary>
        private void StartInsideBetting()
        {
            PlayDelayedSound(0, "K_startInsideBetting");

            InsideBetsValue = 0;
            InsideWinsValue = 0;
            InnerPointsLockedIn = false;
            if (Bloodstone)
                UpdateBetStatsRecount(true);
            UpdateBetStatsRecount(false);

            ShowBetText(true);
            ShowRollText(true);
            Current = 32;
            Board?.ShowFocus(Current, true, true, null, false);
            Board?.ShowSpaceStats(true, null, false);
            StartAiBetting(false);
            _pump = BetOnInside;
            _blockIncreaseBet = true;
            _blockDecreaseBet = true;
            ResetAnimationSpeed();
        }

        /// <summary>
        /// Bloodstone needs arch plus inside exposure within chips. Finishing locks in points
        /// before AI bets complete and the roll begins.
        /// </summary>
        internal void BetOnInside(double ticks)
        {
            if (!Bet(false, ticks)) return;

            var human = GetHumanPlayer();
            if (Bloodstone && BloodstoneExposure(human, false) + BloodstoneExposure(human, true) > human.Chips)
            {
                OverlayManager?.ActivateNeedChipsAlert();
                return;
            }

            _pump = null;
            SaveLastBets(false);
            SavePointsEarned();
            ShowBetText(false);
            ShowRollText(false);
            Board?.ShowFocus(Current, false, true, null, false);
            Board?.ShowSpaceStats(false, null, false);
            FinishAiBets(_boardInfos[0], false, true);
            AddAnimationWait(null);
            DelayCallback(1.0, _ => CompleteInnerBets(), null, null, true);
        }

        /// <summary>
        /// The roll must come first because resolving payouts reads the winning spaces that
        /// GenerateRoll marks.
        /// </summary>
        private void CompleteInnerBets()
        {
            DelayCallback(1.0, _ => GenerateRoll(), null, null, true);
            DelayCallback(1.0,
                info => GenerateAndResolvePayouts((BoardInfo)info), _boardInfos[0], null, true);
            DelayCallback(1.0, _ => AnimateRoll(), null, null, true);
        }

        #endregion

        #region Dice math

        /// <summary>
        /// Queued values are used only while AllowScriptedRolls is set and a full triple is
        /// waiting.
        /// </summary>
        public void PushScriptedRoll(int roll1, int roll2, int roll3)
        {
            _scriptedRolls.Enqueue(roll1);
            _scriptedRolls.Enqueue(roll2);
            _scriptedRolls.Enqueue(roll3);
        }

        /// <summary>
        /// Random dice are always drawn first, so the random sequence advances the same way whether
        /// or not a scripted triple then replaces them.
        /// </summary>
        public void GenerateRoll()
        {
            Roll1 = Random.Range(6) + 1;
            Roll2 = Random.Range(6) + 1;
            Roll3 = Random.Range(6) + 1;
            JackpotRolled = false;

            if (AllowScriptedRolls && _scriptedRolls.Count >= 3)
            {
                Roll1 = _scriptedRolls.Dequeue();
                Roll2 = _scriptedRolls.Dequeue();
                Roll3 = _scriptedRolls.Dequeue();
            }

            RollTotal = Roll1 + Roll2 + Roll3;
            FindWinningSpaces(true);
        }

        public void SetRoll(int roll1, int roll2, int roll3)
        {
            Roll1 = roll1;
            Roll2 = roll2;
            Roll3 = roll3;
            RollTotal = roll1 + roll2 + roll3;
        }

        /// <summary>
        /// Marks the winning inner spaces and the arch stone hit by the roll.
        /// A missing stone passes the hit on outward from the center.
        /// </summary>
        public void FindWinningSpaces(bool allowInner)
        {
            JackpotRolled = false;
            var winners = KeystoneRules.GetWinners(Roll1, Roll2, Roll3);
            for (int i = 16; i <= 45; i++)
                _isWinningSpace[i] = allowInner && winners[i];

            if (AllowJackpot && CurrentRoll == 1 && (RollTotal == 3 || RollTotal == 18))
            {
                JackpotRolled = true;
                for (int i = 0; i <= 15; i++)
                    _isWinningSpace[i] = true;
                ArchStoneToRemove = RollTotal - 3;
                return;
            }

            for (int i = 0; i <= 15; i++)
                _isWinningSpace[i] = false;

            for (int space = RollTotal - 3; space >= 0 && space <= 15; space = space <= 7 ? space - 1 : space + 1)
            {
                if (_archStonesIntact[space])
                {
                    _isWinningSpace[space] = true;
                    ArchStoneToRemove = space;
                    return;
                }
            }
        }

        #endregion

        #region Roll / resolution animations

        /// <summary>
        /// Dice are presented 3500 after they start rolling.
        /// </summary>
        private void AnimateRoll()
        {
            Board?.RollDice(Roll1, Roll2, Roll3, false, null);
            DelayCallback(3500.0, _ => PresentDice(), null, null, true);
        }

        private void PresentDice()
        {
            Board?.ShowNumberAbove(RollTotal - 3, true, null, true, 0.0);
            double presentTime = Board?.PresentDice(MaxBetWaitTime, null) ?? 0.0;
            DelayCallback(MinAiBetWaitTime + presentTime, _ => RollResults(), null, null, true);
        }

        /// <summary>
        /// Bloodstone goes straight to payouts without the lost-bet sweep.
        /// </summary>
        private void RollResults()
        {
            HilightWinningSpaces(null);
            if (Bloodstone)
            {
                DelayCallback(1.0, _ => StartPayouts(), null, null, true);
                return;
            }
            DelayCallback(1.0, _ => StartSweep(), null, null, true);
        }

        /// <summary>
        /// AnimatingCount is set to the number of decrements the removal animations will make, and
        /// the next step waits for it to reach zero.
        /// </summary>
        private void StartSweep()
        {
            AnimatingCount = AnimateLostBetRemoval(false, null);
            AddAnimationWait(null);
            DelayCallback(1.0, _ => StartPayouts(), null, null, true);
        }

        /// <summary>
        /// Applause is compared against inside bets. For example, inside bets of 50 with inside
        /// wins of 400 beat 50×6 = 300 and play the large applause.
        /// </summary>
        private void StartPayouts()
        {
            AnimatingCount = ShowPayoutStacks(null);
            AddAnimationWait(null);
            DelayCallback(1.0, _ => UpdateBetStats(), null, null, false);
            if (!Bloodstone)
            {
                var human = GetHumanPlayer();
                if (human.InsideWins > InsideBetsValue * ApplauseThreshold4)
                    PlayDelayedSound(1.0, "applause04_large");
                else if (human.InsideWins > InsideBetsValue * ApplauseThreshold3)
                    PlayDelayedSound(1.0, "applause03_medium");
            }
            ShowContinueGameText(true);
            DelayCallback(1.0, _ => WaitForEndOfPayout(), null, null, true);
        }

        private void WaitForEndOfPayout()
        {
            ReportPointsEarned();
            _pump = WaitForContinue;
            ResetAnimationSpeed();
        }

        /// <summary>
        /// An AI-controlled human continues at once; otherwise the handler waits for A while input
        /// is not blocked.
        /// </summary>
        internal void WaitForContinue(double ticks)
        {
            var pad = Pad;
            var human = GetHumanPlayer();
            if (BlockGameInput || (!(human?.IsAI == true) && !(pad?.BtnAPressed ?? false)))
                return;
            Board?.PulseLegend(2);
            ShowContinueGameText(false);
            _pump = null;
            EndPayouts();
        }

        /// <summary>
        /// Collects payouts to the players, clears highlights, and goes on to remove the stone.
        /// </summary>
        private void EndPayouts()
        {
            AnimatingCount = MoveWinsToPlayers(null);
            AddAnimationWait(null);
            DelayCallback(1.0, _ => UnHilightWinningSpaces(null), null, null, true);
            DelayCallback(1.0, _ => ResolveOtherTables(), null, null, true);
        }

        private void ResolveOtherTables()
        {
            DelayCallback(1.0, _ => RemoveStone(), null, null, true);
        }

        /// <summary>
        /// A value of -1 means no stone is marked for removal.
        /// </summary>
        public void RemoveArchStone()
        {
            if (ArchStoneToRemove != -1)
                _archStonesIntact[ArchStoneToRemove] = false;
        }

        private void RemoveStone()
        {
            Board?.RemoveStone(ArchStoneToRemove, null);
            RemoveArchStone();
            DelayCallback(MinAiBetWaitTime, _ => EndBettingRound(), null, null, true);
        }

        /// <summary>
        /// The game ends when either end stone is gone, or both center stones are gone.
        /// </summary>
        public bool IsGameOver()
        {
            return !_archStonesIntact[0] ||
                   !_archStonesIntact[15] ||
                   (!_archStonesIntact[7] && !_archStonesIntact[8]);
        }

        private void EndBettingRound()
        {
            DelayCallback(1.0, _ => CheckForGameOver(), null, null, true);
        }

        /// <summary>
        /// Game over sweeps the remaining losing arch bets and collapses the arch. Otherwise the
        /// next roll starts with CurrentRoll raised, which rules out jackpots for the rest of this
        /// arch.
        /// </summary>
        public void CheckForGameOver()
        {
            if (IsGameOver())
            {
                AnimatingCount = AnimateLostBetRemoval(true, null);
                AddAnimationWait(null);
                DelayCallback(1.0, _ => FinishGameOtherTables(), null, null, true);
            }
            else
            {
                ++CurrentRoll;
                ++TotalRolls;
                DelayCallback(1.0, _ => TransitionBackToInsideBetting(), null, null, true);
            }
        }

        private void FinishGameOtherTables()
        {
            DelayCallback(1.0, _ => CollapseArch(), null, null, true);
        }

        private void TransitionBackToInsideBetting()
        {
            Board?.RemoveDice(MinAiBetWaitTime * 0.4, null, true);
            DelayCallback(1.0, _ => StartInsideBetting(), null, null, true);
        }

        private void CollapseArch()
        {
            Board?.RemoveDice(MinAiBetWaitTime * 0.4, null, true);
            Board?.CollapseArch(null);
            DelayCallback(MinAiBetWaitTime * 3.0, _ => StartNextGame(), null, null, true);
        }

        private void StartNextGame()
        {
            ++CurrentGame;
            DelayCallback(1.0, _ => RevealStones(), null, null, true);
        }

        #endregion

        #region AI

        public int GenerateAiBetCount(bool arch)
        {
            int[] counts = arch ? NumberOfBetsArch : NumberOfBetsInside;
            return counts[Random.Range(counts.Length)];
        }

        /// <summary>
        /// Gives a whole number from 1000 to 4000: floor(r × 3001) + 1000.
        /// </summary>
        public double GenerateAiBetWaitTime()
        {
            return Math.Floor(Random.NextDouble() * (MaxAiBetWaitTime - MinAiBetWaitTime + 1.0)) + MinAiBetWaitTime;
        }

        /// <summary>
        /// Busted players get no bets and no wait. HumanFinishedBetting is cleared so AI players
        /// keep a place free for the human.
        /// </summary>
        public void StartAiBetting(bool arch)
        {
            HumanFinishedBetting = false;
            foreach (var info in _boardInfos)
            for (int j = 0; j < SeatsPerTable; j++)
            {
                var player = info.GetPlayer(j);
                if (player != null)
                {
                    player.BetsToMake = (!player.Busted ? GenerateAiBetCount(arch) : 0);
                    player.BetWaitTime = (!player.Busted ? GenerateAiBetWaitTime() : 0.0);
                }
            }
        }

        /// <summary>
        /// Builds a value animation for a chip stack; queuing it is left to the caller.
        /// </summary>
        public static AnimateValue SetChipStackValue(double startValue, double endValue, double time, double delay,
            PubEndCallback endCallback, object userData, IAnimValue stack, object group)
        {
            var animateValue = new AnimateValue(startValue, endValue, stack, time, delay, PubAnimParams.None);
            animateValue.SetEndCallback(endCallback, userData);
            animateValue.Group = group;
            return animateValue;
        }

        /// <summary>
        /// Picks a space at random among those in the phase's range where the player has no bet,
        /// there is room, and one unit is affordable (affordability is not checked in Bloodstone).
        /// Bloodstone stakes one unit. Tournaments multiply the unit by a table entry, capped at
        /// the space's maximum. Otherwise the stake is 1 to max/unit units; for example, unit 10
        /// and max 100 give 10 to 100. Outside Bloodstone the stake is cut to whole affordable
        /// units. Returns 1 only when a seen animation will later decrement AnimatingCount.
        /// </summary>
        public int MakeAiBet(BoardInfo info, KeystonePlayer player, int seat, bool arch, bool showAnims, double maxTime)
        {
            var playerBets = player.Bets;
            int playerChips = player.Chips;
            int first = arch ? 0 : 16;
            int last = arch ? 15 : 45;
            var availableSpaces = new List<int>();
            for (int i = first; i <= last; i++)
                if ((Bloodstone || playerChips >= _payoutBet[i]) && playerBets[i] == 0 &&
                    IsRoomForAiBet(info, i, seat))
                    availableSpaces.Add(i);
            if (availableSpaces.Count == 0) return 0;

            int chosen = availableSpaces[(int)Math.Floor(Random.NextDouble() * availableSpaces.Count)];
            int deltaBet = _payoutBet[chosen];
            if (!Bloodstone)
            {
                if (Tournament)
                {
                    int[] nums = arch ? NumberOfChipsBetArch : NumberOfChipsBetInside;
                    deltaBet = _payoutBet[chosen] * nums[(int)Math.Floor(Random.NextDouble() * nums.Length)];
                    if (deltaBet > _maxBets[chosen]) deltaBet = _maxBets[chosen];
                }
                else
                {
                    deltaBet = _payoutBet[chosen] * (1 + (int)Math.Floor(Random.NextDouble() *
                        ((double)_maxBets[chosen] / _payoutBet[chosen])));
                }
                if (deltaBet > playerChips)
                    deltaBet = (playerChips / _payoutBet[chosen]) * _payoutBet[chosen];
            }
            if (deltaBet <= 0) return 0;

            // Plain assignment is correct here because candidate spaces have no existing bet.
            playerBets[chosen] = deltaBet;
            if (!Bloodstone) player.Chips -= deltaBet;
            info.AiBettorsOnSpace[chosen]++;

            var chipStack = showAnims && IsMainBoard(info) ? Board?.GetChipStack(seat, chosen) : null;
            if (chipStack == null)
                return 0;

            // The delay is a sum of three random thirds of maxTime, so it clusters near the
            // middle. A maxTime of 0, used by DoAiBets, shows the bet at once.
            double maxTime1 = maxTime / 3.0;
            double randTime = maxTime1 > 0.0
                ? Random.NextDouble() * maxTime1 + Random.NextDouble() * maxTime1 + Random.NextDouble() * maxTime1
                : 0.0;
            CallbackManager.AddCallbackObject(SetChipStackValue(chipStack.Value, deltaBet, 1.0, randTime,
                null, null, chipStack, null));
            var seatStack = Board?.GetPlayerStack(seat);
            int change = Bloodstone ? 0 : -deltaBet;
            DelayCallback(randTime, _ => AddToPlayerStack(seatStack, change));
            PlayDelayedSound(randTime, "K_makeAiBet");
            return 1;
        }

        /// <summary>
        /// Each queued call undoes one count added by MakeAiBet, even when there is no stack to
        /// change.
        /// </summary>
        private void AddToPlayerStack(ChipStackMulti stack, int value)
        {
            if (value != 0 && stack != null)
                stack.Value += value;
            DecrementAnimatingCount();
        }

        /// <summary>
        /// Marking the human as finished frees the slot AI players were holding for the human, then
        /// places every AI bet still owed, spread over MaxAiFinishBetsTime.
        /// </summary>
        public void FinishAiBets(BoardInfo info, bool arch, bool showAnims)
        {
            HumanFinishedBetting = true;
            for (int j = 0; j < SeatsPerTable; j++)
            {
                var player = info.GetPlayer(j);
                if (player == null || !player.IsAI) continue;
                while (player.BetsToMake > 0)
                {
                    --player.BetsToMake;
                    AnimatingCount += MakeAiBet(info, player, j, arch, showAnims, MaxAiFinishBetsTime);
                }
            }
        }

        /// <summary>
        /// Per-frame AI step. During arch betting outside tournaments, empty seats count toward a
        /// refill. Each AI's wait counts down, and it bets once its wait is below zero. A player
        /// short of the phase minimum is busted and, once none of its bets remain and outside
        /// tournaments, leaves the seat.
        /// </summary>
        public void DoAiBets(BoardInfo info, double ticks, bool arch)
        {
            for (int seat = 0; seat < SeatsPerTable; seat++)
            {
                var player = info.GetPlayer(seat);
                if (player == null)
                {
                    // Seat open? The aim is to refill it.
                    if (!Tournament && arch)
                        RefillSeat(info, seat, ticks, arch);
                    continue;
                }
                if (!player.IsAI || player.BetsToMake <= 0)
                    continue;

                player.BetWaitTime -= ticks;
                if (player.BetWaitTime >= 0.0)
                    continue;

                int minBetAmount = arch ? MinBet : MinInsideBet;
                if (player.Chips < minBetAmount)
                {
                    // Busted.
                    player.BetsToMake = 0;
                    // The ID check keeps the human seated when short of chips.
                    if (player.ID != 0 && player.GetTotalBetAmount() <= 0 && !Tournament)
                    {
                        info.SetPlayer(seat, null);
                        if (IsMainBoard(info))
                        {
                            UnSeatPlayerOnMainBoard(seat);
                            player.JustUnseated = true;
                        }
                    }
                }
                else
                {
                    AnimatingCount += MakeAiBet(info, player, seat, arch, true, 0.0);
                    player.BetsToMake--;
                    player.BetWaitTime = GenerateAiBetWaitTime();
                }
            }
        }

        /// <summary>
        /// Empty seats fill up again once their open time has run out.
        /// A player who has just left is skipped once.
        /// </summary>
        private void RefillSeat(BoardInfo info, int seat, double ticks, bool arch)
        {
            // A seat with no recorded open time starts at NaN, which never compares below zero, so
            // only seats opened by UnSeatPlayerOnMainBoard refill. The search starts from a random
            // player and checks each index around once. A player who has just left has its flag
            // cleared and is passed over. If nobody qualifies, the negative time makes the next
            // frame try again.
            double t = _seatOpenTime.TryGetValue(seat, out var v) ? v : double.NaN;
            t -= ticks;
            _seatOpenTime[seat] = t;
            if (!(t < 0.0)) return;

            int numPlayers = PlayerInfo.NumPlayers;
            var playerIndex = (int)Math.Floor(Random.NextDouble() * numPlayers);
            int start = playerIndex;
            while (true)
            {
                var player = GetPlayerByID(playerIndex);
                if (player != null && !player.IsSeated)
                {
                    if (player.JustUnseated)
                    {
                        player.JustUnseated = false;
                    }
                    else
                    {
                        player.Chips = GenerateStartingChipStackValue();
                        info.SetPlayer(seat, player);
                        player.BetsToMake = GenerateAiBetCount(arch);
                        player.BetWaitTime = GenerateAiBetWaitTime();
                        player.ClearBets();
                        if (IsMainBoard(info))
                            Board?.SeatPlayerOnMainBoard(seat, player);
                        return;
                    }
                }
                if (++playerIndex >= numPlayers) playerIndex = 0;
                if (playerIndex == start) break;
            }
        }

        #endregion

        #region Animated bet removal / win presentation

        /// <summary>
        /// Holds the step chain until every counted animation has decremented AnimatingCount.
        /// </summary>
        private void AddAnimationWait(object group)
        {
            CallbackManager.AddCallbackObject(
                new Callback
                {
                    CallbackMethod = (_, _, _) => AnimatingCount <= 0,
                    Blocking = true,
                    Group = group
                });
        }

        public void ResetAnimationSpeed()
        {
            CallbackManager.Speed = 1.0;
        }

        private void DecrementAnimatingCount()
        {
            AnimatingCount--;
        }

        /// <summary>
        /// Treats dt as progress from 0 to 1 and maps it to a frame. With 30 frames, dt 0.5 shows
        /// frame 16, and dt 1 is clamped to frame 30. When done, it hides the clip and rewinds it.
        /// </summary>
        private bool AnimatePoof(double dt, object target, object animData, bool done)
        {
            if (target is not IPubClip clip)
                return done;

            if (done)
            {
                clip.Visible = false;
                clip.GotoAndStop(1);
                return true;
            }
            else
            {
                clip.Visible = true;
                int frame = (int)Math.Floor(dt * clip.TotalFrames);
                if (frame >= clip.TotalFrames) frame--;
                clip.GotoAndStop(frame + 1);
                return false;
            }
        }

        /// <summary>
        /// Zero-winnings payouts outside Bloodstone are losses. The inside sweep runs after each
        /// roll, and the arch sweep runs at game over, when the game-ending stone has made arch
        /// bets lose. Stacks fade in random order with delays up to 1200. The return counts one
        /// decrement per stack plus one per poof animation.
        /// </summary>
        public int AnimateLostBetRemoval(bool arch, object group)
        {
            var losses = new List<ChipStack>();
            foreach (var payout in _boardInfos[0].Payouts)
                if (payout.Winnings == 0 && payout.Arch == arch && payout.Stack != null)
                    losses.Add(payout.Stack);

            int result = losses.Count;

            while (losses.Count > 0)
            {
                int n = (int)Math.Floor(Random.NextDouble() * losses.Count);
                var stack1 = losses[n];
                double randTime = Random.NextDouble() * 400 + Random.NextDouble() * 400 + Random.NextDouble() * 400;

                Add(new AnimateAlpha(100.0, 0.0, stack1.Stack, 200.0, randTime, PubAnimParams.None), group);
                if (stack1.Shadow != null)
                    Add(new AnimateAlpha(100.0, 0.0, stack1.Shadow, 200.0, randTime, PubAnimParams.None), group);

                Add(SetChipStackValue(0.0, 0.0, 1.0, randTime + 200, _ => DecrementAnimatingCount(),
                    null, stack1, null), group);

                if (stack1.Poof != null)
                {
                    var callback = new AnimateCallback(AnimatePoof, null,
                        stack1.Poof, stack1.Poof.TotalFrames * AnimateBase.FrameTime60Fps, randTime, PubAnimParams.None);
                    callback.SetEndCallback(_ => DecrementAnimatingCount(), null);
                    Add(callback, group);
                    result++;
                }

                PlayDelayedSound(randTime, stack1.Owner == 0 ? "K_removeLosingPlayerBet" : "K_removeLosingBet", group);
                stack1.Owner = -1;
                losses.RemoveAt(n);
            }

            return result;
        }

        /// <summary>
        /// Clears and rebuilds this roll's payouts and credits chips immediately; the animations
        /// only show what is already settled. removedSpace is true when removing this stone ends
        /// the game. Normal winners earn bet × rate / unit and get their stake back; for example,
        /// 20 on unit 10 at rate 35 returns 90. Losing inside bets, and arch bets when the game
        /// ends, are lost. Other arch bets stay for later rolls. In Bloodstone, winners pay the
        /// rate, and other settled bets earn MinBet.
        /// </summary>
        public void GenerateAndResolvePayouts(BoardInfo info)
        {
            info.Payouts.Clear();

            bool removedSpace = ArchStoneToRemove == 0 || ArchStoneToRemove == 15 ||
                                (ArchStoneToRemove == 7 && !_archStonesIntact[8]) ||
                                (ArchStoneToRemove == 8 && !_archStonesIntact[7]);

            for (int i = 0; i < SeatsPerTable; i++)
            {
                var player = info.GetPlayer(i);
                if (player == null) continue;

                int[] playerBets = player.Bets;
                player.Wins = 0;
                player.InsideWins = 0;

                for (int j = 0; j <= 45; j++)
                {
                    int playerBet = playerBets[j];
                    if (playerBet <= 0) continue;

                    int winnings = 0;
                    bool lost = false;
                    bool isArch = IsArchSpace(j);

                    if (Bloodstone)
                    {
                        if (_isWinningSpace[j])
                        {
                            winnings = -_payoutRate[j];
                            playerBet = 0;
                        }
                        else if (!isArch || removedSpace)
                        {
                            winnings = MinBet;
                            playerBet = 0;
                        }
                    }
                    else if (_isWinningSpace[j])
                    {
                        winnings = playerBet * _payoutRate[j] / _payoutBet[j];
                    }
                    else if (!isArch || removedSpace)
                    {
                        lost = true;
                        playerBet = 0;
                    }

                    if (winnings != 0 || lost)
                    {
                        playerBets[j] = 0;
                        // Settled AI bets free their place on the space for later AI bets.
                        if (player.IsAI) info.AiBettorsOnSpace[j]--;

                        var payout = new Payout(player.ID, j, winnings, playerBet, isArch, i);
                        if (IsMainBoard(info) && Board != null)
                        {
                            payout.Stack = Board.GetChipStack(i, j);
                            payout.PayStack = Board.GetPayoutStack(i, j);
                        }
                        info.Payouts.Add(payout);
                        player.Wins += winnings + playerBet;
                        if (!isArch)
                            player.InsideWins += winnings + playerBet;
                        player.Chips += winnings + playerBet;
                    }
                }
            }
        }

        public static bool IsArchSpace(int space) => space >= 0 && space <= 15;

        /// <summary>
        /// For each payout with a stack and non-zero winnings, shows a pay stack on top of the bet
        /// stack or, for negative amounts, a loss label. Each then calls PayoutOnBoard once, so the
        /// return is the number of decrements to wait for. delay1 keeps the latest win delay so
        /// loss labels follow it. A loss shown before any win uses no delay and a fade of 1.
        /// </summary>
        public int ShowPayoutStacks(object group)
        {
            int result = 0;
            double? delay1 = null;

            foreach (var payout in _boardInfos[0].Payouts)
            {
                if (payout.Winnings == 0 || payout.Stack == null) continue;

                var stack1 = payout.Stack;
                if (payout.Winnings > 0 && payout.PayStack != null)
                {
                    var payStack = payout.PayStack;
                    payStack.BaseX = stack1.TopChipX;
                    payStack.BaseY = stack1.TopChipY;
                    double randTime = Random.NextDouble() * 400.0 + Random.NextDouble() * 400.0 +
                                      Random.NextDouble() * 400.0;
                    delay1 = randTime;
                    Add(new AnimateAlpha(0.0, 100.0, payStack.Stack, 200.0, randTime, PubAnimParams.None), group);
                    Add(SetChipStackValue(payout.Winnings, payout.Winnings, 1.0, randTime, _ => PayoutOnBoard(payout), null, payStack, null), group);

                    if (payout.Seat == 0)
                    {
                        int payoutValue = payout.Winnings + payout.Bet;
                        // The human's label switches to the large version above 999.
                        var label = payoutValue > 999 ? payStack.WinBig : payStack.Win;
                        if (label != null)
                        {
                            LabelStack(label, payoutValue);
                            Add(new AnimateAlpha(0.0, 100.0, label, 200.0, randTime, PubAnimParams.None), group);
                            DelayCallback(randTime, _ => label.Play(), null, group);
                        }
                    }

                    PlayDelayedSound(randTime, payout.Seat == 0 ? "K_showPlayerPayoutStack" : "K_showPayoutStack", group);
                }
                else if (stack1.Loss != null)
                {
                    var loss = stack1.Loss;
                    LabelStack(loss, payout.Winnings);
                    double randTime = delay1 ?? 0.0;
                    double fadeTime = delay1 == null ? 1.0 : 200.0;
                    Add(new AnimateAlpha(0.0, 100.0, loss, fadeTime, randTime, PubAnimParams.None), group);
                    DelayCallback(randTime, _ => loss.Play(), null, group);
                    DelayCallback(randTime, _ => PayoutOnBoard(payout), null, group);
                }
                else
                {
                    DelayCallback(delay1 ?? 0.0, _ => PayoutOnBoard(payout), null, group);
                }
                result++;
            }
            return result;
        }

        /// <summary>
        /// Fades out winning and paying stacks and schedules PayoutAtPlayer after ChipTravelTime.
        /// One randomly chosen payout starts at once and the others wait up to 900. Chips were
        /// already credited in GenerateAndResolvePayouts; here only the shown stacks change. The
        /// return counts one decrement per collected payout plus one per poof.
        /// </summary>
        public int MoveWinsToPlayers(object group)
        {
            var payouts = new List<Payout>();
            foreach (var payout in _boardInfos[0].Payouts)
                if (payout.Winnings != 0) payouts.Add(payout);

            int n = (int)Math.Floor(Random.NextDouble() * payouts.Count);
            int result = 0;

            for (int i = 0; i < payouts.Count; i++)
            {
                var payout = payouts[i];
                var stack1 = payout.Stack;
                var payStack = payout.PayStack;
                if (stack1 == null) continue;

                double delay = i != n
                    ? Random.NextDouble() * 300 + Random.NextDouble() * 300 + Random.NextDouble() * 300
                    : 0.0;

                if (payout.Winnings > 0 && payStack != null)
                {
                    Add(new AnimateAlpha(100.0, 0.0, payStack.Stack, 200.0, delay, PubAnimParams.None), group);
                    Add(SetChipStackValue(0.0, 0.0, 1, delay + 200.0, null, null, payStack, null), group);
                    if (payout.Seat == 0)
                    {
                        var label = payout.Winnings + payout.Bet > 999 ? payStack.WinBig : payStack.Win;
                        if (label != null)
                            WinNumbers?.AddWin(label, delay);
                    }
                }
                else if (stack1.Loss != null)
                {
                    WinNumbers?.AddWin(stack1.Loss, delay);
                }

                if (stack1.Poof != null)
                {
                    var poofCb = new AnimateCallback(AnimatePoof, null, stack1.Poof,
                        stack1.Poof.TotalFrames * AnimateBase.FrameTime60Fps, delay, PubAnimParams.None);
                    poofCb.SetEndCallback(_ => DecrementAnimatingCount(), null);
                    Add(poofCb, group);
                    result++;
                }

                Add(new AnimateAlpha(100.0, 0.0, stack1.Stack, 200.0, delay, PubAnimParams.None), group);
                if (stack1.Shadow != null)
                    Add(new AnimateAlpha(100.0, 0.0, stack1.Shadow, 200.0, delay, PubAnimParams.None), group);
                Add(SetChipStackValue(0.0, 0.0, 1.0, delay + 200.0, null, null, stack1, null), group);
                PlayDelayedSound(delay, payout.Seat == 0 ? "K_collectWinningPlayerStack" : "K_collectWinningStack", group);

                DelayCallback(delay + ChipTravelTime, _ => PayoutAtPlayer(payout), null, group);

                stack1.Owner = -1;
                if (payStack != null) payStack.Owner = -1;

                result++;
            }

            return result;
        }

        /// <summary>
        /// Only the human's seat adds to the shown win totals. Bloodstone wins all go to the inside
        /// total, because UpdateBetStats shows them combined there.
        /// </summary>
        private void PayoutOnBoard(Payout payout)
        {
            if (payout.Seat == 0)
            {
                int value = payout.Winnings + payout.Bet;
                if (Bloodstone || !IsArchSpace(payout.Space))
                    InsideWinsValue += value;
                else
                    ArchWinsValue += value;
                TotalWins += value;
            }
            AnimatingCount--;
        }

        private void PayoutAtPlayer(Payout payout)
        {
            var playerStack = Board?.GetPlayerStack(payout.Seat);
            if (playerStack != null) playerStack.Value += payout.Bet + payout.Winnings;
            AnimatingCount--;
        }

        private void LabelStack(IPubClip clip, int value)
        {
            var label = clip.GetChild("label");
            if (label != null)
                label.Text = Localizer.LocalizeString("txtStackValue",
                    new Dictionary<string, string> { { "value", value.ToString() } });
        }

        private void Add(Callback callback, object group)
        {
            callback.Group = group;
            CallbackManager.AddCallbackObject(callback);
        }

        #endregion

        #region Bets

        /// <summary>
        /// In Bloodstone, one unit is added on each space bet last time, the resulting exposure is
        /// measured, and the units are removed again. bettableLast counts those spaces without a
        /// current bet. Outside Bloodstone, the cost is the last bets capped at the phase maximum;
        /// for example, last 30 on a current 80 with a cap of 100 costs 20. If the cost exceeds
        /// chips, the need-chips alert is shown instead. Otherwise ChangeBet re-places each space,
        /// and with nothing to place the limit sound plays.
        /// </summary>
        public void RePlaceLastBets(bool arch)
        {
            var human = GetHumanPlayer();
            if (human == null) return;
            int[] playerBets = human.Bets;
            int first = arch ? 0 : 16;
            int last = arch ? 15 : 45;
            int totalCost = 0;
            int bettableLast = 0;

            if (Bloodstone)
            {
                for (int i = first; i <= last; i++)
                    if (_lastBets[i] > 0)
                    {
                        if (playerBets[i] <= 0) bettableLast++;
                        playerBets[i] += _payoutBet[i];
                    }
                totalCost += BloodstoneExposure(human, true);
                if (!arch)
                    totalCost += BloodstoneExposure(human, false);
                for (int i = first; i <= last; i++)
                    if (_lastBets[i] > 0) playerBets[i] -= _payoutBet[i];
            }
            else
            {
                int maxMayset = arch ? MaxBet : MaxInsideBet;
                for (int i = first; i <= last; i++)
                {
                    int lastBet = _lastBets[i];
                    int bet = playerBets[i];
                    if (bet + lastBet > maxMayset)
                        lastBet = maxMayset - bet;
                    totalCost += lastBet;
                }
            }

            if (totalCost > human.Chips)
            {
                OverlayManager?.ActivateNeedChipsAlert();
                return;
            }

            if ((!Bloodstone && totalCost > 0) || (Bloodstone && bettableLast > 0))
            {
                for (int i = first; i <= last; i++)
                    ChangeBet(_lastBets[i], human, i, false, null);
                UpdateBetStatsRecount(arch);
                Board?.UpdateSpaceStatsBet(Current);
                PlayDelayedSound(0.0, Bloodstone ? "BS_chips01Single" : "K_playerBetChanged");
            }
            else
            {
                PlayDelayedSound(0.0, "G_limitReached");
            }
        }

        /// <summary>
        /// An empty phase leaves the previously saved bets for that range in place.
        /// </summary>
        public void SaveLastBets(bool arch)
        {
            var human = GetHumanPlayer();
            if (human == null || human.GetBetAmount(arch) <= 0) return;
            int first = arch ? 0 : 16;
            int last = arch ? 15 : 45;
            for (int i = first; i <= last; i++)
                _lastBets[i] = human.Bets[i];
        }

        #endregion

        #region Bloodstone

        /// <summary>
        /// Arch exposure is the sum of payout rates on bet arch spaces. Inside exposure checks all
        /// 56 distinct dice sets. For each, it sums the rates of winning bet spaces minus the unit
        /// of each losing bet space and keeps the largest, never below 0. For example, bets at
        /// rates 80 and 13 with units of 10 give 80 − 10 = 70 on a roll hitting only the first.
        /// </summary>
        public int BloodstoneExposure(KeystonePlayer player, bool arch)
        {
            int[] playerBets = player.Bets;
            int result = 0;

            if (arch)
            {
                for (int space = 0; space <= 15; space++)
                    if (playerBets[space] > 0)
                        result += _payoutRate[space];
                return result;
            }

            int first = 16;
            int last = 45;
            var payoutRates = new int[last + 1];
            var payouts = new int[last + 1];
            for (int space = first; space <= last; space++)
            {
                if (playerBets[space] > 0)
                {
                    payoutRates[space] = _payoutRate[space];
                    payouts[space] = _payoutBet[space];
                }
            }

            for (int roll1 = 1; roll1 <= 6; roll1++)
                for (int roll2 = roll1; roll2 <= 6; roll2++)
                    for (int roll3 = roll2; roll3 <= 6; roll3++)
                    {
                        var winners = KeystoneRules.GetWinners(roll1, roll2, roll3);
                        int exposure = 0;
                        for (int space = first; space <= last; space++)
                            exposure += winners[space] ? payoutRates[space] : -payouts[space];
                        if (exposure > result)
                            result = exposure;
                    }

            return result;
        }

        #endregion

        #region Payout rates

        public void InitPayoutRate()
        {
            for (int i = 0; i < _payoutRate.Length; i++)
                _payoutRate[i] = KeystoneRules.DefaultPayoutRate(i);
        }

        /// <summary>
        /// Returns 0 for an index outside the table.
        /// </summary>
        public int GetPayoutRate(int id) => id < 0 || id >= _payoutRate.Length ? 0 : _payoutRate[id];

        /// <summary>
        /// Copies as many rates as both lengths allow; the rest keep their current values.
        /// </summary>
        public void SetPayoutRates(IReadOnlyList<int> rates)
        {
            for (int i = 0; i < rates.Count && i < _payoutRate.Length; i++)
                _payoutRate[i] = rates[i];
        }

        /// <summary>
        /// Copies the global limits into the per-space tables. It must run again after MinBet,
        /// MaxBet, MinInsideBet or MaxInsideBet change.
        /// </summary>
        public void InitBetLimits()
        {
            for (int i = 16; i <= 45; i++)
            {
                _payoutBet[i] = MinInsideBet;
                _maxBets[i] = MaxInsideBet;
            }
            for (int i = 0; i <= 15; i++)
            {
                _payoutBet[i] = MinBet;
                _maxBets[i] = MaxBet;
            }
        }

        public int GetPayoutBet(int id) => _payoutBet[id];
        public int GetMaxBet(int id) => _maxBets[id];

        #endregion

        #region Winning space highlighting

        /// <summary>
        /// Highlights the winning inner spaces and the arch stone to be removed,
        /// with a sweep across the arch on a jackpot or arrows toward the removed stone.
        /// </summary>
        public void HilightWinningSpaces(object group)
        {
            int ti = RollTotal - 3;
            int hDelay = 1;

            for (int i = 0; i <= 45; i++)
            {
                if (!_isWinningSpace[i])
                    continue;

                if (!IsArchSpace(i) || (i == ArchStoneToRemove && ArchStoneToRemove == ti))
                {
                    Board?.ShowHilight(i, true, group, true, 0.0, hDelay);
                    ++hDelay;
                }
            }

            if (JackpotRolled)
            {
                Board?.ShowJackpot(false, group);
                if (!Tutorial)
                    AchievementEarned("KS_Jackpot");

                bool ascending = ti == 0;
                int first = ascending ? 0 : 15;
                int endCheck = ascending ? 16 : -1;
                int last = ascending ? 15 : 0;
                int step = ascending ? 1 : -1;
                int n = 0;

                for (int i = first; i != endCheck; i += step)
                {
                    if (!_isWinningSpace[i] || i == ti) continue;

                    Board?.ShowHilight(i, true, group, i == last, ArchSweepStep * n, hDelay);
                    ++hDelay;
                    ++n;
                }
            }
            else if (ti != ArchStoneToRemove)
            {
                int step = ti > 7 ? 1 : -1;
                double baseDelay = ArrowSweepBase - 20 * Math.Abs(ArchStoneToRemove - ti);

                for (int i = ti; i != ArchStoneToRemove; i += step)
                    Board?.ShowArrow(i, true, baseDelay, group, true);

                Board?.ShowHilight(ArchStoneToRemove, true, group, true, baseDelay, hDelay);
            }

            Board?.ShowNumberAbove(ti, false, group, false, 0.0);
        }

        public void UnHilightWinningSpaces(object group)
        {
            for (int i = 0; i <= 45; i++)
                if (_isWinningSpace[i]) Board?.ShowHilight(i, false, group, false, 0.0, 0);
            Board?.ResetAllArrows();
        }

        #endregion

        #region Frame loop

        /// <summary>
        /// Outside a tutorial, A speeds up the callbacks only between betting phases.
        /// ResetAnimationSpeed puts normal speed back when the next phase starts.
        /// </summary>
        private void HandleGlobalInput(double ticks)
        {
            var pad = Pad;
            if (pad == null) return;

            if (Tutorial)
            {
                HandleTutorialInput(pad, ticks);
                return;
            }

            // Hold A to play the pub game faster.
            if (!BlockGameInput && _pump == null && pad.BtnAPressed)
                CallbackManager.Speed = 3.0;
        }

        /// <summary>
        /// BlockGameInput is recomputed every frame, so opening quick tips or standings pauses
        /// betting input until it closes.
        /// </summary>
        private bool GameLoop(double ticks)
        {
            BlockGameInput = OverlayManager is OverlayManager overlays &&
                             (overlays.QuickTipsShowing || overlays.StandingsShowing);

            HandleGlobalInput(ticks);
            _pump?.Invoke(ticks);
            UpdatePlayerChipDisplays(ticks);
            WinNumbers?.Update(ticks);
            return false;
        }

        #endregion

        #region Board navigation

        /// <summary>
        /// Unfocuses the old space only when the cursor actually moves, then focuses the current
        /// one.
        /// </summary>
        public void JumpToNewLocation(int id, bool fade, object group)
        {
            if (Current != id)
            {
                Board?.ShowFocus(Current, false, true, group, false);
                Current = id;
            }
            Board?.ShowFocus(Current, true, fade, group, false);
        }

        /// <summary>
        /// The D-pad overrides the left stick. Releasing both resets the repeat timing, so the next
        /// push moves at once. KeystoneRules.NextBetLocation turns the direction into the
        /// neighbouring space.
        /// </summary>
        public void Navigate(GamePad pad, double ticks, object group)
        {
            double x = 0.0;
            double y = 0.0;
            if (pad != null)
            {
                x = pad.DPadRight ? 1.0 : (pad.DPadLeft ? -1.0 : pad.ThumbLX);
                y = pad.DPadUp ? 1.0 : (pad.DPadDown ? -1.0 : pad.ThumbLY);
            }

            // Stop quickly when the player is no longer navigating.
            if (Math.Abs(x) <= 0.0 && Math.Abs(y) <= 0.0)
            {
                _ticksTillNextMove = 0.0;
                MoveWaitTime = MaxCursorWaitTime;
                return;
            }

            if (_ticksTillNextMove > 0.0)
            {
                _ticksTillNextMove -= ticks;
                return;
            }
            _ticksTillNextMove = MoveWaitTime;
            MoveWaitTime *= CursorWaitTimeFactor;
            if (MoveWaitTime < MinCursorWaitTime)
                MoveWaitTime = MinCursorWaitTime;

            double angle = KeystoneRules.AtanDegrees(y, x);
            if (angle < 0.0) angle += 360.0;
            int n = KeystoneRules.NextBetLocation(Current, angle);
            if (n != Current)
                JumpToNewLocation(n, false, group);
        }

        #endregion

        #region Chips / bets

        /// <summary>
        /// Clears saved last bets, AI counts per space and every seated player's bets on all
        /// boards.
        /// </summary>
        public void ClearBets()
        {
            for (int i = 0; i <= 45; i++)
                _lastBets[i] = 0;
            foreach (var info in _boardInfos)
            {
                for (int j = 0; j <= 45; j++)
                    info.AiBettorsOnSpace[j] = 0;
                for (int seat = 0; seat < SeatsPerTable; seat++)
                    info.GetPlayer(seat)?.ClearBets();
            }
        }

        /// <summary>
        /// On the main board, AI seats keep one place free for the human while the human is still
        /// betting or already has a bet on the space. For example, a capacity of 3 then lets only 2
        /// AI bettors in.
        /// </summary>
        public bool IsRoomForAiBet(BoardInfo info, int id, int seat)
        {
            int maxBettors = Board?.MaxBettorsOnSpace(id) ?? 0;

            // Adjust capacity to accommodate whether a player has bet and finished betting.
            var human = GetHumanPlayer();
            if (seat != 0 && IsMainBoard(info) &&
                (!HumanFinishedBetting || (human != null && human.Bets[id] > 0)))
                maxBettors--;

            return info.AiBettorsOnSpace[id] < maxBettors;
        }

        /// <summary>
        /// Clamps the new bet between 0 and the space's cap and returns false only when that leaves
        /// the bet unchanged. Decreases always apply. Increases apply only when chips cover them,
        /// though Bloodstone never deducts them. It returns true whenever the clamped target
        /// differs, even if the increase could not be paid. A bet reaching 0 releases the stack's
        /// owner.
        /// </summary>
        public bool ChangeBet(int amount, KeystonePlayer player, int id, bool playSound, object group)
        {
            int[] playerBets = player.Bets;
            int playerBet = playerBets[id];
            int currentBet = playerBet + amount;
            if (currentBet < 0) currentBet = 0;
            else if (currentBet > _maxBets[id]) currentBet = _maxBets[id];

            if (currentBet == playerBet)
                return false;

            int currentDeltaBet = currentBet - playerBet;
            int playerChips = player.Chips;

            if (currentDeltaBet < 0 || (currentDeltaBet > 0 && currentDeltaBet <= playerChips))
            {
                playerBets[id] = currentBet;
                var chipStack = Board?.GetChipStack(0, id);
                if (chipStack != null)
                {
                    chipStack.Value = currentBet;
                    if (currentBet == 0) chipStack.Owner = -1;
                }

                if (!Bloodstone)
                {
                    player.Chips = playerChips - currentDeltaBet;
                    var playerStack = Board?.GetPlayerStack(0);
                    if (playerStack != null) playerStack.Value = player.Chips;
                }

                if (playSound)
                    PlayDelayedSound(0.0, Bloodstone ? "BS_chips01Single" : "K_playerBetChanged", group);
            }
            return true;
        }

        #endregion

        #region Bet totals

        /// <summary>
        /// Bloodstone totals show exposure; normal totals show chips staked.
        /// </summary>
        public void UpdateBetStatsRecount(bool arch)
        {
            var human = GetHumanPlayer();
            if (human == null) return;
            if (Bloodstone)
            {
                if (arch) ArchBetsValue = BloodstoneExposure(human, true);
                else InsideBetsValue = BloodstoneExposure(human, false);
            }
            else
            {
                if (arch) ArchBetsValue = human.GetBetAmount(true);
                else InsideBetsValue = human.GetBetAmount(false);
            }
            UpdateBetStats();
        }

        /// <summary>
        /// Bloodstone shows arch exposure, inside exposure, their sum and the combined wins. A
        /// normal game shows bets and wins separately for arch and inside.
        /// </summary>
        public void UpdateBetStats()
        {
            if (Bloodstone)
                Board?.UpdateBetStats(ArchBetsValue, InsideBetsValue, ArchBetsValue + InsideBetsValue,
                    ArchWinsValue + InsideWinsValue);
            else
                Board?.UpdateBetStats(ArchBetsValue, ArchWinsValue, InsideBetsValue, InsideWinsValue);
        }

        #endregion
    }
}
