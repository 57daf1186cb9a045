/*
 * Holds a group either for a set time or until the group stops being active; both forms start out
 * blocking.
 */
namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

public sealed class Wait : Action
{
	public bool RunOnlyWhileActive { get; set; }

	public static void Preallocate(int size)
	{
		ActionPool<Wait>.Preallocate(size);
	}

	public static Wait Seconds(double duration, object group = null)
	{
		Wait fromArray = ActionPool<Wait>.GetFromArray();
		fromArray.Init(duration, group, runOnlyWhileActive: false);
		return Add(fromArray);
	}

	public static Wait UntilFinished(object group = null)
	{
		Wait fromArray = ActionPool<Wait>.GetFromArray();
		// Duration 0 makes PercentDone 1 at once, so only groupActive decides completion.
		fromArray.Init(0.0, group, runOnlyWhileActive: true);
		return Add(fromArray);
	}

	public void Init(double duration, object group, bool runOnlyWhileActive)
	{
		InitActionData();
		DebugString = "Wait";
		Duration = duration * 1000.0;
		Group = group;
		Blocking = true;
		RunOnlyWhileActive = runOnlyWhileActive;
	}

	public override bool Run(double ticks, object callbackData, bool groupActive)
	{
		if (!IncrementTime(ticks))
		{
			return false;
		}
		if (!RunOnlyWhileActive)
		{
			return PercentDone == 1.0;
		}
		// While the group is active the wait holds; once it is not, Blocking is cleared and the
		// wait ends.
		if (groupActive)
		{
			return false;
		}
		Blocking = false;
		return true;
	}
}
