/*
 * Defines timed animation actions for the dice game's win effects. AnimateWin plays a clip frame
 * by frame across its duration and hides it once time runs out. FloatyText attaches a new
 * win-amount clip, fades it in, holds it and fades it out, and removes it at the end. Both fade
 * early while the game's KillWinAnims flag is set, and both are registered with Add through their
 * static factories.
 */
using System;
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;
using Action = Peldelix.Titles.Fable2.PubGames.Framework.Action;

namespace Peldelix.Titles.Fable2.PubGames.MageDice;

public readonly record struct MageDiceTutorialStep(string Title, string Body, string Button1, string Label1, string Button2, string Label2);

public sealed class AnimateWin : Action
{
	private readonly IPubClip _clip;

	private double _alpha;

	public AnimateWin(IPubClip clip, double duration, object group = null)
		: base(null, 0.0)
	{
		InitActionData();
		_clip = clip;
		if (clip != null)
		{
			clip.Visible = false;
		}
		// Duration is given in seconds and stored multiplied by 1000; a clip given to the
		// constructor stays hidden until Run draws it.
		base.Duration = duration * 1000.0;
		base.Group = group;
		_alpha = 100.0;
	}

	public static AnimateWin Timed(IPubClip clip, double duration, object group = null)
	{
		return Add(new AnimateWin(clip, duration, group));
	}

	public static AnimateWin Instant(IPubClip clip, object group = null)
	{
		return Add(new AnimateWin(clip, 0.0, group));
	}

	public override bool Run(double ticks, object callbackData, bool groupActive)
	{
		// When IncrementTime reports no progress, the action stops here and reports not finished.
		if (!IncrementTime(ticks))
		{
			return false;
		}
		bool done = base.PercentDone >= 1.0;
		if (MageDice.KillWinAnims)
		{
			// Under the kill flag the alpha drops 0.5 per tick, so it goes from 100 to fully
			// transparent in 200 ticks.
			_alpha -= ticks * 0.5;
			if (_alpha < 0.0)
			{
				_alpha = 0.0;
			}
		}
		if (_clip == null)
		{
			return done;
		}
		_clip.Alpha = (float)_alpha;
		// Maps progress onto frames starting at 1; with 20 frames, 50% shows frame 11, and 100%
		// would give 21, so it is clamped to 20.
		double frame = base.PercentDone * (double)_clip.TotalFrames + 1.0;
		if (frame > (double)_clip.TotalFrames)
		{
			frame = _clip.TotalFrames;
		}
		_clip.GotoAndStop((int)frame);
		_clip.Visible = !done;
		return done;
	}
}

public sealed class FloatyText : Action
{
	private readonly IPubClip _clip;

	private readonly Localizer _localizer;

	private readonly string _loc;

	private readonly Dictionary<string, string> _vars;

	private double _alpha;

	public FloatyText(IPubClip parent, string loc, Dictionary<string, string> vars, MageDiceWinVars clipVars, double duration, object group, Localizer localizer)
		: base(null, 0.0)
	{
		InitActionData();
		_localizer = localizer;
		_loc = loc;
		_vars = vars;
		// Reuses the shared winAnimations container or creates one, then names each text clip
		// after its depth so that names never collide within it.
		IPubClip pubClip = parent.GetChild("winAnimations") ?? parent.CreateEmptyMovieClip("winAnimations", parent.GetNextHighestDepth());
		int nextHighestDepth = pubClip.GetNextHighestDepth();
		_clip = pubClip.AttachMovie("winAmount", "a" + nextHighestDepth, nextHighestDepth);
		if (_clip != null)
		{
			_clip.X = clipVars.X;
			_clip.Y = clipVars.Y;
			_clip.XScale = clipVars.XScale;
			_clip.YScale = clipVars.YScale;
			_clip.Alpha = 0f;
		}
		_alpha = 100.0;
		base.Duration = duration * 1000.0;
		base.Group = group;
	}

	public static FloatyText Timed(IPubClip parent, string loc, Dictionary<string, string> vars, MageDiceWinVars clipVars, double duration, object group, Localizer localizer)
	{
		return Add(new FloatyText(parent, loc, vars, clipVars, duration, group, localizer));
	}

	public override bool Run(double ticks, object callbackData, bool groupActive)
	{
		if (!IncrementTime(ticks))
		{
			return false;
		}
		// Finishing removes the attached clip, so nothing is left on screen after the last tick.
		if (base.PercentDone >= 1.0)
		{
			_clip?.RemoveMovieClip();
			return true;
		}
		// The first 33% of the time fades in linearly (16.5% gives alpha 50), then the text holds
		// at 100, and after 70%, or under the kill flag, it fades by 0.33 per tick from wherever
		// it stands.
		if (MageDice.KillWinAnims || base.PercentDone > 0.7)
		{
			_alpha -= ticks * 0.33;
			if (_alpha < 0.0)
			{
				_alpha = 0.0;
			}
		}
		else if (base.PercentDone < 0.33)
		{
			_alpha = base.PercentDone * 100.0 / 0.33;
		}
		else
		{
			_alpha = 100.0;
		}
		if (_clip == null)
		{
			// Without a clip the action still runs until its time is used up, and finishing is
			// handled by the removal branch above.
			return false;
		}
		_clip.Alpha = (float)_alpha;
		IPubClip blob = _clip.GetChild("blob");
		if (blob != null)
		{
			int frame = (int)Math.Floor(base.PercentDone * (double)blob.TotalFrames) + 1;
			if (frame > blob.TotalFrames)
			{
				frame = blob.TotalFrames;
			}
			blob.GotoAndStop(frame);
		}
		IPubClip label = _clip.GetChild("label")?.GetChild("label");
		if (label != null)
		{
			// The text is localized again on every tick, not once at creation.
			_localizer.Localize(label, _loc, _vars);
		}
		return false;
	}
}
public readonly record struct MageDiceWinVars(float X, float Y, float XScale, float YScale);
