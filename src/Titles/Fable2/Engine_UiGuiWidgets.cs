using System;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2;

/// The golf swing meter and the mini-game tally, served beside the HUD visibility tree.
///
/// The meter's needle angle is accumulated per tick with a sweet spot that shrinks while the
/// pass runs; until the mission configures the pass the parameters stay at their defaults.
/// The tally rolls each row's displayed value toward its target.
public sealed class Engine_UiGuiWidgets
{
	// The needle sweeps -2.7415926 to -0.4 around the -1.5707964 mark.
	public const float GolfAngleMin = -2.7415926f, GolfAngleMax = -0.4f;
	/// <summary>
	/// GolfAngleRange is the distance from the centre mark to either end of the sweep, so widths
	/// scaled by it are half-widths in radians.
	/// </summary>
	public const float GolfAngleCentre = -1.5707964f, GolfAngleRange = 1.1707964f;
	public const int MiniGameRows = 5;

	/// Bumps when something served changes.
	public ulong Generation { get; private set; }

	float _golfMinHalfWidth, _golfMaxHalfWidth, _golfShrinkRate;
	public bool GolfActive { get; private set; }
	/// The mission configured the pass; default parameters until it does.
	public bool GolfConfigured { get; private set; }
	public bool GolfPressToClose { get; private set; }
	/// Radians.
	public float GolfAngle { get; private set; }
	public float GolfSpeed { get; private set; }
	public float GolfSweetHalfWidth { get; private set; }
	public bool GolfInSweetSpot { get; private set; }
	readonly List<string> _sounds = new();

	public IReadOnlyList<string> TakeSounds()
	{
		// An empty queue returns the shared empty array; otherwise the queue is drained.
		if (_sounds.Count == 0)
			return Array.Empty<string>();
		var sounds = _sounds.ToArray();
		_sounds.Clear();
		return sounds;
	}

	/// The two minima are fractions of a full sweep.
	public void ConfigureGolf(float barSize, float minPercent, float initialPercent,
		float shrink, float movement, bool pressToClose)
	{
		// minPercent is clamped to 0.1..0.5 and barSize to 0.5..1. For example, barSize 0.8 gives
		// a max half-width of about 0.94 rad.
		_golfMinHalfWidth = GolfAngleRange * Math.Clamp(minPercent, 0.1f, 0.5f);
		_golfMaxHalfWidth = GolfAngleRange * Math.Clamp(barSize, 0.5f, 1f);
		// The starting width is clamped by minPercent capped at 1, not by the clamped minimum.
		// It may start below the minimum half-width until the first tick
		// clamps it.
		GolfSweetHalfWidth = _golfMaxHalfWidth * Math.Clamp(initialPercent, Math.Min(minPercent, 1f), 1f);
		// Radians per second. A negative rate widens the spot instead of shrinking it.
		_golfShrinkRate = Math.Clamp(shrink, -0.2f, 0.2f);
		// Radians per second. At speed 1 one end-to-end pass of about 2.34 rad takes about 2.3
		// seconds.
		GolfSpeed = Math.Clamp(movement, 1f, 10f);
		GolfPressToClose = pressToClose;
		GolfConfigured = true;
		// With press-to-close the meter opens at once.
		if (pressToClose)
			OpenGolf();
		Generation++;
	}

	public void OpenGolf()
	{
		GolfActive = true;
		GolfInSweetSpot = false;
		// The needle restarts at the left end but keeps its speed's sign. If it is still moving
		// left, the first tick bounces it and queues the left cue.
		GolfAngle = GolfAngleMin;
		Generation++;
	}

	public void CloseGolf()
	{
		// A second close queues no second result cue.
		if (!GolfActive)
			return;
		GolfActive = false;
		// The result comes from the last tick's sweet-spot test, not from the angle at closing.
		_sounds.Add(GolfInSweetSpot ? "SE_GUI_SWING_METER_SUCCESS" : "SE_GUI_SWING_METER_FAIL");
		Generation++;
	}

	// The mini-game tally: one row per amount registered.
	readonly List<MiniGameRow> _miniGame = new();
	public IReadOnlyList<MiniGameRow> MiniGame => _miniGame;
	public bool MiniGameUp { get; private set; }
	public string MiniGameTitle { get; private set; } = string.Empty;
	public string MiniGameButton { get; private set; } = string.Empty;

	public sealed class MiniGameRow
	{
		public string Label = string.Empty;
		public int Target, Displayed;
	}

