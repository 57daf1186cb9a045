/*
 * Runs the full-screen overlay dialogs of a pub card game: the bank menu and its borrow/pay
 * slider, cash-out summary, quit confirmation, game help, need-chips alert, star rating,
 * pause/controls/settings menus, the standings and quick-tips panels, the screen fade, the save
 * icon and the tutorial cards. Run is called each frame: it scales ticks, decides whether overlays
 * absorb input, advances a private callback manager that drives the fades, then passes the pad to
 * the single highest-priority dialog whose showing flag is set. A dialog is a small state machine:
 * an Activate method sets its flag, the next Run attaches the clip and fades it in, input is
 * enabled when the fade ends, and confirm or cancel fades it out into a Kill method. That Kill
 * method removes the clip and either raises the next flag or calls back into the game. Fields such
 * as _bankOption and _shimPauseOption carry the chosen row from a handler to its Kill method and
 * across reopenings.
 */
#region

using System;
using System.Collections.Generic;

#endregion

namespace Peldelix.Titles.Fable2.PubGames.Framework;

public abstract class OverlayManager : Callback, IPubOverlayManager, IPubTutorialOverlays
{
	/// <summary>
	/// Fade and navigation times are in the ticks Run passes on after dividing by the game callback
	/// speed.
	/// </summary>
	public const double DialogFadeTime = 200;

	public const double TutorialFadeTime = 350;

	public const double SavingFadeTime = 100;

	public const double BoardFadeTime = 750;

	public const double PulseTime = 200;

	/// <summary>
	/// DialogGroup and PulseGroup hold the same string, so pulse animations carry the same group
	/// tag as dialog animations.
	/// </summary>
	public const string DialogGroup = "dg";

	public const string PulseGroup = "dg";

	/// <summary>
	/// Besides being the container depth, this value is the target alpha for a fully shown clip in
	/// ShowAnim and the help arrows.
	/// </summary>
	public const int OverlaysDepth = 100;

	/// <summary>
	/// Per-overlay depths inside the overlays container, one per overlay kind; the fade sits above
	/// the bank, quit and help dialogs and below the pause, controls, settings and saving clips.
	/// </summary>
	public const int TutorialDepth = 1;

	public const int Tutorial2Depth = 3;

	public const int QuickTipsDepth = 6;

	public const int StandingsDepth = 9;

	public const int StarDepth = 12;

	public const int NeedChipsDepth = 14;

	public const int BankDepth = 15;

	public const int BankSubDepth = 18;

	public const int CashOutDepth = 21;

	public const int QuitDepth = 27;

	public const int HelpDepth = 30;

	public const int FadeDepth = 35;

	public const int ShimPauseDepth = 36;

	public const int ShimControlsDepth = 38;

	public const int ShimSettingsDepth = 40;

	public const int SavingDepth = 49;

	private const string AButtonFrame = "a";

	private const string BButtonFrame = "b";

	private const string YButtonFrame = "y";

	public const double OptionShowTime = 150;

	/// <summary>
	/// Held up/down repeats first after UpDownNavDelay1 and then every UpDownNavDelay2.
	/// </summary>
	public const double UpDownNavDelay1 = 500;

	public const double UpDownNavDelay2 = 100;

	/// <summary>
	/// Starting repeat delay for a held slider direction; each step halves it.
	/// </summary>
	public const double LeftRightNavDelay1 = 300;

	/// <summary>
	/// About 16.67; once the halved slider delay drops below this, each further step also grows the
	/// slider increment.
	/// </summary>
	public const double MinLeftRightWaitTicks = 1000.0 / 60;

	public const double GameHelpNavDelay = 250;

	/// <summary>
	/// Row values of the pause menu: -1 marks cancel with B, 0 to 4 are the menu lines line0 to
	/// line4.
	/// </summary>
	private const int ShimPauseCancel = -1;

	private const int ShimPauseResume = 0;

	private const int ShimPauseHowToPlay = 1;

	private const int ShimPauseControls = 2;

	private const int ShimPauseSettings = 3;

	private const int ShimPauseExit = 4;

	/// <summary>
	/// Largest pause row, the wrap bound passed to Wrap.
	/// </summary>
	private const int ShimPauseLast = 4;

	/// <summary>
	/// The settings menu has two rows, 0 for sound and 1 for music, so this is its wrap bound.
	/// </summary>
	private const int ShimSettingsLast = 1;

	/// <summary>
	/// Volume sliders run from 0 to this value; restoring defaults sets both to 5.
	/// </summary>
	private const double ShimSliderMax = 10;

	protected readonly PubGame Game;

	/// <summary>
	/// Owned by this class and fed by a manual timer, so its callbacks advance only when Run calls
	/// DoCallbacks with the scaled ticks.
	/// </summary>
	private readonly CallbackManager _callbackManager;

	private IPubClip _overlays;

	/// <summary>
	/// Once set by CleanUp, Run returns true at once and nothing else runs.
	/// </summary>
	private bool _cleanedUp;

	/// <summary>
	/// True while the screen fade is animating; dialogs get no input during that time.
	/// </summary>
	private bool _fadeShowing;

	/// <summary>
	/// Set when a dialog ends the game so that the next Run absorbs input; Run clears it after
	/// computing the block state.
	/// </summary>
	private bool _quitting;

	/// <summary>
	/// Showing flags mean a dialog is wanted; the matching clip field stays null until that
	/// dialog's handler runs in Run and attaches it.
	/// </summary>
	private bool _bankShowing;

	private bool _bankSubShowing;

	private bool _cashOutShowing;

	private bool _helpShowing;

	private bool _needChipsShowing;

	private bool _quitShowing;

	private bool _starShowing;

	private bool _standingsShowing;

	private bool _quickTipsShowing;

	private bool _shimPauseShowing;

	private bool _shimControlsShowing;

	private bool _shimSettingsShowing;

	private IPubClip _fade;

	private IPubClip _saving;

	private IPubClip _bank;

	private IPubClip _bankSub;

	private IPubClip _cashOut;

	private IPubClip _help;

	private IPubClip _needChips;

	private IPubClip _quit;

	private IPubClip _star;

	private IPubClip _standings;

	private IPubClip _quickTips;

	private IPubClip _shimPause;

	private IPubClip _shimControls;

	private IPubClip _shimSettings;

	/// <summary>
	/// While positive, quick tips are forced on and Run keeps Blocking set; it counts down only in
	/// frames that are not blocking.
	/// </summary>
	private double _forceQuickTipsTimer;

	/// <summary>
	/// Selected bank row; it survives between openings and tells BankingSubMenu and KillBankingMenu
	/// whether the player is borrowing or paying debt.
	/// </summary>
	private BankOption _bankOption;

	private bool _bankInputEnabled;

	/// <summary>
	/// Countdown to the next auto-repeat step, shared by the up/down list and the left/right slider
	/// of the bank menus.
	/// </summary>
	private double _bankWaitTicks;

	private double _bankMaxWaitTicks;

	/// <summary>
	/// Last horizontal direction in the sub menu; reversing it resets the repeat delay and
	/// increment.
	/// </summary>
	private int _bankSliderDir;

	/// <summary>
	/// Amount picked in the sub menu, chips to borrow or gold to pay, kept in 0 to _bankSliderMax.
	/// </summary>
	private int _bankSliderDelta;

	private int _bankSliderMax;

	/// <summary>
	/// Set by B in the sub menu, so KillBankingMenu reopens the main bank menu instead of closing.
	/// </summary>
	private bool _bankSubCancelled;

	private bool _cashOutInputEnabled;

	private bool _quitInputEnabled;

	/// <summary>
	/// True when A closed the quit dialog, which confirms quitting.
	/// </summary>
	private bool _quitOption;

	private bool _needChipsInputEnabled;

	/// <summary>
	/// Whether the bank opens after the need-chips alert closes.
	/// </summary>
	private bool _needChipsOption;

	private bool _starInputEnabled;

	/// <summary>
	/// Number of help pages, found by probing localizer keys when the help clip is built.
	/// </summary>
	private int _gameHelpSections;

	private double _gameHelpWaitTicks;

	/// <summary>
	/// Unlock details stored by ActivateStarRatingDialog and read only when Star builds its clip.
	/// </summary>
	private bool _newTableUnlocked;

	private bool _newConceptArtUnlocked;

	private string _newTableGameName;

	private int _newTableMin;

	private int _newTableMax;

	/// <summary>
	/// Highlighted pause row, kept across openings; submenus set it so reopening the pause menu
	/// highlights the row that led away.
	/// </summary>
	private int _shimPauseOption;

	private int _shimSettingsOption;

	private bool _shimInputEnabled;

	private bool _shimControlsInputEnabled;

	private bool _shimSettingsInputEnabled;

	private double _shimWaitTicks;

	private double _shimMaxWaitTicks;

	private int _shimSliderDir;

	/// <summary>
	/// Value of the selected settings row; each frame it is copied into _sound or _music.
	/// </summary>
	private double _shimSliderDelta;

	/// <summary>
	/// Working copies of the volumes; they reach the game only when A confirms the settings menu.
	/// </summary>
	private double _sound;

	private double _music;

	private IPubClip _tutorial;

	private IPubClip _tutorial2;

	/// <summary>
	/// Tutorial card now shown, or null; drives TutorialShowing.
	/// </summary>
	private IPubClip _current;

	/// <summary>
	/// Body and title Y of the first tutorial card shown, captured once and used as the base for
	/// both cards.
	/// </summary>
	private float? _tutorialBodyY;

	private float _tutorialTitleY;

	/// <summary>
	/// Slider step of the bank sub menu; it starts at 1 and grows while a direction is held.
	/// </summary>
	private int _bankLeftRightIncrement = 1;

	/// <summary>
	/// Help pages are numbered from 1.
	/// </summary>
	private int _gameHelpSection = 1;

	private double _shimLeftRightIncrement = 0.5;

	/// <summary>
	/// When false, quick tips never show, not even when forced.
	/// </summary>
	public bool AllowQuickTips { get; set; } = true;

