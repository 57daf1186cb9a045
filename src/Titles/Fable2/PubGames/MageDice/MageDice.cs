/*
 * Runs a wager-and-spin game on the framework's PubGame base. PostInitialize builds the variants,
 * players, chip stacks and boards, and then GameLoop runs every frame and calls whichever
 * MageDiceState delegate is active. A round goes from the default waiting state through
 * ChargePlayerForSpin and StartNewSpin into StateSpinSwitches. That state starts the reel and
 * bonus animations and moves on when their callbacks set _spinState; AwardPayout then credits
 * chips and goes back to the default state. The display helpers write chip, bet, win, free-spin
 * and legend values into named child clips of the root, and they skip any clip that is absent.
 */
using System;
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;
using Action = Peldelix.Titles.Fable2.PubGames.Framework.Action;

namespace Peldelix.Titles.Fable2.PubGames.MageDice
{
	// MageDice main class.
	public sealed partial class MageDice : PubGame
	{
		/// <summary>
		/// Set to this instance in PreInitialize and cleared in CleanUp, so it is only non-null
		/// while a game is running.
		/// </summary>
		public static MageDice Game { get; private set; }
		/// <summary>
		/// Raised from outside this class; PlayTickSound consumes it and clears it after each tick
		/// sound, and ResetTickDelayForNewSpin clears it at the start of each spin.
		/// </summary>
		public static bool RequestAudioTick { get; set; }
		public static bool SpeedAnimation { get; set; } // Speeds up spin animation when true.
		/// <summary>
		/// StartNewSpin and the tutorial's post-spin stages set this; only AwardPayout's no-bonus
		/// branch clears it, and DoIdleTasks will not queue win animations while it is set.
		/// </summary>
		public static bool KillWinAnims { get; set; }   // Don't play win anims when true.

		/// <summary>
		/// Index 0 always holds TablesA; the tutorial appends TablesC as index 1 and TablesB as
		/// index 2, so any other game has only index 0.
		/// </summary>
		private readonly List<GameVariant> _variants = new List<GameVariant>();
		/// <summary>
		/// Index i matches _players[i]: entry 0 is the animated board for the human player and the
		/// rest are plain boards that Reset creates for tournament AI players.
		/// </summary>
		private readonly List<GameBoard> _boards = new List<GameBoard>();
		private readonly List<Player> _players = new List<Player>();
		private readonly IPubClip _root;
		/// <summary>
		/// The active state delegate is called once per frame, and the default state is the one
		/// that play returns to after a payout. The code tests the current state by comparing with
		/// a new delegate for the same method, which delegate equality (same target and method)
		/// allows.
		/// </summary>
		private MageDiceState _activeState, _defaultState;
		private AnimatingGameBoard _board;
		private Player _player;
		private ChipStackMulti _chipStack;
		private MageDiceWinVars _winVars;
		private int _activeVariant;
		/// <summary>
		/// _spinState takes the Spin* constants and _animState takes the Anim* constants from
		/// MageDiceStates.
		/// </summary>
		private int _spinState, _animState;
		private int _totalSpins;
		/// <summary>
		/// Set by ChargePlayerForSpin. UpdateDisplay uses it to keep the free-spin panel visible
		/// during a spin that used up the last free spin.
		/// </summary>
		private bool _thisSpinIsFree;
		/// <summary>
		/// The glint counter and wager timeout count down by frame ticks. At 200 ticks between
		/// free-spin dings, three newly won spins finish counting about 600 ticks after the first
		/// ding.
		/// </summary>
		private double _glintCounter, _wagerTimeout, _ticksBetweenFreeSpinSounds = 200;
		/// <summary>
		/// Last stick direction seen while adjusting the wager: 1 means up, -1 means down and 0
		/// means none.
		/// </summary>
		private int _lastBetInput;
		/// <summary>
		/// The cost of the last paid spin. The slow chip count-up moves in whole multiples of it.
		/// </summary>
		private int _lastBet;
		/// <summary>
		/// The chip total currently on screen. UpdatePlayerChipDisplay moves it step by step toward
		/// _chipStack.Value.
		/// </summary>
		private int _lastChips;
		/// <summary>
		/// The cost of the last paid spin, reported once through PointsEarned after payout outside
		/// tournaments and the tutorial.
		/// </summary>
		private int _savedPoints;
		private double _winAnimDelay;
		/// <summary>
		/// Newly won free spins not yet counted up on screen. UpdateDisplay subtracts it from the
		/// totals shown.
		/// </summary>
		private int _freeSpinCounter;
		private double _freeSpinSoundDelay;
		private bool _slowChipCount, _slowChipCountSoundOn;
		private double _chipCountTicks;
		/// <summary>
		/// Gives a slow-count step interval of 1000 / 5 = 200 ticks.
		/// </summary>
		private readonly double _chipDingsPerSecond = 5;
		private double _tickAudioTimer;

		// Inputs and debug:
		private bool _showDebug;
		private bool _useDebugOverride;
		private int _debugCursor;
		private double _debugUITimer;
		/// <summary>
		/// Reel image indices for forced results. Entries 0 to 5 are edited through debug menu rows
		/// 0 to 5. Entry 3 drives the first bonus switch and entry 4 drives the second.
		/// </summary>
		private readonly int[] _debugOverrides = new int[6];

		// Legends:
		private bool _spinLegendShowing, _freeSpinLegendShowing;
		private bool _adjustBetLegendShowing, _buyChipsLegendShowing, _triggersLegendShowing, _endTourneyLegendShowing;
		private bool _freeSpinsShowing, _bonusMultiplierShowing;
		/// <summary>
		/// While false, DoIdleTasks ignores stick, d-pad and shoulder bet changes. The tutorial
		/// turns it on only for certain stages.
		/// </summary>
		private bool _allowWagerAdjustment = true;

		// Speeds (and timers)
		public double ReelSpeedBoost { get; set; } = 2.5;
		/// <summary>
		/// Passed with the two extensions into every AnimatingGameBoard that Reset creates.
		/// </summary>
		public List<double> SpinTimes { get; } = new List<double>() { 0.8, 1.3, 0.8, 1.3, 0.8, 1.3, 0.8, 1.3, 0.8, 1.3, 0.8, 1.3 };
		public double SpinTimeExtension1 { get; set; } = 0.7;
		public double SpinTimeExtension2 { get; set; } = 0.7;