	public void TurnOnMiniGame(string title, string button)
	{
		// Re-turning on an open tally keeps the seen flag. Only a fresh turn-on clears it, so an
		// already observed screen can still close the tally.
		if (!MiniGameUp)
			_miniGameSeen = false;
		MiniGameUp = true;
		MiniGameTitle = title;
		MiniGameButton = button;
		Generation++;
	}

	public MiniGameRow AddMiniGameAmount(string label, int amount)
	{
		// Past five rows the amount is dropped and null returned; callers must handle null. Rows
		// can be added while the tally is off.
		if (_miniGame.Count >= MiniGameRows)
			return null;
		var row = new MiniGameRow { Label = label, Target = amount, Displayed = 0 };
		_miniGame.Add(row);
		Generation++;
		return row;
	}

	// Whether the tally's screen has been observed up since it was turned on.
	bool _miniGameSeen;

	public void TurnOffMiniGame()
	{
		if (!MiniGameUp)
			return;
		MiniGameUp = false;
		_miniGameSeen = false;
		_miniGame.Clear();
		Generation++;
	}

	/// The screen is observed each tick; once seen up, the observation that it is gone turns
	/// the tally off.
	public void ObserveMiniGameScreen(bool up)
	{
		if (!MiniGameUp)
			return;
		// Until the screen has been seen up once, "not up" is ignored, so the tally survives the
		// frames before its screen appears.
		if (up)
			_miniGameSeen = true;
		else if (_miniGameSeen)
			TurnOffMiniGame();
	}

	/// Jams every display at its target. Returns whether any displayed value changed.
	public bool ConfirmMiniGame()
	{
		var changed = false;
		foreach (var row in _miniGame)
			if (row.Displayed != row.Target)
			{
				// Works whether or not the tally is up.
				row.Displayed = row.Target;
				changed = true;
			}
		if (changed)
			Generation++;
		return changed;
	}

	public void StepMiniGame(uint frames)
	{
		if (!MiniGameUp)
			return;
		var changed = false;
		// One step per frame, and it stops early once every row has reached its target.
		for (var frame = 0u; frame < frames && StepMiniGameOnce(); frame++)
			changed = true;
		if (changed)
			Generation++;
	}

	/// One step of the first row still short of its target: a step as wide as the displayed
	/// value has digits, in the direction of the target, clamped at the target.
	bool StepMiniGameOnce()
	{
		foreach (var row in _miniGame)
		{
			// The direction comes from the target's sign alone, since Displayed starts at 0.
			var descending = row.Target < 0;
			if (descending ? row.Displayed <= row.Target : row.Displayed >= row.Target)
				continue;
			var step = descending ? -1 : 1;
			// The step is one less than twice the place value of the leading digit. From 0..9 it
			// is 1; from 57 it is 19; from 123 it is 199.
			for (var rest = row.Displayed; Math.Abs(rest) >= 10; rest /= 10)
				step = 10 * step + (descending ? -9 : 9);
			var next = row.Displayed + step;
			// Rows finish in order: a later row only moves once every earlier row is done.
			row.Displayed = descending ? Math.Max(next, row.Target) : Math.Min(next, row.Target);
			return true;
		}
		return false;
	}

	public void Tick(double delta)
	{
		var dt = (float)delta;
		if (TickGolf(dt))
			Generation++;
	}

	bool TickGolf(float dt)
	{
		if (!GolfActive)
			return false;
		// The spot shrinks before the needle moves, so this tick's test uses the new width.
		GolfSweetHalfWidth = Math.Clamp(
			GolfSweetHalfWidth - _golfShrinkRate * dt, _golfMinHalfWidth, _golfMaxHalfWidth);
		// There is no angle randomisation in the widget.
		GolfAngle += GolfSpeed * dt;
		// At either end the overshoot is dropped rather than reflected, and the speed reverses.
		if (GolfAngle > GolfAngleMax)
		{
			GolfAngle = GolfAngleMax;
			GolfSpeed = -GolfSpeed;
			_sounds.Add("SE_GUI_SWING_METER_TARGET_RIGHT");
		}
		else if (GolfAngle < GolfAngleMin)
		{
			GolfAngle = GolfAngleMin;
			GolfSpeed = -GolfSpeed;
			_sounds.Add("SE_GUI_SWING_METER_TARGET_LEFT");
		}
		// The bounds are strict, so a needle exactly on an edge is outside the spot.
		GolfInSweetSpot = GolfAngle > GolfAngleCentre - GolfSweetHalfWidth &&
		                  GolfAngle < GolfAngleCentre + GolfSweetHalfWidth;
		return true;
	}
}