	/// <summary>
	/// Reuses an existing "overlays" child of the root or creates one, then moves it to the root's
	/// next highest depth so it lies above what the root already held.
	/// </summary>
	protected OverlayManager(PubGame game, IPubClip root)
	{
		Game = game;
		_callbackManager = new CallbackManager(new PubManualTimer());
		_overlays = root.GetChild("overlays") ?? root.CreateEmptyMovieClip("overlays", OverlaysDepth);
		_overlays.SwapDepths(root.GetNextHighestDepth());
		Bank = new Banking(game, GetChipsInPlay);
	}

	/// <summary>
	/// Takes the bank snapshot and starts fading the fade clip away after a 1-tick delay.
	/// </summary>
	public void Init()
	{
		Bank.Snapshot();
		ActivateFade();
	}

	public Banking Bank { get; }

	public bool BlockingOverride { get; set; }

	public bool FadeShowing
	{
		get => _fadeShowing;
	}

	public bool BankShowing
	{
		get => _bankShowing;
	}

	public bool BankSubShowing
	{
		get => _bankSubShowing;
	}

	public bool QuickTipsShowing
	{
		get => _quickTipsShowing;
	}

	public bool StandingsShowing
	{
		get => _standingsShowing;
	}

	public bool QuitShowing
	{
		get => _quitShowing;
	}

	public bool CashOutShowing
	{
		get => _cashOutShowing;
	}

	public bool HelpShowing
	{
		get => _helpShowing;
	}

	public bool NeedChipsShowing
	{
		get => _needChipsShowing;
	}

	public bool StarShowing
	{
		get => _starShowing;
	}

	public bool ShimPauseShowing
	{
		get => _shimPauseShowing;
	}

	public bool ShimControlsShowing
	{
		get => _shimControlsShowing;
	}

	public bool ShimSettingsShowing
	{
		get => _shimSettingsShowing;
	}

	/// <summary>
	/// True only while standings are up and the game has reported a tournament result.
	/// </summary>
	public bool TournamentResultShowing
	{
		get => _standingsShowing && Game.TournamentResultReported;
	}

	public int HelpSection
	{
		get => _gameHelpSection;
	}

	public int HelpSectionCount
	{
		get => _gameHelpSections;
	}

	public BankOption SelectedOption
	{
		get => _bankOption;
	}

	public int SliderValue
	{
		get => _bankSliderDelta;
	}

	/// <summary>
	/// Standings and quick tips are left out, so those panels alone never absorb input.
	/// </summary>
	public bool AbsorbingInput
	{
		get => (_fadeShowing || _quitting || _bankShowing || _bankSubShowing || _cashOutShowing || _helpShowing || _needChipsShowing || _quitShowing || _starShowing || _shimPauseShowing || _shimControlsShowing) ||
			_shimSettingsShowing;
	}

	public void ForceQuickTips(double ticks)
	{
		_forceQuickTipsTimer = ticks;
	}

	/// <summary>
	/// Activate methods only set flags; the clip is built by the next Run, and only when no dialog
	/// earlier in Run's priority chain is showing.
	/// </summary>
	public void ActivateQuitConfirmation()
	{
		_quitShowing = true;
	}

	public void ActivateCashOut()
	{
		_cashOutShowing = true;
	}

	public void ActivateGameHelp()
	{
		_helpShowing = true;
	}

	public void ActivateNeedChipsAlert()
	{
		_needChipsShowing = true;
	}

	public void ActivateShimPauseMenu()
	{
		_shimPauseShowing = true;
	}

	public void ActivateShimControlsMenu()
	{
		_shimControlsShowing = true;
	}

	public void ActivateShimSettingsMenu()
	{
		_shimSettingsShowing = true;
	}

	public void OpenBank()
	{
		_bankShowing = true;
	}

	/// <summary>
	/// Any of these arguments left at default gives the plain star-rating dialog.
	/// </summary>
	public void ActivateStarRatingDialog(bool table = false, bool concept = false, string gameName = null, int min = 0, int max = 0)
	{
		_newTableUnlocked = table;
		_newConceptArtUnlocked = concept;
		_newTableGameName = gameName;
		_newTableMin = min;
		_newTableMax = max;
		_starShowing = true;
	}

	public virtual int GetChipsInPlay()
	{
		// Gives 0 when player 0 is missing; passed to Banking in the constructor.
		return Game.PlayerInfo.GetPlayer(0)?.Chips ?? 0;
	}

	/// <summary>
	/// Subclasses can report chips not yet locked in; CashOut adds this to winnings and nets it
	/// against debt.
	/// </summary>
	public virtual int GetChipsInPlayButNotLockedIn()
	{
		return 0;
	}

	protected virtual int GetPlays()
	{
		return 0;
	}

	protected virtual void InitQuickTips(IPubClip clip)
	{
	}

	protected virtual void UpdateQuickTips(IPubClip clip)
	{
	}

	protected virtual void InitCashGameOverlay(IPubClip clip)
	{
		Localize(clip.GetChild("title"), "txtCashGameTitle", null);
	}

	protected virtual void UpdateCashGameOverlay(IPubClip clip)
	{
	}

	protected virtual void InitTournamentOverlay(IPubClip clip)
	{
	}

	protected virtual void UpdateTournamentOverlay(IPubClip clip)
	{
		var label = clip.GetChild("subtitle");
		if (label != null)
		{
			label.Text = string.Empty;
		}
	}

	protected virtual IPubClip InitNeedChipsAlternate(string instanceName, int depth)
	{
		return null;
	}

	/// <summary>
	/// In a tournament, A on the need-chips alert closes it without opening the bank.
	/// </summary>
	protected virtual bool NeedChipsAllowBank()
	{
		return !Game.Tournament;
	}

	protected virtual void PulseBankButton()
	{
	}

	protected virtual void PulseStandingsButton()
	{
	}

	protected virtual void PulseQuickTipsButton()
	{
	}

	/// <summary>
	/// The pulse runs on the private callback manager, so it advances only through Run.
	/// </summary>
	public AnimatePulse PulseClip(IPubClip clip, double delay = 0)
	{
		var callback = new AnimatePulse(clip, PulseTime, delay)
		{
			Group = PulseGroup
		};
		_callbackManager.AddCallbackObject(callback);
		return callback;
	}

	/// <summary>
	/// The flag is set first so any later Run returns at once; callbacks are removed before the
	/// clip they animate.
	/// </summary>
	public void CleanUp()
	{
		_cleanedUp = true;
		_callbackManager.RemoveAllCallbacks();
		_overlays.RemoveMovieClip();
		Dispose();
	}

	/// <summary>
	/// Input is absorbed when any blocking dialog is up unless BlockingOverride is set; looping
	/// sounds are paused or resumed only when that state changes.
	/// </summary>
	public override bool Run(double ticks, object callbackData, bool blocked)
	{
		if (_cleanedUp)
		{
			return true;
		}

		// Game speed divides overlay time, so at speed 2 a 16-tick frame advances overlays by 8.
		ticks /= Game.CallbackManager.Speed;
		var block = AbsorbingInput;
		if (BlockingOverride)
		{
			block = false;
		}

		if (block != Blocking)
		{
			Blocking = block;
			Game.Audio.PauseLoopingSounds(block);
		}

		// Game exit forces Blocking after the audio toggle, so exiting does not itself pause
		// looping sounds.
		Blocking |= Game.GameIsExiting;
		_quitting = false;
		_callbackManager.DoCallbacks(ticks);
		// A callback run just above may have led to CleanUp, so this is checked again before
		// touching clips.
		if (_cleanedUp)
		{
			return true;
		}

		// Falls back to keyboard pad state when no pad is set.
		var pad = Game.Pad ?? Game.Input.GetKeyboardPadState();
		// Only the first showing dialog in this chain gets input this frame, so settings beat
		// controls, pause, help, quit, cash-out, sub bank, bank, need-chips and star.
		if (!_fadeShowing && !Game.GameIsExiting)
		{
			if (_shimSettingsShowing)
			{
				ShimSettingsMenu(ticks, pad);
			}
			else if (_shimControlsShowing)
			{
				ShimControlsMenu(pad);
			}
			else if (_shimPauseShowing)
			{
				ShimPauseMenu(ticks, pad);
			}
			else if (_helpShowing)
			{
				GameHelp(ticks, pad);
			}
			else if (_quitShowing)
			{
				QuitConfirmation(pad);
			}
			else if (_cashOutShowing)
			{
				CashOut(pad);
			}
			else if (_bankSubShowing)
			{
				BankingSubMenu(ticks, pad);
			}
			else if (_bankShowing)
			{
				BankingMenu(ticks, pad);
			}
			else if (_needChipsShowing)
			{
				NeedChips(pad);
			}
			else if (_starShowing)
			{
				Star(pad);
			}
			else if (pad.BtnYPressed && !_bankSubShowing)
			{
				if (!Game.Tournament || !Game.TournamentResultReported)
				{
					if (!_bankShowing)
					{
						PulseBankButton();
					}

					_bankShowing = true;
				}
			}

			UpdateStandingsState(pad);
			UpdateQuickTipsState(ticks, pad);
		}
		else
		{
			var quick = _forceQuickTipsTimer > 0;
			if (_quickTipsShowing != quick)
			{
				_quickTipsShowing = quick;
				if (quick && _quickTips == null)
				{
					_quickTips = CreateQuickTips();
				}

				ShowAnim(quick, _quickTips, 1);
			}

			if (_quickTipsShowing && _quickTips != null)
			{
				UpdateQuickTips(_quickTips);
			}
		}

		// Forced tips keep Blocking set for the rest of the frame.
		if (_forceQuickTipsTimer > 0)
		{
			Blocking = true;
		}

		return false;
	}

	/// <summary>
	/// Standings are up while a tournament result is reported, unless tips are forced, or while the
	/// right trigger is at 30 or more outside the tutorial with no tips, bank or block. The clip is
	/// built once and only faded after that.
	/// </summary>
	private void UpdateStandingsState(GamePad pad)
	{
		var standings = !(_forceQuickTipsTimer > 0) && ((Game.Tournament && Game.TournamentResultReported) || (!Game.Tutorial && !_quickTipsShowing && !_bankShowing && !Blocking && !(pad.RightTrigger < 30)));
		if (_standingsShowing != standings)
		{
			_standingsShowing = standings;
			// The button pulse plays only for a trigger opening, not for the forced
			// tournament-result display.
			if (standings && (!Game.Tournament || !Game.TournamentResultReported))
			{
				PulseStandingsButton();
			}

			if (standings && _standings == null)
			{
				_standings = CreateStandings();
			}

			ShowAnim(standings, _standings, DialogFadeTime);
			Game.Audio.PlaySound(standings ? "G_fullscreenMenuOpens" : "G_fullscreenMenuCloses");
		}

		if (_standingsShowing && _standings != null)
		{
			UpdateStandings(_standings);
		}
	}

