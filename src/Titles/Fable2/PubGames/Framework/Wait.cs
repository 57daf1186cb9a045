/*
 * Blocking actions that finish either after a set number of seconds or, for UntilFinished, on the
 * first accepted tick after their group is no longer active.
 */
namespace Peldelix.Titles.Fable2.PubGames.Framework;

public sealed class Wait : Action
{
    public Wait(double duration, object? group, bool runOnlyWhileActive)
        : base(null, 0)
    {
        InitActionData();
        Duration = duration * 1000.0;
        Group = group;
        Blocking = true;
        RunOnlyWhileActive = runOnlyWhileActive;
    }

    public bool RunOnlyWhileActive { get; set; }

    public static Wait Seconds(double duration, object? group = null)
    {
        return Add(new Wait(duration, group, false));
    }

    public static Wait UntilFinished(object? group = null)
    {
        return Add(new Wait(1, group, true));
    }

    public override bool Run(double ticks, object? callbackData, bool groupActive)
    {
        if (!IncrementTime(ticks))
        {
            return false;
        }

        // The one-second Duration is not consulted here. Blocking is cleared when the group is
        // found inactive.
        if (RunOnlyWhileActive)
        {
            if (groupActive)
            {
                return false;
            }

            Blocking = false;
            return true;
        }

        return PercentDone == 1;
    }
}
