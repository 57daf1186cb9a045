/*
 * Time-based actions run by a callback manager. Time counts ticks, CalculatePercentDone maps it to
 * a 0–1 PercentDone over Duration with a linear or sine curve, and Run may invoke a delegate once
 * the action has started. Static helpers build an action, register it through Add and return it,
 * so EaseIn, EaseOut and BlockOn can be chained onto the same instance. Seconds are stored
 * multiplied by 1000, and a negative Time is a delay still counting down.
 */
namespace Peldelix.Titles.Fable2.PubGames.Framework;

public class Action : Callback
{
    public const int StyleLinear = 0;
    public const int StyleEaseIn = 1;
    public const int StyleEaseOut = 2;

    public static CallbackManager? DefaultCallbackManager { get; set; }

    /// <summary>
    /// A delay of 0.5 gives Time -500, so IncrementTime reports nothing for the first 500 ticks.
    /// </summary>
    public Action(object? group = null, double delay = 0)
    {
        InitActionData();
        Group = group;
        Time = -delay * 1000.0;
    }

    public double PercentDone { get; set; }
    public double Time { get; set; }
    public double Duration { get; set; }
    public int AnimStyle { get; set; }
    public System.Action? FunctionToRunOnce { get; set; }
    public Action? SynchedAction { get; set; }

    public static void SetGameSpeed(double speed)
    {
        if (DefaultCallbackManager != null)
        {
            DefaultCallbackManager.Speed = speed;
        }
    }

    public static Action RunUntilTrue(object? caller, PubCallbackMethod method, object? group = null)
    {
        return AddFunction(caller, method, 0, group);
    }

    public static Action RunOnce(object? caller, System.Action method, object? group = null)
    {
        Action action = AddFunction(caller, null, 0, group);
        action.FunctionToRunOnce = method;
        return action;
    }

    public static Action RunDelayed(object? caller, System.Action method, double delay, object? group = null)
    {
        Action action = AddFunction(caller, null, delay, group);
        action.FunctionToRunOnce = method;
        return action;
    }

    public static Action AddFunction(object? caller, PubCallbackMethod? method, double delay, object? group = null)
    {
        Action action = new(group, delay);
        if (method != null)
        {
            action.CallbackMethod = method;
        }

        action.CallbackData = caller;
        return Add(action);
    }

    /// <summary>
    /// Registers the action only when DefaultCallbackManager is set; the action is returned either
    /// way.
    /// </summary>
    public static T Add<T>(T action) where T : Action
    {
        DefaultCallbackManager?.AddCallbackObject(action);
        return action;
    }

    public static T BlockOn<T>(T action) where T : Action
    {
        action.Blocking = true;
        return action;
    }

    public static T EaseOut<T>(T action) where T : Action
    {
        action.AnimStyle = StyleEaseOut;
        return action;
    }

    public static T EaseIn<T>(T action) where T : Action
    {
        action.AnimStyle = StyleEaseIn;
        return action;
    }

    /// <summary>
    /// Subclass constructors call this again after the base constructor, which clears Group and
    /// Time, so they reassign those afterwards.
    /// </summary>
    protected void InitActionData()
    {
        Group = null;
        Blocking = false;
        FunctionToRunOnce = null;
        SynchedAction = null;
        Time = 0;
        Duration = 0;
        PercentDone = 0;
        AnimStyle = StyleLinear;
    }

    public double TimeLeft()
    {
        return Duration - Time;
    }

    /// <summary>
    /// Returns true only for a positive tick count, once the delay has elapsed and any synched
    /// duration is known.
    /// </summary>
    public bool IncrementTime(double ticks)
    {
        if (ticks <= 0)
        {
            return false;
        }

        Time += ticks;
        if (Time < 0)
        {
            return false;
        }

        if (!SynchCheck(ticks))
        {
            return false;
        }

        CalculatePercentDone();
        return true;
    }

    /// <summary>
    /// With Duration 1000 and Time 500, linear gives 0.5, StyleEaseIn gives sin(π/4) ≈ 0.707 and
    /// StyleEaseOut gives 1 − cos(π/4) ≈ 0.293. A Duration of 0 yields 1 on the first counted tick,
    /// and a NaN Duration leaves PercentDone as it was.
    /// </summary>
    public void CalculatePercentDone()
    {
        if (Time < 0 || double.IsNaN(Duration))
        {
            return;
        }

        if (Time > Duration)
        {
            Time = Duration;
        }

        if (Time >= Duration)
        {
            PercentDone = 1;
            return;
        }

        if (AnimStyle == StyleEaseIn)
        {
            PercentDone = Math.Sin((Time * Math.PI * 0.5) / Duration);
        }
        else if (AnimStyle == StyleEaseOut)
        {
            PercentDone = 1.0 - Math.Cos((Time * Math.PI * 0.5) / Duration);
        }
        else
        {
            PercentDone = Time / Duration;
        }
    }

    /// <summary>
    /// Copies SynchedAction.TimeLeft into Duration. Once that value is not NaN the link is dropped,
    /// so the copy happens only once; while it is NaN the action keeps waiting.
    /// </summary>
    public bool SynchCheck(double ticks)
    {
        if (SynchedAction == null)
        {
            return true;
        }

        Duration = SynchedAction.TimeLeft();
        if (!double.IsNaN(Duration))
        {
            SynchedAction = null;
            return true;
        }

        return false;
    }

    public override bool Run(double ticks, object? callbackData, bool groupActive)
    {
        if (!IncrementTime(ticks))
        {
            return false;
        }

        FunctionToRunOnce?.Invoke();
        return true;
    }

    public override void Dispose()
    {
        base.Dispose();
        SynchedAction = null;
    }
}
