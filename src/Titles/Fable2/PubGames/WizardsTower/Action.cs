/*
 * Defines pooled, timed actions: each static factory takes an instance from ActionPool, resets it
 * with Init and schedules it on DefaultCallbackManager through Add. Reset installs Run as the
 * callback method. Run calls IncrementTime, which waits out a negative starting Time, copies a
 * synched action's remaining time into Duration once, and then derives PercentDone from the chosen
 * easing curve. Subclasses override Run to apply PercentDone to a clip. Dispose and Destroy clear
 * an instance so it can be reused.
 */
using System;
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

public class Action : Callback
{
	/// <summary>
	/// These are the AnimStyle values that CalculatePercentDone reads; any other value falls back
	/// to the linear formula.
	/// </summary>
	public const int StyleLinear = 0;

	public const int StyleEaseIn = 1;

	public const int StyleEaseOut = 2;

	/// <summary>
	/// Holds the deallocation callbacks stored by Register; Deallocate invokes them in the order
	/// they were added.
	/// </summary>
	private static readonly List<System.Action> Pools = new List<System.Action>();

	public static CallbackManager DefaultCallbackManager { get; set; }

	public Action()
	{
		Reset();
	}

	public bool InUse { get; set; }

	public string DebugString { get; set; }

	public double PercentDone { get; set; }

	public double Time { get; set; }

	public double? Duration { get; set; }

	public int AnimStyle { get; set; }

	public Action<object> FunctionToRunOnce { get; set; }

	public object FunctionData { get; set; }

	public Action SynchedAction { get; set; }

	public bool RunMethodOverride { get; set; }

	internal static void Register(System.Action deallocate)
	{
		Pools.Add(deallocate);
	}

	/// <summary>
	/// Runs every registered deallocator and then drops the manager, so later Add calls schedule
	/// nothing until a new manager is set.
	/// </summary>
	public static void Deallocate()
	{
		foreach (System.Action action in Pools)
		{
			action();
		}
		DefaultCallbackManager = null;
	}

	public static void Preallocate(int size)
	{
		ActionPool<Action>.Preallocate(size);
	}

	public static void SetGameSpeed(double speed)
	{
		if (DefaultCallbackManager != null)
		{
			DefaultCallbackManager.Speed = speed;
		}
	}

	/// <summary>
	/// Sets the caller's method as the callback in place of Run, so the action's own timing is
	/// bypassed; the caller becomes its callback data.
	/// </summary>
	public static Action RunUntilTrue(object caller, PubCallbackMethod method, object group = null)
	{
		return AddFunction(caller, method, 0.0, group);
	}

	public static Action RunOnce(object caller, System.Action method, object group = null)
	{
		Action action = AddFunction(caller, null, 0.0, group);
		action.FunctionToRunOnce = delegate
		{
			method();
		};
		return action;
	}

	public static Action RunOnceWithData(object caller, Action<object> method, object functionData, object group = null)
	{
		Action action = AddFunction(caller, null, 0.0, group);
		action.FunctionToRunOnce = method;
		action.FunctionData = functionData;
		return action;
	}

	public static Action RunDelayed(object caller, System.Action method, double delay, object group = null)
	{
		Action action = AddFunction(caller, null, delay, group);
		action.FunctionToRunOnce = delegate
		{
			method();
		};
		return action;
	}

	/// <summary>
	/// Init first clears RunMethodOverride, so it is set to true only when a custom method replaces
	/// Run; Dispose uses the flag to restore Run.
	/// </summary>
	public static Action AddFunction(object caller, PubCallbackMethod method, double delay, object group = null)
	{
		Action fromArray = ActionPool<Action>.GetFromArray();
		fromArray.Init(group, delay);
		if (method != null)
		{
			fromArray.CallbackMethod = method;
			fromArray.RunMethodOverride = true;
		}
		fromArray.CallbackData = caller;
		return Add(fromArray);
	}

	/// <summary>
	/// When no manager is set, the action is returned without being scheduled.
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