	/// <summary>
	/// Quick tips show while forced or while the left trigger is at 30 or more with no standings,
	/// bank or block. Standings are evaluated first in Run, so holding both triggers shows
	/// standings.
	/// </summary>
	private void UpdateQuickTipsState(double ticks, GamePad pad)
	{
		var quick = AllowQuickTips && ((_forceQuickTipsTimer > 0) || (!_standingsShowing && !_bankShowing && !Blocking && !(pad.LeftTrigger < 30)));
		if (_quickTipsShowing != quick)
		{
			_quickTipsShowing = quick;
			if (quick && !(_forceQuickTipsTimer > 0))
			{
				PulseQuickTipsButton();
			}

			if (quick && _quickTips == null)
			{
				_quickTips = CreateQuickTips();
			}

			ShowAnim(quick, _quickTips, DialogFadeTime);
			Game.Audio.PlaySound(quick ? "G_fullscreenMenuOpens" : "G_fullscreenMenuCloses");
		}

		if (!_quickTipsShowing)
		{
			return;
		}

		// The forced timer counts down only in frames that are not blocking.
		if ((_forceQuickTipsTimer > 0) && !Blocking)
		{
			_forceQuickTipsTimer -= ticks;
		}

		if (_quickTips != null)
		{
			UpdateQuickTips(_quickTips);
		}

		// Returns unless the bank is open, or unless A, B or X was pressed during unblocked forced
		// tips; either case ends the forced period.
		if (!_bankShowing && !(!Blocking && (_forceQuickTipsTimer > 0) && (pad.BtnAPressed || pad.BtnBPressed || pad.BtnXPressed)))
		{
			return;
		}

		_forceQuickTipsTimer = 0;
	}

	/// <summary>
	/// Wraps a parameterless action as a Delay in the dialog group; blocking is passed to the
	/// Delay.
	/// </summary>
	private void DelayCallback(double delay, System.Action endCallback, bool blocking)
	{
		_callbackManager.AddCallbackObject(new Delay(delay, _ => endCallback(), null, DialogGroup, blocking));
	}

	/// <summary>
	/// A fade clip that already exists keeps its alpha; after a 1-tick delay StartFade animates it
	/// to 0, and _fadeShowing stays true until the clip is removed.
	/// </summary>
	public void ActivateFade()
	{
		_fadeShowing = true;
		if (_fade == null)
		{
			_fade = Attach("overlay_fade", "overlay_fade", FadeDepth);
		}

		DelayCallback(1, delegate
				{
					StartFade();
				},
			true);
	}

	/// <summary>
	/// The hide is blocking over BoardFadeTime (750); FadeCompleted runs at its end.
	/// </summary>
	private void StartFade()
	{
		var hide = ShowAnim(false, _fade, BoardFadeTime);
		hide.Blocking = true;
		hide.SetEndCallback(_ =>
		{
			FadeCompleted();
		});
	}

	private void FadeCompleted()
	{
		_fadeShowing = false;
		_fade?.RemoveMovieClip();

		_fade = null;
	}

	/// <summary>
	/// A new fade clip starts transparent and, after 1 tick, fades up over half of BoardFadeTime
	/// (375); at the end the game is told it is really over and the clip stays.
	/// </summary>
	public void ActivateFadeOut()
	{
		_fadeShowing = true;
		if (_fade == null)
		{
			_fade = Attach("overlay_fade", "overlay_fade", FadeDepth);
			_fade.Alpha = 0;
		}

		DelayCallback(1, delegate
				{
					StartFadeOut();
				},
			true);
	}

	private void StartFadeOut()
	{
		var show = ShowAnim(true, _fade, BoardFadeTime / 2);
		show.Blocking = true;
		show.SetEndCallback(_ =>
		{
			FadeOutCompleted();
		});
	}

	private void FadeOutCompleted()
	{
		_fadeShowing = false;
		Game.GameReallyOver();
	}

	/// <summary>
	/// The icon animation plays while shown and stops at once on hide, while its alpha fades over
	/// SavingFadeTime.
	/// </summary>
	public void ShowSaveIcon(bool show)
	{
		if (_saving == null)
		{
			_saving = Attach("overlay_saving", "overlay_saving", SavingDepth);
			_saving.Alpha = 0;
		}

		if (show)
		{
			_saving.Play();
		}
		else
		{
			_saving.Stop();
		}

		ShowAnim(show, _saving, SavingFadeTime);
	}

	/// <summary>
	/// Offsets add up, so calling twice with 10 moves the overlays by 20.
	/// </summary>
	public void SetOffsets(float x, float y)
	{
		_overlays.X += x;
		_overlays.Y += y;
	}

	/// <summary>
	/// Scales toward 1.25 or 1 times the base scale that ClipMembers.Remember gives; with a base of
	/// 80, selected is 100 and unselected 80.
	/// </summary>
	private void SelectAnim(bool select, IPubClip clip, double time)
	{
		if (clip == null)
		{
			return;
		}

		var xscale = ClipMembers.Remember(clip, "baseXScale", clip.XScale);
		var yscale = ClipMembers.Remember(clip, "baseYScale", clip.YScale);
		var scale = select ? 1.25 : 1.0;
		_callbackManager.AddCallbackObject(new AnimateScale(clip.XScale, clip.YScale, scale * xscale, scale * yscale, clip, time)
			{
				Group = DialogGroup
			});
	}

	/// <summary>
	/// Fades from the clip's current alpha, or from 0 for a null clip, to 100 or 0.
	/// </summary>
	private AnimateAlpha ShowAnim(bool show, IPubClip clip, double time)
	{
		var alpha = new AnimateAlpha(clip?.Alpha ?? 0, show ? OverlaysDepth : 0, clip, time)
		{
			Group = DialogGroup
		};
		_callbackManager.AddCallbackObject(alpha);
		return alpha;
	}

	/// <summary>
	/// Enabled rows go to alpha 100 and disabled rows to greyAlpha.
	/// </summary>
	private void GreyOutAnim(bool enabled, IPubClip clip, double time, double greyAlpha)
	{
		_callbackManager.AddCallbackObject(new AnimateAlpha(clip?.Alpha ?? 0, enabled ? 100 : greyAlpha, clip, time)
		{
			Group = DialogGroup
		});
	}

	/// <summary>
	/// Row clips are named lineN and selectN; the pause and settings menus use the same layout with
	/// this method.
	/// </summary>
	private void SelectBankingOption(bool select, int option, bool enabled, double time, IPubClip clip)
	{
		var line = clip.GetChild("line" + option);
		SelectAnim(select, line, time);
		GreyOutAnim(enabled, line, time, 50);
		ShowAnim(select, clip.GetChild("select" + option), time);
	}

	/// <summary>
	/// Alpha is reset to 0 so the fade starts from transparent; enable runs at the fade's end,
	/// which keeps input off while fading in.
	/// </summary>
	private void FadeIn(IPubClip clip, System.Action enable)
	{
		clip.Alpha = 0;
		ShowAnim(true, clip, DialogFadeTime).SetEndCallback(_ =>
		{
			enable();
		});
	}

	private void FadeOut(IPubClip clip, Action<IPubClip> kill)
	{
		ShowAnim(false, clip, DialogFadeTime).SetEndCallback(_ =>
		{
			kill(clip);
		});
		Game.Audio.PlaySound("G_fullscreenMenuCloses");
	}

	/// <summary>
	/// Entries are indexed by the option cast to int, one per row line0 to line3. Quick chips are
	/// min(credit, buy-in): credit 300 with buy-in 100 gives 100. Cash out is always enabled; pay
	/// debt needs both gold and debt.
	/// </summary>
	private bool[] BankOptionsEnabled(out int quickChips)
	{
		var human = Human;
		var chips = !Game.Tutorial && !Game.Tournament;
		var credit = Bank.GetCredit();
		quickChips = chips ? Math.Min(credit, Game.BuyIn) : 0;
		return new[]
		{
			chips && quickChips > 0,
			chips && credit > 0,
			chips && human.Gold > 0 && human.Debt > 0,
			true
		};
	}

	/// <summary>
	/// Any index outside the array counts as disabled.
	/// </summary>
	private static bool Enabled(bool[] enabled, int option)
	{
		return option >= 0 && option < enabled.Length && enabled[option];
	}