		// Win sounds:
		public int WinThreshold3 { get; set; } = 10; // x = medium  win, "applause03_medium" sound
		public int WinThreshold4 { get; set; } = 30; // x = large   win, "applause04_large"  sound
		public int WinThreshold5 { get; set; } = 55; // x = jackpot win, "applause05_jackpot" sound

		/// <summary>
		/// PostInitialize scales the three win thresholds by this in tournaments, truncating to
		/// int.
		/// </summary>
		public double TourneyWinThresholdMultiplier { get; set; } = 1;

		// Variant tables
		public MageDiceTables TablesA { get; } = new MageDiceTables(3);
		public MageDiceTables TablesB { get; } = new MageDiceTables(4);
		public MageDiceTables TablesC { get; } = new MageDiceTables(6);

		public MageDice(IPubGameHost host, IPubTimer timer, IPubRandom random, IPubClip root) : base(host, timer, random)
		{
			_root = root;
		}

		public bool AllowDebug { get; set; }
		/// <summary>
		/// Throws if _activeVariant is outside _variants, which outside the tutorial means any
		/// index but 0.
		/// </summary>
		public GameVariant Variant => _variants[_activeVariant];

		public int ActiveVariantIndex => _activeVariant;

		public int TotalSpins => _totalSpins;

		public AnimatingGameBoard Board => _board;

		/// <summary>
		/// Index 0 is the human player's animated board; higher indices follow _players.
		/// </summary>
		public GameBoard GetBoard(int index) => _boards[index];

		public Player GetPlayer(int index) => _players[index];

		public IPubClip Root => _root;

		public void SetPad(GamePad pad) => Pad = pad;

		/// <summary>
		/// Copies at most six values, leaves the remaining overrides unchanged when fewer are
		/// given, and makes every later spin use the overrides until they are toggled off.
		/// </summary>
		public void ForceReels(IReadOnlyList<int> values)
		{
			for (int i = 0; i < _debugOverrides.Length && i < values.Count; i++)
				_debugOverrides[i] = values[i];
			_useDebugOverride = true;
		}

		/// <summary>
		/// Resets per-game fields before PostInitialize runs. The win-amount clip is read here only
		/// for its position and scale, which later go to the animated board.
		/// </summary>
		protected override void PreInitialize()
		{
			Game = this;
			Action.DefaultCallbackManager = CallbackManager;
			AutoPlay = false;
			_activeVariant = 0;
			_lastBetInput = 0;
			_wagerTimeout = 0;
			_debugCursor = 0;
			_debugUITimer = 0;
			_showDebug = false;
			_useDebugOverride = false;
			_lastChips = 0;
			_glintCounter = 0;
			_allowWagerAdjustment = true;
			_freeSpinCounter = 0;
			_freeSpinSoundDelay = 0;
			_savedPoints = 0;
			_slowChipCount = false;
			_slowChipCountSoundOn = false;
			_chipCountTicks = 0;
			_lastBet = 0;
			_winAnimDelay = 0;
			var winAmountClip = _root.GetChild("winAmount");
			if (winAmountClip != null) {
				_winVars = new MageDiceWinVars(
					winAmountClip.X,
					winAmountClip.Y,
					winAmountClip.XScale,
					winAmountClip.YScale
				);
				// Moves the clip to a fresh top depth before removing it, the same step
				// ReplaceClip takes for clips at a negative depth.
				winAmountClip.SwapDepths(_root.GetNextHighestDepth());
				winAmountClip.RemoveMovieClip();
			}
		}

		protected override void PostInitialize()
		{
			// Variant order fixes SwitchVariant indices: 0 is TablesA, 1 is TablesC and 2 is
			// TablesB.
			_variants.Add(TablesA.ToVariant(MinBet));
			if (Tutorial) {
				_variants.Add(TablesC.ToVariant(MinBet));
				_variants.Add(TablesB.ToVariant(MinBet));
			}

			// Must come before the name label below, which reads _player.Name.
			InitPlayers();
			Localize("betStats", "betLabel", "txtBetLabel");
			Localize("betStats", "winLabel", "txtWinLabel");
			Localize("freeSpins", "label", "txtFreeSpinsLabel");
			Localize("bonusMultiplier", "label", "txtBonusLabel");
			Localize("bonusMultiplier", "thisLabel", "txtBonusLabelThis");
			Localize("bonusMultiplier", "nextLabel", "txtBetLabelNext");
			var playerNameLabel = _root.GetChild("player0name")?.GetChild("label");
			if (playerNameLabel != null) {
				Localizer.Localize(playerNameLabel, "txtPlayerName", new Dictionary<string, string> {
					["value"] = _player.Name,
				});
			}

			// InitChips attaches the shadow clips that AdjustLayers then reorders, and Reset needs
			// _winVars from PreInitialize and the variant list built above.
			InitChips();
			AdjustLayers();
			Reset();
			// GameLoop always returns false, so it keeps running every frame for the life of the
			// game.
			Action.RunUntilTrue(this, GameLoop);

			// The tutorial always forces reel results and uses StateTutorialNext as its default
			// state. Each return to the default state therefore moves the tutorial one stage on,
			// starting from -1 and going to stage 0.
			if (Tutorial) {
				_useDebugOverride = true;
				_tutorialStage = -1;
				if (OverlayManager is OverlayManager om) {
					om.AllowQuickTips = false;
				}
				_defaultState = new MageDiceState(StateTutorialNext);
			} else {
				_defaultState = new MageDiceState(StateWaitForPlayer);
				if (OverlayManager is OverlayManager om2) {
					om2.ForceQuickTips(QuickTipDelay);
				}
			}

			if (Tournament) {
				_player.Rank = 1;
				UpdateTourneySpin();
				UpdateTourneyRank();
				// With a multiplier of 1.5 the defaults become 15, 45 and 82 (82.5 truncated).
				WinThreshold3 = (int)( WinThreshold3 * TourneyWinThresholdMultiplier );
				WinThreshold4 = (int)( WinThreshold4 * TourneyWinThresholdMultiplier );
				WinThreshold5 = (int)( WinThreshold5 * TourneyWinThresholdMultiplier );
			} else _root.GetChild("tourneyStats")?.RemoveMovieClip();

			// The no-op StateWaiting holds play until PreFadeIn's queued GoToDefaultState switches
			// to the real default state.
			_activeState = new MageDiceState(StateWaiting);
			PreFadeIn();
		}

