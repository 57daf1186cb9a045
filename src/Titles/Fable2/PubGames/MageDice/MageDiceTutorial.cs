/*
 * Runs the tutorial as numbered stages indexed into TutorialLabels. StateTutorialNext moves to the
 * next stage and shows its overlay, and StateTutorial waits for the input that stage needs. Spin
 * stages call ScriptedSpin, which loads fixed reel values and starts a real spin. Because the
 * tutorial's default state is StateTutorialNext, AwardPayout returning to the default state moves
 * the tutorial on by one stage. Once the last stage is passed, EndGame is scheduled.
 */
using System;
using Peldelix.Titles.Fable2.PubGames.Framework;
using Action = Peldelix.Titles.Fable2.PubGames.Framework.Action;

namespace Peldelix.Titles.Fable2.PubGames.MageDice
{
	// MageDice main class: tutorial.
	public sealed partial class MageDice : PubGame
	{
		/// <summary>
		/// Starts at -1 from PostInitialize, so the first StateTutorialNext call shows stage 0.
		/// Values past the last table entry end the game.
		/// </summary>
		private int _tutorialStage;
		private bool _allowTutorialInput;
		private IPubClip? _tutorialClip;
		/// <summary>
		/// There are 22 stages, numbered 0 to 21. Each entry gives the title, body, and up to two
		/// button frames with their labels for the overlay.
		/// </summary>
		private static readonly MageDiceTutorialStep[] TutorialLabels =
		[
			new("txtTutorialHeader0",  "txtTutorialInfo0",  AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new(null,                  "txtTutorialInfo1",  LeftStickFrame,  "txtTutorialChangeBet", AButtonFrame, "txtTutorialSpin"   ),
			new(null,                  "txtTutorialInfo2",  AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new("txtTutorialHeader3",  "txtTutorialInfo3",  AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new(null,                  "txtTutorialInfo4",  LeftStickFrame,  "txtTutorialChangeBet", AButtonFrame, "txtTutorialSpin"   ),
			new(null,                  "txtTutorialInfo5",  AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new("txtTutorialHeader6",  "txtTutorialInfo6",  AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new(null,                  "txtTutorialInfo7",  LeftStickFrame,  "txtTutorialChangeBet", AButtonFrame, "txtTutorialSpin"   ),
			new(null,                  "txtTutorialInfo8",  AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new("txtTutorialHeader9",  "txtTutorialInfo9",  AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new(null,                  "txtTutorialInfo10", AButtonFrame, "txtTutorialSpin",     null,       null                 ),
			new(null,                  "txtTutorialInfo11", AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new("txtTutorialHeader12", "txtTutorialInfo12", AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new(null,                  "txtTutorialInfo13", AButtonFrame, "txtTutorialSpin",     null,       null                 ),
			new(null,                  "txtTutorialInfo14", AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new("txtTutorialHeader15", "txtTutorialInfo15", AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new(null,                  "txtTutorialInfo16", AButtonFrame, "txtTutorialSpin",     null,       null                 ),
			new(null,                  "txtTutorialInfo17", AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new("txtTutorialHeader18", "txtTutorialInfo18", AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new(null,                  "txtTutorialInfo19", LeftTriggerFrame, "txtTutorialViewPays", LeftStickFrame,  "txtTutorialChangeBet"),
			new(null,                  "txtTutorialInfo20", AButtonFrame, "txtTutorialContinue", null,       null                 ),
			new("txtTutorialHeader21", "txtTutorialInfo21", BButtonFrame, "txtTutorialEndTutorial", null,    null                 ),
		];
		public const string TutorialScript = "tScript";

		private void StateTutorialNext(double ticks)
		{
			// Input stays blocked until ShowTutorial's delayed AllowTutorialInput runs.
			BlockTutorialInput();
			_activeState = new MageDiceState(StateTutorial);
			_tutorialStage++;
			EnterTutorialStage();
		}

		private void StateTutorial(double ticks)
		{
			// Bets can only be changed at stages 1, 4, 7, 19 and 20.
			_allowWagerAdjustment = _tutorialStage is 1 or 4 or 7 or 19 or 20;
			if (!_allowTutorialInput) return;
			bool clearTutorial = false;
			if (Pad != null && Pad.BtnAPressed)
			{
				switch (_tutorialStage)
				{
					case 0:
					case 2:
					case 3:
						clearTutorial = true;
						break;
					case 1:
						// Stage 1 spins only when the bet multiple is 3 and forces the six reel
						// values given.
						clearTutorial = ScriptedSpin(3,  3, 4, 1, 0, 0, 0);
						break;
					case 4:
						clearTutorial = ScriptedSpin(5,  6, 6, 7, 0, 0, 0);
						break;
					case 5:
						KillWinAnims = true;
						clearTutorial = true;
						break;
					case 6:
						// Stages 6, 9, 12, 15 and 18 switch tables, which rebuilds the boards
						// through Reset: index 1 is TablesC, index 0 is TablesA and index 2 is
						// TablesB.
						SwitchVariant(1);
						clearTutorial = true;
						break;
					case 7:
						clearTutorial = ScriptedSpin(5,  4, 4, 4, 6, 4, 4);
						break;
					case 8:
						KillWinAnims = true;
						clearTutorial = true;
						break;
					case 9:
						SwitchVariant(0);
						clearTutorial = true;
						break;
					case 10:
						clearTutorial = ScriptedSpin(1,  8, 8, 8, 7, 0, 0);
						break;
					case 11:
						KillWinAnims = true;
						clearTutorial = true;
						break;
					case 12:
						SwitchVariant(2);
						clearTutorial = true;
						break;
					case 13:
						clearTutorial = ScriptedSpin(1,  3, 4, 8, 8, 0, 0);
						break;
					case 14:
						KillWinAnims = true;
						clearTutorial = true;
						break;
					case 15:
						SwitchVariant(1);
						clearTutorial = true;
						break;
					case 16:
						clearTutorial = ScriptedSpin(1,  8, 1, 1, 8, 1, 4);
						break;
					case 17:
						KillWinAnims = true;
						clearTutorial = true;
						if (OverlayManager is OverlayManager om2) om2.AllowQuickTips = true;
						break;
					case 18:
						SwitchVariant(2);
						clearTutorial = true;
						break;
					case 20:
						KillWinAnims = true;
						if (OverlayManager is OverlayManager om3) om3.AllowQuickTips = false;
						clearTutorial = true;
						break;
				}
			}
			else if (Pad != null && Pad.BtnBPressed && _tutorialStage == 21) clearTutorial = true;
			// Enable and disable x2 button when necessary
			switch (_tutorialStage)
			{
				case 1:
				case 4:
				case 7:
					// The second button is shown only when the bet multiple equals the value
					// ScriptedSpin needs at this stage: 3 at stage 1, and 5 at stages 4 and 7.
					var butt = _tutorialClip?.GetChild("button2");
					if (butt != null)
						butt.Visible = _tutorialStage == 1 ? _board.BetMultiple == 3 : _board.BetMultiple == 5; // Show x2 button if current bet is one step away
					break;
			}
			if (_tutorialStage == 19)
			{
				// Stage 19 moves on with the left trigger, not A, and stage 21 moves on only with
				// B.
				if (Pad != null && Pad.LeftTriggerPressed) clearTutorial = true;
			}
			if (clearTutorial == true)
			{
				BlockTutorialInput();
				HideTutorial();
				_tutorialStage++;
				EnterTutorialStage();
			}
			else if (_activeState == new MageDiceState(StateSpinSwitches))
			{
				// Starting a scripted spin switches the state to StateSpinSwitches within this
				// same call, so the overlay is hidden at once and the stage moves on only after
				// the payout.
				BlockTutorialInput();
				HideTutorial();
			}
			else DoIdleTasks(ticks); // Idle shimmers, wager setting input

		}

		// Scripted spin. Returns whether to go to next tutorial stage.
		private bool ScriptedSpin(int requiredBet, params int[] reels)
		{
			// With the wrong bet multiple, the A press does nothing and the stage stays the same.
			if (_board.BetMultiple != requiredBet) return false;
			for (int i = 0; i < _debugOverrides.Length && i < reels.Length; i++)
				_debugOverrides[i] = reels[i];
			// The charge's result is not checked here; the tutorial starts the player with 100
			// chips.
			ChargePlayerForSpin();
			StartNewSpin();
			return false;
		}

		private void SwitchVariant(int index)
		{
			// Reset must follow, because boards are built from Variant, which reads this index.
			_activeVariant = index;
			Reset();
		}

		private void ShowTutorial()
		{
			// Waits on the TutorialScript group both before and after showing the overlay, then
			// schedules input to be allowed in the same group.
			Wait.UntilFinished(TutorialScript);
			var labels = TutorialLabels[_tutorialStage];
			if (OverlayManager is OverlayManager om) {
				om.ShowTutorial(labels.Title, labels.Body, labels.Button1, labels.Label1, labels.Button2, labels.Label2, fade: true, group: TutorialScript);
				_tutorialClip = om.TutorialClip;
			}
			Wait.UntilFinished(TutorialScript);
			Action.RunDelayed(this, AllowTutorialInput, 0.001, TutorialScript);
			switch (_tutorialStage)
			{
				case 1:
				case 4:
				case 7:
					// Bet multiple is changed. Hide x2 button until next bet multiple is reached.
					var butt = _tutorialClip?.GetChild("button2");
					if (butt != null)
						butt.Visible = false;
					break;
			}
		}

		private void AllowTutorialInput()
		{
			// Also resets the game speed to normal before input is allowed.
			Action.SetGameSpeed(1);
			_allowTutorialInput = true;
		}

		private void BlockTutorialInput()
		{
			_allowTutorialInput = false;
		}

		private void EnterTutorialStage()
		{
			// While stages remain, the delayed ShowTutorial is run as blocking; after the last
			// stage, EndGame runs one unit later in the same group.
			if (_tutorialStage < TutorialLabels.Length)
				Action.BlockOn(Action.RunDelayed(this, ShowTutorial, 0.001, TutorialScript));
			else Action.RunDelayed(this, EndGame, 1, TutorialScript);
		}

		private void HideTutorial()
		{
			var om = OverlayManager as OverlayManager;
			om?.HideTutorial(true, TutorialScript);
		}
	}
}