	/// <summary>
	/// The first call builds the menu. The tutorial and tournaments force the CashOut row; an
	/// out-of-range remembered row resets to QuickChips. The rows are drawn with a 1-tick animation
	/// before the fade-in.
	/// </summary>
	private void BankingMenu(double ticks, GamePad pad)
	{
		var human = Human;
		var options = BankOptionsEnabled(out var quickChips);
		if (_bank == null)
		{
			_bank = Attach("overlay_bank", "overlay_bank", BankDepth);
			_bankWaitTicks = 0;
			_bankMaxWaitTicks = UpDownNavDelay1;
			_bankInputEnabled = false;
			if (Game.Tutorial || Game.Tournament)
			{
				_bankOption = BankOption.CashOut;
			}
			else if (_bankOption < BankOption.QuickChips || _bankOption > BankOption.CashOut)
			{
				_bankOption = BankOption.QuickChips;
			}

			Localize(_bank.GetChild("title"), "txtBankTitle");
			Localize(_bank.GetChild("line0")?.GetChild("itemtext"), "txtBankQuickChips",
				new Dictionary<string, string>
				{
					{
						"chips", quickChips.ToString()
					}
				});
			Localize(_bank.GetChild("line1")?.GetChild("itemtext"), "txtBankGetChips");
			Localize(_bank.GetChild("line2")?.GetChild("itemtext"), "txtBankPayDebtWithGold");
			Localize(_bank.GetChild("line3")?.GetChild("itemtext"), "txtBankCashOut");
			Buttons(_bank, "txtBankSelect", "txtBankCancel");
			for (var option = BankOption.QuickChips;
			     option <= BankOption.CashOut;
			     option++)
			{
				SelectBankingOption(option == _bankOption, (int)option,
					options[(int)option],
					1, _bank);
			}

			FadeIn(_bank, delegate
			{
				_bankInputEnabled = true;
			});
			Game.Audio.PlaySound("G_fullscreenMenuOpens");
		}

		var option1 = _bankOption;
		if (_bankInputEnabled)
		{
			var done = false;
			// A, or autoplay, confirms only an enabled row; quick chips are credited at once and
			// add the same amount to debt.
			if (pad.BtnAPressed || Game.AutoPlay)
			{
				if (Enabled(options, (int)option1))
				{
					done = true;
					if (option1 == BankOption.QuickChips)
					{
						human.Chips += quickChips;
						human.Debt += quickChips;
						Game.UpdatePlayerHoldings();
					}
				}
				else
				{
					Game.Audio.PlaySound("G_error");
				}
			}
			else if (pad.BtnBPressed)
			{
				option1 = BankOption.Cancel;
				done = true;
			}
			else
			{
				// The first press moves at once, then waits 500, then moves every 100 while held;
				// letting go resets this. Disabled rows can be highlighted, but A rejects them.
				var dir = Vertical(pad);
				if (dir == 0)
				{
					_bankWaitTicks = 0;
					_bankMaxWaitTicks = UpDownNavDelay1;
				}
				else if (!(_bankWaitTicks > 0))
				{
					_bankWaitTicks = _bankMaxWaitTicks;
					_bankMaxWaitTicks = UpDownNavDelay2;
					option1 = (BankOption)Wrap((int)option1 + dir, 3);
					Game.Audio.PlaySound("G_moveSelector");
				}
				else
				{
					_bankWaitTicks -= ticks;
				}
			}

			if (done)
			{
				_bankInputEnabled = false;
				FadeOut(_bank, KillBankingMenu);
			}
		}

		// The new row is highlighted before the old one is dimmed; both use the row's enabled
		// state.
		if (option1 != _bankOption)
		{
			SelectBankingOption(true, (int)option1, Enabled(options, (int)option1),
				OptionShowTime, _bank);
			SelectBankingOption(false, (int)_bankOption, Enabled(options, (int)_bankOption),
				OptionShowTime, _bank);
			_bankOption = option1;
		}
	}

	/// <summary>
	/// Shared by the main and sub bank menus; _bankShowing is true only for the main menu, because
	/// the sub menu opens after it is cleared.
	/// </summary>
	private void KillBankingMenu(IPubClip clip)
	{
		Remove(clip);
		if (_bankShowing)
		{
			_bankShowing = false;
			switch (_bankOption)
			{
				// Cancel resets the remembered row to QuickChips and tells the game the menu is
				// gone after 1 tick.
				case BankOption.Cancel:
					_bankOption = BankOption.QuickChips;
					DelayCallback(1, delegate
						{
							Game.BankingMenuDispelled();
						},
						false);
					break;
				// _bankOption is kept so BankingSubMenu knows which mode to build.
				case BankOption.GetChips:
				case BankOption.PayDebtWithGold:
					_bankSubShowing = true;
					_bankSubCancelled = false;
					break;
				// Cash out absorbs input for the next frame and ends the game after 1 tick.
				case BankOption.CashOut:
					_quitting = true;
					_bankOption = BankOption.QuickChips;
					DelayCallback(1, delegate
						{
							Game.EndGame();
						},
						false);
					break;
				default:
					DelayCallback(1, delegate
						{
							Game.BankingMenuDispelled();
						},
						false);
					break;
			}
		}
		else
		{
			_bankSubShowing = false;
			// A cancelled sub menu goes back to the main menu with the same row selected; a
			// confirmed one resets the row and tells the game the menu is gone.
			if (_bankSubCancelled)
			{
				_bankShowing = true;
			}
			else
			{
				_bankOption = BankOption.QuickChips;
				DelayCallback(1, delegate
					{
						Game.BankingMenuDispelled();
					},
					false);
			}
		}
	}

	/// <summary>
	/// Borrowing adds the slider amount to chips and debt, paying takes it from gold and debt; the
	/// preview lines are recomputed every frame from the slider amount.
	/// </summary>
	private void BankingSubMenu(double ticks, GamePad pad)
	{
		var human = Human;
		var borrowing = _bankOption == BankOption.GetChips;
		if (_bankSub == null)
		{
			_bankSub = Attach("overlay_banksub", "overlay_banksub", BankSubDepth);
			_bankSliderDir = 0;
			_bankSliderDelta = 0;
			_bankWaitTicks = 0;
			_bankMaxWaitTicks = LeftRightNavDelay1;
			_bankLeftRightIncrement = 1;
			_bankInputEnabled = false;
			SetVisible(_bankSub.GetChild("thumb0"), false);
			SetVisible(_bankSub.GetChild("thumb1"), false);
			Buttons(_bankSub, "txtBankConfirm", "txtBankCancel");
			Localize(_bankSub.GetChild("line1label"), "txtBankDebtLabel");
			Localize(_bankSub.GetChild("sliderlabel"), borrowing ? "txtBorrowSliderLabel" : "txtDebtSliderLabel");
			Localize(_bankSub.GetChild("line0label"), borrowing ? "txtBankChipsLabel" : "txtBankGoldLabel");
			Localize(_bankSub.GetChild("title"), borrowing ? "txtBankGetChipsTitle" : "txtBankPayDebtWithGoldTitle");
			Localize(_bankSub.GetChild("instructions"), borrowing
				? "txtBankGetChipsInstructions"
				: "txtBankPayDebtWithGoldInstructions");
			Localize(_bankSub.GetChild("tip"), borrowing ? "txtBankGetChipsTip" : "txtBankPayDebtWithGoldTip");
			_bankSliderMax = Bank.SliderMax(_bankOption);
			FadeIn(_bankSub, delegate
			{
				_bankInputEnabled = true;
			});
			Game.Audio.PlaySound("G_fullscreenMenuOpens");
		}

		Localize(_bankSub.GetChild("line0"),
			borrowing ? "txtBankChipsValue" : "txtBankGoldValue",
			Vars("value",
				borrowing ? human.Chips + _bankSliderDelta : human.Gold - _bankSliderDelta));
		Localize(_bankSub.GetChild("line1"), "txtBankDebtValue",
			Vars("value", borrowing ? human.Debt + _bankSliderDelta : human.Debt - _bankSliderDelta));
		Localize(_bankSub.GetChild("slidervalue"), "txtSliderValue",
			Vars("value", _bankSliderDelta));
		PlaceThumb(_bankSub, "thumb", "thumb0", "thumb1", _bankSliderDelta, _bankSliderMax);
		if (!_bankInputEnabled)
		{
			return;
		}

		var done = false;
		// A with a zero amount closes without changing holdings.
		if (pad.BtnAPressed)
		{
			if (_bankSliderDelta > 0)
			{
				if (borrowing)
				{
					human.Chips += _bankSliderDelta;
					human.Debt += _bankSliderDelta;
				}
				else
				{
					human.Gold -= _bankSliderDelta;
					human.Debt -= _bankSliderDelta;
				}

				Game.UpdatePlayerHoldings();
			}

			done = true;
		}
		else if (pad.BtnBPressed)
		{
			_bankSubCancelled = true;
			done = true;
		}
		else
		{
			// Each step halves the next delay: 300, 150, 75, 37.5, 18.75, then 9.375 falls below
			// 16.67. From then on the increment rises by 1 per step up to 8, then by a quarter of
			// itself, floored (8, 10, 12, 15). Release or reversal restarts at 300 and 1.
			var dir = Horizontal(pad);
			if (dir == 0 || (_bankSliderDir == -dir))
			{
				_bankWaitTicks = 0;
				_bankMaxWaitTicks = LeftRightNavDelay1;
				_bankLeftRightIncrement = 1;
			}
			else if (!(_bankWaitTicks > 0))
			{
				_bankSliderDelta += dir * _bankLeftRightIncrement;
				// Clamped steps play no slider sound.
				if (_bankSliderDelta < 0)
				{
					_bankSliderDelta = 0;
				}
				else if (_bankSliderDelta > _bankSliderMax)
				{
					_bankSliderDelta = _bankSliderMax;
				}
				else
				{
					Game.Audio.PlaySound("G_sliderUp");
				}

				_bankWaitTicks = _bankMaxWaitTicks;
				_bankMaxWaitTicks /= 2;
				if (_bankMaxWaitTicks < MinLeftRightWaitTicks)
				{
					_bankLeftRightIncrement += (int)Math.Floor(Math.Max(_bankLeftRightIncrement * 0.25, 1));
				}
			}
			else
			{
				_bankWaitTicks -= ticks;
			}

			_bankSliderDir = dir;
		}

		if (!done)
		{
			return;
		}

		_bankInputEnabled = false;
		FadeOut(_bankSub, KillBankingMenu);
	}

