/*
 * Drives a clip's frame over time toward a final frame or label, with optional looping or synching
 * to another action. On the first live tick, Run records the clip's current frame as the start
 * unless a factory already set one. Each tick it then jumps to the frame interpolated by
 * PercentDone. With a final label, interpolation is skipped and a single jump to the label happens
 * once PercentDone reaches 1. Looping restarts the timer instead of finishing.
 */
using System;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

public sealed class Animate : Action
{
	public double? StartFrame { get; set; }

	public double FinalFrame { get; set; }

	public string FinalLabel { get; set; } = string.Empty;

	public bool Looping { get; set; }

	public string ClipName { get; set; } = string.Empty;

	public static void Preallocate(int size)
	{
		ActionPool<Animate>.Preallocate(size);
	}

	public static Animate Once(IPubClip thingToAnimate, double finalFrame, double? duration, object group = null)
	{
		Animate fromArray = ActionPool<Animate>.GetFromArray();
		fromArray.Init(thingToAnimate, finalFrame, duration, group);
		return Add(fromArray);
	}

	public static Animate OnceByName(IPubClip thingToAnimate, string clipName, double finalFrame, double? duration, object group = null)
	{
		Animate animate = Once(thingToAnimate, finalFrame, duration, group);
		animate.ClipName = clipName;
		return animate;
	}

	public static Animate LoopOnce(IPubClip thingToAnimate, double? duration, object group = null)
	{
		// Plays the whole clip once, from frame 1 to TotalFrames.
		Animate animate = Once(thingToAnimate, thingToAnimate.TotalFrames, duration, group);
		animate.StartFrame = 1.0;
		return animate;
	}

	public static Animate Loop(IPubClip thingToAnimate, double startFrame, double finalFrame, double? duration, object group = null)
	{
		Animate animate = Once(thingToAnimate, finalFrame, duration, group);
		animate.StartFrame = startFrame;
		animate.Looping = true;
		return animate;
	}

	public static Animate Synched(IPubClip thingToAnimate, double finalFrame, Action synch, object group = null)
	{
		Animate fromArray = ActionPool<Animate>.GetFromArray();
		// Duration is 0 here until SynchCheck replaces it with the synched action's remaining
		// time.
		fromArray.Init(thingToAnimate, finalFrame, null, group);
		fromArray.SynchedAction = synch;
		return Add(fromArray);
	}

	public static Animate Delayed(IPubClip thingToAnimate, double finalFrame, double delay, object group = null)
	{
		Animate animate = Once(thingToAnimate, finalFrame, 0.0, group);
		animate.Time = (0.0 - delay) * 1000.0;
		return animate;
	}

	public static Animate Instant(IPubClip thingToAnimate, double finalFrame, object group = null)
	{
		return Once(thingToAnimate, finalFrame, 0.0, group);
	}

	public static Animate InstantByLabel(IPubClip thingToAnimate, string finalLabel, object group = null)
	{
		// Run turns final frame 0 into TotalFrames, but because a label is set no frame is
		// interpolated; the label is applied once the zero duration completes.
		Animate animate = Once(thingToAnimate, 0.0, 0.0, group);
		animate.FinalLabel = finalLabel;
		return animate;
	}

	public void Init(IPubClip thingToAnimate, double finalFrame, double? duration, object group)
	{
		InitActionData();
		DebugString = "Animate";
		CallbackData = thingToAnimate;
		StartFrame = null;
		FinalFrame = finalFrame;
		FinalLabel = string.Empty;
		// The duration is scaled by 1000; a null duration gives an instant change.
		Duration = (duration ?? 0.0) * 1000.0;
		Looping = false;
		ClipName = string.Empty;
		Group = group;
	}

	/// <summary>
	/// A callback that is not a clip yields null, and a non-empty ClipName selects that named child
	/// instead.
	/// </summary>
	private IPubClip Target(object callbackData)
	{
		IPubClip pubClip = callbackData as IPubClip;
		if (pubClip == null)
		{
			return null;
		}
		if (ClipName.Length != 0)
		{
			return pubClip.GetChild(ClipName);
		}
		return pubClip;
	}

	public override bool Run(double ticks, object callbackData, bool groupActive)
	{
		if (!IncrementTime(ticks))
		{
			return false;
		}
		IPubClip pubClip = Target(callbackData);
		if (pubClip == null)
		{
			// A missing target ends the action without animating.
			return true;
		}
		if (!StartFrame.HasValue)
		{
			StartFrame = pubClip.CurrentFrame;
			// A final frame of 0 stands for the clip's last frame.
			if (FinalFrame == 0.0)
			{
				FinalFrame = pubClip.TotalFrames;
			}
		}
		if (FinalLabel.Length == 0)
		{
			// Frames are truncated: going from 1 to 20 at PercentDone 0.5 gives 1 + 0.5 × 19 =
			// 10.5, so frame 10.
			pubClip.GotoAndStop((int)(StartFrame.Value + PercentDone * (FinalFrame - StartFrame.Value)));
		}
		if (PercentDone != 1.0)
		{
			return false;
		}
		if (FinalLabel.Length != 0)
		{
			pubClip.GotoAndStop(FinalLabel);
		}
		if (!Looping)
		{
			return true;
		}
		// StartFrame stays set, so the loop restarts from it; returning false keeps the action
		// scheduled.
		PercentDone = 0.0;
		Time = 0.0;
		return false;
	}
}
