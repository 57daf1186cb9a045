/*
 * Plays one sound cue through WizardsTower.Sound as a pooled, scheduled action, optionally after a
 * delay.
 */
namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

public sealed class PlaySound : Action
{
	public string Cue { get; set; }

	public static void Preallocate(int size)
	{
		ActionPool<PlaySound>.Preallocate(size);
	}

	public static PlaySound Once(string cue, object group = null)
	{
		PlaySound fromArray = ActionPool<PlaySound>.GetFromArray();
		fromArray.Init(cue, group);
		return Add(fromArray);
	}

	public static PlaySound Delayed(string cue, double delay, object group = null)
	{
		PlaySound playSound = Once(cue, group);
		playSound.Time = (0.0 - delay) * 1000.0;
		return playSound;
	}

	/// <summary>
	/// Duration stays 0 from InitActionData, so Run plays the cue on the first live tick and
	/// finishes.
	/// </summary>
	public void Init(string cue, object group)
	{
		InitActionData();
		DebugString = "PlaySound";
		Cue = cue;
		Group = group;
	}

	public override void Destroy()
	{
		base.Destroy();
		Cue = null;
	}

	public override bool Run(double ticks, object callbackData, bool groupActive)
	{
		if (!IncrementTime(ticks))
		{
			return false;
		}
		WizardsTower.DebugToScreen(Cue);
		// A null cue still completes the action, without playing anything.
		if (Cue != null)
		{
			WizardsTower.Sound?.PlaySound(Cue);
		}
		return PercentDone == 1.0;
	}
}