		/// <summary>
		/// Silently skips labels whose parent or child clip is missing.
		/// </summary>
		private void Localize(string parent, string child, string key)
		{
			var c = _root.GetChild(parent)?.GetChild(child);
			if (c != null) Localizer.Localize(c, key);
		}

		/// <summary>
		/// Keeps the human player at _players[0], which the board indexing depends on.
		/// </summary>
		private void InitPlayers()
		{
			var p0 = PlayerInfo.GetPlayer(0);
			if (p0 == null) {
				// If no player sits in seat 0, a human player is added and then read back.
				AddHumanPlayer(0, "Player_0", 0, 0, 1, 0, 0);
				p0 = PlayerInfo.GetPlayer(0);
			}
			_player = p0;
			_players.Clear();
			_players.Add(_player);
			// A null result from GetNewUnseatedPlayer is skipped, so a tournament can end up with
			// fewer than NumberOfAIPlayers opponents.
			if (Tournament) {
				for (int i = 0; i < NumberOfAIPlayers; i++) {
					var ai = PlayerInfo.GetNewUnseatedPlayer(Random);
					if (ai != null) {
						ai.IsSeated = true;
						_players.Add(ai);
					}
				}
			} else if (Tutorial) {
				_player.Chips = 100;
			}
			// Setting the displayed total to the real total here means the game opens without a
			// count-up animation.
			_lastChips = _player.Chips;
		}
		
		private void DisposeBoards()
		{
			foreach (var b in _boards) b.Dispose();
			_boards.Clear();
		}

		/// <summary>
		/// Rebuilds every board for the current Variant. It is called at start-up and by
		/// SwitchVariant, and it clears spin counters and refreshes all text.
		/// </summary>
		public void Reset()
		{
			DisposeBoards();

			_board = new AnimatingGameBoard(Variant, SkinIndex, SpinTimes, SpinTimeExtension1, SpinTimeExtension2, _winVars, _root, Random, Audio, Localizer);
			_board.Init();
			_boards.Add(_board);

			// Creates one plain board for each AI player so that board indices keep matching
			// player indices.
			for (int i = 1; i < _players.Count; i++)
			{
				var b = new GameBoard(Variant, Random, Audio);
				b.Init();
				_boards.Add(b);
			}

			_totalSpins = 0;
			_thisSpinIsFree = false;
			_slowChipCount = false;
			UpdateDisplay();
			UpdateChipstack();
			UpdateBetAmount();
			UpdateWinAmount();
			UpdateDebug();
		}

		public bool GameLoop(double ticks, object callbackData, bool blocked)
		{
			// Input runs before the state so that SpeedAnimation and the debug toggles apply
			// within the same frame.
			HandleGlobalInput(ticks);
			DebugInfo();
			ShowButtons();
			UpdatePlayerChipDisplay(ticks);
			_activeState?.Invoke(ticks);
			return false;
		}

		private void StateWaiting(double ticks) { }

		/// <summary>
		/// Runs once the startup "legend" action fires, and plays the intro flourish as it switches
		/// to the default state.
		/// </summary>
		private void GoToDefaultState()
		{
			PlaySound.Once(Audio, "M_introFlourish", "legend");
			_activeState = _defaultState;
		}

		private void StateWaitForPlayer(double ticks)
		{
			var ovm = OverlayManager as OverlayManager;
			bool blockInput = ovm != null && (ovm.StandingsShowing || ovm.QuickTipsShowing);

			bool buttonPressed = Pad != null && Pad.BtnAPressed;
			// Autoplay, or the board's own free-spin autoplay, starts spins without a button press
			// except during the board's first payout sequence, when the A button is required.
			bool input = (AutoPlay || _board.AutoPlayFreeSpins()) && !_board.FirstPayoutSequence ? true : buttonPressed;
			if (!blockInput && input)
			{
				PulseLegend(2);
				// In a tournament, a spin request after the last round ends the tournament instead
				// of spinning.
				if (Tournament && _totalSpins >= TournamentRounds) { 
					TournamentCompleted();
					return;
				}
				// Turning AutoPlay off here stops autoplay from asking for a spin again on every
				// later frame.
				if (!ChargePlayerForSpin()) {
					AutoPlay = false;
					return;
				}
				StartNewSpin();
				// AI boards spin only after the human board has started.
				RollTournamentBoards();
			}
			else DoIdleTasks(ticks); // Idle shimmers, wager setting input
		}

		private void ResetGlint() => _glintCounter = GlintDelay;