	/// <summary>
	/// Same navigation as the bank list, without acceleration; the pause menu opens and closes with
	/// the pause sound.
	/// </summary>
	private void ShimPauseMenu(double ticks, GamePad pad)
	{
		var option2 = _shimPauseOption;
		if (_shimPause == null)
		{
			_shimPause = Attach("overlay_shim_pause", "overlay_shim_pause", ShimPauseDepth);
			_shimWaitTicks = 0;
			_shimMaxWaitTicks = UpDownNavDelay1;
			_shimInputEnabled = false;
			if ((_shimPauseOption < ShimPauseResume) || (_shimPauseOption > ShimPauseExit))
			{
				_shimPauseOption = ShimPauseResume;
			}

			Localize(_shimPause.GetChild("title"), "txtShimPaused");
			Localize(_shimPause.GetChild("line0")?.GetChild("itemtext"), "txtShimPauseResume");
			Localize(_shimPause.GetChild("line1")?.GetChild("itemtext"), "txtShimPauseHelp");
			Localize(_shimPause.GetChild("line2")?.GetChild("itemtext"), "txtShimPauseControls");
			Localize(_shimPause.GetChild("line3")?.GetChild("itemtext"), "txtShimPauseSettings");
			Localize(_shimPause.GetChild("line4")?.GetChild("itemtext"), Game.Tutorial ? "txtShimPauseTutorialExit" : "txtShimPauseExit");
			Buttons(_shimPause, "txtShimConfirm", "txtShimCancel");
			for (var option1 = ShimPauseResume; option1 <= ShimPauseExit; ++option1)
			{
				SelectBankingOption(option1 == _shimPauseOption, option1,
					true, 1, _shimPause);
			}

			FadeIn(_shimPause, delegate
			{
				_shimInputEnabled = true;
			});
			Game.Audio.PlaySound("G_pauseUnpause");
		}

		if (_shimInputEnabled)
		{
			var done = false;
			if (pad.BtnAPressed)
			{
				// Any valid row confirms; B stores -1 so KillShimPauseMenu treats it as cancel.
				done = (option2 >= ShimPauseResume) && (option2 <= ShimPauseExit);
			}
			else if (pad.BtnBPressed)
			{
				option2 = ShimPauseCancel;
				done = true;
			}
			else
			{
				var dir = Vertical(pad);
				if (dir == 0)
				{
					_shimWaitTicks = 0;
					_shimMaxWaitTicks = UpDownNavDelay1;
				}
				else if (!(_shimWaitTicks > 0))
				{
					_shimWaitTicks = _shimMaxWaitTicks;
					_shimMaxWaitTicks = UpDownNavDelay2;
					option2 = Wrap(option2 + dir, ShimPauseLast);
					Game.Audio.PlaySound("G_moveSelector");
				}
				else
				{
					_shimWaitTicks -= ticks;
				}
			}

			if (done)
			{
				_shimInputEnabled = false;
				ShowAnim(false, _shimPause, DialogFadeTime).SetEndCallback(_ =>
					{
						KillShimPauseMenu();
					}
				);
				Game.Audio.PlaySound("G_pauseUnpause");
			}
		}

		if (option2 == _shimPauseOption)
		{
			return;
		}

		SelectBankingOption(true, option2, true, OptionShowTime, _shimPause);
		SelectBankingOption(false, _shimPauseOption, true, OptionShowTime, _shimPause);
		_shimPauseOption = option2;
	}

	/// <summary>
	/// Resume has no case, so the menu just closes. Help, Controls and Settings leave
	/// _shimPauseOption on their row so closing them reopens pause with that row highlighted.
	/// </summary>
	private void KillShimPauseMenu()
	{
		Remove(_shimPause);
		if (!_shimPauseShowing)
		{
			return;
		}

		_shimPauseShowing = false;
		switch (_shimPauseOption)
		{
			case ShimPauseCancel:
				_shimPauseOption = ShimPauseResume;
				break;
			case ShimPauseHowToPlay:
				Game.ActivatedGameHelp();
				_shimPauseOption = ShimPauseHowToPlay;
				break;
			case ShimPauseControls:
				_shimControlsShowing = true;
				break;
			case ShimPauseSettings:
				_shimSettingsShowing = true;
				break;
			case ShimPauseExit:
				_quitting = true;
				_shimPauseOption = ShimPauseResume;
				DelayCallback(1, delegate
					{
						Game.EndGame();
					},
					false);
				break;
		}
	}

	/// <summary>
	/// Label keys are "txtShimControls" plus a per-game tag for game indices 0 to 2, then the
	/// button suffix; any other index uses the bare prefix.
	/// </summary>
	private void ShimControlsMenu(GamePad pad)
	{
		if (_shimControls == null)
		{
			_shimControls = Attach("overlay_controller", "overlay_controller", ShimControlsDepth);
			_shimControlsInputEnabled = false;
			string tag;
			switch (Game.GameIndex)
			{
				case 0:
					tag = "FortunesTower";
					break;
				case 1:
					tag = "Keystone";
					break;
				case 2:
					tag = "SpinnerBox";
					break;
				default:
					tag = string.Empty;
					break;
			}

			var prefix = "txtShimControls" + tag;
			Localize(_shimControls.GetChild("title"), "txtShimControlsTitle");
			foreach (var (name, suffix) in new[]
			{
				("labelA", "BtnA"),
				("labelB", "BtnB"),
				("labelX", "BtnX"),
				("labelY", "BtnY")
			})
			{
				Localize(_shimControls.GetChild(name), prefix + suffix);
			}

			Localize(_shimControls.GetChild("labelStart"), "txtPause");
			foreach (var (name, suffix) in new[]
			{
				("labelLT", "LeftTrigger"),
				("labelRT", "RightTrigger"),
				("labelLB", "LeftButton"),
				("labelRB", "RightButton"),
				("labelLS", "LeftStick"),
				("labelRS", "RightStick")
			})
			{
				Localize(_shimControls.GetChild(name), prefix + suffix);
			}

			Localize(_shimControls.GetChild("gameName"), "txtGameName");
			Localize(_shimControls.GetChild("button1")?.GetChild("label"), "txtShimCancel");
			_shimControls.GetChild("button1")?.GetChild("button")?.GotoAndStop("b");

			FadeIn(_shimControls, delegate
			{
				_shimControlsInputEnabled = true;
			});
			Game.Audio.PlaySound("G_fullscreenMenuOpens");
		}

		if (_shimControlsInputEnabled && (pad.BtnAPressed || pad.BtnBPressed))
		{
			_shimControlsInputEnabled = false;
			FadeOut(_shimControls, delegate
			{
				KillShimControlsMenu();
			});
		}
	}

	/// <summary>
	/// Closing the controls always reopens the pause menu.
	/// </summary>
	private void KillShimControlsMenu()
	{
		Remove(_shimControls);
		if (_shimControlsShowing)
		{
			_shimPauseOption = ShimPauseControls;
		}

		_shimControlsShowing = false;
		_shimPauseShowing = true;
	}

	/// <summary>
	/// Volumes are loaded from the game only when the clip is built; rows reuse indices 0 for sound
	/// and 1 for music, and row 0 starts selected.
	/// </summary>
	private void ShimSettingsMenu(double ticks, GamePad pad)
	{
		var option = _shimSettingsOption;
		if (_shimSettings == null)
		{
			_sound = Game.SoundVolume;
			_music = Game.MusicVolume;

			_shimSettings = Attach("overlay_shim_settings", "overlay_shim_settings", ShimSettingsDepth);
			_shimSliderDir = 0;
			_shimSliderDelta = 0;
			_shimWaitTicks = 0;
			_shimMaxWaitTicks = LeftRightNavDelay1;
			_shimLeftRightIncrement = 0.5;
			_shimSettingsInputEnabled = false;
			SetVisible(_shimSettings.GetChild("thumb0Sound"), false);
			SetVisible(_shimSettings.GetChild("thumb1Sound"), false);
			SetVisible(_shimSettings.GetChild("thumb0Music"), false);
			SetVisible(_shimSettings.GetChild("thumb1Music"), false);
			SelectBankingOption(true, ShimPauseResume, true, 1, _shimSettings);
			SelectBankingOption(false, ShimPauseHowToPlay, true, 1, _shimSettings);
			Buttons(_shimSettings, "txtBankConfirm", "txtBankCancel");
			Localize(_shimSettings.GetChild("button3")?.GetChild("label"), "txtRestoreDefaults");
			_shimSettings.GetChild("button3")?.GetChild("button")?.GotoAndStop("y");
			Localize(_shimSettings.GetChild("title"), "txtShimPauseSettings");
			Localize(_shimSettings.GetChild("sliderlabelSound"), "txtSounds");
			Localize(_shimSettings.GetChild("sliderlabelMusic"), "txtMusic");
			SetText(_shimSettings.GetChild("slidervalueSound"), string.Empty);
			SetText(_shimSettings.GetChild("slidervalueMusic"), string.Empty);
			_shimSliderDelta = _sound;
			PlaceSettingsThumbs();
			FadeIn(_shimSettings, delegate
			{
				_shimSettingsInputEnabled = true;
			});
			Game.Audio.PlaySound("G_fullscreenMenuOpens");
		}

		// The selected row's volume follows the slider value every frame, and the thumbs are
		// placed from both working volumes.
		if (_shimSettingsOption == ShimPauseResume)
		{
			_sound = _shimSliderDelta;
			SetText(_shimSettings.GetChild("slidervalueSound"), string.Empty);
		}
		else
		{
			_music = _shimSliderDelta;
			SetText(_shimSettings.GetChild("slidervalueMusic"), string.Empty);
		}

		PlaceSettingsThumbs();
		if (!_shimSettingsInputEnabled)
		{
			return;
		}

		var done = false;
		// A writes both volumes to the game; B closes and drops the changes; Y sets both to 5 on
		// screen only.
		if (pad.BtnAPressed)
		{
			Game.SoundVolume = _sound;
			Game.MusicVolume = _music;
			Game.UpdateVolumeSettings();

			done = true;
		}
		else if (pad.BtnBPressed)
		{
			done = true;
		}
		else if (pad.BtnYPressed)
		{
			_sound = 5;
			_music = 5;
			PlaceSettingsThumbs();
			SetText(_shimSettings.GetChild("slidervalueSound"), string.Empty);
			SetText(_shimSettings.GetChild("slidervalueMusic"), string.Empty);
			_shimSliderDelta = _shimSettingsOption == ShimPauseResume ? _sound : _music;
		}
		else if (pad.LeftThumbLeft || pad.DPadLeft || pad.LeftThumbRight || pad.DPadRight)
		{
			var dir = Horizontal(pad);
			if (dir == 0 || (_shimSliderDir == -dir))
			{
				_shimWaitTicks = 0;
				_shimMaxWaitTicks = LeftRightNavDelay1;
				_shimLeftRightIncrement = 0.5;
			}
			else if (!(_shimWaitTicks > 0))
			{
				_shimSliderDelta += dir * _shimLeftRightIncrement;
				if (_shimSliderDelta < 0)
				{
					_shimSliderDelta = 0;
				}
				else if (_shimSliderDelta > ShimSliderMax)
				{
					_shimSliderDelta = ShimSliderMax;
				}
				else
				{
					Game.Audio.PlaySound("G_sliderUp");
				}

				_shimWaitTicks = _shimMaxWaitTicks;
				_shimMaxWaitTicks /= 2;
				if (_shimMaxWaitTicks < MinLeftRightWaitTicks)
				{
					_shimLeftRightIncrement += Math.Floor(Math.Max(_shimLeftRightIncrement * 0.5, 1)) * 0.5;
				}
			}
			else
			{
				_shimWaitTicks -= ticks;
			}

			_shimSliderDir = dir;
		}
		else if (pad.LeftThumbUp || pad.DPadUp || pad.LeftThumbDown || pad.DPadDown)
		{
			var dir = Vertical(pad);
			if (dir == 0)
			{
				_shimWaitTicks = 0;
				_shimMaxWaitTicks = UpDownNavDelay1;
			}
			else if (!(_shimWaitTicks > 0))
			{
				_shimWaitTicks = _shimMaxWaitTicks;
				_shimMaxWaitTicks = 200;
				option = Wrap(option + dir, ShimSettingsLast);
				_shimSliderDelta = option == ShimPauseResume ? _sound : _music;
				Game.Audio.PlaySound("G_moveSelector");
			}
			else
			{
				_shimWaitTicks -= ticks;
			}
		}
		else
		{
			_shimWaitTicks = 0;
			_shimMaxWaitTicks = LeftRightNavDelay1;
			_shimLeftRightIncrement = 0.5;
		}

		if (done)
		{
			_shimSettingsInputEnabled = false;
			FadeOut(_shimSettings, _ =>
			{
				KillShimSettingsMenu();
			});
		}

		if (option == _shimSettingsOption)
		{
			return;
		}

		SelectBankingOption(true, option, true, OptionShowTime, _shimSettings);
		SelectBankingOption(false, _shimSettingsOption, true, OptionShowTime, _shimSettings);
		_shimSettingsOption = option;
	}

