/*
 * Drives a clip's frame from an action's PercentDone. Each accepted tick interpolates between
 * StartFrame and FinalFrame and calls GotoAndStop. Factory methods cover a fixed duration, a full
 * run from frame 1, looping at 60 frames per second, a start delay, an instant jump, and borrowing
 * another action's duration.
 */
namespace Peldelix.Titles.Fable2.PubGames.Framework;

public sealed class Animate : Action
{
    private readonly IPubClip _clip;

    /// <summary>
    /// The duration is in seconds. A NaN StartFrame means the clip's current frame is read on the
    /// first accepted tick.
    /// </summary>
    public Animate(IPubClip thingToAnimate, double finalFrame, double duration, object? group = null)
        : base(null, 0)
    {
        InitActionData();
        _clip = thingToAnimate;
        CallbackData = thingToAnimate;
        StartFrame = double.NaN;
        FinalFrame = finalFrame;
        Duration = duration * 1000.0;
        Looping = false;
        LoopsRemaining = 1;
        Group = group;
    }

    public double StartFrame { get; set; }
    public double FinalFrame { get; set; }
    public bool Looping { get; set; }
    public double LoopsRemaining { get; set; }

    public static Animate StartToEnd(IPubClip thingToAnimate, double duration, object? group = null)
    {
        Animate animation = new(thingToAnimate, thingToAnimate.TotalFrames, duration, group) { StartFrame = 1 };
        return Add(animation);
    }

    public static Animate Once(IPubClip thingToAnimate, double finalFrame, double duration, object? group = null)
    {
        return Add(new Animate(thingToAnimate, finalFrame, duration, group));
    }

    /// <summary>
    /// Each pass lasts (final − start) / 60 seconds, and LoopsRemaining is the number of passes
    /// that fit in the duration. Frames 1 to 31 with a duration of 2 give 0.5 s per pass and 4
    /// passes.
    /// </summary>
    public static Animate Loop(IPubClip thingToAnimate, double startFrame, double finalFrame, double duration, object? group = null)
    {
        double animationDuration = (finalFrame - startFrame) / 60.0;
        Animate animation = new(thingToAnimate, finalFrame, animationDuration, group)
        {
            StartFrame = startFrame,
            Looping = true,
            LoopsRemaining = duration / animationDuration,
        };
        return Add(animation);
    }

    public static Animate Synched(IPubClip thingToAnimate, double finalFrame, Action synch, object? group = null)
    {
        return Add(new Animate(thingToAnimate, finalFrame, double.NaN, group) { SynchedAction = synch });
    }

    public static Animate Delayed(IPubClip thingToAnimate, double finalFrame, double delay, object? group = null)
    {
        // A zero duration means the clip jumps to finalFrame on the first tick after the delay.
        Animate animation = Add(new Animate(thingToAnimate, finalFrame, 0, group));
        animation.Time = -delay * 1000.0;
        return animation;
    }

    public static Animate DelayedLoop(IPubClip thingToAnimate, double startFrame, double finalFrame, double delay, double duration, object? group = null)
    {
        double animationDuration = (finalFrame - startFrame) / 60.0;
        Animate animation = Add(new Animate(thingToAnimate, finalFrame, animationDuration, group)
        {
            Time = -delay * 1000.0,
            StartFrame = startFrame,
            Looping = true,
            LoopsRemaining = duration / animationDuration,
        });
        return animation;
    }

    public static Animate Instant(IPubClip thingToAnimate, double finalFrame, object? group = null)
    {
        return Add(new Animate(thingToAnimate, finalFrame, 0, group));
    }

    public override bool Run(double ticks, object? callbackData, bool groupActive)
    {
        if (!IncrementTime(ticks))
        {
            return false;
        }

        if (double.IsNaN(StartFrame))
        {
            StartFrame = _clip.CurrentFrame;
        }

        // The frame is truncated: start 1 and final 31 at PercentDone 0.5 give frame 16.
        _clip.GotoAndStop((int)(StartFrame + (PercentDone * (FinalFrame - StartFrame))));
        if (PercentDone == 1)
        {
            // A fractional count is cut short: 2.5 loops stops after the second pass, when 0.5
            // remains.
            LoopsRemaining--;
            if (!Looping || LoopsRemaining < 1)
            {
                return true;
            }

            // Resetting Time and PercentDone replays the same frame range, because StartFrame is
            // now fixed.
            PercentDone = 0;
            Time = 0;
        }

        return false;
    }
}