		/// <summary>
		/// Runs while the game waits for a spin. Most of its work is skipped when standings are
		/// showing, and the win-animation and free-spin count-up parts are skipped while a
		/// tournament result is showing.
		/// </summary>
		private void DoIdleTasks(double ticks)
		{
			bool standingsShowing = false;
			bool quickTipsShowing = false;
			bool tourneyResult = false;
			if (OverlayManager is OverlayManager om) {
				standingsShowing = om.StandingsShowing;
				quickTipsShowing = om.QuickTipsShowing;
				tourneyResult = om.TournamentResultShowing;
			}
			if (!standingsShowing)
			{
				// A glint plays after every GlintDelay ticks of idling, but only before the board
				// has paid.
				if (!_board.Paid && !quickTipsShowing)
				{
					_glintCounter -= ticks;
					if (_glintCounter < 0)
					{
						_board.AnimateGlint();
						ResetGlint();
					}
				}
				if (_allowWagerAdjustment && Pad != null)
				{
					// With a MinBet of 10 and a MaxBet of 50 this is 5. It falls back to 1 when
					// MinBet is 0.
					int multiOneStep = MinBet != 0 ? MaxBet / MinBet : 1;
					if (Pad.LeftShoulderPressed)
					{
						_board.ChangeBetMultiple(multiOneStep, multiOneStep, true);
						UpdateBetAmount();
					}

					// Both sticks and the d-pad add together and are then clamped, so opposite
					// inputs can cancel each other out.
					double horizontal = 0, vertical = 0; // from both thumbsticks plus dpad
					if (Pad.LeftThumbLeft || Pad.LeftThumbRight) horizontal = Pad.ThumbLX;
					if (Pad.RightThumbLeft || Pad.RightThumbRight) horizontal += Pad.ThumbRX;
					if (Pad.DPadRight) horizontal++; else if (Pad.DPadLeft) horizontal--;
					horizontal = Math.Clamp(horizontal, -1, 1);

					if (Pad.LeftThumbUp || Pad.LeftThumbDown) vertical = Pad.ThumbLY;
					if (Pad.RightThumbUp || Pad.RightThumbDown) vertical += Pad.ThumbRY;
					if (Pad.DPadUp) vertical++; else if (Pad.DPadDown) vertical--;
					vertical = Math.Clamp(vertical, -1, 1);

					int input = 0; // 0 = no input, 1 = up, -1 = down
					if (Math.Abs(horizontal) > 0 || Math.Abs(vertical) > 0)
					{
						// The angle is measured in degrees from the right; from 0 to 135 or above
						// 315 counts as increase. Right (0) and up (90) therefore raise the bet,
						// and left (180) and down (270) lower it.
						double angle = 180 * Math.Atan2(vertical, horizontal) / Math.PI;
						if (angle < 0) angle += 360;
						input = (angle <= 135 || angle > 315) ? 1 : -1;
					}

					// A held direction repeats every WagerInterval ticks. The third argument is
					// true only when the direction differs from the previous one.
					if (_wagerTimeout <= 0)
					{
						if (input != 0)
						{
							if (_board.ChangeBetMultiple(input > 0 ? 1 : -1, multiOneStep, _lastBetInput != input))
								PulseLegend(1);
							_wagerTimeout = WagerInterval;
							UpdateBetAmount();
						}
						_lastBetInput = input;
					}
					else
					{
						_wagerTimeout -= ticks;
						// A change of direction, including letting go of the stick, clears the
						// timeout so the next input takes effect on the next frame.
						if (input != _lastBetInput) _wagerTimeout = 0;
					}
				}
			}

			if (tourneyResult) return;
			
			// Show free game and bonus multiplier wheel animations
			if (_board.Paid && _animState != AnimPlaying && !KillWinAnims)
			{
				_winAnimDelay -= ticks;
				if (_winAnimDelay < 0)
				{
					_winAnimDelay = 66;
					_board.PlayNextWinAnimation();
					_animState = AnimPlaying;
					Wait.UntilFinished("Payout");
					Action.RunOnce(this, AnimFinishedCallback, "Payout");
				}
			}

			// Count up and update display for free spins won
			if (_freeSpinCounter > 0)
			{
				_freeSpinSoundDelay -= ticks;
				if (_freeSpinSoundDelay <= 0)
				{
					_freeSpinSoundDelay += _ticksBetweenFreeSpinSounds;
					PlaySound.Once(Audio, "G_countUpDing");
					_freeSpinCounter--;
					UpdateDisplay();
				}
			}
		}

		/// <summary>
		/// Moves through the Spin* states. The reel and bonus animations finish through FinishSpin,
		/// which sets SpinFinished, and the board's BonusUnlocked value then picks payout, the
		/// first bonus or the second bonus.
		/// </summary>
		private void StateSpinSwitches(double ticks)
		{
			switch (_spinState)
			{
				// Forced switches use the debug override values in place of a random start.
				case SpinNotBegun:
					if (_useDebugOverride)
						_board.DebugForceSwitches(_debugOverrides);
					else _board.BeginSpin();
					_board.AnimateSpin();
					Wait.UntilFinished("SwitchAnim");
					// FinishSpin is queued in the "SwitchAnim" group, so the state stays at
					// SpinBegun until that group's animation is done.
					Action.RunOnce(this, FinishSpin, "SwitchAnim");
					ResetTickDelayForNewSpin();
					_spinState = SpinBegun;
					break;
				case SpinBegun:
				case SpinBonus1:
				case SpinBonus2:
					// While any animation runs, the only work is the throttled tick sound.
					PlayTickSound(ticks);
					break;
				case SpinFinished:
					// This value is read again after each bonus animation, so the board decides
					// whether a bonus leads to another bonus or to the payout.
					switch (_board.BonusUnlocked)
					{
						case 0: // Spin completed without bonus, award payout
							KillWinAnims = false;
							AwardPayout();
							break;
						case 1: // First bonus. Prep spin animation, play it, then go to SpinBonus1 state
							if (_useDebugOverride)
								_board.DebugForceBonusSwitch(_debugOverrides[3]);
							else _board.BeginBonusSpin();
							_board.AnimateBonusSpin();
							Wait.UntilFinished("SwitchAnim");
							Action.RunOnce(this, FinishSpin, "SwitchAnim");
							ResetTickDelayForNewSpin();
							_spinState = SpinBonus1;
							break;
						case 2: // Second bonus. Prep spin animation, play it, then go to SpinBonus2 state
							if (_useDebugOverride)
								_board.DebugForceBonus2Switch(_debugOverrides[4]);
							else _board.BeginBonus2Spin();
							_board.AnimateBonus2Spin();
							Wait.UntilFinished("SwitchAnim");
							Action.RunOnce(this, FinishSpin, "SwitchAnim");
							ResetTickDelayForNewSpin();
							_spinState = SpinBonus2;
							break;
					}
					break;
			}
		}

		private void FinishSpin()
		{
			_spinState = SpinFinished;
		}

		private void AnimFinishedCallback()
		{
			_animState = AnimFinished;
		}

		// Check if player has enough points to spin. They do if the spin is free. Returns true if game can begin.
		private bool ChargePlayerForSpin()
		{
			// A free spin skips the chip check and leaves _savedPoints and _lastBet as they were.
			_thisSpinIsFree = _board.FreeSpins > 0;
			if (_thisSpinIsFree) return true;
			else if (_player.Chips < _board.CostPerSpin())
			{
				PlaySound.Once(Audio, "G_notEnoughMoney");
				OverlayManager?.ActivateNeedChipsAlert();
				return false;
			}
			// The spin cost is deducted at once, and the chip stack animates down before the spin
			// starts.
			_player.Chips -= _board.CostPerSpin();
			_savedPoints = _board.CostPerSpin();
			_lastBet = _board.CostPerSpin();
			UpdateChipstack();
			return true;
		}

		private void StartNewSpin()
		{
			// Clears the previous round's count-up, delays and speed-up, and marks win animations
			// as blocked until AwardPayout allows them again.
			_totalSpins++;
			_freeSpinCounter = 0;
			_slowChipCount = false;
			_winAnimDelay = 0;
			// Every board, including the AI boards, is told a new spin has begun before
			// RollTournamentBoards spins them.
			foreach (var board in _boards) board.NewSpin();
			SpeedAnimation = false;
			KillWinAnims = true;
			_spinState = SpinNotBegun;
			_activeState = new MageDiceState(StateSpinSwitches);
			UpdateDisplay();
			UpdateWinAmount();
			ResetGlint();
		}