	private void PlaceSettingsThumbs()
	{
		if (_shimSettings == null)
		{
			return;
		}

		PlaceThumb(_shimSettings, "thumbSound", "thumb0Sound", "thumb1Sound", _sound, ShimSliderMax);
		PlaceThumb(_shimSettings, "thumbMusic", "thumb0Music", "thumb1Music", _music, ShimSliderMax);
	}

	/// <summary>
	/// Closing the settings always reopens pause and resets the settings row to sound.
	/// </summary>
	private void KillShimSettingsMenu()
	{
		Remove(_shimSettings);
		_shimSettingsOption = ShimPauseResume;
		if (_shimSettingsShowing)
		{
			_shimPauseOption = ShimPauseSettings;
		}

		_shimSettingsShowing = false;
		_shimPauseShowing = true;
	}

	/// <summary>
	/// A confirms and B cancels; both close the dialog.
	/// </summary>
	private void QuitConfirmation(GamePad pad)
	{
		if (_quit == null)
		{
			_quit = Attach("overlay_alert2", "overlay_quitgame", QuitDepth);
			_quitInputEnabled = false;
			_quitOption = false;
			Localize(_quit.GetChild("body"), Game.Tournament ? "txtQuitBodyTournament" : "txtQuitBodyCash");
			Buttons(_quit, "txtQuitConfirm", "txtQuitCancel");
			FadeIn(_quit, delegate
			{
				_quitInputEnabled = true;
			});
			Game.Audio.PlaySound("G_fullscreenMenuOpens");
		}
		else if (_quitInputEnabled && (pad.BtnAPressed || pad.BtnBPressed))
		{
			_quitOption = pad.BtnAPressed;
			_quitInputEnabled = false;
			FadeOut(_quit, KillQuitMenu);
		}
	}

	/// <summary>
	/// A confirmed quit ends at once in tournaments, tutorials or when no bets were made; otherwise
	/// the cash-out summary comes first and its close ends the game.
	/// </summary>
	private void KillQuitMenu(IPubClip clip)
	{
		_quitShowing = false;
		Remove(clip);
		if (!_quitOption)
		{
			return;
		}

		if (Game.Tournament || Game.Tutorial || !Game.BetsMade)
		{
			_quitting = true;
			DelayCallback(1, delegate
				{
					Game.GameOver();
				},
				true);
		}
		else
		{
			_cashOutShowing = true;
		}
	}

	/// <summary>
	/// Pages are counted by probing txtGameHelpText1, 2 and so on until a key is missing: keys 1 to
	/// 3 give 3 pages. The fade-in callback is empty, so B or Back work from the next frame.
	/// </summary>
	private void GameHelp(double ticks, GamePad pad)
	{
		if (_help == null)
		{
			_help = Attach("overlay_help", "overlay_help", HelpDepth);
			_gameHelpWaitTicks = 0;
			_gameHelpSection = 1;
			_gameHelpSections = 0;
			while (Game.Localizer.Contains("txtGameHelpText" + (_gameHelpSections + 1)))
			{
				_gameHelpSections++;
			}

			Localize(_help.GetChild("title"), "txtGameHelpTitle");
			UpdateGameHelpSection();
			Localize(_help.GetChild("button1")?.GetChild("label"), "txtGameHelpDone");
			_help.GetChild("button1")?.GetChild("button")?.GotoAndStop("b");
			FadeIn(_help, delegate
			{
			});
			Game.Audio.PlaySound("G_fullscreenMenuOpens");
			return;
		}

		if (pad.BtnBPressed || pad.BackPressed)
		{
			FadeOut(_help, KillGameHelp);
			return;
		}

		// Left and right turn pages at once, then every 250 while held, with no acceleration.
		var dir = Horizontal(pad);
		if (dir == 0)
		{
			_gameHelpWaitTicks = 0;
		}
		else if (!(_gameHelpWaitTicks > 0))
		{
			_gameHelpWaitTicks = GameHelpNavDelay;
			ChangeGameHelpSection(dir > 0 ? 1 : -1);
			Game.Audio.PlaySound("G_moveSelector");
		}
		else
		{
			_gameHelpWaitTicks -= ticks;
		}
	}

	/// <summary>
	/// Pages are clamped, not wrapped; at an end nothing changes and no sound plays.
	/// </summary>
	private void ChangeGameHelpSection(int delta)
	{
		var index = _gameHelpSection + delta;
		if (index < 1)
		{
			index = 1;
		}
		else if (index > _gameHelpSections)
		{
			index = _gameHelpSections;
		}

		if (index == _gameHelpSection)
		{
			return;
		}

		_gameHelpSection = index;
		UpdateGameHelpSection();
		Game.Audio.PlaySound("G_fullscreenMenuOpens");
	}

	/// <summary>
	/// Arrows show only when a page exists in that direction, and the image frame is the page
	/// number.
	/// </summary>
	private void UpdateGameHelpSection()
	{
		if (_help == null)
		{
			return;
		}

		Localize(_help.GetChild("body"), "txtGameHelpText" + _gameHelpSection);
		Localize(_help.GetChild("section"), "txtGameHelpSection" + _gameHelpSection);
		_help.GetChild("image")?.GotoAndStop(_gameHelpSection);
		SetAlpha(_help.GetChild("leftArrow"), _gameHelpSection > 1 ? OverlaysDepth : 0);
		SetAlpha(_help.GetChild("rightArrow"), _gameHelpSection < _gameHelpSections ? OverlaysDepth : 0);
	}

	/// <summary>
	/// Returns to the pause menu when its remembered row is How To Play, the row that opens help
	/// from there.
	/// </summary>
	private void KillGameHelp(IPubClip clip)
	{
		_helpShowing = false;
		Remove(clip);
		if (_shimPauseOption == ShimPauseHowToPlay)
		{
			_shimPauseShowing = true;
		}

		Game.GameHelpDispelled();
	}

	/// <summary>
	/// A subclass may supply its own clip. Otherwise tournaments get a one-button OK alert and cash
	/// games get Yes/Cancel; A or autoplay opens the bank only if NeedChipsAllowBank allows it.
	/// </summary>
	private void NeedChips(GamePad pad)
	{
		if (_needChips == null)
		{
			_needChips = InitNeedChipsAlternate("overlay_needchips", NeedChipsDepth);
			if (_needChips == null)
			{
				_needChips = Attach(Game.Tournament ? "overlay_alert1" : "overlay_alert2", "overlay_needchips", NeedChipsDepth);
				SetText(_needChips.GetChild("body2"), string.Empty);
				if (Game.Tournament)
				{
					Localize(_needChips.GetChild("body"), "txtNeedChipsBodyTournament");
					Localize(_needChips.GetChild("button1")?.GetChild("label"), "txtNeedChipsOK");
					_needChips.GetChild("button1")?.GetChild("button")?.GotoAndStop("a");
				}
				else
				{
					Localize(_needChips.GetChild("body"), "txtNeedChipsBody");
					Buttons(_needChips, "txtNeedChipsYes", "txtNeedChipsCancel");
				}
			}

			_needChipsOption = false;
			_needChipsInputEnabled = false;
			FadeIn(_needChips, delegate
			{
				_needChipsInputEnabled = true;
			});
			Game.Audio.PlaySound("G_fullscreenMenuOpens");
		}
		else if (_needChipsInputEnabled)
		{
			var done = false;
			if (pad.BtnAPressed || Game.AutoPlay)
			{
				_needChipsOption = NeedChipsAllowBank();
				done = true;
			}
			else if (pad.BtnBPressed)
			{
				_needChipsOption = false;
				done = true;
			}

			if (!done)
			{
				return;
			}

			_needChipsInputEnabled = false;
			FadeOut(_needChips, KillNeedChips);
		}
	}

	/// <summary>
	/// The bank flag takes the choice, so the next Run opens the bank when Yes was chosen.
	/// </summary>
	private void KillNeedChips(IPubClip clip)
	{
		_needChipsShowing = false;
		Remove(clip);
		_bankShowing = _needChipsOption;
	}

	private IPubClip CreateQuickTips()
	{
		var clip = Attach("overlay_quicktips", "overlay_quicktips", QuickTipsDepth);
		InitQuickTips(clip);
		return clip;
	}

