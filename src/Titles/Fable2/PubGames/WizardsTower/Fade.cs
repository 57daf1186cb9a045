/*
 * Changes a clip's Alpha over time toward a target: the In variants aim at 100 and the Out
 * variants at 0. The start is read from the clip on the first live tick, so a delayed fade begins
 * from whatever alpha the clip has by then. The synched variants leave Duration at 0 until
 * SynchCheck copies the other action's remaining time, so both end together.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

public sealed class Fade : Action
{
	public double? StartAlpha { get; set; }

	public double FinalAlpha { get; set; }

	public static void Preallocate(int size)
	{
		ActionPool<Fade>.Preallocate(size);
	}

	public static Fade Exact(IPubClip thingToFade, double finalAlpha, double? duration, object group = null)
	{
		Fade fromArray = ActionPool<Fade>.GetFromArray();
		fromArray.Init(thingToFade, finalAlpha, duration, group);
		return Add(fromArray);
	}

	public static Fade OutSynched(IPubClip thingToFade, Action synch, object group = null)
	{
		Fade fromArray = ActionPool<Fade>.GetFromArray();
		fromArray.Init(thingToFade, 0.0, null, group);
		fromArray.SynchedAction = synch;
		return Add(fromArray);
	}

	public static Fade InSynched(IPubClip thingToFade, Action synch, object group = null)
	{
		Fade fromArray = ActionPool<Fade>.GetFromArray();
		fromArray.Init(thingToFade, 100.0, null, group);
		fromArray.SynchedAction = synch;
		return Add(fromArray);
	}

	public static Fade Out(IPubClip thingToFade, double? duration, object group = null)
	{
		return Exact(thingToFade, 0.0, duration, group);
	}

	public static Fade InstantOut(IPubClip thingToFade, object group = null)
	{
		return Exact(thingToFade, 0.0, 0.0, group);
	}

	public static Fade In(IPubClip thingToFade, double? duration, object group = null)
	{
		return Exact(thingToFade, 100.0, duration, group);
	}

	public static Fade InstantIn(IPubClip thingToFade, object group = null)
	{
		return Exact(thingToFade, 100.0, 0.0, group);
	}

	public void Init(IPubClip thingToFade, double finalAlpha, double? duration, object group)
	{
		InitActionData();
		DebugString = "Fade";
		CallbackData = thingToFade;
		StartAlpha = null;
		FinalAlpha = finalAlpha;
		// The duration is scaled by 1000; null or 0 makes the fade complete on its first live
		// tick.
		Duration = (duration ?? 0.0) * 1000.0;
		Group = group;
	}

	public override void Destroy()
	{
		base.Destroy();
		StartAlpha = null;
	}

	public override bool Run(double ticks, object callbackData, bool groupActive)
	{
		if (!IncrementTime(ticks))
		{
			return false;
		}
		if (!(callbackData is IPubClip pubClip))
		{
			// A callback that is not a clip ends the fade at once.
			return true;
		}
		if (!StartAlpha.HasValue)
		{
			StartAlpha = pubClip.Alpha;
		}
		// Interpolation is linear in PercentDone: going from 30 to 100 at PercentDone 0.5 gives
		// 65.
		pubClip.Alpha = (float)(StartAlpha.Value + PercentDone * (FinalAlpha - StartAlpha.Value));
		return PercentDone == 1.0;
	}
}