		/// <summary>
		/// Credits the result and returns to the default state. While free spins remain, chips are
		/// not credited and only this spin's payout is applauded; once free spins reach zero,
		/// RunningPayout is credited.
		/// </summary>
		private void AwardPayout()
		{
			_board.ResolveAndPay();
			int cost = _board.CostPerSpin();
			if (_board.FreeSpins == 0)
			{
				_player.Chips += _board.RunningPayout;
				if (_board.RunningPayout > 0) _slowChipCount = true;
				// With a cost of 5, the achievement needs a running payout of 500 or more, outside
				// the tutorial and tournaments.
				if (!Tutorial && !Tournament && _board.RunningPayout >= 100 * cost) AchievementEarned("SB_BigSpinner");
				Applaud(_board.RunningPayout, cost);
			}
			else
				Applaud(_board.Payout, cost);

			PayTournamentBoards();

			_activeState = _defaultState;
			// The growth sound plays when the next spin's bonus multiplier is higher than the
			// current one.
			if (_board.BonusMultiplier < _board.NextBonusMultiplier)
				PlaySound.Once(Audio, "M_bonusMultiplierGrowth");
			_freeSpinCounter = _board.NewFreeSpins;
			UpdateDisplay();
			UpdateWinAmount();
			UpdateChipstack();
			// Outside tournaments and the tutorial, this reports the cost of the last paid spin
			// once and then clears it.
			if (_savedPoints > 0 && !Tournament && !Tutorial)
			{
				PointsEarned(_savedPoints);
				_savedPoints = 0;
			}
		}
		
		/// <summary>
		/// Only the highest threshold reached plays. With a cost of 5 and thresholds of 10, 30 and
		/// 55, wins of 50, 150 and 275 chips start the three tiers.
		/// </summary>
		private void Applaud(int amount, int cost)
		{
			if (amount >= WinThreshold5 * cost) PlaySound.Once(Audio, "applause05_jackpot");
			else if (amount >= WinThreshold4 * cost) PlaySound.Once(Audio, "applause04_large");
			else if (amount >= WinThreshold3 * cost) PlaySound.Once(Audio, "applause03_medium");
		}

		/// <summary>
		/// Each AI player always pays MinBet and spins without animation. A second bonus is checked
		/// after the first bonus spin, so both can resolve within one roll.
		/// </summary>
		private void RollTournamentBoards()
		{
			for (int i = 1; i < _players.Count; i++)
			{
				_players[i].Chips -= MinBet;
				var board = _boards[i];
				board.BeginSpin();
				if (board.BonusUnlocked == 1) board.BeginBonusSpin();
				if (board.BonusUnlocked == 2) board.BeginBonus2Spin();
			}
			UpdateTourneySpin();
		}

		/// <summary>
		/// AI payouts are credited straight away, then the standings are recalculated.
		/// </summary>
		private void PayTournamentBoards()
		{
			for (int i = 1; i < _players.Count; i++)
			{
				var board = _boards[i];
				board.ResolveAndPay();
				_players[i].Chips += board.Payout;
			}
			UpdateTourneyRank();
		}

		private void HandleGlobalInput(double ticks)
		{
			if (Pad == null) return;
			// Pressing A during a spin speeds up the animation, and StartNewSpin clears this on
			// the next spin.
			if (Pad.BtnAPressed && _activeState == new MageDiceState(StateSpinSwitches)) SpeedAnimation = true;
			if (!AllowDebug) return;
			if (Pad.RightShoulderPressed) _showDebug = !_showDebug;
			// After each handled d-pad press, debug input pauses for 100 ticks so a held button
			// does not race through the menu.
			if (_debugUITimer > 0) { _debugUITimer -= ticks; return; }
			if (Pad.DPad == DPadValue.None) return;
			int delta = 0;
			// The cursor moves over rows 0 to 8 and wraps at both ends. Moving the cursor only
			// redraws; it does not change a value.
			if (Pad.DPadUp) _debugCursor = ( _debugCursor - 1 ) < 0 ? 8 : ( _debugCursor - 1 );
			else if (Pad.DPadDown) _debugCursor = ( _debugCursor + 1 ) > 8 ? 0 : ( _debugCursor + 1 );
			else if (Pad.DPadLeft) delta = -1;
			else if (Pad.DPadRight) delta = 1;
			if (delta == 0) { UpdateDebug(); _debugUITimer = 100; return; }
			if (_debugCursor < 6) {
				int count = Variant.ReelImages.Count;
				// C#'s % keeps the sign of the dividend, so stepping down from 0 gives -1, which
				// is then wrapped to count - 1. With 9 images, 8 + 1 wraps to 0 and 0 - 1 wraps to
				// 8.
				_debugOverrides[_debugCursor] = ( _debugOverrides[_debugCursor] + delta ) % count;
				if (_debugOverrides[_debugCursor] < 0) _debugOverrides[_debugCursor] = count - 1;
			} else if (_debugCursor == 6) {
				_useDebugOverride = !_useDebugOverride;
			} else if (_debugCursor == 7) {
				AutoPlay = !AutoPlay;
			} else if (_debugCursor == 8) {
				_showDebug = !_showDebug;
			}
			UpdateDebug();
			_debugUITimer = 100;
		}
		
		/// <summary>
		/// Reports true while a spin is animating or free spins remain, meaning quitting now would
		/// forfeit something.
		/// </summary>
		public override bool EndGameWarning()
		{
			return _activeState == new MageDiceState(StateSpinSwitches) || (_board != null && _board.FreeSpins > 0);
		}

		protected override void CleanUp()
		{
			DisposeBoards();
			Game = null;
			Action.DefaultCallbackManager = null;
		}