	/// <summary>
	/// Labels are set once here; UpdateStandings refreshes the values every frame while shown.
	/// </summary>
	private IPubClip CreateStandings()
	{
		var clip = Attach("overlay_cashgame", "overlay_standings", StandingsDepth);
		var subtitle = clip.GetChild("subtitle");
		Localize(subtitle, "txtCashGameSubTitle", new Dictionary<string, string>
		{
			{
				"minBet", Game.MinBet.ToString()
			},
			{
				"maxBet", Game.MaxBet.ToString()
			}
		});
		Localize(clip.GetChild("playsLabel"), "txtCashGamePlaysLabel");
		Localize(clip.GetChild("winningsLabel"), "txtCashGameWinningsLabel");
		Localize(clip.GetChild("borrowedLabel"), "txtCashGameBorrowedLabel");
		Localize(clip.GetChild("pointsEarnedLabel"), "txtCashGamePointsEarnedLabel");
		Localize(clip.GetChild("playerName"), "txtCashGamePlayerName", new Dictionary<string, string>
		{
			{
				"name", Human.Name
			}
		});
		foreach (var (tag, key) in new[]
		{
			("starRatingLabel", "txtCashGameStarRatingLabel"),
			("pointsLabel", "txtCashGamePointsLabel"),
			("nextLevelLabel", "txtCashGameNextLevelLabel"),
			("chipsLabel", "txtCashGameChipsLabel"),
			("goldLabel", "txtCashGameGoldLabel"),
			("debtLabel", "txtCashGameDebtLabel"),
			("sessionStats", "txtCashGameSessionStats")
		})
		{
			Localize(clip.GetChild(tag), key);
		}

		InitCashGameOverlay(clip);
		return clip;
	}

	/// <summary>
	/// Points to the next level are StarPoints[rating] minus points: rating 2 with StarPoints[2] of
	/// 1000 and 750 points shows 250. Rating 5 blanks the line; other ratings outside the list
	/// leave it unchanged.
	/// </summary>
	private void UpdateStandings(IPubClip clip)
	{
		var human = Human;
		Value(clip, "borrowedValue", "txtCashGameBorrowedValue", "chips", Bank.TotalBorrowed());
		Value(clip, "playsValue", "txtCashGamePlaysValue", "plays", GetPlays());
		Value(clip, "winningsValue", "txtCashGameWinningsValue", "gold", Bank.TotalWinnings());
		Value(clip, "pointsEarnedValue", "txtCashGamePointsEarnedValue", "points", human.SessionPointsEarned);
		Value(clip, "pointsValue", "txtCashGamePointsValue", "points", human.Points);
		if (human.StarRating == 5)
		{
			SetText(clip.GetChild("nextLevelLabel"), string.Empty);
			SetText(clip.GetChild("nextLevelValue"), string.Empty);
		}
		else if ((human.StarRating >= 0) && (human.StarRating < Game.StarPoints.Count))
		{
			Value(clip, "nextLevelValue", "txtCashGameNextLevelValue", "points", Game.StarPoints[human.StarRating] - human.Points);
		}

		Value(clip, "chipsValue", "txtCashGameChipsValue", "chips", human.Chips);
		Value(clip, "goldValue", "txtCashGameGoldValue", "gold", human.Gold);
		Value(clip, "debtValue", "txtCashGameDebtValue", "gold", human.Debt);
		clip.GetChild("starValue")?.GotoAndStop(human.StarRating);
		UpdateCashGameOverlay(clip);
	}

	protected void Value(IPubClip clip, string child, string key, string variable, int amount)
	{
		Localize(clip.GetChild(child), key, Vars(variable, amount));
	}

	/// <summary>
	/// Unlocks use the one-button alert, a plain rating uses the star clip; all text children are
	/// blanked first so unused lines stay empty.
	/// </summary>
	private void Star(GamePad pad)
	{
		if (_star == null)
		{
			var table = _newTableUnlocked;
			var concept = _newConceptArtUnlocked;
			_star = Attach(table || concept ? "overlay_alert1" : "overlay_starrating", "overlay_star", StarDepth);
			var rating = Human.StarRating;
			foreach (var child in new[]
			{
				"body",
				"body2",
				"gameName",
				"gameLimits"
			})
			{
				SetText(_star.GetChild(child), string.Empty);
			}

			if (table)
			{
				Localize(_star.GetChild(concept ? "body2" : "body"), concept ? "txtTableAndConceptBody" : "txtTableBody");
				if (_newTableGameName != null)
				{
					Localize(_star.GetChild("gameName"), _newTableGameName);
				}

				var line = _star.GetChild("gameLimits");
				// Equal min and max show a buy-in; otherwise a bet range.
				var key = _newTableMin == _newTableMax ? "txtGameGalleryCardBuyInText" : "txtGameGalleryCardBetText";
				var variables = _newTableMin == _newTableMax
					? new Dictionary<string, string>
					{
						{ "BUYIN", _newTableMin.ToString() }
					}
					: new Dictionary<string, string>
					{
						{
							"MINIMUM", _newTableMin.ToString()
						},
						{
							"MAXIMUM", _newTableMax.ToString()
						}
					};
				Localize(line, key, variables);
			}
			else if (concept)
			{
				Localize(_star.GetChild("body"), "txtConceptArtBody");
			}
			else
			{
				Localize(_star.GetChild("body"), "txtStarBody");
				Game.Audio.PlaySound(rating == 5 ? "applause05_jackpot" : rating == 4 ? "applause04_large" : "applause03_medium");
			}

			// A concept-only body is moved down by half its unused height: height 200 with text
			// height 100 at 100% scale moves it 50.
			var body = _star.GetChild("body");
			if (!table && concept && body != null)
			{
				body.Y += (body.Height - body.TextHeight * body.YScale / 100) / 2;
			}

			if (!table && !concept)
			{
				SetAlpha(_star.GetChild("starValue"), 100);
				Localize(_star.GetChild("starRatingLabel"), "txtStarRatingLabel");
				_star.GetChild("starValue")?.GotoAndStop(rating);
			}

			Localize(_star.GetChild("button1")?.GetChild("label"), "txtStarConfirm");
			_star.GetChild("button1")?.GetChild("button")?.GotoAndStop("b");
			_starInputEnabled = false;
			FadeIn(_star, delegate
			{
				_starInputEnabled = true;
			});
			Game.Audio.PlaySound("G_acheivementEarned");
			return;
		}

		// The only button shown is B; B or autoplay closes.
		if (_starInputEnabled && (pad.BtnBPressed || Game.AutoPlay))
		{
			_starInputEnabled = false;
			FadeOut(_star, delegate(IPubClip clip)
			{
				Remove(clip);
				_starShowing = false;
			});
		}
	}

	/// <summary>
	/// Net result is winnings plus chips not locked in; its sign picks the up, even or down text,
	/// and the down text shows the magnitude.
	/// </summary>
	private void CashOut(GamePad pad)
	{
		if (_cashOut == null)
		{
			var human = Human;
			_cashOut = Attach("overlay_cashout", "overlay_cashout", CashOutDepth);
			Localize(_cashOut.GetChild("title"), "txtCashOutTitle");
			var total = Bank.TotalWinnings() + GetChipsInPlayButNotLockedIn();
			if (total >= 0)
			{
                Localize(_cashOut.GetChild("body"), total > 0 ? "txtCashOutUpGold" : "txtCashOutEvenGold",
                    Vars("value", total));
			}
			else
			{
				Localize(_cashOut.GetChild("body"), "txtCashOutDownGold", Vars("value", -total));
			}

			var gold = human.Gold;
			// Chips still held are netted against debt, and any surplus counts as gold: gold 50,
			// debt 100, chips 150 gives debt -50, so gold 100 and debt 0.
			var debt = human.Debt - human.Chips - GetChipsInPlayButNotLockedIn();
			if (debt < 0)
			{
				gold -= debt;
				debt = 0;
			}

			Localize(_cashOut.GetChild("line0"), "txtCashOutGold", Vars("value", gold));
			Localize(_cashOut.GetChild("line1"), "txtCashOutDebt", Vars("value", debt));
			if (human.StarRating == 5)
			{
				SetText(_cashOut.GetChild("PointsText"), string.Empty);
			}
			else if ((human.StarRating >= 0) && (human.StarRating < Game.StarPoints.Count))
			{
				Localize(_cashOut.GetChild("PointsText"), "txtCashOutPointsToNextLevel",
					Vars("value", Game.StarPoints[human.StarRating] - human.Points));
			}

			_cashOut.GetChild("StarRating")?.GotoAndStop(human.StarRating);
			Localize(_cashOut.GetChild("button1")?.GetChild("label"), "txtCashOutConfirm");
			_cashOut.GetChild("button1")?.GetChild("button")?.GotoAndStop("a");
			// Picks hint 0 to 9; a retail game rerolls 0 and 3, and also 8 for game index 0.
			var hint = Game.Random.Range(10);
			for (;
			     Game.RetailGame && ((hint == 0) || (hint == 3) ||
			                         ((Game.GameIndex == 0) && (hint == 8)));
			     hint = Game.Random.Range(10))
			{
			}

			Localize(_cashOut.GetChild("tip"), "txtCashOutHint" + hint);
			_cashOutInputEnabled = false;
			FadeIn(_cashOut, delegate
			{
				_cashOutInputEnabled = true;
			});
			Game.Audio.PlaySound("G_fullscreenMenuOpens");
			if (human.Chips + GetChipsInPlayButNotLockedIn() >= Bank.TotalBorrowed() * 2)
			{
				Game.Audio.PlaySound("applause04_large");
			}
		}
		else if (_cashOutInputEnabled && (pad.BtnAPressed || pad.BtnBPressed))
		{
			_cashOutInputEnabled = false;
			FadeOut(_cashOut, KillCashOut);
		}
	}

	/// <summary>
	/// Closing the cash-out summary absorbs input and ends the game after 1 tick, whichever button
	/// closed it.
	/// </summary>
	private void KillCashOut(IPubClip clip)
	{
		_cashOutShowing = false;
		Remove(clip);
		_quitting = true;
		DelayCallback(1, delegate
			{
				Game.GameOver();
			},
			true);
	}

	/// <summary>
	/// Every dialog needs player 0 and throws when it is missing.
	/// </summary>
	private Player Human
	{
		get =>
			Game.PlayerInfo.GetPlayer(0) ??
			throw new InvalidOperationException(
				"the overlays need player 0");
	}