	/// <summary>
	/// Overwrites Time, which also discards any progress already made; a delay of 0.5 becomes Time
	/// -500, and IncrementTime must climb past zero before the action does anything.
	/// </summary>
	public static T Delay<T>(T action, double delay) where T : Action
	{
		action.Time = (0.0 - delay) * 1000.0;
		return action;
	}

	public void Init(object group, double delay)
	{
		InitActionData();
		DebugString = "Action";
		Group = group;
		Time = (0.0 - delay) * 1000.0;
	}

	/// <summary>
	/// Duration starts at 0, so an action that never sets it completes on its first live tick.
	/// </summary>
	protected void InitActionData()
	{
		Group = null;
		Blocking = false;
		FunctionToRunOnce = null;
		FunctionData = null;
		SynchedAction = null;
		Time = 0.0;
		Duration = 0.0;
		PercentDone = 0.0;
		AnimStyle = 0;
		RunMethodOverride = false;
	}

	public override string ToString()
	{
		return DebugString ?? "Action";
	}

	/// <summary>
	/// SynchCheck uses this to give a follower the same end point; with Duration 1000 and Time 400
	/// it returns 600.
	/// </summary>
	public double TimeLeft()
	{
		return Duration.GetValueOrDefault() - Time;
	}

	/// <summary>
	/// Returns true only when the action should act this tick: zero or negative ticks change
	/// nothing, and a Time that is still negative means the delay has not run out.
	/// </summary>
	public bool IncrementTime(double ticks)
	{
		if (ticks <= 0.0)
		{
			return false;
		}
		Time += ticks;
		if (Time < 0.0)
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
	/// Clamps Time to Duration and maps it to 0..1; PercentDone is left unchanged while Time is
	/// negative. With Duration 1000 and Time 500, linear gives 0.5, style 1 gives sin(π/4) ≈ 0.707
	/// and style 2 gives 1 − cos(π/4) ≈ 0.293.
	/// </summary>
	public void CalculatePercentDone()
	{
		if (!(Time < 0.0) && Duration.HasValue)
		{
			double value = Duration.Value;
			if (Time > value)
			{
				Time = value;
			}
			if (Time >= value)
			{
				PercentDone = 1.0;
			}
			else if (AnimStyle == 1)
			{
				PercentDone = Math.Sin(Time * Math.PI * 0.5 / value);
			}
			else if (AnimStyle == 2)
			{
				PercentDone = 1.0 - Math.Cos(Time * Math.PI * 0.5 / value);
			}
			else
			{
				PercentDone = Time / value;
			}
		}
	}

	/// <summary>
	/// On the first live tick, takes the other action's remaining time as Duration and then drops
	/// the link, so the two end together.
	/// </summary>
	public bool SynchCheck(double ticks)
	{
		if (SynchedAction == null)
		{
			return true;
		}
		Duration = SynchedAction.TimeLeft();
		if (!Duration.HasValue)
		{
			return false;
		}
		SynchedAction = null;
		return true;
	}

	/// <summary>
	/// Fires FunctionToRunOnce on the first live tick and reports true.
	/// </summary>
	public override bool Run(double ticks, object callbackData, bool groupActive)
	{
		if (!IncrementTime(ticks))
		{
			return false;
		}
		FunctionToRunOnce?.Invoke(FunctionData);
		return true;
	}

	/// <summary>
	/// Puts Run back as the callback method if a caller's method had replaced it.
	/// </summary>
	public override void Dispose()
	{
		SynchedAction = null;
		InUse = false;
		DebugString = null;
		if (RunMethodOverride)
		{
			CallbackMethod = Run;
			RunMethodOverride = false;
		}
		Reset();
	}

	private void Reset()
	{
		CallbackMethod = Run;
		CallbackData = this;
		BlockingMethod = null;
		AbortMethod = null;
		Group = null;
		Blocking = false;
	}

	/// <summary>
	/// Calls Callback's Dispose rather than this class's override, then drops the references kept
	/// from the last run.
	/// </summary>
	public virtual void Destroy()
	{
		base.Dispose();
		SynchedAction = null;
		DebugString = null;
		FunctionToRunOnce = null;
		FunctionData = null;
	}
}