		/// <summary>
		/// Each shadow is attached at the top depth and copies its stack's position and scale.
		/// AdjustLayers later moves it below the stacks.
		/// </summary>
		private void InitChips()
		{
			void Shadow(string stackName, string shadowName)
			{
				var stack = _root.GetChild(stackName);
				if (stack == null) return;
				var shadow = _root.AttachMovie("chipStackShadow", shadowName, _root.GetNextHighestDepth());
				if (shadow == null) return;
				shadow.X = stack.X; shadow.Y = stack.Y;
				shadow.XScale = stack.XScale; shadow.YScale = stack.YScale;
			}
			Shadow("Stack0A", "Shadow0A"); Shadow("Stack0B", "Shadow0B"); Shadow("Stack0C", "Shadow0C");
			_chipStack = new ChipStackMulti(
				Child("Stack0A"), _root.GetChild("Shadow0A"),
				Child("Stack0B"), _root.GetChild("Shadow0B"),
				Child("Stack0C"), _root.GetChild("Shadow0C"),
				Random
			);
			_chipStack.SetValue(_player.Chips, null);
			UpdatePlayerChipText(_player.Chips);
		}

		/// <summary>
		/// Never returns null, because a missing stack is replaced by a new empty clip so
		/// ChipStackMulti always has a clip.
		/// </summary>
		private IPubClip Child(string name) => _root.GetChild(name) ?? _root.CreateEmptyMovieClip(name, _root.GetNextHighestDepth());

		/// <summary>
		/// Each named clip is moved to the next top depth in turn, so the list order becomes the
		/// stacking order from bottom to top. Debug layers are removed when debugging is off.
		/// </summary>
		private void AdjustLayers()
		{
			string[] layers = { "board", "button1", "button2", "button3", "button4", "button5",
				"Shadow0A", "Shadow0C", "Shadow0B", "Stack0A", "Stack0C", "Stack0B",
				"playerChips", "player0name", "freeSpins", "bonusMultiplier", "tourneyStats", "betStats", "overlays",
				"debugMenu", "callbackText", "debugText", "safeArea" };
			foreach (var layer in layers) _root.GetChild(layer)?.SwapDepths(_root.GetNextHighestDepth());
			if (AllowDebug) return;
			layers = new[] { "debugMenu", "callbackText", "debugText", "safeArea" };
			foreach (var layer in layers) _root.GetChild(layer)?.RemoveMovieClip();
		}

		/// <summary>
		/// Hides every legend and panel and clears their showing flags, so ShowButtons and
		/// UpdateDisplay fade them in the first time they are needed.
		/// </summary>
		private void PreFadeIn()
		{
			_spinLegendShowing = false;
			_freeSpinLegendShowing = false;
			_adjustBetLegendShowing = false;
			_buyChipsLegendShowing = false;
			_triggersLegendShowing = false;
			_endTourneyLegendShowing = false;
			_freeSpinsShowing = false;
			_bonusMultiplierShowing = false;
			InitLegend(1);
			InitLegend(2);
			InitLegend(3);
			InitLegend(4);
			InitLegend(5);
			InitFreeSpins();
			InitBonusMultiplier();
			DebugInfo();
			Action.RunOnce(this, GoToDefaultState, "legend");
		}

		private void UpdatePlayerChipText(int value)
		{
			var valueClip = _root.GetChild("playerChips")?.GetChild("value");
			if (valueClip != null) {
				Localizer.Localize(valueClip, "txtChipTotal", new Dictionary<string, string> {
					["value"] = value.ToString()
				});
			}
		}

		/// <summary>
		/// Moves the shown chip total toward _chipStack.Value each frame. A win after a spin counts
		/// up slowly in multiples of the bet with a looping sound; any other change animates
		/// quickly.
		/// </summary>
		private void UpdatePlayerChipDisplay(double ticks)
		{
			int delta = _chipStack.Value - _lastChips;
			if (delta != 0)
			{
				if (_slowChipCount) // Transitioning to playing chips count sound
				{
					if (!_slowChipCountSoundOn)
					{
						_slowChipCountSoundOn = true;
						PlaySound.Once(Audio, "S_getChipsLoop");
						// Starting the timer at ticks means the subtraction below brings it to
						// zero, so the first step happens on the same frame the sound starts.
						_chipCountTicks = ticks;
					}
					_chipCountTicks -= ticks;
					if (_chipCountTicks <= 0)
					{
						_chipCountTicks += 1000 / _chipDingsPerSecond;
						// Count up with holding on to sound cue
						double remaining = Math.Abs(delta);
						double sign = remaining / delta;
						double x = _lastBet != 0 ? remaining / _lastBet : remaining; // Multiple of the bet
						// With a bet of 5 and 600 chips to go, x is 120, so each step adds 6 × 5 =
						// 30 chips; when x drops to 50 or below, steps fall to one bet.
						int stepAmount = x > 1000 ? 13 : (x > 100 ? 6 : (x > 50 ? 2 : 1)); // Do bet * stepAmount at once
						_lastChips += (int) ( ( sign * stepAmount ) * _lastBet );
						UpdatePlayerChipText(_lastChips);
					}
				}
				else // Final chip count animation
				{
					double remaining = Math.Abs(delta);
					double sign = remaining / delta;
					// The step is the whole square root of the gap: a gap of 100 moves 10, a gap
					// of 400 gives 20, which is over 15 and so moves 80, and a gap of 1 moves 1.
					int stepAmount = (int)Math.Floor(Math.Sqrt(remaining));
					if (stepAmount < 1) stepAmount = 1;
					else if (stepAmount > 15) stepAmount *= 4;
					_lastChips += (int)( sign * stepAmount );
					UpdatePlayerChipText(_lastChips);
				}
			}
			else { _slowChipCount = false; }
			// The loop-end sound plays once, when the slow count stops. That happens when the
			// totals match or when something else turns off _slowChipCount.
			if (!_slowChipCount && _slowChipCountSoundOn)
			{
				_slowChipCountSoundOn = false;
				PlaySound.Once(Audio, "S_getChipsLoopEnd");
			}
		}