	/// <summary>
	/// Up gives -1 and down +1; both at once cancel to 0.
	/// </summary>
	private static int Vertical(GamePad pad)
	{
		var dir = 0;
		if (pad.LeftThumbUp || pad.DPadUp)
		{
			dir--;
		}

		if (pad.LeftThumbDown || pad.DPadDown)
		{
			dir++;
		}

		return dir;
	}

	private static int Horizontal(GamePad pad)
	{
		var dir = 0;
		if (pad.LeftThumbLeft || pad.DPadLeft)
		{
			dir--;
		}

		if (pad.LeftThumbRight || pad.DPadRight)
		{
			dir++;
		}

		return dir;
	}

	/// <summary>
	/// Wraps one step past either end: Wrap(-1, 4) is 4 and Wrap(5, 4) is 0.
	/// </summary>
	private static int Wrap(int option, int last)
	{
		return option switch
		{
			< 0 => last,
			> 0 when option > last => 0,
			_ => option
		};
	}

	private static Dictionary<string, string> Vars(string name, int value)
	{
		return new Dictionary<string, string>
		{
			{
				name, value.ToString()
			}
		};
	}

	/// <summary>
	/// Linear position between two marker clips; a max below 1 counts as 1. Left 0, right 200,
	/// value 5, max 10 gives 100.
	/// </summary>
	private static void PlaceThumb(IPubClip clip, string thumb, string from, string to, double value, double max)
	{
		var slider = clip.GetChild(thumb);
		var left = clip.GetChild(from);
		var right = clip.GetChild(to);
		if ((slider != null) && (left != null) && (right != null))
		{
			slider.X = (float)(((right.X - left.X) * value / Math.Max(max, 1)) + left.X);
		}
	}

	private void Buttons(IPubClip clip, string confirm, string cancel)
	{
		Localize(clip.GetChild("button1")?.GetChild("label"), confirm);
		Localize(clip.GetChild("button2")?.GetChild("label"), cancel);
		clip.GetChild("button1")?.GetChild("button")?.GotoAndStop("a");
		clip.GetChild("button2")?.GetChild("button")?.GotoAndStop("b");
	}

	private static void SetText(IPubClip clip, string text)
	{
		if (clip != null)
		{
			clip.Text = text;
		}
	}

	private static void SetAlpha(IPubClip clip, float alpha)
	{
		if (clip != null)
		{
			clip.Alpha = alpha;
		}
	}

	private static void SetVisible(IPubClip clip, bool visible)
	{
		if (clip != null)
		{
			clip.Visible = visible;
		}
	}

	/// <summary>
	/// When the export cannot be attached, a detached clip is returned so handlers never get null;
	/// its missing children make every child lookup a no-op.
	/// </summary>
	private IPubClip Attach(string export, string name, int depth)
	{
		return _overlays.AttachMovie(export, name, depth) ?? new DetachedClip(name);
	}

	/// <summary>
	/// Clearing the matching field lets the next handler call rebuild the dialog; standings, quick
	/// tips, fade and saving clips are not handled here.
	/// </summary>
	private void Remove(IPubClip clip)
	{
		if (clip == null)
		{
			return;
		}

		clip.RemoveMovieClip();
		if (clip == _bank)
		{
			_bank = null;
		}
		else if (clip == _bankSub)
		{
			_bankSub = null;
		}
		else if (clip == _cashOut)
		{
			_cashOut = null;
		}
		else if (clip == _help)
		{
			_help = null;
		}
		else if (clip == _needChips)
		{
			_needChips = null;
		}
		else if (clip == _quit)
		{
			_quit = null;
		}
		else if (clip == _star)
		{
			_star = null;
		}
		else if (clip == _shimPause)
		{
			_shimPause = null;
		}
		else if (clip == _shimControls)
		{
			_shimControls = null;
		}
		else if (clip == _shimSettings)
		{
			_shimSettings = null;
		}
	}

	protected void Localize(IPubClip clip, string key, IReadOnlyDictionary<string, string> variables = null)
	{
		if (clip != null)
		{
			Game.Localizer.Localize(clip, key, variables);
		}
	}

	#region Tutorial overlays

	public bool TutorialShowing => _current != null;

	public IPubClip TutorialClip => _current;

	/// <summary>
	/// A null title selects the second card at its own depth. Each card is attached once and
	/// reused, and showing one hides the other. The fade-in runs on the game's callback manager
	/// with the caller's group.
	/// </summary>
	public void ShowTutorial(string title, string body, string button1Frame, string button1Label, string button2Frame, string button2Label, bool fade, object group)
	{
		var clipName = title == null ? "overlay_tutorial2" : "overlay_tutorial";
		var clip = title == null ? _tutorial2 : _tutorial;
		// This path has no detached fallback; a failed attach returns below and is tried again on
		// the next call.
		clip ??= _overlays.AttachMovie(clipName, clipName,
				title == null ? Tutorial2Depth : TutorialDepth);
		if (title == null)
		{
			_tutorial2 = clip;
		}
		else
		{
			_tutorial = clip;
		}

		if (clip == null)
		{
			return;
		}

		var hide = title == null ? _tutorial : _tutorial2;
		if (hide != null)
		{
			hide.Visible = false;
		}

		clip.Visible = true;
		_current = clip;
		var bodyClip = clip.GetChild("body");
		var titleClip = clip.GetChild("title");
		if (!_tutorialBodyY.HasValue && bodyClip != null)
		{
			_tutorialBodyY = bodyClip.Y;
			_tutorialTitleY = titleClip?.Y ?? 0;
		}

		if (bodyClip != null)
		{
			bodyClip.Visible = body != null;
			if (body != null)
			{
				Localize(bodyClip, body);
				// The body is moved down by half its unused height, and the title keeps its
				// original gap above the body.
				bodyClip.Y = _tutorialBodyY.Value +
					(bodyClip.Height - bodyClip.TextHeight * bodyClip.YScale / 100) / 2;
			}
		}

		if (titleClip != null)
		{
			titleClip.Visible = title != null;
			if (title != null)
			{
				Localize(titleClip, title);
				titleClip.Y = (bodyClip?.Y ?? 0) - (_tutorialBodyY.Value - _tutorialTitleY);
			}
		}

		Prompt(clip, button1Frame, button1Label, button2Label);
		Prompt2(clip, "button2", button2Frame, button2Label);
		var show = new AnimateAlpha(clip.Alpha, 100, clip, TutorialFadeTime, 1)
		{
			Blocking = fade,
			Group = group
		};
		Game.CallbackManager.AddCallbackObject(show);
	}

	/// <summary>
	/// With a second label, or no button2, the label goes on button1; if button2 exists but has no
	/// label, button3 takes it and button1 hides. The hidden button is reset to frame 1.
	/// </summary>
	private void Prompt(IPubClip card, string frame, string label, string secondLabel)
	{
		var one = card.GetChild("button1");
		var two = card.GetChild("button2");
		var three = card.GetChild("button3");
		if (one == null)
		{
			return;
		}

		if (label == null)
		{
			one.Visible = false;
			if (three != null)
			{
				three.Visible = false;
			}

			return;
		}

		var swap = two != null && secondLabel == null;
		var show = swap ? three : one;
		var hide = swap ? one : three;
		if (show != null)
		{
			show.Visible = true;
			if (frame != null)
			{
				show.GetChild("button")?.GotoAndStop(frame);
			}

			Localize(show.GetChild("label"), label);
		}

		if (hide != null)
		{
			hide.Visible = false;
			hide.GetChild("button")?.GotoAndStop(1);
		}
	}

	private void Prompt2(IPubClip card, string name, string frame, string label)
	{
		var clip = card.GetChild(name);
		if (clip == null)
		{
			return;
		}

		clip.Visible = label != null;
		if (label == null)
		{
			return;
		}

		if (frame != null)
		{
			clip.GetChild("button")?.GotoAndStop(frame);
		}

		Localize(clip.GetChild("label"), label);
	}

	public void HideTutorial(bool fade, object group)
	{
		// Without a fade the card is hidden at once and _current is cleared. Nothing happens with
		// the card already hidden.
		if (!fade && (_current != null))
		{
			_current.Alpha = 0;
			_current.Visible = false;
			_current = null;
			return;
		}

		// A fade starts a blocking fade to 0 on the game's callback manager; _current stays set,
		// so TutorialShowing stays true.
		if (!fade || (_current == null) || (_current.Alpha <= 0))
		{
			return;
		}

		var show = new AnimateAlpha(_current.Alpha, 0, _current, TutorialFadeTime, 1)
		{
			Blocking = true,
			Group = group
		};
		Game.CallbackManager.AddCallbackObject(show);
	}

	#endregion

	/// <summary>
	/// Clip with no display: it keeps set values, reports one frame and zero height, has no
	/// children, and ignores frame, play and remove calls.
	/// </summary>
	private sealed class DetachedClip(string name) : IPubClip
	{
		public float Alpha { get; set; } = 100;

		public float XScale { get; set; } = 100;

		public float YScale { get; set; } = 100;

		public bool Visible { get; set; } = true;

		public string Text { get; set; } = string.Empty;

		public float X { get; set; }

		public float Y { get; set; }

		public float Rotation { get; set; }

		public int CurrentFrame => 1;

		public int TotalFrames => 1;

		public float Height => 0;

		public float TextHeight => 0;

		public string Name { get; } = name;

		public void GotoAndStop(int frame)
		{
		}

		public void GotoAndStop(string label)
		{
		}

		public void GotoAndPlay(int frame)
		{
		}

		public void Play()
		{
		}

		public void Stop()
		{
		}

		public IPubClip GetChild(string name)
		{
			return null;
		}

		public IPubClip AttachMovie(string exportName, string instanceName, int depth)
		{
			return null;
		}

		public IPubClip CreateEmptyMovieClip(string name, int depth)
		{
			return new DetachedClip(name);
		}

		public int GetDepth()
		{
			return 0;
		}

		public void RemoveMovieClip()
		{
		}

		public void SwapDepths(int depth)
		{
		}

		public int GetNextHighestDepth()
		{
			return 0;
		}
	}
}