		private void ShowButtons()
		{
			// Fades each legend only when its wanted visibility changes, so a fade is not
			// restarted every frame.
			static void ApplyIfChanged(bool wanted, ref bool showing, Action<bool> apply) { if (wanted != showing) { apply(wanted); showing = wanted; } }
			bool wait = _activeState == new MageDiceState(StateWaitForPlayer);
			bool free = _board.FreeSpins > 0;
			bool postTourney = Tournament && (_totalSpins >= TournamentRounds);
			// The spin, free-spin and end-tournament prompts share slot 3 in tournaments and slot
			// 2 otherwise. Slot 3 is free in tournaments because the buy-chips legend is hidden
			// there.
			ApplyIfChanged(wait && !free && !postTourney, ref _spinLegendShowing, ShowSpinText);
			ApplyIfChanged(wait && free && !AutoPlay && !_board.AutoPlayFreeSpins() && !postTourney, ref _freeSpinLegendShowing, ShowFreeSpinText);
			ApplyIfChanged(wait && postTourney, ref _endTourneyLegendShowing, ShowEndTourneyText);
			ApplyIfChanged(wait && !Tutorial && !free && MinBet != MaxBet, ref _adjustBetLegendShowing, ShowAdjustBetText);
			ApplyIfChanged(!Tournament && !Tutorial, ref _buyChipsLegendShowing, ShowBuyChipsText);
			ApplyIfChanged(!Tutorial, ref _triggersLegendShowing, ShowTriggersText);
		}

		private void ResetTickDelayForNewSpin()
		{
			_tickAudioTimer = 0;
			RequestAudioTick = false;
		}

		private void PlayTickSound(double ticks)
		{
			_tickAudioTimer -= ticks;
			// At most one tick sound per 70 ticks, and only when a sound has been requested.
			if (_tickAudioTimer > 0 || !RequestAudioTick) return;
			// The random value picks a suffix from 1 to 6 for the sound name.
			PlaySound.Once(Audio, "M_flitSpinImage0" + ( (int)Math.Floor(Random.NextDouble() * 6) + 1 ));
			RequestAudioTick = false;
			_tickAudioTimer = 70;
		}

		private void PlayChipStackSound(int delta)
		{
			int amount = Math.Abs(delta);
			// The sound tier depends only on the size of the change: for example, a change of 600
			// plays the medium sound and a change of 20 plays the single-chip sound.
			if (amount > 5000) Audio.PlaySound("chips04BigWin");
			else if (amount > 500) Audio.PlaySound("chips03Medium");
			else if (amount > 50) Audio.PlaySound("chips02Several");
			else if (amount != 0) Audio.PlaySound("chips01Single");
		}

		private void UpdateDisplay()
		{
			bool show = _board.FreeSpins > 0 || _thisSpinIsFree;
			bool changingShow = show != _freeSpinsShowing;
			if (show)
			{
				var fs = _root.GetChild("freeSpins")?.GetChild("value");
				// Pending free spins are subtracted from both values. With 8 remaining, 3 of them
				// new and 10 in total, the panel shows 5 of 7 and then counts up as DoIdleTasks
				// lowers _freeSpinCounter.
				if (fs != null) Localizer.Localize(fs, "txtBonusSpinsValue", new Dictionary<string, string> {
					["value"] = (_board.FreeSpins - _freeSpinCounter).ToString(),
					["total"] = (_board.TotalFreeSpins - _freeSpinCounter).ToString()
				});
			}
			if (changingShow) { ShowFreeSpins(show, 0.25); _freeSpinsShowing = show; }

			show = _board.BonusMultiplier > 1 || _board.NextBonusMultiplier > 1;
			if (show) {
				var bm = _root.GetChild("bonusMultiplier");
				var bmVal = bm?.GetChild("thisValue");
				var bmValNext = bm?.GetChild("nextValue");
				if (bmVal != null) {
					Localizer.Localize(bmVal, "txtBonusMultiplierValue", new Dictionary<string, string> {
						["value"] = _board.BonusMultiplier.ToString()
					});
				}
				if (bmValNext != null) {
					// During a spin the next multiplier shows the unknown text in place of its
					// value.
					Localizer.Localize(bmValNext, _activeState != new MageDiceState(StateSpinSwitches) ? "txtBonusMultiplierValue" : "txtBonusSpinsUnknown",
						new Dictionary<string, string> {
							["value"] = _board.NextBonusMultiplier.ToString()
						});
				}
			}
			show = _board.BonusMultiplier > 1 || _board.NextBonusMultiplier > 1;
			if (show != _bonusMultiplierShowing) { ShowBonusMultiplier(show, 0.25); _bonusMultiplierShowing = show; }
		}

		private void UpdateTourneyRank()
		{
			if (!Tournament) return;
			UpdateTournamentStandings();
			var rankClip = _root.GetChild("tourneyStats")?.GetChild("rank");
			if (rankClip != null) Localizer.Localize(rankClip, "txtTourneyStatsRank", new Dictionary<string, string> {
				["rank"] = _player.Rank.ToString()
			});
		}

		private void UpdateTourneySpin()
		{
			if (!Tournament) return;
			var spinClip = _root.GetChild("tourneyStats")?.GetChild("spin");
			if (spinClip != null) Localizer.Localize(spinClip, "txtTourneyStatsSpin", new Dictionary<string, string> {
				["game"] = TotalSpins.ToString(),
				["total"] = TournamentRounds.ToString()
			});
		}

		private void UpdateWinAmount()
		{
			var valueClip = _root.GetChild("betStats")?.GetChild("winValue");
			if (valueClip != null) Localizer.Localize(valueClip, "txtWinValue", new Dictionary<string, string> {
				["value"] = _board.RunningPayout.ToString()
			});
		}

		private void UpdateBetAmount()
		{
			var valueClip = _root.GetChild("betStats")?.GetChild("betValue");
			if (valueClip != null) Localizer.Localize(valueClip, "txtBetValue", new Dictionary<string, string> {
				["value"] = _board.CostPerSpin().ToString()
			});
		}

		/// <summary>
		/// Redraws the debug menu: the cursor marker on the current row, the reel images chosen by
		/// the six overrides, and the three toggle labels.
		/// </summary>
		private void UpdateDebug()
		{
			if (!AllowDebug) return;
			void Text(IPubClip parent, string child, string value)
			{
				var clip = parent.GetChild(child);
				if (clip != null) clip.Text = value;
			}
			var menu = _root.GetChild("debugMenu");
			if (menu == null) return;
			for (int i = 0; i < 9; i++) {
				var cursor = menu.GetChild("cursor" + i);
				if (cursor != null) cursor.Visible = _debugCursor == i;
			}
			for (int i = 0; i < 6; i++) {
				var reel = menu.GetChild("reel" + i);
				if (reel != null)
					ReplaceClip(menu, reel, Variant.ReelImages[_debugOverrides[i]]);
			}
			Text(menu, "apply", _useDebugOverride ? "Force Reels" : "Natural");
			Text(menu, "autoplay", AutoPlay ? "Autoplay: On" : "Autoplay: Off");
			Text(menu, "debugOutput", _showDebug ? "Debug Output: On" : "Debug Output: Off");
		}

		private void DebugInfo()
		{
			if (!AllowDebug) return;
			var op = _root.GetChild("debugText");
			var cp = _root.GetChild("callbackText");
			if (op != null) op.Visible = _showDebug;
			if (cp != null) cp.Visible = _showDebug;
		}

		/// <summary>
		/// The stack is only updated when its value differs from the player's chips, so the sound
		/// plays once for each real change.
		/// </summary>
		private void UpdateChipstack()
		{
			if (_player.Chips != _chipStack.Value)
			{
				PlayChipStackSound(_player.Chips - _chipStack.Value);
				_chipStack.SetValue(_player.Chips, CallbackManager);
			}
		}

		private void InitFreeSpins()
		{
			var fs = _root.GetChild("freeSpins");
			if (fs == null) return;
			fs.Alpha = 0;
			fs.GetChild("frameglow1")?.Stop();
			fs.GetChild("frameglow2")?.Stop();
		}

		/// <summary>
		/// Fades the panel in or out and starts or stops both glow animations with it.
		/// </summary>
		private void ShowFreeSpins(bool show, double time)
		{
			var fs = _root.GetChild("freeSpins");
			if (fs == null) return;
			if (show) {
				Fade.In(fs, time, "legend");
				fs.GetChild("frameglow1")?.GotoAndPlay(1);
				fs.GetChild("frameglow2")?.GotoAndPlay(1);
			} else {
				Fade.Out(fs, time, "legend");
				fs.GetChild("frameglow1")?.Stop();
				fs.GetChild("frameglow2")?.Stop();
			}
		}

		private void InitBonusMultiplier()
		{
			var bm = _root.GetChild("bonusMultiplier");
			if (bm != null) bm.Alpha = 0;
		}

		private void ShowBonusMultiplier(bool show, double time)
		{
			var bm = _root.GetChild("bonusMultiplier");
			if (bm == null) return;
			if (show) Fade.In(bm, time, "legend");
			else Fade.Out(bm, time, "legend");
		}

		private void ShowSpinText(bool show) => ShowLegend(Tournament ? 3 : 2, AButtonFrame, "txtSpin", null, show, 0.25, false);

		private void ShowFreeSpinText(bool show) => ShowLegend(Tournament ? 3 : 2, AButtonFrame, "txtFreeSpin", null, show, 0.25, false);

		private void ShowEndTourneyText(bool show) => ShowLegend(Tournament ? 3 : 2, AButtonFrame, "txtContinue", null, show, 0.25, false);

		private void ShowAdjustBetText(bool show) => ShowLegend(1, LeftStickFrame, "txtAdjustBet", null, show, 0.25, false);

		private void ShowBuyChipsText(bool show) => ShowLegend(3, YButtonFrame, "txtBuyChips", null, show, 0.25, false);

		private void ShowTriggersText(bool show)
		{
			ShowLegend(4, LeftTriggerFrame, "txtSpinnerboxOdds", null, show, 0.25, false);
			ShowLegend(5, RightTriggerFrame, Tournament ? "txtStandings" : "txtStats", null, show, 0.25, false);
		}

		private void InitLegend(int index)
		{
			var legend = _root.GetChild("button" + index);
			if (legend == null) return;
			legend.Alpha = 0;
			legend.GetChild("button")?.GotoAndStop(1);
		}

		/// <summary>
		/// Returns null when the legend clip is missing. The button frame and label are only set
		/// when showing; a fade-out keeps the previous content.
		/// </summary>
		private Fade? ShowLegend(int index, string frame, string locId, Dictionary<string, string>? locVars, bool show, double time, bool blocking)
		{
			var legend = _root.GetChild("button" + index);
			if (legend == null) return null;
			if (show)
			{
				if (frame != null) legend.GetChild("button")?.GotoAndStop(frame);
				if (locId != null) { var l = legend.GetChild("label"); if (l != null) Localizer.Localize(l, locId, locVars); }
			}
			var fade = show ? Fade.In(legend, time, "legend") : Fade.Out(legend, time, "legend");
			fade.Blocking = blocking;
			return fade;
		}

		/// <summary>
		/// Only pulses when the legend clip exists and the overlay manager is the concrete
		/// OverlayManager type.
		/// </summary>
		public void PulseLegend(int index)
		{
			var clip = _root.GetChild("button" + index)?.GetChild("button");
			if (clip != null) {
				var om = OverlayManager as OverlayManager;
				om?.PulseClip(clip);
			}
		}

		public void PulseBankButton() => PulseLegend(3);

		public void PulseStandingsButton() => PulseLegend(5);

		public void PulseQuickTipsButton() => PulseLegend(4);

		/// <summary>
		/// Fades the whole "fadeAll" clip in the caller's group, and returns null when that clip is
		/// missing.
		/// </summary>
		public Fade? ShowBoard(bool show, double time, bool blocking, object group)
		{
			var main = _root.GetChild("fadeAll");
			if (main == null) return null;
			var fade = show ? Fade.In(main, time, group) : Fade.Out(main, time, group);
			fade.Blocking = blocking;
			return fade;
		}

		/// <summary>
		/// Ends any slow count and updates the chip stack to the player's chips after banking.
		/// </summary>
		public override void BankingMenuDispelled()
		{
			_slowChipCount = false;
			UpdateChipstack();
		}

		/// <summary>
		/// Replaces a clip with a new instance of the given symbol at the same depth, keeping its
		/// name, position and scale. A negative depth is first moved to the next top depth. If the
		/// attach fails, the old clip is gone and nothing replaces it.
		/// </summary>
		internal static void ReplaceClip(IPubClip parent, IPubClip clip, string symbolName)
		{
			int depth = clip.GetDepth();
			if (depth < 0)
			{
				depth = parent.GetNextHighestDepth();
				clip.SwapDepths(depth);
			}
			string name = clip.Name;
			float x = clip.X, y = clip.Y, xScale = clip.XScale, yScale = clip.YScale;
			clip.RemoveMovieClip();
			var newClip = parent.AttachMovie(symbolName, name, depth);
			if (newClip == null) return;
			newClip.X = x; newClip.Y = y;
			newClip.XScale = xScale; newClip.YScale = yScale;
		}
	}
}
